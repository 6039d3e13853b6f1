// Stands in for the generated server-API bindings: the service instance, its contents, the
// session manager and the proxy service (Vmomi). Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   /// <summary>
   /// Here ServiceInstance exposes only capability as a property. The server's ServiceInstance also
   /// publishes content and serverClock as properties.
   /// </summary>
   public class ServiceInstance : ManagedObject
   {
      public ServiceInstanceContent RetrieveContent()
      {
         return (ServiceInstanceContent)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.ServiceInstance.RetrieveContent);
      }

      public InternalServiceInstanceContent RetrieveInternalContent()
      {
         return (InternalServiceInstanceContent)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.ServiceInstance.RetrieveInternalContent);
      }

      public DateTime CurrentTime()
      {
         return (DateTime)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.ServiceInstance.CurrentTime);
      }

      public MethodInvocation CurrentTime(MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.ServiceInstance.CurrentTime);
      }

      [PropertyAccessor("capability")]
      public Capability GetCapability()
      {
         return (Capability)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.ServiceInstance.PropertyPath.Capability);
      }

      [PropertyAccessor("capability"), Async]
      public PropertyInvocation GetCapability(PropertyInvocationReturnHandler h)
      {
         return InvokePropertyGet(h, VmomiSupport.MetaTypes.Vmomi.ServiceInstance.PropertyPath.Capability);
      }
   }

   public class ServiceInstanceArray : ArrayObject<ServiceInstance>
   {
      public ServiceInstanceArray() {} public ServiceInstanceArray(int capacity) : base(capacity) {}
   }

   /// <summary>
   /// This stub keeps only some of ServiceContent's fields. The server's ServiceContent also names
   /// managers such as searchIndex, eventManager, fileManager and userDirectory, and this class
   /// holds none of them.
   /// </summary>
   public class ServiceInstanceContent : DataObject
   {
      [FilteredAs("rootFolder")] public Folder RootFolder { get; set; }
      [FilteredAs("propertyCollector")] public Core.PropertyCollector PropertyCollector { get; set; }
      [FilteredAs("viewManager"), Optional] public View.ViewManager ViewManager { get; set; }
      [FilteredAs("about")] public AboutInfo About { get; set; }
      [FilteredAs("setting"), Optional] public Option.OptionManager Setting { get; set; }
      [FilteredAs("sessionManager"), Optional] public SessionManager SessionManager { get; set; }
      [FilteredAs("authorizationManager"), Optional] public AuthorizationManager AuthorizationManager { get; set; }
      [FilteredAs("perfManager"), Optional] public PerformanceManager PerfManager { get; set; }
      [FilteredAs("customFieldsManager"), Optional] public CustomFieldsManager CustomFieldsManager { get; set; }
      [FilteredAs("taskManager"), Optional] public TaskManager TaskManager { get; set; }
      [FilteredAs("extensionManager"), Optional] public ExtensionManager ExtensionManager { get; set; }
      [FilteredAs("localizationManager"), Optional] public LocalizationManager LocalizationManager { get; set; }
      [FilteredAs("dvSwitchManager"), Optional] public Dvs.DistributedVirtualSwitchManager DvSwitchManager { get; set; }
   }

   public class ServiceInstanceContentArray : ArrayObject<ServiceInstanceContent>
   {
      public ServiceInstanceContentArray() {} public ServiceInstanceContentArray(int capacity) : base(capacity) {}
   }

   public class InternalServiceInstanceContent : DataObject
   {
      [FilteredAs("serviceDirectory"), Optional] public ServiceDirectory ServiceDirectory { get; set; }
      [FilteredAs("proxyService"), Optional] public ProxyService ProxyService { get; set; }
   }

   public class InternalServiceInstanceContentArray : ArrayObject<InternalServiceInstanceContent>
   {
      public InternalServiceInstanceContentArray() {} public InternalServiceInstanceContentArray(int capacity) : base(capacity) {}
   }

   /// <summary>
   /// The server's AboutInfo also reports name, fullName, vendor, build and apiVersion. This stub
   /// holds only the five values below.
   /// </summary>
   public class AboutInfo : DataObject
   {
      [FilteredAs("version")] public string Version { get; set; }
      [FilteredAs("osType")] public string OsType { get; set; }
      [FilteredAs("productLineId")] public string ProductLineId { get; set; }
      [FilteredAs("apiType")] public string ApiType { get; set; }
      [FilteredAs("instanceUuid"), Optional] public string InstanceUuid { get; set; }
   }

   public class AboutInfoArray : ArrayObject<AboutInfo>
   {
      public AboutInfoArray() {} public AboutInfoArray(int capacity) : base(capacity) {}
   }

   public class SessionManager : ManagedObject
   {
      public UserSession Login(string userName, string password, string locale)
      {
         return (UserSession)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.SessionManager.Login, userName, password, locale);
      }

      public UserSession LoginBySSPI(string base64Token, string locale)
      {
         return (UserSession)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.SessionManager.LoginBySSPI, base64Token, locale);
      }

      public UserSession LoginBySessionTicket(string ticket)
      {
         return (UserSession)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.SessionManager.LoginBySessionTicket, ticket);
      }

      public UserSession CloneSession(string cloneTicket)
      {
         return (UserSession)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.SessionManager.CloneSession, cloneTicket);
      }

      public string AcquireSessionTicket(string serviceKey)
      {
         return (string)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.SessionManager.AcquireSessionTicket, serviceKey);
      }

      public void Logout()
      {
         InvokeMethod(VmomiSupport.MetaTypes.Vmomi.SessionManager.Logout);
      }

      [PropertyAccessor("currentSession")]
      public UserSession GetCurrentSession()
      {
         return (UserSession)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.SessionManager.PropertyPath.CurrentSession);
      }
   }

   public class SessionManagerArray : ArrayObject<SessionManager>
   {
      public SessionManagerArray() {} public SessionManagerArray(int capacity) : base(capacity) {}
   }

   /// <summary>
   /// The server's UserSession also carries key, fullName, loginTime and lastActiveTime. This stub
   /// holds only the user name and the locale.
   /// </summary>
   public class UserSession : DataObject
   {
      [FilteredAs("userName")] public string UserName { get; set; }
      [FilteredAs("locale")] public string Locale { get; set; }
   }

   public class UserSessionArray : ArrayObject<UserSession>
   {
      public UserSessionArray() {} public UserSessionArray(int capacity) : base(capacity) {}
   }

   public class ProxyService : ManagedObject
   {
      [PropertyAccessor("httpPort"), Async]
      public PropertyInvocation GetHttpPort(PropertyInvocationReturnHandler h)
      {
         return InvokePropertyGet(h, VmomiSupport.MetaTypes.Vmomi.ProxyService.PropertyPath.HttpPort);
      }
   }

   public class ProxyServiceArray : ArrayObject<ProxyService>
   {
      public ProxyServiceArray() {} public ProxyServiceArray(int capacity) : base(capacity) {}
   }
}

