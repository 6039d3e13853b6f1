/*
 * Finds hosts for virtual machines, compute resources and resource pools from cached inventory
 * data. While the topology is still being built, it falls back to a blocking server call. The pool
 * indexer reuses the compute-resource indexer through ComputeResourceFor.
 */
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using Vmomi;
using Log = VirtualInfrastructure.Utils.Logger;
using Vmomi.Fault;

namespace VmomiSupport.Inventory {
   internal class HostLookupImpl : HostLookup {
      internal HostLookupImpl(InventoryDataInternal inventory) {
         mInventory = inventory;
      }

      public HostSystem this[VirtualMachine vm] {
         get {
            VirtualMachineNode vmNode = (VirtualMachineNode) mInventory.GetNode(vm);
            // A VM with no node in the inventory yields null.
            if (vmNode == null) return null;
            return vmNode.Host;
         }
      }

      public HostSystem this[ComputeResource cr] {
         get {
            HostSystem h = mInventory.Topology.AnyChildOfType<HostSystem>(cr);
            // The server is queried only while the topology is not yet Constructed; after that, a
            // compute resource with no cached host child gives null. From the server result, the
            // first host is taken and an empty or null array leaves null.
            if (h == null && !((Topology2) mInventory.Topology).Constructed) {
               Utils.LogBlockingTopologyCall(cr.Service);
               HostSystemArray hosts = cr.GetHost();
               if (hosts != null && hosts.Count > 0) {
                  h = hosts[0];
               }
            }
            return h;
         }
      }


      /// <summary>
      /// A pool without a compute resource yields null.
      /// </summary>
      public HostSystem this[ResourcePool pool] {
         get {

            // The host for a pool is the host found for its compute resource, as computed by the
            // indexer above.
            ComputeResource cr = mInventory.ComputeResourceFor[pool];
            if (cr == null) return null;
            return this[cr];
         }
      }

      private readonly InventoryDataInternal mInventory;
   }
}
