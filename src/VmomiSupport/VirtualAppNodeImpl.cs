using PropertyCollector = Vmomi.Core.PropertyCollector;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using Vmomi;

namespace VmomiSupport
{
   /// <summary>
   /// A VirtualAppNode represents a node which corresponds to a vApp.
   /// This node has a reference to a VApp, if it has a parent vApp, that parent vApp node,
   /// the summary of the vApp, the folder the vApp is in and the node the folder
   /// corresponds to
   /// </summary>
   internal class VirtualAppNodeImpl : ResourcePoolNodeImpl, VirtualAppNode3
   {
      private VirtualApp.Summary mVAppSummary;
      private Folder            mParentFolder;
      private FolderNode        mParentFolderNode;
      private DatastoreArray    mDatastores;
      private NetworkArray      mNetworks;
      private PropertyChangeListener<VirtualAppNode, DatastoreArray> mDatastoresChangeListeners;
      private PropertyChangeListener<VirtualAppNode, NetworkArray> mNetworksChangeListeners;
      private VirtualAppNode2   mParentVAppNode;
      private VirtualApp        mParentVApp;
      private Vmomi.Ext.ManagedByInfo mManagedBy;

      public event PropertyChangeListener<VirtualAppNode, DatastoreArray> DatastoresChangeListeners
      {
         add
         {
            // Captured before the add so the filter is created only when the first real listener
            // arrives; a null handler never creates a filter.
            var first = (mDatastoresChangeListeners == null);
            mDatastoresChangeListeners += value;
            if (first && value != null)
            {
               // first time a client has expressed interest in this data
               // Hence, create a filter for the datastores in this virtual app
               CreateDatastoreFilter();
               OnHasDataClientsChange();
            }
            else if (value != null)
            {
               // already created filter in the past.. Another client has expressed interest in
               // the same filter. Give the new client the latest dko
               if (mDatastores != null)
               {
                  // Only the newly added handler is called, so earlier listeners are not sent a
                  // duplicate of the list they already hold.
                  value(this, mDatastores);
               }
            }
         }
         remove
         {
            // Captured before the remove so the filter is torn down exactly once, when the last
            // listener leaves; removing from an empty list does nothing.
            var last = (mDatastoresChangeListeners != null);
            mDatastoresChangeListeners -= value;
            if (last && (mDatastoresChangeListeners == null))
            {
               // last client showed interest in this data
               // Hence, destroy the filter for the datastores in this virtual app.
               // Also, erase the datastores list.
               mDatastores = null;
               var uMgr = ((Service)Owner.Service).UpdatesManager;
               uMgr.RemoveAssociatedFilters(this.OnDatastoreUpdates);
               OnHasDataClientsChange();
            }
         }
      }

      /// <summary>
      /// Watches only the datastore property of this vApp's managed object; the update callback
      /// doubles as the key used to remove the filter later.
      /// </summary>
      private void CreateDatastoreFilter()
      {
         var fSpec = PropertyCollector.FilterSpec.NewInstance();
         var oSet = PropertyCollector.ObjectSpec.NewInstance();
         oSet.Obj = ManagedObject;
         fSpec.ObjectSet.Append(oSet);
         var pSet = PropertyCollector.PropertySpec.NewInstance();
         pSet.Type = typeof(VirtualApp);
         pSet.PathSet.Append(MetaTypes.Vmomi.VirtualApp.PropertyPath.Datastore);
         fSpec.PropSet.Append(pSet);

         var uMgr = ((Service)Owner.Service).UpdatesManager;
         uMgr.CreateFilter(null, fSpec, true, this.OnDatastoreUpdates);
      }

      private void OnDatastoreUpdates(PropertyCollector.FilterUpdateArray fUpdates)
      {
         // Each callback serves one filter, so only the first filter update is read.
         Diagnostics.Assert(fUpdates.Count == 1, "only 1 filter handled here");
         foreach (PropertyCollector.ObjectUpdate oUpdate in fUpdates[0].ObjectSet)
         {
            foreach (PropertyCollector.Change change in oUpdate.ChangeSet)
            {
               if (change.Name == MetaTypes.Vmomi.VirtualApp.PropertyPath.Datastore)
               {
                  // A change to the whole property replaces the list, including with null.
                  mDatastores = (DatastoreArray)change.Val;
               }
               else if (change.Name.Super == MetaTypes.Vmomi.VirtualApp.PropertyPath.Datastore)
               {
                  if (change.Op_ == PropertyCollector.Change.Op.add)
                  {
                     // A whole-property change may have left no list to add to.
                     if (mDatastores == null)
                     {
                        mDatastores = new DatastoreArray();
                     }
                     mDatastores.Append((Datastore)change.Val);
                  }
                  else if (change.Op_ == PropertyCollector.Change.Op.remove ||
                           change.Op_ == PropertyCollector.Change.Op.indirectRemove)
                  {
                     // Removal changes carry no value, so the removed datastore is looked up by
                     // its array key in the service's object cache.
                     var key = change.Name.ArrayKey;
                     var datastore = (Datastore)((Service)Owner.Service).ManagedObjects[typeof(Datastore), key];
                     mDatastores.Remove(datastore);
                  }
               }
            }
         }
         // Listeners get the list after the whole batch is applied, once per callback rather than
         // once per change.
         if (mDatastoresChangeListeners != null)
         {
            mDatastoresChangeListeners(this, mDatastores);
         }
      }

