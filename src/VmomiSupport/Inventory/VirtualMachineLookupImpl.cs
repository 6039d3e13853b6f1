/*
 * Lists the virtual machines on a host. If the host's compute resource is not a cluster, every VM
 * below that compute resource is returned. In a cluster, the host's parent node is searched
 * recursively and only VM nodes whose Host is this host are kept.
 */
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using Vmomi;
using Vmomi.Fault;
using Log = VirtualInfrastructure.Utils.Logger;

namespace VmomiSupport.Inventory {
   internal class VirtualMachineLookupImpl : VirtualMachineLookup {
      internal VirtualMachineLookupImpl (InventoryDataInternal inventory) {
         mInventory = inventory;
      }

      public Set<VirtualMachine> this[HostSystem host] {
         get {
            // A null host gives null rather than an empty set.
            if (host == null) return null;

            ComputeResource cr = mInventory.ComputeResourceFor[host];
            if (!(cr is ClusterComputeResource)) {
               return mInventory.Topology.AllDescendentsOfType<VirtualMachine>(cr);
            }

            HostSystemNode hNode = (HostSystemNode) mInventory.GetNode(host);
            Set<VirtualMachine> vms = new Set<VirtualMachine>();
            GatherVirtualMachines(host, hNode.ParentNode, vms);
            return vms;
         }
      }

      private void GatherVirtualMachines(HostSystem host, InventoryTreeNode node, Set<VirtualMachine> vms) {
         if (node == null || vms == null) return;
         
         // A VM node ends the descent; any other node is searched further, so VMs in nested pools
         // or folders are found too.
         foreach (InventoryTreeNode child in node.childNodes) {
            if (child is VirtualMachineNode) {
               if (((VirtualMachineNode)child).Host == host) {
                  vms.Add(child.ManagedObject as VirtualMachine);
               }
            }
            else {
               GatherVirtualMachines(host, child, vms);
            }
         }
      }

      private InventoryDataInternal mInventory;
   }
}
