// Stands in for the generated server-API bindings: the managed objects and methods that the service names only to give them longer timeouts (VcServiceImpl.SetTimeouts). Written from the callers in src/.
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   /// <summary>
   /// These managed objects have empty bodies in this stub and declare no wrapper methods. On the
   /// server, UserDirectory answers RetrieveUserGroups and HostNetworkSystem answers
   /// UpdateNetworkConfig, for example. Here those calls appear only as entries in the MethodName
   /// tables below.
   /// </summary>
   public class UserDirectory : ManagedObject { }
   public class UserDirectoryArray : ArrayObject<UserDirectory> { public UserDirectoryArray() { } public UserDirectoryArray(int capacity) : base(capacity) { } }

   public class EnvironmentBrowser : ManagedObject { }
   public class EnvironmentBrowserArray : ArrayObject<EnvironmentBrowser> { public EnvironmentBrowserArray() { } public EnvironmentBrowserArray(int capacity) : base(capacity) { } }
}

namespace Vmomi.Host
{
   public class NetworkSystem : ManagedObject { }
   public class NetworkSystemArray : ArrayObject<NetworkSystem> { public NetworkSystemArray() { } public NetworkSystemArray(int capacity) : base(capacity) { } }

   public class ActiveDirectoryAuthentication : ManagedObject { }
   public class ActiveDirectoryAuthenticationArray : ArrayObject<ActiveDirectoryAuthentication> { public ActiveDirectoryAuthenticationArray() { } public ActiveDirectoryAuthenticationArray(int capacity) : base(capacity) { } }

   public class HealthStatusSystem : ManagedObject { }
   public class HealthStatusSystemArray : ArrayObject<HealthStatusSystem> { public HealthStatusSystemArray() { } public HealthStatusSystemArray(int capacity) : base(capacity) { } }

   public class StorageSystem : ManagedObject { }
   public class StorageSystemArray : ArrayObject<StorageSystem> { public StorageSystemArray() { } public StorageSystemArray(int capacity) : base(capacity) { } }

   public class DatastoreSystem : ManagedObject { }
   public class DatastoreSystemArray : ArrayObject<DatastoreSystem> { public DatastoreSystemArray() { } public DatastoreSystemArray(int capacity) : base(capacity) { } }

   public class DiagnosticSystem : ManagedObject { }
   public class DiagnosticSystemArray : ArrayObject<DiagnosticSystem> { public DiagnosticSystemArray() { } public DiagnosticSystemArray(int capacity) : base(capacity) { } }
}

namespace Vmomi.Profile.Host
{
   public class HostProfile : ManagedObject { }
   public class HostProfileArray : ArrayObject<HostProfile> { public HostProfileArray() { } public HostProfileArray(int capacity) : base(capacity) { } }
}

namespace VmomiSupport.MetaTypes.Vmomi
{
   public class UserDirectory
   {
      public static readonly MethodName RetrieveUserGroups =
         new MethodName(typeof(global::Vmomi.UserDirectory), "RetrieveUserGroups", "RetrieveUserGroups");
   }

   public class EnvironmentBrowser
   {
      public static readonly MethodName QueryConfigTarget =
         new MethodName(typeof(global::Vmomi.EnvironmentBrowser), "QueryConfigTarget", "QueryConfigTarget");
   }
}

namespace VmomiSupport.MetaTypes.Vmomi.Host
{
   public class NetworkSystem
   {
      public static readonly MethodName UpdateNetworkConfig =
         new MethodName(typeof(global::Vmomi.Host.NetworkSystem), "UpdateNetworkConfig", "UpdateNetworkConfig");
      public static readonly MethodName AddServiceConsoleVirtualNic =
         new MethodName(typeof(global::Vmomi.Host.NetworkSystem), "AddServiceConsoleVirtualNic", "AddServiceConsoleVirtualNic");
      public static readonly MethodName AddVirtualNic =
         new MethodName(typeof(global::Vmomi.Host.NetworkSystem), "AddVirtualNic", "AddVirtualNic");
      public static readonly MethodName UpdateServiceConsoleVirtualNic =
         new MethodName(typeof(global::Vmomi.Host.NetworkSystem), "UpdateServiceConsoleVirtualNic", "UpdateServiceConsoleVirtualNic");
      public static readonly MethodName RemovePortGroup =
         new MethodName(typeof(global::Vmomi.Host.NetworkSystem), "RemovePortGroup", "RemovePortGroup");
   }

   public class ActiveDirectoryAuthentication
   {
      public static readonly MethodName JoinDomain =
         new MethodName(typeof(global::Vmomi.Host.ActiveDirectoryAuthentication), "JoinDomain", "JoinDomain_Task");
   }

   public class HealthStatusSystem
   {
      public static readonly MethodName ResetSystemHealthInfo =
         new MethodName(typeof(global::Vmomi.Host.HealthStatusSystem), "ResetSystemHealthInfo", "ResetSystemHealthInfo");
   }
}

namespace VmomiSupport.MetaTypes.Vmomi.Profile.Host
{
   public class HostProfile
   {
      public static readonly MethodName Execute =
         new MethodName(typeof(global::Vmomi.Profile.Host.HostProfile), "Execute", "ExecuteHostProfile");
   }
}

namespace VmomiSupport.NamemapSetters
{
   public static class ServiceTimeoutTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.UserDirectory"] = "UserDirectory";
         types["Vmomi.EnvironmentBrowser"] = "EnvironmentBrowser";
         types["Vmomi.Host.NetworkSystem"] = "HostNetworkSystem";
         types["Vmomi.Host.ActiveDirectoryAuthentication"] = "HostActiveDirectoryAuthentication";
         types["Vmomi.Host.HealthStatusSystem"] = "HostHealthStatusSystem";
         types["Vmomi.Host.StorageSystem"] = "HostStorageSystem";
         types["Vmomi.Host.DatastoreSystem"] = "HostDatastoreSystem";
         types["Vmomi.Host.DiagnosticSystem"] = "HostDiagnosticSystem";
         types["Vmomi.Profile.Host.HostProfile"] = "HostProfile";
      }
   }
}
