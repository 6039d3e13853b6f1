/*
 * Presents a live, filterable, sortable set of object views for one managed-entity type under a
 * container by forwarding each request to an inner retriever, chosen by a mode fixed at
 * construction. In search-service mode it polls a search-service provider. It uses a full-updates
 * provider that pushes changes instead when no search service is found, or for good after the
 * first communication error, carrying the property, filter and sort settings across. Otherwise it
 * polls a full-updates provider. The inner retriever fetches the union of the caller's requested
 * properties, the filtered properties and the sorted properties, and results reach listeners
 * through the base class's change event.
 */
using System;
using System.Collections.Generic;

namespace VirtualInfrastructure.Providers {
    /// <summary>
    /// Wraps one of three inner retrievers and reads them through the FilterProvider, OrderProvider
    /// and ObjectViewProvider properties, so each configuration step reaches whichever retriever is
    /// active at that moment.
    /// </summary>
    internal sealed class LiveFilterOrderObjectSetProviderImpl<T> : VirtualInfrastructure.ObjectSetProvider.FullUpdatesObjectSetProviderBase<T>, VirtualInfrastructure.LiveFilterOrderObjectSetProvider<T>, VirtualInfrastructure.FullUpdatesObjectSetProvider<T>, VmomiSupport.Providers.ObjectViewSetProvider<T>, VmomiSupport.Providers.FilteredObjectSetProvider<VmomiSupport.Providers.ObjectView<T>>, VirtualInfrastructure.OrderedObjectListProvider<VmomiSupport.Providers.ObjectView<T>>, VirtualInfrastructure.ObjectSetProvider<VmomiSupport.Providers.ObjectView<T>>, System.IDisposable where T : Vmomi.ManagedEntity {
        /// <summary>
        /// Properties the caller set through PropertiesToRetrieve, kept apart from the inner
        /// retriever's set, which also holds filter and sort properties. It decides whether a
        /// property whose filter or sort use ends must still be fetched.
        /// </summary>
        private readonly VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath> _requestedPropertiesToRetrieve = new VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath>();
        /// <summary>
        /// Starts as the shared empty criteria set, so GetFilteredProperties and the setter's copy
        /// work before any filter has been assigned.
        /// </summary>
        private VirtualInfrastructure.Utils.ReadOnlySet<VmomiSupport.Providers.FilterCriterion> _filteringCriteria = LiveFilterOrderObjectSetProviderImpl<T>._emptyFilterCriteria;
        /// <summary>
        /// Shared empty starting set used by ConfigureSorting and ConfigureFiltering when no
        /// retriever existed yet and so nothing was fetched before.
        /// </summary>
        private static readonly VirtualInfrastructure.Utils.ReadOnlySet<VirtualInfrastructure.PropertyPath> _emptySet = new VirtualInfrastructure.Utils.ImmutableSet<VirtualInfrastructure.PropertyPath>((System.Collections.Generic.ICollection<VirtualInfrastructure.PropertyPath>)new System.Collections.Generic.List<VirtualInfrastructure.PropertyPath>(0));
        private static readonly VirtualInfrastructure.Utils.ReadOnlySet<VmomiSupport.Providers.FilterCriterion> _emptyFilterCriteria = new VirtualInfrastructure.Utils.ImmutableSet<VmomiSupport.Providers.FilterCriterion>((System.Collections.Generic.ICollection<VmomiSupport.Providers.FilterCriterion>)new System.Collections.Generic.List<VmomiSupport.Providers.FilterCriterion>());
        private readonly VmomiSupport.Service _service;
        private readonly int _automaticRetrieveInterval;
        /// <summary>
        /// Set once the search-service mode moves to the full-updates provider. Nothing here sets
        /// it back to false, so Startup, Cleanup, CreateRetriever and Dispose keep taking the
        /// alternate branch afterwards.
        /// </summary>
        private bool _useAlternateProvider;
        /// <summary>
        /// Search-service poller used in search-service mode until a communication error replaces
        /// it. It is set to null at that point, which makes the three provider properties resolve
        /// to _alternateProvider.
        /// </summary>
        private VirtualInfrastructure.ObjectSetPoller<VmomiSupport.Providers.ObjectView<T>> _searchPoller;
        private VirtualInfrastructure.FullUpdatesObjectSetProvider<T> _alternateProvider;
        /// <summary>
        /// Owned by this instance. Its ApplicablePropertiesReset event is the only route by which
        /// sort changes reach the inner retriever.
        /// </summary>
        private readonly VirtualInfrastructure.OrderingCriteria _orderingCriteria;
        private readonly bool _useQsvcAsSource;
        /// <summary>
        /// Poller over a full-updates provider, used only when the search-service mode is off.
        /// </summary>
        private VirtualInfrastructure.ObjectSetPoller<VmomiSupport.Providers.ObjectView<T>> _rcPoller;
        /// <summary>
        /// The base receives a one-element type array, so Types[0] used by the factories below is
        /// always listedType.
        /// </summary>
        public LiveFilterOrderObjectSetProviderImpl(VmomiSupport.Service service, bool useQsvcAsSource, Vmomi.ManagedEntity container, System.Type listedType, int automaticRetrieveInterval) : base(container, new System.Type[] {listedType}){
            this._service = service;
            this._useQsvcAsSource = useQsvcAsSource;
            this._automaticRetrieveInterval = automaticRetrieveInterval;
            this._orderingCriteria = new VirtualInfrastructure.OrderingCriteria();
            // Subscribing here makes every later reset of the sort properties call
            // ConfigureSorting, including resets made before any retriever exists.
            this._orderingCriteria.ApplicablePropertiesReset += this.OrderingCriteriaChanged;
        }

