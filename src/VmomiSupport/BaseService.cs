using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;
using VirtualInfrastructure;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Soap;
using VirtualInfrastructure.Updates;
using VirtualInfrastructure.Utils;
using VmomiSupport.Services;
using Vmomi;

namespace VmomiSupport
{
   /// <summary>
   /// Base class for all Service types
   /// </summary>
   abstract internal class BaseService
      : ServiceInternal2,
      System.IDisposable
   {
      #region Class Properties

      /// <summary>
      /// These defaults are in seconds and are the last fallback when no per-thread, per-service,
      /// per-method or per-type timeout applies.
      /// </summary>
      const int DEFAULT_TIMEOUT = 30;       // 30 seconds
      const int DEFAULT_ASYNC_TIMEOUT = 300;  // 300 seconds

      // see UpdatesManager getter and setter below
      UpdatesManagerInternal _updatesManager;

      // See the Transport property below.
      readonly TransportInternal _transport;

      // See the ConnectionInfo and EstablishConnection( ) member below.
      LoginSpecInternal _connectionInfo;

      // See the ClientSpec property below.
      readonly ClientSpec _clientSpec;

      // See the DefaultTimeout and Timeout property below.
      int _defaultTimeoutSecs = DEFAULT_TIMEOUT;

      // See the DefaultAsyncTimeout and AsyncTimeout property below.
      int _defaultAsyncTimeoutSecs = DEFAULT_ASYNC_TIMEOUT;

      // See the TimeoutSecs property below.
      System.Nullable<int> _timeoutSecs = null;

      // See the AsyncTimeoutSecs property below.
      System.Nullable<int> _asyncTimeoutSecs = null;

      // See the EventListeners property below.
      SyncNotifier<ServiceEventArgs> _eventListeners = new SyncNotifier<ServiceEventArgs>();

      // See the Dispose( ) mehod below.
      bool _isDisposed = false;

      // See the InstnaceName property below.
      string _instanceName;

      // See SyncContext property below.
      SynchronizationContext _syncContext;

      // don't access directly: _syncContext is properly initialized
      static SynchronizationContext DefaultSyncContext
      {
         get { return MainUiPostUtils.MainSyncContext; }
      }

      // See the TimeoutForVmodlType( ) method below.
      readonly SyncMap<Type, int> _typeTimeouts = new SyncMap<Type, int>();

      // See the TimeoutForMethod( ) method and MethodTimeouts property below.
      readonly SyncMap<MethodName, int> _methodTimeouts = new SyncMap<MethodName, int>();

      // See the DisableLoggingOfRequestForMethod( ) method below.
      readonly SyncSet<MethodName> _methodHideLogs = new SyncSet<MethodName>();

      // See the Disposing event and IsDisposed property below.
      event SimpleDelegate _disposing = null;

      // See the StartServerKeepAlive( ) method below.
      SimpleDelegate _pingInternal;

      string _serviceName = "";
      VirtualInfrastructure.Utils.CommandLine _userOptions;
      MultiServiceGroup2 _multiServiceGroup;
      string _serverUuid;
      readonly SyncMap<string, XmlNode> _soapHeaders = new SyncMap<string, XmlNode>();
      VirtualInfrastructure.Utils.Diagnostics _viDebug;
      VirtualInfrastructure.Utils.Logger _log;
      // see ThreadLocals property below:
      System.LocalDataStoreSlot _threadLocalData;
      private class ThreadLocalData
      {
         public System.Nullable<int> NextCallTimeout;
         public Map<string, XmlNode> Headers = new Map<string, XmlNode>();
      }
      private ThreadLocalData ThreadLocals
      {
         get
         {
            // The slot is read once into a local because Dispose sets the field to null and may do
            // so between the check and the use.
            var slot = _threadLocalData;
            if (slot == null)
            {
               // After Dispose there is no slot, so a fresh object is returned that is not stored;
               // values written to it are discarded.
               return new ThreadLocalData();
            }
            // Each thread lazily gets its own instance on first access, so NextCallTimeout and
            // thread headers never leak across threads.
            ThreadLocalData locals = Thread.GetData(slot) as ThreadLocalData;
            if (locals == null)
            {
               locals = new ThreadLocalData();
               Thread.SetData(slot, locals);
            }
            return locals;
         }
      }
      #endregion

      #region Nested Classes

      /// <summary>
      /// A basic implementation of the IHeaderDictionaly interface.
      /// </summary>
      internal class HeaderDictionaryImpl
         : Map<string, XmlNode>,
         IHeaderDictionary
      {
         readonly IDictionary<string, XmlNode> _target;

         /// <summary>
         /// Construct a HeaderDictionaryImpl object over the specified content: changes made
         /// through it are written to that dictionary too.
         /// </summary>
         public HeaderDictionaryImpl(IDictionary<string, XmlNode> dict)
            : base(dict)
         {
            _target = dict;
         }

         public override XmlNode this[string key]
         {
            set { base[key] = value; _target[key] = value; }
         }

         public override void Add(string key, XmlNode value)
         {
            base.Add(key, value);
            _target.Add(key, value);
         }

         public override bool Remove(string key)
         {
            base.Remove(key);
            return _target.Remove(key);
         }

         /// <summary>
         /// Throws rather than clearing the dictionary since that doesn't seem useful.
         /// </summary>
         public override void Clear()
         {
            throw new InvalidOperationException("This map cannot be cleared");
         }

         /// <summary>
         /// Add a header that is text-only: for example (<foo>bar</foo>).
         /// </summary>
         public void AddText(string name, string value)
         {
            // Each text node gets its own throwaway document, so the stored node is a bare XmlText
            // with no element wrapper.
            XmlDocument dom = new XmlDocument();
            XmlText text = dom.CreateTextNode(value);
            Add(name, text);
         }

         /// <summary>
         /// Get the text value of a header, if the header exists and is text-only; otherwise, return null.
         /// </summary>
         public string GetText(string name)
         {
            // Returns null both for a missing name and for a header that is an element or other
            // non-text node.
            XmlText text = this[name] as XmlText;
            if (text == null)
            {
               return null;
            }
            return text.Value;
         }

         /// <summary>
         /// Set the value of a text-only header.
         /// </summary>
         public void SetText(string name, string value)
         {
            SetText(this, name, value);
         }

         static public void SetText(IDictionary<string, XmlNode> dict, string name, string value)
         {
            XmlDocument dom = new XmlDocument();
            XmlText text = dom.CreateTextNode(value);
            dict[name] = text;
         }
      }
      #endregion

      /// <summary>
      /// Contructs a service object for a specfied client.
      /// </summary>
      public BaseService(ClientSpec clientSpec)
      {
         if (clientSpec == null)
         {
            throw new ArgumentNullException("clientSpec");
         }
         // A copy of the spec is kept through ServiceManager, while the log and options below are
         // read from the caller's instance.
         this._clientSpec = ServiceManager.NewClientSpec(clientSpec);
         _log = clientSpec.Log;
         if (_log == null)
         {
            // Falls back to a non-null logger so Log can be used throughout without null checks.
            _log = VirtualInfrastructure.Utils.Logger.Unknown;
         }
         _viDebug = new VirtualInfrastructure.Utils.Diagnostics(_log);
         this._userOptions = clientSpec.CommandLineOptions;
         _transport = new VirtualInfrastructure.Soap.SoapTransport(this);
         // One slot per service instance keeps thread-local state for different services on the
         // same thread apart.
         _threadLocalData = System.Threading.Thread.AllocateDataSlot();
      }

      public virtual void EstablishConnection(ConnectionSpec cnxSpec)
      {
         // Captures the caller's synchronization context only on the first connection; a context
         // set earlier or captured before is kept.
         if (_syncContext == null)
         {
            _syncContext = System.Threading.SynchronizationContext.Current;
         }
         _connectionInfo = ToLoginSpecInternal(cnxSpec);

         // Any previous default updates manager is disabled and dropped so a new one is created
         // lazily for the new connection.
         if (_updatesManager != null)
         {
            _updatesManager.Enabled = false;
            _updatesManager = null;
         }

         _transport.EstablishConnection(cnxSpec);
         // The service name is taken from the URL host only if no name is set yet, so reconnecting
         // to another host keeps the first name.
         if (String.IsNullOrEmpty(_serviceName))
         {
            _serviceName = cnxSpec.Url.Host;
         }
      }

      protected virtual void TerminateConnection()
      {
         _transport.TerminateConnection();
      }

      MultiServiceGroupInternal ServiceInternal.MultiServiceGroup
      {
         get
         {
            return (MultiServiceGroupInternal)this.MultiServiceGroup;
         }
         set
         {
            _multiServiceGroup = value;
         }
      }

      public MultiServiceGroup MultiServiceGroup
      {
         get
         {
            return _multiServiceGroup;
         }
      }

      [Optional]
      public string ServerUuid
      {
         get
         {
            return _serverUuid;
         }
         set
         {
            _serverUuid = value;
         }
      }

      LoginSpecInternal ServiceInternal.ConnectionInfo
      {
         get
         {
            return _connectionInfo;
         }
      }

      public ClientSpec ClientSpec
      {
         get
         {
            return _clientSpec;
         }
      }

      TransportInternal ServiceInternal.Transport
      {
         get
         {
            return _transport;
         }
      }

      internal TransportInternal Transport
      {
         get
         {
            return _transport;
         }
      }

      /// <summary>
      /// Notify the client that a response object was received to one or more methods.
      /// </summary>
      public void NotifyClient(ServiceEventArgsInternal pArgs)
      {
         //  don't want to notify client about exceptions already notified internally
         if (pArgs == null)
         {
            return;
         }
         // Errors already reported internally arrive as SilentException and are not raised a
         // second time.
         if (pArgs.Error is SilentException)
         {
            return;
         }
         pArgs.Service = this;
         try
         {
            ServiceEventArgsInternal args = pArgs;  // can be null and must not!
            // An override may replace args or set it to null; a null result always suppresses
            // notification whatever value is returned.
            bool shouldNotify = BeforeNotifyClient(ref args);
            if (args != null)
            {
               args.Service = this;
            }
            else
            {
               shouldNotify = false;
            }

            if (shouldNotify)
            {
               switch (args.EventType)
               {
                  // A service fault ends the session, so every updates manager is disabled; it is
                  // not re-enabled here.
                  case ServiceEventType.LoggedOut:
                     _transport.TerminateConnection();
                     if (_updatesManager != null)
                     {
                        _updatesManager.Enabled = false;
                     }
                     foreach (UpdatesManagerInternal updMgr in _secondaryUpdatesManagers)
                     {
                        updMgr.Enabled = false;
                     }

                     break;

                  // A dropped connection keeps the transport alive for restoration, so managers
                  // are told about the drop before being disabled.
                  case ServiceEventType.ConnectionDropped:
                     if (_updatesManager != null)
                     {
                        _updatesManager.ConnectionDropped();
                        _updatesManager.Enabled = false;
                     }

                     foreach (var updMgr in _secondaryUpdatesManagers)
                     {
                        updMgr.ConnectionDropped();
                        updMgr.Enabled = false;
                     }
                     break;
                  // Login failure only disables the default manager; secondary managers are left
                  // as they are.
                  case ServiceEventType.LoginFailed:
                     _transport.TerminateConnection();
                     if (_updatesManager != null)
                     {
                        _updatesManager.Enabled = false;
                     }
                     break;
                  case ServiceEventType.ConnectionRestored:
                     // Managers are enabled before ConnectionRestored is called, so they can
                     // resume work during that call.
                     if (_updatesManager != null)
                     {
                        _updatesManager.Enabled = true;
                        _updatesManager.ConnectionRestored();
                     }

                     foreach (var updMgr in _secondaryUpdatesManagers)
                     {
                        updMgr.Enabled = true;
                        updMgr.ConnectionRestored();
                     }
                     break;
               }

               if (this._eventListeners != null)
               {
                  this._eventListeners.Notify(args);
               }
            }
         }
         catch (Exception e)
         {
            // Listener or handler failures are logged and asserted here rather than thrown back
            // into the transport that raised the event.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Unhandled NotifyClient Error for server '{0}, event type '{1}', message '{2}'",
               pArgs.Service, pArgs.EventType, pArgs.Message);
            if (pArgs.Error != null)
            {
               sb.AppendLine();
               sb.AppendFormat("Source Error: {0}", pArgs.Error);
            }
            Log.Trace(sb.ToString(), e);
            VIDebug.Assert(false, "An unhandled error occured during: NotifyClient, please see log for details");
         }
      }

