/*
 * Declares the node types of the inventory tree: TopologyNode gives name, parent and children,
 * InventoryTreeNode adds owner, change events, subscription and status, and one interface per
 * entity kind adds its own data. Numbered interfaces such as VirtualMachineNode3 extend the one
 * before, so their members need a cast from the base type. Per-property change events use
 * PropertyChangeListener typed by node and value.
 */
using System;
using System.Collections.Generic;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace VmomiSupport
{
   /// <summary>
   /// An entity in the topology cache: its name, parent and child nodes.
   /// </summary>
   public interface TopologyNode
   {
      Vmomi.ManagedEntity Entity { get; }
      string Name { get; }
      Vmomi.ManagedEntity Parent { get; }
      /// <summary>
      /// Children are TopologyNode values, while InventoryTreeNode also exposes childNodes as a
      /// read-only list of tree nodes.
      /// </summary>
      IList<TopologyNode> Children { get; }
   }

   /// <summary>
   /// A node of the inventory tree with the data kept for its entity (read off
   /// InventoryTreeNodeImpl).
   /// </summary>
   public interface InventoryTreeNode : TopologyNode
   {
      InventoryData Owner { get; }
      event InventoryNodeChangeHandler DataChangeListeners;
      event InventoryNodeChangeHandler NodeRemovalListeners;
      event CustomValueChangeHandler CustomValueChangeListeners;
      void SetChildrenDataSubscription(object subscriber, bool isSubscribing, InvocationType invocType);
      /// <summary>
      /// Fills the caller's list and returns a bool; the list type matches what
      /// InventoryData.ChildrenDataRequired takes.
      /// </summary>
      bool ComputeSubscriptionChangeSet(object subscriber, bool isSubscribing,
                                        List<InventoryTreeNode> changeSet);
      ReadOnlyList<InventoryTreeNode> childNodes { get; }
      int ChildCount { get; }
      Vmomi.CustomFieldsManager.ValueArray CustomValue { get; }
      /// <summary>
      /// new hides TopologyNode.Parent: code holding a TopologyNode gets the ManagedEntity version,
      /// code holding an InventoryTreeNode gets this ManagedObject one, and an implementing class
      /// must supply both.
      /// </summary>
      new ManagedObject Parent { get; }
      InventoryTreeNode ParentNode { get; }
      ManagedObject ManagedObject { get; }
      Vmomi.ManagedEntity.Status OverallStatus { get; }
   }

   public interface FolderNode : InventoryTreeNode
   {
      Type FolderType { get; set; }
   }

   public interface DatacenterNode : InventoryTreeNode
   {
      FolderNode RootComputeResourceFolder { get; }
      FolderNode RootVirtualMachineFolder { get; }
      FolderNode RootDatastoreFolder { get; }
      FolderNode RootNetworkFolder { get; }
      Vmomi.DatastoreArray Datastores { get; set; }
      Vmomi.NetworkArray Networks { get; set; }
   }

   public interface ComputeResourceNode : InventoryTreeNode
   {
      HostSystemNode HostSystemNode { get; }
      ResourcePoolNode RootResourcePool { get; }
   }

   /// <summary>
   /// Derives from InventoryTreeNode, not ComputeResourceNode, so a cluster node is not a
   /// ComputeResourceNode by type and declares RootResourcePool itself.
   /// </summary>
   public interface ClusterNode : InventoryTreeNode
   {
      Vmomi.Cluster.DrsConfigInfo DrsConfig { get; set; }
      Vmomi.Cluster.DasConfigInfo DasConfig { get; set; }
      int NumHosts { get; set; }
      ResourcePoolNode RootResourcePool { get; }
   }

   public interface HostSystemNode : InventoryTreeNode
   {
      Vmomi.Host.Summary Summary { get; }
      Vmomi.DatastoreArray Datastores { get; set; }
      Vmomi.NetworkArray Networks { get; set; }
      Vmomi.Host.CpuSchedulerSystem.HyperThreadScheduleInfo HTinfo { get; }
      Vmomi.HostSystem.ConnectionState ConnectionState { get; set; }
      Vmomi.HostSystem.PowerState PowerState { get; set; }
      bool VMotionEnabled { get; set; }
      Vmomi.Host.Capability Capability { get; set; }
      bool InMaintenanceMode { get; set; }
      string ProductVersion { get; }
      Vmomi.AboutInfo AboutInfo { get; set; }
      Vmomi.Event.EventArray ConfigIssues { get; set; }
      bool IsLegacy { get; }
      ResourcePoolNode RootResourcePool { get; }
      /// <summary>
      /// Listeners are typed by node and property type, so a Summary listener cannot be attached to
      /// the datastores event.
      /// </summary>
      event PropertyChangeListener<HostSystemNode, Vmomi.Host.Summary> SummaryChangeListeners;
      event PropertyChangeListener<HostSystemNode, Vmomi.Host.CpuSchedulerSystem.HyperThreadScheduleInfo>
         HyperThreadChangeListeners;
      event PropertyChangeListener<HostSystemNode, Vmomi.DatastoreArray> DatastoresChangeListeners;
      event PropertyChangeListener<HostSystemNode, Vmomi.NetworkArray> NetworksChangeListeners;
   }

   public interface ResourcePoolNode : InventoryTreeNode
   {
      int NumVMs { get; set; }
      int NumRPs { get; set; }
      /// <summary>
      /// Null until every VM node of the pool is loaded.
      /// </summary>
      int? NumRunningVMs { get; }
      /// <summary>
      /// NumRunningVMs has no setter, so its value changes through methods rather than assignment.
      /// </summary>
      void IncreaseDecreaseNumRunningVms(bool increase);
      void AddVM(VirtualMachineNode vmNode);
      void RemoveVM(VirtualMachineNode vmNode);
   }

   public interface VirtualMachineNode : InventoryTreeNode
   {
      /// <summary>
      /// The pool reference and its node are set separately; nothing in this interface ties one to
      /// the other.
      /// </summary>
      Vmomi.ResourcePool ResourcePool { get; set; }
      ResourcePoolNode ResourcePoolNode { get; set; }
      Vmomi.VirtualMachine.ConnectionState ConnectionState { get; set; }
      Vmomi.VirtualMachine.PowerState PowerState { get; set; }
      Vmomi.HostSystem Host { get; set; }
      Vmomi.Vm.QuestionInfo Question { get; set; }
      bool IsTemplate { get; set; }
      bool MultipleSnapshotsSupported { get; set; }
      Vmomi.VirtualMachine.FaultToleranceState FaultToleranceState { get; set; }
      FaultToleranceInfo FaultToleranceInfo { get; set; }
      bool RecordReplaySupported { get; set; }
      /// <summary>
      /// Read-only here, yet changes are announced through DatastoresChangeListeners;
      /// NetworksChangeListeners has no matching property on this interface.
      /// </summary>
      Vmomi.DatastoreArray Datastores { get; }
      event PropertyChangeListener<VirtualMachineNode, Vmomi.DatastoreArray> DatastoresChangeListeners;
      event PropertyChangeListener<VirtualMachineNode, Vmomi.NetworkArray> NetworksChangeListeners;
   }

   public interface VirtualMachineNode2 : VirtualMachineNode
   {
      /// <summary>
      /// The parent vApp node is typed as VirtualAppNode2, so its own ParentVAppNode can be
      /// followed upward.
      /// </summary>
      VirtualAppNode2 ParentVAppNode { get; }
   }

   public interface VirtualMachineNode3 : VirtualMachineNode2
   {
      /// <summary>
      /// The sender type is VirtualMachineNode, not VirtualMachineNode3, so handlers see the base
      /// node type.
      /// </summary>
      event PropertyChangeListener<VirtualMachineNode, Vmomi.Option.OptionValueArray>
         ExtraConfigChangeListeners;
      Vmomi.Ext.ManagedByInfo ManagedBy { get; }
   }

   /// <summary>
   /// A vApp node is a ResourcePoolNode, so the VM counts, AddVM and RemoveVM apply to it too.
   /// </summary>
   public interface VirtualAppNode : ResourcePoolNode
   {
      Vmomi.VirtualApp.Summary vAppSummary { get; set; }
      Vmomi.Folder ParentFolder { get; set; }
      FolderNode ParentFolderNode { get; set; }
      /// <summary>
      /// Declared with VirtualAppNode as sender; ResourcePoolNode itself has no datastore or
      /// network events.
      /// </summary>
      event PropertyChangeListener<VirtualAppNode, Vmomi.DatastoreArray> DatastoresChangeListeners;
      event PropertyChangeListener<VirtualAppNode, Vmomi.NetworkArray> NetworksChangeListeners;
   }

   public interface VirtualAppNode2 : VirtualAppNode
   {
      VirtualAppNode2 ParentVAppNode { get; }
   }

   public interface VirtualAppNode3 : VirtualAppNode2
   {
      bool IsVAppRunning { get; }
      bool IsVAppSuspended { get; }
      /// <summary>
      /// Same ManagedBy property as VirtualMachineNode3; neither interface derives from the other,
      /// so each declares it.
      /// </summary>
      Vmomi.Ext.ManagedByInfo ManagedBy { get; }
   }

   public interface DatastoreNode : InventoryTreeNode
   {
      bool Accessible { get; set; }
      /// <summary>
      /// Get-only here, while StoragePodNode declares Capacity and FreeSpace with setters; both use
      /// long.
      /// </summary>
      long Capacity { get; }
      long FreeSpace { get; }
      string DatastoreType { get; set; }
      bool PerFileThinProvisioningSupported { get; set; }
      Vmomi.Datastore.HostMountArray Hosts { get; set; }
      Vmomi.Datastore.Info Info { get; set; }
   }

   public interface DatastoreNode2 : DatastoreNode
   {
      /// <summary>
      /// Nullable, unlike the base counts, so a caller must handle null.
      /// </summary>
      long? Uncommitted { get; }
      bool? MultipleHostAccess { get; }
      Vmomi.Datastore.Summary.MaintenanceModeState MaintenanceModeState { get; }
   }

   /// <summary>
   /// A storage pod node is a FolderNode, so it carries FolderType and may be handled as a folder.
   /// </summary>
   public interface StoragePodNode : FolderNode
   {
      bool Accessible { get; }
      long Capacity { get; set; }
      long FreeSpace { get; set; }
      string StoragePodType { get; }
      bool DrsEnabled { get; set; }
   }

   /// <summary>
   /// Declares no members beyond InventoryTreeNode; it sets network nodes apart by type only.
   /// </summary>
   public interface NetworkNode : InventoryTreeNode
   {
   }

   public interface DVSNode : InventoryTreeNode
   {
      string Uuid { get; set; }
      Vmomi.DistributedVirtualSwitch.Capability Capability { get; set; }
      /// <summary>
      /// Same array type that Topology.UplinkPortgroupsOf returns for a switch.
      /// </summary>
      Vmomi.Dvs.DistributedVirtualPortgroupArray UplinkPGs { get; set; }
   }

   public interface DVSNode2 : DVSNode
   {
      /// <summary>
      /// NumPorts is read-only here and in DVPortgroupNode2.
      /// </summary>
      int NumPorts { get; }
   }

   public interface DVPortgroupNode : InventoryTreeNode
   {
      /// <summary>
      /// Settable here; Topology.DvsOf also maps a portgroup to its switch.
      /// </summary>
      Vmomi.DistributedVirtualSwitch Dvs { get; set; }
      string Key { get; set; }
   }

   public interface DVPortgroupNode2 : DVPortgroupNode
   {
      int NumPorts { get; }
   }
}
