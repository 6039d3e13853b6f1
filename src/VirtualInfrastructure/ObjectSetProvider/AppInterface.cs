/*
 * Supplies live sets of inventory entities found under a container, and tells whether an exception
 * came from failed host communication. The relational provider reads one relation property of its
 * container through the property collector and, once subscribed, follows it with a filter. The
 * container-view provider puts such a relational provider over a recursive ContainerView of the
 * container and copies its own filter, order and property settings into it. It builds that view
 * synchronously for one-off reads and asynchronously on Startup. The topology provider walks the
 * inventory topology tree and keeps a cached set in step with topology change events, reporting
 * only real additions and removals. FaultUtils walks an exception's inner chain looking for host
 * communication faults or failed web connections.
 */
using System;
using VirtualInfrastructure.ObjectSetProvider;
using VirtualInfrastructure.Providers;
using VirtualInfrastructure.Utils;
using VmomiSupport;
using VmomiSupport.Providers;
using Vmomi;
using static Vmomi.Core.PropertyCollector;
using Vmomi.Fault;
using System.Net;
using System.Collections.Generic;
namespace VirtualInfrastructure.ObjectSetProvider {
   /// <summary>
   /// Reads the entities of one related type held in a single relation property of the container;
   /// that type must be VirtualMachine, HostSystem or a subclass of one of them.
   /// </summary>
   class RelationalLiveObjectSetProviderImpl<T> : PCBasedLiveObjectSetProviderBase<T> where T : ManagedEntity {
      public RelationalLiveObjectSetProviderImpl(ManagedObject container, Type[] type) : base(container, type) {
         // Only the first requested type is checked and used; later entries in the type array play
         // no part in this class.
         if (!typeof(VirtualMachine).IsAssignableFrom(base.Types[0]) && !typeof(HostSystem).IsAssignableFrom(base.Types[0])) {
            throw new NotImplementedException("RelationalLiveObjectSetProviderImpl supports either VirtualMachine or HostSystem as a type parameter.");
         }
      }
      protected override PropertySpecArray PropertySpecs {
         get {
            // The relation is looked up from the container's runtime type to the target type. A
            // pair with no known relation throws on every read of this property, not at
            // construction.
            PropertyPath relation = ObjectRelationUtils.GetRelation(Container.GetType(), base.Types[0]);
            PropertySpecArray ret = new PropertySpecArray();
            if (relation != null) {
               PropertySpec pSpec = PropertyCollectorOps.ToPropertySpec(relation);
               ret.Append(pSpec);
            } else {
               throw new NotImplementedException("RelationalLiveObjectSetProviderImpl does not support this\r\n                  " +
                                                 "relation. Source type: " + Container.GetType() +
                                                 "Target type: " + base.Types[0]);
            }
            return ret;
         }
      }
      public override ReadOnlySet<T> GetObjectSet()
      {
         // RetrieveContents reads the current value once through this single filter spec, without
         // keeping a filter on the server.
         FilterSpecArray filterSpecs = new FilterSpecArray(1);
         filterSpecs.Append(FilterSpec);
         ObjectContentArray retrieveContents = Container.Service.UpdatesManager.PropertyCollector.RetrieveContents(filterSpecs);
         ICollection<T> ret = null;
         // Only the first object's first property is read, which matches the single PropertySpec
         // built above. An empty result leaves ret null.
         if (retrieveContents != null && retrieveContents.Count > 0) {
            DynamicPropertyArray dynamicPropertyArray = retrieveContents[0].PropSet;
            if (dynamicPropertyArray != null && dynamicPropertyArray.Count > 0) {
               // The relation value is expected to be an array of references. If the cast gives
               // null, ArrayToList returns an empty list.
               ArrayObject val = dynamicPropertyArray[0].Val as ArrayObject;
               Container.Service.VIDebug.Assert(val != null,
                                                "PAOSPBase: Failed to get object array changes for property " +
                                                dynamicPropertyArray[0].Name);
               ret = Utils.ArrayToList<T>(val);

            }
         }
         return new ImmutableSet<T>(ret);

      }
      /// <summary>
      /// The handler is registered through the base before CreateFilter starts the
      /// property-collector updates, which are routed to OnObjectArrayUpdate.
      /// </summary>
      public override void SubscribeForUpdates(NotifyHandler<DeltaObjectSetChangeEventArgs<T>> notifyHandler) {
         base.SubscribeForUpdates(notifyHandler);
         CreateFilter(OnObjectArrayUpdate);
      }
   }
}
namespace VirtualInfrastructure.Providers
{
    /// <summary>
    /// Gives filtered, ordered view sets of T under a container. It does this by running a
    /// relational provider over a recursive ContainerView of the container's contents.
    /// </summary>
    sealed class ContainerViewBasedFilterOrderObjectSetProviderImpl<T> : FullUpdatesObjectSetProviderBase<T>,
        LiveFilterOrderObjectSetProvider<T> where T : ManagedEntity
    {
        /// <summary>
        /// True while an asynchronous view creation is pending. Startup checks it so that a second
        /// call does not start another creation.
        /// </summary>
        private bool _creatingContainerView;
        /// <summary>
        /// The live provider used while updates are subscribed. It is null before the first view
        /// arrives and after Cleanup.
        /// </summary>
        private RelationalFilterOrderObjectSetProviderImpl<T> _relationalProvider;

        /// <summary>
        /// These start empty, so a provider configured before any setter is called gets empty
        /// settings.
        /// </summary>
        private ReadOnlySet<PropertyPath> _propertiesToRetrieve = new ImmutableSet<PropertyPath>(new List<PropertyPath>(0));
        private ReadOnlySet<FilterCriterion> _fliterCriteria = new ImmutableSet<FilterCriterion>(new List<FilterCriterion>(0));
        /// <summary>
        /// Readonly and handed out by the OrderingCriteria getter, so callers change its members in
        /// place. ConfigureProvider copies those members, not the object.
        /// </summary>
        private readonly OrderingCriteria _orderCriteria = new OrderingCriteria();

        public ContainerViewBasedFilterOrderObjectSetProviderImpl(ManagedEntity container, Type type)
            : base(container, new Type[] { type })
        {
            // Only folders, datacenters, compute resources, resource pools and hosts are accepted.
            if (!ObjectSetProvider.Utils.CanCreateContainerViewFor(container))
            {
                throw new ArgumentException(
                    "ContainerViewBasedFilterOrderObjectSetProviderImpl supports only containers supported by ContainerView.",
                    "container");
            }
        }

        private Vmomi.View.ContainerView CreateContainerView()
        {
            // With a Service2 the view is obtained from its ContainerViewRepository. Otherwise the
            // ViewManager creates a new view on each call, which DestroyContainerView later
            // destroys.
            Service2 svc = Container.Service as Service2;
            if (svc != null)
            {
                return svc.ContainerViewRepository.GetContainerView((ManagedEntity)Container, (TypeArray)Types, true);
            }

            Vmomi.View.ViewManager viewManager = Container.Service.ServiceInstanceContent.ViewManager;
            return viewManager.CreateContainerView((ManagedEntity)Container, (TypeArray)Types, true);
        }

        private void CreateContainerViewAsync()
        {
            // The flag is set before either call so that a Startup during the wait returns early.
            // Both callbacks clear it.
            _creatingContainerView = true;
            Service2 svc = Container.Service as Service2;
            if (svc != null)
            {
                // Both branches end in an OnContainerViewRetrieved overload: the repository passes
                // the view itself, and the ViewManager passes a MethodInvocation.
                svc.ContainerViewRepository.GetContainerView((ManagedEntity)Container, (TypeArray)Types, true,
                    new NotifyHandler<Vmomi.View.ContainerView>(OnContainerViewRetrieved));
                return;
            }

            Vmomi.View.ViewManager viewManager = Container.Service.ServiceInstanceContent.ViewManager;
            viewManager.CreateContainerView((ManagedEntity)Container, (TypeArray)Types, true,
                new MethodInvocationReturnHandler(OnContainerViewRetrieved));
        }

        private void OnContainerViewRetrieved(MethodInvocation mi)
        {
            // A failed creation creates no provider; clearing the flag lets a later Startup try
            // again.
            if (mi.Error != null)
            {
                _creatingContainerView = false;
                return;
            }

            // A return value that is not a ContainerView becomes null, and the other overload then
            // creates no provider.
            OnContainerViewRetrieved(mi.ReturnValue as Vmomi.View.ContainerView);
        }

        private void OnContainerViewRetrieved(Vmomi.View.ContainerView containerView)
        {
            _creatingContainerView = false;
            if (containerView != null)
            {
                // The provider is configured with the settings current when the view arrives. It
                // is then subscribed so that its changes reach OnDataRetrieved.
                _relationalProvider = CreateRelationalProvider(containerView);
                _relationalProvider.SubscribeForUpdates(OnDataRetrieved);
            }
        }

        private void DestroyContainerView(ref Vmomi.View.ContainerView cv)
        {
            // A view from a Service2 repository is not destroyed here; only the reference is
            // dropped. A view from the ViewManager is destroyed on the server and its completion
            // is ignored. In both cases the ref clears the caller's variable.
            if ((Container.Service as Service2) != null)
            {
                cv = null;
            }
            else
            {
                if (cv != null)
                {
                    cv.Destroy(e => { });
                    cv = null;
                }
            }
        }

        private RelationalFilterOrderObjectSetProviderImpl<T> CreateRelationalProvider(ManagedObject containerView)
        {
            // The container view becomes the relational provider's container, and only the first
            // type is passed on.
            var relationalProvider = new RelationalFilterOrderObjectSetProviderImpl<T>(containerView, Types[0]);
            ConfigureProvider(relationalProvider);
            return relationalProvider;
        }

        private void ConfigureProvider(LiveFilterOrderObjectSetProvider<T> relationalProvider)
        {
            relationalProvider.FilteringCriteria = _fliterCriteria;
            // The ordering is copied member by member into the target's own OrderingCriteria.
            // Later changes to _orderCriteria therefore reach it only at the next
            // ConfigureProvider.
            relationalProvider.OrderingCriteria.ApplicableProperties = _orderCriteria.ApplicableProperties;
            relationalProvider.OrderingCriteria.Type = _orderCriteria.Type;
            relationalProvider.PropertiesToRetrieve = _propertiesToRetrieve;
        }

        /// <summary>
        /// Passes the relational provider's change events unchanged to OnObjectSetChanged for this
        /// provider's listeners.
        /// </summary>
        private void OnDataRetrieved(ObjectSetEventArgs<ObjectView<T>> arg)
        {
            OnObjectSetChanged(arg);
        }

        public override ReadOnlySet<ObjectView<T>> GetObjectSet()
        {
            Vmomi.View.ContainerView containerView = null;
            // While subscribed, reads go through the live provider. Otherwise a temporary view and
            // an unsubscribed provider are built synchronously, and the finally block destroys
            // that view even if the read throws.
            ObjectViewSetProvider<T> osp = _relationalProvider;
            try
            {
                if (osp == null)
                {
                    containerView = CreateContainerView();
                    osp = CreateRelationalProvider(containerView);
                }
                return osp.GetObjectSet();
            }
            finally
            {
                // containerView stays null when the live provider was used, so the live provider's
                // view is left alone.
                if (containerView != null)
                {
                    DestroyContainerView(ref containerView);
                }
            }
        }

        public override ReadOnlySet<PropertyPath> PropertiesToRetrieve
        {
            get { return _propertiesToRetrieve; }
            // Setting this or FilteringCriteria does not change an existing relational provider.
            // The new values reach it at the next Startup or when a new view arrives.
            set { _propertiesToRetrieve = value; }
        }

        public ReadOnlySet<FilterCriterion> FilteringCriteria
        {
            get { return _fliterCriteria; }
            set { _fliterCriteria = value; }
        }

        public OrderingCriteria OrderingCriteria
        {
            get { return _orderCriteria; }
        }

        protected override void Startup()
        {
            // A Startup while a creation is pending does nothing; the callback will configure and
            // subscribe the new provider.
            if (_creatingContainerView)
                return;

            // An existing provider is reconfigured with the current settings and resubscribed
            // instead of building a new view.
            if (_relationalProvider != null)
            {
                ConfigureProvider(_relationalProvider);
                _relationalProvider.SubscribeForUpdates(OnDataRetrieved);
                return;
            }

            // No data flows until OnContainerViewRetrieved has created the provider.
            CreateContainerViewAsync();
        }

        /// <summary>
        /// Releases the view backing the relational provider and drops the provider, so the next
        /// Startup creates a new one.
        /// </summary>
        protected override void Cleanup()
        {
            if (_relationalProvider != null)
            {
                // Unsubscribing first stops events from the provider before its view is released.
                _relationalProvider.UnsubscribeFromUpdates(OnDataRetrieved);
                // The provider's container is the view it was created on in
                // CreateRelationalProvider, so this cast holds.
                Vmomi.View.ContainerView containerView = (Vmomi.View.ContainerView) _relationalProvider.Container;
                DestroyContainerView(ref containerView);
                _relationalProvider = null;
            }
        }
    }
}
namespace VirtualInfrastructure.ObjectSetProvider
{
    /// <summary>
    /// Gives the entities of the watched types found below a container in the inventory topology.
    /// For a standalone host it gives those under the host's compute resource. Topology change
    /// events keep the set current.
    /// </summary>
    internal class TopologyObjectSetProviderImpl<T> : LiveObjectSetProviderBase<T>
        where T : ManagedEntity
    {
        private VmomiSupport.Inventory.Topology Topology
        {
            get { return Container.Service.Inventory.Topology; }
        }

        public TopologyObjectSetProviderImpl(ManagedEntity container, Type[] type)
            : base(container, type)
        {
            // Hosts in a cluster are refused because a host's related entities are found through
            // its compute resource, and only the first host child of that compute resource counts.
            bool containerIsHostInsideACluster = container is HostSystem &&
                                                 (container.Service.Inventory.Topology.ParentOf(container) is
                                                  ClusterComputeResource);

            if (containerIsHostInsideACluster)
                throw new ArgumentException("Hosts inside a cluster cannot be specified as container.", "container");
        }

        public override void SubscribeForUpdates(NotifyHandler<DeltaObjectSetChangeEventArgs<T>> notifyHandler)
        {
            // Read before the base call, which sets up the notifier. Only the first subscriber
            // attaches the topology listener, and CleanupAfterLastListenerRemoval detaches it.
            bool isFirstListener = _notifier == null;
            base.SubscribeForUpdates(notifyHandler);
            if (isFirstListener)
            {
                Topology.ChangeListeners += OnTopologyChanged;
            }
        }

        /// <summary>
        /// Entities that are related to the container but not of a watched type. They are tracked
        /// so that a later removal or move of one also handles the watched entities below it.
        /// </summary>
        private readonly Set<T> _hiddenContainerEntities = new Set<T>();

        public override ReadOnlySet<T> GetObjectSet()
        {
            // Once the first topology event has marked the cache as populated, reads return a copy
            // of the cache. Before that, the tree is walked on every call.
            if (_isContainerEntitiesCachePopulated)
            {
                return new ImmutableSet<T>(_containerEntitiesCache);
            }

            var filteredDescendents = new Set<T>();

            if (Container is HostSystem)
            {
                AllEntitiesOfWatchedTypesRelatedToHost(Container as HostSystem, filteredDescendents);
            }
            else
            {
                // DoNotTouch collects every watched descendant and leaves the hidden set
                // unchanged.
                ProcessAllDescendants((ManagedEntity)Container, filteredDescendents, CacheAction.DoNotTouch);
            }

            return new ImmutableSet<T>(filteredDescendents);
        }

        protected override void CleanupAfterLastListenerRemoval()
        {
            Topology.ChangeListeners -= OnTopologyChanged;
            base.CleanupAfterLastListenerRemoval();
        }

        #region topology comparison methods

        /// <summary>
        /// Returns true if the entity is related to the specified host, i.e. the
        /// specified host is the first host system child of the entity's nearest
        /// compute resource ancestor.
        /// </summary>
        private bool IsEntityRelatedToHost(ManagedEntity entity, HostSystem host)
        {
            if (host == null || entity == null)
            {
                return false;
            }

            // For example, a VM under a standalone compute resource whose first host child is H is
            // related to H. An entity with no compute resource ancestor is never related to a
            // host.
            var parent = VmomiSupport.Inventory.Utils.NearestAncestorOfType<ComputeResource>(entity);
            if (parent != null)
            {
                var childHosts = VmomiSupport.Inventory.Utils.ChildrenOfType<HostSystem>(parent);
                // Only the first child host counts, and a compute resource with no hosts matches
                // no host.
                var childHost = (childHosts != null && childHosts.Count > 0) ? childHosts[0] : null;
                return host == childHost;
            }

            return false;
        }

        private void AllEntitiesOfWatchedTypesRelatedToHost(HostSystem host, Set<T> descendents)
        {
            // A host whose parent is not a compute resource gives an empty set.
            ComputeResource parent = Topology.ParentOf(host) as ComputeResource;
            if (parent == null)
            {
                return;
            }

            if (parent is ClusterComputeResource)
            {
                // The constructor refuses cluster hosts, so this branch only asserts and adds
                // nothing.
                Container.Service.VIDebug.Assert(false,
                    "Topology OSP does not support clusters.");
            }
            else
            {
                // Walks the whole subtree of the standalone compute resource, not just the host's.
                ProcessAllDescendants(parent, descendents, CacheAction.DoNotTouch);
            }
        }

        #endregion

        #region topology listener

        private void OnTopologyChanged(VmomiSupport.Inventory.TopologyChangeEventArgs args)
        {
            var entitiesAddedToContainer = new Set<T>();
            var entitiesRemovedFromContainer = new Set<T>();

            // Modified entities are handled first, then added ones, then removed ones, all
            // collected into the same two sets.
            if (args.EntitiesModified != null && args.EntitiesModified.Count > 0)
                ProcessModifiedEntities(args.EntitiesModified, entitiesAddedToContainer, entitiesRemovedFromContainer);

            if (args.EntitiesAdded != null && args.EntitiesAdded.Count > 0)
                ProcessAddedEntities(args.EntitiesAdded, entitiesAddedToContainer);

            if (args.EntitiesRemoved != null && args.EntitiesRemoved.Count > 0)
                ProcessRemovedEntities(args.EntitiesRemoved, entitiesRemovedFromContainer);

            // The first event always notifies, even with both sets empty, and makes the cache the
            // source for GetObjectSet. Later events notify only when something changed.
            if (!_isContainerEntitiesCachePopulated)
            {
                _isContainerEntitiesCachePopulated = true;
                Notify(entitiesAddedToContainer, entitiesRemovedFromContainer);
            }
            else if (entitiesAddedToContainer.Count > 0 || entitiesRemovedFromContainer.Count > 0)
            {
                Notify(entitiesAddedToContainer, entitiesRemovedFromContainer);
            }
        }

        private bool IsEntityRelatedToContainer(ManagedEntity entity)
        {
            if (Container is HostSystem)
            {
                return IsEntityRelatedToHost(entity, Container as HostSystem);
            }
            else
            {
                // For any other container, relation is the inventory ancestry test between the
                // entity and the container.
                return VmomiSupport.Inventory.Utils.IsAncestorOf(entity, (ManagedEntity)Container);
            }
        }

        private void ProcessAddedEntities(IEnumerable<ManagedEntity> allAddedEntities, Set<T> entitiesAddedToContainer)
        {
            foreach (ManagedEntity addedEntity in allAddedEntities)
            {
                var addedObject = (T) addedEntity;

                // Entities already cached or hidden were reached earlier, for example as
                // descendants of an added parent, so they are skipped.
                if (!_containerEntitiesCache.Contains(addedObject) && !_hiddenContainerEntities.Contains(addedObject))
                {
                    var relatedToContainer = IsEntityRelatedToContainer(addedObject);
                    if (relatedToContainer)
                    {
                        //if related to container
                        //  add descendents to the cache
                        ProcessAllDescendants(addedObject, entitiesAddedToContainer, CacheAction.Add);

                        // A related entity that is not of a watched type, such as a folder when
                        // only VMs are watched, is recorded as hidden.
                        if (IsEntityFromWatchedTypes(addedObject))
                        {
                            entitiesAddedToContainer.Add(addedObject);
                            UpdateContainerEntitiesCache(addedObject, CacheAction.Add);
                        }
                        else
                        {
                            UpdateHiddenContainerEntities(addedObject, CacheAction.Add);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removing entities that have not been added to this provider yet has no effect.
        /// </summary>
        private void ProcessRemovedEntities(IEnumerable<ManagedEntity> allRemovedEntities,
            Set<T> entitiesRemovedFromContainer)
        {
            foreach (ManagedEntity removedEntity in allRemovedEntities)
            {
                var removedObject = (T) removedEntity;

                bool cached = _containerEntitiesCache.Contains(removedObject);
                bool hidden = _hiddenContainerEntities.Contains(removedObject);

                // Entities never seen are ignored. For a known entity, its descendants are removed
                // first, then the entity itself from whichever set held it.
                if (cached || hidden)
                {
                    ProcessAllDescendants(removedObject, entitiesRemovedFromContainer, CacheAction.Remove);

                    if (cached)
                    {
                        entitiesRemovedFromContainer.Add(removedObject);
                        UpdateContainerEntitiesCache(removedObject, CacheAction.Remove);
                    }
                    else
                    {
                        UpdateHiddenContainerEntities(removedObject, CacheAction.Remove);
                    }
                }

            }
        }

        private void ProcessModifiedEntities(IEnumerable<ManagedEntity> allModifiedEntities, Set<T> entitiesAddedToContainer, Set<T> entitiesRemovedToContainer)
        {
            foreach (ManagedEntity modifiedEntity in allModifiedEntities)
            {
                var modifiedObject = (T) modifiedEntity;
                // The container itself is skipped, because it never belongs to its own set.
                if (modifiedObject == Container)
                    continue;

                // An entity that is now unrelated but still cached or hidden is removed together
                // with its descendants. One that is newly related is added together with its
                // descendants.
                bool isRelated = IsEntityRelatedToContainer(modifiedObject);
                bool isKnownToBeRelated = _containerEntitiesCache.Contains(modifiedObject);
                bool wasPreviouslyHidden = _hiddenContainerEntities.Contains(modifiedObject);
                //related and not known to be cached => add descendents and the object itself to the cache
                //related and is known to be cached => cache already ok
                //not related and is known to be cached => remove from cache, also remove all entities that are not related through this other one


                if (isRelated)
                {
                    if (!isKnownToBeRelated && !wasPreviouslyHidden)
                    {
                        ProcessAllDescendants(modifiedObject, entitiesAddedToContainer, CacheAction.Add);

                        if (IsEntityFromWatchedTypes(modifiedObject))
                        {
                            entitiesAddedToContainer.Add(modifiedObject);
                            UpdateContainerEntitiesCache(modifiedObject, CacheAction.Add);
                        }
                        else
                        {
                            UpdateHiddenContainerEntities(modifiedObject, CacheAction.Add);
                        }
                    }
                }
                else
                {
                    // An entity that is unrelated and was never known needs nothing.
                    if (isKnownToBeRelated || wasPreviouslyHidden)
                    {
                        ProcessAllDescendants(modifiedObject, entitiesRemovedToContainer, CacheAction.Remove);

                        if (isKnownToBeRelated)
                        {
                            entitiesRemovedToContainer.Add(modifiedObject);
                            UpdateContainerEntitiesCache(modifiedObject, CacheAction.Remove);
                        }
                        else
                        {
                            UpdateHiddenContainerEntities(modifiedObject, CacheAction.Remove);
                        }
                    }
                }
            }
        }

        private bool IsEntityFromWatchedTypes(T entity)
        {
            // Checks against the requested Types, which may be narrower than T.
            return IsEntityFromTypes(entity, base.Types);
        }

        private bool IsEntityFromTypes(ManagedEntity entity, IEnumerable<Type> types)
        {
            foreach (Type type in types)
            {
                // Subclasses match, so a watched base type covers all of its subtypes.
                if (type.IsAssignableFrom(entity.GetType()))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region recursive "decoration" methods

        private void ProcessAllDescendants(ManagedEntity entity, Set<T> filteredDescendents,
            CacheAction cacheAction)
        {
            // If GetNode returns null, the traversal stops at once and adds nothing.
            var node = Topology.GetNode(entity);
            TraverseAllDescendants(node, Types, filteredDescendents, cacheAction);
        }

        /// <summary>
        /// Walks the subtree below the node, the node itself excluded. Entities of the given types
        /// go into the set and have the cache action applied; the others are hidden entities.
        /// </summary>
        private void TraverseAllDescendants(TopologyNode node, IEnumerable<Type> types, Set<T> filteredDescendents,
            CacheAction cacheAction)
        {
            // A leaf or an unknown node ends the recursion.
            if (node == null || node.Children == null)
            {
                return;
            }

            foreach (TopologyNode child in node.Children)
            {
                // Children that are not T are neither reported nor tracked, but their subtrees are
                // still walked.
                var entity = child.Entity as T;
                if (entity != null)
                {
                    if (IsEntityFromTypes(entity, types))
                    {
                        // Only real changes are reported: an add of a cached entity or a removal
                        // of one never cached is not.
                        bool cached = _containerEntitiesCache.Contains(entity);
                        // DoNotTouch reports every watched entity. Add reports only entities not
                        // yet cached, and Remove only cached ones. The test reads the cache before
                        // UpdateContainerEntitiesCache changes it, so these two steps must stay in
                        // this order.
                        if (cacheAction == CacheAction.DoNotTouch ||
                            (cacheAction == CacheAction.Add && !cached) ||
                            (cacheAction == CacheAction.Remove && cached))
                        {
                            filteredDescendents.Add(entity);
                        }
                        UpdateContainerEntitiesCache(entity, cacheAction);
                    }
                    else
                    {
                        UpdateHiddenContainerEntities(entity, cacheAction);
                    }
                }
                // The walk goes depth first into every child, watched or not, so watched entities
                // below a hidden folder are still found.
                TraverseAllDescendants(child, types, filteredDescendents, cacheAction);
            }
        }

        #endregion

        private void UpdateHiddenContainerEntities(T entity, CacheAction cacheAction)
        {
            // DoNotTouch falls through and leaves the hidden set as it is.
            switch (cacheAction)
            {
                case CacheAction.Add:
                    _hiddenContainerEntities.Add(entity);
                    break;
                case CacheAction.Remove:
                    _hiddenContainerEntities.Remove(entity);
                    break;
            }
        }
    }
}
namespace VirtualInfrastructure.ObjectSetProvider {
   public static class Utils {
      /// <summary>
      /// The kinds of object that this code accepts as the container of a ContainerView.
      /// </summary>
      public static bool CanCreateContainerViewFor(ManagedObject mo) {
         return mo is Folder || mo is Datacenter || mo is ComputeResource || mo is ResourcePool || mo is HostSystem;
      }

      /// <summary>
      /// The elements of the array that are T, in order; a null array gives an empty list.
      /// </summary>
      public static List<T> ArrayToList<T>(ArrayObject array) {
         List<T> list = new List<T>();
         if (array != null) {
            // element is T is false for null, so null elements are dropped as well.
            foreach (object element in array) {
               if (element is T) {
                  list.Add((T)element);
               }
            }
         }
         return list;
      }
   }
}
namespace VirtualInfrastructure.Providers {
   public static class FaultUtils {
      /// <summary>
      /// Follows the InnerException chain recursively. It returns true for the first exception that
      /// is a HostCommunication or a WebException with a listed status, and false at the end of the
      /// chain.
      /// </summary>
      private static bool IsHostCommunicationFault(Exception e) {                  
         if (e != null) {
            if (e is HostCommunication) return true;

            if (e is WebException) {
               // A WebException with any other status does not end the search; its inner exception
               // is still checked.
               if (StatusIsNotAllowed(((WebException)e).Status)) {
                  return true;
               }
            } 

            return IsHostCommunicationFault(e.InnerException);
         }
         return false;
      }

      private static bool StatusIsNotAllowed(WebExceptionStatus status) {
         // Connection failures, dropped keep-alive connections and protocol errors count; other
         // statuses, such as timeouts or name resolution failures, do not.
         switch (status)
         {
            case WebExceptionStatus.ConnectFailure:
            case WebExceptionStatus.KeepAliveFailure:
            case WebExceptionStatus.ProtocolError:
               return true;
         }
         return false;
      }

      /// <summary>
      /// The public entry point; it gives the same result as the chain walk, including false for
      /// null.
      /// </summary>
      public static bool IsCommunicationError(Exception e) {
         return IsHostCommunicationFault(e);
      }
   }
}