      protected virtual bool BeforeNotifyClient(ref ServiceEventArgsInternal args)
      {
         return true;
      }

      /// <summary>
      /// The object representing program options from cmdline.
      /// </summary>
      public VirtualInfrastructure.Utils.CommandLine UserOptions
      {
         get
         {
            return _userOptions;
         }
      }

      public void StartServerKeepAlive(SimpleDelegate callback)
      {
         _pingInternal = callback;
         _transport.StartSessionKeepalive();
      }

      /// <summary>
      /// A list of ServiceEventListeners notified by the current session.
      /// </summary>
      public event NotifyHandler<ServiceEventArgs> EventListeners
      {
         add { this._eventListeners += value; }
         remove { this._eventListeners -= value; }
      }

      /// <summary>
      /// Log facility enabled by optionally passing in Log property of ClientSpec.
      /// </summary>
      public Logger Log
      {
         get { return _log; }
      }

      public VirtualInfrastructure.Utils.Diagnostics VIDebug
      {
         get { return _viDebug; }
      }

      public string InstanceName
      {
         get { return this._instanceName; }
         set
         {
            // Notification goes out only on an actual change; assigning the same name does
            // nothing.
            if (value != this._instanceName)
            {
               this._instanceName = value;
               var evtArgs = new ServiceEventArgsImpl(ServiceEventType.InstanceNameChanged);
               NotifyClient(evtArgs);
            }
         }
      }