        /// <summary>
        /// Returns the active retriever as a filter target. In search-service mode this is the
        /// search poller's provider if it supports filtering, else the alternate provider, which is
        /// null until created. Outside that mode it reads _rcPoller, which must exist by then.
        /// </summary>
        private VmomiSupport.Providers.FilteredObjectSetProvider<VmomiSupport.Providers.ObjectView<T>> FilterProvider
        {
            get
            {
                if (_useQsvcAsSource)
                {
                    if (_searchPoller != null && _searchPoller.Provider is VmomiSupport.Providers.FilteredObjectSetProvider<VmomiSupport.Providers.ObjectView<T>>)
                        return (VmomiSupport.Providers.FilteredObjectSetProvider<VmomiSupport.Providers.ObjectView<T>>)_searchPoller.Provider;

                    return (VmomiSupport.Providers.FilteredObjectSetProvider<VmomiSupport.Providers.ObjectView<T>>)_alternateProvider;
                }
                else
                    return (VmomiSupport.Providers.FilteredObjectSetProvider<VmomiSupport.Providers.ObjectView<T>>)_rcPoller.Provider;
            }
        }

        /// <summary>
        /// Same selection as FilterProvider, giving the active retriever as an ordered-list
        /// provider.
        /// </summary>
        private VirtualInfrastructure.OrderedObjectListProvider<VmomiSupport.Providers.ObjectView<T>> OrderProvider
        {
            get
            {
                if (_useQsvcAsSource)
                {
                    if (_searchPoller != null && _searchPoller.Provider is VirtualInfrastructure.OrderedObjectListProvider<VmomiSupport.Providers.ObjectView<T>>)
                        return (VirtualInfrastructure.OrderedObjectListProvider<VmomiSupport.Providers.ObjectView<T>>)_searchPoller.Provider;

                    return (VirtualInfrastructure.OrderedObjectListProvider<VmomiSupport.Providers.ObjectView<T>>)_alternateProvider;
                }
                else
                    return (VirtualInfrastructure.OrderedObjectListProvider<VmomiSupport.Providers.ObjectView<T>>)_rcPoller.Provider;
            }
        }

