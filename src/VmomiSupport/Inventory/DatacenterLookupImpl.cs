/*
 * Finds the datacenter containing an inventory object by walking up to its nearest Datacenter
 * ancestor. Every indexer funnels into LookupAssociatedDC, so the typed overloads give the same
 * result as the ManagedEntity one. Virtual machines take an extra step because they do not always
 * sit under a resource pool.
 */
using Vmomi;


namespace VmomiSupport.Inventory {   
   internal class DatacenterLookupImpl : DatacenterLookup
   {
      internal DatacenterLookupImpl(InventoryDataInternal inventory){
         mInventory = inventory;
      }

      public Datacenter this[HostSystem host] {
         get {
            return LookupAssociatedDC(host);
         }
      } 

      public Datacenter this[ClusterComputeResource cluster]
      {
         get
         {
            return LookupAssociatedDC(cluster);
         }
      }
      public Datacenter this[Folder folder] {
         get {
            return LookupAssociatedDC(folder);
         }        
      }       
      public Datacenter this[Datastore ds] {
         get {
            return LookupAssociatedDC(ds);
         }
      }
      public Datacenter this[Network nw] {
         get {
            return LookupAssociatedDC(nw);
         }
      }
      public Datacenter this[ResourcePool rp]{
         get {
            return LookupAssociatedDC(rp);
         }
      }

      public Datacenter this[ManagedEntity entity] {
         get {
            return LookupAssociatedDC(entity);
         }
      }

      public Datacenter this[VirtualMachine vm] {
         get {
            ResourcePool rp = mInventory.Topology.ResourcePoolOf(vm);
            // A pool leads up through its compute resource to the datacenter; without a pool, the
            // VM's topology parent is the starting point instead.
            if (rp != null)
               return LookupAssociatedDC(rp);

            // some VMs are directly under dc.vmFolder
            ManagedEntity mo = mInventory.Topology.ParentOf(vm);
            return LookupAssociatedDC(mo);
         }
      }
      
      /// <summary>
      /// Unlike the compute-resource lookup, there is no null check here; the entity goes straight
      /// to the ancestor search.
      /// </summary>
      private Datacenter LookupAssociatedDC(ManagedEntity entity) {
         return Utils.NearestAncestorOfType<Datacenter>(entity);
      }

      private readonly InventoryDataInternal mInventory;
   }
}
