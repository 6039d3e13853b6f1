/*
 * Maps hosts, resource pools and virtual machines to their compute resource through the inventory
 * tree. A host uses its direct parent, a pool uses its nearest ComputeResource ancestor, and a VM
 * is first resolved to its pool.
 */
using Vmomi;

namespace VmomiSupport.Inventory {
   internal class ComputeResourceLookupImpl : ComputeResourceLookup {
      internal ComputeResourceLookupImpl(InventoryDataInternal inventory) {
         mInventory = inventory;
      }


      public ComputeResource this[HostSystem host] {
         get {
            // The host's parent must be a ComputeResource, or the cast throws.
            return (ComputeResource) mInventory.GetParent(host);
         }
      }

      public ComputeResource this[ResourcePool rp] {
         get {
            return LookupAssociatedCR(rp);
         }
      }

      public ComputeResource this[VirtualMachine vm] {
         get {
            ResourcePool rp = mInventory.Topology.ResourcePoolOf(vm);
            return LookupAssociatedCR(rp);
         }
      }

      private ComputeResource LookupAssociatedCR(ManagedEntity entity) {
         // A VM with no resource pool reaches this as null and yields null.
         if (entity == null) return null;
         return Utils.NearestAncestorOfType<ComputeResource>(entity);
      }

      private readonly InventoryDataInternal mInventory;
   }
}