        /// <summary>
        /// Same selection again, giving the active retriever as the object-view provider that owns
        /// PropertiesToRetrieve and GetObjectSet.
        /// </summary>
        private VmomiSupport.Providers.ObjectViewSetProvider<T> ObjectViewProvider
        {
            get
            {
                if (_useQsvcAsSource)
                {
                    if (_searchPoller != null && _searchPoller.Provider is VmomiSupport.Providers.ObjectViewSetProvider<T>)
                        return (VmomiSupport.Providers.ObjectViewSetProvider<T>)_searchPoller.Provider;

                    return _alternateProvider;
                }
                else
                    return (VmomiSupport.Providers.ObjectViewSetProvider<T>)_rcPoller.Provider;
            }
        }
        
        /// <summary>
        /// Looked up on each read from the service group of _service. Null means no group is
        /// registered for it, which CreateRetriever treats as no search service.
        /// </summary>
        private EvteTo.VimServices.SearchService SearchService
        {
            get
            {
                VmomiSupport.MultiServiceGroup group = VmomiSupport.ServiceManager.MultiServiceGroupFor(_service);
                if (group == null) return null;
                return group.SearchService;
            }
        }

        /// <summary>
        /// True once any of the three retrievers has been created. Most configuration paths use it
        /// to create a retriever lazily.
        /// </summary>
        private bool HasRetriever
        {
            get { return _searchPoller != null || _alternateProvider != null || _rcPoller != null ; }
        }

        /// <summary>
        /// Funnels results from both poll and push sources into the base change event. This is the
        /// single point where listeners are notified.
        /// </summary>
        private void DoNotify(VirtualInfrastructure.ObjectSetEventArgs<VmomiSupport.Providers.ObjectView<T>> args)
        {
            base.OnObjectSetChanged(args);
        }

        /// <summary>
        /// In search-service mode it creates the search poller once, unless the switch has already
        /// happened or no search service exists. In that case it creates the alternate provider
        /// once and sets the flag, so a missing search service leads straight to the push-based
        /// source. Outside that mode it builds a new RC poller each time, so callers invoke it only
        /// when HasRetriever is false.
        /// </summary>
        private void CreateRetriever()
        {
            if (_useQsvcAsSource) 
            {
                if (!_useAlternateProvider && SearchService != null)
                {
                    if (_searchPoller == null)
                        _searchPoller = CreatePoller();
                }
                else
                {
                    if (_alternateProvider == null)
                    {
                        _alternateProvider = CreateAlternateProvider();
                        _useAlternateProvider = true;
                    }
                }
            }
            else
                _rcPoller = CreateRCPoller();

        }

        /// <summary>
        /// The search factory must be the Factory2 kind; the diagnostics assert checks this before
        /// NewObjectViewSetProvider is called. The poller reports to OnDataReturned, which is where
        /// communication errors trigger the switch.
        /// </summary>
        private VirtualInfrastructure.ObjectSetPoller<VmomiSupport.Providers.ObjectView<T>> CreatePoller()
        {
            EvteTo.VimServices.Search.Factory2 factory = SearchService.Factory as EvteTo.VimServices.Search.Factory2;
            VirtualInfrastructure.Utils.Diagnostics diag = Container.Service.VIDebug;
            diag.Assert(factory != null);
            VirtualInfrastructure.ObjectSetProvider<VmomiSupport.Providers.ObjectView<T>> retriever = factory.NewObjectViewSetProvider<T>(Container, Types[0]);
            VirtualInfrastructure.ObjectSetPoller<VmomiSupport.Providers.ObjectView<T>> poller = new VirtualInfrastructure.ObjectSetPoller<VmomiSupport.Providers.ObjectView<T>>(false);
            poller.Provider = retriever;
            poller.Interval = _automaticRetrieveInterval;
            poller.Polled += this.OnDataReturned;
            return poller;
        }

