// Stands in for the generated server-API bindings: the virtual machine (Vmomi.VirtualMachine, Vmomi.Vm) and its data objects. Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   /// <summary>
   /// The vSphere VirtualMachine has many more property readers and methods, such as power and
   /// snapshot operations. This stub gives accessors only for resourcePool, datastore and network.
   /// Other properties exist here only as paths in the metadata class below.
   /// </summary>
   public class VirtualMachine : ManagedEntity
   {
      public enum ConnectionState { connected, disconnected, orphaned, inaccessible, invalid }
      public class ConnectionStateArray : ArrayObject<ConnectionState> { public ConnectionStateArray() { } public ConnectionStateArray(int capacity) : base(capacity) { } }

      public enum PowerState { poweredOff, poweredOn, suspended }
      public class PowerStateArray : ArrayObject<PowerState> { public PowerStateArray() { } public PowerStateArray(int capacity) : base(capacity) { } }

      public enum FaultToleranceState { notConfigured, disabled, enabled, needSecondary, starting, running }
      public class FaultToleranceStateArray : ArrayObject<FaultToleranceState> { public FaultToleranceStateArray() { } public FaultToleranceStateArray(int capacity) : base(capacity) { } }

      [PropertyAccessor("resourcePool")]
      public ResourcePool GetResourcePool()
      {
         return (ResourcePool)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.VirtualMachine.PropertyPath.ResourcePool);
      }

      [PropertyAccessor("datastore")]
      public DatastoreArray GetDatastore()
      {
         return (DatastoreArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.VirtualMachine.PropertyPath.Datastore);
      }

      [PropertyAccessor("network")]
      public NetworkArray GetNetwork()
      {
         return (NetworkArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.VirtualMachine.PropertyPath.Network);
      }
   }

   public class VirtualMachineArray : ArrayObject<VirtualMachine>
   {
      public VirtualMachineArray() { }
      public VirtualMachineArray(int capacity) : base(capacity) { }
   }
}

namespace Vmomi.Vm
{
   /// <summary>
   /// The vSphere VirtualMachineRuntimeInfo has many more fields, such as bootTime and device. This
   /// stub keeps only host, the three state enums and question.
   /// </summary>
   public class RuntimeInfo : DataObject
   {
      [FilteredAs("host"), Optional] public HostSystem Host { get; set; }
      [FilteredAs("connectionState")] public VirtualMachine.ConnectionState ConnectionState { get; set; }
      [FilteredAs("powerState")] public VirtualMachine.PowerState PowerState { get; set; }
      [FilteredAs("faultToleranceState")] public VirtualMachine.FaultToleranceState FaultToleranceState { get; set; }
      [FilteredAs("question"), Optional] public QuestionInfo Question { get; set; }
   }

   public class RuntimeInfoArray : ArrayObject<RuntimeInfo> { public RuntimeInfoArray() { } public RuntimeInfoArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// A question the virtual machine waits on an answer for.
   /// </summary>
   public class QuestionInfo : DataObject
   {
      /// <summary>
      /// In the vSphere API, VirtualMachineQuestionInfo also carries choice and message. This stub
      /// keeps id and text only.
      /// </summary>
      [FilteredAs("id")] public string Id { get; set; }
      [FilteredAs("text")] public string Text { get; set; }
   }

   public class QuestionInfoArray : ArrayObject<QuestionInfo> { public QuestionInfoArray() { } public QuestionInfoArray(int capacity) : base(capacity) { } }

   public class FaultToleranceConfigInfo : DataObject
   {
      [FilteredAs("role")] public int Role { get; set; }
      [FilteredAs("instanceUuids")] public StringArray InstanceUuids { get; set; } = new StringArray();
      [FilteredAs("configPaths")] public StringArray ConfigPaths { get; set; } = new StringArray();
   }

   public class FaultToleranceConfigInfoArray : ArrayObject<FaultToleranceConfigInfo> { public FaultToleranceConfigInfoArray() { } public FaultToleranceConfigInfoArray(int capacity) : base(capacity) { } }

   public class FaultTolerancePrimaryConfigInfo : FaultToleranceConfigInfo
   {
      [FilteredAs("secondaries")] public VirtualMachineArray Secondaries { get; set; } = new VirtualMachineArray();
   }

   public class FaultTolerancePrimaryConfigInfoArray : ArrayObject<FaultTolerancePrimaryConfigInfo> { public FaultTolerancePrimaryConfigInfoArray() { } public FaultTolerancePrimaryConfigInfoArray(int capacity) : base(capacity) { } }

   public class FaultToleranceSecondaryConfigInfo : FaultToleranceConfigInfo
   {
      [FilteredAs("primaryVM")] public VirtualMachine PrimaryVM { get; set; }
   }

