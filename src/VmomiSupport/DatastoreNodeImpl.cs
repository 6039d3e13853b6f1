/*
 * Tree node that holds the datastore values the inventory fills in, such as size, accessibility,
 * maintenance state, host mounts and info. Every property is a plain get/set over its own field
 * with no validation, so any value given is stored as is. Setters raise no change event
 * themselves; listeners on the base node hear of new values only when FireChangeEvent is called
 * separately.
 */
namespace VmomiSupport {


using VirtualInfrastructure;
using MetaTypes;

using Datastore = Vmomi.Datastore;
using DatastoreSummary = Vmomi.Datastore.Summary;

//---------------------------------------------------------------------------
// Class for Datastore
//
internal class DatastoreNodeImpl : InventoryTreeNodeImpl, DatastoreNode2
{
   private bool          mAccessible;
   /// <summary>
   /// Capacity and free space default to zero until set and are not checked against each other, so
   /// free space may exceed capacity if given so.
   /// </summary>
   private long          mCapacity;
   private long          mFreeSpace;
   /// <summary>
   /// Nullable, so it stays null until assigned, which keeps a value never set apart from zero
   /// uncommitted space.
   /// </summary>
   private long? mUncommitted;
   /// <summary>
   /// Nullable for the same reason: null means not set, apart from an explicit true or false.
   /// </summary>
   private bool? mMultipleHostAccess;
   private bool          mPerFileThinProvisioningSupported;

   /// <summary>
   /// Stored as given; null until set, and callers reading Hosts or Info must handle null.
   /// </summary>
   private Datastore.HostMountArray mHosts;
   private Datastore.Info mInfo;
   /// <summary>
   /// Backs DatastoreType; null until set.
   /// </summary>
   private string        mType;
   /// <summary>
   /// Holds the enum's default value until a setter assigns one.
   /// </summary>
   private DatastoreSummary.MaintenanceModeState mMaintenanceModeState;

   //------------------------------------------------------------------------
   public bool Accessible
   {
      get {
         return mAccessible;
      }
      set {
         mAccessible = value;
      }
   }

   //------------------------------------------------------------------------
   public long Capacity
   {
      get {
         return mCapacity;
      }
      set {
         mCapacity = value;
      }
   }

   //------------------------------------------------------------------------
   public long FreeSpace
   {
      get {
         return mFreeSpace;
      }
      set {
         mFreeSpace = value;
      }
   }

   //------------------------------------------------------------------------
   public long? Uncommitted
   {
      get {
         return mUncommitted;
      }
      set {
         mUncommitted = value;
      }
   }

   //------------------------------------------------------------------------
   public bool? MultipleHostAccess
   {
      get {
         return mMultipleHostAccess;
      }
      set {
         mMultipleHostAccess = value;
      }
   }

   //------------------------------------------------------------------------
   public DatastoreSummary.MaintenanceModeState MaintenanceModeState
   {
      get {
         return mMaintenanceModeState;
      }
      set {
         mMaintenanceModeState = value;
      }
   }

   //------------------------------------------------------------------------
   public Datastore.HostMountArray Hosts
   {
      get {
         return mHosts;
      }
      set {
         mHosts = value;
      }
   }

   //------------------------------------------------------------------------
   public Datastore.Info Info
   {
      get {
         return mInfo;
      }
      set {
         mInfo = value;
      }
   }

   //------------------------------------------------------------------------
   public bool PerFileThinProvisioningSupported
   {
      get {
         return mPerFileThinProvisioningSupported;
      }
      set {
         mPerFileThinProvisioningSupported = value;
      }
   }

   //------------------------------------------------------------------------
   public string DatastoreType
   {
      get {
         return mType;
      }
      set {
         mType = value;
      }
   }

}

}
