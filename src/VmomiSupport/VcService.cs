/*
 * Declares what a management-server service adds to Service2. Login goes either through a
 * LoginWorker, started with a completion handler and reporting progress through
 * LoginProgressChanged, or through a direct Login that returns a bool. Logout and the AutoRelogin
 * switch sit beside them, with read access to server state such as the current session, clock
 * skew, performance counters, custom fields and their change event, privilege ids and extensions.
 */
using System;
using System.Collections.Generic;
using VirtualInfrastructure;
using VmomiSupport.Certificate;

namespace VmomiSupport
{
   /// <summary>
   /// The service of one management server: login, session and the data loaded after login.
   /// Implemented by VcServiceImpl.
   /// </summary>
   public interface VcService : Service2
   {
      LoginWorker StartLogin(LoginSpec loginSpec, LoginCompletedEventHandler OnLoginCompleted, bool enableProfiling);
      event LoginProgressChangedEventHandler LoginProgressChanged;
      void InitializeTransport(ConnectionSpec cnxSpec);
      bool Login(LoginSpec loginSpec);
      void Logout();
      bool AutoRelogin { get; set; }

      Vmomi.ServiceInstance ServiceInstance { get; }
      Vmomi.UserSession CurrentSession { get; }
      Vmomi.ServiceDirectory.ServiceEndpoint[] VimEndpoints { get; }
      TimeSpan ServerTimeSkew { get; }
      IDictionary<int, Vmomi.PerformanceManager.CounterInfo> PerformanceCounters { get; set; }
      Vmomi.CustomFieldsManager.FieldDefArray CustomFields { get; }
      event NotifyChange OnCustomFieldsChange;
      Vmomi.Dvs.HostProductSpecArray HostProductSpecsForDvs { get; }
      void FetchHostProductSpec();

      PrivilegeIds PrivilegeIDs { get; }
      VimDescriptions EntityDescriptions { get; }
      VirtualInfrastructure.MetaData.Task TaskMetaData { get; }
      SSLSettings SSLSettings { get; }
      VcExtensionManager VcExtensionManager { get; }
      InventoryData NewInventoryInstance();
   }
}