      public event PropertyChangeListener<VirtualAppNode, NetworkArray> NetworksChangeListeners
      {
         add
         {
            // Same first-listener rule as the datastore event: the network filter exists only
            // while at least one listener is attached.
            var first = (mNetworksChangeListeners == null);
            mNetworksChangeListeners += value;
            if (first && value != null)
            {
               // first time a client has expressed interest in this data
               // Hence, create a filter for the networks in this virtual app
               CreateNetworkFilter();
               OnHasDataClientsChange();
            }
            else if (value != null)
            {
               // already created filter in the past.. Another client has expressed interest in
               // the same filter. Give the new client the latest dko
               if (mNetworks != null)
               {
                  value(this, mNetworks);
               }
            }
         }
         remove
         {
            // Same last-listener rule as the datastore event: the filter is removed and the cached
            // list dropped when the final listener leaves.
            var last = (mNetworksChangeListeners != null);
            mNetworksChangeListeners -= value;
            if (last && (mNetworksChangeListeners == null))
            {
               // last client showed interest in this data
               // Hence, destroy the filter for the networks in this virtual app.
               // Also, erase the networks list.
               mNetworks = null;
               var uMgr = ((Service)Owner.Service).UpdatesManager;
               uMgr.RemoveAssociatedFilters(this.OnNetworkUpdates);
               OnHasDataClientsChange();
            }
         }
      }

      private void CreateNetworkFilter()
      {
         var fSpec = PropertyCollector.FilterSpec.NewInstance();
         var oSet = PropertyCollector.ObjectSpec.NewInstance();
         oSet.Obj = ManagedObject;
         fSpec.ObjectSet.Append(oSet);
         var pSet = PropertyCollector.PropertySpec.NewInstance();
         pSet.Type = typeof(VirtualApp);
         pSet.PathSet.Append(MetaTypes.Vmomi.VirtualApp.PropertyPath.Network);
         fSpec.PropSet.Append(pSet);

         var uMgr = ((Service)Owner.Service).UpdatesManager;
         uMgr.CreateFilter(null, fSpec, true, this.OnNetworkUpdates);
      }

      /// <summary>
      /// Mirrors the datastore handler: full values replace the list, indexed adds and removes edit
      /// it, and listeners are called once at the end.
      /// </summary>
      private void OnNetworkUpdates(PropertyCollector.FilterUpdateArray fUpdates)
      {
         Diagnostics.Assert(fUpdates.Count == 1, "only 1 filter handled here");
         foreach (PropertyCollector.ObjectUpdate oUpdate in fUpdates[0].ObjectSet)
         {
            foreach (PropertyCollector.Change change in oUpdate.ChangeSet)
            {
               if (change.Name == MetaTypes.Vmomi.VirtualApp.PropertyPath.Network)
               {
                  mNetworks = (NetworkArray)change.Val;
               }
               else if (change.Name.Super == MetaTypes.Vmomi.VirtualApp.PropertyPath.Network)
               {
                  if (change.Op_ == PropertyCollector.Change.Op.add)
                  {
                     if (mNetworks == null)
                     {
                        mNetworks = new NetworkArray();
                     }
                     mNetworks.Append((Network)change.Val);
                  }
                  else if (change.Op_ == PropertyCollector.Change.Op.remove ||
                           change.Op_ == PropertyCollector.Change.Op.indirectRemove)
                  {
                     var key = change.Name.ArrayKey;
                     // The removed network is resolved by array key, since remove changes carry no
                     // value.
                     var network = ((Service)Owner.Service).ManagedObjects[typeof(Network), key];
                     mNetworks.Remove(network);
                  }
               }
            }
         }
         if (mNetworksChangeListeners != null)
         {
            mNetworksChangeListeners(this, mNetworks);
         }
      }

      #region VirtualAppNode3 members

      /// <summary>
      /// Used to determine if the vApp is either running OR in an intermediate
      /// (states after the initial true state and not yet a true state)
      /// </summary>
      public bool IsVAppRunning
      {
         get
         {
            // Suspended counts as not running even when the state is starting, started or
            // stopping; a null Suspended flag is treated as not suspended.
            if ((mVAppSummary != null) && 
                (vAppSummary.Suspended != true) &&
                ((mVAppSummary.VAppState == VirtualApp.VAppState.starting) ||
                 (mVAppSummary.VAppState == VirtualApp.VAppState.started) || 
                 (mVAppSummary.VAppState == VirtualApp.VAppState.stopping)))
            {
               return true;
            }
            return false;
         }
      }