      public Cookie SessionCookie
      {
         get { return this._transport.SessionCookie; }
      }

      public ConnectionInfo ConnectionInfo
      {
         get { return this._connectionInfo; }
      }

      // secondary UpdatesManagers
      protected IList<UpdatesManagerInternal> _secondaryUpdatesManagers = new List<UpdatesManagerInternal>();

      public UpdatesManager UpdatesManager
      {
         get
         {
            // default global updates manager
            if (_updatesManager == null)
            {
               // Created on first access, and created again after EstablishConnection has
               // discarded the previous one.
               _updatesManager = new VirtualInfrastructure.Updates.ManagerImpl(this);
            }
            return _updatesManager;
         }
      }

      public ManagedObjectLookup ManagedObjects
      {
         get
         {
            return this._transport.ManagedObjectMap;
         }
      }

      public int DefaultTimeoutSecs
      {
         get
         {
            return _defaultTimeoutSecs;
         }
         set
         {
            _defaultTimeoutSecs = value;
         }
      }

      public int DefaultAsyncTimeoutSecs
      {
         get
         {
            return _defaultAsyncTimeoutSecs;
         }
         set
         {
            _defaultAsyncTimeoutSecs = value;
         }
      }
      public System.Nullable<int> TimeoutSecs
      {
         get
         {
            return _timeoutSecs;
         }
         set
         {
            _timeoutSecs = value;
         }
      }

