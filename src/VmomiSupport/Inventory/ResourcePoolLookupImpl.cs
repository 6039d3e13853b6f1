/*
 * Finds resource pools for virtual machines, compute resources and hosts. Like the host lookup, it
 * prefers a cached topology child and asks the server only while the topology is unfinished.
 */
using Vmomi;
using Vmomi.Fault;

namespace VmomiSupport.Inventory {
   internal class ResourcePoolLookupImpl : ResourcePoolLookup {
      internal ResourcePoolLookupImpl(InventoryDataInternal inventory) {
         mInventory = inventory;
      }
      
      public ResourcePool this[VirtualMachine vm]
      {
         get
         {
            ResourcePool rp = mInventory.Topology.ResourcePoolOf(vm);
            return rp;
         }
      }

      public ResourcePool this[ComputeResource cr]
      {
         get
         {
            ResourcePool rp = mInventory.Topology.AnyChildOfType<ResourcePool>(cr);
            // GetResourcePool blocks, so it is logged and used only before the topology is
            // Constructed.
            if (rp == null && !((Topology2) mInventory.Topology).Constructed) {
               Utils.LogBlockingTopologyCall(cr.Service);
               rp = cr.GetResourcePool();
            }
            return rp;
         }
      }

      public ResourcePool this[HostSystem host] {
         get {

            // A host maps to its compute resource's pool, found by the compute-resource indexer.
            ComputeResource cr = mInventory.ComputeResourceFor[host];
            return this[cr];
         }
      }

      private readonly InventoryDataInternal mInventory;
   }
}