   public class FaultToleranceSecondaryConfigInfoArray : ArrayObject<FaultToleranceSecondaryConfigInfo> { public FaultToleranceSecondaryConfigInfoArray() { } public FaultToleranceSecondaryConfigInfoArray(int capacity) : base(capacity) { } }
}

namespace VmomiSupport.MetaTypes.Vmomi
{
   using PP = global::VirtualInfrastructure.PropertyPath;

   public class VirtualMachine : ManagedEntity
   {
      public static readonly MethodName CreateSnapshot = new MethodName(typeof(global::Vmomi.VirtualMachine), "CreateSnapshot", "CreateSnapshot_Task");

      public class RuntimePath : DataPath
      {
         public RuntimePath(Type provider, string path) : base(provider, path) { }
         public PP Host { get { return Sub("host"); } }
         public PP ConnectionState { get { return Sub("connectionState"); } }
         public PP PowerState { get { return Sub("powerState"); } }
         public PP FaultToleranceState { get { return Sub("faultToleranceState"); } }
         public PP Question { get { return Sub("question"); } }
      }

      public class SummaryPath : DataPath
      {
         public SummaryPath(Type provider, string path) : base(provider, path) { }
         public RuntimePath Runtime { get { return new RuntimePath(Provider, Value + ".runtime"); } }
         public SummaryConfigPath Config { get { return new SummaryConfigPath(Provider, Value + ".config"); } }
      }

      public class SummaryConfigPath : DataPath
      {
         public SummaryConfigPath(Type provider, string path) : base(provider, path) { }
         public PP Template { get { return Sub("template"); } }
      }

      public class CapabilityPath : DataPath
      {
         public CapabilityPath(Type provider, string path) : base(provider, path) { }
         public PP MultipleSnapshotsSupported { get { return Sub("multipleSnapshotsSupported"); } }
         public PP RecordReplaySupported { get { return Sub("recordReplaySupported"); } }
      }

      public class ConfigPath : DataPath
      {
         public ConfigPath(Type provider, string path) : base(provider, path) { }
         public PP FtInfo { get { return Sub("ftInfo"); } }
         public PP ManagedBy { get { return Sub("managedBy"); } }
         public ArrayPath ExtraConfig { get { return new ArrayPath(Provider, Value + ".extraConfig"); } }
      }

      public new class PropertyPath : ManagedEntity.PropertyPath
      {
         public static readonly PP ResourcePool = new PP(typeof(global::Vmomi.VirtualMachine), "resourcePool");
         public static readonly PP ParentVApp = new PP(typeof(global::Vmomi.VirtualMachine), "parentVApp");
         public static readonly RuntimePath Runtime = new RuntimePath(typeof(global::Vmomi.VirtualMachine), "runtime");
         public static readonly SummaryPath Summary = new SummaryPath(typeof(global::Vmomi.VirtualMachine), "summary");
         public static readonly CapabilityPath Capability = new CapabilityPath(typeof(global::Vmomi.VirtualMachine), "capability");
         public static readonly ConfigPath Config = new ConfigPath(typeof(global::Vmomi.VirtualMachine), "config");
         public static readonly ArrayPath Datastore = new ArrayPath(typeof(global::Vmomi.VirtualMachine), "datastore");
         public static readonly ArrayPath Network = new ArrayPath(typeof(global::Vmomi.VirtualMachine), "network");
      }
   }
}

namespace VmomiSupport.NamemapSetters
{
   using VirtualInfrastructure.Utils;

   public static class VmTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.VirtualMachine"] = "VirtualMachine";
         types["Vmomi.VirtualMachine+ConnectionState"] = "VirtualMachineConnectionState";
         enums["Vmomi.VirtualMachine+ConnectionState"] = new[] { "connected", "disconnected", "orphaned", "inaccessible", "invalid" };
         types["Vmomi.VirtualMachine+PowerState"] = "VirtualMachinePowerState";
         enums["Vmomi.VirtualMachine+PowerState"] = new[] { "poweredOff", "poweredOn", "suspended" };
         types["Vmomi.VirtualMachine+FaultToleranceState"] = "VirtualMachineFaultToleranceState";
         enums["Vmomi.VirtualMachine+FaultToleranceState"] = new[] { "notConfigured", "disabled", "enabled", "needSecondary", "starting", "running" };
         types["Vmomi.Vm.RuntimeInfo"] = "VirtualMachineRuntimeInfo";
         types["Vmomi.Vm.QuestionInfo"] = "VirtualMachineQuestionInfo";
         types["Vmomi.Vm.FaultToleranceConfigInfo"] = "FaultToleranceConfigInfo";
         types["Vmomi.Vm.FaultTolerancePrimaryConfigInfo"] = "FaultTolerancePrimaryConfigInfo";
         types["Vmomi.Vm.FaultToleranceSecondaryConfigInfo"] = "FaultToleranceSecondaryConfigInfo";
      }
   }
}