        /// <summary>
        /// Unlike CreatePoller, its results go to OnAlternateDataReturned. Errors from this poller
        /// are therefore forwarded to listeners like any other result and cause no switch.
        /// </summary>
        private VirtualInfrastructure.ObjectSetPoller<VmomiSupport.Providers.ObjectView<T>> CreateRCPoller()
        {
            VirtualInfrastructure.ObjectSetProvider<VmomiSupport.Providers.ObjectView<T>> provider = VirtualInfrastructure.ObjectSetProvider.Factory.NewFullUpdatesObjectSetProvider<T>((Vmomi.ManagedEntity)Container, Types[0]);
            VirtualInfrastructure.ObjectSetPoller<VmomiSupport.Providers.ObjectView<T>> rcpoller = new VirtualInfrastructure.ObjectSetPoller<VmomiSupport.Providers.ObjectView<T>>(false);
            rcpoller.Provider = provider;
            rcpoller.Interval = _automaticRetrieveInterval;
            rcpoller.Polled += this.OnAlternateDataReturned;
            return rcpoller;
        }

        /// <summary>
        /// Called before each GetObjectSet. It reassigns the configured interval to whichever
        /// poller is active and does nothing for the alternate provider, which has no interval.
        /// </summary>
        private void ResetPoller()
        {
            if (_useQsvcAsSource)
            {
                if (_searchPoller != null)
                    _searchPoller.Interval = _automaticRetrieveInterval;
            }
            else
            {
                if (_rcPoller != null)
                    _rcPoller.Interval = _automaticRetrieveInterval;
            }
        }

        /// <summary>
        /// Only builds the provider. Callers subscribe OnAlternateDataReturned themselves: Startup
        /// does so for a fresh one, and OnDataReturned does so during the switch.
        /// </summary>
        private VirtualInfrastructure.FullUpdatesObjectSetProvider<T> CreateAlternateProvider()
        {
            VirtualInfrastructure.FullUpdatesObjectSetProvider<T> provider = VirtualInfrastructure.ObjectSetProvider.Factory.NewFullUpdatesObjectSetProvider<T>((Vmomi.ManagedEntity)Container, Types[0]);
            return provider;
        }

        /// <summary>
        /// Adds new properties to the set of properties to be retrieved. 
        /// If the existing set already contains some of the new properties
        /// they are ignored.
        /// </summary>
        /// <param name="props">The new properties to be retrieved</param>
        private void ConfigurePropertiesToRetrieve(IEnumerable<VirtualInfrastructure.PropertyPath> props)
        {
            // A fresh retriever is needed first, because the reads below go through
            // ObjectViewProvider.
            if (!HasRetriever)
                CreateRetriever();

            // Starts from what the retriever currently fetches, then drops each previously
            // requested property unless the filter or sort still needs it. The setter calls this
            // before replacing _requestedPropertiesToRetrieve, so the loop sees the old requests.
            // Example: old requests {A,B}, filter on B, sort on C, fetched {A,B,C}; new value {D}
            // gives {B,C,D}.
            VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath> existingPropsToRetrieve = new VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath>(ObjectViewProvider.PropertiesToRetrieve.Count);
            VirtualInfrastructure.Utils.Collections.CollectionUtils.Copy(ObjectViewProvider.PropertiesToRetrieve, existingPropsToRetrieve);
            VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath> filteredProperties = GetFilteredProperties(FilteringCriteria);
            foreach (VirtualInfrastructure.PropertyPath prop in _requestedPropertiesToRetrieve)
            {
                if (!filteredProperties.Contains(prop) && !OrderingCriteria.ApplicableProperties.Contains(prop))
                    existingPropsToRetrieve.Remove(prop);
            }

            // Combine merges the remaining set with the new properties, and wrapping the result in
            // a set keeps one copy of any property present in both.
            ICollection<VirtualInfrastructure.PropertyPath> newSet = VirtualInfrastructure.Utils.Collections.CollectionUtils.Combine(existingPropsToRetrieve, props);
            ObjectViewProvider.PropertiesToRetrieve = new VirtualInfrastructure.Utils.ImmutableSet<VirtualInfrastructure.PropertyPath>(newSet);
        }

