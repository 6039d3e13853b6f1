/*
 * Keeps a client-side cache of inventory tree nodes, keyed by each managed object's Suid, and
 * fills it from property-collector updates. Setting Activated to true runs Startup, which either
 * hands a view-manager retriever the OnUpdates callback or creates a property filter on the root
 * folder. Setting it to false raises InventoryDataCleared and then Cleanup empties the caches and
 * disposes the retriever, secondary cache and topology. Each batch of updates flows through
 * OnUpdates, which adds, modifies and removes nodes and re-links parents that arrive after their
 * children through a relationship cache. It then informs the topology, raw and change listeners,
 * pending asynchronous GetNodes requests and the secondary cache. Lookups fall back from this
 * cache to the secondary cache, then to the server or the topology, and the class also reserves
 * unique names for children being created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using Vim = Vmomi.Core;
using static Vmomi.Core.PropertyCollector;
using Vmomi.Fault;
using VimCore = Vmomi.Core;
using VmomiSupport.Services;
using Vmomi;

namespace VmomiSupport
   {
   /// <summary>
   /// Three locks appear: Startup, Cleanup and the synchronized InventoryEvent accessors lock on
   /// the instance, name reservations lock on mNamesInProgress, and pending node requests lock on
   /// _pendingNodeRequests. Reads of mNodeDictionary in the update and lookup paths take none of
   /// these.
   /// </summary>
   internal class InventoryDataImpl : InventoryDataInternal2
     {
     /// <summary>
     /// Assigned through the Service setter. Log and VIDebug fall back to their Unknown instances
     /// while it is null, but Startup, Cleanup, InitFilters and IsValidInventoryEntity dereference
     /// it, so it must be set before Activated becomes true.
     /// </summary>
     private VmomiSupport.Services.ServiceInternal _service;

     internal InventoryDataImpl()
        {
        // The initial capacity is 1000. GetNodes and NodeFromCache treat a null from this map's
        // indexer as "not cached" rather than expecting an exception.
        mNodeDictionary = new VirtualInfrastructure.Utils.Map<string, InventoryTreeNodeInternal>(1000);
        // Each lookup object is given this instance, so it resolves its queries against the same
        // node cache.
        mComputeResourceLookup = new Inventory.ComputeResourceLookupImpl(this);
        mDatacenterLookup = new Inventory.DatacenterLookupImpl(this);
        mHostLookup = new Inventory.HostLookupImpl(this);
        mResourcePoolLookup = new Inventory.ResourcePoolLookupImpl(this);
        mVirtualMachineLookup = new Inventory.VirtualMachineLookupImpl(this);
        mNamesInProgress = new VirtualInfrastructure.Utils.Set<string>(1);
        // Maps an (UnestablishedChildren, parent) key to the children that name that parent while
        // the parent has no node in mNodeDictionary. It is maintained by
        // AfterUpdateProcessed_TreatNodeAsChild and AfterUpdateProcessed_TreatNodeAsParent.
        mRelationshipCache =
           new Dictionary<EntityRelationship, List<ManagedObject>>();
        // Replaces the instance created by the field initializer of mTopology.
        mTopology = new Inventory.TopologyImpl();
        mExtraPropertiesRequested = new List<PropertySpec>(1);
        // Raised through InventoryDataInternal2.NotifyPriorAncestrallyAvailable; subscribers
        // attach through the PriorAncestrallyAvailable event.
        mPriorAncestrallyAvailable = new SyncNotifier<ManagedObject>();
        }

     /// <summary>
     /// With waitForTopology false, OnPopulated no longer waits for the topology cache, and
     /// OnTopologyCachePopulated never triggers it. The default, from the field initializer, is
     /// true.
     /// </summary>
     internal InventoryDataImpl(bool waitForTopology) : this()
         {
         mWaitForTopology = waitForTopology;
         }
     #region Inventory contents/properties

     //
     // IInventoryData members
     //
     Inventory.TopologyInternal InventoryDataInternal.Topology
       {
       // The internal interface and the public Topology property return the same object, typed as
       // TopologyInternal here.
       get { return mTopology; }
       }

     public Inventory.Topology Topology
       {
       get { return mTopology; }
       }

     public Vmomi.ManagedEntity Container
       {
       get { return mContainer; }
       set { mContainer = value; }
       }

     public VirtualInfrastructure.TypeArray TypesOfInterest
       {
       get { return mTypesOfInterest; }
       set { mTypesOfInterest = value; }
       }

     public bool Recursive
       {
       get { return mRecursive; }
       set { mRecursive = value; }
       }

     public bool Snapshot
       {
       get { return mSnapshot; }
       set { mSnapshot = value; }
       }

     public VirtualInfrastructure.Utils.Logger Log
       {
       get
          {
          // Returning Logger.Unknown lets callers log before a service is attached without a null
          // check.
          return _service != null ? _service.Log : VirtualInfrastructure.Utils.Logger.Unknown;
          }
       }

     public VirtualInfrastructure.Utils.Diagnostics VIDebug
       {
       get
          {
          return _service != null ? _service.VIDebug : VirtualInfrastructure.Utils.Diagnostics.Unknown;
          }
       }

     public Vmomi.HostSystem SingleHost
       {
       get { return mSingleHost; }
       }

     public UpdatesHandler RawUpdatesListeners
       {
       get { return mRawUpdatesListeners; }
       set { mRawUpdatesListeners = value; }
       }

     public InventoryRetrievingOptions Options
       {
       get { return mOptions; }
       set { mOptions = value; }
       }

     public event InventoryUpdatesHandler InventoryChangeListeners
       {
       add
         {
         mInventoryChangeListeners += value;
         }
       remove
         {
         mInventoryChangeListeners -= value;
         }
       }


     public IList<PropertySpec> ExtraPropertiesRequested
      {
      get
        {
        // Before activation the live list is returned, so callers can add extra property specs.
        // After activation only a read-only wrapper is handed out. InitFilters and
        // ChildrenRetrievingFilterSpec read this list when they build their property sets.
        return mActivated
          ? mExtraPropertiesRequested.AsReadOnly()
          : mExtraPropertiesRequested;
        }
      }

     void InventoryData.EnsureAncestrallyAvailable(
       ManagedEntity entity, PropertyPath parentToUse, InvocationType invocType
       )
       {
       // Nothing is fetched when the entity and its effective parent are both already in this
       // instance's own node dictionary.
       if (IsAncestrallyAvailable(entity, parentToUse))
          {
          return;
          }
       
       VIDebug.Assert(entity != null, "why pass a null entity?");
       // mInventoryRetriever is only created on the view-manager path in Startup, so on the filter
       // path this call has no retriever to use.
       mInventoryRetriever.EnsureAncestrallyAvailable(entity, parentToUse, invocType);
       }


     /// <summary>
     /// Checks only mNodeDictionary, not the secondary cache. The entity must be cached, and so
     /// must the parent reached through parentPathToUse. For example, a cached VM whose folder is
     /// not cached gives false. The inventory root, which has no parent, gives true once it is
     /// cached.
     /// </summary>
     public bool IsAncestrallyAvailable(ManagedObject entity, PropertyPath parentPathToUse)
       {
       if (!ThisCacheContains(entity))
          {
          return false;
          }
       
       InventoryTreeNode entityNode = GetNode(entity);
       ManagedObject parent = Inventory.Common.EffectiveParent(entityNode, parentPathToUse);
       if (parent == null
           && entity == entity.Service.Inventory.Root.ManagedObject)
          {
          return true;
          }
       
       // ThisCacheContains returns false for a null parent, so a non-root entity without an
       // effective parent is reported unavailable.
       return ThisCacheContains(parent);
       }
     /// <summary>
     /// Ownership means presence in this instance's own node dictionary; nodes held only by the
     /// secondary cache do not count.
     /// </summary>
     public bool DirectlyOwns(InventoryTreeNode node)
       {
       if (node == null)
          {
          return false;
          }
       
       return ThisCacheContains(node.ManagedObject);
       }
       
     private bool IsViewManagerUsed
       {
       // This is true only after Startup has created a retriever and given it a view manager, so
       // before activation, or on the filter path, it is false.
       get { return mInventoryRetriever != null && mInventoryRetriever.ViewManager != null; }
       }

     public bool RetrievesEntireInventory
       {
       get
          {
          // An explicit true wins. Otherwise the value is derived from the retrieval path. For
          // example, with the flag false and no retriever it reads true, but once an
          // InventoryViewManager with a view manager exists it reads false.
          return mRetrievesEntireInventory
                 ? mRetrievesEntireInventory
                 : !IsViewManagerUsed;
          }
       set
          {
          mRetrievesEntireInventory = value;
          }
       }
     public event NotifyHandler<ManagedObject> PriorAncestrallyAvailable
       {
       add
         {
         mPriorAncestrallyAvailable += value;
         }
       remove
         {
         mPriorAncestrallyAvailable -= value;
         }
       }

     public bool Contains(ManagedObject inventoryItem)
       {
       // Looks in the primary cache first and only then asks the secondary cache, which exists
       // only on the view-manager path.
       return ThisCacheContains(inventoryItem)
              || (mSecondaryCache != null && mSecondaryCache.Contains(inventoryItem));
       }

     private bool ThisCacheContains(ManagedObject inventoryItem)
       {
       // A null item gives false rather than throwing, and so does a dictionary that is not yet
       // set.
       if (inventoryItem == null || mNodeDictionary == null)
          {
          return false;
          }
       return mNodeDictionary.ContainsKey(inventoryItem.Suid);
       }

     Service InventoryData.Service
       {
       get { return _service; }
       }

     public VmomiSupport.Services.ServiceInternal Service
       {
       get
          {
          return _service;
          }
       set
         {
         // Assigning the same value again is a no-op, so a repeated assignment does not trip the
         // assertion below.
         if (_service == value)
            {
            return;
            }
         // Only a change from null to a service, or from a service back to null, is expected;
         // replacing one service with another asserts.
         VIDebug.Assert((_service == null) || (value == null), "can only set it once");
         _service = value;
         // A retriever created earlier is kept pointing at the current service.
         if (mInventoryRetriever != null)
            {
            mInventoryRetriever.Service = _service;
            }
         }
       }

     public bool Activated
       {
       get { return mActivated; }
       set
          {
          // Only real transitions act, so setting the same value twice does not run Startup or
          // Cleanup twice.
          if (mActivated == value)
             {
             return;
             }
          mActivated = value;
          if (mActivated)
             {
             Startup();
             }
          else
             {
             // InventoryDataCleared is raised while the nodes are still cached; Cleanup empties
             // the caches only afterwards.
             OnInventoryEvent(
                new InventoryEventArgsImpl(InventoryEventType.InventoryDataCleared)
                );
             Cleanup();
             }
          }
       }


     public event InventoryEventHandler InventoryEvent
       {
       // Synchronized accessors lock the instance, as Startup and Cleanup do, so subscribing waits
       // for those to finish.
       [MethodImpl(MethodImplOptions.Synchronized)]
       add { mInventoryEventListeners += value; }
       [MethodImpl(MethodImplOptions.Synchronized)]
       remove { mInventoryEventListeners -= value; }
       }

     public bool IsPopulated
       {
       // Set only by OnPopulated and reset by Cleanup.
       get { return mPopulated; }
       }

     public Vmomi.Folder RootFolder
       {
       get { return mRootFolder; }
       set { mRootFolder = value; }
       }
     #endregion Inventory contents/properties

     #region Startup Cleanup

     public bool IsSingleHost
       {
       // Backed by mIsHostAgent. In single-host mode the root becomes a compute resource or the
       // datacenter's VM folder, and the host system is remembered in mSingleHost.
       get { return mIsHostAgent; }
       set { mIsHostAgent = value; }
       }

     #region Startup Cleanup Helpers

     /// <summary>
     /// Chooses how updates arrive. The view-manager path is taken when the entire inventory is
     /// wanted or the "noview" option is absent, and the service also has a ViewManager. If either
     /// condition fails, the code falls through to a plain property filter on mRootFolder.
     /// </summary>
     private void Startup()
       {
       lock (this)
          {
          mInventoryRetrievalProps =
             Inventory.Common.InventoryRetrievalProperties;

          bool useViewManager = !_service.ClientSpec.CommandLineOptions.IsSpecified("noview");
          Vmomi.View.ViewManager viewManager =
             _service.ServiceInstanceContent.ViewManager;
          // The flag is reset and the one-shot listener is attached before any retriever starts.
          // This ensures the first batch that changes or removes nodes is seen by
          // OnFirstInventoryChange.
          mFirstChangeSeen = false;
          this.InventoryChangeListeners += OnFirstInventoryChange;
          if (mRetrievesEntireInventory || useViewManager)
             {
             if (_service.ServiceInstanceContent.ViewManager != null)
                {
                mTopology.Service = _service;
                mTopology.ViewManager = viewManager;
                mTopology.Root = mRootFolder;
                mTopology.ErrorListeners += OnTopologyError;
                // The topology gets the same service, view manager and root folder, and is enabled
                // before the retriever starts delivering updates.
                mTopology.Enabled = true;

                if (mRetrievesEntireInventory)
                   {
                   VIDebug.Assert(mContainer != null);
                   // Retrieving the entire inventory uses a container view and asserts that
                   // Container was set beforehand.
                   mInventoryRetriever = new ContainerViewManager();
                   }
                else
                   {
                   mInventoryRetriever = new InventoryViewManager();
                   }
                mInventoryRetriever.Service = _service;
                mInventoryRetriever.ViewManager = viewManager;
                mInventoryRetriever.ErrorListeners += OnInventoryRetrieverError;

                // From here on, updates from the retriever enter through OnUpdates. Refresh calls
                // Initialize again with the same callback.
                mInventoryRetriever.Initialize(OnUpdates);
                bool useSecondaryCache = !_service.ClientSpec.CommandLineOptions.IsSpecified("nosecondarycache");
                if (useSecondaryCache)
                   {
                   mSecondaryCache = new Inventory.SecondaryNodeCache_ListViewImpl();
                   mSecondaryCache.Service = _service;
                   mSecondaryCache.ViewManager = _service.ServiceInstanceContent.ViewManager;
                   // Nodes delivered later by the secondary cache can complete pending
                   // asynchronous GetNodes requests.
                   mSecondaryCache.ChangeListeners += OnSecondaryCacheNodesUpdate;
                   }
                // Returning here skips InitFilters, so only one of the two retrieval paths is ever
                // set up per activation.
                return;
                }
             }

          // Reached when the view-manager path is not chosen or the service exposes no
          // ViewManager. The whole inventory then comes from one filter on the root folder.
          InitFilters(mRootFolder);
          }
       }
     private void OnSecondaryCacheNodesUpdate(IList<InventoryTreeNodeInternal> nodes)
       {
       // Secondary-cache deliveries are only matched against pending requests; they are not added
       // to mNodeDictionary here.
       ProcessPendingGetNodeNotifications(nodes);
       }
     /// <summary>
     /// Walks the requests backwards so that completed ones can be removed by index while the loop
     /// runs. Each request is notified at most once, when it becomes complete: requests complete
     /// on the updates threads and on the caller's, so they are taken out under the lock and
     /// notified after it.
     /// </summary>
     private void ProcessPendingGetNodeNotifications(IList<InventoryTreeNodeInternal> nodes)
       {
       // Completed requests are collected under the lock but notified only after it is released.
       List<PendingNodesRequest> completed = new List<PendingNodesRequest>();
       lock (_pendingNodeRequests)
          {
          for (int reqIdx = _pendingNodeRequests.Count -1; reqIdx >= 0; reqIdx--)
             {
             PendingNodesRequest request = _pendingNodeRequests[reqIdx];
             // Each pending request is offered the whole batch; the request itself decides which
             // of the nodes it was waiting for.
             request.MarkNodesAsAvailable(nodes);
             if (request.IsComplete)
                {
                completed.Add(request);
                _pendingNodeRequests.RemoveAt(reqIdx);
                }
             }
          }
       foreach (PendingNodesRequest request in completed)
          {
          List<InventoryTreeNode> reqdNodes =
             new List<InventoryTreeNode>(request.NodesByEntity.Values);
          // The array handed to the notifier is built from every entry the request holds in
          // NodesByEntity.
          request.Notifier.Notify(reqdNodes.ToArray());
          }
       }

    private void OnInventoryEvent(InventoryEventArgs args)
      {
      // Listeners run synchronously on whichever thread raised the event, which may be an updates
      // thread.
      if (mInventoryEventListeners != null)
        {
        mInventoryEventListeners(this, args);
        }
      }

    /// <summary>
    /// Raises NewInventoryData once a root exists and, when waiting for the topology, once the
    /// topology cache is also populated. It is reached from OnFirstInventoryChange and
    /// OnTopologyCachePopulated. If the topology finishes first, the first change raises the event.
    /// If the first change comes first, it returns early and the later topology call raises it.
    /// Each call that passes both checks raises the event again.
    /// </summary>
    private void OnPopulated()
    {
        if (mRoot == null)
        {
            return;
        }

        // The topology check is skipped entirely when mWaitForTopology is false or the topology is
        // not enabled, which is the case on the filter path.
        if (mWaitForTopology && mTopology.Enabled && !mTopology.IsCachePopulated)
        {
            return;
        }
        mPopulated = true;
        OnInventoryEvent(new InventoryEventArgsImpl(InventoryEventType.NewInventoryData));
    }

     public void Refresh()
       {
       // On the view-manager path the retriever is re-initialized with the same OnUpdates
       // callback. Otherwise another filter is created on the root folder; Cleanup later removes
       // every filter associated with OnUpdates.
       if (mRetrievesEntireInventory || IsViewManagerUsed)
          {
          if (_service.ServiceInstanceContent.ViewManager != null)
             {
             VIDebug.Assert(mInventoryRetriever != null);
             mInventoryRetriever.Initialize(OnUpdates);
             return;
             }
          }
       VIDebug.Assert(mRootFolder != null);
       InitFilters(mRootFolder);
       }

     /// <summary>
     /// Empties both node caches, removes the property filters tied to OnUpdates, then detaches and
     /// disposes the retriever, secondary cache and topology. It runs under the same instance lock
     /// as Startup.
     /// </summary>
     private void Cleanup()
       {
       lock (this)
          {
          mNodeDictionary.Clear();
          mRelationshipCache.Clear();

          VirtualInfrastructure.UpdatesManager updatesMgr = _service.UpdatesManager;
          updatesMgr.RemoveAssociatedFilters(OnUpdates);

          if (mInventoryRetriever != null)
             {
             mInventoryRetriever.ErrorListeners -= OnInventoryRetrieverError;
             mInventoryRetriever.Dispose();
             }

          if (mSecondaryCache != null)
             {
             mSecondaryCache.Dispose();
             }
          if (mTopology != null)
             {
             mTopology.ErrorListeners -= OnTopologyError;
             mTopology.Dispose();
             }
          // A later activation builds the inventory afresh.
          mRoot = null;
          // With mRoot null, the next batch of updates is treated as a fresh build, and
          // OnInventoryConstructedFromScratch runs again.
          mPopulated = false;
          }
       }
     #endregion Startup Cleanup Helpers
     #endregion Startup Cleanup

     #region Accessors/Queries

     /// <summary>
     /// Remains null until AddInventoryNode or OnInventoryConstructedFromScratch picks a root node.
     /// </summary>
     public InventoryTreeNode Root { get { return mRoot; } }

     public Vmomi.Folder SingleHostRootVmFolder
       {
       get { return mHostdRootVmFolder; }
       }

     /// <summary>
     /// This is a direct cast: null stays null, but a node of another type throws
     /// InvalidCastException.
     /// </summary>
     public NodeType GetNode<NodeType>(ManagedObject entity)
       where NodeType : InventoryTreeNode
       {
       return (NodeType)(GetNode(entity));
       }

     InventoryTreeNode InventoryData.GetNode(ManagedObject entity)
       {
       return GetNode(entity);
       }
     /// <summary>
     /// A one-element synchronous GetNodes call. The result is null when the entity fails
     /// IsValidInventoryEntity or no cache or server lookup yields a node.
     /// </summary>
     public InventoryTreeNodeInternal GetNode(ManagedObject entity)
       {
       ManagedObject[] entities = new ManagedObject[] { entity };
       IList<InventoryTreeNode> nodes = GetNodes(entities);
       return nodes.Count > 0
                ? (InventoryTreeNodeInternal)nodes[0]
                : null;
       }
     /// <summary>
     /// The callback is skipped when it is null or when the notified array is empty.
     /// </summary>
     public void GetNode(ManagedObject entity, VirtualInfrastructure.NotifyHandler<InventoryTreeNode> callback)
       {
       ManagedObject[] entities = new ManagedObject[] { entity };
       GetNodes(entities, delegate(InventoryTreeNode[] nodes)
          {
          if (callback != null && nodes.Length > 0)
             {
             callback(nodes[0]);
             }
          });
       }
     /// <summary>
     /// A null notifier selects the synchronous path: the secondary cache or the server is queried
     /// on the caller's thread.
     /// </summary>
     public InventoryTreeNode[] GetNodes(ManagedObject[] entities)
       {
       SyncNotifier<InventoryTreeNode[]> notifier = null;
       return GetNodes(entities, notifier);
       }
     public void GetNodes(ManagedObject[] entities, VirtualInfrastructure.NotifyHandler<InventoryTreeNode[]> callback)
       {
       // The callback is wrapped in a SyncNotifier, which also marks the request as asynchronous
       // in the core GetNodes.
       SyncNotifier<InventoryTreeNode[]> notifier = new SyncNotifier<InventoryTreeNode[]>();
       notifier += callback;
       GetNodes(entities, notifier);
       }
     /// <summary>
     /// Results are ordered as cached nodes first, then nodes found elsewhere, not in input order.
     /// For example, for [A uncached, B cached] the array is [B, A]. Invalid entities are dropped
     /// silently, so the array can be shorter than the input. In the asynchronous case the return
     /// value holds only what was available at once; the rest arrives through the notifier.
     /// </summary>
     private InventoryTreeNode[] GetNodes(ManagedObject[] entities, SyncNotifier<InventoryTreeNode[]> notifier)
       {
       // find the cached nodes
       List<InventoryTreeNodeInternal> resultNodes =
          new List<InventoryTreeNodeInternal>(entities.Length);
       List<ManagedObject> uncachedEntities =
          new List<ManagedObject>(entities.Length);
       foreach (ManagedObject entity in entities)
          {
          // Entities are dropped if they are not managed entities, belong to another server, or
          // are known neither to the caches nor to the topology.
          if (!IsValidInventoryEntity(entity))
             {
             continue;
             }

          // look up the associated node in our cache
          String suid = entity.Suid;
          InventoryTreeNodeInternal node = mNodeDictionary[suid];
          if (node != null)
             {
             resultNodes.Add(node);
             }
          else
             {
             uncachedEntities.Add(entity);
             }
          }

       // all nodes found?
       if (uncachedEntities.Count == 0)
          {
          // When everything is cached, the notifier fires on the caller's thread before GetNodes
          // returns.
          if (notifier != null)
             {
             notifier.Notify(resultNodes.ToArray());
             }
          return resultNodes.ToArray();
          }

       // ok, we have to go look for nodes
       IList<InventoryTreeNodeInternal> missingNodes = null;

       ManagedObject[] missingEntities = uncachedEntities.ToArray();
       if (mSecondaryCache != null)
          {
          PendingNodesRequest request = null;
          InvocationType invocType;
          if (notifier == null)
             {
             invocType = InvocationType.Sync;
             }
          else
             {
             // An async request waits in _pendingNodeRequests until added nodes complete it,
             // from primary updates, secondary-cache callbacks, or the nodes the secondary cache
             // already holds (below).
             request = new PendingNodesRequest(
                this, missingEntities, resultNodes, notifier
                );
             lock (_pendingNodeRequests)
                {
                _pendingNodeRequests.Add(request);
                }
             invocType = InvocationType.Async;
             }
          // The secondary cache is queried synchronously or asynchronously according to whether a
          // notifier was supplied.
          missingNodes = mSecondaryCache.GetNodes(missingEntities, invocType);
          if (request != null && missingNodes.Count > 0)
             {
             ProcessPendingGetNodeNotifications(missingNodes);
             }
          }
       else if (notifier == null)
          {
          // Without a secondary cache, only synchronous requests can be served, by fetching the
          // objects directly from the server.
          missingNodes =
             Inventory.Common.FetchObjectsFromServer(missingEntities, _service);
          }
       else
          {
          VIDebug.Assert(false, "This request requires secondary cache!");
          }

       // looked up missing nodes (if know where to)?
       if (missingNodes != null)
          {
          foreach (InventoryTreeNodeInternal node in missingNodes)
             {
             resultNodes.Add(node);
             }
          }
       return resultNodes.ToArray();
       }

     /// <summary>
     /// Consults mNodeDictionary and then the secondary cache. Unlike GetNodes it performs no
     /// validity check and no server fetch, and it dereferences mo, so mo must not be null.
     /// </summary>
     private InventoryTreeNodeInternal NodeFromCache(ManagedObject mo)
       {
       InventoryTreeNodeInternal node = mNodeDictionary[mo.Suid];
       if (node == null
            && mSecondaryCache != null && mSecondaryCache.Contains(mo))
          {
          node = mSecondaryCache.GetNode(mo);
          }
       return node;
       }

     public Inventory.VirtualMachineLookup VirtualMachineFor
       {
       get { return mVirtualMachineLookup; }
       }

     public Inventory.ComputeResourceLookup ComputeResourceFor
       {
       get { return mComputeResourceLookup; }
       }

     public Inventory.DatacenterLookup DatacenterFor
       {
       get { return mDatacenterLookup; }
       }

     public Inventory.HostLookup HostFor
       {
       get { return mHostLookup; }
       }

     public Inventory.ResourcePoolLookup ResourcePoolFor
       {
       get { return mResourcePoolLookup; }
       }

     /// <summary>
     /// The nullable result has three states: true, false, or null when no node for the VM could be
     /// obtained.
     /// </summary>
     public bool? IsVirtualMachineTemplate(Vmomi.VirtualMachine vm)
       {
       VirtualMachineNode node = (VirtualMachineNode)GetNode(vm);
       return node == null
              ? (bool?)null
              : node.IsTemplate;
       }

     public bool Contains(InventoryTreeNode iTreeNode)
       {
       // Delegates to the ManagedObject overload, so nodes held only by the secondary cache also
       // count.
       return (iTreeNode == null)
              ? false
              : Contains(iTreeNode.ManagedObject);
       }

     /// <summary>
     /// Tries the cached node's name, then the topology's name, then falls back to an empty string,
     /// so the result is never null.
     /// </summary>
     public string GetName(ManagedObject entity)
       {
       if (entity == null)
          {
          return String.Empty;
          }

       if (Contains(entity))
          {
          InventoryTreeNode node = GetNode(entity);
          if (node != null && node.Name != null)
             {
             return node.Name;
             }
          }

       if (entity is Vmomi.ManagedEntity)
          {
          string nameFromTopology = mTopology.NameOf((Vmomi.ManagedEntity)entity);
          if (nameFromTopology != null)
             {
             return nameFromTopology;
             }
          }
       return String.Empty;
       }

     /// <summary>
     /// Falls back to the topology when no node is available. Objects that are not managed entities
     /// and have no node give null.
     /// </summary>
     public ManagedObject GetParent(ManagedObject entity)
       {
       if (Contains(entity))
          {
          InventoryTreeNode node = GetNode(entity);
          if (node != null)
             {
             return node.Parent;
             }
          }

       if (entity is Vmomi.ManagedEntity)
          {
          return mTopology.ParentOf((Vmomi.ManagedEntity)entity);
          }

       return null;
       }

     /// <summary>
     /// Scans only the cluster's direct child nodes and checks host systems for the connected
     /// state. It returns false when the cluster's node cannot be obtained.
     /// </summary>
     public bool ClusterHasConnectedHosts(Vmomi.ClusterComputeResource cluster)
       {
       InventoryTreeNode node = GetNode(cluster);
       if (node != null)
          {
          foreach (InventoryTreeNode childNode in node.childNodes)
             {
             if (childNode.ManagedObject is Vmomi.HostSystem)
                {
                HostSystemNode hostSys = (HostSystemNode)childNode;
                if (hostSys.ConnectionState == Vmomi.HostSystem.ConnectionState.connected)
                   {
                   return true;
                   }
                }
             }
          }
       return false;
       }

     /// <summary>
     /// The base name comes from the resource "InventoryData.New" plus the type name, for example
     /// "InventoryData.NewFolder". While that name is taken, the "...Param" resource is formatted
     /// with 1, 2 and so on. The check and the reservation happen under one lock, so two concurrent
     /// reservations under the same parent get different names.
     /// </summary>
     public string ReserveUniqueNameForNewChild(
       ManagedObject parent, System.Type childType
       )
       {
       string childTypeName = childType.Name;
       string name = string.Format(
          Resource.GetStringUnsafe("InventoryData.New" + childTypeName)
          );
       int idx = 1;
       lock (mNamesInProgress)
          {
          while (IsChildNameTaken(parent, name))
             {
             name = string.Format(
                Resource.GetStringUnsafe("InventoryData.New" + childTypeName + "Param"),
                idx++
                );
             }
          // Only the most recent reservation key is remembered for
          // DiscardLatestChildNameReservation; earlier ones stay in the set until an Enter update
          // releases them.
          mLatestChildNameReservationKey = UniqueChildNameKey(parent, name);
          mNamesInProgress.Add(mLatestChildNameReservationKey);
          }
       return name;
       }
     public string ReserveUniqueNameForNewChild(
       ManagedObject parent, string initialName
       )
       {
       // The suffix is appended with a space. For example, if "Cluster" and "Cluster 1" are taken
       // under the parent, the result is "Cluster 2".
       string name = initialName;
       int idx = 1;
       lock (mNamesInProgress)
          {
          while (IsChildNameTaken(parent, name))
             {
             name = string.Format("{0} {1}", initialName, idx++);
             }
          mLatestChildNameReservationKey = UniqueChildNameKey(parent, name);
          mNamesInProgress.Add(mLatestChildNameReservationKey);
          }
       return name;
       }

     public void DiscardLatestChildNameReservation()
       {
       // Releases only the latest reservation and forgets its key, so a second call does nothing.
       if (mLatestChildNameReservationKey != null)
          {
          mNamesInProgress.Remove(mLatestChildNameReservationKey);
          mLatestChildNameReservationKey = null;
          }
       }
     /// <summary>
     /// The filter path: one ObjectSpec traverses the inventory from the given root folder. The
     /// property set comes from InventoryObjectProperties plus any extra specs merged in. Passing
     /// OnUpdates both routes the updates here and lets Cleanup remove the filter by that callback.
     /// </summary>
     private void InitFilters(Vmomi.Folder rootFolder)
       {
       VirtualInfrastructure.UpdatesManager updateMgr = Service.UpdatesManager;
       FilterSpec filterSpec = FilterSpec.NewInstance();

       ObjectSpec objSpec =
          Inventory.Common.InventoryTraversingObjectSpec(rootFolder);
       filterSpec.ObjectSet.Append(objSpec);

       filterSpec.PropSet = Inventory.Common.InventoryObjectProperties(
          mExtraPropertiesRequested, IsViewManagerUsed, _service.Inventory.IsSingleHost
          );

       // If anyone registered extra properties, add those to be fetched
       if (mExtraPropertiesRequested != null && mExtraPropertiesRequested.Count != 0)
          {
          // The extras are merged into the property set from InventoryObjectProperties, which has
          // already been given the same list.
          PropertyCollectorOps.Merge2ndInto1st(filterSpec.PropSet, mExtraPropertiesRequested.ToArray());
          }
       updateMgr.CreateFilter(null, filterSpec, true, OnUpdates);
       }

     private void OnUpdates(FilterUpdateArray fUpdates)
       {
       Log.Trace("in Inventory.OnUpdates(FilterUpdate[])",
                   VirtualInfrastructure.Utils.Log.TraceType.Query);
       // Only the first filter's object set is processed, so the filter path relies on exactly one
       // filter feeding this callback.
       VIDebug.Assert(fUpdates.Count == 1, "assumes only one filter was created");
       ObjectUpdateArray updates = fUpdates[0].ObjectSet;
       // The full filter array is kept so raw-update listeners see the updates as received.
       FilterUpdateArray fullRawUpdates = fUpdates;
       OnUpdates(updates, fullRawUpdates);
       }

     void InventoryDataInternal.NotifyRawUpdatesListeners(VimCore::PropertyCollector.FilterUpdateArray fUpdates)
        {
        // Raw listeners only get arrays from the filter path; updates entering through
        // InventoryDataInternal.OnUpdates pass a null array and are not forwarded.
        if (mRawUpdatesListeners != null)
           {
           mRawUpdatesListeners(fUpdates);
           }
        }

     /// <summary>
     /// Only counts once the first inventory change has been applied; before that the root may
     /// exist without its properties, while the topology's updates run on another thread.
     /// </summary>
     public void OnTopologyCachePopulated()
        {
        // Nothing happens when not waiting for the topology; in that case OnFirstInventoryChange
        // alone triggers OnPopulated.
        if (mWaitForTopology && mFirstChangeSeen)
           {
           OnPopulated();
           }
        }

     void InventoryDataInternal2.NotifyPriorAncestrallyAvailable(ManagedObject node)
       {
       // Forwards the object to subscribers of the PriorAncestrallyAvailable event.
       mPriorAncestrallyAvailable.Notify(node);
       }

     void InventoryDataInternal.OnUpdates(ObjectUpdateArray updates)
        {
        // This entry point is used for updates that have no filter array, such as those from
        // RetrieveChildren, so raw listeners are skipped.
        FilterUpdateArray fullRawUpdates = null;
        OnUpdates(updates, fullRawUpdates);
        }

     private void OnUpdates(ObjectUpdateArray updates, FilterUpdateArray fullRawUpdates)
        {
        // Whether this is a fresh build is decided before the batch is applied, because applying
        // it can set mRoot.
        bool newInventoryData = (mRoot == null);
        if (newInventoryData)
           {
           Log.Trace("OnUpdates: Starting to build InventoryData",
                     VirtualInfrastructure.Utils.Log.TraceType.Detail);
           }

        List<InventoryTreeNodeInternal> changedNodes,
                                        addedNodes,
                                        removedNodes;
        // Node bookkeeping is finished before anyone else is told, so the topology, listeners and
        // pending requests all see the updated cache.
        OnUpdates(updates, out changedNodes, out addedNodes, out removedNodes);

        if (newInventoryData)
           {
           // Runs after each batch that started with no root. If a batch still yields no root, the
           // empty-inventory error is reported again on the next batch.
           OnInventoryConstructedFromScratch();
           }
        // Note: OnInventoryDataUpdates() gets passed updates related to things that the topology isn't
        // interested in (notably, hostsystems).  in addition, 
        // due to notification (not to mention hosting) issues,
        // the topology isn't contractually guaranteed to have seen an inventory
        // object when this method is told about updates to it.  Hence, the topology
        // could consider these updates to be 'out of order'. 
        mTopology.OnInventoryDataUpdates(updates);

        if (fullRawUpdates != null)
           {
           _service.Inventory.NotifyRawUpdatesListeners(fullRawUpdates);
           }
           
        // Listeners, including the one-shot OnFirstInventoryChange, are called only when a batch
        // changed or removed something.
        if (changedNodes.Count > 0 || removedNodes.Count > 0)
         {
           NotifyListeners(changedNodes, removedNodes);
         }

        ProcessPendingGetNodeNotifications(addedNodes);
        // The listeners received copies made with ToArray, so clearing the list does not affect
        // them.
        changedNodes.Clear();

        if (mSecondaryCache != null)
           {
           // The secondary cache learns which nodes the primary cache now holds and which it
           // dropped.
           if (addedNodes.Count > 0)
              {
              mSecondaryCache.OnNodesAddedToPrimaryCache(addedNodes);
              }
           if (removedNodes.Count > 0)
              {
              mSecondaryCache.OnNodesRemovedFromPrimaryCache(removedNodes);
              }
           }
        }

     /// <summary>
     /// In single-host mode a root may already have been set from a compute resource. Otherwise the
     /// root folder must hold exactly one child, a datacenter, and its VM folder's node becomes the
     /// root. If there is still no root, an EmptyInventoryException goes to the service client and
     /// is also raised as an InventoryRetrievalError event.
     /// </summary>
     private void OnInventoryConstructedFromScratch()
        {
        Log.Trace("Finished building InventoryData; size = " + mNodeDictionary.Count,
                  VirtualInfrastructure.Utils.Log.TraceType.Detail | VirtualInfrastructure.Utils.Log.TraceType.Performance);
        if (mRoot == null)
           {
           if (IsSingleHost)
              {
              VIDebug.Assert(RootFolder.GetChildEntity().Count == 1);
              Vmomi.Datacenter datacenter = RootFolder.GetChildEntity()[0] as Vmomi.Datacenter;
              Vmomi.Folder hostdVmFolder = datacenter.GetVmFolder();
              // GetNode may query the secondary cache or the server if the VM folder is not yet
              // cached.
              mRoot = GetNode<FolderNode>(hostdVmFolder);
              }
           if (mRoot == null)
              {
              EmptyInventoryException error = new EmptyInventoryException();
              ServiceEventArgsInternal args =
                 new VmomiSupport.Services.ServiceEventArgsImpl(
                    ServiceEventType.Internal, error
                    );
              _service.NotifyClient(args);
              OnInventoryEvent(
                new InventoryEventArgsImpl(
                      InventoryEventType.InventoryRetrievalError, error
                      )
                   );
              }
           }
        }
     
     /// <summary>
     /// Works in two passes. First, every object that is not leaving gets a cached node, so that
     /// when the second pass applies changes each entering or modified object already has one,
     /// whatever its position in the batch. The second pass then applies each update and fills the
     /// three out lists.
     /// </summary>
     private void OnUpdates(
       ObjectUpdateArray updates,
       out List<InventoryTreeNodeInternal> changedNodes,
       out List<InventoryTreeNodeInternal> addedNodes,
       out List<InventoryTreeNodeInternal> removedNodes
       )
        {
        // first add nodes for this update
        foreach (ObjectUpdate update in updates)
           {
           // vc 2.0 in degen mode (ie a standalone host) will report participants
           // that have been removed (so we know to remove them from our inventory)
           // AS WELL AS objects that were already removed.  since it doesn't report these
           // in the correct sequence (ie added then removed), it's a bit simpler to
           // special-case the non-existent participants here.  
           // note that this should have no effect on a
           // virtual center (or anything above vc 2.0)
           if (update.Kind_ == ObjectUpdate.Kind.Leave)
              {
              // Leave updates are skipped in the first pass; they are handled, or ignored, in the
              // second.
              continue;
              }

           AddInventoryNode(update.Obj);
           }

        // The out lists are created after the first pass; on return they hold the nodes for Enter,
        // Leave and changed Modify updates.
        changedNodes = new List<InventoryTreeNodeInternal>();
        addedNodes = new List<InventoryTreeNodeInternal>();
        removedNodes = new List<InventoryTreeNodeInternal>();

        // now process the updates
        foreach (ObjectUpdate update in updates)
           {
           // For a Leave the node is captured here, before removal, so removedNodes still receives
           // it.
           InventoryTreeNodeInternal node = NodeFromCache(update.Obj);
           // A leave for an object in neither cache (see the first pass) has nothing to remove.
           if (node == null && update.Kind_ == ObjectUpdate.Kind.Leave)
              {
              continue;
              }
           // Captures the node's parent and alternate parent as they were before this update, so
           // the after-step can tell whether they changed.
           object callbackData = BeforeNodeUpdateProcessed(node);

           // ok, we need to modify our inventory struct according to what kind
           // of update we get
           switch (update.Kind_)
              {
              case ObjectUpdate.Kind.Enter:
                 // AddInventoryNode returns the node created in the first pass and also applies
                 // the update's change set to it.
                 node = AddInventoryNode(update);
                 addedNodes.Add(node);
                 changedNodes.Add(node);
                 break;
              case ObjectUpdate.Kind.Leave:
                 // Removes the node from its parent, resource pool or folder, fires its removal
                 // event and drops it from mNodeDictionary.
                 RemoveInventoryNode(update);
                 removedNodes.Add(node);
                 break;
              case ObjectUpdate.Kind.Modify:
                 // A Modify counts as a change only when at least one property application reports
                 // that the node changed.
                 if (ModifyInventoryNode(update))
                    {
                    changedNodes.Add(node);
                    }
                 break;
              }

           // node shouldn't be null
           if (node == null)
              {
              VIDebug.Assert(false, "No node for " + update.Obj
                              + " - update kind is " + update.Kind_.ToString());
              }

           // Runs for removed nodes too. A removed node is no longer cached, so its still-cached
           // children are recorded as waiting for it in case it enters again.
           AfterNodeUpdateProcessed(node, callbackData);
           }
        }
     /// <summary>
     /// A snapshot of a node's parent links. The alternate parent is a VM's resource pool or a
     /// vApp's parent folder, and null for all other nodes.
     /// </summary>
     private struct NodeData
       {
       public ManagedObject
          Parent,
          AlternateParent;
       public NodeData(InventoryTreeNode node)
          {
          this.Parent = node.Parent;
          if (node is VirtualMachineNode)
             {
             this.AlternateParent = ((VirtualMachineNode)node).ResourcePool;
             }
          else if (node is VirtualAppNode)
             {
             this.AlternateParent = ((VirtualAppNode)node).ParentFolder;
             }
          else
             {
             this.AlternateParent = null;
             }
          }
       }
     private NodeData BeforeNodeUpdateProcessed(InventoryTreeNode updatedNode)
       {
       // The struct is returned boxed as object and unboxed in AfterNodeUpdateProcessed.
       return new NodeData(updatedNode);
       }

     /// <summary>
     /// Applies the child-side bookkeeping for the ordinary parent, repeats it with the alternate
     /// parent for VMs and vApps, and finally treats the node itself as a parent.
     /// </summary>
     private void AfterNodeUpdateProcessed(
       InventoryTreeNodeInternal updatedNode,
       object callbackData
       )
       {
       VIDebug.Assert(callbackData is NodeData, "assumes callbackData is NodeData");
       NodeData cbData = (NodeData)callbackData;

       // The false argument selects the node's ordinary Parent; the later call with true uses the
       // resource pool or parent folder.
       AfterUpdateProcessed_TreatNodeAsChild(updatedNode, cbData, false);
       if (updatedNode is VirtualMachineNode || updatedNode is VirtualAppNode)
          {
          AfterUpdateProcessed_TreatNodeAsChild(updatedNode, cbData, true);
          }

       AfterUpdateProcessed_TreatNodeAsParent(updatedNode);
       }

     /// <summary>
     /// Keeps the waiting lists in mRelationshipCache right for one parent link. First, the node
     /// leaves its old parent's list if the parent changed or the node left the cache, and an
     /// emptied list is dropped. Then, if the parent changed, the node joins the new parent's list,
     /// which is created only when that parent is not cached. For example, VM v moving from
     /// uncached pool P1 with list [v] to uncached P2 removes P1's entry and creates P2 with [v].
     /// </summary>
     private void AfterUpdateProcessed_TreatNodeAsChild(
        InventoryTreeNode node,
        NodeData cbData,
        bool useAlternateParent
       )
       {
       ManagedObject nodeParent =
                        useAlternateParent
                        ? cbData.AlternateParent
                        : cbData.Parent;

       ManagedObject currentParent;
       if (useAlternateParent)
          {
          VIDebug.Assert(node is VirtualMachineNode || node is VirtualAppNode,
                      "Alternate parent can be used as a parent only if VM or vApp node");
          if (node is VirtualMachineNode)
             {
             VirtualMachineNode vm = (VirtualMachineNode)node;
             currentParent = vm.ResourcePool;
             }
          else
             {
             VirtualAppNode vApp = (VirtualAppNode)node;
             currentParent = vApp.ParentFolder;
             }
          }
       else
          {
          currentParent = node.Parent;
          }

       // don't convert to nodeParentLostChildrenKey as this is on CS1.1
       EntityRelationship nodesParentShouldHaveChildrenKey;
       // Both struct fields are assigned before use, which satisfies definite assignment without a
       // constructor.
       nodesParentShouldHaveChildrenKey.Relationship = Relationship.UnestablishedChildren;
       nodesParentShouldHaveChildrenKey.Entity = nodeParent;
       // The key relies on default struct equality, so it matches the same entity and
       // relationship.
       if (mRelationshipCache.ContainsKey(nodesParentShouldHaveChildrenKey))
          {
          // if our parent hasn't changed, and we're in the cache,
          // we would have gotten ourselves out of the cache when parent
          // was added to the inventory
          if (currentParent != nodeParent || !ThisCacheContains(node.ManagedObject))
             {
             List<ManagedObject> unestablishedChildren =
                mRelationshipCache[nodesParentShouldHaveChildrenKey];
             unestablishedChildren.Remove(node.ManagedObject);
             if (unestablishedChildren.Count == 0)
                {
                mRelationshipCache.Remove(nodesParentShouldHaveChildrenKey);
                }
             }
          }
       // An unchanged parent needs no new entry; the node is already listed or already linked.
       if (currentParent != nodeParent)
          {
          nodesParentShouldHaveChildrenKey.Entity = currentParent;
          if (!ThisCacheContains(currentParent)
               && !mRelationshipCache.ContainsKey(nodesParentShouldHaveChildrenKey))
             {
             mRelationshipCache[nodesParentShouldHaveChildrenKey] =
                new List<ManagedObject>(1);
             }
          // A cached new parent gets no list, so the node is not queued and stays linked through
          // the parent's own node.
          if (mRelationshipCache.ContainsKey(nodesParentShouldHaveChildrenKey))
             {
             List<ManagedObject> unestablishedChildren =
                mRelationshipCache[nodesParentShouldHaveChildrenKey];
             unestablishedChildren.Add(node.ManagedObject);
             }
          }
       }

     /// <summary>
     /// If the node is not in mNodeDictionary, its children that are cached are recorded under its
     /// key, so they can be re-linked when it enters. If it is cached and children were waiting for
     /// it, each waiting child that is still cached is linked to it, and the entry is removed.
     /// </summary>
     private void AfterUpdateProcessed_TreatNodeAsParent(
        InventoryTreeNodeInternal node
       )
       {
       ManagedObject parent = node.ManagedObject;
       EntityRelationship nodeShouldHaveChildrenKey;
       nodeShouldHaveChildrenKey.Relationship = Relationship.UnestablishedChildren;
       nodeShouldHaveChildrenKey.Entity = parent;

       if (!ThisCacheContains(parent))
          {
          VIDebug.Assert(!mRelationshipCache.ContainsKey(nodeShouldHaveChildrenKey),
                      "if parent was in the tree cache, it couldn't have been in the unestab. relations cache");
          List<ManagedObject> missingChildren = new List<ManagedObject>();
          foreach (InventoryTreeNode child in node.childNodes)
             {
             if (ThisCacheContains(child.ManagedObject))
                {
                missingChildren.Add(child.ManagedObject);
                }
             }
          if (missingChildren.Count > 0)
             {
             // No entry is made when no children are cached, so an empty list never sits in the
             // cache.
             mRelationshipCache[nodeShouldHaveChildrenKey] = missingChildren;
             }
          }
       else if (mRelationshipCache.ContainsKey(nodeShouldHaveChildrenKey))
          {
          List<ManagedObject> unestablishedChildren = mRelationshipCache[nodeShouldHaveChildrenKey];
          foreach (ManagedObject child in unestablishedChildren)
             {
             if (ThisCacheContains(child))
                {
                // The child is in mNodeDictionary, so GetNode returns it without a server call.
                InventoryTreeNodeInternal childNode = (InventoryTreeNodeInternal)GetNode(child);
                if (child is Vmomi.VirtualMachine && parent is Vmomi.ResourcePool)
                   {
                   Vmomi.ResourcePool resourcePool = (Vmomi.ResourcePool)parent;
                   VirtualMachineNode vm = (VirtualMachineNode)childNode;
                   // A VM is linked to the pool only when its own ResourcePool property still
                   // names this pool.
                   if (vm.ResourcePool == resourcePool)
                      {
                      vm.ResourcePoolNode = (ResourcePoolNode)node;
                      }
                   }
                else if (child is Vmomi.VirtualApp && parent is Vmomi.Folder)
                   {
                   Vmomi.Folder folder = (Vmomi.Folder)parent;
                   VirtualAppNode vApp = (VirtualAppNode)childNode;
                   // A vApp is linked to the folder only when its ParentFolder property still
                   // names this folder.
                   if (vApp.ParentFolder == folder)
                      {
                      vApp.ParentFolderNode = (FolderNode)node;
                      }
                   }
                else if (childNode.Parent == parent)
                   {
                   // Any other child is linked through ParentNode, again only when its Parent
                   // property names this node.
                   childNode.ParentNode = node;
                   }
                }
             }
          // The entry is removed even if some listed children had left the cache meanwhile.
          mRelationshipCache.Remove(nodeShouldHaveChildrenKey);
          }
        }

     /// <summary>
     /// Idempotent. A node from either cache is reused; otherwise a new one is created and its
     /// Owner set to this instance. Either way the node ends up in mNodeDictionary. Then the root
     /// is chosen: in single-host mode a compute resource becomes the root and a host system is
     /// remembered, otherwise the node for mRootFolder becomes the root. A null entity yields null.
     /// </summary>
     public InventoryTreeNodeInternal AddInventoryNode(ManagedObject entity)
       {
       if (entity == null)
          {
          return null;
          }

       InventoryTreeNodeInternal node = NodeFromCache(entity);
       if (node == null)
          {
          node = Inventory.Common.NewNode(entity);
          // Owner is assigned only to newly created nodes; a node taken from the secondary cache
          // keeps whatever owner it had.
          node.Owner = this;
          }

       if (!ThisCacheContains(entity))
          {
          // A node taken from the secondary cache enters the primary dictionary here.
          mNodeDictionary.Add(entity.Suid, node);
          }

       // last thing we do is add this node to whatever we need to along
       // lines of afterStructuralUpdateHook in an object-oriented
       // style of design

       // fixing up the root node when there's no container is a bit messy
       // (and less than efficient too) - since the filter that invokes this method
       // doesn't specify a datacenter as an inventory item of interest.
       // theoretically, we could add an extra ObjectSpec that specified a datacenter,
       // and also to the TraverseSpec set for datacenter (using 
       // dcSpec.PathSet.Append("datastore") and dcSpec.PathSet.Append("hostFolder"),
       // as well as create a traverse spec for each (of HostSystem and Datastore) using
       // parentSpec.PathSet.Add("parent").  As it turns out, though, this ends up exhibiting
       // the same behavior with respect to this issue as the code below:
       // by the end of the if block, then, everything seems as it should be

       // there's a similar mechanism used when updating vm properties
       if (IsSingleHost)
          {
          if (entity is Vmomi.ComputeResource)
             {
             // A later compute resource in the same mode replaces an earlier root.
             mRoot = node;
             }
          if (entity is Vmomi.HostSystem)
             {
             mSingleHost = (Vmomi.HostSystem)entity;
             }
          }
       else if (entity == mRootFolder)
          {
          mRoot = node;
          }
       return node;
       }

     public void EffectInventoryChange(ManagedObject inventoryItem, ManagedObject itemOwner, Change.Op op)
       {
       ObjectUpdate sUpdate;
       // A remove op synthesizes a Leave update; every other op, including assign, synthesizes an
       // Enter.
       if (op == Change.Op.remove)
          {
          sUpdate = PropertyCollectorOps.EmulatedUpdate(inventoryItem, ObjectUpdate.Kind.Leave);
          }
       else
          {
          sUpdate = PropertyCollectorOps.EmulatedUpdate(inventoryItem, ObjectUpdate.Kind.Enter);
          }
       // The synthesized update carries a Parent assignment to itemOwner, so an entering node is
       // applied with that owner as its parent.
       PropertyCollectorOps.EmulateChangeForUpdate(MetaTypes.Vmomi.ManagedEntity.PropertyPath.Parent, Change.Op.assign, itemOwner, sUpdate);

       // This bypasses the second pass of the batch OnUpdates, so no relationship-cache
       // bookkeeping happens here and no change listeners are called.
       if (op == Change.Op.remove)
          {
          RemoveInventoryNode(sUpdate);
          }
       else
          {
          AddInventoryNode(sUpdate);
          }
       }

     public void SetChildrenDataSubscription(List<Vmomi.ManagedEntity> entities, bool subscribe)
        {
        if (entities == null)
           {
           return;
           }
        // Subscribing opens containers asynchronously; unsubscribing closes them. Both go straight
        // to mInventoryRetriever, which exists only on the view-manager path.
        if (subscribe)
           {
           mInventoryRetriever.OpenContainers(entities, InvocationType.Async);
           }
        else
           {
           mInventoryRetriever.CloseContainers(entities);
           }
        }
     public void ChildrenDataRequired(
        List<InventoryTreeNode> nodes,
        bool required,
        VirtualInfrastructure.InvocationType invocType
        )
       {
       // When required and synchronous, children not yet populated are first fetched in one
       // blocking retrieval. In both cases containers are then opened asynchronously for continued
       // updates. For example, a Sync call for a folder with unpopulated children blocks for the
       // fetch and then also opens its container.
       if (required)
          {
          if (invocType == InvocationType.Sync)
             {
             RetrieveChildrenIfNecessary(nodes);
             }
          ExpandNodes(nodes, InvocationType.Async);
          }
       else
         {
         // When not required, the containers are closed; ExpandNodes and CollapseNodes do nothing
         // without a view manager.
         CollapseNodes(nodes);
         }
       }

     private bool IsValidInventoryEntity(ManagedObject entity)
       {
       // sanity check to make sure UUID of  entity is owned by us
       if (!(entity is Vmomi.ManagedEntity))
          {
          return false;
          }

       // Entities from another server, compared by server UUID, are rejected.
       if (entity.ServerUuid != _service.ServerUuid)
          {
          return false;
          }
       // check to see if entity already exists
       if (!Contains(entity)
           && !mTopology.Exists((Vmomi.ManagedEntity)entity))
          {
          // An entity that neither cache nor the topology knows is rejected, so GetNodes never
          // asks the server about it.
          return false;
          }
       return true;
       }

     private void RemoveInventoryNode(ObjectUpdate update)
       {
       // The lookup goes through GetNode, so an entity that no longer passes
       // IsValidInventoryEntity yields no node and nothing is removed.
       InventoryTreeNodeInternal node = GetNode(update.Obj);

       if (node != null)
          {
          RemoveInventoryNode(node);
          }
       }

     private void RemoveInventoryNode(InventoryTreeNodeInternal node)
        {
        // in the current code variant, I seem never to get passed null.
        // but this theoretically can't hurt
        if (node == null)
           {
           return;
           }

        // remove the node from parent's list of children
        InventoryTreeNodeInternal parent = node.ParentNode;
        // A node without a parent node, such as the root, skips this step.
        if (parent != null)
           {
           parent.RemoveChild(node);
           }

        // If we are removing vApp, let it's parent know as well.
        if (node is VirtualAppNode)
           {
           // A vApp is also listed in its parent folder's node, so it is detached there as well.
           VirtualAppNode vApp = (VirtualAppNode)node;
           FolderNodeImpl folder = vApp.ParentFolderNode as FolderNodeImpl;
           if (folder != null)
              {
              folder.RemoveVApp(vApp);
              }
           }

        // A VM is also listed in its resource pool's node, so it is detached there as well.
        if (node is VirtualMachineNode && ((VirtualMachineNode)node).ResourcePoolNode != null)
           {
           ((VirtualMachineNode)node).ResourcePoolNode.RemoveVM((VirtualMachineNode)node);
           }

        node.FireRemovalEvent();

        // for easy GC make sure to remove all references to nodes we've removed,
        // even if they're still being referenced in the mTreeCache
        // by design, we've managed to implode the references already
        // (otherwise, this removal would never fire an event, but notifyListeners
        // is moot in this case)

        // this has to follow the processing of the remove event
        // otherwise how would the listeners determine which node to remove?
        // they definitely need access to the mo
        mNodeDictionary.Remove(node.ManagedObject.Suid);
        }
     /// <summary>
     /// A name is taken if it is reserved under this parent, or if a child of the parent, as seen
     /// by the service's topology, has exactly that name. Parents that are not managed entities are
     /// checked against reservations only.
     /// </summary>
     private bool IsChildNameTaken(ManagedObject entity, string childName)
       {
       if (mNamesInProgress.Contains(UniqueChildNameKey(entity, childName)))
          {
          return true;
          }
       if (!(entity is Vmomi.ManagedEntity))
          {
          return false;
          }
       Inventory.Topology topology = entity.Service.Inventory.Topology;
       // Children come from the topology, not from cached nodes, so uncached siblings are also
       // checked.
       foreach (Vmomi.ManagedEntity child in topology.ChildrenOf((Vmomi.ManagedEntity)entity))
          {
          if (topology.NameOf(child) == childName)
             {
             return true;
             }
          }
       return false;
       }
     private static string UniqueChildNameKey(ManagedObject entity, string childName)
       {
       // The key is the parent's Suid and the child name joined by a colon, or the bare name when
       // there is no parent. For example, a parent with Suid S and name "New Folder" gives "S:New
       // Folder".
       return (entity == null)
                ? childName
                : entity.Suid + ":" + childName;
       }
     private InventoryTreeNodeInternal AddInventoryNode(ObjectUpdate update)
       {
       // The first pass of OnUpdates has usually created the node already, so this mostly returns
       // the cached node.
       InventoryTreeNodeInternal node = AddInventoryNode(update.Obj);
       // the purpose of calling modify here is to handle view debility.
       // in that case, when we're notified that an object is being created,
       // name (and most other properties) is not yet specified.
       // to handle this situation more robustly, when the name setting
       // has been retrieved, we'll be notified that the name has been specified
       // which, in this code base, will be handled identically to a property
       // update on the managed object.
       // in order to handle this correctly, we need to actually populate the
       // node being created with all the available data - which is the idea behing
       // calling ModifyInventoryNode() here
       ModifyInventoryNode(update);
       return node;
       }


     // Gets a list of changes from the PropertyCollector.PropertySpec.
     // From these changes, it creates a node that represents a valid
     // InventoryTreeNode.
     private bool ModifyInventoryNode(ObjectUpdate update)
        {
        // make sure the node exists
        InventoryTreeNodeInternal node = NodeFromCache(update.Obj);
        // Applies every change in the update to the cached node and returns whether any
        // application reported a change. Along the way it may add or remove child items through
        // ProcessIfInventoryRetrievingPropertyUpdate, record the single-host VM folder, and
        // release a name reservation. It expects the node to exist already.
        VIDebug.Assert(node != null, "node can't be null");

        bool nodeChanged = false;

        // loop through each change and modify the node as appropriate
        foreach (Change change in update.ChangeSet)
           {
           // The compound |= still evaluates ApplyPropertyDataToNode for every change, even after
           // nodeChanged is true.
           nodeChanged |= Inventory.Common.ApplyPropertyDataToNode(
                change.Name, change.Val, node, change.Op_
                );
           ProcessIfInventoryRetrievingPropertyUpdate(update.Obj, change);
           }
        if (node is FolderNode)
           {
           System.Type folderType = ((FolderNode)node).FolderType;
           // In single-host mode a folder holding VMs becomes SingleHostRootVmFolder; a later such
           // folder overwrites it.
           if (IsSingleHost && folderType == typeof(Vmomi.VirtualMachine))
              {
              mHostdRootVmFolder = (Vmomi.Folder)update.Obj;
              }
           }

        lock (mNamesInProgress)
           {
           // On Enter, the reservation matching the new node's parent and name is released. For
           // example, a name "VM" reserved under folder F is freed when a child of F named "VM"
           // enters.
           if (mNamesInProgress.Count > 0 && update.Kind_ == ObjectUpdate.Kind.Enter)
              {
              mNamesInProgress.Remove(UniqueChildNameKey(node.Parent, node.Name));
              }
           }

        return nodeChanged;
        }

     /// <summary>
     /// Handles properties whose values are themselves inventory items. Only properties whose
     /// top-level path is in mInventoryRetrievalProps are considered, remove and indirect-remove
     /// ops are ignored, and each referenced object is entered with updatedObj as its owner.
     /// </summary>
     private void ProcessIfInventoryRetrievingPropertyUpdate(
       ManagedObject updatedObj, Change change
       )
        {
        if (!mInventoryRetrievalProps.Contains(change.Name.Super))
           {
           return;
           }
        if (change.Op_ == Change.Op.remove || change.Op_ == Change.Op.indirectRemove)
           {
           return;
           }
        if (change.Val is ArrayObject)
           {
           // An array value enters each element in turn under the same owner.
           foreach (ManagedObject newChild in (ArrayObject)change.Val)
              {
              EffectInventoryChange(newChild, updatedObj, change.Op_);
              }
           }
        else
           {
           VIDebug.Assert(change.Val is ManagedObject,
                       "Inventory retrieval properties are supposed to be 'ManagedObject's or their arrays. "
                       + updatedObj.GetType().FullName + "." + change.Name + " is not such a property or is null.");
           EffectInventoryChange((ManagedObject) change.Val, updatedObj, change.Op_);
           }
        }
     /// <summary>
     /// Each changed node fires its own change event first, and then the aggregate handler receives
     /// all changed and removed nodes. Removed nodes already fired their removal events during
     /// RemoveInventoryNode.
     /// </summary>
     private void NotifyListeners(
        List<InventoryTreeNodeInternal> changedNodes,
        List<InventoryTreeNodeInternal> removedNodes
        )
        {
        foreach (InventoryTreeNodeInternal node in changedNodes)
           {
           node.FireChangeEvent();
           }

        // mark empty delegates as null
        DelegateOps.CleanDelegate(ref this.mInventoryChangeListeners);
        if (this.mInventoryChangeListeners != null)
           {
           this.mInventoryChangeListeners(
              this, changedNodes.ToArray(), removedNodes.ToArray()
              );
           }
        }


     /// <summary>
     /// Copies a list into a new list typed by its base type, since List&lt;T&gt; is not covariant;
     /// the capacity is set to the input count.
     /// </summary>
     private static List<BaseType> ListOfBaseType<BaseType, SubType>(List<SubType> listIn)
        where SubType : BaseType
       {
       List<BaseType> listOut = new List<BaseType>(listIn.Count);
       foreach (SubType item in listIn)
          {
          listOut.Add(item);
          }
       return listOut;
       }

     private void OnTopologyError(System.Exception error)
        {
        // The message is built from the localized topology-failure format with the inner error's
        // message, and the original is kept as the inner exception.
        string errMsg = string.Format(Strings.Topology_Init_Failure, error.Message);
        Exception newError = new Exception(errMsg, error);
        // Only a NoPermission fault also reaches inventory event listeners; every topology error
        // is reported to the service client as an internal event.
        if (error is Vmomi.Fault.NoPermission)
          {
          InventoryEventArgs args = new InventoryEventArgsImpl(InventoryEventType.InventoryRetrievalError, newError);
          OnInventoryEvent(args);
          }
        ServiceEventArgsInternal serviceError =
          new VmomiSupport.Services.ServiceEventArgsImpl(
            ServiceEventType.Internal, newError);
        _service.NotifyClient(serviceError);
        }

     private void OnInventoryRetrieverError(System.Exception error)
        {
        // An InvalidType fault becomes an InventoryRetrievalError event; any other error is passed
        // on as an internal service error.
        if (error is Vmomi.Fault.InvalidType)
           {
           System.Exception newError = new System.Exception(Strings.InventoryData_RetrievalError, error);
           InventoryEventArgs args =
              new InventoryEventArgsImpl(InventoryEventType.InventoryRetrievalError, newError);
           OnInventoryEvent(args);
           }
        else
           {
           VmomiSupport.Inventory.Common.NotifyInternalError(_service, error);
           }
        }

     private void OnFirstInventoryChange(InventoryData inventory, InventoryTreeNode[] changedNodes, InventoryTreeNode[] removedNodes)
        {
        // The handler removes itself, so it runs once per activation, on the first batch that
        // changes or removes nodes.
        this.InventoryChangeListeners -= OnFirstInventoryChange;
        // Setting the flag lets a later OnTopologyCachePopulated raise the populated event.
        mFirstChangeSeen = true;
        OnPopulated();
        }
     private void ExpandNodes(List<InventoryTreeNode> nodes, InvocationType invocType)
       {
       if (nodes == null || !IsViewManagerUsed)
          {
          return;
          }
       // Unlike SetChildrenDataSubscription, this path is guarded, so it does nothing on the
       // filter path.
       mInventoryRetriever.OpenContainers(nodes, invocType);
       }
     private void CollapseNodes(List<InventoryTreeNode> nodes)
       {
       if (nodes == null || !IsViewManagerUsed)
          {
          return;
          }
       mInventoryRetriever.CloseContainers(nodes);
       }

     /// <summary>
     /// A one-node wrapper around the list form of ChildrenDataRequired.
     /// </summary>
     private void ChildrenDataRequired(InventoryTreeNode node, bool required, InvocationType invocType)
       {
       List<InventoryTreeNode> nodes = new List<InventoryTreeNode>(1);
       nodes.Add(node);
       ChildrenDataRequired(nodes, required, invocType);
       }

     private void RetrieveChildrenIfNecessary(List<InventoryTreeNode> nodes)
       {
       List<Vmomi.ManagedEntity> entities = new List<Vmomi.ManagedEntity>(nodes.Count);
       // The foreach casts each node to InventoryTreeNodeInternal, so every node passed in must be
       // of that type.
       foreach (InventoryTreeNodeInternal node in nodes)
          {
          // Only managed entities whose children are not yet populated are fetched; the rest are
          // skipped.
          if (node.ManagedObject is Vmomi.ManagedEntity
              && !node.HasChildrenPopulated)
               {
               entities.Add((Vmomi.ManagedEntity)node.ManagedObject);
               }
          }
       RetrieveChildren(entities);
       }
     /// <summary>
     /// Makes a single RetrieveContents call for all entities and converts the result into object
     /// updates. These are pushed through the same OnUpdates as live updates, so the fetched nodes
     /// are cached before this returns. A null or empty list makes no server call.
     /// </summary>
     private void RetrieveChildren(List<Vmomi.ManagedEntity> entities)
       {
       if (entities == null || entities.Count == 0)
          {
          return;
          }

       FilterSpec fSpec = ChildrenRetrievingFilterSpec(entities);
       FilterSpecArray fSpecs = new FilterSpecArray(1);
       fSpecs.Append(fSpec);
       Vim.PropertyCollector pCollector = _service.ServiceInstanceContent.PropertyCollector;
       Vim.PropertyCollector.ObjectContentArray objContent =
          pCollector.RetrieveContents(fSpecs);
       ObjectUpdateArray uArray =
          VirtualInfrastructure.Utils.PropertyCollectorOps.ToObjectUpdates(objContent);
       ((InventoryDataInternal)this).OnUpdates(uArray);
       }
     private FilterSpec ChildrenRetrievingFilterSpec(List<Vmomi.ManagedEntity> entities)
       {
       FilterSpec filterSpec = FilterSpec.NewInstance();

       ObjectSpec objSpec;
       foreach (Vmomi.ManagedEntity entity in entities)
          {
          // Each entity gets its own ObjectSpec, so one filter covers all requested parents.
          objSpec = Inventory.Common.ChildrenRetrievingObjectSpec(entity);
          filterSpec.ObjectSet.Append(objSpec);
          }

       // The view-manager variant of the property set is requested whenever the entire inventory
       // is not retrieved.
       filterSpec.PropSet = Inventory.Common.InventoryObjectProperties(
          mExtraPropertiesRequested, !RetrievesEntireInventory, IsSingleHost
          );

       return filterSpec;
       }

     /// <summary>
     /// Immutable event arguments; the one-argument constructor leaves Error null.
     /// </summary>
     class InventoryEventArgsImpl : InventoryEventArgs
       {
       public InventoryEventArgsImpl (InventoryEventType eventType)
          {
          _eventType = eventType;
          }
       public InventoryEventArgsImpl (InventoryEventType eventType, Exception error)
          {
          _eventType = eventType;
          _error = error;
          }
       public InventoryEventType EventType
          {
          get { return _eventType; }
          }
       public Exception Error
          {
          get { return _error; }
          }
       private InventoryEventType _eventType;
       private Exception _error;
       }

     #endregion Accessors/Queries

     #region Object Parent-Child Relationship Establishment Utilities
     /// <summary>
     /// The only kind of relationship tracked in mRelationshipCache.
     /// </summary>
     enum Relationship
       {
       UnestablishedChildren, // treat node as parent, cache as children
       }

     /// <summary>
     /// Used as the key of mRelationshipCache; equality compares both fields.
     /// </summary>
     struct EntityRelationship
       {
       public ManagedObject Entity;
       public Relationship Relationship;
       }
     #endregion Object Parent-Child Relationship Establishment Utilities

     #region data members

     /// <summary>
     /// The folder that InitFilters and the topology start from, and that becomes the root outside
     /// single-host mode.
     /// </summary>
     private Vmomi.Folder mRootFolder;
     private bool mPopulated;
     /// <summary>
     /// Changed only through the Activated setter, which runs Startup or Cleanup on each
     /// transition.
     /// </summary>
     private bool mActivated;
     /// <summary>
     /// Read and written through IsSingleHost.
     /// </summary>
     private bool mIsHostAgent;

     // the PropertySpecs to be fetched
     private readonly List<PropertySpec> mExtraPropertiesRequested;

     // cached nodes NOTE: is this iTreeNode pointer + 1 bool + 1 string for each cached iTreeNode
     // should probably be changed so we can get rid of this hashmap.
     private readonly VirtualInfrastructure.Utils.Map<string, InventoryTreeNodeInternal> mNodeDictionary;

     // the root node of our tree
     private InventoryTreeNode mRoot;

     // in the case of hostd, root folder of the vms and templates folder hierarchy
     private Vmomi.Folder mHostdRootVmFolder;

     // data on a per-snapshot basis
     // invariants:
     //    1. unestablishedRelations is null if parent is in this 'generation'
     //    2. otherwise, parent is not in this 'generation' and if its possible
     //       that there'll be childen connected to it in some future update,
     //       unestablishedpa is a list of all known children
     private readonly Dictionary<EntityRelationship, List<ManagedObject>> mRelationshipCache;

     /// <summary>
     /// Created once in the constructor with a back-reference to this instance.
     /// </summary>
     private readonly Inventory.ComputeResourceLookup mComputeResourceLookup;
     private readonly Inventory.DatacenterLookup mDatacenterLookup;
     private readonly Inventory.HostLookup mHostLookup;
     private readonly Inventory.ResourcePoolLookup mResourcePoolLookup;
     private readonly Inventory.VirtualMachineLookup mVirtualMachineLookup;

     // to keep track of things in the process of being added to the inventory.
     // we should probably store uids in here in the future, or construct a good key
     // out of the managed object hierarchy
     private readonly VirtualInfrastructure.Utils.Set<string> mNamesInProgress;

     // the above set is stripped of data from the entries in the set.  this variable
     // is how the matches get made in between when a child is being constructed
     // and it is given a name.
     private string mLatestChildNameReservationKey;

     // properties whose values add or remove inventory items
     private VirtualInfrastructure.PropertyPathSet mInventoryRetrievalProps = new VirtualInfrastructure.PropertyPathSet(8);
     /// <summary>
     /// Only stored and returned through TypesOfInterest in this class.
     /// </summary>
     private VirtualInfrastructure.TypeArray mTypesOfInterest = new VirtualInfrastructure.TypeArray();
     #endregion data members

     #region data members to do localized view fetch

     // used to fetch updates
     private SelectiveInventoryRetriever mInventoryRetriever;
     // to notify users of this class of updates to our inventory
     private InventoryUpdatesHandler mInventoryChangeListeners;

     /// <summary>
     /// Invoked with the complete filter update array from the filter path.
     /// </summary>
     private UpdatesHandler mRawUpdatesListeners;
     #endregion

     #region data members to do topology awareness

     /// <summary>
     /// Replaced in the constructor by a fresh instance.
     /// </summary>
     private readonly Inventory.TopologyInternal mTopology = new Inventory.TopologyImpl();
     #endregion

     #region data members for retrieving an entire vm set

     /// <summary>
     /// Set when a host system node is added in single-host mode.
     /// </summary>
     private Vmomi.HostSystem mSingleHost;
     /// <summary>
     /// When true, Startup uses a ContainerViewManager on Container, and RetrievesEntireInventory
     /// reads true regardless of the retriever.
     /// </summary>
     private bool mRetrievesEntireInventory;
     private Vmomi.ManagedEntity mContainer;
     private bool mRecursive;
     private bool mSnapshot;
     private InventoryRetrievingOptions mOptions;
     private Inventory.SecondaryNodeCache mSecondaryCache;
     /// <summary>
     /// Holds asynchronous GetNodes requests until their nodes arrive; the list itself is the lock
     /// for every access.
     /// </summary>
     private readonly List<PendingNodesRequest> _pendingNodeRequests = new List<PendingNodesRequest>();
     private SyncNotifier<ManagedObject> mPriorAncestrallyAvailable;
     /// <summary>
     /// Defaults to true; only the waitForTopology constructor changes it.
     /// </summary>
     private readonly bool mWaitForTopology = true;
     /// <summary>
     /// Written by OnFirstInventoryChange and read by OnTopologyCachePopulated, which can run on
     /// another thread; volatile makes the latest write visible there.
     /// </summary>
     private volatile bool mFirstChangeSeen;
     #endregion data members

     #region event data members
     /// <summary>
     /// Invoked by OnInventoryEvent; the synchronized accessors of InventoryEvent add and remove
     /// handlers.
     /// </summary>
     private InventoryEventHandler mInventoryEventListeners;
     #endregion event data members
     }
   }
