/*
 * Storage pod node built on the folder node, so it keeps FolderType and the vApp add/remove
 * helpers, and adds plain stored values for accessibility, size, type and DRS state.
 */
namespace VmomiSupport {

using VirtualInfrastructure;

internal class StoragePodNodeImpl : FolderNodeImpl, StoragePodNode
{
   private bool mAccessible;
   /// <summary>
   /// Capacity and free space default to zero and are not checked against each other.
   /// </summary>
   private long mCapacity;
   private long mFreeSpace;
   /// <summary>
   /// Backs StoragePodType; null until set.
   /// </summary>
   private string mType;
   private bool mDrsEnabled;

   public bool Accessible
   {
      get {
         return mAccessible;
      }
      set {
         mAccessible = value;
      }
   }

   public long Capacity
   {
      get {
         return mCapacity;
      }
      set {
         mCapacity = value;
      }
   }

   public long FreeSpace
   {
      get {
         return mFreeSpace;
      }
      set {
         mFreeSpace = value;
      }
   }

   public string StoragePodType
   {
      get {
         return mType;
      }
      set {
         mType = value;
      }
   }

   public bool DrsEnabled
   {
      get {
         return mDrsEnabled;
      }
      set {
         mDrsEnabled = value;
      }
   }
}

}
