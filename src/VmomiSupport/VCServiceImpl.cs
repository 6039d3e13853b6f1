/*
 * Connects a client to a management server, logs in, and keeps the session alive and reconnecting.
 * Login chooses one of three paths: a session ticket, an SSPI challenge-response exchange, or user
 * name and password. Every path ends in PostLogin, which wires up the catalog, inventory,
 * managers, update filters and keep-alive ping. Connection and login progress live as bit flags in
 * _serviceState, and BeforeNotifyClient uses them to rewrite or swallow connection events and to
 * drive automatic re-login from a saved login spec. The expected order is EstablishConnection or
 * Login first, then InitVmomi; Logout calls Reinitialize, so a later Login starts from fresh
 * managers. Host product specs for distributed switches are fetched once on a background delegate,
 * guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using VBase = VirtualInfrastructure;
using VpxClient.SSPI;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Localization;
using VirtualInfrastructure.MetaData;
using VmomiSupport.ManagedEntityServices;
using VmomiSupport.Services;
using VirtualInfrastructure.Utils;
using VmomiSupport.Permissions;
using VmomiSupport.Certificate;
using VmomiSupport.MetaTypes;

namespace VmomiSupport
{
   /// <summary>
   /// Many members dereference _serviceContent, which is set only after InitializeTransport
   /// succeeds and is nulled again in OnDisposing.
   /// </summary>
   internal sealed class VcServiceImpl : BaseService, VcServiceInternal
   {
      #region Construct and destruct

      /// <summary>
      /// Waits for topology by default, by passing true to the two-argument constructor.
      /// </summary>
      public VcServiceImpl(VBase.ClientSpec client) : this(client, true) { }

      /// <summary>
      /// mWaitForTopology must be assigned before Reinitialize, because Reinitialize passes it to
      /// the new InventoryDataImpl.
      /// </summary>
      public VcServiceImpl(VBase.ClientSpec client, bool waitForTopology) : base(client)
      {
         // Set before any login so that ticket acquisition gets 60 (1 * 60) instead of the default
         // timeout.
         MethodTimeouts[MetaTypes.Vmomi.SessionManager.AcquireSessionTicket] = TIMEOUT_1_MINUTE;
         mWaitForTopology = waitForTopology;
         _taskMetaData = new VBase.MetaData.TaskImpl(this);
         // Builds the inventory and the manager objects; the same method runs again after every
         // Logout.
         Reinitialize();
         _sslSettings = new SSLSettingsImpl(this);
      }

      #endregion

      #region Object methods
      /// <summary>
      /// Returns the server URL once connection info exists, otherwise falls back to the base
      /// description.
      /// </summary>
      public override string ToString()
      {
         if (ConnectionInfo != null)
         {
            return ConnectionInfo.Url.ToString();
         }
         return base.ToString();
      }
      #endregion

      #region VcServiceInternal Members

      /// <summary>
      /// A null backing field is replaced with a cached empty array on read, so callers never see
      /// null even after the setter was given null.
      /// </summary>
      public Vmomi.ServiceDirectory.ServiceEndpoint[] VimEndpoints
      {
         get
         {
            if (_vimEndpoints == null)
            {
               _vimEndpoints = new Vmomi.ServiceDirectory.ServiceEndpoint[0];
            }
            return _vimEndpoints;
         }
         set
         {
            _vimEndpoints = value;
         }
      }

      public VBase.MetaData.Task TaskMetaData { get { return _taskMetaData; } }
      
      public override Vmomi.InternalServiceInstanceContent InternalContent
      {
         get { return _internalContent; }
      }
      #endregion

      #region Members

      #region VcService Members
      /// <summary>
      /// LogoutInternal forces this to false, and AttemptReLogin refuses to run while it is false,
      /// so it must be set again after a logout for re-login to work.
      /// </summary>
      public bool AutoRelogin
      {
         get { return _autoReloginEnabled; }
         set { _autoReloginEnabled = value; }
      }

      public VBase.PrivilegeIds PrivilegeIDs
      {
         get { return _privilegeIds; }
      }

      /// <summary>
      /// Stays TimeSpan.Zero until OnServerTimeReturn succeeds; a positive value means the local
      /// clock is ahead of the server.
      /// </summary>
      public TimeSpan ServerTimeSkew
      {
         get { return _serverTimeSkew; }
      }

      /// <summary>
      /// Filled by OnPerformanceCountersReturn and keyed by counter key; a map supplied through the
      /// setter is merged into rather than replaced by later results.
      /// </summary>
      public IDictionary<int, Vmomi.PerformanceManager.CounterInfo> PerformanceCounters
      {
         get { return _perfCounters; }
         set { _perfCounters = value; }
      }

      /// <summary>
      /// Defaults to 902 unless a caller assigns another port.
      /// </summary>
      public int AuthDPort
      {
         get { return _authDPort; }
         set { _authDPort = value; }
      }

      /// <summary>
      /// Created once per instance and not recreated by Reinitialize; InitVmomi calls Initialize on
      /// it, which makes server calls.
      /// </summary>
      private VBase.VimDescriptions _entityDescriptions = new VBase.VimDescriptionsImpl();
      /// <summary>
      /// Exposes the shared descriptions object; it holds data only after InitVmomi has initialized
      /// it.
      /// </summary>
      public VBase.VimDescriptions EntityDescriptions
      {
          get
          {
              return _entityDescriptions;
          }
      }

      public Vmomi.UserSession CurrentSession { get { return _currentSession; } }

      public override PermissionsManager PermissionsManager
      {
         get { return _permissionsManager; }
      }

      public override ManagedEntityTagsManager ManagedEntityTagsManager
      {
         get { return _tagsManager; }
      }

      public override VMFTConfigDataManager VMFTConfigDataManager
      {
         get { return _vmFTConfigDataManager; }
      }

      public override AlarmDataManager AlarmsDataManager
      {
         get { return _alarmsDataManager; }
      }

      public override ContainerViewRepository ContainerViewRepository
      {
         get { return _containerViewRepository; }
      }

      public override Vmomi.ServiceInstanceContent ServiceInstanceContent
      {
         get { return _serviceContent; }
      }

      /// <summary>
      /// Blocks the caller until the catalog has finished loading; returns null before the first
      /// PostLogin. CatalogManagerNoWait gives the same object without waiting.
      /// </summary>
      public override VBase.CatalogManager CatalogManager
      {
         get
         {
            if (_catalogManager != null)
            {
               ((VBase.Localization.CatalogManagerImpl)_catalogManager).WaitForLoad();
            }
            return _catalogManager;
         }
      }

      /// <summary>
      /// True only when the base transport is connected and the LoggedIn flag is also set, so a
      /// connected but logged-out service reports false.
      /// </summary>
      public override bool Connected
      {
         get { return base.Connected && ServiceStateContains(ServiceStates.LoggedIn); }
      }

      public override InventoryData Inventory
      {
         get { return _inventory; }
      }

      public SSLSettings SSLSettings
      {
         get { return _sslSettings; }
      }

      public Vmomi.ServiceInstance ServiceInstance { get { return _serviceInstance; } }

      /// <summary>
      /// Loaded lazily on first read. When the server has a custom fields manager, the first read
      /// also registers an update filter, so OnUpdates later replaces the cached array.
      /// Reinitialize resets the cache to null, so the next read reloads it and subscribes again.
      /// </summary>
      public Vmomi.CustomFieldsManager.FieldDefArray CustomFields
      {
         get
         {
            // Implement lazy load
            if (_customFields == null)
            {
               // A server without a custom fields manager gets a cached empty array and no filter,
               // so this branch runs only once per Reinitialize.
               if (_serviceContent.CustomFieldsManager == null)
               {
                  _customFields = new Vmomi.CustomFieldsManager.FieldDefArray(0);
               }
               else
               {
                  _customFields = _serviceContent.CustomFieldsManager.GetField();
                  CreateCustomFieldsFilter(UpdatesManager, _serviceContent.CustomFieldsManager, OnUpdates);
               }
            }
            return _customFields;
         }
      }

      /// <summary>
      /// Starts the fetch if needed, waits for any running fetch to finish, then returns a copy
      /// taken under the lock. The result is an empty array for single-host inventories, servers
      /// without a switch manager, or a failed fetch.
      /// </summary>
      public Vmomi.Dvs.HostProductSpecArray HostProductSpecsForDvs
      {
         get
         {
            FetchHostProductSpec();

            // Copied to a local first, because the completion callback sets the field back to
            // null, possibly while this thread is about to wait on it.
            IAsyncResult asyncResult = _fetchProductSpecAsyncResult;
            if (asyncResult != null)
            {
               // Block until this thread is released by main worker thread or other callers.
               asyncResult.AsyncWaitHandle.WaitOne();
            }
            Vmomi.Dvs.HostProductSpecArray hostProductSpecsForDvs = null;
            // The clone is taken under the same lock that the background fetch uses to publish, so
            // the copy is never made from an array that is being swapped.
            lock (_fetchProductSpecSyncObj)
            {
               if (_hostProductSpecsForDvs != null)
               {
                  // Return duplicate to prevent multi-thread issue..
                  hostProductSpecsForDvs = _hostProductSpecsForDvs.ValueClone() as Vmomi.Dvs.HostProductSpecArray;
               }
            }

            // Callers always get an array; null here means nothing has been stored yet.
            return hostProductSpecsForDvs ?? new Vmomi.Dvs.HostProductSpecArray(0);
         }
      }

      public override EvcDataManager EvcDataManager
      {
         get
         {
            return _evcManager;
         }
      }

      public VcExtensionManager VcExtensionManager { get { return _vcExtensionManager; } }

      [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
      public void FetchHostProductSpec()
      {
         // A cheap check without the lock; it is repeated under the lock below. Once an array is
         // stored, no further fetch happens until Reinitialize clears it. Single-host inventories
         // never fetch.
         if (Inventory.IsSingleHost || _hostProductSpecsForDvs != null || _fetchProductSpecAsyncResult != null)
         {
            return;
         }

         lock (_fetchProductSpecSyncObj)
         {
            // Second check inside the lock, so two threads racing past the first check start only
            // one fetch.
            if (_hostProductSpecsForDvs != null || _fetchProductSpecAsyncResult != null)
            {
               return;
            }

            FetchHostProductSpecDelegate fetchHostProductSpec = FetchHostProductSpec;
            // BeginInvoke runs the private overload on a thread-pool thread. The completion
            // callback calls EndInvoke so that exceptions from the server queries surface there;
            // it logs them and then clears the async result under the lock. That lets a later call
            // retry whenever no array was stored.
            _fetchProductSpecAsyncResult = fetchHostProductSpec.BeginInvoke(
               _serviceContent,
               delegate(IAsyncResult asyncResult)
               {
                  try
                  {
                     if (asyncResult != null)
                     {
                        fetchHostProductSpec.EndInvoke(asyncResult);
                     }
                  }
                  catch (Exception ex)
                  {
                     Log.Trace(ex);
                  }
                  finally
                  {
                     lock (_fetchProductSpecSyncObj)
                     {
                        _fetchProductSpecAsyncResult = null;
                     }
                  }
               },
               null);
         }
      }

      /// <summary>
      /// Delegate type for running the private fetch overload through BeginInvoke.
      /// </summary>
      private delegate void FetchHostProductSpecDelegate(Vmomi.ServiceInstanceContent serviceContent);

      /// <summary>
      /// Builds one flat array. For each supported switch product spec it asks the server for
      /// compatible host specs and appends every non-null entry. When there is no content or no
      /// switch manager, it returns without storing anything, so the field stays null and later
      /// calls try again. Query faults propagate to EndInvoke in the completion callback.
      /// </summary>
      private void FetchHostProductSpec(Vmomi.ServiceInstanceContent serviceContent)
      {
         Vmomi.Dvs.HostProductSpecArray hostProductSpecsForDvs = new Vmomi.Dvs.HostProductSpecArray();
         Vmomi.Dvs.DistributedVirtualSwitchManager dvSwitchManager = null;
         if (serviceContent != null)
         {
            dvSwitchManager = serviceContent.DvSwitchManager;
         }

         if (dvSwitchManager == null)
         {
            return;
         }

         Vmomi.Dvs.ProductSpecArray productSpecs = dvSwitchManager.QuerySupportedSwitchSpec();
         if (productSpecs != null)
         {
            foreach (Vmomi.Dvs.ProductSpec productSpec in productSpecs)
            {
               if (productSpec != null)
               {
                  Vmomi.Dvs.HostProductSpecArray specsForProductVersion = dvSwitchManager.QueryCompatibleHostSpec(productSpec);
                  if (specsForProductVersion != null)
                  {
                     foreach (Vmomi.Dvs.HostProductSpec hostProductSpecForDvs in specsForProductVersion)
                     {
                        if (hostProductSpecForDvs != null)
                        {
                           hostProductSpecsForDvs.Append(hostProductSpecForDvs);
                        }
                     }
                  }
               }
            }
         }

         // The array is fully built before it is published under the lock, so readers never see a
         // partly filled array.
         lock (_fetchProductSpecSyncObj)
         {
            _hostProductSpecsForDvs = hostProductSpecsForDvs;
         }
      }

      /// <summary>
      /// The stored handlers are attached to each new login worker in StartLogin. Delegates are
      /// immutable, so handlers added after StartLogin do not reach a worker that is already
      /// running.
      /// </summary>
      public event VBase.LoginProgressChangedEventHandler LoginProgressChanged
      {
         add { _loginProgressHandler += value; }
         remove { _loginProgressHandler -= value; }
      }

      [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
      private void Reinitialize()
      {
         _inventory = new InventoryDataImpl(mWaitForTopology);
         _permissionsManager = new ManagerImpl();
         _tagsManager = new TagsManagerImpl();
         _vmFTConfigDataManager = new VMFTConfigDataManagerImpl();
         _alarmsDataManager = new AlarmsDataManagerImpl();
         _containerViewRepository = new ContainerViewRepositoryImpl();
         _vcExtensionManager = new VcExtensionManager();

         _inventory.Service = this;
         _permissionsManager.Service = this;
         _tagsManager.Service = this;
         _vmFTConfigDataManager.Service = this;
         _alarmsDataManager.Service = this;

         _customFields = null;
         // Cleared under the fetch lock so it cannot interleave with a background fetch that is
         // publishing its result.
         lock (_fetchProductSpecSyncObj)
         {
            _hostProductSpecsForDvs = null;
         }
         _vcExtensionManager.Service = this;
      }

      /// <summary>
      /// Throws when the calling thread has no SynchronizationContext. Otherwise it wires the
      /// completion handler and every progress handler registered so far onto a new worker,
      /// converts the spec, starts the asynchronous login and returns the worker to the caller.
      /// </summary>
      public VBase.LoginWorker StartLogin(VBase.LoginSpec loginSpec, VBase.LoginCompletedEventHandler OnLoginCompleted,
         bool enableProfiling)
      {
         if (SynchronizationContext.Current == null)
         {
            throw new Exception("No valid sync-context set for this thread!");
         }
         VBase.LoginWorkerImpl loginWorker = new VBase.LoginWorkerImpl(new VBase.LoginMain(this){ProfilerOn = enableProfiling});
         loginWorker.RunWorkerCompleted += OnLoginCompleted;
         loginWorker.ProgressChanged += _loginProgressHandler;
         // Conversion may set SSPI settings for pass-through authentication, and it reads
         // _serviceContent when that is already available.
         VBase.LoginSpecInternal2 loginSpecInternal2 = ToLoginSpecInternal2(loginSpec);
         loginWorker.LoginAsync(loginSpecInternal2);
         return loginWorker;
      }

      /// <summary>
      /// Runs post-login setup in a fixed order: an async server time request, synchronous entity
      /// description loading, EVC setup, an async performance counter request, inventory
      /// activation, timeouts and the switch spec fetch. Any exception skips the remaining steps
      /// and is passed to callback. With a null callback, as AttemptReLogin uses, the exception is
      /// swallowed.
      /// </summary>
      public void InitVmomi(VBase.ErrorHandler callback)
      {
         try
         {
            // Time Diff measurement
            _serviceInstance.CurrentTime(OnServerTimeReturn);

            _entityDescriptions.Initialize(this); //Invokes hit the server here.

            // EVC
            _evcManager.Initialize(_serviceInstance);

            // Performance Manager
            _serviceContent.PerfManager.GetPerfCounter(OnPerformanceCountersReturn);

            // Create the local inventory
#pragma warning disable 618
            InitializeHandler initializeHandler = new InitializeHandler(callback, this);
            // The one-shot handler unsubscribes itself on the first inventory event and forwards
            // that event's error to callback.
            Inventory.InventoryEvent += new InventoryEventHandler(initializeHandler.Handler);
#pragma warning restore 618
            // Must come after the handler is attached, so the handler cannot miss the first
            // inventory event.
            Inventory.Activated = true;

            // A new privilege id set is created on every InitVmomi call, including re-login.
            _privilegeIds = new VBase.PrivilegeIdsImpl();

            // Attaches the update retrieval error handler defined below.
            UpdatesManager.OnUpdateRetrievalError += OnUpdatesMgrError;

            // Populate HostProductSpec for Dvs which used to create Dv switch when user is creating it by new wizard
            FetchHostProductSpec();

            // Applied after the other initialization steps, so an exception in any earlier step
            // leaves these per-method timeouts unset.
            SetTimeouts();
         }
         catch (Exception ex)
         {
            if (callback != null)
            {
               callback(ex);
            }
         }
      }

      /// <summary>
      /// Subscribed in InitVmomi and takes no action on the error it receives.
      /// </summary>
      private static void OnUpdatesMgrError(Exception e)
      {
      }

      /// <summary>
      /// Per-method timeout overrides. The values are 180, 1200 and 3600 (3 * 60, 20 * 60 and 60 *
      /// 60), keyed by method metadata. Any method not listed uses the default timeout, which
      /// OnUpdates may change.
      /// </summary>
      private void SetTimeouts()
      {
         MethodTimeouts[MetaTypes.Vmomi.UserDirectory.RetrieveUserGroups] = TIMEOUT_20_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.VirtualMachine.CreateSnapshot] = TIMEOUT_20_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.DistributedVirtualSwitch.FetchPorts] = TIMEOUT_20_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.DistributedVirtualSwitch.Reconfigure] = TIMEOUT_20_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.DistributedVirtualSwitch.RefreshPortState] = TIMEOUT_20_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.Dvs.DistributedVirtualPortgroup.Reconfigure] = TIMEOUT_20_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.EnvironmentBrowser.QueryConfigTarget] = TIMEOUT_3_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.Event.EventManager.CreateCollector] = TIMEOUT_60_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.Host.NetworkSystem.UpdateNetworkConfig] = TIMEOUT_3_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.Host.NetworkSystem.AddServiceConsoleVirtualNic] = TIMEOUT_3_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.Host.NetworkSystem.AddVirtualNic] = TIMEOUT_3_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.Host.NetworkSystem.UpdateServiceConsoleVirtualNic] = TIMEOUT_3_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.SessionManager.LoginBySSPI] = TIMEOUT_2_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.Host.NetworkSystem.RemovePortGroup] = TIMEOUT_3_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.Option.OptionManager.UpdateValues] = TIMEOUT_3_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.Host.ActiveDirectoryAuthentication.JoinDomain] = TIMEOUT_20_MINUTE;
         MethodTimeouts[MetaTypes.Vmomi.Profile.Host.HostProfile.Execute] = TIMEOUT_3_MINUTE;

         SetHostSytemTimeouts();
      }

      private void SetHostSytemTimeouts()
      {
         // Host operations take different amount of time depending on storage type
         // We have no idea about the target type in advance, so need to set timeouts for all storage methods
         SetTimeoutForVmodlType( typeof(Vmomi.Host.StorageSystem), TIMEOUT_20_MINUTE );
         SetTimeoutForVmodlType( typeof(Vmomi.Host.DatastoreSystem), TIMEOUT_20_MINUTE );
         SetTimeoutForVmodlType( typeof(Vmomi.Host.DiagnosticSystem), TIMEOUT_20_MINUTE );
         MethodTimeouts[MetaTypes.Vmomi.Host.HealthStatusSystem.ResetSystemHealthInfo] = TIMEOUT_20_MINUTE;
      }

      /// <summary>
      /// Computes skew as local now minus server time after converting the server time to local.
      /// For example, a local clock at 10:00:05 and a server at 10:00:00 give plus five seconds. On
      /// error the fault is logged and the previous skew is kept.
      /// </summary>
      private void OnServerTimeReturn(VBase.MethodInvocation method)
      {
         if (method.Error == null)
         {
            DateTime dateTime = (DateTime)method.ReturnValue;
            dateTime = dateTime.ToLocalTime();
            _serverTimeSkew = DateTime.Now.Subtract(dateTime);
         }
         else
         {
            Log.Trace(method.Error);
         }
      }

      /// <summary>
      /// Merges the server's counters into _perfCounters by key, so a later duplicate key
      /// overwrites an earlier entry. Errors are only logged. A null result still guarantees a
      /// non-null, possibly empty map.
      /// </summary>
      private void OnPerformanceCountersReturn(VBase.PropertyInvocation property)
      {
         if (property.Error != null)
         {
            Log.Trace(property.Error);
            return;
         }
         Vmomi.PerformanceManager.CounterInfoArray perfCounters = (Vmomi.PerformanceManager.CounterInfoArray)property.ReturnValue;
         VIDebug.Assert(perfCounters != null && perfCounters.Count > 0,
            "No performance counters returned from the server");
         if (perfCounters == null)
         {
            if (_perfCounters == null)
            {
               _perfCounters = new Map<int, Vmomi.PerformanceManager.CounterInfo>();
            }
            return;
         }

         if (_perfCounters == null)
         {
            // Sized to the returned count only when no map exists yet; an existing map is kept and
            // merged into.
            _perfCounters = new Map<int, Vmomi.PerformanceManager.CounterInfo>(perfCounters.Count);
         }

         foreach (Vmomi.PerformanceManager.CounterInfo counter in perfCounters)
         {
            _perfCounters[counter.Key] = counter;
         }
      }

      /// <summary>
      /// The boolean result and the possibly replaced args go back to the base class. The cases
      /// below treat false as swallowing the event. Each case updates the _serviceState flags, and
      /// other code checks those flags to avoid re-entering re-login or logout.
      /// </summary>
      protected override bool BeforeNotifyClient(ref ServiceEventArgsInternal args)
      {
         switch (args.EventType)
         {
            // Only records the drop; the event is still passed on.
            case ServiceEventType.ConnectionDropped:
               EnterLeaveServiceState(ServiceStates.ConnectionDropped, null);
               return true;

            // Marks the restore as in progress while a synchronous ping runs. A ConnectionBroken
            // handled during that window therefore returns false instead of rewriting the event.
            case ServiceEventType.ConnectionRestored:
               EnterLeaveServiceState(ServiceStates.RestoringConnection, ServiceStates.ConnectionDropped);
               TryVmomiPing();
               EnterLeaveServiceState(null, ServiceStates.RestoringConnection);
               // When the ping did not leave the service both connected and logged in, the restore
               // event is swallowed.
               if (Connected)
               {
                  VmomiSupport.Services.MultiServiceGroupInternal group = (VmomiSupport.Services.MultiServiceGroupInternal)MultiServiceGroup;
                  if (group == null) { return true; }
                  List<VmomiSupport.Services.ServiceInternal> services = new List<VmomiSupport.Services.ServiceInternal>(group.ParticipatingServices);
                  // A service missing from the group's participants is added back and the event is
                  // swallowed; it is passed on when the service was already participating or has
                  // no group.
                  if (!services.Contains(this))
                  {
                     services.Add(this);
                     group.ParticipatingServices = services.ToArray();
                     return false;
                  }
                  return true;
               }
               return false;

            // Skips re-login while one is already running or a logout is in progress;
            // AttemptReLogin calls Login, which can raise further connection events.
            case ServiceEventType.ConnectionBroken:
            {
               if (ServiceStateContains(ServiceStates.ReLoggingIn | ServiceStates.LoggingOut))
               {
                  return false;
               }
               // Captured before the flags change, because the next line clears ConnectionDropped.
               bool wasPreviouslyDropped = ServiceStateContains(ServiceStates.ConnectionDropped);
               EnterLeaveServiceState(ServiceStates.ReLoggingIn, ServiceStates.LoggedIn | ServiceStates.ConnectionDropped);
               // Runs synchronously on this thread. It succeeds only when auto-relogin is enabled
               // and a reusable spec was saved.
               bool reloginSucceeded = AttemptReLogin();
               EnterLeaveServiceState(null, ServiceStates.ReLoggingIn);

               if (!reloginSucceeded)
               {
                  // A failed re-login leaves LoggedIn cleared, so Connected now reports false.
                  return true; // Cancel internal state management in base class  
               }
               if (ServiceStateContains(ServiceStates.RestoringConnection))
               {
                  return false;
               }

               // A successful re-login is reported as ConnectionRestored when the connection had
               // earlier been reported dropped, and as ConnectionReestablished otherwise.
               args = wasPreviouslyDropped ? new ServiceEventArgsImpl(ServiceEventType.ConnectionRestored) :
                  new ServiceEventArgsImpl(ServiceEventType.ConnectionReestablished);
               return true;
            }
         }
         return true;
      }

      /// <summary>
      /// Wraps a plain connection spec in a LoginSpec when needed. It calls the base
      /// EstablishConnection directly, which avoids re-entering the override below. It then makes
      /// three synchronous server calls to load the service instance, its content and its internal
      /// content.
      /// </summary>
      public void InitializeTransport(VBase.ConnectionSpec cnxSpec)
      {
         VBase.LoginSpec loginSpec;
         if (cnxSpec is VBase.LoginSpec)
         {
            loginSpec = (VBase.LoginSpec)cnxSpec;
         }
         else
         {
            loginSpec = new VBase.LoginSpecImpl(cnxSpec);
         }
         VBase.LoginSpecInternal2 loginSpecInternal2 = ToLoginSpecInternal2(loginSpec);
         base.EstablishConnection(loginSpecInternal2);
         _serviceInstance = ManagedObjects.GetObject<Vmomi.ServiceInstance>("ServiceInstance");
         _serviceContent = _serviceInstance.RetrieveContent();
         _internalContent = _serviceInstance.RetrieveInternalContent();
      }

      /// <summary>
      /// Rejects a null spec. Transport setup runs only when the service instance or content is
      /// missing, which AttemptReLogin forces by nulling _serviceInstance. A spec carrying a cookie
      /// reuses an existing server session, so PostLogin runs here and Login later returns false.
      /// </summary>
      public override void EstablishConnection(VBase.ConnectionSpec cnxSpec)
      {
         if (cnxSpec == null)
         {
            throw new ArgumentNullException("cnxSpec", "Connection spec not correctly assigned");
         }
         if (_serviceInstance == null || _serviceContent == null)
         {
            InitializeTransport(cnxSpec);
         }
         ServerUuid = _serviceContent.About.InstanceUuid;
         UpdatesManager.PropertyCollector = _serviceContent.PropertyCollector;
         // The map is rebuilt only when the transport's map is the concrete ManagedObjectMap type;
         // other map types are left as they are.
         VBase.ManagedObjectMap mom = Transport.ManagedObjectMap as VBase.ManagedObjectMap;
         if (mom != null)
         {
            mom.Rebuild();
         }
         if (cnxSpec.Cookie != null)
         {
            PostLogin();
         }
         // Set last, after all setup steps have succeeded; Login checks this flag to skip
         // reconnecting.
         EnterLeaveServiceState(ServiceStates.ConnectionEstablished, null);
      }

      /// <summary>
      /// Asynchronous: asks the server for a new property collector. On error the handler receives
      /// null. On success the new manager is enabled, tracked so EnableManagers and DisableManagers
      /// toggle it, and discarded by AttemptReLogin.
      /// </summary>
      public override void CreateUpdatesManager(VBase.NotifyHandler<VBase.UpdatesManager2> handler)
      {
         _serviceContent.PropertyCollector.CreatePropertyCollector(
            delegate(VBase.MethodInvocation mi)
            {
               if (mi.Error != null)
               {
                  Log.Trace(mi.Error);
                  handler.Invoke(null);
                  return;
               }
               VBase.UpdatesManagerInternal umi = new VBase.Updates.ManagerImpl(this, false);
               umi.PropertyCollector = mi.ReturnValue as Vmomi.Core.PropertyCollector;
               umi.Enabled = true;
               _secondaryUpdatesManagers.Add(umi);
               handler.Invoke((VBase.UpdatesManager2)umi);
            }
         );
      }

      /// <summary>
      /// Logs out of the server session before the base class tears down the transport.
      /// </summary>
      protected override void TerminateConnection()
      {
         LogoutInternal();
         base.TerminateConnection();
      }

      /// <summary>
      /// Connects first when not yet connected. It returns false when a session already exists, for
      /// example one reused through a cookie during EstablishConnection, or when content is
      /// missing. Otherwise it picks the login path in this order: ticket, then SSPI or
      /// pass-through, then password. It returns true after PostLogin.
      /// </summary>
      public bool Login(VBase.LoginSpec loginSpec)
      {
         if (loginSpec.SyncContext != null)
         {
            // Only a non-null SyncContext from the spec replaces the current one; PostLogin
            // enables the managers only when some SyncContext is set.
            SyncContext = loginSpec.SyncContext;
         }
         if (!ServiceStateContains(ServiceStates.ConnectionEstablished))
         {
            if (loginSpec.Url == null)
            {
               throw new Exception("LoginSpec not correctly assigned.");
            }
            try
            {
               EstablishConnection(loginSpec);
            }
            catch (ConnectionError)
            {
               // The spec is saved before the exception is rethrown, so a later ConnectionBroken
               // can attempt re-login with it. A password spec is not kept, because
               // SaveLoginSpecForAutoRelogin stores only ticket and SSPI specs.
               SaveLoginSpecForAutoRelogin(loginSpec);
               Transport.StartPhysicalPing();
               throw;
            }
         }
         if (_currentSession != null)
         {
            return false;
         }

         //Guard against unexpected blanking of _serviceContent
         if (_serviceContent == null)
         {
            return false;
         }

         VBase.LoginSpecInternal2 loginSpecInternal2 = ToLoginSpecInternal2(loginSpec);
         try
         {
            if (loginSpecInternal2.AuthenticationTicketSource != null)
            {
               LoginByTicket(loginSpecInternal2);
            }
            else if (loginSpecInternal2.SspiCredentialType.HasValue ||
               loginSpecInternal2.UsePassthroughAuth)
            {
               LoginBySSPI(loginSpecInternal2);
            }
            else
            {
               LoginNormally(loginSpecInternal2);
            }
         }
         catch (Vmomi.Fault.NoPermission e)
         {
            // A permission fault clears LoggedIn and is rethrown as ConnectionError, with a
            // message naming the server host.
            EnterLeaveServiceState(null, ServiceStates.LoggedIn);
            string message = string.Format(Strings.VcService_LoginFault_Message, ConnectionInfo.Url.Host);
            throw new ConnectionError(message, e);
         }

         PostLogin();
         return true;
      }
      /// <summary>
      /// Returns the same object when it already implements LoginSpecInternal2, so the SSPI fields
      /// set below land on the caller's spec; otherwise it wraps the spec. Pass-through uses
      /// Negotiate when the kerberos option is given or the server's OsType does not start with
      /// win32. For a non-Windows target with no spn option, the SPN defaults to "host".
      /// </summary>
      private VBase.LoginSpecInternal2 ToLoginSpecInternal2(VBase.LoginSpec loginSpec)
      {
         VBase.LoginSpecInternal2 loginSpecInternal2;
         if (loginSpec is VBase.LoginSpecInternal2)
         {
            loginSpecInternal2 = (VBase.LoginSpecInternal2)loginSpec;
         }
         else
         {
            loginSpecInternal2 = new VBase.LoginSpecImpl(loginSpec);
         }
         if (loginSpec.UsePassthroughAuth)
         {
            bool isPosixTarget = false;
            if (_serviceContent != null)
            {
               // Before the connection exists _serviceContent is null, so the target counts as
               // Windows and only the kerberos option can select Negotiate.
               isPosixTarget = !_serviceContent.About.OsType.StartsWith("win32");
            }
            if (ClientSpec.CommandLineOptions.IsSpecified("kerberos") || isPosixTarget)
            {
               loginSpecInternal2.SspiCredentialType = Credential.Package.Negotiate;
               string spn = ClientSpec.CommandLineOptions.GetFirstValue("spn");
               if (String.IsNullOrEmpty(spn))
               {
                  if (isPosixTarget)
                  {
                     spn = "host";
                  }
               }
               loginSpecInternal2.SspiKerberosSPN = spn;
            }
         }
         return loginSpecInternal2;
      }

      /// <summary>
      /// Password login; OnSuccessfulLoginUsing then clears the spec's password.
      /// </summary>
      private void LoginNormally(VBase.LoginSpec loginSpec)
      {
         _currentSession = _serviceContent.SessionManager.Login(
            loginSpec.UserName, loginSpec.Password, loginSpec.Locale);
         OnSuccessfulLoginUsing(loginSpec);
      }

      /// <summary>
      /// Draws one ticket per call, so a re-login with the same spec takes the source's next
      /// ticket. A clone source clones an existing session; any other source logs in by session
      /// ticket. Three server faults are all reported as the same invalid-ticket ConnectionError.
      /// </summary>
      private void LoginByTicket(VBase.LoginSpecInternal2 loginSpec)
      {
         string ticket = loginSpec.AuthenticationTicketSource.Next();
         try
         {
            if (loginSpec.AuthenticationTicketSource is CloneAuthenticationTicketSource)
            {
               _currentSession = _serviceContent.SessionManager.CloneSession(ticket);
            }
            else
            {
               _currentSession = _serviceContent.SessionManager.LoginBySessionTicket(ticket);
            }
         }
         catch (Vmomi.Fault.SystemError e)
         {
            throw new ConnectionError(VBase.Localization.Strings.ConnectionError_InvalidTicket, e);
         }
         catch (Vmomi.Fault.InvalidTicket e)
         {
            throw new ConnectionError(VBase.Localization.Strings.ConnectionError_InvalidTicket, e);
         }
         catch (Vmomi.Fault.InvalidLogin e)
         {
            throw new ConnectionError(VBase.Localization.Strings.ConnectionError_InvalidTicket, e);
         }
         OnSuccessfulLoginUsing(loginSpec);
      }

      /// <summary>
      /// Runs an SSPI challenge-response loop. The client token is sent; each SSPIChallenge fault
      /// carries the server's token, which feeds the context to produce the next client token. The
      /// loop ends when login succeeds or a different fault escapes. Only the Negotiate package
      /// gets a service principal; other packages use an empty one.
      /// </summary>
      private void LoginBySSPI(VBase.LoginSpecInternal2 loginSpec)
      {
         // Establish a domain account client security context
         ClientCredential clientCredential = new ClientCredential((Credential.Package)loginSpec.SspiCredentialType);
         string serverPrincipal = string.Empty;
         if (loginSpec.SspiCredentialType.Value == Credential.Package.Negotiate)
         {
            serverPrincipal = VBase.Utils.Security.AuthUtil.CreateServiceSPN(
               loginSpec.Url, loginSpec.SspiKerberosSPN);
            Log.Trace("serverPrincipal: " + serverPrincipal);
         }
         ClientContext context;
         try
         {
            context = new ClientContext(clientCredential, serverPrincipal,
               ClientContext.ContextAttributeFlags.None);
         }
         catch (SSPIException e)
         {
            Log.Trace(e);
            throw new Vmomi.Fault.InvalidLogin(VBase.Localization.Strings.ConnectionError_SSPI);
         }
         // Login using the security context token
         string base64EncodedToken = Convert.ToBase64String(context.Token);
         bool loginSucceeded = false;
         while (!loginSucceeded)
         {
            try
            {
               _currentSession = _serviceContent.SessionManager.LoginBySSPI(
                  base64EncodedToken, loginSpec.Locale);
               OnSuccessfulLoginUsing(loginSpec);
               loginSucceeded = true;
            }
            catch (Vmomi.Fault.SSPIChallenge fSSPIChallenge)
            {
               // Initialize a security context using the token received from the server
               byte[] receivedToken = Convert.FromBase64String(fSSPIChallenge.Base64Token);
               context.Initialize(receivedToken);
               // A null token after a challenge means the context produced nothing further to
               // send, so the exchange is abandoned as a connection error.
               if (context.Token == null)
               {
                  throw new ConnectionError(VBase.Localization.Strings.ConnectionError_SSPI);
               }
               base64EncodedToken = Convert.ToBase64String(context.Token);
            }
            catch (Vmomi.Fault.NotSupported fNotSupported)
            {
               Log.Trace(fNotSupported);
               throw new Vmomi.Fault.InvalidLogin(VBase.Localization.Strings.ConnectionError_SSPI);
            }
         }
      }

      /// <summary>
      /// Shared success path for all three login methods. It saves the spec for re-login (which
      /// clears its password), sets LoggedIn and copies the user name and locale into
      /// ConnectionInfo. During re-login it also clears ReLoggingIn and deactivates the inventory;
      /// InitVmomi activates it again afterwards.
      /// </summary>
      private void OnSuccessfulLoginUsing(VBase.LoginSpec loginSpec)
      {
         SaveLoginSpecForAutoRelogin(loginSpec);
         EnterLeaveServiceState(ServiceStates.LoggedIn, null);
         ((VBase.LoginSpec)((ServiceInternal)this).ConnectionInfo).UserName = loginSpec.UserName;
         ((VBase.LoginSpec)((ServiceInternal)this).ConnectionInfo).Locale = loginSpec.Locale;
         if (ServiceStateContains(ServiceStates.ReLoggingIn))
         {
            EnterLeaveServiceState(null, ServiceStates.ReLoggingIn);
            _inventory.Activated = false;
         }
      }

      /// <summary>
      /// Used when a session was reused through a cookie. Saving null drops any stored spec, so
      /// auto-relogin is unavailable. The user name and locale come from the server's session.
      /// </summary>
      private void OnSuccessfulLoginUsingCookie()
      {
         if (_currentSession == null)
         {
            return;
         }
         SaveLoginSpecForAutoRelogin(null);
         EnterLeaveServiceState(ServiceStates.LoggedIn, null);
         ((VBase.LoginSpec)((ServiceInternal)this).ConnectionInfo).UserName = _currentSession.UserName;
         ((VBase.LoginSpec)((ServiceInternal)this).ConnectionInfo).Locale = _currentSession.Locale;
      }

      /// <summary>
      /// Replaces any earlier catalog manager. When no session was created here, it reads the
      /// server's current session and marks the service as not owning it, so CanLogout keeps logout
      /// from ending a session that belongs to someone else. It then configures the inventory,
      /// enables the managers when a SyncContext exists, registers the update filters and the
      /// keep-alive ping, and adds this service to VimServiceManager once.
      /// </summary>
      private void PostLogin()
      {
         if (_serviceContent == null)
         {
            return;
         }
         if (_catalogManager != null)
         {
            _catalogManager.Dispose();
         }
         _catalogManager = new VBase.Localization.CatalogManagerImpl();
         _catalogManager.Service = this;
         if (_currentSession == null)
         {
            _currentSession = _serviceContent.SessionManager.GetCurrentSession();
            OnSuccessfulLoginUsingCookie();
            _sessionOwner = false;
         }
         else
         {
            _sessionOwner = true;
         }

         if (ConnectionInfo.UserName == null)
         {
            ((VBase.LoginSpec)((ServiceInternal)this).ConnectionInfo).UserName = _currentSession.UserName;
            ((VBase.LoginSpec)((ServiceInternal)this).ConnectionInfo).Locale = _currentSession.Locale;
         }

         // A HostAgent API type marks a single host; FetchHostProductSpec never runs for it.
         _inventory.IsSingleHost = _serviceContent.About.ApiType == "HostAgent";
         _inventory.RootFolder = _serviceContent.RootFolder;

         if (SyncContext != null)
         {
            EnableManagers();
         }

         CreateTimeoutSettingFilter(UpdatesManager, _serviceContent.Setting, OnUpdates);
         InitSessionListener();
         // The keep-alive uses PingInternal, which makes one synchronous server time call.
         StartServerKeepAlive(PingInternal);

         // Duplicates are avoided by the Contains check; the public NoVimServiceManagerEntry field
         // can suppress registration altogether.
         if (!NoVimServiceManagerEntry && !VimServiceManager.Services.Contains(this))
         {
            VimServiceManager.Services.Add(this);
         }
      }

      /// <summary>
      /// Builds a separate inventory with the same wait, single-host and root folder settings as
      /// PostLogin uses. It is not stored on the service and requires _serviceContent to be set.
      /// </summary>
      public InventoryData NewInventoryInstance()
      {
         return new InventoryDataImpl(mWaitForTopology)
                   {
                      Service = this,
                      IsSingleHost = _serviceContent.About.ApiType == "HostAgent",
                      RootFolder = _serviceContent.RootFolder
                   };
      }

      #region Updates filter creation
      /// <summary>
      /// Watches only the option value keyed by CMD_TIMEOUT_KEY on the option manager. Changes
      /// reach OnUpdates, which copies an int value into DefaultTimeoutSecs.
      /// </summary>
      private static void CreateTimeoutSettingFilter(VBase.UpdatesManager updatesMgr, Vmomi.Option.OptionManager optionsMgr,
         VBase.UpdatesHandler updatesHandler)
      {
         Vmomi.Core.PropertyCollector.FilterSpec fspec =
            Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();
         Vmomi.Core.PropertyCollector.ObjectSpec oSpec =
            Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
         oSpec.Obj = optionsMgr;
         fspec.ObjectSet.Append(oSpec);
         Vmomi.Core.PropertyCollector.PropertySpec pSpec =
            Vmomi.Core.PropertyCollector.PropertySpec.NewInstance();
         pSpec.Type = typeof(Vmomi.Option.OptionManager);
         Vmomi.Option.OptionValue optVal = Vmomi.Option.OptionValue.NewInstance();
         optVal.Key = CMD_TIMEOUT_KEY;
         pSpec.PathSet.Append(MetaTypes.Vmomi.Option.OptionManager.PropertyPath.Setting[optVal].Value);
         fspec.PropSet.Append(pSpec);
         updatesMgr.CreateFilter(null, fspec, false, updatesHandler);
      }

      /// <summary>
      /// Watches the custom fields manager's field list, so OnUpdates can replace the cached array
      /// and raise OnCustomFieldsChange.
      /// </summary>
      private static void CreateCustomFieldsFilter(VBase.UpdatesManager updatesMgr, Vmomi.CustomFieldsManager customFieldsMgr,
         VBase.UpdatesHandler updatesHandler)
      {
         Vmomi.Core.PropertyCollector.FilterSpec fspec =
            Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();
         Vmomi.Core.PropertyCollector.ObjectSpec oSpec =
            Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
         oSpec.Obj = customFieldsMgr;
         fspec.ObjectSet.Append(oSpec);
         Vmomi.Core.PropertyCollector.PropertySpec pSpec =
            Vmomi.Core.PropertyCollector.PropertySpec.NewInstance();
         pSpec.Type = typeof(Vmomi.CustomFieldsManager);
         pSpec.PathSet.Append(MetaTypes.Vmomi.CustomFieldsManager.PropertyPath.Field);
         fspec.PropSet.Append(pSpec);
         updatesMgr.CreateFilter(null, fspec, false, updatesHandler);
      }

      /// <summary>
      /// Shared handler for the timeout, custom field and session filters, told apart by each
      /// change's property path. The timeout change applies only non-null int values. A custom
      /// field change replaces the cache, even with null. An assign of null to CurrentSession tears
      /// down the connection and reports LoggedOut. Other session changes are ignored.
      /// </summary>
      private void OnUpdates(Vmomi.Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         foreach (Vmomi.Core.PropertyCollector.FilterUpdate update in fUpdates)
         {
            foreach (Vmomi.Core.PropertyCollector.ObjectUpdate oUpdate in update.ObjectSet)
            {
               foreach(Vmomi.Core.PropertyCollector.Change change in oUpdate.ChangeSet)
               {
                  // Matched through the array key of the changed property path, which the timeout
                  // filter selected with CMD_TIMEOUT_KEY.
                  if (change.Name.Super.ArrayKey == CMD_TIMEOUT_KEY)
                  {
                     if (change.Val != null)
                     {
                        VIDebug.Assert(change.Val is int, "client.timeout.normal is assumed to be int");
                        DefaultTimeoutSecs = (int)change.Val;
                     }
                  }
                  else if (change.Name == MetaTypes.Vmomi.CustomFieldsManager.PropertyPath.Field)
                  {
                     _customFields = (Vmomi.CustomFieldsManager.FieldDefArray)change.Val;
                     if (OnCustomFieldsChange != null)
                     {
                        OnCustomFieldsChange(this);
                     }
                  }
                  else if (change.Name == MetaTypes.Vmomi.SessionManager.PropertyPath.CurrentSession && change.Op_ == Vmomi.Core.PropertyCollector.Change.Op.assign)
                  {
                     if (change.Val == null)
                     {
                        Log.Trace("Received assign update with value NULL for CurrentSession");
                        TerminateConnection();
                        NotifyClient(new ServiceEventArgsImpl(ServiceEventType.LoggedOut));
                     }
                     else
                     {
                        // The new session replaces the cached one and clients receive a
                        // LoginUpdate event.
                        _currentSession = change.Val as Vmomi.UserSession;
                        NotifyClient(new ServiceEventArgsImpl(ServiceEventType.LoginUpdate));
                     }
                  }
               }
            }
         }
      }
      #endregion

      /// <summary>
      /// True only when content and a session manager exist, a session is held, LoggedIn is set and
      /// the session was created by this service rather than reused through a cookie.
      /// </summary>
      private bool CanLogout
      {
         get
         {
            if (_serviceContent == null || _serviceContent.SessionManager == null)
               return false;

            return _currentSession != null && ServiceStateContains(ServiceStates.LoggedIn) && _sessionOwner;
         }
      }

      /// <summary>
      /// Updates are turned off first, so no notification arrives during logout. The managers are
      /// then rebuilt. _serviceContent and ConnectionEstablished are kept, so a later Login reuses
      /// the connection instead of reconnecting.
      /// </summary>
      public void Logout()
      {
         UpdatesManager.Enabled = false;
         LogoutInternal();
         Reinitialize();
      }

      /// <summary>
      /// Disables auto-relogin in every case. Without content it returns with the session
      /// untouched. Otherwise it ends the server session only when CanLogout allows it, and always
      /// clears the session and LoggedIn afterwards.
      /// </summary>
      private void LogoutInternal()
      {
         _autoReloginEnabled = false;
         if (this._serviceContent == null || this._serviceContent.SessionManager == null)
         {
            return;
         }

         if (CanLogout)
         {
            try
            {
               try
               {
                  // While LoggingOut is set, ConnectionBroken events skip re-login.
                  EnterLeaveServiceState(ServiceStates.LoggingOut, null);
                  _serviceContent.SessionManager.Logout();
               }
               catch
               {
                  //Logging out is cleanup; it involves re-initializing to prepare for a new instance so failures should occur silently.
                  //Swallow any exception so we at least leave the connection in a sane state.
               }
            }
            finally
            {
               // Cleared in finally, so a failed server logout cannot leave the service stuck in
               // the logging-out state.
               EnterLeaveServiceState(null, ServiceStates.LoggingOut);
            }
         }
         _currentSession = null;
         EnterLeaveServiceState(null, ServiceStates.LoggedIn);
      }

      /// <summary>
      /// Stops updates before the base dispose runs. When a logout is allowed, it blocks transport
      /// invokes and runs the full Logout. Nulling content afterwards makes later CanLogout and
      /// LogoutInternal calls return early.
      /// </summary>
      protected override void OnDisposing()
      {
         UpdatesManager.Enabled = false;
         base.OnDisposing();
         if (CanLogout)
         {
            Transport.BlockInvokes = true;
            Logout();
         }
         _serviceContent = null;
      }

      /// <summary>
      /// A single synchronous server time call, used both as the keep-alive and as the reachability
      /// check.
      /// </summary>
      private void PingInternal()
      {
         _serviceInstance.CurrentTime();
      }

      /// <summary>
      /// Turns any ping failure into false instead of an exception.
      /// </summary>
      private bool TryVmomiPing()
      {
         try
         {
            PingInternal();
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Needs auto-relogin enabled and a saved spec, which exists only for ticket and SSPI logins.
      /// It nulls the session and instance and clears ConnectionEstablished, so Login reconnects
      /// through InitializeTransport. It silences the managers, drops the secondary update managers
      /// and resets the transport first. InitVmomi swallows its own errors here, so only Login
      /// failures return false.
      /// </summary>
      private bool AttemptReLogin()
      {
         if (!_autoReloginEnabled || _loginSpec == null)
         {
            return false;
         }
         _currentSession = null;
         _serviceInstance = null;
         EnterLeaveServiceState(null, ServiceStates.ConnectionEstablished);
         // Turn off notifications while we are re-initializing the service
         DisableManagers();
         _secondaryUpdatesManagers.Clear();
         // Reinitialize the transport layer before attempting the login
         Transport.Reinitialize();
         try
         {
            // Re-login
            Login(_loginSpec);
            // Reinit sequence
            InitVmomi(null);
            return true;
         }
         catch
         {
            return false;
         }
      }

      /// <summary>
      /// Update managers are turned off before the data managers, so no update is delivered to a
      /// manager that is already disabled.
      /// </summary>
      private void DisableManagers()
      {
         UpdatesManager.Enabled = false;
         foreach (VBase.UpdatesManagerInternal umi in _secondaryUpdatesManagers)
         {
            umi.Enabled = false;
         }
         _permissionsManager.Activated = false;
         _tagsManager.Enabled = false;
         _vmFTConfigDataManager.Enabled = false;
         _alarmsDataManager.Enabled = false;
         _containerViewRepository.Enabled = false;
         _vcExtensionManager.Enabled = false;
      }

      /// <summary>
      /// The reverse of DisableManagers: update managers are switched on only after every data
      /// manager is enabled. The container view repository is enabled here.
      /// </summary>
      private void EnableManagers()
      {
         _permissionsManager.Activated = true;
         _tagsManager.Enabled = true;
         _vmFTConfigDataManager.Enabled = true;
         _alarmsDataManager.Enabled = true;
         _containerViewRepository.Enabled = true;
         _vcExtensionManager.Enabled = true;
         UpdatesManager.Enabled = true;
         foreach (VBase.UpdatesManagerInternal umi in _secondaryUpdatesManagers)
         {
            umi.Enabled = true;
         }
      }

      /// <summary>
      /// Subscribes to the session manager's CurrentSession property alone (All is false).
      /// OnUpdates uses this to notice the server ending or replacing the session.
      /// </summary>
      private void InitSessionListener()
      {
         Vmomi.Core.PropertyCollector.FilterSpec filterSpec = Vmomi.Core.PropertyCollector. FilterSpec.NewInstance();
         Vmomi.Core.PropertyCollector.ObjectSpec objectSpec = Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
         objectSpec.Obj = _serviceContent.SessionManager;
         filterSpec.ObjectSet.Append(objectSpec);
         Vmomi.Core.PropertyCollector.PropertySpec propertySpec = Vmomi.Core.PropertyCollector.PropertySpec.NewInstance();
         propertySpec.All = false;
         propertySpec.PathSet.Append(MetaTypes.Vmomi.SessionManager.PropertyPath.CurrentSession);
         propertySpec.Type = _serviceContent.SessionManager.GetType();
         filterSpec.PropSet.Append(propertySpec);
         UpdatesManager.CreateFilter(null, filterSpec, true, new VBase.UpdatesHandler(OnUpdates));
      }

      /// <summary>
      /// True when any of the given flags is set. For example, ReLoggingIn | LoggingOut matches
      /// while either one is active.
      /// </summary>
      private bool ServiceStateContains(ServiceStates state)
      {
         return ((_serviceState & state) != 0);
      }

      /// <summary>
      /// Entering is applied before leaving, so a flag passed in both ends up cleared; a null
      /// argument skips that half.
      /// </summary>
      private void EnterLeaveServiceState(ServiceStates? statesToEnter, ServiceStates? statesToLeave)
      {
         if (statesToEnter.HasValue)
         {
            _serviceState |= statesToEnter.Value;
         }
         if (statesToLeave.HasValue)
         {
            _serviceState &= ~statesToLeave.Value;
         }
      }

      /// <summary>
      /// Always nulls the password on the spec that is passed in, so the caller's object loses it
      /// too. Only ticket, SSPI or pass-through specs are kept, because they can log in again
      /// without a password. A null spec clears any saved spec.
      /// </summary>
      private void SaveLoginSpecForAutoRelogin(VBase.LoginSpec loginSpec)
      {
         if (loginSpec == null)
         {
            _loginSpec = null;
            return;
         }
         loginSpec.Password = null;
         VBase.LoginSpecInternal2 ispec = ToLoginSpecInternal2(loginSpec);
         if (ispec.AuthenticationTicketSource != null
             || ispec.SspiCredentialType.HasValue
             || ispec.UsePassthroughAuth)
         {
            _loginSpec = loginSpec;
         }
         else
         {
            _loginSpec = null;
         }
      }

      /// <summary>
      /// Returns an array snapshot taken under the lock, so callers can enumerate it without
      /// holding the lock.
      /// </summary>
      public IEnumerable<ServiceInternal> GetSearchExtenders()
      {
         IEnumerable<ServiceInternal> result;
         lock (_searchExtenders)
         {
            result = _searchExtenders.ToArray();
         }
         return result;
      }

      /// <summary>
      /// Throws when the service has no ServerUuid and ignores duplicates. The group's search
      /// service, when present, is told about an addition on every call, including duplicate
      /// registrations.
      /// </summary>
      public void RegisterSearchExtenderService(ServiceInternal service)
      {
         if (String.IsNullOrEmpty(service.ServerUuid))
         {
            throw new ArgumentException();
         }
         lock (_searchExtenders)
         {
            if (!_searchExtenders.Contains(service))
            {
               _searchExtenders.Add(service);
            }
         }
         // Notify the VC search service
         EvteTo.VimServices.SearchService searchService = MultiServiceGroup.SearchService;
         if (searchService != null)
         {
            searchService.ModifyServiceCollection(this, EvteTo.VimServices.CollectionModifyType.ADD);
         }
      }
      #endregion
      #region VcServiceInternal Members


      /// <summary>
      /// Same catalog manager as CatalogManager, returned without waiting for it to finish loading.
      /// </summary>
      internal VBase.Localization.CatalogManagerInternal CatalogManagerNoWait
      {
         get { return _catalogManager; }
      }

      #endregion
      #endregion

      #region Nested types
      /// <summary>
      /// One-shot bridge from the first inventory event to InitVmomi's error callback.
      /// </summary>
      private class InitializeHandler
      {
         private VBase.ErrorHandler _handler;
         private VcServiceImpl _service;

         public InitializeHandler(VBase.ErrorHandler handler, VcServiceImpl service)
         {
            _handler = handler;
            _service = service;
         }

         /// <summary>
         /// Removing a new delegate built from the same target and method detaches this handler, so
         /// only the first event is handled. A cleared-data event detaches it without calling the
         /// callback at all.
         /// </summary>
         public void Handler(InventoryData inventory, InventoryEventArgs e)
         {
            inventory.InventoryEvent -= new InventoryEventHandler(Handler);
            switch (e.EventType)
            {
               case InventoryEventType.NewInventoryData:
               case InventoryEventType.InventoryRetrievalError:
                  if (_handler != null)
                  {
                     _handler(e.Error);
                  }
                  break;
               case InventoryEventType.InventoryDataCleared:
                  break;
               default:
                  inventory.Service.VIDebug.Assert(false, "Unexpected inventory event type");
                  break;
            }
         }
      }
      #endregion

      #region Members
      /// <summary>
      /// Option key matched in both CreateTimeoutSettingFilter and OnUpdates.
      /// </summary>
      private const string CMD_TIMEOUT_KEY = "client.timeout.normal";
      /// <summary>
      /// These timeout values are 60, 120, 180, 1200 and 3600.
      /// </summary>
      private static readonly int TIMEOUT_1_MINUTE = 1 * 60;
      private static readonly int TIMEOUT_2_MINUTE = 2 * 60;
      private static readonly int TIMEOUT_3_MINUTE = 3 * 60;
      private static readonly int TIMEOUT_20_MINUTE = 20 * 60;
      private static readonly int TIMEOUT_60_MINUTE = 60 * 60;

      private VBase.PrivilegeIds _privilegeIds;
      private Vmomi.InternalServiceInstanceContent _internalContent;
      private IDictionary<int, Vmomi.PerformanceManager.CounterInfo> _perfCounters;
      private VBase.MetaData.Task _taskMetaData;
      private Vmomi.UserSession _currentSession;
      private ManagerInternal _permissionsManager;
      private TagsManagerInternal _tagsManager;
      private VMFTConfigDataManagerInternal _vmFTConfigDataManager;
      private AlarmsDataManagerInternal _alarmsDataManager;
      private ContainerViewRepositoryInternal _containerViewRepository;
      private Vmomi.ServiceInstanceContent _serviceContent;
      private InventoryDataInternal _inventory;
      private SSLSettings _sslSettings;
      private Vmomi.ServiceInstance _serviceInstance;
      private Vmomi.CustomFieldsManager.FieldDefArray _customFields;
      private VBase.LoginProgressChangedEventHandler _loginProgressHandler;
      private Vmomi.ServiceDirectory.ServiceEndpoint[] _vimEndpoints;
      private VBase.LoginSpec _loginSpec;
      private VBase.Localization.CatalogManagerInternal _catalogManager;
      private Vmomi.Dvs.HostProductSpecArray _hostProductSpecsForDvs;
      /// <summary>
      /// Guards _hostProductSpecsForDvs and _fetchProductSpecAsyncResult; it is taken by the fetch,
      /// its completion callback, the property getter and Reinitialize.
      /// </summary>
      private readonly object _fetchProductSpecSyncObj = new object();
      /// <summary>
      /// Non-null while a background fetch is running; the completion callback resets it.
      /// </summary>
      private IAsyncResult _fetchProductSpecAsyncResult;
      private EvcDataManagerImpl _evcManager = new EvcDataManagerImpl();
      private TimeSpan _serverTimeSkew = TimeSpan.Zero;
      /// <summary>
      /// Bit flags updated only through EnterLeaveServiceState and read through
      /// ServiceStateContains.
      /// </summary>
      private ServiceStates _serviceState;
      private int _authDPort = 902;
      private bool _autoReloginEnabled = true;
      /// <summary>
      /// Set in PostLogin: true when this service created the session, false when it was reused
      /// through a cookie.
      /// </summary>
      private bool _sessionOwner;
      /// <summary>
      /// The true initializer is overwritten by the constructor argument.
      /// </summary>
      private readonly bool mWaitForTopology = true;
      /// <summary>
      /// Also serves as the lock object for its own contents.
      /// </summary>
      private List<ServiceInternal> _searchExtenders = new List<ServiceInternal>();
      private VcExtensionManager _vcExtensionManager;
      /// <summary>
      /// Raised from OnUpdates with this service as its argument after the cached custom fields are
      /// replaced.
      /// </summary>
      public event VBase.NotifyChange OnCustomFieldsChange;
      #endregion

      #region VcService Members
      /// <summary>
      /// When true, PostLogin does not add this service to VimServiceManager.Services.
      /// </summary>
      public bool NoVimServiceManagerEntry;

      #endregion
   }
}
