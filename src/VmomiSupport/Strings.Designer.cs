namespace VmomiSupport
{
	[global::System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCode]
	internal class Strings
	{
		private static global::System.Resources.ResourceManager resourceMan;

		private static global::System.Globalization.CultureInfo resourceCulture;

		internal Strings()
		{
		}

		[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("VirtualInfrastructure.VmomiSupport.Strings", typeof(Strings).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static string Cluster_Migration_AntiAffin
		{
			get { return ResourceManager.GetString("Cluster.Migration.AntiAffin", resourceCulture); }
		}

		internal static string Cluster_Migration_BalanceDatastoreIOLoad
		{
			get { return ResourceManager.GetString("Cluster.Migration.BalanceDatastoreIOLoad", resourceCulture); }
		}

		internal static string Cluster_Migration_BalanceDatastoreSpaceUsage
		{
			get { return ResourceManager.GetString("Cluster.Migration.BalanceDatastoreSpaceUsage", resourceCulture); }
		}

		internal static string Cluster_Migration_BalanceNetworkBandwidthUsage
		{
			get { return ResourceManager.GetString("Cluster.Migration.BalanceNetworkBandwidthUsage", resourceCulture); }
		}

		internal static string Cluster_Migration_CheckResource
		{
			get { return ResourceManager.GetString("Cluster.Migration.CheckResource", resourceCulture); }
		}

		internal static string Cluster_Migration_ColocateCommunicatingVM
		{
			get { return ResourceManager.GetString("Cluster.Migration.ColocateCommunicatingVM", resourceCulture); }
		}

		internal static string Cluster_Migration_DatastoreMaint
		{
			get { return ResourceManager.GetString("Cluster.Migration.DatastoreMaint", resourceCulture); }
		}

		internal static string Cluster_Migration_DatastoreSpaceOutage
		{
			get { return ResourceManager.GetString("Cluster.Migration.DatastoreSpaceOutage", resourceCulture); }
		}

		internal static string Cluster_Migration_EnterStandby
		{
			get { return ResourceManager.GetString("Cluster.Migration.EnterStandby", resourceCulture); }
		}

		internal static string Cluster_Migration_FairnessCpuAvg
		{
			get { return ResourceManager.GetString("Cluster.Migration.FairnessCpuAvg", resourceCulture); }
		}

		internal static string Cluster_Migration_FairnessMemAvg
		{
			get { return ResourceManager.GetString("Cluster.Migration.FairnessMemAvg", resourceCulture); }
		}

		internal static string Cluster_Migration_HostMaint
		{
			get { return ResourceManager.GetString("Cluster.Migration.HostMaint", resourceCulture); }
		}

		internal static string Cluster_Migration_IncreaseAllocation
		{
			get { return ResourceManager.GetString("Cluster.Migration.IncreaseAllocation", resourceCulture); }
		}

		internal static string Cluster_Migration_IncreaseCapacity
		{
			get { return ResourceManager.GetString("Cluster.Migration.IncreaseCapacity", resourceCulture); }
		}

		internal static string Cluster_Migration_IolbDisabledInternal
		{
			get { return ResourceManager.GetString("Cluster.Migration.IolbDisabledInternal", resourceCulture); }
		}

		internal static string Cluster_Migration_IolbDisbalancedInternal
		{
			get { return ResourceManager.GetString("Cluster.Migration.IolbDisbalancedInternal", resourceCulture); }
		}

		internal static string Cluster_Migration_JointAffin
		{
			get { return ResourceManager.GetString("Cluster.Migration.JointAffin", resourceCulture); }
		}

		internal static string Cluster_Migration_PowerOnVm
		{
			get { return ResourceManager.GetString("Cluster.Migration.PowerOnVm", resourceCulture); }
		}

		internal static string Cluster_Migration_PowerSaving
		{
			get { return ResourceManager.GetString("Cluster.Migration.PowerSaving", resourceCulture); }
		}

		internal static string Cluster_Migration_ReservationCpu
		{
			get { return ResourceManager.GetString("Cluster.Migration.ReservationCpu", resourceCulture); }
		}

		internal static string Cluster_Migration_ReservationMem
		{
			get { return ResourceManager.GetString("Cluster.Migration.ReservationMem", resourceCulture); }
		}

		internal static string Cluster_Migration_ShareSetup
		{
			get { return ResourceManager.GetString("Cluster.Migration.ShareSetup", resourceCulture); }
		}

		internal static string Cluster_Migration_StoragePlacement
		{
			get { return ResourceManager.GetString("Cluster.Migration.StoragePlacement", resourceCulture); }
		}

		internal static string Cluster_Migration_UnreservedCapacity
		{
			get { return ResourceManager.GetString("Cluster.Migration.UnreservedCapacity", resourceCulture); }
		}

		internal static string Cluster_Migration_UnspecifiedReason
		{
			get { return ResourceManager.GetString("Cluster.Migration.UnspecifiedReason", resourceCulture); }
		}

		internal static string Cluster_Migration_VirtualDiskAntiAffin
		{
			get { return ResourceManager.GetString("Cluster.Migration.VirtualDiskAntiAffin", resourceCulture); }
		}

		internal static string Cluster_Migration_VirtualDiskJointAffin
		{
			get { return ResourceManager.GetString("Cluster.Migration.VirtualDiskJointAffin", resourceCulture); }
		}

		internal static string Cluster_Migration_VmHostHardAffinity
		{
			get { return ResourceManager.GetString("Cluster.Migration.VmHostHardAffinity", resourceCulture); }
		}

		internal static string Cluster_Migration_VmHostSoftAffinity
		{
			get { return ResourceManager.GetString("Cluster.Migration.VmHostSoftAffinity", resourceCulture); }
		}

		internal static string Common_Util_Automated
		{
			get { return ResourceManager.GetString("Common.Util.Automated", resourceCulture); }
		}

		internal static string Common_Util_ClusterRestartPriority
		{
			get { return ResourceManager.GetString("Common.Util.ClusterRestartPriority", resourceCulture); }
		}

		internal static string Common_Util_Connected
		{
			get { return ResourceManager.GetString("Common.Util.Connected", resourceCulture); }
		}

		internal static string Common_Util_Custom
		{
			get { return ResourceManager.GetString("Common.Util.Custom", resourceCulture); }
		}

		internal static string Common_Util_Default
		{
			get { return ResourceManager.GetString("Common.Util.Default", resourceCulture); }
		}

		internal static string Common_Util_Disabled
		{
			get { return ResourceManager.GetString("Common.Util.Disabled", resourceCulture); }
		}

		internal static string Common_Util_Disconnected
		{
			get { return ResourceManager.GetString("Common.Util.Disconnected", resourceCulture); }
		}

		internal static string Common_Util_FdmAvailabilityState_ConnectedToMaster
		{
			get { return ResourceManager.GetString("Common.Util.FdmAvailabilityState.ConnectedToMaster", resourceCulture); }
		}

		internal static string Common_Util_FdmAvailabilityState_Election
		{
			get { return ResourceManager.GetString("Common.Util.FdmAvailabilityState.Election", resourceCulture); }
		}

		internal static string Common_Util_FdmAvailabilityState_FdmUnreachable
		{
			get { return ResourceManager.GetString("Common.Util.FdmAvailabilityState.FdmUnreachable", resourceCulture); }
		}

		internal static string Common_Util_FdmAvailabilityState_HostDown
		{
			get { return ResourceManager.GetString("Common.Util.FdmAvailabilityState.HostDown", resourceCulture); }
		}

		internal static string Common_Util_FdmAvailabilityState_InitializationError
		{
			get { return ResourceManager.GetString("Common.Util.FdmAvailabilityState.InitializationError", resourceCulture); }
		}

		internal static string Common_Util_FdmAvailabilityState_Master
		{
			get { return ResourceManager.GetString("Common.Util.FdmAvailabilityState.Master", resourceCulture); }
		}

		internal static string Common_Util_FdmAvailabilityState_NetworkIsolated
		{
			get { return ResourceManager.GetString("Common.Util.FdmAvailabilityState.NetworkIsolated", resourceCulture); }
		}

		internal static string Common_Util_FdmAvailabilityState_NetworkPartitionedFromMaster
		{
			get { return ResourceManager.GetString("Common.Util.FdmAvailabilityState.NetworkPartitionedFromMaster", resourceCulture); }
		}

		internal static string Common_Util_FdmAvailabilityState_UninitializationError
		{
			get { return ResourceManager.GetString("Common.Util.FdmAvailabilityState.UninitializationError", resourceCulture); }
		}

		internal static string Common_Util_FdmAvailabilityState_Uninitialized
		{
			get { return ResourceManager.GetString("Common.Util.FdmAvailabilityState.Uninitialized", resourceCulture); }
		}

		internal static string Common_Util_High
		{
			get { return ResourceManager.GetString("Common.Util.High", resourceCulture); }
		}

		internal static string Common_Util_Isolation_ClusterIsolationResponse
		{
			get { return ResourceManager.GetString("Common.Util.Isolation.ClusterIsolationResponse", resourceCulture); }
		}

		internal static string Common_Util_Isolation_None
		{
			get { return ResourceManager.GetString("Common.Util.Isolation.None", resourceCulture); }
		}

		internal static string Common_Util_Isolation_PowerOff
		{
			get { return ResourceManager.GetString("Common.Util.Isolation.PowerOff", resourceCulture); }
		}

		internal static string Common_Util_Isolation_Shutdown
		{
			get { return ResourceManager.GetString("Common.Util.Isolation.Shutdown", resourceCulture); }
		}

		internal static string Common_Util_Low
		{
			get { return ResourceManager.GetString("Common.Util.Low", resourceCulture); }
		}

		internal static string Common_Util_Manual
		{
			get { return ResourceManager.GetString("Common.Util.Manual", resourceCulture); }
		}

		internal static string Common_Util_Medium
		{
			get { return ResourceManager.GetString("Common.Util.Medium", resourceCulture); }
		}

		internal static string Common_Util_Normal
		{
			get { return ResourceManager.GetString("Common.Util.Normal", resourceCulture); }
		}

		internal static string Common_Util_NotConfigured
		{
			get { return ResourceManager.GetString("Common.Util.NotConfigured", resourceCulture); }
		}

		internal static string Common_Util_NotInstalled
		{
			get { return ResourceManager.GetString("Common.Util.NotInstalled", resourceCulture); }
		}

		internal static string Common_Util_NotResponding
		{
			get { return ResourceManager.GetString("Common.Util.NotResponding", resourceCulture); }
		}

		internal static string Common_Util_NotRunning
		{
			get { return ResourceManager.GetString("Common.Util.NotRunning", resourceCulture); }
		}

		internal static string Common_Util_PartiallyAutomated
		{
			get { return ResourceManager.GetString("Common.Util.PartiallyAutomated", resourceCulture); }
		}

		internal static string Common_Util_PartialRunning
		{
			get { return ResourceManager.GetString("Common.Util.PartialRunning", resourceCulture); }
		}

		internal static string Common_Util_PoweredOff
		{
			get { return ResourceManager.GetString("Common.Util.PoweredOff", resourceCulture); }
		}

		internal static string Common_Util_PoweredOn
		{
			get { return ResourceManager.GetString("Common.Util.PoweredOn", resourceCulture); }
		}

		internal static string Common_Util_Running
		{
			get { return ResourceManager.GetString("Common.Util.Running", resourceCulture); }
		}

		internal static string Common_Util_Starting
		{
			get { return ResourceManager.GetString("Common.Util.Starting", resourceCulture); }
		}

		internal static string Common_Util_Stopped
		{
			get { return ResourceManager.GetString("Common.Util.Stopped", resourceCulture); }
		}

		internal static string Common_Util_Stopping
		{
			get { return ResourceManager.GetString("Common.Util.Stopping", resourceCulture); }
		}

		internal static string Common_Util_Suspended
		{
			get { return ResourceManager.GetString("Common.Util.Suspended", resourceCulture); }
		}

		internal static string Common_Util_VmMonitoringState_VmAndAppMonitoring
		{
			get { return ResourceManager.GetString("Common.Util.VmMonitoringState.VmAndAppMonitoring", resourceCulture); }
		}

		internal static string Common_Util_VmMonitoringState_VmMonitoringDisabled
		{
			get { return ResourceManager.GetString("Common.Util.VmMonitoringState.VmMonitoringDisabled", resourceCulture); }
		}

		internal static string Common_Util_VmMonitoringState_VmMonitoringOnly
		{
			get { return ResourceManager.GetString("Common.Util.VmMonitoringState.VmMonitoringOnly", resourceCulture); }
		}

		internal static string FaultTolerance_State_Disabled
		{
			get { return ResourceManager.GetString("FaultTolerance.State.Disabled", resourceCulture); }
		}

		internal static string FaultTolerance_State_Enabled
		{
			get { return ResourceManager.GetString("FaultTolerance.State.Enabled", resourceCulture); }
		}

		internal static string FaultTolerance_State_NeedSecondary
		{
			get { return ResourceManager.GetString("FaultTolerance.State.NeedSecondary", resourceCulture); }
		}

		internal static string FaultTolerance_State_NotConfigured
		{
			get { return ResourceManager.GetString("FaultTolerance.State.NotConfigured", resourceCulture); }
		}

		internal static string FaultTolerance_State_Running
		{
			get { return ResourceManager.GetString("FaultTolerance.State.Running", resourceCulture); }
		}

		internal static string FaultTolerance_State_Starting
		{
			get { return ResourceManager.GetString("FaultTolerance.State.Starting", resourceCulture); }
		}

		internal static string InventoryData_NewClusterComputeResource
		{
			get { return ResourceManager.GetString("InventoryData.NewClusterComputeResource", resourceCulture); }
		}

		internal static string InventoryData_NewClusterComputeResourceParam
		{
			get { return ResourceManager.GetString("InventoryData.NewClusterComputeResourceParam", resourceCulture); }
		}

		internal static string InventoryData_NewDatacenter
		{
			get { return ResourceManager.GetString("InventoryData.NewDatacenter", resourceCulture); }
		}

		internal static string InventoryData_NewDatacenterParam
		{
			get { return ResourceManager.GetString("InventoryData.NewDatacenterParam", resourceCulture); }
		}

		internal static string InventoryData_NewFolder
		{
			get { return ResourceManager.GetString("InventoryData.NewFolder", resourceCulture); }
		}

		internal static string InventoryData_NewFolderParam
		{
			get { return ResourceManager.GetString("InventoryData.NewFolderParam", resourceCulture); }
		}

		internal static string InventoryData_NewResourcePool
		{
			get { return ResourceManager.GetString("InventoryData.NewResourcePool", resourceCulture); }
		}

		internal static string InventoryData_NewResourcePoolParam
		{
			get { return ResourceManager.GetString("InventoryData.NewResourcePoolParam", resourceCulture); }
		}

		internal static string InventoryData_NewStoragePod
		{
			get { return ResourceManager.GetString("InventoryData.NewStoragePod", resourceCulture); }
		}

		internal static string InventoryData_NewStoragePodParam
		{
			get { return ResourceManager.GetString("InventoryData.NewStoragePodParam", resourceCulture); }
		}

		internal static string InventoryData_NewVirtualMachine
		{
			get { return ResourceManager.GetString("InventoryData.NewVirtualMachine", resourceCulture); }
		}

		internal static string InventoryData_NewVirtualMachineParam
		{
			get { return ResourceManager.GetString("InventoryData.NewVirtualMachineParam", resourceCulture); }
		}

		internal static string InventoryData_RetrievalError
		{
			get { return ResourceManager.GetString("InventoryData_RetrievalError", resourceCulture); }
		}

		internal static string MultiVC_CantAuthenticateServer
		{
			get { return ResourceManager.GetString("MultiVC_CantAuthenticateServer", resourceCulture); }
		}

		internal static string MultiVC_PeerServerIssues
		{
			get { return ResourceManager.GetString("MultiVC_PeerServerIssues", resourceCulture); }
		}

		internal static string MultiVC_ServerNameFailureMsgPair
		{
			get { return ResourceManager.GetString("MultiVC_ServerNameFailureMsgPair", resourceCulture); }
		}

		internal static string MultiVC_ServerNotFound
		{
			get { return ResourceManager.GetString("MultiVC_ServerNotFound", resourceCulture); }
		}

		internal static string Topology_Init_Failure
		{
			get { return ResourceManager.GetString("Topology_Init_Failure", resourceCulture); }
		}

		internal static string VcService_LoginFault_Message
		{
			get { return ResourceManager.GetString("VcService_LoginFault_Message", resourceCulture); }
		}

		internal static string VpxMain_Main_Connecting
		{
			get { return ResourceManager.GetString("VpxMain.Main.Connecting", resourceCulture); }
		}

		internal static string VpxMain_Main_LoadingInventory
		{
			get { return ResourceManager.GetString("VpxMain.Main.LoadingInventory", resourceCulture); }
		}

		internal static string VpxMain_Main_LoadingMainFrm
		{
			get { return ResourceManager.GetString("VpxMain.Main.LoadingMainFrm", resourceCulture); }
		}

		internal static string VpxMain_Main_RetrievingMetadata
		{
			get { return ResourceManager.GetString("VpxMain.Main.RetrievingMetadata", resourceCulture); }
		}
	}
}
