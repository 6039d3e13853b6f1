/*
 * Holds inventory nodes the primary cache has dropped and keeps them current through a server-side
 * list view watched by a property-collector filter. Nodes with data clients sit in a strong map;
 * nodes without them sit in a weak map and may be garbage collected. Nodes moving out of or back
 * into the primary cache are mirrored by adding or removing objects on the view. View updates
 * arrive in OnUpdates, which patches node data and fires events, and rejected view edits are
 * undone in OnListViewModifyReturn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Vmomi.View;
using VirtualInfrastructure;
using PropCollector = Vmomi.Core.PropertyCollector;
using VirtualInfrastructure.Utils;
using Log = VirtualInfrastructure.Utils.Logger;
using Diag = VirtualInfrastructure.Utils.Diagnostics;
using static VirtualInfrastructure.Utils.Log;

namespace VmomiSupport.Inventory {
   // sub-class to expose this distinction only to InventoryData
   internal class SecondaryNodeCache_ListViewImpl : SecondaryNodeCache, InventoryCacheInternal, IDisposable
   {
      /* fields and props */
      private const int EXPECTED_MAX_WEAK_CACHE_SIZE = 16;
      /// <summary>
      /// Supplies the logger, assertions, updates manager and primary inventory.
      /// </summary>
      private VmomiSupport.Services.ServiceInternal _service;
      private ViewManager _viewManager;
      /// <summary>
      /// Created lazily; stays null if creation fails, which makes ModifyListView a no-op and lets
      /// a later call retry.
      /// </summary>
      private ListView _listView;

      /* methods */
      public bool Contains(InventoryTreeNode node) {
         if (node == null) return false;
         return Contains(node.ManagedObject);
      }
      
      /// <summary>
      /// The maps are cleared before the connection check, so a disconnected service still leaves
      /// the cache empty; server-side teardown happens only while connected.
      /// </summary>
      public void Dispose() {
         mStrongNodes.Clear();
         mWeakNodes.Clear();

         if (!_service.Connected) return;

         if (_listView != null) {
            _listView.Destroy(null);
         }
         UpdatesManager upManager = _service.UpdatesManager;
         upManager.RemoveAssociatedFilters(OnUpdates);
      }

      public VmomiSupport.Services.ServiceInternal Service {
         get { return _service; }
         // Setting the same value is ignored; the assertion allows only null to a service or a
         // service to null.
         set {
            if (_service == value) return;
            ViDebug.Assert(_service == null || value == null, "can only set it once");
            _service = value;
         }
      }

      public ViewManager ViewManager { get { return _viewManager; } set { _viewManager = value; } }

      public bool Contains(ManagedObject inventoryObj) {
         return (NodeFromCache(inventoryObj) != null);
      }

      /// <summary>
      /// Nodes with data clients go straight into the strong map; the others are held weakly.
      /// Objects newly cached in either map are added to the list view so their updates keep
      /// flowing.
      /// </summary>
      public void OnNodesRemovedFromPrimaryCache(List<InventoryTreeNodeInternal> nodes) {
         ManagedObjectArray toAddToView = new ManagedObjectArray(nodes.Count);
         List<WeakReference> candidatesForWeakCache = new List<WeakReference>(nodes.Count);

         // Add nodes to strong and weak cache

            foreach (InventoryTreeNode nodeObj in nodes) {
               InventoryTreeNodeInternal node = nodeObj as InventoryTreeNodeInternal;
            if (node == null) continue;

            // TryAddToStrongCache returns false for an object already strongly held, so a
            // duplicate is not added to the view twice.
            if (node.HasDataClients) {
               if (TryAddToStrongCache(node)) {
                  toAddToView.Append(node.ManagedObject);
               }
            } else {
               candidatesForWeakCache.Add(new WeakReference(node));
            }
         }

         // Clearing the caller's list drops its references, so the forced collection can reclaim
         // candidates nobody else holds, and TryAddToWeakCache then skips them as dead.
         nodes.Clear();
         GC.Collect();

         foreach (WeakReference nodeRef in candidatesForWeakCache) {
            InventoryTreeNodeInternal node = TryAddToWeakCache(nodeRef);
            if (node != null) {
               toAddToView.Append(node.ManagedObject);
            }
         }

         //If cache is empty, no need to do anything
         if (this.IsCacheEmpty && toAddToView.Count == 0) {
            return;
         }

         // The first view is created already holding toAddToView, and the weak map is not pruned
         // on this call.
         if (_listView == null) {
            CreateListViewAndFilter(toAddToView);
            return;
         }

         ManagedObjectArray toRemoveFromView = PruneWeakCache();
         ModifyListView(toAddToView, toRemoveFromView);
      }

      /// <summary>
      /// Prunes only when the weak map exceeds EXPECTED_MAX_WEAK_CACHE_SIZE, which is a trigger,
      /// not a cap. For example, 17 entries with 5 dead lose those 5, whose keys are returned for
      /// removal from the view, leaving 12; at 16 entries nothing is checked.
      /// </summary>
      private ManagedObjectArray PruneWeakCache() {
         ManagedObjectArray toRemoveFromView = new ManagedObjectArray();
         if (mWeakNodes.Count > EXPECTED_MAX_WEAK_CACHE_SIZE) {
            int sizeBefore = mWeakNodes.Count;
            // Keys are copied first because removing from a Dictionary while enumerating its Keys
            // throws.
            ManagedObject[] weakMapKeys = new ManagedObject[sizeBefore];
            mWeakNodes.Keys.CopyTo(weakMapKeys, 0);

            foreach (ManagedObject key in weakMapKeys) {
               WeakReference value = mWeakNodes[key];
               if (!value.IsAlive) {
                  toRemoveFromView.Append(key);
                  mWeakNodes.Remove(key);
               }
            }

            int sizeAfter = mWeakNodes.Count;
            Log.Trace("Attempted cleanup of the weak map in the SecondaryCache." +
                      string.Format("Size before: {0}, Size after: {1}", sizeBefore, sizeAfter));
         }
         return toRemoveFromView;
      }

      /// <summary>
      /// Skips the server call when there is no view or both arrays are null or empty; the result
      /// arrives later in OnListViewModifyReturn.
      /// </summary>
      private void ModifyListView(ManagedObjectArray toAddToView, ManagedObjectArray toRemoveFromView) {
         if (_listView == null) return;

         if ((toAddToView != null && toAddToView.Count > 0) ||
             (toRemoveFromView != null && toRemoveFromView.Count > 0)) {
            _listView.Modify(toAddToView, toRemoveFromView, OnListViewModifyReturn);
         }
      }


      /// <summary>
      /// Nodes taken back by the primary cache leave whichever secondary map holds them and are
      /// removed from the view, so each object is tracked by one cache at a time.
      /// </summary>
      public void OnNodesAddedToPrimaryCache(List<InventoryTreeNodeInternal> nodes) {
         ManagedObjectArray toRemoveFromView = new ManagedObjectArray(nodes.Count);

         foreach (InventoryTreeNode nodeObj in nodes) {
            ManagedObject mo = nodeObj.ManagedObject;
            if (mStrongNodes.ContainsKey(mo)) {
               ViDebug.Assert(!mWeakNodes.ContainsKey(mo), "shouldn't be in both weak and strong caches");

               mStrongNodes.Remove(mo);
               toRemoveFromView.Append(mo);
            } else if (mWeakNodes.ContainsKey(mo)) {
               mWeakNodes.Remove(mo);
               toRemoveFromView.Append(mo);
            }
         }

         ModifyListView(null, toRemoveFromView);
      }

      /// <summary>
      /// Null when the entity is null or nothing is cached or fetched.
      /// </summary>
      public InventoryTreeNodeInternal GetNode(ManagedObject entity) {
         if (entity == null) return null;

         ManagedObject[] entities = new ManagedObject[1];
         entities[0] = entity;
         IList<InventoryTreeNodeInternal> nodes = GetNodes(entities, InvocationType.Sync);

         if (nodes.Count <= 0) return null;
         return nodes[0];
      }

      /// <summary>
      /// Cached nodes are returned first. With Sync, misses are fetched synchronously and
      /// weakly cached; otherwise they are only added to the view and arrive later through
      /// OnUpdates.
      /// </summary>
      public IList<InventoryTreeNodeInternal> GetNodes(ManagedObject[] entities, InvocationType invocationType) {
         if(entities == null || entities.Length == 0) {
            return new List<InventoryTreeNodeInternal>(0);
         }

         List<InventoryTreeNodeInternal> nodes = new List<InventoryTreeNodeInternal>(entities.Length);

         // Load nodes from cache

         List<ManagedObject> entitiesNotFoundInCache = new List<ManagedObject>(entities.Length);

         // Hits come first, so the result order can differ from entities, and a non-Sync call
         // returns only the hits.
         foreach (ManagedObject entity in entities) {
            InventoryTreeNodeInternal node = NodeFromCache(entity);
            if (node != null) {
               nodes.Add(node);
            } else {
               entitiesNotFoundInCache.Add(entity);
            }
         }

         if (entitiesNotFoundInCache.Count == 0) return nodes;
         
         // Fetch from server missing nodes

         LogRetrievalMsg(entitiesNotFoundInCache);

         // Created empty here; the misses are added by the ModifyListView call below.
         if (_listView == null) {
            CreateListViewAndFilter(null);
         }
         if (invocationType == InvocationType.Sync) {
            IList<InventoryTreeNodeInternal> newNodes = Common.FetchObjectsFromServer(entitiesNotFoundInCache, _service);
            foreach (InventoryTreeNodeInternal node in newNodes) {
               // Fetched nodes are held only weakly, so after this call they stay cached only
               // while a caller keeps them.
               TryAddToWeakCache(new WeakReference(node));
               nodes.Add(node);
            }
         }

         // Misses are added to the view on both paths, so later updates for them reach OnUpdates.
         ManagedObjectArray entitiesAddedToList = new ManagedObjectArray(entitiesNotFoundInCache.ToArray());
         ModifyListView(entitiesAddedToList, null);

         return nodes;
      }
      
      /// <summary>
      /// Raised after each node's own change event, with the nodes whose data changed in the batch.
      /// </summary>
      public event NotifyHandler<IList<InventoryTreeNodeInternal>> ChangeListeners;

      private void LogRetrievalMsg(ManagedObject entity) {
         string traceCallerType = Diag.GetCallstackTop_SkippingPastType(typeof(InventoryData));
         String msg = string.Format("secondary cache: retrieving a node for {0} as requested by {1}",
                                    entity.Suid, traceCallerType);
         Log.Trace(msg, TraceType.BenignOddity);
      }

      private void LogRetrievalMsg(IList<ManagedObject> entities) {
         string traceCallerType = Diag.GetCallstackTop_SkippingPastType(typeof(InventoryData));
         string[] suids = new string[entities.Count];
         int idx = 0;
         foreach (ManagedObject entity in entities) {
            suids[idx++] = entity.Suid;
         }
         // The tripled braces produce literal braces, as in "{a, b}".
         String msg = string.Format("secondary cache: retrieving a node for {{{0}}} as requested by {1}",
                                    string.Join(", ", suids), traceCallerType);
         Log.Trace(msg, TraceType.BenignOddity);
      }

      private bool IsCacheEmpty {
         get { return ((mStrongNodes == null || mStrongNodes.Count == 0) &&
                       (mWeakNodes == null || mWeakNodes.Count == 0));
         }
      }

      /// <summary>
      /// A failed CreateListView is only traced and leaves _listView null.
      /// </summary>
      private void CreateListViewAndFilter(ManagedObjectArray toAddToView) {
         try {
            _listView = _viewManager.CreateListView(null);
         } catch(Exception e) {
            Log.Trace(e);
            return;
         }
         PopulateNewListViewAndCreateFilter(toAddToView);
      }

      /// <summary>
      /// Objects are added before the filter exists. The filter starts at the list view and follows
      /// its view property, so the collector reports inventory properties of each object in the
      /// view to OnUpdates.
      /// </summary>
      private void PopulateNewListViewAndCreateFilter(ManagedObjectArray toAddToView) {
         ModifyListView(toAddToView, null);

         PropCollector.FilterSpec fSpec = PropCollector.FilterSpec.NewInstance();
         PropCollector.ObjectSpec oSpec = PropCollector.ObjectSpec.NewInstance();
         oSpec.Obj = _listView;
         fSpec.ObjectSet.Append(oSpec);
         oSpec.SelectSet = PropertyCollectorOps.ToSelectSpecs(VmomiSupport.MetaTypes.Vmomi.View.ListView.PropertyPath.View);
         const bool includeComponentProps = true;
         fSpec.PropSet = Common.InventoryObjectProperties(_service.Inventory.ExtraPropertiesRequested,includeComponentProps, _service.Inventory.IsSingleHost);

         UpdatesManager upManager = _service.UpdatesManager;
         upManager.CreateFilter(null, fSpec, true, OnUpdates);
      }

      /// <summary>
      /// Subscribes to the node's data-clients changes and drops any weak entry, so the object sits
      /// in one map only.
      /// </summary>
      private bool TryAddToStrongCache(InventoryTreeNodeInternal node) {
         if (node == null || mStrongNodes.ContainsKey(node.ManagedObject)) {
            return false;
         }
         ManagedObject mo = node.ManagedObject;
         mStrongNodes.Add(mo, node);
         node.DataClientsExistenceListener += OnNodeDataClientsExistenceChange;

         if (mWeakNodes.ContainsKey(mo)) {
            mWeakNodes.Remove(mo);
         }

         return true;
      }

      /// <summary>
      /// Returns the node so the caller can add it to the view, or null when the reference is dead
      /// or the object is already cached; the check and the insert share one lock.
      /// </summary>
      private InventoryTreeNodeInternal TryAddToWeakCache(WeakReference nodeRef) {
         if (nodeRef == null || !nodeRef.IsAlive) return null;

         InventoryTreeNodeInternal node = (InventoryTreeNodeInternal)nodeRef.Target;
         ManagedObject mo = node.ManagedObject;

         lock (this) {
            if (Contains(mo)) return null;
            mWeakNodes[mo] = nodeRef;
         }
         node.DataClientsExistenceListener += OnNodeDataClientsExistenceChange;
         return node;
      }
      
      /// <summary>
      /// Strong entries win. A weak entry whose node was collected yields null although its key
      /// remains, which ProcessUpdates uses to spot dead entries.
      /// </summary>
      private InventoryTreeNodeInternal NodeFromCache(ManagedObject inventoryObj) {
         if (inventoryObj == null)
            return null;

         lock (this) {
            if (mStrongNodes.ContainsKey(inventoryObj))
               return mStrongNodes[inventoryObj];

            if (!mWeakNodes.ContainsKey(inventoryObj)) {
               return null;
            }
            WeakReference nodeRef = mWeakNodes[inventoryObj];
            return (InventoryTreeNodeInternal)nodeRef.Target;
         }
      }

      /// <summary>
      /// ManagedObjectNotFound and NoPermission name one object, which is dropped from the cache.
      /// Any other error is reported as internal and removes nothing. Objects in the returned array
      /// are dropped too.
      /// </summary>
      private void OnListViewModifyReturn(MethodInvocation mi) {
         ManagedObject faultedManagedObject = null;
         if (mi.Error is Vmomi.Fault.ManagedObjectNotFound) {
            faultedManagedObject = ((Vmomi.Fault.ManagedObjectNotFound) mi.Error).Obj;
         } else if (mi.Error is Vmomi.Fault.NoPermission) {
            faultedManagedObject = ((Vmomi.Fault.NoPermission) mi.Error).Object;
         } else if (mi.Error != null) {
            Common.NotifyInternalError(_service, mi.Error);
            return;
         }

         if (faultedManagedObject != null)
            RemoveFromCache(faultedManagedObject);

         ManagedObjectArray missingEntries = mi.ReturnValue as ManagedObjectArray;

         if (missingEntries != null) {
            foreach (ManagedObject missingEntry in missingEntries) {
               RemoveFromCache(missingEntry);
            }
         }
      }

      /// <summary>
      /// Prefers the strong node over a live weak target and destroys its filters outside the lock;
      /// an entity held nowhere, or only by a collected node, leaves nothing to destroy.
      /// </summary>
      private void RemoveFromCache(ManagedObject entity) {
         InventoryTreeNodeInternal node = null;

         lock (this) {
            if (mStrongNodes.ContainsKey(entity)) {
               node = mStrongNodes[entity];
               mStrongNodes.Remove(entity);
            }
            if (mWeakNodes.ContainsKey(entity)) {
               node = node ?? mWeakNodes[entity].Target as InventoryTreeNodeInternal;
               mWeakNodes.Remove(entity);
            }
         }
         if (node != null) {
            node.DestroyFilters();
         }
      }

      /// <summary>
      /// Nodes fire their own events before raw updates reach the inventory, and ChangeListeners
      /// hear last.
      /// </summary>
      private void OnUpdates(PropCollector.FilterUpdateArray fUpdates) {
         // First have the secondary cache process all the updates, including
         //  property updates for nodes not in the cache, because
         //  we may require nodes not already cached if other nodes become unvisited
         List<InventoryTreeNodeInternal> changedNodes = ProcessUpdates(fUpdates);

         foreach (InventoryTreeNodeInternal node in changedNodes) {
            node.FireChangeEvent();
         }

         // fire off the raw updates properties
         _service.Inventory.NotifyRawUpdatesListeners(fUpdates);

         // fire off the caches' view of the updates
         if (this.ChangeListeners != null) {
            ChangeListeners(changedNodes);
         }
      }

      // called when there are property updates to process
      // 1) update the inventory tree nodes in the cache
      // 2) remove nodes that are not present
      // return a list changed nodes, but they will only we firing if inventory,
      // the primary inventory node cache decided to fire. Note a node may not be in the
      // secondary cache (because it wasn't explictly requested), but the inventory
      // will fetch it and give property updates 
      private List<InventoryTreeNodeInternal> ProcessUpdates(PropCollector.FilterUpdateArray fUpdates) {
         List<InventoryTreeNodeInternal> changedNodes = new List<InventoryTreeNodeInternal>();
         ManagedObjectArray removedFromView = new ManagedObjectArray();

         foreach (PropCollector.FilterUpdate fUpdate in fUpdates) {
            foreach (PropCollector.ObjectUpdate oUpdate in fUpdate.ObjectSet) {
               ManagedObject obj = oUpdate.Obj;

               if (oUpdate.Kind_ == PropCollector.ObjectUpdate.Kind.Leave) {
                  // entity is not visited on view anymore, so we need to remove it from the cache
                  RemoveFromCache(obj);
                  continue;
               }

               // attempt to obtain node from cache
               InventoryTreeNodeInternal node = NodeFromCache(obj);
               // A weak key whose node was collected is queued for removal from the view, and its
               // changes are skipped.
               if (node == null && mWeakNodes.ContainsKey(obj)) {
                  removedFromView.Append(obj);
                  RemoveFromCache(obj);
                  continue;
               }

               
               // Uncached objects still get their changes. The primary inventory's node is used if
               // it exists; otherwise a new node is created and weakly cached, so it lasts only
               // while something references it.
               if (node == null) {                  
                  if (_service.Inventory.Contains(obj)) {
                     node = _service.Inventory.GetNode(obj);
                  } else {
                     node = Common.NewNode(obj);
                     node.Owner = _service.Inventory;
                     TryAddToWeakCache(new WeakReference(node));
                  }
               }               
               bool anyDataChanges = false;
               foreach (PropCollector.Change change in oUpdate.ChangeSet) {
                  // |= evaluates every call, so each change is applied even after an earlier one
                  // reported a data change.
                  anyDataChanges |= Common.ApplyPropertyDataToNode(change.Name, change.Val, node, change.Op_);
               }

               if (anyDataChanges) { // make sure we don't send redundant updates
                  changedNodes.Add(node);
               }
            }
         }
         // All dead weak entries found in the batch leave the view in one call.
         ModifyListView(null, removedFromView);

         return changedNodes;

      }

      /// <summary>
      /// A node that gains data clients moves from the weak map to the strong map; one that loses
      /// them is demoted to a new weak reference, letting it be collected.
      /// </summary>
      private void OnNodeDataClientsExistenceChange(InventoryTreeNodeInternal node) {
         ManagedObject mo = node.ManagedObject;
         InventoryTreeNode treeNode = NodeFromCache(node.ManagedObject);

         // optimization for when a newly created node is resolved to have data clients present/absent
         // it will not be in the cache
         if (treeNode != node) {
            return;
         }

         if (node.HasDataClients) {
            if (mWeakNodes.ContainsKey(mo)) {
               mWeakNodes.Remove(mo);
               mStrongNodes.Add(mo, node);
            }
         } else {
            // DataClients are gone, let's move the node reference to the weak map
            if (mStrongNodes.ContainsKey(mo)) {
               mStrongNodes.Remove(mo);
               mWeakNodes.Add(mo, new WeakReference(node));
            }
         }
      }

      /// <summary>
      /// An object is expected in at most one of the two maps, as asserted in
      /// OnNodesAddedToPrimaryCache.
      /// </summary>
      private readonly Dictionary<ManagedObject, InventoryTreeNodeInternal> mStrongNodes =
         new Dictionary<ManagedObject, InventoryTreeNodeInternal>();


      /// <summary>
      /// Entries can outlive their node until PruneWeakCache, ProcessUpdates or RemoveFromCache
      /// drops them.
      /// </summary>
      private readonly Dictionary<ManagedObject, WeakReference> mWeakNodes =
         new Dictionary<ManagedObject, WeakReference>();

      private enum ReferenceType {
         Strong, 
         Weak
      }

      /// <summary>
      /// Falls back to Unknown before a service is set, so the Service setter's assertion works on
      /// the first assignment.
      /// </summary>
      private VirtualInfrastructure.Utils.Diagnostics ViDebug { get {
         if (_service == null) return VirtualInfrastructure.Utils.Diagnostics.Unknown;
         return _service.VIDebug;
      } }

      private VirtualInfrastructure.Utils.Logger Log { get {
         if (_service == null) return Logger.Unknown;
         return _service.Log;
      } }
   }
}
