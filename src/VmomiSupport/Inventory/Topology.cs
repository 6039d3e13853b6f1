/*
 * Declares queries over the parent/child structure of a service's entities: typed child counts and
 * searches, parent, name and containment lookups, and batched change events. Utils.ChildrenOfType
 * reaches it as entity.Service.Inventory.Topology. Topology2 adds a completion flag and
 * TopologyEvent, and the lookup interfaces map an entity to a related one through indexers
 * overloaded by key type.
 */
using System;
using System.Collections.Generic;
using VirtualInfrastructure.Utils;
using Vmomi;

namespace VmomiSupport.Inventory
{
   /// <summary>
   /// Parent/child relations of every entity of a service, answered from a cache filled from a
   /// container view, or from the inventory or the server until the cache is complete (read off
   /// TopologyImpl).
   /// </summary>
   public interface Topology
   {
      /// <summary>
      /// T is constrained to ManagedEntity, so only entity types can be counted; this is the only
      /// member that takes a ContainmentType.
      /// </summary>
      int ChildCountOfType<T>(ManagedEntity entity, ContainmentType containment) where T : ManagedEntity;
      T AnyChildOfType<T>(ManagedEntity entity) where T : ManagedEntity;
      Set<T> AllDescendentsOfType<T>(ManagedEntity entity) where T : ManagedEntity;
      Service Service { get; }
      /// <summary>
      /// Root is the only member of Topology that can be set.
      /// </summary>
      ManagedEntity Root { get; set; }
      bool Exists(ManagedEntity entity);
      string NameOf(ManagedEntity entity);
      DistributedVirtualSwitch DvsOf(Vmomi.Dvs.DistributedVirtualPortgroup dvPortGroup);
      Vmomi.Dvs.DistributedVirtualPortgroupArray UplinkPortgroupsOf(DistributedVirtualSwitch dvs);
      ManagedEntity ParentOf(ManagedEntity entity);
      ResourcePool ResourcePoolOf(VirtualMachine vm);
      Folder ParentFolderOf(VirtualApp vApp);
      Type ChildTypeOf(Folder folder);
      IList<ManagedEntity> ChildrenOf(ManagedEntity entity);
      TopologyNode GetNode(ManagedEntity entity);
      /// <summary>
      /// Each batch arrives as one TopologyChangeEventArgs, with the sender carried inside it
      /// instead of as a separate parameter.
      /// </summary>
      event TopologyChangeListener ChangeListeners;
   }

   /// <summary>
   /// A topology that tells when its cache is complete.
   /// </summary>
   public interface Topology2 : Topology
   {
      bool Constructed { get; }
      event TopologyEventHandler TopologyEvent;
   }

   public enum ContainmentType
   {
      Direct,
      Recursive
   }

   /// <summary>
   /// Entities added, modified or removed in one batch of topology updates.
   /// </summary>
   public class TopologyChangeEventArgs
   {
      /// <summary>
      /// Public mutable fields and no constructor: whoever raises the event fills them, and nothing
      /// stops a listener from changing them.
      /// </summary>
      public Topology Sender;
      public IList<ManagedEntity> EntitiesAdded;
      public IList<ManagedEntity> EntitiesModified;
      public IList<ManagedEntity> EntitiesRemoved;
   }

   public delegate void TopologyChangeListener(TopologyChangeEventArgs args);

   public enum TopologyEventType
   {
      /// <summary>
      /// Constructed is the only named value, so handlers tell outcomes apart through the Error
      /// property of the args rather than through EventType.
      /// </summary>
      Constructed
   }

   public interface TopologyEventArgs
   {
      TopologyEventType EventType { get; }
      Exception Error { get; }
   }

   public delegate void TopologyEventHandler(Topology sender, TopologyEventArgs args);

   /// <summary>
   /// Indexer overloads are chosen by the argument's compile-time type, so here and in the lookups
   /// below, apart from DatacenterLookup, an entity held in a ManagedEntity variable does not
   /// compile.
   /// </summary>
   public interface ComputeResourceLookup
   {
      ComputeResource this[HostSystem host] { get; }
      ComputeResource this[ResourcePool rp] { get; }
      ComputeResource this[VirtualMachine vm] { get; }
   }

   public interface DatacenterLookup
   {
      Datacenter this[HostSystem host] { get; }
      Datacenter this[ClusterComputeResource cluster] { get; }
      Datacenter this[Folder folder] { get; }
      Datacenter this[Datastore ds] { get; }
      Datacenter this[Network nw] { get; }
      Datacenter this[ResourcePool rp] { get; }
      /// <summary>
      /// Takes any entity whose static type has no narrower overload; an argument typed as Network
      /// still binds to this[Network].
      /// </summary>
      Datacenter this[ManagedEntity entity] { get; }
      Datacenter this[VirtualMachine vm] { get; }
   }

   public interface HostLookup
   {
      HostSystem this[VirtualMachine vm] { get; }
      HostSystem this[ComputeResource cr] { get; }
      HostSystem this[ResourcePool pool] { get; }
   }

   public interface ResourcePoolLookup
   {
      ResourcePool this[VirtualMachine vm] { get; }
      ResourcePool this[ComputeResource cr] { get; }
      ResourcePool this[HostSystem host] { get; }
   }

   public interface VirtualMachineLookup
   {
      Set<VirtualMachine> this[HostSystem host] { get; }
   }
}
