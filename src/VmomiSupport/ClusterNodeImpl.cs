
/*
 * Holds the cached DRS and HA settings and the host count for an inventory tree node that
 * represents a cluster. It also finds the cluster's root resource pool among the node's children.
 * Setting the host count updates the node's child count and raises a change event.
 */
using VirtualInfrastructure;

using VmomiSupport.Inventory;

namespace VmomiSupport
{
   class ClusterNodeImpl : InventoryTreeNodeImpl, ClusterNode
   {
      Vmomi.Cluster.DrsConfigInfo mDrsConfig;
      Vmomi.Cluster.DasConfigInfo mDasConfig;
      int            mNumHosts;

      public Vmomi.Cluster.DrsConfigInfo DrsConfig
      {
         get
         {   return mDrsConfig;        }
         set
         {   mDrsConfig = value;       }
      }

      public Vmomi.Cluster.DasConfigInfo DasConfig
      {
         get
         { return mDasConfig;       }
         set
         { mDasConfig = value;      }
      }

      public int  NumHosts
      {
         get
         {   return mNumHosts;         }
         set
         {   
             mNumHosts = value;        
             // The child count is one more than the host count, so 4 hosts give a ChildCount of 5;
             // the event fires even when the value has not changed.
             ChildCount = (mNumHosts + 1);
             FireChangeEvent();
         }
      }
      
      public ResourcePoolNode RootResourcePool
      {
         get
         {
            // Returns the first child that is a resource pool node, or null when no child is one.
            foreach (InventoryTreeNode node in childNodes)
            {
               if (node is ResourcePoolNode)
               {
                  return node as ResourcePoolNode;
               }
            }
            
            return null;
         }
      }
   }
   // class ClusterNodeImpl
}