      public System.Nullable<int> AsyncTimeoutSecs
      {
         get
         {
            return _asyncTimeoutSecs;
         }
         set
         {
            _asyncTimeoutSecs = value;
         }
      }

      public System.Nullable<int> NextCallTimeout
      {
         get
         {
            return ThreadLocals.NextCallTimeout;
         }
         set
         {
            ThreadLocals.NextCallTimeout = value;
         }
      }

      public int ActiveTimeoutSecs
      {
         get
         {
            // A per-thread NextCallTimeout overrides everything; otherwise the service
            // TimeoutSecs, then the default of 30 seconds.
            var nextCallTimeout = NextCallTimeout;
            if(nextCallTimeout.HasValue)
            {
               return nextCallTimeout.Value;
            }

            return TimeoutSecs ?? DefaultTimeoutSecs;
         }
      }

      public int ActiveAsyncTimeoutSecs
      {
         get
         {
            var nextCallTimeout = NextCallTimeout;
            if(nextCallTimeout.HasValue)
            {
               return nextCallTimeout.Value;
            }

            // The async timeout is never shorter than the sync one: for example AsyncTimeoutSecs
            // 60 with TimeoutSecs 120 gives 120.
            var asyncTimeoutSecs = AsyncTimeoutSecs ?? DefaultAsyncTimeoutSecs;
            var timeoutSecs = ActiveTimeoutSecs;
            return (asyncTimeoutSecs >= timeoutSecs) ? asyncTimeoutSecs : timeoutSecs;
         }
      }

