
/*
 * Stores, for an inventory tree node of a distributed portgroup, its switch, key and port count as
 * plain settable properties that raise no change events.
 */
using VirtualInfrastructure;

using VmomiSupport.Inventory;

namespace VmomiSupport
{
   class DVPortgroupNodeImpl : InventoryTreeNodeImpl, DVPortgroupNode2
   {
      Vmomi.DistributedVirtualSwitch mDvs;
      string mKey;
      int mNumPorts;
      
      #region DVS Access
      public Vmomi.DistributedVirtualSwitch  Dvs
      {
         get
         {   return mDvs;    }
         set
         {   mDvs = value;   }
      }
      #endregion
      
      #region Key Access
      public string  Key
      {
         get
         {   return mKey;    }
         set
         {   mKey = value;   }
      }
      #endregion
      
      #region NumPorts Access
      /// <summary>
      /// The port count is kept exactly as given; nothing here checks it against the switch.
      /// </summary>
      public int  NumPorts
      {
         get
         {   return mNumPorts;    }
         set
         {   mNumPorts = value;   }
      }
      #endregion
   }
   // class DVPortgroupNodeImpl
}
