// Stands in for the generated server-API bindings: the host system (Vmomi.HostSystem, Vmomi.Host) and its data objects. Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   /// <summary>
   /// Only the datastore and network readers exist in this stub, while the server API's host object
   /// has many more properties and methods.
   /// </summary>
   public class HostSystem : ManagedEntity
   {
      public enum ConnectionState { connected, notResponding, disconnected }
      public class ConnectionStateArray : ArrayObject<ConnectionState> { public ConnectionStateArray() { } public ConnectionStateArray(int capacity) : base(capacity) { } }

      public enum PowerState { poweredOn, poweredOff, standBy, unknown }
      public class PowerStateArray : ArrayObject<PowerState> { public PowerStateArray() { } public PowerStateArray(int capacity) : base(capacity) { } }

      [PropertyAccessor("datastore")]
      public DatastoreArray GetDatastore()
      {
         return (DatastoreArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.HostSystem.PropertyPath.Datastore);
      }

      [PropertyAccessor("network")]
      public NetworkArray GetNetwork()
      {
         return (NetworkArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.HostSystem.PropertyPath.Network);
      }
   }

   public class HostSystemArray : ArrayObject<HostSystem>
   {
      public HostSystemArray() { }
      public HostSystemArray(int capacity) : base(capacity) { }
   }
}

namespace Vmomi.Host
{
   /// <summary>
   /// The summary of a host as listed in the inventory.
   /// </summary>
   public class Summary : DataObject
   {
      [FilteredAs("host"), Optional] public HostSystem Host { get; set; }
      [FilteredAs("runtime"), Optional] public RuntimeInfo Runtime { get; set; }
      [FilteredAs("config"), Optional] public ConfigSummary Config { get; set; }
      [FilteredAs("overallStatus")] public ManagedEntity.Status OverallStatus { get; set; }
   }

   public class SummaryArray : ArrayObject<Summary> { public SummaryArray() { } public SummaryArray(int capacity) : base(capacity) { } }

   public class RuntimeInfo : DataObject
   {
      [FilteredAs("connectionState")] public HostSystem.ConnectionState ConnectionState { get; set; }
      [FilteredAs("powerState")] public HostSystem.PowerState PowerState { get; set; }
      [FilteredAs("inMaintenanceMode")] public bool InMaintenanceMode { get; set; }
   }

   public class RuntimeInfoArray : ArrayObject<RuntimeInfo> { public RuntimeInfoArray() { } public RuntimeInfoArray(int capacity) : base(capacity) { } }

   public class ConfigSummary : DataObject
   {
      [FilteredAs("name")] public string Name { get; set; }
      [FilteredAs("port")] public int Port { get; set; }
      [FilteredAs("vmotionEnabled")] public bool VmotionEnabled { get; set; }
      [FilteredAs("product"), Optional] public AboutInfo Product { get; set; }
   }

   public class ConfigSummaryArray : ArrayObject<ConfigSummary> { public ConfigSummaryArray() { } public ConfigSummaryArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// Three flags are declared here, out of the many capability flags of the server API's host.
   /// </summary>
   public class Capability : DataObject
   {
      [FilteredAs("vmotionSupported")] public bool VmotionSupported { get; set; }
      [FilteredAs("ftSupported"), Optional] public bool? FtSupported { get; set; }
      [FilteredAs("recordReplaySupported"), Optional] public bool? RecordReplaySupported { get; set; }
   }

   public class CapabilityArray : ArrayObject<Capability> { public CapabilityArray() { } public CapabilityArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// How a host mounts a datastore.
   /// </summary>
   public class MountInfo : DataObject
   {
      [FilteredAs("path"), Optional] public string Path { get; set; }
      [FilteredAs("accessMode")] public string AccessMode { get; set; }
      [FilteredAs("accessible"), Optional] public bool? Accessible { get; set; }
   }

   public class MountInfoArray : ArrayObject<MountInfo> { public MountInfoArray() { } public MountInfoArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// This class declares no hyperthreadInfo reader and no methods, while the server API's CPU
   /// scheduler has methods to enable and disable hyperthreading.
   /// </summary>
   public class CpuSchedulerSystem : ManagedObject
   {
      public class HyperThreadScheduleInfo : DataObject
      {
         [FilteredAs("available")] public bool Available { get; set; }
         [FilteredAs("active")] public bool Active { get; set; }
         [FilteredAs("config")] public bool Config { get; set; }
      }

