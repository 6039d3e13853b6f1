using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace VmomiSupport
{
   /// <summary>
   /// A connection to one server: its session, timeouts, events and the managers built on it.
   /// Implemented by BaseService.
   /// </summary>
   public interface Service
   {
      MultiServiceGroup MultiServiceGroup { get; }
      [Optional] string ServerUuid { get; }
      ConnectionInfo ConnectionInfo { get; }
      ClientSpec ClientSpec { get; }
      CommandLine UserOptions { get; }
      Logger Log { get; }
      Diagnostics VIDebug { get; }
      string InstanceName { get; set; }
      Cookie SessionCookie { get; }
      bool Connected { get; }
      SynchronizationContext SyncContext { get; }

      event NotifyHandler<ServiceEventArgs> EventListeners;
      event SimpleDelegate Disposing;
      bool IsDisposed { get; }

      void EstablishConnection(ConnectionSpec cnxSpec);
      void StartServerKeepAlive(SimpleDelegate callback);

      UpdatesManager UpdatesManager { get; }
      ManagedObjectLookup ManagedObjects { get; }
      TypeDomainConverter TypeDomainConverter { get; }
      Vmomi.ServiceInstanceContent ServiceInstanceContent { get; }
      Vmomi.InternalServiceInstanceContent InternalContent { get; }
      InventoryData Inventory { get; }
      CatalogManager CatalogManager { get; }
      PermissionsManager PermissionsManager { get; }
      ManagedEntityTagsManager ManagedEntityTagsManager { get; }
      VMFTConfigDataManager VMFTConfigDataManager { get; }
      AlarmDataManager AlarmsDataManager { get; }
      EvcDataManager EvcDataManager { get; }

      int DefaultTimeoutSecs { get; set; }
      int DefaultAsyncTimeoutSecs { get; set; }
      int? TimeoutSecs { get; set; }
      int? AsyncTimeoutSecs { get; set; }
      int? NextCallTimeout { get; set; }
      int ActiveTimeoutSecs { get; }
      int ActiveAsyncTimeoutSecs { get; }
      IDictionary<MethodName, int> MethodTimeouts { get; }
      void SetTimeoutForVmodlType(Type type, int? timeoutSecs);
      int GetTimeoutForMethod(MethodName methodName, bool isAsync);

      /// <summary>
      /// Headers sent with every later request of this service.
      /// </summary>
      IHeaderDictionary Headers { get; }

      /// <summary>
      /// Headers sent with the later requests of the calling thread; they win over Headers.
      /// </summary>
      IHeaderDictionary ThreadLocalHeaders { get; }
   }

   /// <summary>
   /// A service that shares container views and makes updates managers of its own.
   /// </summary>
   public interface Service2 : Service
   {
      ContainerViewRepository ContainerViewRepository { get; }
      void CreateUpdatesManager(NotifyHandler<UpdatesManager2> handler);
      bool DestroyUpdatesManager(UpdatesManager2 updatesManager);
   }
}