namespace VmomiSupport.MetaTypes.Vmomi
{
   public class ServiceInstance
   {
      public static readonly MethodName RetrieveContent = new MethodName(typeof(global::Vmomi.ServiceInstance), "RetrieveContent", "RetrieveServiceContent");
      public static readonly MethodName RetrieveInternalContent = new MethodName(typeof(global::Vmomi.ServiceInstance), "RetrieveInternalContent", "RetrieveInternalContent");
      public static readonly MethodName CurrentTime = new MethodName(typeof(global::Vmomi.ServiceInstance), "CurrentTime", "CurrentTime");

      public class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath Capability =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.ServiceInstance), "capability");
      }
   }

   public class SessionManager
   {
      public static readonly MethodName Login = new MethodName(typeof(global::Vmomi.SessionManager), "Login", "Login");
      public static readonly MethodName LoginBySSPI = new MethodName(typeof(global::Vmomi.SessionManager), "LoginBySSPI", "LoginBySSPI");
      public static readonly MethodName LoginBySessionTicket = new MethodName(typeof(global::Vmomi.SessionManager), "LoginBySessionTicket", "LoginBySessionTicket");
      public static readonly MethodName LoginBySSLThumbprint = new MethodName(typeof(global::Vmomi.SessionManager), "LoginBySSLThumbprint", "LoginBySSLThumbprint");
      public static readonly MethodName LoginExtension = new MethodName(typeof(global::Vmomi.SessionManager), "LoginExtension", "LoginExtensionByCertificate");
      public static readonly MethodName CloneSession = new MethodName(typeof(global::Vmomi.SessionManager), "CloneSession", "CloneSession");
      public static readonly MethodName AcquireSessionTicket = new MethodName(typeof(global::Vmomi.SessionManager), "AcquireSessionTicket", "AcquireSessionTicket");
      public static readonly MethodName Logout = new MethodName(typeof(global::Vmomi.SessionManager), "Logout", "Logout");

      public class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath CurrentSession =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.SessionManager), "currentSession");
      }
   }

   public class ProxyService
   {
      public class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath HttpPort =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.ProxyService), "httpPort");
      }
   }
}

namespace VmomiSupport.NamemapSetters
{
   public static class ServiceInstanceTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.ServiceInstance"] = "ServiceInstance";
         types["Vmomi.ServiceInstanceContent"] = "ServiceContent";
         types["Vmomi.InternalServiceInstanceContent"] = "InternalServiceContent";
         types["Vmomi.AboutInfo"] = "AboutInfo";
         types["Vmomi.SessionManager"] = "SessionManager";
         types["Vmomi.UserSession"] = "UserSession";
         types["Vmomi.ProxyService"] = "ProxyService";
      }
   }
}
