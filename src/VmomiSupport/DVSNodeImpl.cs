
/*
 * Stores, for an inventory tree node of a distributed switch, its identifier, capability, uplink
 * portgroups and port count as plain settable properties.
 */
using VirtualInfrastructure;

using VmomiSupport.Inventory;

namespace VmomiSupport
{
   class DVSNodeImpl : InventoryTreeNodeImpl, DVSNode2
   {
	   string mUuid;
	   Vmomi.DistributedVirtualSwitch.Capability mCapability;
	   Vmomi.Dvs.DistributedVirtualPortgroupArray mUplinkPGs;
	   int mNumPorts;

      public string Uuid
      {
         get
         {   return mUuid;       }
         set
         {   mUuid = value;      }
      }
	  
	  public Vmomi.DistributedVirtualSwitch.Capability Capability
	  {
	     get
		 {   return mCapability; }
		 set
		 {   mCapability = value;}
	  }
	  
	  public Vmomi.Dvs.DistributedVirtualPortgroupArray UplinkPGs
	  {
	     get
		 {
			// When no uplink list is set, each read returns a new empty array that is not stored,
			// so callers get no null but edits to it are lost.
			if (mUplinkPGs == null)
			{   return new Vmomi.Dvs.DistributedVirtualPortgroupArray();   }
		    return mUplinkPGs;
		 }
		 set
		 {   mUplinkPGs = value; }
      }
	  
	  public int NumPorts
	  {
	     get
		 {   return mNumPorts; }
		 set
		 {   mNumPorts = value;}
      }
   }
   // class DVSNodeImpl
}