      /// <summary>
      /// Used to determine if the vApp is suspended, i.e. the suspended flag of its
      /// summary is set and true
      /// </summary>
      public bool IsVAppSuspended
      {
         get
         {
            if (mVAppSummary != null)
            {
               return (vAppSummary.Suspended.HasValue && 
                       vAppSummary.Suspended.Value);
            }
            return false;
         }
      }

      /// <summary>
      /// The summary information for the vApp
      /// </summary>
      public VirtualApp.Summary vAppSummary
      {
         get { return mVAppSummary; }
         set { mVAppSummary = value; }
      }

      /// <summary>
      /// The parent virtual-app node
      /// </summary>
      public new VirtualAppNode2 ParentVAppNode
      {
         get
         {
            // Recomputed on every read so the node follows the latest ParentVApp value.
            RecomputeParentVAppNodeIfNeeded();
            return mParentVAppNode;
         }
      }

      /// <summary>
      /// The parent vApp if it exists.
      /// </summary>
      public VirtualApp ParentVApp
      {
         set { mParentVApp = value; }
      }

      /// <summary>
      /// Returns the managedBy info. This object is composed of a extensionKey and a type.
      /// If set, this means the vApp rep. a service managed by an entity.
      /// </summary>
      public Vmomi.Ext.ManagedByInfo ManagedBy
      {
         get { return mManagedBy; }
         set { mManagedBy = value; }
      }

      #endregion

      public new FolderNode ParentFolderNode
      {
         get
         {
            // Unlike the setter of ParentFolder, this read may fetch the folder from the server
            // when it is not in the local inventory.
            RecomputeParentFolderNodeIfNeeded(Inventory.NodeLookupType.RetrieveIfNotLocal);
            return mParentFolderNode;
         }
         set
         {
            Diagnostics.Assert(value != null, "Setting parent folder node to null");
            // Re-setting the same node, or a node that already lists this vApp, is a no-op so
            // AddVApp is not repeated.
            if (object.ReferenceEquals(value, mParentFolderNode))
            {
               return;
            }
            else if (value.childNodes.Contains(this))
            {
               return;
            }
            // The node must match the folder set through ParentFolder; set ParentFolder first.
            Diagnostics.Assert(value.ManagedObject == mParentFolder, "folder node does not match the folder");
            mParentFolderNode = value;
            ((FolderNodeImpl)mParentFolderNode).AddVApp(this);
         }
      }

      public Folder ParentFolder
      {
         get { return mParentFolder; }
         set {
               // The same folder keeps its node, but a node that was unknown before may now be
               // found locally.
               if (object.ReferenceEquals(mParentFolder, value))
               {
                  RecomputeParentFolderNodeIfNeeded(Inventory.NodeLookupType.IfAvailable);
                  return;
               }

               // Detaches from the old folder node before the folder changes so this vApp is not
               // left listed under two folders.
               var oldParent = mParentFolderNode as FolderNodeImpl;
               if (oldParent != null)
               {
                  oldParent.RemoveVApp(this);
                  mParentFolderNode = null;
               }

               mParentFolder = value;
               mParentFolderNode = null;
               // Only a node already present locally is attached here; no server lookup is made
               // while setting.
               RecomputeParentFolderNodeIfNeeded(Inventory.NodeLookupType.IfAvailable);
            }
      }

      private void RecomputeParentFolderNodeIfNeeded(Inventory.NodeLookupType lookupType)
      {
         if (mParentFolder == null)
         {
            // well.. nothing to do
            return;
         }
         else if (mParentFolderNode != null && mParentFolderNode.childNodes.Contains(this))
         {
            // we know who our parent is, and he's agreeable to that.
            return;
         }
         else if (Owner == null)
         {
            return;
         }

         var inventory = Owner;
         // IfAvailable stays local: a folder not yet in the inventory leaves the node unset until
         // a later read.
         if (lookupType == Inventory.NodeLookupType.IfAvailable && !inventory.Contains(mParentFolder))
         {
            return;
         }

         // With RetrieveIfNotLocal the lookup may return null, leaving the node unset.
         mParentFolderNode = (FolderNode)Owner.GetNode(mParentFolder);
         if (mParentFolderNode != null)
         {
            ((FolderNodeImpl)mParentFolderNode).AddVApp(this);
         }
      }

      private void RecomputeParentVAppNodeIfNeeded()
      {
         // Clears the node when the parent vApp has been removed.
         if ((mParentVApp == null) && (mParentVAppNode != null))
         {
            mParentVAppNode = null;
            return;
         }
         else if (Owner == null)
         {
            return;
         }
         // Runs on every read while a parent vApp is set, with no cache check.
         mParentVAppNode = (VirtualAppNode2)Owner.GetNode(mParentVApp);
      }
   }
}