      public IDictionary<MethodName, int> MethodTimeouts
      {
         get
         {
            return this._methodTimeouts;
         }
      }

      public virtual PermissionsManager PermissionsManager
      {
         get
         {
            return null;
         }
      }

      public virtual ManagedEntityTagsManager ManagedEntityTagsManager
      {
         get
         {
            return null;
         }
      }

      public virtual VMFTConfigDataManager VMFTConfigDataManager
      {
         get
         {

            return null;
         }
      }

      public virtual AlarmDataManager AlarmsDataManager
      {
         get
         {
            return null;
         }
      }

      public virtual ContainerViewRepository ContainerViewRepository
      {
         get
         {
            return null;
         }
      }

      InventoryDataInternal ServiceInternal.Inventory
      {
         get
         {
            return (InventoryDataInternal)this.Inventory;
         }
      }

      public virtual InventoryData Inventory
      {
         get
         {
            return null;
         }
      }

      // The head of the inventory data.  Used to populate the "root folder" property in the ServiceInstance.
      public virtual Vmomi.ServiceInstanceContent ServiceInstanceContent
      {
         get
         {
            return null;
         }
      }

      public virtual VirtualInfrastructure.CatalogManager CatalogManager
      {
         get
         {
            return null;
         }
      }

      public virtual Vmomi.InternalServiceInstanceContent InternalContent
      {
         get
         {
            return null;
         }
      }

      public virtual bool Connected
      {
         get
         {
            return Transport.ConnectionExists;
         }
      }

      /// <summary>
      /// The SynchronizationContext to sychronize calls to.
      /// If there is no sync context we create one with default scheduling,
      /// hence call send will not block in listeners on thread pool.
      /// </summary>
      public SynchronizationContext SyncContext
      {
         get
         {
            var result = this._syncContext ?? DefaultSyncContext;
            // With no captured or main UI context, a plain SynchronizationContext is returned; its
            // Send runs inline and Post uses the thread pool.
            if (result == null) // null means synchronous UI context, ok we create one
            {
               return new SynchronizationContext();
            }
            return result;
         }
         set
         {
            this._syncContext = value;
         }
      }

      public TypeDomainConverter TypeDomainConverter
      {
         get
         {
            return this._transport.TypeDomainConverter;
         }
      }

