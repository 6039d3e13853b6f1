// Stands in for the generated server-API bindings: the managed entities of the inventory (folders, datacenters, compute resources, pools, vApps, networks, switches) with their data objects. Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   /// <summary>
   /// Only four property accessors are declared; the vSphere ManagedEntity also exposes properties
   /// such as overallStatus, tag and customValue, and methods such as Rename_Task and Destroy_Task,
   /// none of which this stub offers.
   /// </summary>
   public class ManagedEntity : ManagedObject
   {
      public enum Status { gray, green, yellow, red }
      public class StatusArray : ArrayObject<Status> { public StatusArray() { } public StatusArray(int capacity) : base(capacity) { } }

      [PropertyAccessor("name")]
      public string GetName()
      {
         return (string)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name);
      }

      [PropertyAccessor("parent")]
      public ManagedEntity GetParent()
      {
         return (ManagedEntity)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.ManagedEntity.PropertyPath.Parent);
      }

      [PropertyAccessor("effectiveRole")]
      public IntArray GetEffectiveRole()
      {
         return (IntArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.ManagedEntity.PropertyPath.EffectiveRole);
      }

      [PropertyAccessor("disabledMethod")]
      public MethodNameArray GetDisabledMethod()
      {
         return (MethodNameArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.ManagedEntity.PropertyPath.DisabledMethod);
      }
   }

   public class ManagedEntityArray : ArrayObject<ManagedEntity>
   {
      public ManagedEntityArray() { }
      public ManagedEntityArray(int capacity) : base(capacity) { }
      public ManagedEntityArray(ManagedEntity[] items) : base(items) { }
   }

   /// <summary>
   /// This stub can only read childEntity and childType; the vSphere Folder methods, such as
   /// CreateFolder and MoveIntoFolder_Task, are not declared.
   /// </summary>
   public class Folder : ManagedEntity
   {
      [PropertyAccessor("childEntity")]
      public ManagedEntityArray GetChildEntity()
      {
         return (ManagedEntityArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.Folder.PropertyPath.ChildEntity);
      }

      [PropertyAccessor("childType")]
      public TypeArray GetChildType()
      {
         return (TypeArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.Folder.PropertyPath.ChildType);
      }

      [PropertyAccessor("childType"), Async]
      public PropertyInvocation GetChildType(PropertyInvocationReturnHandler h)
      {
         return InvokePropertyGet(h, VmomiSupport.MetaTypes.Vmomi.Folder.PropertyPath.ChildType);
      }
   }

   public class FolderArray : ArrayObject<Folder> { public FolderArray() { } public FolderArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// Empty body: the vSphere StoragePod adds summary and podStorageDrsEntry, which this stub has
   /// only as paths in the meta types below, with no accessors.
   /// </summary>
   public class StoragePod : Folder { }

   public class StoragePodArray : ArrayObject<StoragePod> { public StoragePodArray() { } public StoragePodArray(int capacity) : base(capacity) { } }

   public class Datacenter : ManagedEntity
   {
      [PropertyAccessor("vmFolder")]
      public Folder GetVmFolder()
      {
         return (Folder)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.Datacenter.PropertyPath.VmFolder);
      }

      [PropertyAccessor("hostFolder")]
      public Folder GetHostFolder()
      {
         return (Folder)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.Datacenter.PropertyPath.HostFolder);
      }

      [PropertyAccessor("datastoreFolder")]
      public Folder GetDatastoreFolder()
      {
         return (Folder)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.Datacenter.PropertyPath.DatastoreFolder);
      }

      [PropertyAccessor("networkFolder")]
      public Folder GetNetworkFolder()
      {
         return (Folder)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.Datacenter.PropertyPath.NetworkFolder);
      }

      [PropertyAccessor("datastore")]
      public DatastoreArray GetDatastore()
      {
         return (DatastoreArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.Datacenter.PropertyPath.Datastore);
      }

      [PropertyAccessor("network")]
      public NetworkArray GetNetwork()
      {
         return (NetworkArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.Datacenter.PropertyPath.Network);
      }
   }

   public class DatacenterArray : ArrayObject<Datacenter> { public DatacenterArray() { } public DatacenterArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// Only host and resourcePool can be read; the vSphere ComputeResource also exposes datastore,
   /// network and summary.
   /// </summary>
   public class ComputeResource : ManagedEntity
   {
      [PropertyAccessor("host")]
      public HostSystemArray GetHost()
      {
         return (HostSystemArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.ComputeResource.PropertyPath.Host);
      }

      [PropertyAccessor("resourcePool")]
      public ResourcePool GetResourcePool()
      {
         return (ResourcePool)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.ComputeResource.PropertyPath.ResourcePool);
      }
   }

   public class ComputeResourceArray : ArrayObject<ComputeResource> { public ComputeResourceArray() { } public ComputeResourceArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// Empty body: the vSphere ClusterComputeResource adds properties such as configuration and its
   /// own methods, and this stub has only a configuration path below.
   /// </summary>
   public class ClusterComputeResource : ComputeResource { }

   public class ClusterComputeResourceArray : ArrayObject<ClusterComputeResource> { public ClusterComputeResourceArray() { } public ClusterComputeResourceArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// Empty body: the vSphere ResourcePool exposes resourcePool and vm and has methods such as
   /// CreateResourcePool, and this stub has only the paths below.
   /// </summary>
   public class ResourcePool : ManagedEntity { }

   public class ResourcePoolArray : ArrayObject<ResourcePool> { public ResourcePoolArray() { } public ResourcePoolArray(int capacity) : base(capacity) { } }

   public class VirtualApp : ResourcePool
   {
      public enum VAppState { started, stopped, starting, stopping }
      public class VAppStateArray : ArrayObject<VAppState> { public VAppStateArray() { } public VAppStateArray(int capacity) : base(capacity) { } }

      /// <summary>
      /// Only two fields are kept; the vSphere VAppSummary also has product, installBootRequired
      /// and instanceUuid, and inherits the ResourcePoolSummary fields.
      /// </summary>
      public class Summary : DataObject
      {
         [FilteredAs("vAppState"), Optional] public VAppState? VAppState { get; set; }
         [FilteredAs("suspended"), Optional] public bool? Suspended { get; set; }
      }

      public class SummaryArray : ArrayObject<Summary> { public SummaryArray() { } public SummaryArray(int capacity) : base(capacity) { } }

      [PropertyAccessor("parentFolder")]
      public Folder GetParentFolder()
      {
         return (Folder)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentFolder);
      }

      [PropertyAccessor("datastore")]
      public DatastoreArray GetDatastore()
      {
         return (DatastoreArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.VirtualApp.PropertyPath.Datastore);
      }

      [PropertyAccessor("network")]
      public NetworkArray GetNetwork()
      {
         return (NetworkArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.VirtualApp.PropertyPath.Network);
      }
   }

   public class VirtualAppArray : ArrayObject<VirtualApp> { public VirtualAppArray() { } public VirtualAppArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// Empty body: the vSphere Network exposes host, vm and summary, none of which this stub can
   /// read.
   /// </summary>
   public class Network : ManagedEntity { }

   public class NetworkArray : ArrayObject<Network>
   {
      public NetworkArray() { }
      public NetworkArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// Only config can be read; the vSphere switch also exposes capability, summary and portgroup,
   /// and this stub has just a capability path below.
   /// </summary>
   public class DistributedVirtualSwitch : ManagedEntity
   {
      /// <summary>
      /// The vSphere DVSConfigInfo has many more fields, for example maxPorts and
      /// defaultPortConfig, and this stub keeps only uuid, name, numPorts and uplinkPortgroup.
      /// </summary>
      public class ConfigInfo : DataObject
      {
         [FilteredAs("uuid")] public string Uuid { get; set; }
         [FilteredAs("name")] public string Name { get; set; }
         [FilteredAs("numPorts")] public int NumPorts { get; set; }
         [FilteredAs("uplinkPortgroup"), Optional] public Dvs.DistributedVirtualPortgroupArray UplinkPortgroup { get; set; } = new Dvs.DistributedVirtualPortgroupArray();
      }

      public class ConfigInfoArray : ArrayObject<ConfigInfo> { public ConfigInfoArray() { } public ConfigInfoArray(int capacity) : base(capacity) { } }

      public class Capability : DataObject
      {
         [FilteredAs("dvsOperationSupported"), Optional] public bool? DvsOperationSupported { get; set; }
         [FilteredAs("dvPortGroupOperationSupported"), Optional] public bool? DvPortGroupOperationSupported { get; set; }
         [FilteredAs("dvPortOperationSupported"), Optional] public bool? DvPortOperationSupported { get; set; }
      }

      public class CapabilityArray : ArrayObject<Capability> { public CapabilityArray() { } public CapabilityArray(int capacity) : base(capacity) { } }

      [PropertyAccessor("config")]
      public ConfigInfo GetConfig()
      {
         return (ConfigInfo)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Config);
      }
   }

   public class DistributedVirtualSwitchArray : ArrayObject<DistributedVirtualSwitch> { public DistributedVirtualSwitchArray() { } public DistributedVirtualSwitchArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// A label and summary shown for an object.
   /// </summary>
   public class Description : DataObject
   {
      [FilteredAs("label")] public string Label { get; set; }
      [FilteredAs("summary")] public string Summary { get; set; }
   }

   public class DescriptionArray : ArrayObject<Description> { public DescriptionArray() { } public DescriptionArray(int capacity) : base(capacity) { } }

   public class Tag : DataObject
   {
      [FilteredAs("key")] public string Key { get; set; }
   }

   public class TagArray : ArrayObject<Tag>
   {
      public TagArray() { }
      public TagArray(int capacity) : base(capacity) { }
   }
}

namespace Vmomi.Dvs
{
   /// <summary>
   /// Only config can be read; the vSphere portgroup also exposes key and portKeys.
   /// </summary>
   public class DistributedVirtualPortgroup : Network
   {
      /// <summary>
      /// The vSphere DVPortgroupConfigInfo also has fields such as type, description and
      /// defaultPortConfig, which this stub leaves out.
      /// </summary>
      public class ConfigInfo : DataObject
      {
         [FilteredAs("key")] public string Key { get; set; }
         [FilteredAs("name")] public string Name { get; set; }
         [FilteredAs("numPorts")] public int NumPorts { get; set; }
         [FilteredAs("distributedVirtualSwitch"), Optional] public DistributedVirtualSwitch DistributedVirtualSwitch { get; set; }
      }

      public class ConfigInfoArray : ArrayObject<ConfigInfo> { public ConfigInfoArray() { } public ConfigInfoArray(int capacity) : base(capacity) { } }

      [PropertyAccessor("config")]
      public ConfigInfo GetConfig()
      {
         return (ConfigInfo)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.Dvs.DistributedVirtualPortgroup.PropertyPath.Config);
      }
   }

   public class DistributedVirtualPortgroupArray : ArrayObject<DistributedVirtualPortgroup>
   {
      public DistributedVirtualPortgroupArray() { }
      public DistributedVirtualPortgroupArray(int capacity) : base(capacity) { }
   }
}

namespace Vmomi.Cluster
{
   /// <summary>
   /// The vSphere ClusterDrsConfigInfo also has enableVmBehaviorOverrides and option, which this
   /// stub leaves out.
   /// </summary>
   public class DrsConfigInfo : DataObject
   {
      public enum DrsBehavior { manual, partiallyAutomated, fullyAutomated }
      public class DrsBehaviorArray : ArrayObject<DrsBehavior> { public DrsBehaviorArray() { } public DrsBehaviorArray(int capacity) : base(capacity) { } }

      [FilteredAs("enabled"), Optional] public bool? Enabled { get; set; }
      [FilteredAs("defaultVmBehavior"), Optional] public DrsBehavior? DefaultVmBehavior { get; set; }
      [FilteredAs("vmotionRate"), Optional] public int? VmotionRate { get; set; }
   }

   public class DrsConfigInfoArray : ArrayObject<DrsConfigInfo> { public DrsConfigInfoArray() { } public DrsConfigInfoArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// The vSphere ClusterDasConfigInfo has many more fields, such as vmMonitoring and
   /// hostMonitoring, and this stub keeps only three.
   /// </summary>
   public class DasConfigInfo : DataObject
   {
      [FilteredAs("enabled"), Optional] public bool? Enabled { get; set; }
      [FilteredAs("admissionControlEnabled"), Optional] public bool? AdmissionControlEnabled { get; set; }
      [FilteredAs("failoverLevel"), Optional] public int? FailoverLevel { get; set; }
   }

   public class DasConfigInfoArray : ArrayObject<DasConfigInfo> { public DasConfigInfoArray() { } public DasConfigInfoArray(int capacity) : base(capacity) { } }
}

namespace Vmomi.Ext
{
   /// <summary>
   /// The extension that manages an entity, and the entity's type within that extension.
   /// </summary>
   public class ManagedByInfo : DataObject
   {
      [FilteredAs("extensionKey")] public string ExtensionKey { get; set; }
      [FilteredAs("type")] public string Type { get; set; }
   }

   public class ManagedByInfoArray : ArrayObject<ManagedByInfo> { public ManagedByInfoArray() { } public ManagedByInfoArray(int capacity) : base(capacity) { } }
}

namespace VmomiSupport.MetaTypes
{
   /// <summary>
   /// Path of a property holding a data object: its sub-property paths are built from it.
   /// </summary>
   public class DataPath : global::VirtualInfrastructure.PropertyPath
   {
      public DataPath(Type provider, string path) : base(provider, path) { }

      protected global::VirtualInfrastructure.PropertyPath Sub(string name)
      {
         return new global::VirtualInfrastructure.PropertyPath(Provider, Value + "." + name);
      }
   }
}

namespace VmomiSupport.MetaTypes.Vmomi
{
   using PP = global::VirtualInfrastructure.PropertyPath;

   public class ManagedEntity
   {
      public class PropertyPath
      {
         public static readonly PP Name = new PP(typeof(global::Vmomi.ManagedEntity), "name");
         public static readonly PP Parent = new PP(typeof(global::Vmomi.ManagedEntity), "parent");
         public static readonly PP OverallStatus = new PP(typeof(global::Vmomi.ManagedEntity), "overallStatus");
         public static readonly ArrayPath EffectiveRole = new ArrayPath(typeof(global::Vmomi.ManagedEntity), "effectiveRole");
         public static readonly ArrayPath DisabledMethod = new ArrayPath(typeof(global::Vmomi.ManagedEntity), "disabledMethod");
         public static readonly ArrayPath Tag = new ArrayPath(typeof(global::Vmomi.ManagedEntity), "tag");
         public static readonly ArrayPath Value = new ArrayPath(typeof(global::Vmomi.ManagedEntity), "value");
         public static readonly ArrayPath CustomValue = new ArrayPath(typeof(global::Vmomi.ManagedEntity), "customValue");
      }
   }

   public class Folder : ManagedEntity
   {
      public new class PropertyPath : ManagedEntity.PropertyPath
      {
         public static readonly PP ChildType = new PP(typeof(global::Vmomi.Folder), "childType");
         public static readonly ArrayPath ChildEntity = new ArrayPath(typeof(global::Vmomi.Folder), "childEntity");
      }
   }

   public class StoragePod : Folder
   {
      public class SummaryPath : DataPath
      {
         public SummaryPath(Type provider, string path) : base(provider, path) { }
         public PP Capacity { get { return Sub("capacity"); } }
         public PP FreeSpace { get { return Sub("freeSpace"); } }
      }

      public class PodStorageDrsEntryPath : DataPath
      {
         public PodStorageDrsEntryPath(Type provider, string path) : base(provider, path) { }
         public StorageDrsConfigPath StorageDrsConfig { get { return new StorageDrsConfigPath(Provider, Value + ".storageDrsConfig"); } }
      }

      public class StorageDrsConfigPath : DataPath
      {
         public StorageDrsConfigPath(Type provider, string path) : base(provider, path) { }
         public PodConfigPath PodConfig { get { return new PodConfigPath(Provider, Value + ".podConfig"); } }
      }

      public class PodConfigPath : DataPath
      {
         public PodConfigPath(Type provider, string path) : base(provider, path) { }
         public PP Enabled { get { return Sub("enabled"); } }
      }

      public new class PropertyPath : Folder.PropertyPath
      {
         public static readonly SummaryPath Summary_ = new SummaryPath(typeof(global::Vmomi.StoragePod), "summary");
         public static readonly PodStorageDrsEntryPath PodStorageDrsEntry = new PodStorageDrsEntryPath(typeof(global::Vmomi.StoragePod), "podStorageDrsEntry");
      }
   }

   public class Datacenter : ManagedEntity
   {
      public new class PropertyPath : ManagedEntity.PropertyPath
      {
         public static readonly PP VmFolder = new PP(typeof(global::Vmomi.Datacenter), "vmFolder");
         public static readonly PP HostFolder = new PP(typeof(global::Vmomi.Datacenter), "hostFolder");
         public static readonly PP DatastoreFolder = new PP(typeof(global::Vmomi.Datacenter), "datastoreFolder");
         public static readonly PP NetworkFolder = new PP(typeof(global::Vmomi.Datacenter), "networkFolder");
         public static readonly ArrayPath Datastore = new ArrayPath(typeof(global::Vmomi.Datacenter), "datastore");
         public static readonly ArrayPath Network = new ArrayPath(typeof(global::Vmomi.Datacenter), "network");
      }
   }

   public class ComputeResource : ManagedEntity
   {
      public new class PropertyPath : ManagedEntity.PropertyPath
      {
         public static readonly ArrayPath Host = new ArrayPath(typeof(global::Vmomi.ComputeResource), "host");
         public static readonly PP ResourcePool = new PP(typeof(global::Vmomi.ComputeResource), "resourcePool");
      }
   }

   public class ClusterComputeResource : ComputeResource
   {
      public class ConfigurationPath : DataPath
      {
         public ConfigurationPath(Type provider, string path) : base(provider, path) { }
         public DrsConfigPath DrsConfig { get { return new DrsConfigPath(Provider, Value + ".drsConfig"); } }
         public DasConfigPath DasConfig { get { return new DasConfigPath(Provider, Value + ".dasConfig"); } }
      }

      public class DrsConfigPath : DataPath
      {
         public DrsConfigPath(Type provider, string path) : base(provider, path) { }
         public PP Enabled { get { return Sub("enabled"); } }
         public PP DefaultVmBehavior { get { return Sub("defaultVmBehavior"); } }
         public PP VmotionRate { get { return Sub("vmotionRate"); } }
      }

      public class DasConfigPath : DataPath
      {
         public DasConfigPath(Type provider, string path) : base(provider, path) { }
         public PP Enabled { get { return Sub("enabled"); } }
         public PP AdmissionControlEnabled { get { return Sub("admissionControlEnabled"); } }
         public PP FailoverLevel { get { return Sub("failoverLevel"); } }
      }

      public new class PropertyPath : ComputeResource.PropertyPath
      {
         public static readonly ConfigurationPath Configuration = new ConfigurationPath(typeof(global::Vmomi.ClusterComputeResource), "configuration");
      }
   }

   public class ResourcePool : ManagedEntity
   {
      public new class PropertyPath : ManagedEntity.PropertyPath
      {
         public static readonly ArrayPath ResourcePool_ = new ArrayPath(typeof(global::Vmomi.ResourcePool), "resourcePool");
         public static readonly ArrayPath Vm = new ArrayPath(typeof(global::Vmomi.ResourcePool), "vm");
      }
   }

   public class VirtualApp : ResourcePool
   {
      public class VAppConfigPath : DataPath
      {
         public VAppConfigPath(Type provider, string path) : base(provider, path) { }
         public PP ManagedBy { get { return Sub("managedBy"); } }
      }

      public new class PropertyPath : ResourcePool.PropertyPath
      {
         public static readonly PP ParentFolder = new PP(typeof(global::Vmomi.VirtualApp), "parentFolder");
         public static readonly PP ParentVApp = new PP(typeof(global::Vmomi.VirtualApp), "parentVApp");
         public static readonly PP Summary_ = new PP(typeof(global::Vmomi.VirtualApp), "summary");
         public static readonly VAppConfigPath VAppConfig = new VAppConfigPath(typeof(global::Vmomi.VirtualApp), "vAppConfig");
         public static readonly ArrayPath Datastore = new ArrayPath(typeof(global::Vmomi.VirtualApp), "datastore");
         public static readonly ArrayPath Network = new ArrayPath(typeof(global::Vmomi.VirtualApp), "network");
      }
   }

   public class Network : ManagedEntity
   {
   }

   public class DistributedVirtualSwitch : ManagedEntity
   {
      public static readonly MethodName FetchPorts = new MethodName(typeof(global::Vmomi.DistributedVirtualSwitch), "FetchPorts", "FetchDVPorts");
      public static readonly MethodName Reconfigure = new MethodName(typeof(global::Vmomi.DistributedVirtualSwitch), "Reconfigure", "ReconfigureDvs_Task");
      public static readonly MethodName RefreshPortState = new MethodName(typeof(global::Vmomi.DistributedVirtualSwitch), "RefreshPortState", "RefreshDVPortState");

      public class ConfigPath : DataPath
      {
         public ConfigPath(Type provider, string path) : base(provider, path) { }
         public PP Uuid { get { return Sub("uuid"); } }
         public PP NumPorts { get { return Sub("numPorts"); } }
         public ArrayPath UplinkPortgroup { get { return new ArrayPath(Provider, Value + ".uplinkPortgroup"); } }
      }

      public new class PropertyPath : ManagedEntity.PropertyPath
      {
         public static readonly ConfigPath Config = new ConfigPath(typeof(global::Vmomi.DistributedVirtualSwitch), "config");
         public static readonly PP Capability_ = new PP(typeof(global::Vmomi.DistributedVirtualSwitch), "capability");
      }
   }
}

namespace VmomiSupport.MetaTypes.Vmomi.Dvs
{
   using PP = global::VirtualInfrastructure.PropertyPath;

   public class DistributedVirtualPortgroup : global::VmomiSupport.MetaTypes.Vmomi.Network
   {
      public static readonly MethodName Reconfigure = new MethodName(typeof(global::Vmomi.Dvs.DistributedVirtualPortgroup), "Reconfigure", "ReconfigureDVPortgroup_Task");

      public class ConfigPath : DataPath
      {
         public ConfigPath(Type provider, string path) : base(provider, path) { }
         public PP Key { get { return Sub("key"); } }
         public PP NumPorts { get { return Sub("numPorts"); } }
         public PP DistributedVirtualSwitch { get { return Sub("distributedVirtualSwitch"); } }
      }

      public new class PropertyPath : global::VmomiSupport.MetaTypes.Vmomi.Network.PropertyPath
      {
         public static readonly ConfigPath Config = new ConfigPath(typeof(global::Vmomi.Dvs.DistributedVirtualPortgroup), "config");
      }
   }
}

namespace VmomiSupport.NamemapSetters
{
   using VirtualInfrastructure.Utils;

   public static class EntityTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.ManagedEntity"] = "ManagedEntity";
         types["Vmomi.ManagedEntity+Status"] = "ManagedEntityStatus";
         enums["Vmomi.ManagedEntity+Status"] = new[] { "gray", "green", "yellow", "red" };
         types["Vmomi.Folder"] = "Folder";
         types["Vmomi.StoragePod"] = "StoragePod";
         types["Vmomi.Datacenter"] = "Datacenter";
         types["Vmomi.ComputeResource"] = "ComputeResource";
         types["Vmomi.ClusterComputeResource"] = "ClusterComputeResource";
         types["Vmomi.ResourcePool"] = "ResourcePool";
         types["Vmomi.VirtualApp"] = "VirtualApp";
         types["Vmomi.VirtualApp+VAppState"] = "VirtualAppVAppState";
         enums["Vmomi.VirtualApp+VAppState"] = new[] { "started", "stopped", "starting", "stopping" };
         types["Vmomi.VirtualApp+Summary"] = "VAppSummary";
         types["Vmomi.Network"] = "Network";
         types["Vmomi.DistributedVirtualSwitch"] = "DistributedVirtualSwitch";
         types["Vmomi.DistributedVirtualSwitch+ConfigInfo"] = "DVSConfigInfo";
         types["Vmomi.DistributedVirtualSwitch+Capability"] = "DVSCapability";
         types["Vmomi.Dvs.DistributedVirtualPortgroup"] = "DistributedVirtualPortgroup";
         types["Vmomi.Dvs.DistributedVirtualPortgroup+ConfigInfo"] = "DVPortgroupConfigInfo";
         types["Vmomi.Description"] = "Description";
         types["Vmomi.Tag"] = "Tag";
         types["Vmomi.Cluster.DrsConfigInfo"] = "ClusterDrsConfigInfo";
         types["Vmomi.Cluster.DrsConfigInfo+DrsBehavior"] = "DrsBehavior";
         enums["Vmomi.Cluster.DrsConfigInfo+DrsBehavior"] = new[] { "manual", "partiallyAutomated", "fullyAutomated" };
         types["Vmomi.Cluster.DasConfigInfo"] = "ClusterDasConfigInfo";
         types["Vmomi.Ext.ManagedByInfo"] = "ManagedByInfo";
      }
   }
}
