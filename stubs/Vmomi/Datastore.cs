// Stands in for the generated server-API bindings: the datastore (Vmomi.Datastore) and its data objects. Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   /// <summary>
   /// This stub declares no property accessors on Datastore; the vSphere Datastore exposes summary,
   /// info, capability and host, which this stub can only name as paths in the meta types below.
   /// </summary>
   public class Datastore : ManagedEntity
   {
      public class Summary : DataObject
      {
         public enum MaintenanceModeState { normal, enteringMaintenance, inMaintenance }
         public class MaintenanceModeStateArray : ArrayObject<MaintenanceModeState> { public MaintenanceModeStateArray() { } public MaintenanceModeStateArray(int capacity) : base(capacity) { } }

         [FilteredAs("datastore"), Optional] public Datastore Datastore { get; set; }
         [FilteredAs("name")] public string Name { get; set; }
         [FilteredAs("url")] public string Url { get; set; }
         [FilteredAs("capacity")] public long Capacity { get; set; }
         [FilteredAs("freeSpace")] public long FreeSpace { get; set; }
         [FilteredAs("uncommitted"), Optional] public long? Uncommitted { get; set; }
         [FilteredAs("accessible")] public bool Accessible { get; set; }
         [FilteredAs("multipleHostAccess"), Optional] public bool? MultipleHostAccess { get; set; }
         [FilteredAs("type")] public string Type { get; set; }
         [FilteredAs("maintenanceMode"), Optional] public string MaintenanceMode { get; set; }
      }

      public class SummaryArray : ArrayObject<Summary> { public SummaryArray() { } public SummaryArray(int capacity) : base(capacity) { } }

      /// <summary>
      /// Only name, url, freeSpace and maxFileSize are declared; the vSphere DatastoreInfo also
      /// carries fields such as maxVirtualDiskCapacity and timestamp, which this stub cannot hold.
      /// </summary>
      public class Info : DataObject
      {
         [FilteredAs("name")] public string Name { get; set; }
         [FilteredAs("url")] public string Url { get; set; }
         [FilteredAs("freeSpace")] public long FreeSpace { get; set; }
         [FilteredAs("maxFileSize")] public long MaxFileSize { get; set; }
      }

      public class InfoArray : ArrayObject<Info> { public InfoArray() { } public InfoArray(int capacity) : base(capacity) { } }

      /// <summary>
      /// The vSphere DatastoreCapability has further flags, such as storageIORMSupported and
      /// nativeSnapshotSupported, that this stub leaves out.
      /// </summary>
      public class Capability : DataObject
      {
         [FilteredAs("directoryHierarchySupported")] public bool DirectoryHierarchySupported { get; set; }
         [FilteredAs("rawDiskMappingsSupported")] public bool RawDiskMappingsSupported { get; set; }
         [FilteredAs("perFileThinProvisioningSupported")] public bool PerFileThinProvisioningSupported { get; set; }
      }

      public class CapabilityArray : ArrayObject<Capability> { public CapabilityArray() { } public CapabilityArray(int capacity) : base(capacity) { } }

      /// <summary>
      /// A host that mounts the datastore, and how.
      /// </summary>
      public class HostMount : DataObject
      {
         [FilteredAs("key")] public HostSystem Key { get; set; }
         [FilteredAs("mountInfo")] public Host.MountInfo MountInfo { get; set; }
      }

      public class HostMountArray : ArrayObject<HostMount> { public HostMountArray() { } public HostMountArray(int capacity) : base(capacity) { } }
   }

   public class DatastoreArray : ArrayObject<Datastore>
   {
      public DatastoreArray() { }
      public DatastoreArray(int capacity) : base(capacity) { }
   }
}

namespace VmomiSupport.MetaTypes.Vmomi
{
   using PP = global::VirtualInfrastructure.PropertyPath;

   public class Datastore : ManagedEntity
   {
      public class SummaryPath : DataPath
      {
         public SummaryPath(Type provider, string path) : base(provider, path) { }
         public PP Accessible { get { return Sub("accessible"); } }
         public PP Type { get { return Sub("type"); } }
         public PP MaintenanceMode { get { return Sub("maintenanceMode"); } }
         public PP Capacity { get { return Sub("capacity"); } }
         public PP FreeSpace { get { return Sub("freeSpace"); } }
         public PP Uncommitted { get { return Sub("uncommitted"); } }
         public PP MultipleHostAccess { get { return Sub("multipleHostAccess"); } }
      }

      public class CapabilityPath : DataPath
      {
         public CapabilityPath(Type provider, string path) : base(provider, path) { }
         public PP PerFileThinProvisioningSupported { get { return Sub("perFileThinProvisioningSupported"); } }
      }

      public new class PropertyPath : ManagedEntity.PropertyPath
      {
         public static readonly SummaryPath Summary_ = new SummaryPath(typeof(global::Vmomi.Datastore), "summary");
         public static readonly CapabilityPath Capability_ = new CapabilityPath(typeof(global::Vmomi.Datastore), "capability");
         public static readonly PP Host = new PP(typeof(global::Vmomi.Datastore), "host");
         public static readonly PP Info_ = new PP(typeof(global::Vmomi.Datastore), "info");
      }
   }
}

namespace VmomiSupport.NamemapSetters
{
   using VirtualInfrastructure.Utils;

   public static class DatastoreTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.Datastore"] = "Datastore";
         types["Vmomi.Datastore+Summary"] = "DatastoreSummary";
         types["Vmomi.Datastore+Summary+MaintenanceModeState"] = "DatastoreSummaryMaintenanceModeState";
         enums["Vmomi.Datastore+Summary+MaintenanceModeState"] = new[] { "normal", "enteringMaintenance", "inMaintenance" };
         types["Vmomi.Datastore+Info"] = "DatastoreInfo";
         types["Vmomi.Datastore+Capability"] = "DatastoreCapability";
         types["Vmomi.Datastore+HostMount"] = "DatastoreHostMount";
      }
   }
}
