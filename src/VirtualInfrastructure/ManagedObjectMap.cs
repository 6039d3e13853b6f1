/*
 * Caches ManagedObject instances by guid string, so each lookup of a guid returns the cached
 * instance while the map still holds it, creating missing ones through the transport. Type-and-id
 * lookups first become a guid through GuidInfo. Guids that lack a server uuid are qualified with
 * the connected instance's uuid when one is known. Rebuild re-keys every held object under its
 * current Guid.
 */
using System;
using System.Collections.Generic;
using VirtualInfrastructure.Utils;
using VmomiSupport;

namespace VirtualInfrastructure
{
   internal class ManagedObjectMap : ManagedObjectLookup
   {
      private TransportInternal mTransport;
      private WeakMap<string, ManagedObject> mMOs =
         new WeakMap<string, ManagedObject>();

      // --[ Construction ]---------------------------------

      internal ManagedObjectMap(TransportInternal t) 
      {
         mTransport = t;
      }

      // --[ Public Interface ]-----------------------------

      public Type GetObject<Type>(string id) 
         where Type : ManagedObject { return (Type) this[typeof(Type), id]; }

      public ManagedObject this[System.Type type, string id]
         { get { return this[null, type, id]; } }

      public ManagedObject this[string serverUuid, System.Type type, string id]
      {
         get
         {
            if(type == null)
               return null;

            GuidInfo gi;
            // An id that cannot be converted for the type yields null rather than a new object.
            if(!GuidInfo.FromStubType(
               mTransport.TypeDomainConverter, serverUuid, type, id, out gi))
            {
               return null;
            }

            ManagedObject mo = this[gi.ToString()];
            return mo;
         }
      }

      public ManagedObject this[string guid]
      {
         get
         {
            if(string.IsNullOrEmpty(guid))
               return null;

            // A guid without a server uuid is qualified with the instance uuid. Before service
            // content or an instance uuid exists, it is used as given. An unparsable guid yields
            // null.
            if(!GuidInfo.HasUuid(guid))
            {
               guid = ToOwnedGuidIfApplicable(guid);
               if(string.IsNullOrEmpty(guid))
                  return null;
            }

            ManagedObject mo;
            // Lookup and insert happen together under the lock, so concurrent callers with the
            // same guid end up with one instance.
            lock(this)
            {
               mo = mMOs[guid];
               if (mo == null)
               {
                  mo = mTransport.ConstructMO(guid);
                  mMOs[guid] = mo;
               }
            }
            return mo;
         }
      }

      private string ToOwnedGuidIfApplicable(string guid)
      {
         if(string.IsNullOrEmpty(guid))
            return null;

         if(mTransport.Service.ServiceInstanceContent == null)
            return guid;

         string instanceUuid = mTransport.Service.ServiceInstanceContent.About.InstanceUuid;
         if (string.IsNullOrEmpty(instanceUuid))
            return guid;

         GuidInfo gi;
         if (!GuidInfo.Parse(guid, out gi))
            return null;

         return ManagedObject.ToGuid(instanceUuid, gi.WsdlTypeName, gi.Id);
      }

      /// <summary>
      /// Objects are copied out, the map is cleared, and each object is stored again under its
      /// current Guid, so keys follow any change to an object's Guid. Two objects with the same
      /// current Guid keep only the last one.
      /// </summary>
      public void Rebuild()
      {
         List<ManagedObject> objects;

         lock (this)
         {
            // 1 - Grab alive objects
            objects = new List<ManagedObject>(512);
            foreach (KeyValuePair<string, ManagedObject> entry in mMOs)
               objects.Add(entry.Value);

            // 2 - Clean all
            mMOs.Clear();

            // 3 - Refill 
            foreach(ManagedObject o in objects)
               mMOs[o.Guid] = o;
         }
      }
   }
}
