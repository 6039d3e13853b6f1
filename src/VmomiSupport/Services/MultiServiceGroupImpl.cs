/*
 * Groups several services into one federation. It keeps the list of participating services, builds
 * uuid-keyed maps of those services and of a search service for each one, and tells listeners when
 * services join or leave. Setting StartupService adds that service as a participant and hands it
 * to the nested SearchServiceManager. The manager creates the main search service on first use and
 * moves it to another connected participant when its own service logs out or fails login. Adding,
 * removing or replacing participants updates the uuid maps, the main search service's collection
 * and the listeners, in that order. ServiceEventArgsImpl carries an event type with an optional
 * error and message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using static Vmomi.ServiceDirectory;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using VpxClient.SSPI;
using EvteTo.VimServices;
using EvteTo.VimServices.Search;
using LoginSpec = EvteTo.VimServices.LoginSpec;
using VmomiSupport;
using VmomiSupport.Services;

namespace VmomiSupport.Services {
   
   /// <summary>
   /// The federation object: it registers itself with ServiceManager on construction and owns its
   /// participants, which are disposed along with it.
   /// </summary>
   internal class MultiServiceGroupImpl : MultiServiceGroupInternal, MultiServiceGroup2, IDisposable {
      /// <summary>
      /// Callback type that ForEachService applies to each participant.
      /// </summary>
      private delegate void Command(ServiceInternal service);

      /// <summary>
      /// Multicast listener field. Posted notifications read it only when they run, so a listener
      /// removed before then is not called.
      /// </summary>
      MultiServiceGroupListener _serviceAddRemoveListeners;
      /// <summary>
      /// Ordered participants. AddService skips duplicates, but the ParticipatingServices setter
      /// copies whatever array it is given.
      /// </summary>
      List<ServiceInternal> _participatingServices = new List<ServiceInternal>(1);
      /// <summary>
      /// Replaced as a whole through the internal DisconnectedServicesDuringLogin setter, never
      /// edited in place.
      /// </summary>
      List<ServiceInternal> _disconnectedServicesDuringLogin = new List<ServiceInternal>(1);
      /// <summary>
      /// Keyed by About.InstanceUuid. Services without a uuid never get an entry, so this count can
      /// stay below the participant count.
      /// </summary>
      readonly Map<string, ServiceInternal> _servicesByUuid = new Map<string, ServiceInternal>(1);
      /// <summary>
      /// One search service per participant uuid, built by CreateSearchServiceFor; the value may be
      /// null when the service has no web-service endpoint.
      /// </summary>
      readonly Map<string, EvteTo.VimServices.SearchService> _searchServicesByUuid =
         new Map<string, EvteTo.VimServices.SearchService>();
      readonly SearchServiceManager _searchServiceManager;

      ClientSpec _clientSpec = null;
      /// <summary>
      /// Null until StartupService is set. The TimeoutSecs getter and AddService read through it,
      /// so it must be set before other services are added.
      /// </summary>
      VcServiceInternal _startupService = null;

      ServiceEndpointArray _vimServiceEndpoints;

      /// <summary>
      /// The manager's constructor reads StartupService, which is still null here, so no event
      /// subscription happens until StartupService is set.
      /// </summary>
      internal MultiServiceGroupImpl() {
         ServiceManager.ServiceGroups.Add(this);
         _searchServiceManager = new SearchServiceManager(this);
      }

      ReadonlyClientSpec MultiServiceGroup.ClientSpec => ClientSpec;
      VmomiSupport.Service[] MultiServiceGroup.ParticipatingServices => _participatingServices.ToArray();

      // add/remove listeners
      public event MultiServiceGroupListener ServiceAddRemoveListeners {
         add {
            _serviceAddRemoveListeners += value;
            // Only the new listener is called, and at once, with every current participant marked
            // as added. Existing listeners are not called again.
            NotifyServicesAvailability(value, true);
         }
         remove {
            _serviceAddRemoveListeners -= value;
         }
      }

      public SearchService SearchService {
         get { return _searchServiceManager.SearchService; }
      }

      /// <summary>
      /// Returns the main search service when the uuid matches the manager's current service, the
      /// per-uuid search service when one is mapped, and null otherwise, including when the service
      /// has no uuid.
      /// </summary>
      public SearchService SearchServiceFor(VmomiSupport.Service service) {
         if (service.ServiceInstanceContent == null ||
             service.ServiceInstanceContent.About == null ||
             service.ServiceInstanceContent.About.InstanceUuid == null) {
            return null;
         }
         var serviceUuid = service.ServiceInstanceContent.About.InstanceUuid;
         // Reading ServicesByUuid first brings the uuid maps up to date with the participants.
         _ = ServicesByUuid;
         if (_searchServiceManager.Service.ServiceInstanceContent.About.InstanceUuid == serviceUuid) {
            return SearchService;
         } else if (_searchServicesByUuid.ContainsKey(serviceUuid)) {
            return _searchServicesByUuid[serviceUuid];
         }
         return null;
      }

      /// <summary>
      /// The getter reports the startup service's value. The setter pushes the value to every
      /// current participant but stores nothing itself.
      /// </summary>
      public int? TimeoutSecs {
         get { return _startupService.TimeoutSecs; }
         set {
            ForEachService(delegate(ServiceInternal service) {
               service.TimeoutSecs = value;
            });
         }
      }

      // accessors from MultiServiceGroup
      public VmomiSupport.Service[] ConnectedServices {
         get {
            var connectedServices = new List<VmomiSupport.Service>();
            ForEachService(delegate(ServiceInternal service) {
               if (service.Connected) {
                  connectedServices.Add(service);
               }
            });
            return connectedServices.ToArray();
         }
      }

      public VmomiSupport.Service[] DisconnectedServices {
         get {
            var disconnectedServices = new List<VmomiSupport.Service>();
            ForEachService(delegate(ServiceInternal service) {
               if (!service.Connected) {
                  disconnectedServices.Add(service);
               }
            });
            // Also includes services that dropped out during login, skipping any that are still
            // participants so none is listed twice.
            foreach (ServiceInternal service in DisconnectedServicesDuringLogin) {
               if (!_participatingServices.Contains(service)) { // check for duplicates
                  disconnectedServices.Add(service);
               }
            }
            return disconnectedServices.ToArray();
         }
      }

      ServiceInternal[] MultiServiceGroupInternal.DisconnectedServicesDuringLogin {
         get { return _disconnectedServicesDuringLogin.ToArray(); }
         // Copies the given array, so later changes to the caller's array have no effect here.
         set { _disconnectedServicesDuringLogin = new List<ServiceInternal>(value); }
      }

      public VmomiSupport.Service[] DisconnectedServicesDuringLogin {
         get { return _disconnectedServicesDuringLogin.ToArray(); }
      }

      public ClientSpec ClientSpec {
         get { return _clientSpec; }
         set { _clientSpec = value; }
      }

      public VcServiceInternal StartupService {
         get {
            return _startupService;
         }

         set {
            // Assigning the same instance again does nothing.
            if (_startupService != value) {
               _startupService = value;
               // This must run before AddService. OnServiceAddedOrRemoved reads SearchService,
               // which lazily builds the main search service for the manager's current service.
               _searchServiceManager.Service = _startupService;
               AddService(value);
               // The new startup service is passed on only when the search service also implements
               // SearchService2; otherwise a warning is traced.
               var searchService2 = SearchService as SearchService2;
               if (searchService2 != null) {
                  searchService2.StartupService = _startupService;
               } else {
                  Log.Trace("SearchService2 interface was null on SearchService during setting StartupService",
                            Log.TraceType.Warning);
               }
            }
         }
      }

      public ServiceInternal[] ParticipatingServices {
         get {
            return _participatingServices.ToArray();
         }
         set {
            List<ServiceInternal> added, removed;
            // Diffs the old and new lists as sets before the field is replaced.
            ComputeDifferences(_participatingServices, value, out added, out removed);
            // Replaced first so that AddServicesTo and the uuid rebuild below see the new list.
            _participatingServices = new List<ServiceInternal>(value);
            foreach (var service in removed) {
               UpdateServerUuidMap(service, false);
               if (SearchService != null) {
                  SearchService.ModifyServiceCollection(service, CollectionModifyType.REMOVE);
               }
            }

            // Only the main search service gets the new list. Removed services leave the uuid maps
            // above; additions are picked up by ServicesByUuid, which rebuilds lazily when counts differ.
            AddServicesTo(SearchService);
            // Removals are announced before additions. Each group is one event, and an empty group
            // posts nothing.
            NotifyServicesAvailability(removed, false);
            NotifyServicesAvailability(added, true);
         }
      }

      public ReadOnlyMap<string, ServiceInternal> ServicesByUuid {
         get {
            // Refresh the ServerUuidMap if the count is mismatching....
            if (_servicesByUuid.Count != _participatingServices.Count) {
               bool serviceShouldBeAdded = true;
               ForEachService(delegate(ServiceInternal service) {
                  UpdateServerUuidMap(service, serviceShouldBeAdded);
               });
            }
            return _servicesByUuid;
         }
      }

      public ServiceEndpointArray VimServiceEndpoints {
         get { return _vimServiceEndpoints; }
         set { _vimServiceEndpoints = value; }
      }

      /// <summary>
      /// A null callback passes no notifier. Otherwise the callback is wrapped in a SyncNotifier,
      /// and the endpoints are fetched through the startup service.
      /// </summary>
      public ServiceEndpointArray RefreshServiceEndpoints(NotifyHandler<ServiceEndpointArray> callback) {
         SyncNotifier<ServiceEndpointArray> syncNotifier = null;
         if (callback != null) {
            syncNotifier = new SyncNotifier<ServiceEndpointArray>();
            syncNotifier += callback;
         }

         return LoginUtils.RetrieveServiceEndpoints(_startupService, true, syncNotifier);
      }

      /// <summary>
      /// Null and already-present services are ignored. A new participant takes the startup
      /// service's timeout, so the startup service must already be set.
      /// </summary>
      public void AddService(ServiceInternal service) {
         if (service == null || _participatingServices.Contains(service)) {
            return;
         }
         _participatingServices.Add(service);
         service.TimeoutSecs = this.TimeoutSecs;

         OnServiceAddedOrRemoved(service, true);
      }

      /// <summary>
      /// Runs the remove path even when the service was not a participant, so the uuid maps, the
      /// search collection and the listeners are still told.
      /// </summary>
      public void RemoveService(ServiceInternal service) {
         if (service == null) {
            return;
         }
         _participatingServices.Remove(service);
         OnServiceAddedOrRemoved(service, false);
      }


      /// <summary>
      /// Iterates the live list, so a command must not add or remove participants.
      /// </summary>
      private void ForEachService(Command command) {
         if (command != null) {
            foreach (ServiceInternal service in _participatingServices) {
               command(service);
            }
         }
      }

      private ServiceAddRemoveEventArgs NewServiceAddRemoveEventArgs(VmomiSupport.Service service) {
         return new ServiceAddRemoveEventArgs {
            Federation = this,
            Services = new VmomiSupport.Service[] {service},
         };
      }

      /// <summary>
      /// Updates, in order, the uuid maps, the main search service's collection and the listeners.
      /// </summary>
      private void OnServiceAddedOrRemoved(ServiceInternal service, bool isServiceAdded) {
         if (service == null) {
            return;
         }
         UpdateServerUuidMap(service, isServiceAdded);
         if (SearchService != null) {
            SearchService.ModifyServiceCollection(service, (isServiceAdded ? CollectionModifyType.ADD : CollectionModifyType.REMOVE));
         }

         NotifyClientsOfServiceAddOrRemove(service, isServiceAdded);
      }

      /// <summary>
      /// A service without a uuid leaves both maps untouched.
      /// </summary>
      private void UpdateServerUuidMap(ServiceInternal service, bool isServiceAdded) {
         if (service.ServiceInstanceContent == null ||
             service.ServiceInstanceContent.About == null ||
             service.ServiceInstanceContent.About.InstanceUuid == null) {
            return;
         }

         var serviceUuid = service.ServiceInstanceContent.About.InstanceUuid;

         // Each map is guarded by its own lock, so the two updates do not happen as one step.
         lock (_servicesByUuid) {
            if (isServiceAdded) {
               _servicesByUuid[serviceUuid] = service;
            } else if (_servicesByUuid.ContainsKey(serviceUuid)) {
               _servicesByUuid.Remove(serviceUuid);
            }
         }

         lock (_searchServicesByUuid) {
            if (isServiceAdded) {
               // A search service is built only once per uuid. The cast means any added service
               // that has a uuid must be a VcServiceInternal.
               if (!_searchServicesByUuid.ContainsKey(serviceUuid)) {
                  var searchService = CreateSearchServiceFor((VcServiceInternal)service);
                  _searchServicesByUuid[serviceUuid] = searchService;
               }
            } else if (_searchServicesByUuid.ContainsKey(serviceUuid)) {
               _searchServicesByUuid.Remove(serviceUuid);
            }
         }
      }

      /// <summary>
      /// The event is posted to the service's own SyncContext, so listeners run there and not on
      /// the caller's thread.
      /// </summary>
      private void NotifyClientsOfServiceAddOrRemove(ServiceInternal service, bool isServiceAdded) {
         if (_serviceAddRemoveListeners ==  null || service == null) {
            return;
         }
         var syncContext = service.SyncContext;
         var args = NewServiceAddRemoveEventArgs(service);
         args.AreServicesAdded = isServiceAdded;
         syncContext.Post(delegate {
                             var listeners = _serviceAddRemoveListeners;
                             if (listeners != null) {
                                listeners(args);
                             }
                          }, null);
      }

      /// <summary>
      /// Convenience overloads that default to all participants or to all registered listeners.
      /// </summary>
      private void NotifyServicesAvailability(bool added) {
         NotifyServicesAvailability(_participatingServices, _serviceAddRemoveListeners, added);
      }

      private void NotifyServicesAvailability(List<ServiceInternal> services, bool added) {
         NotifyServicesAvailability(services, _serviceAddRemoveListeners, added);
      }

      private void NotifyServicesAvailability(MultiServiceGroupListener notifiee, bool added) {
         NotifyServicesAvailability(_participatingServices, notifiee, added);
      }

      private void NotifyServicesAvailability(
         List<ServiceInternal> services, MultiServiceGroupListener notifiee, bool added) {
         // Nothing is posted without a listener or for an empty list.
         if (notifiee == null || services.Count == 0) {
            return;
         }
         // The first service's context is used for the whole batch.
         var syncContext = services[0].SyncContext;
         var args = new ServiceAddRemoveEventArgs {
            Federation = this,
            Services = services.ToArray(),
            AreServicesAdded = added
         };
         syncContext.Post(delegate {
                             notifiee(args);
                          }, null);
      }

      /// <summary>
      /// Endpoints are fetched first because the login spec is built from the service's web-service
      /// endpoint.
      /// </summary>
      private SearchService CreateSearchServiceFor(VcServiceInternal service) {
         LoginUtils.EnsureEndpointsAvailableOnService(service);

         var searchServiceLoginSpec = SearchServiceManager.CreateSearchServiceLoginSpec(service);
         // if we fail here, return null, because currently SearchService (Webservice) may not be enabled in VC.
         if (searchServiceLoginSpec == null) {
            return null;
         }
         var searchService = EvteTo.VimServices.Search.Utils.NewSearchService(service, searchServiceLoginSpec);

         // A new search service starts out knowing every current participant.
         AddServicesTo(searchService);
         return searchService;
      }

      /// <summary>
      /// No SSPI package maps to TICKETSOURCE, NTLM maps to NTLM, and any other package maps to
      /// KERBEROS.
      /// </summary>
      private static LoginMethod ToSearchServiceLoginMethod(Credential.Package? sspiType) {
         if (sspiType == null) {
            return LoginMethod.TICKETSOURCE;
         }
         return (sspiType == Credential.Package.NTLM) ? LoginMethod.NTLM : LoginMethod.KERBEROS;
      }

      private void AddServicesTo(SearchService searchService) {
         if (searchService == null) {
            return;
         }
         ForEachService(delegate (ServiceInternal srvc) {
            searchService.ModifyServiceCollection(srvc, CollectionModifyType.ADD);
         });
      }

      /// <summary>
      /// Both outputs keep the order of their source list. Example: old [A, B] and new [B, C] give
      /// removed [A] and added [C].
      /// </summary>
      private static void ComputeDifferences(ICollection<ServiceInternal> oldList, ICollection<ServiceInternal> newList,
                                             out List<ServiceInternal> added, out List<ServiceInternal> removed) {
         added = new List<ServiceInternal>();
         removed = new List<ServiceInternal>();

         var oldSet = new Set<ServiceInternal>(oldList);
         var newSet = new Set<ServiceInternal>(newList);

         foreach (var oldService in oldList) {
            if (!newSet.Contains(oldService)) {
               removed.Add(oldService);
            }
         }

         foreach (var newService in newList) {
            if (!oldSet.Contains(newService)) {
               added.Add(newService);
            }
         }
      }

      /// <summary>
      /// The search service is disposed first. The list is then cleared before each former
      /// participant is disposed, without updating the maps or notifying listeners.
      /// </summary>
      public void Dispose() {
         _searchServiceManager.Dispose();
         var services = _participatingServices.ToArray();
         _participatingServices.Clear();
         foreach (var service in services) {
            ((IDisposable)service).Dispose();
         }
      }

      /// <summary>
      /// Owns the main search service and follows one service's events, so the search service can
      /// move when that service drops.
      /// </summary>
      private class SearchServiceManager : IDisposable {
         VcServiceInternal _service;
         SearchService _searchService;
         readonly MultiServiceGroupImpl _serviceGroup;

         public SearchService SearchService {
            get {
               // A null result is not cached, so each read retries until creation succeeds.
               if (_searchService == null) {
                  _searchService = _serviceGroup.CreateSearchServiceFor(_service);
               }
               return _searchService;
            }
         }
         public VcServiceInternal Service {
            get { return _service; }
            set { SetupService(value); }
         }

         public SearchServiceManager(MultiServiceGroupImpl serviceGroup) {
            _serviceGroup = serviceGroup;
            SetupService(_serviceGroup.StartupService);
         }

         /// <summary>
         /// Reacts only to LoginFailed and LoggedOut, and only when a search service exists and its
         /// current service is disconnected.
         /// </summary>
         private void OnServiceEvents(ServiceEventArgs args) {
            switch (args.EventType) {
               case ServiceEventType.LoginFailed:
               case ServiceEventType.LoggedOut:
                  // Redirect _searchService to a different service if current service disconnects and one exists.
                  if (_searchService != null && !_service.Connected) {
                     // If no other connected participant exists, the search service stays attached
                     // to the disconnected one.
                     VcServiceInternal service = GetAnyConnectedService();
                     if (service != null && _service != service) {
                        // since this service shouldn't be disconnected anymore, we should detach from its event listeners.
                        SetupService(service);
                        // _service now refers to the newly chosen service.
                        RedirectSearchServiceTo(_service);
                     }
                  }
                  break;
            }
         }

         /// <summary>
         /// Picks the first connected VcServiceInternal in participant order.
         /// </summary>
         private VcServiceInternal GetAnyConnectedService() {
            foreach (var srvc in _serviceGroup.ParticipatingServices) {
               var service = srvc as VcServiceInternal;
               if (service != null && service.Connected) {
                  return service;
               }
            }
            return null;
         }

         /// <summary>
         /// Ignores null. Moving the event subscription means the manager only ever listens to one
         /// service.
         /// </summary>
         private void SetupService(VcServiceInternal service) {
            if (service == null) {
               return;
            }
            if (_service != service) {
               // Remove the event handler if this service is already set in a SearchServiceManager.
               if (_service != null) {
                  _service.EventListeners -= OnServiceEvents;
               }
               _service = service;
               _service.EventListeners += OnServiceEvents;
            }
         }

         /// <summary>
         /// If the new service has no web-service endpoint, no redirect happens, although the event
         /// subscription has already moved.
         /// </summary>
         private void RedirectSearchServiceTo(VcServiceInternal service) {
            LoginUtils.EnsureEndpointsAvailableOnService(service);
            var searchServiceLoginSpec = CreateSearchServiceLoginSpec(service);
            if (searchServiceLoginSpec != null) {
               _searchService.RedirectTo(service, searchServiceLoginSpec);
            }
         }

         /// <summary>
         /// The URL comes from the endpoint. The login method comes from the connection's SSPI
         /// package, and the Kerberos SPN is copied when the connection info is a
         /// LoginSpecInternal2.
         /// </summary>
         private static LoginSpec CreateSearchServiceLoginSpecInternal(ServiceInternal service, ServiceEndpoint webServiceEndpoint) {
            var searchServiceLoginSpec = new LoginSpec();
            searchServiceLoginSpec.WebServicesUrl = webServiceEndpoint.Url;
            searchServiceLoginSpec.LoginMethod = ToSearchServiceLoginMethod(service.ConnectionInfo.SspiCredentialType);

            // If VCS-SSPI or Windows authentication is not enabled, we use authenticated sessionNumber to agreement
            if (searchServiceLoginSpec.LoginMethod == LoginMethod.TICKETSOURCE) {
               // The ticket source uses the session manager of the startup service of the group
               // that owns this service, plus the endpoint's Key.
               var serviceImpl = (MultiServiceGroupInternal)ServiceManager.MultiServiceGroupFor(service);
               var sessionManager = serviceImpl.StartupService.ServiceInstanceContent.SessionManager;
               var clientCertThumPrint = webServiceEndpoint.Key;
               searchServiceLoginSpec.AuthenticationTicketSource = new AuthenticationTicketSource(sessionManager, clientCertThumPrint);
            }

            if (service.ConnectionInfo is LoginSpecInternal2) {
               searchServiceLoginSpec.SspiKerberosSPN = ((LoginSpecInternal2)service.ConnectionInfo).SspiKerberosSPN;
            }
            return searchServiceLoginSpec;
         }

         /// <summary>
         /// Returns null when ServiceManager has no web-service endpoint for the service. Callers
         /// treat that as search being unavailable.
         /// </summary>
         public static LoginSpec CreateSearchServiceLoginSpec(VcServiceInternal service) {
            ServiceEndpoint webServiceEndpoint = ServiceManager.WebServiceEndpointFor(service);
            if (webServiceEndpoint == null) {
               return null;
            }
            var searchServiceLoginSpec = CreateSearchServiceLoginSpecInternal(service, webServiceEndpoint);
            return searchServiceLoginSpec;
         }

         /// <summary>
         /// Safe to call twice: the field is cleared, so a second call does nothing and a later
         /// SearchService read would build a new one.
         /// </summary>
         public void Dispose() {
            if (_searchService != null) {
               ((IDisposable)_searchService).Dispose();
               _searchService = null;
            }
         }
      }
   }

   /// <summary>
   /// Event payload for service events. Each constructor sets the type plus either an error or a
   /// message, and Service is assigned afterwards.
   /// </summary>
   internal class ServiceEventArgsImpl : ServiceEventArgsInternal, ServiceEventArgs {
      Service _service;
      ServiceEventType _eventType;
      Exception _error;
      string _message;

      public ServiceEventArgsImpl(ServiceEventType eventType) {
         _eventType = eventType;
      }

      public ServiceEventArgsImpl(ServiceEventType eventType, Exception error) {
         _eventType = eventType;
         _error = error;
      }

      public ServiceEventArgsImpl(ServiceEventType eventType, String message) {
         _eventType = eventType;
         _message = message;
      }

      public Service Service {
         get { return _service; }
         set { _service = value; }
      }

      public ServiceEventType EventType {
         get { return _eventType; }
         set { _eventType = value; }
      }

      [Optional]
      public String Message {
         // Falls back to the error's message when no message was set or it is empty.
         get { return string.IsNullOrEmpty(_message) && _error != null ? _error.Message : _message; }
         set { _message = value; }
      }

      [Optional]
      public Exception Error {
         get { return _error; }
         set { _error = value; }
      }
   }
}