        /// <summary>
        /// Adds new sorted properties to the set of properties to be retrieved.
        /// Removes the old sorted properties from the set of properties to be retrieved
        /// if those properties are not contained in the list of filtered properties.
        /// If the existing set already contains some of the sorted properties
        /// they are ignored.
        /// Sets the new applicable properties to sort.
        /// </summary>
        /// <param name="oldProperties">The old properties to sort</param>
        /// <param name="newProperties">The new properties to be retrieved and sorted</param>
        private void ConfigureSorting(VirtualInfrastructure.Utils.ReadOnlySet<VirtualInfrastructure.PropertyPath> oldProperties, VirtualInfrastructure.Utils.ReadOnlySet<VirtualInfrastructure.PropertyPath> newProperties)
        {
            //This method is needed because we may want to filter and sort by some properties that
            //are not initially retrieved. This means that a call to get all the properties should be
            //sent on top of the filtered and sorted properties.

            VirtualInfrastructure.Utils.ReadOnlySet<VirtualInfrastructure.PropertyPath> existingPropsToRetrieve = _emptySet;

            // A retriever created just now has no earlier sort to undo, so the base stays empty.
            // Otherwise the old sort properties are removed unless the filter or the caller's own
            // request still needs them.
            if (!HasRetriever)
                CreateRetriever();
            else
                existingPropsToRetrieve = ComputePropertiesToRetrieveAfterRemoveSorting(oldProperties);

            // Sort properties are pushed to the inner retriever's own criteria before the fetch
            // list is widened to include them.
            OrderProvider.OrderingCriteria.ApplicableProperties = newProperties;

            ICollection<VirtualInfrastructure.PropertyPath> newSet = VirtualInfrastructure.Utils.Collections.CollectionUtils.Combine(existingPropsToRetrieve, newProperties);
            ObjectViewProvider.PropertiesToRetrieve = new VirtualInfrastructure.Utils.ImmutableSet<VirtualInfrastructure.PropertyPath>(newSet);
        }
        
        /// <summary>
        /// Adds new filtered properties to the set of properties to be retrieved.
        /// Removes old filtered properties from the set of properties to be retrieved
        /// if those properties are not contained in the list of sorted properties.
        /// If the existing set already contains some of the filtered properties
        /// they are ignored.
        /// Sets the new filtering criteria.
        /// </summary>
        /// <param name="oldFilterCriteria">The old filtering criterias</param>
        /// <param name="newFilterCriteria">The new filtering criterias</param>
        private void ConfigureFiltering(VirtualInfrastructure.Utils.ReadOnlySet<VmomiSupport.Providers.FilterCriterion> oldFilterCriteria, VirtualInfrastructure.Utils.ReadOnlySet<VmomiSupport.Providers.FilterCriterion> newFilterCriteria)
        {
            //This method is needed because we may want to filter and sort by some properties that
            //are not initially retrieved. This means that a call to get all the properties should be
            //sent on top of the filtered and sorted properties.

            VirtualInfrastructure.Utils.ReadOnlySet<VirtualInfrastructure.PropertyPath> existingPropsToRetrieve = _emptySet;

            // Mirrors ConfigureSorting. A new retriever starts from the empty base; an existing
            // one drops the old filter properties that neither the sort nor the caller's request
            // still needs.
            if (!HasRetriever)
                CreateRetriever();
            else
                existingPropsToRetrieve = ComputePropertiesToRetrieveAfterRemoveFiltering(oldFilterCriteria);

            FilterProvider.FilteringCriteria = newFilterCriteria;
            
            // Filter criteria test properties, so each criterion's property is added to the fetch
            // list; several criteria on one property add it once.
            ICollection<VirtualInfrastructure.PropertyPath> filteredProperties = GetFilteredProperties(newFilterCriteria);

            ICollection<VirtualInfrastructure.PropertyPath> newSet = VirtualInfrastructure.Utils.Collections.CollectionUtils.Combine(existingPropsToRetrieve, filteredProperties);
            ObjectViewProvider.PropertiesToRetrieve = new VirtualInfrastructure.Utils.ImmutableSet<VirtualInfrastructure.PropertyPath>(newSet);
        }

