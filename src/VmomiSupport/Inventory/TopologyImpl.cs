/*
 * Keeps an in-memory tree of the managed entities under a root, filled by a property-collector
 * filter, and answers topology queries from it. Setting the service, view manager and root creates
 * a container view over the root. When that view is ready, a filter is created whose updates
 * arrive in OnUpdates, which rebuilds nodes in _entityInfo, marks the cache populated on the first
 * batch and notifies change listeners. Until then, single-property lookups fall back to the
 * inventory and then to blocking server calls, and cache what they fetch. Updates pushed in
 * through OnInventoryDataUpdates are tracked as foreign.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Vim25Api = Vmomi;
using ManagedEntity = Vmomi.ManagedEntity;
using VmomiSupport;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using static Vmomi.Core.PropertyCollector;
using VmomiSupport.Services;

namespace VmomiSupport.Inventory
{
   /// <summary>
   /// Implements both topology interfaces over one cache. Most reads and writes of _entityInfo,
   /// _foreignEntities and the node tree happen inside lock(this). The monitor is reentrant, so
   /// AddNodeIfNecessary can lock again from a caller that already holds the lock.
   /// </summary>
   internal class TopologyImpl : TopologyInternal, Topology2
   {
      //
      // Maximum time (in seconds) a single wait for updates may take on the
      // updates manager created for this topology.
      //
      private const int WFU_TIMEOUT_SECS = 900;   // 15 Minutes

      /// <summary>
      /// Shared read-only empty list. ChildrenOf returns it for nodes without children, and a newly
      /// added change listener gets it as the modified and removed lists of its snapshot. Being
      /// read-only, callers cannot add to it.
      /// </summary>
      private static System.Collections.Generic.IList<Vim25Api.ManagedEntity>
         sEmptyEntityList;
      /// <summary>
      /// Type filter for the container view. It holds only ManagedEntity, so every managed entity
      /// under the root is included. It is filled once by the static constructor.
      /// </summary>
      private static TypeArray sTypesOfObjectToGet;

      private ServiceInternal _service;
      private Vmomi.View.ViewManager _viewManager;
      private Vmomi.View.ContainerView _containerView;
      /// <summary>
      /// Gates update processing and the existence of filters. While false, queries answer only
      /// from whatever is already cached and never ask the server.
      /// </summary>
      private bool _enabled;
      private ManagedEntity _root;
      private event TopologyChangeListener _changeListeners;
      private event TopologyEventHandler _topologyEvent;

      /// <summary>
      /// Set by the first OnUpdates batch and cleared only by ResetProperties. Once true, queries
      /// answer from the cache alone.
      /// </summary>
      private bool _isCachePopulated;
      /// <summary>
      /// True once CreateFilter has been issued, which stops a second filter from being created.
      /// DestroyFiltersIfAny clears it.
      /// </summary>
      private bool _filtersCreated;
      private UpdatesManager _updatesManager;
      /// <summary>
      /// Set when CreateFilterIfPossible ran before an updates manager existed. The Service2
      /// callback checks it to retry filter creation.
      /// </summary>
      private bool _createFiltersPostponed;
      /// <summary>
      /// Volatile because the thread-pool worker in InitializeFiltersIfPossible clears it while
      /// other threads read it. It keeps a second delayed creation from being queued while one is
      /// waiting.
      /// </summary>
      private volatile bool _createFilterPending;
      /// <summary>
      /// Delay in milliseconds, derived from the topologyDelay user option. Zero or less means
      /// filters are created without delay.
      /// </summary>
      private volatile int _filterCreationDelay;

      /// <summary>
      /// Called with errors from container view creation and filter creation. It is null when
      /// nobody subscribed.
      /// </summary>
      private ErrorHandler _errorListeners;

      /// <summary>
      /// Maps each known entity to its node. Nodes link through Parent and Children, and one node
      /// can sit in several Children lists: its parent's, its resource pool's and its parent
      /// folder's.
      /// </summary>
      private Dictionary<ManagedEntity,
                         TopologyNodeImpl>
                                    _entityInfo = new Dictionary<ManagedEntity,
                                                                 TopologyNodeImpl>();

      // we need to keep track of entities added/modified because they were returned in the updates
      // collection but not requested directly - usually because of being halfway of a pc filter;
      // for example: dvs - added, returned because there is a filter for it and evteto belonging
      // to that dvs already exists; then we receive the dvPortgroup as added -
      // should not return it to the caller when there is no filter from the caller
      private readonly Set<ManagedEntity> _foreignEntities =
         new Set<ManagedEntity>();

      /// <summary>
      /// Runs once for the type to build the shared container view type list and the shared empty
      /// entity list.
      /// </summary>
      static TopologyImpl()
      {
         sTypesOfObjectToGet = new TypeArray(1);
         sTypesOfObjectToGet.Append(typeof(ManagedEntity));

         sEmptyEntityList = new List<Vmomi.ManagedEntity>(0).AsReadOnly();
      }

      public bool IsCachePopulated
      {
         get { return _isCachePopulated; }
      }

      /// <summary>
      /// Changing the service tears down the filters and view of the old one, because they belong
      /// to the old session. Cached nodes and the populated flag are kept; only Dispose clears
      /// them.
      /// </summary>
      ServiceInternal TopologyInternal.Service
      {
         get
         {
            return _service;
         }
         set
         {
            if (_service == value)
            {
               return;
            }

            // Cleanup runs while _service and _updatesManager still refer to the old session,
            // since DestroyFiltersIfAny uses both of them.
            CleanupDataIfNecessary();

            // An updates manager is destroyed only when both the old service and the manager have
            // the Service2 and UpdatesManager2 forms.
            var oldUpdatesManager = _updatesManager as UpdatesManager2;
            var oldService = _service as VmomiSupport.Service2;
            if (oldUpdatesManager != null && oldService != null)
            {
               oldService.DestroyUpdatesManager(oldUpdatesManager);
            }
            // Either way the old manager is not used for the new service.
            _updatesManager = null;

            _service = value;

            // A null service leaves the topology detached, and nothing is initialized until a
            // service is set again.
            if (_service == null)
            {
               return;
            }

            // Service2 creates the updates manager asynchronously. Filter creation can therefore
            // run before the callback, and in that case it is postponed until the callback
            // arrives.
            if (_service is VmomiSupport.Service2)
            {
               var s2 = _service as Service2;
               s2.CreateUpdatesManager(delegate(UpdatesManager2 um)
               {
                    // wrong session (got disconnected or reconnected)
                  if (s2 != _service)
                  {
                     return;
                  }

                  // When the callback passes null, the service's shared UpdatesManager is used
                  // instead. Only a manager handed to the callback gets the 900-second wait limit.
                  lock (this)
                  {
                     if (um != null)
                     {
                        um.MaxWaitForUpdatesSecs = WFU_TIMEOUT_SECS;
                        _updatesManager = um;
                     }
                     else
                     {
                        _updatesManager = _service.UpdatesManager;
                     }
                  }

                  // Registers OnUpdates with whichever manager was chosen. This is the same
                  // callback the filter is later created with.
                  _updatesManager.ReserveUpdateNotificationPriority(OnUpdates);

                  // A filter creation attempted before this callback ran is retried here, now that
                  // a manager exists.
                  if (_createFiltersPostponed)
                  {
                     CreateFilterIfPossible();
                  }
               }
            );
            }
            else
            {
               // Other services expose their UpdatesManager synchronously, so it is assigned and
               // registered at once.
               _updatesManager = _service.UpdatesManager;
               _updatesManager.ReserveUpdateNotificationPriority(OnUpdates);
            }

            // The delay is read before InitializeIfPossible so that any filter creation started
            // from it sees the configured value.
            InitTopologyDelayIfNeeded();
            InitializeIfPossible();
         }
      }

      /// <summary>
      /// Replacing the view manager drops the filters and the view built through the old one. They
      /// are rebuilt when the service and root are also set.
      /// </summary>
      Vmomi.View.ViewManager TopologyInternal.ViewManager
      {
         get
         {
            return _viewManager;
         }

         set
         {
            if (_viewManager == value)
            {
               return;
            }

            CleanupDataIfNecessary();

            _viewManager = value;
            InitializeIfPossible();
         }
      }

      /// <summary>
      /// Enabling creates filters once a container view exists. Disabling removes the filters but
      /// keeps cached nodes, which queries keep answering from.
      /// </summary>
      bool TopologyInternal.Enabled
      {
         get
         {
            return _enabled;
         }
         set
         {
            if (_enabled == value)
            {
               return;
            }
            _enabled = value;

            if (_enabled)
            {
               InitializeFiltersIfPossible();
            }
            else
            {
               DestroyFiltersIfAny();
            }
         }
      }

      /// <summary>
      /// Applies updates supplied from outside this topology's own filter. They are processed as
      /// foreign, no change listener is notified, and they are ignored while disabled.
      /// </summary>
      public void OnInventoryDataUpdates(ObjectUpdateArray updates)
      {
         if (!_enabled)
         {
            return;
         }

         lock (this)
         {
            foreach (ObjectUpdate update in updates)
            {
               ProcessManagedEntityUpdate(update, true);
            }
         }
      }

      #region implementation of interface Topology

      /// <summary>
      /// Counts distinct descendents of the given type. Direct means one level (levelsToRecurse 1);
      /// any other containment means the whole subtree (-1). An unknown entity gives 0.
      /// </summary>
      public int ChildCountOfType<Type>(Vim25Api.ManagedEntity entity,
                                        ContainmentType containment)
                            where Type : ManagedEntity
      {
         CheckDataAvailability();
         int count;
         lock (this)
         {
            TopologyNodeImpl node = NodeOf(entity);
            if (node == null)
            {
               return 0;
            }

            int levelsToRecurse = containment == ContainmentType.Direct ? 1 : -1;
            // A set, so a VM node listed under both a folder and a resource pool in the same
            // subtree is counted once.
            var descendents = new Set<Type>();

            GatherDescendentsOfType<Type>(node, levelsToRecurse, descendents);

            count = descendents.Count;
         }
         return count;
      }

      /// <summary>
      /// Returns the first matching child in Children order without searching deeper. It returns
      /// null for an unknown entity or when no child matches.
      /// </summary>
      public Type AnyChildOfType<Type>(Vim25Api.ManagedEntity entity)
                  where Type : ManagedEntity
      {
         CheckDataAvailability();

         lock (this)
         {
            TopologyNodeImpl node = NodeOf(entity);
            if (node == null)
            {
               return null;
            }

            foreach (TopologyNodeImpl childNode in node.Children)
            {
               if (childNode.Entity is Type)
               {
                  return (Type)childNode.Entity;
               }
            }
         }
         return null;
      }

      /// <summary>
      /// Gathers the whole subtree. An unknown or null entity makes NodeOf return null, and
      /// GatherDescendentsOfType returns on that at once, so the result is an empty set.
      /// </summary>
      public Set<Type> AllDescendentsOfType<Type>
               (Vim25Api.ManagedEntity entity) where Type : ManagedEntity
      {
         CheckDataAvailability();

         var descendents = new Set<Type>();
         lock (this)
         {
            TopologyNodeImpl node = NodeOf(entity);

            int levelsToRecurse = -1;
            GatherDescendentsOfType<Type>(node, levelsToRecurse, descendents);
         }
         return descendents;
      }

      public Service Service
      {
         get
         {
            return _service;
         }
      }

      /// <summary>
      /// Changing the root rebuilds the container view and filters over the new subtree. Nodes
      /// cached from the old root stay in _entityInfo.
      /// </summary>
      public Vim25Api.ManagedEntity Root
      {
         get
         {
            return _root;
         }

         set
         {
            if (_root == value)
            {
               return;
            }

            CleanupDataIfNecessary();
            _root = value;
            InitializeIfPossible();
         }
      }

      public event ErrorHandler ErrorListeners
      {
         add
         {
            _errorListeners += value;
         }
         remove
         {
            _errorListeners -= value;
         }
      }

      #endregion

      #region implementation of interface Topology2

      /// <summary>
      /// Answers from the cache once it is populated or while disabled. Otherwise it checks the
      /// inventory and finally NameOf, which may call the server and caches the name, so an entity
      /// counts as existing when its name can be read.
      /// </summary>
      public bool Exists(Vmomi.ManagedEntity entity)
      {
         if (entity == null)
         {
            return false;
         }

         lock (this)
         {
            if (_isCachePopulated || !_enabled)
            {
               return _entityInfo.ContainsKey(entity);
            }
         }

         if (((InventoryData)_service.Inventory).Contains(entity))
         {
            return true;
         }

         string name = NameOf(entity);
         if (name == null)
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// This getter and the property getters below share one lookup order. First the cache, when
      /// it is populated, disabled or already holds this property; then the inventory; then a
      /// blocking server call whose result is stored on a non-foreign node.
      /// </summary>
      public string NameOf(Vim25Api.ManagedEntity entity)
      {
         // Read thru the cache if data avaliable
         // Read thru the inv if data not available

         lock (this)
         {
            // In the cache branch, a missing node gives null without asking the server.
            if (_isCachePopulated || !_enabled || NamePropertyIsCached(entity))
            {
               TopologyNodeImpl node = NodeOf(entity);
               return node != null ? node.Name : null;
            }
         }

         var inv = (InventoryData)_service.Inventory;
         if (inv.Contains(entity))
         {
            return _service.Inventory.GetNode(entity).Name;
         }

         string name = null;
         try
         {
            // Only traces while the topology is not yet constructed.
            LogBlockingCall();
            name = entity.GetName();
         }
         catch (Exception ex)
         {
            // A ManagedObjectNotFound failure is not traced. Every failure returns null and leaves
            // the cache untouched.
            if (ex is Vmomi.Fault.ManagedObjectNotFound)
            {

            }
            else
            {
               Log.Trace(ex);
            }
            return null;
         }

         lock (this)
         {
            // The fetched name is stored on a non-foreign node, so later calls answer from the
            // cache through NamePropertyIsCached.
            TopologyNodeImpl node = AddNodeIfNecessary(entity, false);
            node.Name = name;
         }
         return name;
      }

      /// <summary>
      /// Same lookup order as NameOf. The server path fetches the portgroup's whole config and
      /// keeps only its switch reference.
      /// </summary>
      public Vim25Api.DistributedVirtualSwitch
            DvsOf(Vim25Api.Dvs.DistributedVirtualPortgroup dvPortGroup)
      {
         lock (this)
         {
            if (_isCachePopulated || !_enabled || DvsPropertyIsCached(dvPortGroup))
            {
               var dvPortGroupTN = (DVPortgroupTopologyNode)NodeOf(dvPortGroup);
               return dvPortGroupTN != null ? dvPortGroupTN.Dvs : null;
            }
         }

         var inv = ((InventoryData)_service.Inventory);
         if (inv.Contains(dvPortGroup))
         {
            var node = (DVPortgroupNode)_service.Inventory.GetNode(dvPortGroup);
            return node.Dvs;
         }

         Vim25Api.DistributedVirtualSwitch dvs = null;
         try
         {
            LogBlockingCall();

            var dvPortGroupConfigInfo = dvPortGroup.GetConfig();
            dvs = dvPortGroupConfigInfo.DistributedVirtualSwitch;
         }
         catch (Exception ex)
         {
            if (ex is Vmomi.Fault.ManagedObjectNotFound)
            {

            }
            else
            {
               Log.Trace(ex);
            }

            return null;
         }

         lock (this)
         {
            DVPortgroupTopologyNode dvPortGroupTN =
             (DVPortgroupTopologyNode)AddNodeIfNecessary(dvPortGroup, false);
            dvPortGroupTN.Dvs = dvs;
         }

         return dvs;
      }


      /// <summary>
      /// Same lookup order. The server path reads the switch config and keeps its uplink portgroup
      /// array, which may be null.
      /// </summary>
      public Vim25Api.Dvs.DistributedVirtualPortgroupArray
         UplinkPortgroupsOf(Vim25Api.DistributedVirtualSwitch dvs)
      {
         lock (this)
         {
            if (_isCachePopulated || !_enabled || UplinkPortgroupsPropertyIsCached(dvs))
            {
               var dvsTN = (DvsTopologyNode)NodeOf(dvs);
               return dvsTN != null ? dvsTN.UplinkPortgroups : null;
            }
         }

         var inv = ((InventoryData)_service.Inventory);
         if (inv.Contains(dvs))
         {
            var node = (DVSNode)_service.Inventory.GetNode(dvs);
            return node.UplinkPGs;
         }

         Vim25Api.Dvs.DistributedVirtualPortgroupArray uplinkPortgroups;
         try
         {
            LogBlockingCall();

            var dvsConfig = dvs.GetConfig();
            uplinkPortgroups = dvsConfig.UplinkPortgroup;
         }
         catch (Exception ex)
         {
            if (ex is Vmomi.Fault.ManagedObjectNotFound)
            {

            }
            else
            {
               Log.Trace(ex);
            }

            return null;
         }

         lock (this)
         {
            DvsTopologyNode dvsTN =
             (DvsTopologyNode)AddNodeIfNecessary(dvs, false);
            dvsTN.UplinkPortgroups = uplinkPortgroups;
         }

         return uplinkPortgroups;
      }

      /// <summary>
      /// Same lookup order. The fetched parent is linked through UpdateParent, which also creates
      /// the parent's node and adds this node to its Children.
      /// </summary>
      public Vim25Api.ManagedEntity ParentOf(Vim25Api.ManagedEntity entity)
      {
         lock (this)
         {
            if (_isCachePopulated || !_enabled || ParentPropertyIsCached(entity))
            {
               TopologyNodeImpl node = NodeOf(entity);
               return node != null ? node.Parent : null;
            }
         }

         var inv = ((InventoryData)_service.Inventory);
         if (inv.Contains(entity))
         {
            return (ManagedEntity)_service.Inventory.GetNode(entity).Parent;
         }

         ManagedEntity parent = null;
         try
         {
            LogBlockingCall();
            parent = entity.GetParent();
         }
         catch (Exception ex)
         {
            if (ex is Vmomi.Fault.ManagedObjectNotFound)
            {

            }
            else
            {
               Log.Trace(ex);
            }

            return null;
         }

         lock (this)
         {
            TopologyNodeImpl node = AddNodeIfNecessary(entity, false);
            UpdateParent(node, parent, false);
         }
         return parent;
      }

      /// <summary>
      /// Same lookup order. The fetched pool is stored on the VM node directly; unlike
      /// UpdateResourcePool, this does not add the VM to the pool's Children.
      /// </summary>
      public Vim25Api.ResourcePool ResourcePoolOf(Vim25Api.VirtualMachine vm)
      {
         lock (this)
         {
            if (_isCachePopulated || !_enabled || ResourcePoolPropertyIsCached(vm))
            {
               var vmNode = (VMTopologyNode)NodeOf(vm);
               return vmNode != null ? vmNode.ResourcePool : null;
            }
         }

         var inv = ((InventoryData)_service.Inventory);
         if (inv.Contains(vm))
         {
            var node = (VirtualMachineNode)_service.Inventory.GetNode(vm);
            return node.ResourcePool;
         }

         Vim25Api.ResourcePool resourcePool = null;

         try
         {
            LogBlockingCall();
            resourcePool =
                     vm.GetResourcePool();
         }
         catch (Exception ex)
         {
            if (ex is Vmomi.Fault.ManagedObjectNotFound)
            {

            }
            else
            {
               Log.Trace(ex);
            }

            return null;
         }

         lock (this)
         {
            VMTopologyNode vmNode =
             (VMTopologyNode)AddNodeIfNecessary(vm, false);
            vmNode.ResourcePool = resourcePool;
         }

         return resourcePool;
      }

      /// <summary>
      /// Same lookup order. Like ResourcePoolOf, it only stores the folder on the node and does not
      /// link the vApp into the folder's Children.
      /// </summary>
      public Vim25Api.Folder ParentFolderOf(Vim25Api.VirtualApp vApp)
      {
         lock (this)
         {
            if (_isCachePopulated || !_enabled || ParentFolderPropertyIsCached(vApp))
            {
               var vAppNode = (VirtualAppTopologyNode)NodeOf(vApp);
               return vAppNode != null ? vAppNode.ParentFolder : null;
            }
         }

         var inv = ((InventoryData)_service.Inventory);
         if (inv.Contains(vApp))
         {
            var node = (VirtualAppNode)_service.Inventory.GetNode(vApp);
            return node.ParentFolder;
         }

         Vim25Api.Folder parentFolder = null;

         try
         {
            LogBlockingCall();
            parentFolder =
                     vApp.GetParentFolder();
         }
         catch (Exception ex)
         {
            if (ex is Vmomi.Fault.ManagedObjectNotFound)
            {

            }
            else
            {
               Log.Trace(ex);
            }

            return null;
         }

         lock (this)
         {
            VirtualAppTopologyNode vAppNode =
               (VirtualAppTopologyNode)AddNodeIfNecessary(vApp, false);
            vAppNode.ParentFolder = parentFolder;
         }

         return parentFolder;
      }

      /// <summary>
      /// Same lookup order. The server returns the folder's allowed child types, and
      /// UpdateChildType reduces them to the first one that is not Folder. The result may stay null
      /// if the folder only allows folders.
      /// </summary>
      public Type ChildTypeOf(Vim25Api.Folder folder)
      {
         System.Type type;
         lock (this)
         {
            if (_isCachePopulated || !_enabled || ChildTypePropertyIsCached(folder))
            {
               var folderNode = (FolderTopologyNode)NodeOf(folder);
               return folderNode != null ? folderNode.ChildType : null;
            }
         }

         var inv = ((InventoryData)_service.Inventory);
         if (inv.Contains(folder))
         {
            var node1 = (FolderNode)_service.Inventory.GetNode(folder);
            return node1.FolderType;
         }

         TypeArray types = null;
         try
         {
            LogBlockingCall();
            types = folder.GetChildType();
         }
         catch (Exception ex)
         {
            if (ex is Vmomi.Fault.ManagedObjectNotFound)
            {

            }
            else
            {
               Log.Trace(ex);
            }

            return null;
         }

         lock (this)
         {
            FolderTopologyNode node =
               (FolderTopologyNode)AddNodeIfNecessary(folder, false);
            UpdateChildType(node, types);
            type = node.ChildType;
         }
         return type;
      }

      /// <summary>
      /// Copies the child entities into a new list, so callers never hold the live Children list.
      /// An unknown node or a node without children gives the shared read-only empty list.
      /// </summary>
      public IList<Vmomi.ManagedEntity> ChildrenOf(Vim25Api.ManagedEntity entity)
      {
         CheckDataAvailability();

         IList<Vmomi.ManagedEntity> childrenList;
         lock (this)
         {
            TopologyNodeImpl node = NodeOf(entity);
            if (node == null || node.Children.Count == 0)
            {
               return sEmptyEntityList;
            }
            var entityList = new List<Vmomi.ManagedEntity>();
            foreach (TopologyNodeImpl childNode in node.Children)
            {
               entityList.Add(childNode.Entity);
            }
            childrenList = entityList;
         }

         return childrenList;
      }

      public event TopologyChangeListener ChangeListeners
      {
         //
         // There are dependencies between updates and notification for the
         // change notifications.
         //
         // Updates can cause changes in the populated entities, which need
         // to be undone for the clients that are not change listeners. Also, 
         // cache population happens in the OnUpdates methods.
         //
         add
         {
            _changeListeners += value;
            // A listener added after population gets a one-off snapshot listing every cached
            // entity as added, because the updates that carried them were already delivered.
            if (_isCachePopulated)
            {
               // The keys are taken under the lock the update thread changes them under. The list
               // is disposed right after the call, so a listener that keeps the list and uses it
               // later gets InvalidOperationException.
               List<ManagedEntity> keys;
               lock (this)
               {
                  keys = new List<ManagedEntity>(_entityInfo.Keys);
               }
               using (LazyCopyReadOnlyList<ManagedEntity> entitiesAdded =
                     new LazyCopyReadOnlyList<ManagedEntity>(keys)
                  )
               {
                  var args = new TopologyChangeEventArgs();
                  args.Sender = this;
                  args.EntitiesAdded = entitiesAdded;
                  args.EntitiesModified = sEmptyEntityList;
                  args.EntitiesRemoved = sEmptyEntityList;
                  // The listener runs synchronously on the adding thread, after the lock is
                  // released.
                  value(args);
               }
            }
         }
         remove
         {
            _changeListeners -= value;
         }
      }

      public event TopologyEventHandler TopologyEvent
      {
         add
         {
            _topologyEvent += value;
         }
         remove
         {
            _topologyEvent -= value;
         }
      }

      #endregion

      #region implementation interface Topology

      /// <summary>
      /// True from the first update batch until Dispose. It shares _isCachePopulated with
      /// IsCachePopulated.
      /// </summary>
      public bool Constructed
      {
         get
         {
            return _isCachePopulated;
         }
      }

      /// <summary>
      /// Removes the filters and view, then forgets the service, root and every cached node, which
      /// leaves the object detached.
      /// </summary>
      public void Dispose()
      {
         TotalCleanup();
      }

      #endregion

      /// <summary>
      /// Falls back to Logger.Unknown when no service is attached, so tracing never needs a
      /// service.
      /// </summary>
      private VirtualInfrastructure.Utils.Logger Log
      {
         get
         {
            return _service == null ? VirtualInfrastructure.Utils.Logger.Unknown : _service.Log;
         }
      }

      private VirtualInfrastructure.Utils.Diagnostics VIDebug
      {
         get
         {
            return _service == null ?
                        VirtualInfrastructure.Utils.Diagnostics.Unknown : _service.VIDebug;
         }
      }

      /// <summary>
      /// A name counts as cached once a node exists with a non-null name. A null entity counts as
      /// not cached.
      /// </summary>
      private bool NamePropertyIsCached(Vim25Api.ManagedEntity entity)
      {
         if (entity == null)
         {
            return false;
         }
         return _entityInfo.ContainsKey(entity) && _entityInfo[entity].Name != null;
      }

      private bool ParentPropertyIsCached(Vim25Api.ManagedEntity entity)
      {
         if (entity == null)
         {
            return false;
         }
         return _entityInfo.ContainsKey(entity) && _entityInfo[entity].Parent != null;
      }

      /// <summary>
      /// Casts to VMTopologyNode. NewNode creates that node type for every VirtualMachine entity.
      /// </summary>
      private bool ResourcePoolPropertyIsCached(Vim25Api.VirtualMachine vm)
      {
         return _entityInfo.ContainsKey(vm) &&
                ((VMTopologyNode)_entityInfo[vm]).ResourcePool != null;
      }

      /// <summary>
      /// Uses TryGetValue and a type test instead of a cast. It returns true when a node exists
      /// and, if that node is a portgroup node, its switch is known.
      /// </summary>
      private bool DvsPropertyIsCached(Vim25Api.Dvs.DistributedVirtualPortgroup dvpg)
      {
         bool ret = false;
         TopologyNodeImpl node = null;
         ret = _entityInfo.TryGetValue(dvpg, out node);
         if (ret && node is DVPortgroupTopologyNode)
         {
            ret &= ((DVPortgroupTopologyNode)node).Dvs != null;
         }

         return ret;
      }

      /// <summary>
      /// Same test as DvsPropertyIsCached, applied to a switch node's uplink array.
      /// </summary>
      private bool UplinkPortgroupsPropertyIsCached(Vim25Api.DistributedVirtualSwitch dvs)
      {
         bool ret = false;
         TopologyNodeImpl node = null;
         ret = _entityInfo.TryGetValue(dvs, out node);
         if (ret && node is DvsTopologyNode)
         {
            ret &= ((DvsTopologyNode)node).UplinkPortgroups != null;
         }

         return ret;
      }

      /// <summary>
      /// Casts to VirtualAppTopologyNode, the node type NewNode creates for VirtualApp entities.
      /// </summary>
      private bool ParentFolderPropertyIsCached(Vim25Api.VirtualApp vApp)
      {
         return _entityInfo.ContainsKey(vApp) &&
                ((VirtualAppTopologyNode)_entityInfo[vApp]).ParentFolder != null;
      }

      /// <summary>
      /// Casts to FolderTopologyNode, the node type NewNode creates for Folder entities.
      /// </summary>
      private bool ChildTypePropertyIsCached(Vim25Api.Folder folder)
      {
         return _entityInfo.ContainsKey(folder) &&
                   ((FolderTopologyNode)_entityInfo[folder]).ChildType != null;
      }

      /// <summary>
      /// levelsToRecurse counts the levels that remain. With 1, it is not 0, so it is decremented
      /// to 0, the direct children are checked, and none is recursed into. With -1 it becomes -2,
      /// -3 and so on at each depth, never reaching 0, so the whole subtree is walked.
      /// </summary>
      private void GatherDescendentsOfType<Type>
                              (TopologyNodeImpl node,
                               int levelsToRecurse,
                               Set<Type> descendents)
                     where Type : ManagedEntity
      {
         if (node == null || levelsToRecurse == 0)
         {
            return;
         }

         levelsToRecurse--;

         ManagedEntity childEntity;
         foreach (TopologyNodeImpl childNode in node.Children)
         {
            childEntity = childNode.Entity;

            // A child reached through more than one Children list is added each time, and the set
            // keeps one copy.
            if (childEntity is Type)
            {
               descendents.Add((Type)childEntity);
            }

            if (levelsToRecurse != 0 && childNode.Children.Count > 0)
            {
               GatherDescendentsOfType<Type>(childNode, levelsToRecurse, descendents);
            }

         }
      }

      /// <summary>
      /// Callback for this topology's own filter. Under the lock, each entity update is sorted by
      /// kind for the notification and applied as non-foreign. The first call marks the cache
      /// populated, informs the inventory and raises Constructed; listeners are notified after the
      /// lock is released.
      /// </summary>
      private void OnUpdates(FilterUpdateArray fUpdates)
      {
         if (!_enabled)
         {
            return;
         }

         Log.Trace("in Topology.OnUpdates(FilterUpdate[])",
                   VirtualInfrastructure.Utils.Log.TraceType.Verbose);

         var entitiesAdded = new List<Vmomi.ManagedEntity>();
         var entitiesModified = new List<Vmomi.ManagedEntity>();
         var entitiesRemoved = new List<Vmomi.ManagedEntity>();

         lock (this)
         {
            foreach (FilterUpdate fUpdate in fUpdates)
            {
               foreach (ObjectUpdate update in fUpdate.ObjectSet)
               {
                  // Objects that are not managed entities are neither reported nor cached.
                  if (update.Obj is Vim25Api.ManagedEntity)
                  {
                     var entity = (Vim25Api.ManagedEntity)update.Obj;

                     // Only Enter, Modify and Leave are sorted into the lists. The update is
                     // applied below whatever its kind.
                     switch (update.Kind_)
                     {
                        case Vmomi.Core.PropertyCollector.ObjectUpdate.Kind.Enter:
                           Log.Trace("Entity Add: " + entity.Suid,
                                     VirtualInfrastructure.Utils.Log.TraceType.Verbose);
                           entitiesAdded.Add(entity);
                           break;
                        case Vmomi.Core.PropertyCollector.ObjectUpdate.Kind.Modify:
                           entitiesModified.Add(entity);
                           break;
                        case Vmomi.Core.PropertyCollector.ObjectUpdate.Kind.Leave:
                           Log.Trace("Entity Removed: " + entity.Suid,
                                     VirtualInfrastructure.Utils.Log.TraceType.Verbose);
                           entitiesRemoved.Add(entity);
                           break;
                     }

                     ProcessManagedEntityUpdate(update, false);
                  }
               }
            }

            // The first batch from the filter, whatever it contains, marks the cache as populated.
            // From then on, queries stop calling the server.
            if (!_isCachePopulated)
            {
               _isCachePopulated = true;

               // The inventory is told before the Constructed event fires and before listeners
               // receive this batch.
               _service.Inventory.OnTopologyCachePopulated();

               OnTopologyEvent(new TopologyEventArgsImpl(TopologyEventType.Constructed));
            }
         }

         // Runs outside the lock, and the delegate is read here rather than earlier.
         Notify(_changeListeners, entitiesAdded, entitiesModified, entitiesRemoved);
      }

      /// <summary>
      /// Does nothing when no listener is subscribed. The three lists are passed as they are, not
      /// copied.
      /// </summary>
      private void Notify(TopologyChangeListener changeListeners,
                          IList<Vmomi.ManagedEntity> entitiesAdded,
                          IList<Vmomi.ManagedEntity> entitiesModified,
                          IList<Vmomi.ManagedEntity> entitiesRemoved)
      {
         if (changeListeners == null)
         {
            return;
         }

         var args = new TopologyChangeEventArgs();
         args.Sender = this;
         args.EntitiesAdded = entitiesAdded;
         args.EntitiesModified = entitiesModified;
         args.EntitiesRemoved = entitiesRemoved;

         changeListeners(args);
      }

      /// <summary>
      /// Container view creation is asynchronous. On success the view is stored and filter creation
      /// is attempted; any error is forwarded to the error listeners.
      /// </summary>
      private void OnCreateContainerComplete(MethodInvocation mi)
      {
         if (mi.ReturnValue is Vmomi.View.ContainerView)
         {
            _containerView = (Vmomi.View.ContainerView)mi.ReturnValue;
            InitializeFiltersIfPossible();
         }
         if (mi.Error != null && _errorListeners != null)
         {
            _errorListeners(mi.Error);
         }
      }

      /// <summary>
      /// Acts only on errors, forwarding them to the error listeners.
      /// </summary>
      private void OnCreateFilterComplete(CreateFilterArgs args)
      {
         if ((args.Error != null) && (_errorListeners != null))
         {
            _errorListeners(args.Error);
         }
      }

      /// <summary>
      /// Applies one object update to the cache. foreignUpdate is true for updates from
      /// OnInventoryDataUpdates and false for this topology's own filter.
      /// </summary>
      private void ProcessManagedEntityUpdate(ObjectUpdate update, bool foreignUpdate)
      {
         var entity = update.Obj as Vim25Api.ManagedEntity;
         if (entity == null)
         {
            return;
         }

         // A Leave removes the entity when it comes from the own filter, or when the entity was
         // only seen through foreign updates. A foreign Leave for an entity the own filter knows
         // just clears a vApp's parent folder link and keeps the node.
         if (update.Kind_ == Vmomi.Core.PropertyCollector.ObjectUpdate.Kind.Leave)
         {
            if (!foreignUpdate || _foreignEntities.Contains(entity))
            {
               RemoveEntity(entity);
            }
            else 
            {
               if (entity is Vmomi.VirtualApp)
               {
                  var vAppNode = NodeOf(entity) as VirtualAppTopologyNode;
                  UpdateParentFolder(vAppNode, null, foreignUpdate);
               }
            }

            return;
         }

         // Enter and Modify both create the node if needed, then apply each changed property.
         TopologyNodeImpl node = AddNodeIfNecessary(entity, foreignUpdate);
         foreach (var change in update.ChangeSet)
         {
            if(change.Name == MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name)
            {
               node.Name = (string)change.Val;
            }
            else if (change.Name == MetaTypes.Vmomi.ManagedEntity.PropertyPath.Parent)
            {
               UpdateParent(node, (Vim25Api.ManagedEntity)change.Val, foreignUpdate);
            }
            else if(change.Name == MetaTypes.Vmomi.VirtualMachine.PropertyPath.ResourcePool)
             {
               UpdateResourcePool((VMTopologyNode)node, (Vim25Api.ResourcePool)change.Val, foreignUpdate);
            }
            else if(change.Name == MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentFolder)
            {
               UpdateParentFolder((VirtualAppTopologyNode)node, (Vim25Api.Folder)change.Val, foreignUpdate);
            }
            else if (change.Name == MetaTypes.Vmomi.Folder.PropertyPath.ChildType)
            {
               UpdateChildType((FolderTopologyNode)node, (TypeArray)change.Val);
            }
            else if (change.Name == MetaTypes.Vmomi.Dvs.DistributedVirtualPortgroup.PropertyPath.Config.DistributedVirtualSwitch)
            {
               UpdateDvs((DVPortgroupTopologyNode)node, (Vim25Api.DistributedVirtualSwitch)change.Val);
            }
            else if (change.Name == MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Config.UplinkPortgroup)
            {
               UpdateUplinkPortgroups((DvsTopologyNode)node, (Vim25Api.Dvs.DistributedVirtualPortgroupArray)change.Val);
            }
            else if(change.Name.Super == MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Config.UplinkPortgroup)
            {
               UpdateUplinkPortgroup((DvsTopologyNode)node, change.Op_, change.Val as Vmomi.Dvs.DistributedVirtualPortgroup);
            }
         }
      }

      /// <summary>
      /// Keeps the first type in the array that is not Folder. For example, [Folder,
      /// VirtualMachine, VirtualApp] gives VirtualMachine, while [Folder] or an empty array leaves
      /// ChildType as it was.
      /// </summary>
      private void UpdateChildType(FolderTopologyNode folderTopologyNode,
         TypeArray typeArray)
      {
         foreach (System.Type type in typeArray)
         {
            if (type != typeof(Vmomi.Folder))
            {
               folderTopologyNode.ChildType = type;
               break;
            }
         }
      }

      /// <summary>
      /// Skips a null node and replaces the stored switch only when it differs.
      /// </summary>
      private void UpdateDvs(DVPortgroupTopologyNode dvPortGroupNode,
                             Vmomi.DistributedVirtualSwitch dvs)
      {
         if (dvPortGroupNode != null && dvPortGroupNode.Dvs != dvs)
         {
            dvPortGroupNode.Dvs = dvs;
         }
      }

      /// <summary>
      /// Skips a null node and replaces the whole cached array only when the reference differs.
      /// </summary>
      private void UpdateUplinkPortgroups(DvsTopologyNode dvsNode,
                                          Vmomi.Dvs.DistributedVirtualPortgroupArray uplinkPortgroups)
      {
         if (dvsNode != null && dvsNode.UplinkPortgroups != uplinkPortgroups)
         {
            dvsNode.UplinkPortgroups = uplinkPortgroups;
         }
      }

      /// <summary>
      /// Applies one element change to the cached uplink array. add appends, creating the array
      /// first when none was cached; remove and indirectRemove drop the portgroup. Other operations
      /// and a null portgroup change nothing.
      /// </summary>
      private void UpdateUplinkPortgroup(DvsTopologyNode dvsNode,
                                         Vmomi.Core.PropertyCollector.Change.Op operation,
                                         Vmomi.Dvs.DistributedVirtualPortgroup uplinkPortgroup)
      {
         if (dvsNode != null && uplinkPortgroup != null)
         {
            if (operation == Vmomi.Core.PropertyCollector.Change.Op.add)
            {
               if (dvsNode.UplinkPortgroups == null)
               {
                  Log.Trace("UplinkPortgroups is null (DvsTopologyNode)");
                  dvsNode.UplinkPortgroups = new Vmomi.Dvs.DistributedVirtualPortgroupArray();
               }

               dvsNode.UplinkPortgroups.Append(uplinkPortgroup);
            }
            else if ((operation == Vmomi.Core.PropertyCollector.Change.Op.remove ||
                      operation == Vmomi.Core.PropertyCollector.Change.Op.indirectRemove) &&
                     dvsNode.UplinkPortgroups != null)
            {
               // A removal is only applied when an array exists.
               dvsNode.UplinkPortgroups.Remove(uplinkPortgroup);
            }
         }
      }

      /// <summary>
      /// Detaches the node from every list it can be in: its parent's Children, a vApp's parent
      /// folder and a VM's resource pool. It then drops the node from the cache. Its own Children
      /// list is emptied, but the child nodes stay cached with Parent still naming this entity.
      /// </summary>
      private void RemoveEntity(Vim25Api.ManagedEntity entity)
      {
         if (entity == null)
         {
            return;
         }

         if (!_entityInfo.ContainsKey(entity))
         {
            return;
         }

         Log.Trace("Removing entity from topology: " + entity,
                   VirtualInfrastructure.Utils.Log.TraceType.Verbose);

         TopologyNodeImpl node = _entityInfo[entity];

         // Leaf nodes share the read-only empty list, which would reject Clear.
         if (!node.Children.IsReadOnly)
         {
            node.Children.Clear();
         }

         if (node.Parent != null && _entityInfo.ContainsKey(node.Parent))
         {
            TopologyNodeImpl parentNode =
                           _entityInfo[node.Parent];

            parentNode.Children.Remove(node);
         }
         if (node is VirtualAppTopologyNode)
         {
            var vAppNode = (VirtualAppTopologyNode)node;

            if (vAppNode.ParentFolder != null &&
                _entityInfo.ContainsKey(vAppNode.ParentFolder))
            {
               TopologyNodeImpl parentFolderNode =
                _entityInfo[vAppNode.ParentFolder];
               parentFolderNode.Children.Remove(vAppNode);
            }
         }
         if (node is VMTopologyNode)
         {
            var vmNode = (VMTopologyNode)node;

            if (vmNode.ResourcePool != null &&
                _entityInfo.ContainsKey(vmNode.ResourcePool))
            {
               TopologyNodeImpl parentPoolNode =
                _entityInfo[vmNode.ResourcePool];
               parentPoolNode.Children.Remove(vmNode);
            }
         }

         _entityInfo.Remove(entity);
      }

      /// <summary>
      /// Moves a node from its old parent's Children to the new parent's, creating the new parent's
      /// node if needed. The new parent node inherits foreignUpdate, so a parent first seen in a
      /// foreign update is tracked as foreign.
      /// </summary>
      private void UpdateParent(TopologyNodeImpl node,
                                Vim25Api.ManagedEntity newParent, bool foreignUpdate)
      {
         if (node == null || newParent == node.Parent)
         {
            return;
         }
         // A VM whose pool is a vApp reports that vApp as its Parent (see VMTopologyNode). Parent
         // changes are ignored for such a VM, so it stays listed under the vApp.
         if (node.Entity is Vim25Api.VirtualMachine && node.Parent is Vim25Api.VirtualApp)
         {
            return;
         }
         if (node.Parent != null)
         {
            TopologyNodeImpl parentNode = NodeOf(node.Parent);
            if (parentNode != null)
            {
               Log.Trace("Node " + node.Name + " being removed from parent " + node.Parent.Suid, VirtualInfrastructure.Utils.Log.TraceType.Verbose);
               parentNode.Children.Remove(node);
            }
         }

         node.Parent = newParent;

         if (newParent != null)
         {
            TopologyNodeImpl newParentNode = AddNodeIfNecessary(newParent, foreignUpdate);
            Log.Trace("Node " + node.Name + " being added to parent " + newParent.Suid, VirtualInfrastructure.Utils.Log.TraceType.Verbose);
            newParentNode.Children.Add(node);
         }
      }

      /// <summary>
      /// Same move as UpdateParent, but between resource pools' Children lists. As a result, a VM
      /// node is listed under both its parent and its pool.
      /// </summary>
      private void UpdateResourcePool(VMTopologyNode vmNode,
                                      Vim25Api.ResourcePool newPool,
                                      bool foreignUpdate)
      {
         if (vmNode == null || newPool == vmNode.ResourcePool)
         {
            return;
         }

         if (vmNode.ResourcePool != null)
         {
            TopologyNodeImpl oldPoolNode = NodeOf(vmNode.ResourcePool);
            if (oldPoolNode != null)
            {
               oldPoolNode.Children.Remove(vmNode);
            }
         }

         vmNode.ResourcePool = newPool;

         if (newPool != null)
         {
            TopologyNodeImpl newPoolNode = AddNodeIfNecessary(newPool, foreignUpdate);
            newPoolNode.Children.Add(vmNode);
         }
      }

      /// <summary>
      /// Same move for a vApp between folders' Children lists. A null pFolder only unlinks, which
      /// is what a foreign Leave uses.
      /// </summary>
      private void UpdateParentFolder(VirtualAppTopologyNode vAppNode,
                                      Vim25Api.Folder pFolder, bool foreignUpdate)
      {
         if (vAppNode == null || pFolder == vAppNode.ParentFolder)
         {
            return;
         }

         if (vAppNode.ParentFolder != null)
         {
            TopologyNodeImpl parentFolderNode = NodeOf(vAppNode.ParentFolder);
            if (parentFolderNode != null)
            {
               parentFolderNode.Children.Remove(vAppNode);
            }
         }

         vAppNode.ParentFolder = pFolder;

         if (pFolder != null)
         {
            TopologyNodeImpl parentFolderNode = AddNodeIfNecessary(pFolder, foreignUpdate);
            parentFolderNode.Children.Add(vAppNode);
         }
      }

      /// <summary>
      /// Only traces an error. Callers still read whatever is cached.
      /// </summary>
      private void CheckDataAvailability()
      {
         if (!_isCachePopulated)
         {
            Log.Trace("Topology data not retrieved yet.",
                                          VirtualInfrastructure.Utils.Log.TraceType.Error);
         }
      }

      /// <summary>
      /// Traces at EvteTo level only before construction, when cache misses lead to server calls.
      /// </summary>
      private void LogBlockingCall()
      {
         Log.TraceType type = VirtualInfrastructure.Utils.Log.TraceType.EvteTo;
         if (!Constructed)
         {
            Log.Trace("Blocking server call due to incomplete topology", type);
         }
      }

      /// <summary>
      /// Returns null for a null entity and for an unknown one. It takes no lock, so callers are
      /// expected to hold it.
      /// </summary>
      private TopologyNodeImpl NodeOf(Vim25Api.ManagedEntity entity)
      {
         if (entity == null || !_entityInfo.ContainsKey(entity))
         {
            return null;
         }

         return _entityInfo[entity];
      }

      /// <summary>
      /// Public access to a cached node. It does not take the lock.
      /// </summary>
      public TopologyNode GetNode(Vim25Api.ManagedEntity entity)
      {
         return NodeOf(entity);
      }

      /// <summary>
      /// A non-foreign request claims the entity by dropping it from _foreignEntities, so a later
      /// foreign Leave no longer removes it. A node first created by a foreign update is recorded
      /// as foreign. Existing nodes are reused, never replaced.
      /// </summary>
      private TopologyNodeImpl AddNodeIfNecessary(Vim25Api.ManagedEntity entity, bool foreignUpdate)
      {
         TopologyNodeImpl node;
         lock (this)
         {
            if (!foreignUpdate && _foreignEntities.Contains(entity))
            {
               _foreignEntities.Remove(entity);
            }

            if (_entityInfo.ContainsKey(entity))
            {
               node = _entityInfo[entity];
            }
            else
            {
               if (foreignUpdate)
               {
                  _foreignEntities.Add(entity);
               }

               node = NewNode(entity);
            }
         }

         return node;
      }

      /// <summary>
      /// Chooses the node subclass from the entity type so that type-specific properties have a
      /// place; anything else gets the base node. The node is registered in the cache before it is
      /// returned.
      /// </summary>
      private TopologyNodeImpl NewNode(Vim25Api.ManagedEntity entity)
      {
         TopologyNodeImpl node;

         if (entity is Vim25Api.VirtualMachine)
         {
            node = new VMTopologyNode();
         }
         else if (entity is Vim25Api.Folder)
         {
            node = new FolderTopologyNode();
         }
         else if (entity is Vim25Api.VirtualApp)
         {
            node = new VirtualAppTopologyNode();
         }
         else if (entity is Vim25Api.Dvs.DistributedVirtualPortgroup)
         {
            node = new DVPortgroupTopologyNode();
         }
         else if (entity is Vim25Api.DistributedVirtualSwitch)
         {
            node = new DvsTopologyNode();
         }
         else
         {
            node = new TopologyNodeImpl();
         }
         node.Entity = entity;

         _entityInfo.Add(entity, node);
         return node;
      }

      /// <summary>
      /// Both steps check their own preconditions, so this can be called after any setter change.
      /// </summary>
      private void InitializeIfPossible()
      {
         InitializeViewsIfPossible();
         InitializeFiltersIfPossible();
      }

      private void InitializeViewsIfPossible()
      {
         // Needs the service, the view manager and the root. Until all three are set, nothing
         // happens.
         if (_service == null || _viewManager == null || _root == null)
         {
            return;
         }

         // Requests a recursive view of every ManagedEntity under the root. The result arrives in
         // OnCreateContainerComplete.
         _viewManager.CreateContainerView(_root,
                                          sTypesOfObjectToGet,
                                          true,
                                          OnCreateContainerComplete);
      }

      private void InitializeFiltersIfPossible()
      {
         // Without a configured delay, the filter is created at once on the calling thread.
         if (_filterCreationDelay <= 0)
         {
            CreateFilterIfPossible();
            return;
         }

         if (_createFilterPending || _filtersCreated)
         {
            return;
         }

         // The flag is set before queuing so that calls during the wait return early. The worker
         // clears it before its attempt.
         _createFilterPending = true;
         System.Threading.ThreadPool.QueueUserWorkItem(delegate
         {
            // The worker reads the current delay when it starts sleeping.
            System.Threading.Thread.Sleep(_filterCreationDelay);
            _createFilterPending = false;
            CreateFilterIfPossible();
         }
         ); 
      }

      private void InitTopologyDelayIfNeeded()
      {
         if (_service == null)
         {
            return;
         }
         int seconds;
         // A missing or non-numeric value leaves seconds at 0, which means no delay. A value of 5
         // becomes 5000 ms.
         int.TryParse(_service.UserOptions.GetFirstValue("topologyDelay"), out seconds);
         _filterCreationDelay = seconds * 1000;
      }

      /// <summary>
      /// Requires no existing filter, a container view and the enabled state. The spec traverses
      /// the inventory from the container view, adds the root as its own object, and asks for the
      /// seven properties that ProcessManagedEntityUpdate understands.
      /// </summary>
      private void CreateFilterIfPossible()
      {
         if (_filtersCreated || _containerView == null || !_enabled)
         {
            return;
         }

         FilterSpec filterSpec = FilterSpec.NewInstance();
         ObjectSpec invObjectSpec = Common.InventoryTraversalSpec(_containerView);
         filterSpec.ObjectSet.Append(invObjectSpec);
         filterSpec.ObjectSet.Append(_root.ToObjectSpec());

         filterSpec.PropSet = new PropertyPath[]
            {
               MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name,
               MetaTypes.Vmomi.ManagedEntity.PropertyPath.Parent,
               MetaTypes.Vmomi.VirtualMachine.PropertyPath.ResourcePool,
               MetaTypes.Vmomi.Folder.PropertyPath.ChildType,
               MetaTypes.Vmomi.Dvs.DistributedVirtualPortgroup.PropertyPath.Config.DistributedVirtualSwitch,
               MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Config.UplinkPortgroup,
               MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentFolder
            }.ToPropSpecs();

         lock (this)
         {
            // Without an updates manager, the attempt is recorded and abandoned; the Service2
            // callback retries it.
            if (_updatesManager == null)
            {
               _createFiltersPostponed = true;
               return;
            }
            _createFiltersPostponed = false;

            // Checked again under the lock, because the delayed worker and the Service2 callback
            // can both reach this point.
            if (!_filtersCreated)
            {
               _updatesManager.CreateFilter(OnCreateFilterComplete,
                                            filterSpec,
                                            true,
                                            OnUpdates);
               // Marked as created as soon as the request is sent. The outcome arrives in
               // OnCreateFilterComplete.
               _filtersCreated = true;
            }
         }
      }

      private void TotalCleanup()
      {
         CleanupDataIfNecessary();
         ResetProperties();
      }

      /// <summary>
      /// Filters are removed before the view their traversal starts from is destroyed.
      /// </summary>
      private void CleanupDataIfNecessary()
      {
         DestroyFiltersIfAny();
         DestroyViewsIfAny();
      }

      /// <summary>
      /// Forgets the connections, the root and all cached nodes, and marks the cache unpopulated,
      /// so a later setup starts over with server lookups.
      /// </summary>
      private void ResetProperties()
      {
         _service = null;
         _updatesManager = null;
         _viewManager = null;
         _enabled = false;
         _root = null;

         _isCachePopulated = false;
         _entityInfo.Clear();
      }

      private void DestroyViewsIfAny()
      {
         if (_containerView == null)
         {
            return;
         }

         // The server-side view is destroyed only while connected. The local reference is dropped
         // either way.
         if (_containerView.Service.Connected)
         {
            _containerView.Destroy(null);
         }

         _containerView = null;
      }

      private void DestroyFiltersIfAny()
      {
         lock (this)
         {
            // There is nothing to do without a service or a created filter.
            if (_service == null || !_filtersCreated)
            {
               return;
            }

            if (_service.Connected && _updatesManager != null)
            {
               // Removes every filter tied to OnUpdates. When disconnected, only the flag is
               // reset.
               _updatesManager.RemoveAssociatedFilters(OnUpdates);
            }
            _filtersCreated = false;
         }
      }

      /// <summary>
      /// Raised synchronously. OnUpdates raises Constructed through it while holding the lock.
      /// </summary>
      private void OnTopologyEvent(TopologyEventArgs args)
      {
         if (_topologyEvent != null)
         {
            _topologyEvent(this, args);
         }
      }

      /// <summary>
      /// Event arguments that do not change after construction. Error is null when the one-argument
      /// constructor is used.
      /// </summary>
      private class TopologyEventArgsImpl : TopologyEventArgs
      {
         private readonly TopologyEventType _eventType;
         private readonly Exception _error;

         public TopologyEventArgsImpl(TopologyEventType eventType)
         {
            _eventType = eventType;
         }

         public TopologyEventArgsImpl(TopologyEventType eventType, Exception error)
         {
            _eventType = eventType;
            _error = error;
         }

         public TopologyEventType EventType
         {
            get { return _eventType; }
         }

         public Exception Error
         {
            get { return _error; }
         }
      }

      /// <summary>
      /// Read-only list handed to a newly added change listener. Contains, Count, CopyTo and
      /// enumeration read the source directly, while the indexer and IndexOf build a private copy
      /// on first use. Every mutator throws NotSupportedException, and after Dispose every read
      /// except IsReadOnly throws InvalidOperationException.
      /// </summary>
      private class LazyCopyReadOnlyList<T> : IList<T>, IDisposable
      {
         private bool _disposed;

         private readonly ICollection<T> _source;
         private List<T> _copy;

         public LazyCopyReadOnlyList(ICollection<T> sourceList)
         {
            _source = sourceList;
         }

         private void AssertNotDisposed()
         {
            if (_disposed)
            {
               throw new InvalidOperationException();
            }
         }
         /// <summary>
         /// The copy is made once, from the source as it is at that moment, and reused afterwards.
         /// </summary>
         private IList<T> Items
         {
            get
            {
               AssertNotDisposed();

               if (_copy == null)
               {
                  _copy = new List<T>(_source);
               }
               return _copy;
            }
         }

         #region implementation of interface IList
         int IList<T>.IndexOf(T item)
         {
            return Items.IndexOf(item);
         }

         void IList<T>.Insert(int index, T item)
         {
            throw new NotSupportedException();
         }

         void IList<T>.RemoveAt(int index)
         {
            throw new NotSupportedException();
         }

         T IList<T>.this[int index]
         {
            get
            {
               return Items[index];
            }
            set
            {
               throw new NotSupportedException();
            }
         }
         #endregion

         #region implementation of interface ICollection
         void ICollection<T>.Add(T item)
         {
            throw new NotSupportedException();
         }

         void ICollection<T>.Clear()
         {
            throw new NotSupportedException();
         }

         bool ICollection<T>.Contains(T item)
         {
            AssertNotDisposed();
            return _source.Contains(item);
         }

         void ICollection<T>.CopyTo(T[] array, int arrayIndex)
         {
            AssertNotDisposed();
            _source.CopyTo(array, arrayIndex);
         }

         int ICollection<T>.Count
         {
            get
            {
               AssertNotDisposed();
               return _source.Count;
            }
         }

         bool ICollection<T>.IsReadOnly
         {
            get
            {
               return true;
            }
         }

         bool ICollection<T>.Remove(T item)
         {
            throw new NotSupportedException();
         }
         #endregion

         #region implementation of interface IEnumerable
         public IEnumerator<T> GetEnumerator()
         {
            AssertNotDisposed();
            return _source.GetEnumerator();
         }

         IEnumerator IEnumerable.GetEnumerator()
         {
            return GetEnumerator();
         }
         #endregion

         #region implementation of interface IDisposable

         /// <summary>
         /// Only sets the flag. The source and any copy stay referenced but can no longer be read
         /// through the list.
         /// </summary>
         void IDisposable.Dispose()
         {
            _disposed = true;
         }
         #endregion
      }

      /// <summary>
      /// Base cache node holding the entity, its name, its parent and its children. Children holds
      /// other nodes directly, while Parent holds the parent entity, which is looked up in
      /// _entityInfo when needed.
      /// </summary>
      private class TopologyNodeImpl : TopologyNode
      {
         private static System.Collections.Generic.IList<TopologyNode>
            sEmptyNodeList;
                                    
         private Vim25Api.ManagedEntity mEntity;
         private string mName;
         private Vim25Api.ManagedEntity mParent;
         private System.Collections.Generic.IList<TopologyNode> mChildren;

         static TopologyNodeImpl()
         {
            sEmptyNodeList = new List<TopologyNode>(0).AsReadOnly();
         }

         public Vim25Api.ManagedEntity Entity
         {
            get
            {
               return mEntity;
            }

            set
            {
               mEntity = value;
            }
         }

         public string Name
         {
            get
            {
               return mName;
            }

            set
            {
               mName = value;
            }
         }

         public virtual Vim25Api.ManagedEntity Parent
         {
            get
            {
               return mParent;
            }

            set
            {
               mParent = value;
            }
         }

         /// <summary>
         /// Created on first access. Leaf entities, as Common.IsLeafEntity decides, share one
         /// read-only empty list and cannot get children; other entities get a list with room for
         /// one.
         /// </summary>
         public System.Collections.Generic.IList<TopologyNode> Children
         {
            get
            {
               if (mChildren == null)
               {
                  if (Common.IsLeafEntity(mEntity))
                  {
                     mChildren = sEmptyNodeList;
                  }
                  else
                  {
                     mChildren =
                           new System.Collections.Generic.List<TopologyNode>(1);
                  }
               }

               return mChildren;
            }
         }

         public override string ToString()
         {
            if (mEntity != null)
            {
               return mEntity.ToString();
            }

            return base.ToString();
         }
      }

      /// <summary>
      /// Node for virtual machines, adding the resource pool.
      /// </summary>
      private class VMTopologyNode : TopologyNodeImpl
      {
         private Vim25Api.ResourcePool mResourcePool;

         internal Vim25Api.ResourcePool ResourcePool
         {
            get
            {
               return mResourcePool;
            }

            set
            {
               mResourcePool = value;
            }
         }

         /// <summary>
         /// When the pool is a vApp, the vApp is reported as the parent instead of the stored
         /// value. The setter still stores what it is given, so Parent can read back differently
         /// from what was set.
         /// </summary>
         public override Vim25Api.ManagedEntity Parent
         {
            get
            {
               if (mResourcePool is Vim25Api.VirtualApp)
               {
                  return mResourcePool;
               }
               return base.Parent;
            }

            set
            {
               base.Parent = value;
            }
         }
      }

      /// <summary>
      /// ChildType holds the single type chosen by UpdateChildType, not the folder's full set of
      /// allowed types.
      /// </summary>
      private class FolderTopologyNode : TopologyNodeImpl
      {
         private System.Type _childType;

         internal System.Type ChildType
         {
            get
            {
               return _childType;
            }

            set
            {
               _childType = value;
            }
         }
      }

      /// <summary>
      /// Node for distributed portgroups, adding the switch they belong to.
      /// </summary>
      private class DVPortgroupTopologyNode : TopologyNodeImpl
      {
         private Vim25Api.DistributedVirtualSwitch _dvs;

         internal Vim25Api.DistributedVirtualSwitch Dvs
         {
            get
            {
               return _dvs;
            }

            set
            {
               _dvs = value;
            }
         }
      }

      /// <summary>
      /// Node for distributed switches. It caches the uplink portgroup array, which is replaced
      /// whole or changed element by element.
      /// </summary>
      private class DvsTopologyNode : TopologyNodeImpl
      {
         private Vim25Api.Dvs.DistributedVirtualPortgroupArray
            _uplinkPortgroups;

         internal Vim25Api.Dvs.DistributedVirtualPortgroupArray
            UplinkPortgroups
         {
            get
            {
               return _uplinkPortgroups;
            }

            set
            {
               _uplinkPortgroups = value;
            }
         }
      }

      /// <summary>
      /// Node for vApps. It adds the parent folder, which also links the vApp into that folder's
      /// Children when set through UpdateParentFolder.
      /// </summary>
      private class VirtualAppTopologyNode : TopologyNodeImpl
      {
         private Vim25Api.Folder _parentFolder;

         internal Vim25Api.Folder ParentFolder
         {
            get
            {
               return _parentFolder;
            }

            set
            {
               _parentFolder = value;
            }
         }

      }
   }
}