      public class HyperThreadScheduleInfoArray : ArrayObject<HyperThreadScheduleInfo> { public HyperThreadScheduleInfoArray() { } public HyperThreadScheduleInfoArray(int capacity) : base(capacity) { } }
   }

   public class CpuSchedulerSystemArray : ArrayObject<CpuSchedulerSystem> { public CpuSchedulerSystemArray() { } public CpuSchedulerSystemArray(int capacity) : base(capacity) { } }
}

namespace VmomiSupport.MetaTypes.Vmomi
{
   using PP = global::VirtualInfrastructure.PropertyPath;

   public class HostSystem : ManagedEntity
   {
      public class SummaryPath : DataPath
      {
         public SummaryPath(Type provider, string path) : base(provider, path) { }
         public RuntimePath Runtime { get { return new RuntimePath(Provider, Value + ".runtime"); } }
         public ConfigSummaryPath Config { get { return new ConfigSummaryPath(Provider, Value + ".config"); } }
      }

      public class RuntimePath : DataPath
      {
         public RuntimePath(Type provider, string path) : base(provider, path) { }
         public PP ConnectionState { get { return Sub("connectionState"); } }
         public PP PowerState { get { return Sub("powerState"); } }
         public PP InMaintenanceMode { get { return Sub("inMaintenanceMode"); } }
      }

      public class ConfigSummaryPath : DataPath
      {
         public ConfigSummaryPath(Type provider, string path) : base(provider, path) { }
         public PP VmotionEnabled { get { return Sub("vmotionEnabled"); } }
         public PP Product { get { return Sub("product"); } }
      }

      public class ConfigManagerPath : DataPath
      {
         public ConfigManagerPath(Type provider, string path) : base(provider, path) { }
         public PP CpuScheduler { get { return Sub("cpuScheduler"); } }
      }

      public new class PropertyPath : ManagedEntity.PropertyPath
      {
         public static readonly SummaryPath Summary = new SummaryPath(typeof(global::Vmomi.HostSystem), "summary");
         public static readonly PP Capability = new PP(typeof(global::Vmomi.HostSystem), "capability");
         public static readonly ArrayPath ConfigIssue = new ArrayPath(typeof(global::Vmomi.HostSystem), "configIssue");
         public static readonly ArrayPath Datastore = new ArrayPath(typeof(global::Vmomi.HostSystem), "datastore");
         public static readonly ArrayPath Network = new ArrayPath(typeof(global::Vmomi.HostSystem), "network");
         public static readonly ConfigManagerPath ConfigManager = new ConfigManagerPath(typeof(global::Vmomi.HostSystem), "configManager");
      }
   }
}

namespace VmomiSupport.MetaTypes.Vmomi.Host
{
   using PP = global::VirtualInfrastructure.PropertyPath;

   public class CpuSchedulerSystem
   {
      public class PropertyPath
      {
         public static readonly PP HyperthreadInfo = new PP(typeof(global::Vmomi.Host.CpuSchedulerSystem), "hyperthreadInfo");
      }
   }
}

namespace VmomiSupport.NamemapSetters
{
   using VirtualInfrastructure.Utils;

   public static class HostTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.HostSystem"] = "HostSystem";
         types["Vmomi.HostSystem+ConnectionState"] = "HostSystemConnectionState";
         enums["Vmomi.HostSystem+ConnectionState"] = new[] { "connected", "notResponding", "disconnected" };
         types["Vmomi.HostSystem+PowerState"] = "HostSystemPowerState";
         enums["Vmomi.HostSystem+PowerState"] = new[] { "poweredOn", "poweredOff", "standBy", "unknown" };
         types["Vmomi.Host.Summary"] = "HostListSummary";
         types["Vmomi.Host.RuntimeInfo"] = "HostRuntimeInfo";
         types["Vmomi.Host.ConfigSummary"] = "HostConfigSummary";
         types["Vmomi.Host.Capability"] = "HostCapability";
         types["Vmomi.Host.MountInfo"] = "HostMountInfo";
         types["Vmomi.Host.CpuSchedulerSystem"] = "HostCpuSchedulerSystem";
         types["Vmomi.Host.CpuSchedulerSystem+HyperThreadScheduleInfo"] = "HostHyperThreadScheduleInfo";
      }
   }
}