        /// <summary>
        /// Copy of the current fetch list with each old filter property removed unless the current
        /// sort or the caller's request needs it. An empty set is returned if either provider is
        /// unavailable. Example: fetched {A,B,C}, old filter on B and C, sort on C, request {}
        /// gives {A,C}.
        /// </summary>
        private VirtualInfrastructure.Utils.ReadOnlySet<VirtualInfrastructure.PropertyPath> ComputePropertiesToRetrieveAfterRemoveFiltering(VirtualInfrastructure.Utils.ReadOnlySet<VmomiSupport.Providers.FilterCriterion> oldFilterCriteria)
        {
            VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath> existingProperties = new VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath>();
            if (FilterProvider == null || ObjectViewProvider == null)
                return existingProperties.ToImmutable();

            VirtualInfrastructure.Utils.Collections.CollectionUtils.Copy(ObjectViewProvider.PropertiesToRetrieve, existingProperties);

            IEnumerable<VirtualInfrastructure.PropertyPath> properties = GetFilteredProperties(oldFilterCriteria);

            foreach (VirtualInfrastructure.PropertyPath prop in properties)
            {
                // OrderingCriteria here is this instance's own object, which carries the current
                // sort properties.
                if (!OrderingCriteria.ApplicableProperties.Contains(prop) && !_requestedPropertiesToRetrieve.Contains(prop))
                    existingProperties.Remove(prop);
            }

            return existingProperties.ToImmutable();
        }

        /// <summary>
        /// Copy of the current fetch list with each old sort property removed unless the current
        /// filter or the caller's request needs it. Example: fetched {A,B}, old sort {B}, filter on
        /// B gives {A,B}; with no filter it gives {A}.
        /// </summary>
        private VirtualInfrastructure.Utils.ReadOnlySet<VirtualInfrastructure.PropertyPath> ComputePropertiesToRetrieveAfterRemoveSorting(IEnumerable<VirtualInfrastructure.PropertyPath> oldProperties)
        {
            VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath> existingProperties = new VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath>();
            if (ObjectViewProvider == null || OrderProvider == null)
                return existingProperties.ToImmutable(); 

            VirtualInfrastructure.Utils.Collections.CollectionUtils.Copy(ObjectViewProvider.PropertiesToRetrieve, existingProperties);

            VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath> filteredProperties = GetFilteredProperties(FilteringCriteria);
            
            foreach (VirtualInfrastructure.PropertyPath prop in oldProperties)
            {
                if (!filteredProperties.Contains(prop) && !_requestedPropertiesToRetrieve.Contains(prop))
                    existingProperties.Remove(prop);
            }

            return existingProperties.ToImmutable();
        }
 
        /// <summary>
        /// Collects the tested property of each criterion into a set. Empty criteria give an empty
        /// set, and duplicates collapse.
        /// </summary>
        private static VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath> GetFilteredProperties(VirtualInfrastructure.Utils.ReadOnlySet<VmomiSupport.Providers.FilterCriterion> filterCriteria)
        {
            VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath> properties = new VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath>(filterCriteria.Count);
            foreach (VmomiSupport.Providers.FilterCriterion filterCriterion in filterCriteria)
                properties.Add(filterCriterion.Property);
            
            return properties;
        }

        /// <summary>
        /// Stops push notifications into this instance and clears the reference. The provider
        /// object itself is not disposed here.
        /// </summary>
        private void DisposeAlternateProvider()
        {
            if (_alternateProvider != null)
            {
                _alternateProvider.UnsubscribeFromUpdates(this.OnAlternateDataReturned);
                _alternateProvider = null;
            }
        }

        /// <summary>
        /// Disposes the inner provider of each existing poller when it is disposable, then the
        /// poller itself. Both pollers are handled, so this serves either mode; the fields are left
        /// set.
        /// </summary>
        private void DisposePoller()
        {
            if (_searchPoller != null)
            {
                if (_searchPoller.Provider is IDisposable)
                    ((IDisposable)_searchPoller.Provider).Dispose();

                _searchPoller.Dispose();
            }

            if (_rcPoller != null)
            {
                if (_rcPoller.Provider is IDisposable)
                    ((IDisposable)_rcPoller.Provider).Dispose();

                _rcPoller.Dispose();
            }
        }