      /// <summary>
      /// Change the request timeout for calls involving the VMODL method within the given Vmodl interface class.
      /// This can be used as an override when the operation for a specific method requires a different default timeout time,
      /// such as when a server-side operation expected to take longer than the client default timeout.
      /// Passing a null as the timeout value removes any custom timeout for the specified type.
      /// </summary>
      public void SetTimeoutForVmodlType(Type type, System.Nullable<int> timeoutSecs)
      {
         if (timeoutSecs == null)
         {
            this._typeTimeouts.Remove(type);
         }
         else
         {
            this._typeTimeouts[type] = (int)timeoutSecs;
         }
      }

      /// <summary>
      /// Request timeout in seconds for the specified VMODL method name.
      /// By default all requests are subject to the timeout specified by the 'DefaultTimeout' property.
      /// It can be changed at anytime for subsequent requests.
      /// This can be used as an override when the operation for a specific method requires a different default timeout time,
      /// such as when a server-side operation expected to take longer than the client default timeout.
      /// </summary>
      public int GetTimeoutForMethod(MethodName methodName, bool isAsync)
      {
         // Use the largest of: any method level default timeout, any type level default timeout, or the object default timeout
         var timeoutSecs = isAsync ? this.ActiveAsyncTimeoutSecs : this.ActiveTimeoutSecs;
         // Overrides can only raise the timeout, never lower it: with an active 30, a method
         // timeout 10 and a type timeout 90, the result is 90.
         int methodTimeout;
         if (this.MethodTimeouts.TryGetValue(methodName, out methodTimeout) && methodTimeout > timeoutSecs)
         {
            timeoutSecs = methodTimeout;
         }
         int typeTimeout;
         // The type lookup uses the declaring type of the method, so it matches the interface that
         // was registered with SetTimeoutForVmodlType.
         if (this._typeTimeouts.TryGetValue(methodName.MethodInfo.DeclaringType, out typeTimeout) && typeTimeout > timeoutSecs)
         {
            timeoutSecs = typeTimeout;
         }
         return timeoutSecs;
      }

      /// <summary>
      /// Change the logging for the Soap request for the specified VMODL method name.
      /// This can be used as an override for a method to not log requests.
      /// </summary>
      [Obsolete("Deprecated method. Do not call.")]
      public void DisableLoggingOfRequestForMethod(MethodName method)
      {
         this._methodHideLogs.Add(method);
      }

      [Obsolete("Deprecated method. Do not call.")]
      public bool IsLoggingofRequestDisabled(MethodName methodName)
      {
         if (this._methodHideLogs.Contains(methodName))
         {
            return true;
         }
         else
         {
            return false;
         }
      }

      public virtual EvcDataManager EvcDataManager
      {
         get
         {
            return null;
         }
      }

      public virtual void CreateUpdatesManager(NotifyHandler<UpdatesManager2> handler)
      {
         // By default no secondary manager can be created, so the handler is called synchronously
         // with null.
         handler(null);
      }

      public virtual bool DestroyUpdatesManager(UpdatesManager2 updatesManager)
      {
         var updatesManagerImpl = updatesManager as UpdatesManagerInternal;
         if (updatesManagerImpl == null)
         {
            return false;
         }
         else if (_secondaryUpdatesManagers.Remove(updatesManagerImpl))
         {
            ((UpdatesManager) updatesManager).PropertyCollector.Destroy(null);
            ((UpdatesManager) updatesManager).Enabled = false;
            return true;
         }
         else
         {
            return false;
         }
      }

      void ServiceInternal.Ping()
      {
         // Ping is expected only after StartServerKeepAlive has stored a callback; without one it
         // asserts and does nothing.
         VIDebug.Assert(_pingInternal != null, "Ping callback not set!");
         if (_pingInternal != null)
         {
            _pingInternal();
         }
      }

