/*
 * Tree node for a datacenter that expects four children and finds its root folders lazily. Each
 * root-folder getter, on seeing its field still null, scans the current child nodes and sorts
 * every folder child into one of four fields by the managed type it holds. One scan can fill all
 * four fields at once, so later getters usually return without scanning. The datastore and network
 * arrays are plain stored values set from outside, with no link to the folders.
 */
namespace VmomiSupport {
using VirtualInfrastructure;

using Vmomi = Vmomi;

//---------------------------------------------------------------------------
internal class DatacenterNodeImpl : InventoryTreeNodeImpl, DatacenterNode
{
   /// <summary>
   /// Set as ChildCount so the base node counts its children as populated only when four are
   /// present, one per root folder.
   /// </summary>
   private const int CHILD_COUNT = 4;

   private FolderNode mComputeResourceFolder;
   private FolderNode mVmFolder;
   private FolderNode mDatastoreFolder;
   private FolderNode mNetworkFolder;
   private Vmomi.DatastoreArray mDatastores;
   private Vmomi.NetworkArray mNetworks;

   //---------------------------------------------------------------------------
   internal DatacenterNodeImpl()
   {
      ChildCount     = CHILD_COUNT;
   }
   
   //------------------------------------------------------------------------
   public FolderNode RootComputeResourceFolder
   {
      get {
         // A null field triggers a fresh scan on every call, so a folder added after an earlier
         // lookup is still found later; a folder that never appears makes each call rescan and
         // return null.
         if (mComputeResourceFolder == null) {
            FindRootFolders();
         }
         return mComputeResourceFolder;
      }
   }

   //------------------------------------------------------------------------
   public FolderNode RootVirtualMachineFolder
   {
      get {
         if (mVmFolder == null) {
            FindRootFolders();
         }
         return mVmFolder;
      }
   }

   //------------------------------------------------------------------------
   public FolderNode RootDatastoreFolder
   {
      get {
         if (mDatastoreFolder == null) {
            FindRootFolders();
         }
         return mDatastoreFolder;
      }
   }

   //------------------------------------------------------------------------
   public FolderNode RootNetworkFolder
   {
      get {
         if (mNetworkFolder == null) {
            FindRootFolders();
         }
         return mNetworkFolder;
      }
   }

   //------------------------------------------------------------------------
   public Vmomi.DatastoreArray Datastores
   {
      get {
         return mDatastores;
      }
      set {
         mDatastores = value;
      }
   }

   //------------------------------------------------------------------------
   public Vmomi.NetworkArray Networks
   {
      get {
         return mNetworks;
      }
      set {
         mNetworks = value;
      }
   }

   //------------------------------------------------------------------------
   private void FindRootFolders()
   {
      FolderNode fNode;
      // Reading childNodes creates the child set if needed, so with no children the loop runs over
      // an empty set and every field stays null.
      foreach (InventoryTreeNode node in childNodes) {
         if (node is FolderNode) {
            fNode = (FolderNode)node;
            // Matching uses exact Type equality: a folder of any other type, or with a null
            // FolderType, sets nothing, and a later folder of the same type overwrites an earlier
            // one within the scan.
            if (fNode.FolderType == typeof(Vmomi.ComputeResource)) {
               mComputeResourceFolder = fNode;
            } else if (fNode.FolderType == typeof(Vmomi.VirtualMachine)) {
               mVmFolder = fNode;
            } else if (fNode.FolderType == typeof(Vmomi.Datastore)) {
               mDatastoreFolder = fNode;
            } else if (fNode.FolderType == typeof(Vmomi.Network)) {
               mNetworkFolder = fNode;
            }
         }
      }
   }
}

}