        /// <summary>
        /// Creates a retriever if none exists. It then either enables the active poller and polls
        /// at once, so listeners get data without waiting one interval, or subscribes to the
        /// alternate provider's pushes.
        /// </summary>
        protected override void Startup()
        {
            if (!HasRetriever) CreateRetriever();

            if (_useQsvcAsSource)
            {
                if (!_useAlternateProvider)
                {
                    if (_searchPoller != null)
                    {
                        _searchPoller.Enabled = true;
                        _searchPoller.Poll();
                    }
                }
                else
                {
                    if (_alternateProvider != null)
                        _alternateProvider.SubscribeForUpdates(this.OnAlternateDataReturned);
                }
            }
            else
            {
                if (_rcPoller != null)
                {
                    _rcPoller.Enabled = true;
                    _rcPoller.Poll();
                }
            }
            
        }

        /// <summary>
        /// Reverses Startup for the same branch: disables the active poller or unsubscribes from
        /// the alternate provider. Retrievers are kept, so a later Startup reuses them with their
        /// settings.
        /// </summary>
        protected override void Cleanup()
        {
            if (_useQsvcAsSource)
            {
                if (!_useAlternateProvider)
                {
                    if (_searchPoller != null)
                        _searchPoller.Enabled = false;
                }
                else
                {
                    if (_alternateProvider != null)
                        _alternateProvider.UnsubscribeFromUpdates(this.OnAlternateDataReturned);
                }
            }
            else
            {
                if (_rcPoller != null)
                    _rcPoller.Enabled = false;
            }
        }

        /// <summary>
        /// Only the search poller reports here. A communication error triggers a permanent switch
        /// to the full-updates provider, and that error result is not passed to listeners. Any
        /// other result, including other errors, is forwarded.
        /// </summary>
        private void OnDataReturned(VirtualInfrastructure.ObjectSetEventArgs<VmomiSupport.Providers.ObjectView<T>> args)
        {
            if (FaultUtils.IsCommunicationError(args.Error))
            {
                // The current settings are snapshotted while _searchPoller is still set, because
                // the provider properties resolve to the search provider only until the field is
                // nulled below.
                VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath> propertiesToRetrieve = new VirtualInfrastructure.Utils.Set<VirtualInfrastructure.PropertyPath>(ObjectViewProvider.PropertiesToRetrieve.Count);
                VirtualInfrastructure.Utils.Set<VmomiSupport.Providers.FilterCriterion> filteringCriteria = new VirtualInfrastructure.Utils.Set<VmomiSupport.Providers.FilterCriterion>(FilterProvider.FilteringCriteria.Count);
                VirtualInfrastructure.Utils.Collections.CollectionUtils.Copy(ObjectViewProvider.PropertiesToRetrieve, propertiesToRetrieve);
                VirtualInfrastructure.Utils.Collections.CollectionUtils.Copy(FilterProvider.FilteringCriteria, filteringCriteria);
                VirtualInfrastructure.OrderingCriteria orderingCriteria = OrderProvider.OrderingCriteria;

                // Unsubscribing before disposal keeps the old poller from calling back into this
                // instance. Nulling the field redirects FilterProvider, OrderProvider and
                // ObjectViewProvider to the new alternate provider.
                _searchPoller.Polled -= this.OnDataReturned;
                _searchPoller.Dispose();
                _searchPoller = null;
                _alternateProvider = CreateAlternateProvider();
                // Replays the snapshot onto the alternate provider so the fetched properties,
                // filter and sort carry over unchanged.
                ObjectViewProvider.PropertiesToRetrieve = new VirtualInfrastructure.Utils.ImmutableSet<VirtualInfrastructure.PropertyPath>(propertiesToRetrieve);
                FilterProvider.FilteringCriteria = new VirtualInfrastructure.Utils.ImmutableSet<VmomiSupport.Providers.FilterCriterion>(filteringCriteria);
                OrderProvider.OrderingCriteria.ApplicableProperties = orderingCriteria.ApplicableProperties;
                OrderProvider.OrderingCriteria.Type = orderingCriteria.Type;
                _alternateProvider.SubscribeForUpdates(this.OnAlternateDataReturned);
                // Setting the flag makes Cleanup and Dispose treat the alternate provider as the
                // active source from now on.
                _useAlternateProvider = true;
            }
            else
                DoNotify(args);
        }