      LoginSpecInternal ToLoginSpecInternal(ConnectionSpec cnxSpec)
      {
         // A LoginSpecInternal is used as it is; other specs are wrapped in a new LoginSpecImpl.
         if (cnxSpec is LoginSpecInternal)
         {
            return (LoginSpecInternal)cnxSpec;
         }
         if (cnxSpec is LoginSpec)
         {
            return new LoginSpecImpl((LoginSpec)cnxSpec);
         }
         else
         {
            return new LoginSpecImpl(cnxSpec);
         }
      }

      /// <summary>
      /// An external source invoked this service and needsto notified of its demice.
      /// </summary>
      public event SimpleDelegate Disposing
      {
         [MethodImpl(MethodImplOptions.Synchronized)]
         add { this._disposing += value; }
         [MethodImpl(MethodImplOptions.Synchronized)]
         remove { this._disposing -= value; }
      }

      public bool IsDisposed
      {
         get { return _isDisposed; }
      }

      protected virtual void OnDisposing()
      {
         if (_disposing != null)
         {
            // Handlers run once; the list is then cleared so a second Dispose does not call them
            // again.
            _disposing();
            _disposing = null;
         }
      }

      public void Dispose()
      {
         // The flag is set first so code running from Disposing handlers already sees the service
         // as disposed.
         _isDisposed = true;

         // A failing Disposing handler is logged so that updates managers and the transport are
         // still shut down.
         try
         {
            OnDisposing();
         }
         catch (Exception ex)
         {
            this.Log.Trace(ex);
         }

         if (_updatesManager != null)
         {
            _updatesManager.Enabled = false;
         }

         foreach (var updMgr in _secondaryUpdatesManagers)
         {
            updMgr.Enabled = false;
         }

         _transport.Dispose();
         _threadLocalData = null;
      }
      /// <summary>
      /// Returns a header dictionary that can be used to add, remove, or change the additional headers that will be sent to the server
      /// with all future requests made from any thread through this service until the underlying connection is terminated.
      public IHeaderDictionary Headers
      {
         get{ return new HeaderDictionaryImpl(_soapHeaders); }
      }

      /// <summary>
      /// Returns a header dictionary that can be used to add, remove, or change the additional headers that will be sent to the server
      /// with future requests made from the current thread through this service.  The headers returned
      /// by this method take preference over headers stored using the Headers property: they can use the same
      /// name as long-term service headers to override them, or use different names to supplement them.
      /// </summary>
      public IHeaderDictionary ThreadLocalHeaders
      {
         get{ return new HeaderDictionaryImpl(ThreadLocalHeaderMap); }
      }

      /// <summary>
      /// Gets/sets the per-thread header dictioonary instance on the calling thread.
      /// </summary>
      private Map<string, XmlNode> ThreadLocalHeaderMap { get { return this.ThreadLocals.Headers; } }

      /// <summary>
      /// Clears the thread local SOAP header dictionary.
      /// </summary>
      void ServiceInternal2.ClearThreadLocalHeaders()
      {
         if (_threadLocalData == null)
         {
            return;
         }

         ThreadLocalData locals = Thread.GetData(_threadLocalData) as ThreadLocalData;
         if (locals != null)
         {
            // Dropping the whole per-thread object also resets NextCallTimeout on this thread, not
            // only the headers.
            Thread.SetData(_threadLocalData, null);
         }
      }

      Dictionary<string, XmlNode> ServiceInternal.MakeCombinedHeaders()
      {
         // The service-wide headers are copied first so thread headers can replace same-named
         // entries without changing the shared map.
         var combinedHeaders = new Dictionary<string, XmlNode>(_soapHeaders);
         var threadHeaders = this.ThreadLocalHeaderMap;
         foreach (var item in threadHeaders)
         {
            // thread headers override long-term headers with the same names
            combinedHeaders[item.Key] = item.Value;
         }
         return combinedHeaders;
      }
   }
}
