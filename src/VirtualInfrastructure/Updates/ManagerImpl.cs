using System;
using System.Collections.Generic;
using VirtualInfrastructure.Exceptions;
using Vmomi.Core;
using VirtualInfrastructure;
using VmomiSupport.Services;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Updates
{
    // Presents a send/wait/respond/dispatch interface for all property filter activity.
    // Manages one filter per UpdateListener. A single UpdateListener can support multiple
    // filters.  Update dispatch can take place in the order of filter creation, which
    // may or may not correspond to that of UpdatesRequest activity.  In this way updates
    // can be prioritized, or not, by customizing the design of the object being listened to.
    // ie: For ManagedEntities, the listening sequence can be arranged so that updates are
    // prioritized as configStatus, powerState, successive changes for other named properties.
    // One instance of ManagerImpl per vic.
    internal class ManagerImpl : MarshalByRefObject, UpdatesManagerInternal
    {
        /// <summary>
        /// Seconds, so 300 is five minutes; returned by MaxWaitForUpdatesSecs while no dispatcher
        /// exists.
        /// </summary>
        public const int DEFAULT_WFU_TIMEOUT = 300;// Default to 5 mins

        private PropertyCollector mPropertyCollector;
        private PollerDispatcher mPollerDispatcher;
        private FilterCreationHandler mBeforeCreateFilter, mAfterCreateFilter;
        private ErrorHandler mOnUpdateRetrievalError;
        private readonly ServiceInternal mService;

        public ManagerImpl(ServiceInternal service)
            : this(service, true)
        {
        }

        // isDefaultManager argument is temporary which is used for back-compat
        // in SOAP's TransportInternal.
        private readonly bool mIsDefaultManager = true;
        public ManagerImpl(ServiceInternal service, bool isDefaultManager)
        {
            mService = service;
            mIsDefaultManager = isDefaultManager;
        }

        public Logger Log
        {
            get
            {
                if (mService == null)
                {
                    return Logger.Unknown;
                }
                return mService.Log;
            }
        }

        // should one call this? because PropagationVic sets its debug context and there
        // are multiple VICs e.g. in VIAccess explorer
        public Diagnostics VIDebug
        {
            get
            {
                if (mService == null)
                {
                    return Diagnostics.Unknown;
                }
                return mService.VIDebug;
            }
        }

        public PropertyCollector PropertyCollector
        {
            get { return this.mPropertyCollector; }
            set
            {
                // Reassigning the same collector is a no-op; a different second collector trips
                // the assert and builds a fresh dispatcher, dropping the old one with its filters.
                if (this.mPropertyCollector == value)
                {
                    return;
                }
                VIDebug.Assert(this.mPropertyCollector == null, "UpdatesManager.PropertyCollector should only be set once");
                this.mPropertyCollector = value;
                // Only the default manager hands its collector to the transport, so a secondary
                // manager never changes where implicit property reads go.
                if (mIsDefaultManager)
                {
                    mService.Transport.PropertyCollector = value; // For internal implicit calls to GetProperty()
                }
                mPollerDispatcher = new PollerDispatcherImpl(mService);
                // The error handler is copied over because it may have been set before the
                // dispatcher existed.
                mPollerDispatcher.OnUpdateRetrievalError = mOnUpdateRetrievalError;
                mPollerDispatcher.PropertyCollector = mPropertyCollector;
            }
        }

        public void ReserveUpdateNotificationPriority(UpdatesHandler handler)
        {
            // Like CreateFilter, ConnectionDropped and ConnectionRestored, this needs
            // PropertyCollector to have been set first, or mPollerDispatcher is null.
            mPollerDispatcher.ReserveUpdateNotificationPriority(handler);
        }
        //CreateFilter is a blocking call. It should not be called from within the bowels of 
        // its own framework i.e. PatternedTemporalPropertyReader & .cctr
        public FilterTicket CreateFilter(PropertyCollector.FilterSpec spec,
            bool partialUpdates, UpdatesHandler uHandler)
        {
            return CreateFilter(null, spec, partialUpdates, uHandler);
        }
        public FilterTicket CreateFilter(FilterCreationHandler fcHandler,
            PropertyCollector.FilterSpec spec, bool partialUpdates, UpdatesHandler uHandler)
        {
            CreateFilterArgsImpl args = PreCreateFilter(spec, partialUpdates, uHandler);
            // Delegate combination runs the caller's handler first, then the default
            // after-handler; either may be null.
            mPollerDispatcher.CreateFilter(
                fcHandler + mAfterCreateFilter,
              args);
            return args.Ticket;

        }

        private CreateFilterArgsImpl PreCreateFilter(PropertyCollector.FilterSpec spec, bool partialUpdates, UpdatesHandler uHandler)
        {
            // The spec is copied only when default hooks are set, so the before-hook may edit it
            // without changing the caller's instance.
            if (mBeforeCreateFilter != null || mAfterCreateFilter != null)
            {
                spec = (PropertyCollector.FilterSpec)spec.ValueClone(); // defensive copying leads to better debugging
            }

            CreateFilterArgsImpl args = new CreateFilterArgsImpl(this, spec, partialUpdates, uHandler);
            if (mBeforeCreateFilter != null)
            {
                // Exceptions from the before-hook are swallowed, so a failing hook never stops
                // filter creation and the spec goes through as it was left.
                try
                {
                    mBeforeCreateFilter(args);// Has spec to edit
                }
                catch
                {
                }
            }
            return args;
        }
        public FilterCreationHandler DefaultActionBeforeCreateFilter
        {
            get
            {
                return mBeforeCreateFilter;
            }
            set
            {
                mBeforeCreateFilter = value;
            }
        }

        public FilterCreationHandler DefaultActionAfterCreateFilter
        {
            get
            {
                return mAfterCreateFilter;
            }
            set
            {
                mAfterCreateFilter = value;
            }
        }

        public ErrorHandler OnUpdateRetrievalError
        {
            get { return mOnUpdateRetrievalError; }
            // The handler is stored and also pushed to an existing dispatcher, so the order
            // relative to PropertyCollector does not matter.
            set { mOnUpdateRetrievalError = value; if (mPollerDispatcher != null) { mPollerDispatcher.OnUpdateRetrievalError = value; } }
        }

        public bool Enabled
        {
            get
            {
                // Reads false and ignores writes while no collector has been set.
                return mPollerDispatcher != null && mPollerDispatcher.Enabled;
            }
            set
            {
                if (mPollerDispatcher != null)
                    mPollerDispatcher.Enabled = value;
            }
        }

        public void ConnectionDropped()
        {
            mPollerDispatcher.ConnectionDropped();
        }

        public void ConnectionRestored()
        {
            mPollerDispatcher.ConnectionRestored();
        }

        public void RemoveAssociatedFilters(UpdatesHandler h)
        {
            if (mPollerDispatcher != null)
            {
                mPollerDispatcher.RemoveAssociatedFilters(h);
            }
        }

        public void Remove(PropertyCollector.Filter f)
        {
            VIDebug.Assert(this.mPollerDispatcher != null, "a PropertyFilter was created without my knowledge");

            // The dispatcher decides whether the server-side filter is destroyed, as it may still
            // be shared with other handlers.
            var gonnaDestroy = this.mPollerDispatcher.Remove(f);
            if (gonnaDestroy)
            {
                f.Destroy(mi =>
                {
                    // Destroy errors are only traced, and SilentException is not even traced;
                    // removal never throws for them.
                    if (mi.Error != null && !(mi.Error is SilentException))
                    {
                        Log.Trace("Error destroying filter, ignoring.", mi.Error);
                    }
                });
            }
        }

        public int MaxWaitForUpdatesSecs
        {
            get
            {
                if (this.mPollerDispatcher != null)
                {
                    return this.mPollerDispatcher.MaxWaitForUpdatesSecs;
                }
                else
                {
                    return ManagerImpl.DEFAULT_WFU_TIMEOUT;
                }
            }
            set
            {
                if (this.mPollerDispatcher == null)
                {
                    // Setting the limit before PropertyCollector is lost; the getter then keeps
                    // returning the default.
                    VIDebug.Assert(false, "PropertyCollector is not set");
                    return;
                }
                this.mPollerDispatcher.MaxWaitForUpdatesSecs = value;
            }
        }
    }
    // UpdateListenerInfo, once enabled by an UpdatesListener, 
    // represents a pending request for filtering new
    // updates at the dispatcher level i.e. managed by the UpdatesManagerImpl.
    // Within the handler, the linked filter is held as a state variable
    // In the event that a handler needs to be enabled while an update request is
    // waiting, we rebuild the updateListenerInfo so as to not alter the original.
    internal class FilterCreationInfo
    {
        public readonly CreateFilterArgsInternal Args; // where the Initiator for filter creation waits for OnFilterCreation()
        public readonly FilterCreationHandler OnFilterCreation;
        public FilterCreationInfo(CreateFilterArgsInternal args, FilterCreationHandler fcHandler)
        {
            this.Args = args;
            this.OnFilterCreation = fcHandler;
        }
    }
    // A NotificationInfo instance represents the UpdatesHandler and its associated filters.
    // Allow multiple filters (usually one) to be associated with a single dispatch i.e. Handler.
    // NotificationInfo elements in priority are organized in NotificationQueue_
    internal class NotificationInfo
    {
        public readonly UpdatesHandler Listener;
        public readonly int NotificationPriority;
        /// <summary>
        /// Capacity 1 because a handler usually has one filter.
        /// </summary>
        public readonly List<PropertyCollector.Filter> Filters = new List<PropertyCollector.Filter>(1);
        internal NotificationInfo(UpdatesHandler listener, int notificationPriority)
        {
            Listener = listener;
            NotificationPriority = notificationPriority;
        }
    }

    // The part given to MakeFilterSpec
    internal class CreateFilterArgsImpl : CreateFilterArgsInternal
    {
        private readonly PropertyCollector.FilterSpec _spec;
        private readonly bool _partialUpdates;
        private readonly UpdatesHandler _handler;
        private readonly FilterTicketImpl _ticket;

        public CreateFilterArgsImpl(UpdatesManager updatesManager, PropertyCollector.FilterSpec spec,
                                           bool partialUpdates, UpdatesHandler handler)
        {
            _spec = spec;
            _partialUpdates = partialUpdates;
            _handler = handler;
            _ticket = new FilterTicketImpl(updatesManager);
        }

        public PropertyCollector.FilterSpec Spec
        {
            get { return _spec; }
        }

        public bool PartialUpdates
        {
            get { return _partialUpdates; }
        }

        public UpdatesHandler UpdatesHandler
        {
            get { return _handler; }
        }

        public FilterTicket Ticket
        {
            get { return _ticket; }
        }

        public PropertyCollector.Filter Filter
        {
            get { return _ticket.Filter; }
        }

        public Exception Error
        {
            get { return _ticket.Error; }
        }

        public void OnCreateCompleted(PropertyCollector.Filter filter, Exception error)
        {
            _ticket.OnCreateCompleted(filter, error);
        }

        private class FilterTicketImpl : FilterTicket
        {
            private readonly UpdatesManager _updatesManager;

            public FilterTicketImpl(UpdatesManager updatesManager)
            {
                _updatesManager = updatesManager;
            }

            private FilterTicketState _state;

            public FilterTicketState State
            {
                get { return _state; }
            }

            private PropertyCollector.Filter _filter;

            public PropertyCollector.Filter Filter
            {
                get { return _filter; }
            }

            private Exception _error;

            public Exception Error
            {
                get { return _error; }
            }

            public void Dispose()
            {
                // DONE is set first, so a creation that completes later sees DONE in
                // OnCreateCompleted and removes the new filter right away.
                _state = FilterTicketState.DONE;
                if (_filter != null)
                {
                    this._updatesManager.Remove(_filter);
                    _filter = null;

                }
                // Dispose can run more than once; the second call finds no filter and only resets
                // the error.
                _error = null;
            }

            public void OnCreateCompleted(PropertyCollector.Filter filter, Exception error)
            {
                // The ticket was disposed before creation finished, so the arriving filter is
                // removed rather than kept.
                if (_state == FilterTicketState.DONE)
                {
                    _filter = filter;
                    Dispose();
                    return;
                }

                _filter = filter;
                _error = error;

                // An error wins even if a filter came with it; the filter is still kept and
                // removed on Dispose.
                if (_error != null)
                {
                    _state = FilterTicketState.FAILED;
                    return;
                }

                // Unexpected ??
                if (_filter != null)
                {
                    _state = FilterTicketState.SUCCEEDED;
                    return;
                }

                // No filter and no error also counts as failure.
                _state = FilterTicketState.FAILED;
            }
        }
    }

    internal class UpdateNotificationPriorityComparer : IComparer<NotificationInfo>
    {
        public int Compare(NotificationInfo xInfo, NotificationInfo yInfo)
        {
            // Null sorts before any entry; equal priorities compare 0, so a sort gives no ordering
            // among them.
            if (xInfo == yInfo)
            {
                return 0;
            }
            if (yInfo == null)
            {
                return 1;
            }
            if (xInfo == null)
            {
                return -1;
            }
            var x = xInfo.NotificationPriority;
            var y = yInfo.NotificationPriority;

            return x.CompareTo(y);
        }
    }
}