        /// <summary>
        /// Push results from the alternate provider, and all RC poller results, go to listeners
        /// unchanged.
        /// </summary>
        private void OnAlternateDataReturned(VirtualInfrastructure.ObjectSetEventArgs<VmomiSupport.Providers.ObjectView<T>> args)
        {
            DoNotify(args);
        }


        /// <summary>
        /// Only a non-empty new sort set is forwarded. When the set is reset to empty, nothing is
        /// passed to the inner retriever.
        /// </summary>
        private void OrderingCriteriaChanged(VirtualInfrastructure.ApplicablePropertiesEventArgs args)
        {
            if (_orderingCriteria.ApplicableProperties.Count > 0)
                ConfigureSorting(args.OldProperties, args.NewProperties);
        }

        public override VirtualInfrastructure.Utils.ReadOnlySet<VirtualInfrastructure.PropertyPath> PropertiesToRetrieve
        {
            // Returns a copy of only the caller's requests, without the extra filter and sort
            // properties the retriever also fetches.
            get { return new VirtualInfrastructure.Utils.ImmutableSet<VirtualInfrastructure.PropertyPath>(_requestedPropertiesToRetrieve); }
            set
            {
                // Must run before the stored requests are replaced, because
                // ConfigurePropertiesToRetrieve reads the old ones to decide what to drop.
                ConfigurePropertiesToRetrieve(value);
                _requestedPropertiesToRetrieve.Clear();
                VirtualInfrastructure.Utils.Collections.CollectionUtils.Copy(value, _requestedPropertiesToRetrieve);
            }
        }
        
        public override VirtualInfrastructure.Utils.ReadOnlySet<VmomiSupport.Providers.ObjectView<T>> GetObjectSet() 
        {
            // Reapplies the poll interval, then reads the set straight from the active retriever;
            // this instance keeps no copy of the objects.
            ResetPoller();
            return ObjectViewProvider.GetObjectSet();
        }
        
        #region LiveFilterOrderObjectSetProvider Members

        public VirtualInfrastructure.Utils.ReadOnlySet<VmomiSupport.Providers.FilterCriterion> FilteringCriteria
        {
            get { return _filteringCriteria; }
            set
            {
                // The old criteria are copied into an independent immutable set before the field
                // changes. The field is updated first, so code reading FilteringCriteria during
                // ConfigureFiltering sees the new criteria.
                VirtualInfrastructure.Utils.Set<VmomiSupport.Providers.FilterCriterion> oldFilteringCriteria = new VirtualInfrastructure.Utils.Set<VmomiSupport.Providers.FilterCriterion>();
                VirtualInfrastructure.Utils.Collections.CollectionUtils.Copy(_filteringCriteria, oldFilteringCriteria);
                _filteringCriteria = value;
                ConfigureFiltering(new VirtualInfrastructure.Utils.ImmutableSet<VmomiSupport.Providers.FilterCriterion>(oldFilteringCriteria), value);
            }
        }

        public VirtualInfrastructure.OrderingCriteria OrderingCriteria
        {
            // The same instance on each read. Resetting its ApplicableProperties reaches the inner
            // retriever through OrderingCriteriaChanged.
            get { return _orderingCriteria; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Without any retriever there is nothing to release. The flag picks the active source:
            // the pollers in RC mode or before a switch, otherwise the alternate provider, whose
            // search poller was already disposed at the switch.
            if (HasRetriever)
            {
                if (!_useAlternateProvider)
                    DisposePoller();
                else
                    DisposeAlternateProvider();
            }
        }

        #endregion
    }
}
