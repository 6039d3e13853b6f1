using System;
using Vmomi;

namespace VirtualInfrastructure.Providers
{
   /// <summary>
   /// Knows which property of one inventory type leads to objects of another: a host's virtual
   /// machines are its "vm", a virtual machine's host is its "runtime.host".
   /// </summary>
   public static class ObjectRelationUtils
   {
      private class Relation
      {
         public readonly Type From;
         public readonly Type To;
         public readonly string Path;

         public Relation(Type from, Type to, string path)
         {
            From = from;
            To = to;
            Path = path;
         }
      }

      // The first entry whose source type and target type fit wins, so narrower entries come
      // first.
      private static readonly Relation[] sRelations = new Relation[]
      {
         new Relation(typeof(Vmomi.View.ManagedObjectView), typeof(ManagedObject), "view"),
         new Relation(typeof(Folder), typeof(ManagedEntity), "childEntity"),
         new Relation(typeof(Datacenter), typeof(Datastore), "datastore"),
         new Relation(typeof(Datacenter), typeof(Network), "network"),
         new Relation(typeof(ComputeResource), typeof(HostSystem), "host"),
         new Relation(typeof(ComputeResource), typeof(ResourcePool), "resourcePool"),
         new Relation(typeof(ComputeResource), typeof(Datastore), "datastore"),
         new Relation(typeof(ComputeResource), typeof(Network), "network"),
         new Relation(typeof(ResourcePool), typeof(VirtualMachine), "vm"),
         new Relation(typeof(ResourcePool), typeof(ResourcePool), "resourcePool"),
         new Relation(typeof(HostSystem), typeof(VirtualMachine), "vm"),
         new Relation(typeof(HostSystem), typeof(Datastore), "datastore"),
         new Relation(typeof(HostSystem), typeof(Network), "network"),
         new Relation(typeof(HostSystem), typeof(ComputeResource), "parent"),
         new Relation(typeof(Datastore), typeof(VirtualMachine), "vm"),
         new Relation(typeof(Datastore), typeof(HostSystem), "host"),
         new Relation(typeof(Network), typeof(VirtualMachine), "vm"),
         new Relation(typeof(Network), typeof(HostSystem), "host"),
         new Relation(typeof(VirtualMachine), typeof(HostSystem), "runtime.host"),
         new Relation(typeof(VirtualMachine), typeof(ResourcePool), "resourcePool"),
         new Relation(typeof(VirtualMachine), typeof(Datastore), "datastore"),
         new Relation(typeof(VirtualMachine), typeof(Network), "network"),
      };

      /// <summary>
      /// The path from objects of type from to those of type to, with from's own type as its
      /// provider, or null when no such relation is known.
      /// </summary>
      public static PropertyPath GetRelation(Type from, Type to)
      {
         if (from == null || to == null)
         {
            return null;
         }
         foreach (Relation relation in sRelations)
         {
            if (relation.From.IsAssignableFrom(from) && relation.To.IsAssignableFrom(to))
            {
               return new PropertyPath(from, relation.Path);
            }
         }
         return null;
      }
   }
}
