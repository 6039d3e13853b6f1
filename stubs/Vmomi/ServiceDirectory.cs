// Stands in for the generated server-API bindings: the service directory (Vmomi.ServiceDirectory) with its endpoints. Written from the callers in src/.
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   /// <summary>
   /// Lists the endpoints (servers and their web services) that belong together.
   /// </summary>
   public class ServiceDirectory : ManagedObject
   {
      public ServiceEndpointArray QueryServiceEndpointList()
      {
         return (ServiceEndpointArray)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.ServiceDirectory.QueryServiceEndpointList);
      }

      public MethodInvocation QueryServiceEndpointList(MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.ServiceDirectory.QueryServiceEndpointList);
      }

      public class ServiceEndpoint : DataObject, Identifiable
      {
         [FilteredAs("key")] public string Key { get; set; }
         [FilteredAs("instanceUuid")] public string InstanceUuid { get; set; }
         [FilteredAs("instanceName")] public string InstanceName { get; set; }
         [FilteredAs("protocol")] public string Protocol { get; set; }
         [FilteredAs("url")] public string Url { get; set; }
      }

      public class ServiceEndpointArray : ArrayObject<ServiceEndpoint>
      {
         public ServiceEndpointArray() { }
         public ServiceEndpointArray(int capacity) : base(capacity) { }
      }

      public enum ServiceProtocol
      {
         VMOMI,
         webserver
      }

      public class ServiceProtocolArray : ArrayObject<ServiceProtocol>
      {
         public ServiceProtocolArray() { }
         public ServiceProtocolArray(int capacity) : base(capacity) { }
      }
   }

   public class ServiceDirectoryArray : ArrayObject<ServiceDirectory>
   {
      public ServiceDirectoryArray() { }
      public ServiceDirectoryArray(int capacity) : base(capacity) { }
   }
}

namespace VmomiSupport.MetaTypes.Vmomi
{
   public class ServiceDirectory
   {
      public static readonly MethodName QueryServiceEndpointList =
         new MethodName(typeof(global::Vmomi.ServiceDirectory), "QueryServiceEndpointList", "QueryServiceEndpointList");
   }
}

namespace VmomiSupport.NamemapSetters
{
   public static class ServiceDirectoryTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.ServiceDirectory"] = "ServiceDirectory";
         types["Vmomi.ServiceDirectory+ServiceEndpoint"] = "ServiceEndpoint";
         types["Vmomi.ServiceDirectory+ServiceProtocol"] = "ServiceProtocol";
         enums["Vmomi.ServiceDirectory+ServiceProtocol"] = new[] { "vmomi", "webserver" };
      }
   }
}
