/*
 * Models two kinds of inventory tree nodes: a host node and a resource pool node. The host node
 * caches host properties set by its owner and, on demand, subscribes to property collector updates
 * for the summary, hyperthread info, datastores and networks. In each of those four events, the
 * first real subscriber creates a filter on the service's UpdatesManager. When the last subscriber
 * leaves, the cached value is cleared, the filter is removed and a data-client existence change is
 * fired. The resource pool node keeps VM and child-pool counts, pushes VM count changes up through
 * ancestor pools, and tracks how many attached VM nodes are powered on.
 */
using System;
using System.Collections.Generic;

namespace VmomiSupport
{
   /// <summary>
   /// Host node whose four listener chains double as on/off switches: a null chain means no
   /// collector filter exists for that property and its cached field holds no live data.
   /// </summary>
   internal class HostSystemNodeImpl : InventoryTreeNodeImpl, HostSystemNode
   {
      // --- constants
      private const string ESCHER_VERSION = "2";
      private const string EXP_VERSION = "e.x.p";

      // --- fields
      private Vmomi.HostSystem.ConnectionState mConnectionState;
      private Vmomi.HostSystem.PowerState mPowerState;
      private Vmomi.DatastoreArray mDatastores;
      private Vmomi.NetworkArray mNetworks;
      private bool mMaintenanceMode;
      private bool mVMotionEnabled;
      private Vmomi.Host.Capability mCapability;
      private string mProductVersion;
      private Vmomi.Host.Summary mSummary;
      private Vmomi.Host.CpuSchedulerSystem.HyperThreadScheduleInfo mHTinfo;
      /// <summary>
      /// Each chain stays null until a non-null handler is added, and returns to null when its last
      /// handler is removed; the add and remove accessors test that transition to create or drop
      /// filters.
      /// </summary>
      VirtualInfrastructure.PropertyChangeListener<HostSystemNode,
         Vmomi.Host.Summary> mSummaryChangeListeners;
      VirtualInfrastructure.PropertyChangeListener<HostSystemNode,
         Vmomi.Host.CpuSchedulerSystem.HyperThreadScheduleInfo> mHyperThreadChangeListeners;
      VirtualInfrastructure.PropertyChangeListener<HostSystemNode,
         Vmomi.DatastoreArray> mDatastoresChangeListeners;
      VirtualInfrastructure.PropertyChangeListener<HostSystemNode,
         Vmomi.NetworkArray> mNetworksChangeListeners;
      private Vmomi.AboutInfo mAboutInfo;
      private Vmomi.Event.EventArray mConfigIssues;     

      public HostSystemNodeImpl() { }

      /// <summary>
      /// True while any of the four property chains has a handler, or while the base node reports
      /// its own clients.
      /// </summary>
      public override bool HasDataClients
      {
         get
         {
            return mSummaryChangeListeners != null || mHyperThreadChangeListeners != null || mDatastoresChangeListeners != null || mNetworksChangeListeners != null || base.HasDataClients;
         }
      }

      /// <summary>
      /// Filled only by OnUpdates while SummaryChangeListeners has handlers; the remove accessor
      /// resets it to null once the last handler leaves.
      /// </summary>
      [VirtualInfrastructure.Optional]
      public Vmomi.Host.Summary Summary
      {
         get
         {
            return mSummary;
         }
      }

      public Vmomi.DatastoreArray Datastores
      {
         get
         {
            return mDatastores;
         }
         set
         {
            mDatastores = value;
         }
      }

      public Vmomi.NetworkArray Networks
      {
         get
         {
            return mNetworks;
         }
         set
         {
            mNetworks = value;
         }
      }

      public Vmomi.Host.CpuSchedulerSystem.HyperThreadScheduleInfo HTinfo
      {
         get
         {
            return mHTinfo;
         }
      }

      public Vmomi.HostSystem.ConnectionState ConnectionState
      {
         get
         {
            return mConnectionState;
         }
         set
         {
            mConnectionState = value;
         }
      }

      public Vmomi.HostSystem.PowerState PowerState
      {
         get
         {
            return mPowerState;
         }
         set
         {
            mPowerState = value;
         }
      }

      public bool VMotionEnabled
      {
         get
         {
            return mVMotionEnabled;
         }
         set
         {
            mVMotionEnabled = value;
         }
      }

      public Vmomi.Host.Capability Capability
      {
         get
         {
            return mCapability;
         }
         set
         {
            mCapability = value;
         }
      }

      public bool InMaintenanceMode
      {
         get
         {
            return mMaintenanceMode;
         }
         set
         {
            mMaintenanceMode = value;
         }
      }

      public string ProductVersion
      {
         get
         {
            return mProductVersion;
         }
         set
         {
            mProductVersion = value;
         }
      }

      public Vmomi.AboutInfo AboutInfo
      {
         get
         {
            return mAboutInfo;
         }
         set
         {
            // Assigning AboutInfo also overwrites ProductVersion with its Version, unless the
            // value is null, in which case the previous ProductVersion is kept.
            mAboutInfo = value;
            if (mAboutInfo != null) {
               mProductVersion = mAboutInfo.Version;
            }
         }
      }

      public Vmomi.Event.EventArray ConfigIssues
      {
         get
         {
            return mConfigIssues;
         }
         set
         {
            mConfigIssues = value;
         }
      }

      /// <summary>
      /// Example: ProductLineId "esx" with version "3.5" gives false, "esx" with "2.5" gives true,
      /// "gsx" gives false, and any other line with a non-null version gives true. Contains is
      /// case-sensitive, so "embeddedEsx" does not match the "esx" test.
      /// </summary>
      public bool IsLegacy
      {
         get
         {
            if (this.ProductVersion == null) {
               return false;
            }

            // Reads mAboutInfo, so AboutInfo must have been set whenever ProductVersion is
            // non-null.
            if (mAboutInfo.ProductLineId == "gsx") {
               return false;
            }

            if (mAboutInfo.ProductLineId.Contains("esx") ||
               mAboutInfo.ProductLineId.Contains("embeddedEsx")) {
               if (!this.ProductVersion.StartsWith(ESCHER_VERSION)) {
                  return false;
               }
            }

            return true;
         }
      }

      /// <summary>
      /// Finds the compute resource that owns this host through the owner's ComputeResourceFor map,
      /// then returns the root pool from that resource's node. Clusters are checked first because
      /// their node is cast to ClusterNode rather than ComputeResourceNode.
      /// </summary>
      public ResourcePoolNode RootResourcePool
      {
         get
         {
            Vmomi.ComputeResource cr = ((InventoryData)this.Owner).ComputeResourceFor[
               this.ManagedObject as Vmomi.HostSystem] as Vmomi.ComputeResource;
            if (cr is Vmomi.ClusterComputeResource) {
               ClusterNode cn = (ClusterNode)this.Owner.GetNode(cr);
               return cn.RootResourcePool;
            }
            ComputeResourceNode crn = (ComputeResourceNode)this.Owner.GetNode(cr);
            return crn.RootResourcePool;
         }
      }

      public event VirtualInfrastructure.PropertyChangeListener<HostSystemNode, Vmomi.Host.Summary> SummaryChangeListeners
      {
         add
         {
            // Captured before Combine, because afterwards the field is non-null and the
            // first-subscriber case could no longer be told apart.
            bool createFilter = mSummaryChangeListeners == null;
            mSummaryChangeListeners = (VirtualInfrastructure.PropertyChangeListener<
               HostSystemNode, Vmomi.Host.Summary>)Delegate.Combine(
                  mSummaryChangeListeners, value);
            // Adding null leaves the chain null, so no filter is made. The first handler gets no
            // immediate call and waits for the first update, while later handlers get the cached
            // summary at once if one has arrived.
            if (createFilter && value != null) {
               Inventory.Utils.CreateFilter(
                  ((Service)this.Owner.Service).UpdatesManager,
                  new VirtualInfrastructure.UpdatesHandler(this.OnUpdates),
                  this.ManagedObject,
                  false,
                  new VirtualInfrastructure.PropertyPath[] {
                     MetaTypes.Vmomi.HostSystem.PropertyPath.Summary
                  });
               FireDataClientsExistenceChangeEvent();
            } else if (value != null && mSummary != null) {
               value(this, mSummary);
            }
         }
         remove
         {
            // Only a transition from some handlers to none tears the filter down; removing from an
            // already empty chain does nothing.
            bool removeFilter = mSummaryChangeListeners != null;
            mSummaryChangeListeners = (VirtualInfrastructure.PropertyChangeListener<
               HostSystemNode, Vmomi.Host.Summary>)Delegate.Remove(
                  mSummaryChangeListeners, value);
            if (removeFilter && mSummaryChangeListeners == null) {
               this.mSummary = null;
               VirtualInfrastructure.UpdatesManager um = ((Service)this.Owner.Service).UpdatesManager;
               // A fresh delegate over the same instance method is equal, under .NET delegate
               // equality, to the one passed when the filter was created.
               um.RemoveAssociatedFilters(new VirtualInfrastructure.UpdatesHandler(this.OnUpdates));
               FireDataClientsExistenceChangeEvent();
            }
         }
      }

      public event VirtualInfrastructure.PropertyChangeListener<HostSystemNode, Vmomi.Host.CpuSchedulerSystem.HyperThreadScheduleInfo> HyperThreadChangeListeners
      {
         add
         {
            bool createFilter = mHyperThreadChangeListeners == null;
            mHyperThreadChangeListeners = (VirtualInfrastructure.PropertyChangeListener<
               HostSystemNode, Vmomi.Host.CpuSchedulerSystem.HyperThreadScheduleInfo>)
                  Delegate.Combine(mHyperThreadChangeListeners, value);
            // Same first-subscriber pattern as the summary event, but the filter is built by
            // CreateHTFilter and its updates reach OnHTUpdates.
            if (createFilter && value != null) {
               this.CreateHTFilter();
               FireDataClientsExistenceChangeEvent();
            } else if (value != null && mHTinfo != null) {
               value(this, mHTinfo);
            }
         }
         remove
         {
            bool removeFilter = mHyperThreadChangeListeners != null;
            mHyperThreadChangeListeners = (VirtualInfrastructure.PropertyChangeListener<
               HostSystemNode, Vmomi.Host.CpuSchedulerSystem.HyperThreadScheduleInfo>)
                  Delegate.Remove(mHyperThreadChangeListeners, value);
            if (removeFilter && mHyperThreadChangeListeners == null) {
               // The cache is cleared before the filter goes, so a later first subscriber starts
               // from null rather than from stale data.
               this.mHTinfo = null;
               VirtualInfrastructure.UpdatesManager um = ((Service)this.Owner.Service).UpdatesManager;
               um.RemoveAssociatedFilters(new VirtualInfrastructure.UpdatesHandler(this.OnHTUpdates));
               FireDataClientsExistenceChangeEvent();
            }
         }
      }

      public event VirtualInfrastructure.PropertyChangeListener<HostSystemNode, Vmomi.DatastoreArray> DatastoresChangeListeners
      {
         add
         {
            bool createFilter = mDatastoresChangeListeners == null;
            mDatastoresChangeListeners = (VirtualInfrastructure.PropertyChangeListener<
               HostSystemNode, Vmomi.DatastoreArray>)
                  Delegate.Combine(mDatastoresChangeListeners, value);
            // The datastore filter feeds OnDatastoreUpdates; later subscribers are handed the
            // current array if it is non-null.
            if (createFilter && value != null) {
               this.CreateDatastoreFilter();
               FireDataClientsExistenceChangeEvent();
            } else if (value != null && mDatastores != null) {
               value(this, mDatastores);
            }
         }
         remove
         {
            bool removeFilter = mDatastoresChangeListeners != null;
            mDatastoresChangeListeners = (VirtualInfrastructure.PropertyChangeListener<
               HostSystemNode, Vmomi.DatastoreArray>)
                  Delegate.Remove(mDatastoresChangeListeners, value);
            // Clearing mDatastores also empties the public Datastores property, which shares this
            // field with the owner's setter.
            if (removeFilter && mDatastoresChangeListeners == null) {
               this.mDatastores = null;
               VirtualInfrastructure.UpdatesManager um = ((Service)this.Owner.Service).UpdatesManager;
               um.RemoveAssociatedFilters(new VirtualInfrastructure.UpdatesHandler(this.OnDatastoreUpdates));
               FireDataClientsExistenceChangeEvent();
            }
         }
      }

      public event VirtualInfrastructure.PropertyChangeListener<HostSystemNode, Vmomi.NetworkArray> NetworksChangeListeners
      {
         add
         {
            bool createFilter = mNetworksChangeListeners == null;
            mNetworksChangeListeners = (VirtualInfrastructure.PropertyChangeListener<
               HostSystemNode, Vmomi.NetworkArray>)
                  Delegate.Combine(mNetworksChangeListeners, value);
            // Networks follow the datastore pattern, using CreateNetworkFilter and
            // OnNetworkUpdates.
            if (createFilter && value != null) {
               this.CreateNetworkFilter();
               FireDataClientsExistenceChangeEvent();
            } else if (value != null && mNetworks != null) {
               value(this, mNetworks);
            }
         }
         remove
         {
            bool removeFilter = mNetworksChangeListeners != null;
            mNetworksChangeListeners = (VirtualInfrastructure.PropertyChangeListener<
               HostSystemNode, Vmomi.NetworkArray>)
                  Delegate.Remove(mNetworksChangeListeners, value);
            if (removeFilter && mNetworksChangeListeners == null) {
               this.mNetworks = null;
               VirtualInfrastructure.UpdatesManager um = ((Service)this.Owner.Service).UpdatesManager;
               um.RemoveAssociatedFilters(new VirtualInfrastructure.UpdatesHandler(this.OnNetworkUpdates));
               FireDataClientsExistenceChangeEvent();
            }
         }
      }

      /// <summary>
      /// Hyperthread info lives on the host's CPU scheduler object, not on the host itself, so the
      /// filter starts at this host and traverses to that object.
      /// </summary>
      private void CreateHTFilter()
      {
         Vmomi.Core.PropertyCollector.FilterSpec fSpec = Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();

         Vmomi.Core.PropertyCollector.ObjectSpec oSpec = Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
         oSpec.Obj = this.ManagedObject;
         fSpec.ObjectSet.Append(oSpec);

         // The traversal follows configManager.cpuScheduler from the HostSystem and is attached to
         // the object spec's select set, which lets the collector reach the CpuSchedulerSystem.
         Vmomi.Core.PropertyCollector.TraversalSpec cpuTSpec =
               Vmomi.Core.PropertyCollector.TraversalSpec.NewInstance();
         cpuTSpec.Type = typeof(Vmomi.HostSystem);
         cpuTSpec.Path = MetaTypes.Vmomi.HostSystem.PropertyPath.ConfigManager.CpuScheduler;
         oSpec.SelectSet.Append(cpuTSpec);

         // Asks for hyperthreadInfo only on objects of the scheduler type reached by the
         // traversal.
         Vmomi.Core.PropertyCollector.PropertySpec pSpec = Vmomi.Core.PropertyCollector.PropertySpec.NewInstance();
         pSpec.Type = typeof(Vmomi.Host.CpuSchedulerSystem);
         pSpec.PathSet.Append(MetaTypes.Vmomi.Host.CpuSchedulerSystem.PropertyPath.HyperthreadInfo);
         fSpec.PropSet.Append(pSpec);

         VirtualInfrastructure.UpdatesManager um = ((Service)this.Owner.Service).UpdatesManager;
         um.CreateFilter(null, fSpec, false, new VirtualInfrastructure.UpdatesHandler(this.OnHTUpdates));
      }

      /// <summary>
      /// Scans every change in every filter update; if several summary changes arrive, the last one
      /// wins, and listeners fire once after the scan.
      /// </summary>
      private void OnUpdates(Vmomi.Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         bool fire = false;

         foreach (Vmomi.Core.PropertyCollector.FilterUpdate fu in fUpdates) {
            foreach (Vmomi.Core.PropertyCollector.ObjectUpdate ou in fu.ObjectSet) {
               foreach (Vmomi.Core.PropertyCollector.Change ch in ou.ChangeSet) {
                  if (ch.Name == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary) {
                     mSummary = (Vmomi.Host.Summary)ch.Val;
                     fire = true;
                  }
               }
            }
         }

         // Listeners are called only when a summary change was actually seen in this batch.
         if (fire && mSummaryChangeListeners != null) {
            mSummaryChangeListeners(this, mSummary);
         }
      }

      private void OnHTUpdates(Vmomi.Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         bool fire = false;

         foreach (Vmomi.Core.PropertyCollector.FilterUpdate fu in fUpdates) {
            foreach (Vmomi.Core.PropertyCollector.ObjectUpdate ou in fu.ObjectSet) {
               foreach (Vmomi.Core.PropertyCollector.Change ch in ou.ChangeSet) {
                  if (ch.Name == MetaTypes.Vmomi.Host.CpuSchedulerSystem.PropertyPath.HyperthreadInfo) {
                     mHTinfo = (Vmomi.Host.CpuSchedulerSystem.HyperThreadScheduleInfo)ch.Val;
                     fire = true;
                  }
               }
            }
         }

         if (fire && mHyperThreadChangeListeners != null) {
            mHyperThreadChangeListeners(this, mHTinfo);
         }
      }

      /// <summary>
      /// Watches the host's datastore property directly, with no traversal; element-level changes
      /// are handled in OnDatastoreUpdates.
      /// </summary>
      private void CreateDatastoreFilter()
      {
         Vmomi.Core.PropertyCollector.FilterSpec fSpec = Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();

         Vmomi.Core.PropertyCollector.ObjectSpec oSpec = Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
         oSpec.Obj = this.ManagedObject;
         fSpec.ObjectSet.Append(oSpec);

         Vmomi.Core.PropertyCollector.PropertySpec pSpec = Vmomi.Core.PropertyCollector.PropertySpec.NewInstance();
         pSpec.Type = typeof(Vmomi.HostSystem);
         pSpec.PathSet.Append(MetaTypes.Vmomi.HostSystem.PropertyPath.Datastore);
         fSpec.PropSet.Append(pSpec);

         VirtualInfrastructure.UpdatesManager um = ((Service)this.Owner.Service).UpdatesManager;
         um.CreateFilter(null, fSpec, true, new VirtualInfrastructure.UpdatesHandler(this.OnDatastoreUpdates));
      }

      private void OnDatastoreUpdates(Vmomi.Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         // Exactly one filter update is expected; a null or multi-update batch is traced and
         // dropped whole, leaving the cache unchanged.
         if (fUpdates == null || fUpdates.Count != 1) {
            Diagnostics.Log.Trace("Unexpected update count");
            return;
         }

         foreach (Vmomi.Core.PropertyCollector.ObjectUpdate ou in fUpdates[0].ObjectSet) {
            foreach (Vmomi.Core.PropertyCollector.Change ch in ou.ChangeSet) {
               // A change to the whole property replaces the array. A change whose parent path is
               // the datastore property edits one element in place.
               if (ch.Name == MetaTypes.Vmomi.HostSystem.PropertyPath.Datastore) {
                  mDatastores = (Vmomi.DatastoreArray)ch.Val;
               } else if (ch.Name.Super == MetaTypes.Vmomi.HostSystem.PropertyPath.Datastore) {
                  if (ch.Op_ == Vmomi.Core.PropertyCollector.Change.Op.add) {
                     mDatastores.Append((Vmomi.Datastore)ch.Val);
                  } else if (ch.Op_ == Vmomi.Core.PropertyCollector.Change.Op.remove ||
                     ch.Op_ == Vmomi.Core.PropertyCollector.Change.Op.indirectRemove) {
                     // For removals the change carries only the element key, so the managed object
                     // is looked up by type and key in the service's object table and removed by
                     // identity.
                     string key = ch.Name.ArrayKey;
                     VirtualInfrastructure.ManagedObject mo =
                        ((Service)this.Owner.Service).ManagedObjects[
                        typeof(Vmomi.Datastore), key];
                     ((VirtualInfrastructure.ArrayObject)mDatastores).Remove(mo);
                  }
               }
            }
         }

         // Fires after every accepted batch, even if no change in it touched datastores.
         if (mDatastoresChangeListeners != null) {
            mDatastoresChangeListeners(this, mDatastores);
         }
      }
      
      private void CreateNetworkFilter()
      {
         Vmomi.Core.PropertyCollector.FilterSpec fSpec = Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();

         Vmomi.Core.PropertyCollector.ObjectSpec oSpec = Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
         oSpec.Obj = this.ManagedObject;
         fSpec.ObjectSet.Append(oSpec);

         Vmomi.Core.PropertyCollector.PropertySpec pSpec = Vmomi.Core.PropertyCollector.PropertySpec.NewInstance();
         pSpec.Type = typeof(Vmomi.HostSystem);
         pSpec.PathSet.Append(MetaTypes.Vmomi.HostSystem.PropertyPath.Network);
         fSpec.PropSet.Append(pSpec);

         VirtualInfrastructure.UpdatesManager um = ((Service)this.Owner.Service).UpdatesManager;
         um.CreateFilter(null, fSpec, true, new VirtualInfrastructure.UpdatesHandler(this.OnNetworkUpdates));
      }

      /// <summary>
      /// Unlike the datastore handler, every filter update in the batch is processed, not just one.
      /// </summary>
      private void OnNetworkUpdates(Vmomi.Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         foreach (Vmomi.Core.PropertyCollector.FilterUpdate fu in fUpdates) {
            foreach (Vmomi.Core.PropertyCollector.ObjectUpdate ou in fu.ObjectSet) {
               foreach (Vmomi.Core.PropertyCollector.Change ch in ou.ChangeSet) {
                  if (ch.Name == MetaTypes.Vmomi.HostSystem.PropertyPath.Network) {
                     mNetworks = (Vmomi.NetworkArray)ch.Val;
                  }
                  else if (ch.Name.Super == MetaTypes.Vmomi.HostSystem.PropertyPath.Network) {
                     // An element change that arrives before any whole array is traced and skipped
                     // rather than applied.
                     if (mNetworks == null) {
                        Diagnostics.Log.Trace("mNetworks is null (HostSystemNodeImpl.OnNetworkUpdates)");
                     } else if (ch.Op_ == Vmomi.Core.PropertyCollector.Change.Op.add) {
                        mNetworks.Append((Vmomi.Network)ch.Val);
                     } else if (ch.Op_ == Vmomi.Core.PropertyCollector.Change.Op.remove ||
                        ch.Op_ == Vmomi.Core.PropertyCollector.Change.Op.indirectRemove) {
                        string key = ch.Name.ArrayKey;
                        VirtualInfrastructure.ManagedObject mo =
                           ((Service)this.Owner.Service).ManagedObjects[
                           typeof(Vmomi.Network), key];
                        mNetworks.Remove((Vmomi.Network)mo);
                     }
                  }
               }
            }
         }

         // Listeners are called after each batch, and may receive null if no full array has been
         // received yet.
         if (mNetworksChangeListeners != null) {
            mNetworksChangeListeners(this, mNetworks);
         }
      }

      /// <summary>
      /// Removes filters for all four handlers when the node still has an owner, then lets the base
      /// class remove its own. The cached values and listener chains are not touched here.
      /// </summary>
      public override void DestroyFilters()
      {
         if (Owner != null) {
            ((Service)Owner.Service).UpdatesManager.RemoveAssociatedFilters(
               new VirtualInfrastructure.UpdatesHandler(this.OnUpdates));
            ((Service)Owner.Service).UpdatesManager.RemoveAssociatedFilters(
               new VirtualInfrastructure.UpdatesHandler(this.OnHTUpdates));
            ((Service)Owner.Service).UpdatesManager.RemoveAssociatedFilters(
               new VirtualInfrastructure.UpdatesHandler(this.OnDatastoreUpdates));
            ((Service)Owner.Service).UpdatesManager.RemoveAssociatedFilters(
               new VirtualInfrastructure.UpdatesHandler(this.OnNetworkUpdates));
         }
         base.DestroyFilters();
      }
   } // End class - HostSystemNodeImpl

   /// <summary>
   /// Pool node whose VM count can be set from outside through NumVMs or counted from attached
   /// children, depending on the owner's RetrievesEntireInventory flag.
   /// </summary>
   internal class ResourcePoolNodeImpl : InventoryTreeNodeImpl,
      ResourcePoolNodeInternal
   {
      /// <summary>
      /// VM count for this pool, which drives ChildCount together with mNumRPs.
      /// </summary>
      private int mNumVMs = 0;
      private int mNumRPs = 0;
      /// <summary>
      /// VM child nodes actually attached, and how many of those are powered on.
      /// </summary>
      private int mNumVmNodes = 0;
      private int mNumRunningVmNodes = 0;
      /// <summary>
      /// Sum of VM counts over all descendant pools, fed upward by each child pool's setters.
      /// </summary>
      private int mNumVmNodesInChildRPs = 0;

      public int NumVMs
      {
         get
         {
            return mNumVMs;
         }
         set
         {
            // Only the difference is passed up. Example: going from 3 to 5 adds 2 to the parent's
            // NumVmNodesInChildRPs, and the parent's setter then adds 2 to its own parent, and so
            // on to the top pool.
            int diff = value - mNumVMs;
            mNumVMs = value;

            if (this.ParentNode is ResourcePoolNodeInternal) {
               ((ResourcePoolNodeInternal)this.ParentNode).NumVmNodesInChildRPs += diff;
            }            

            // ChildCount is rebuilt from both counts so it matches the VM count just set.
            ChildCount = mNumVMs + mNumRPs;
            FireChangeEvent();
         }
      }

      // Implementation of ResourcePoolNodeInternal interface
      int ResourcePoolNodeInternal.NumVmNodesInChildRPs
      {
         get
         {
            return mNumVmNodesInChildRPs;
         }
         set
         {
            // The += used by a child pool reads this getter and then calls this setter, so each
            // level adds the same difference and passes it on. ChildCount is not changed here.
            int diff = value - mNumVmNodesInChildRPs;
            mNumVmNodesInChildRPs = value;

            if (this.ParentNode is ResourcePoolNodeInternal) {
               ((ResourcePoolNodeInternal)this.ParentNode).NumVmNodesInChildRPs += diff;
            }
            
            FireChangeEvent();
         }
      }

      /// <summary>
      /// Adjusts the running count by one with no lower bound. Callers must pair it with the VM
      /// power transitions of attached children so that RemoveChild's power check stays balanced.
      /// </summary>
      public void IncreaseDecreaseNumRunningVms(bool increase)
      {
         if (increase) {
            mNumRunningVmNodes++;
         }
         else {
            mNumRunningVmNodes--;
         }         
         FireChangeEvent();
      }

      public int? NumRunningVMs
      {
         get
         {
            // Returns null while the number of attached VM nodes differs from the VM count.
            // Example: NumVMs 10 with 4 nodes attached gives null, and once all 10 are attached it
            // gives the running count.
            if (mNumVmNodes != mNumVMs) {
               return null;
            }
            return mNumRunningVmNodes;
         }
      }

      public int NumRPs
      {
         get
         {
            return mNumRPs;
         }
         set
         {
            // Child pools do not feed NumVmNodesInChildRPs, so only ChildCount is recomputed.
            mNumRPs = value;
            ChildCount = mNumVMs + mNumRPs;
            FireChangeEvent();
         }
      }

      public override bool AddChild(
         InventoryTreeNode childNode)
      {
         bool added = base.AddChild(childNode);

         // Counters change only when the base add succeeded and the child is a VM node; other
         // children only go through the base class.
         if (added && childNode is VirtualMachineNode) {
            VirtualMachineNode vmn = childNode as VirtualMachineNode;
             
            // When the whole inventory is loaded, attached nodes are the only source of the VM
            // count, so it is bumped here directly. The parent is updated by hand because the
            // NumVMs setter is bypassed.
            if (((InventoryData)this.Owner).RetrievesEntireInventory)
            {
               mNumVMs++;
               if (this.ParentNode is ResourcePoolNodeInternal)
               {
                  ((ResourcePoolNodeInternal)this.ParentNode).NumVmNodesInChildRPs += 1;
               }
            }

            mNumVmNodes++;
            // Power state is sampled at attach time; later transitions must go through
            // IncreaseDecreaseNumRunningVms.
            if (vmn.PowerState == Vmomi.VirtualMachine.PowerState.poweredOn) {
               mNumRunningVmNodes++;
            }

            FireChangeEvent();
         }

         return added;
      }

      public override bool RemoveChild(
         InventoryTreeNode childNode)
      {
         bool removed = base.RemoveChild(childNode);

         if (removed && childNode is VirtualMachineNode) {
            VirtualMachineNode vmn = childNode as VirtualMachineNode;

            // Mirrors AddChild: the VM count and the ancestors' child-pool totals fall by one only
            // when the whole inventory is loaded.
            if (((InventoryData)this.Owner).RetrievesEntireInventory) {
               mNumVMs--;
               if (this.ParentNode is ResourcePoolNodeInternal) {
                  ((ResourcePoolNodeInternal)this.ParentNode).NumVmNodesInChildRPs -= 1;
               }
            }
            
            mNumVmNodes--;
            // Uses the power state at removal time, which matches the running count only if every
            // transition since attach was reported.
            if (vmn.PowerState == Vmomi.VirtualMachine.PowerState.poweredOn) {
               mNumRunningVmNodes--;
            }            
            FireChangeEvent();
         }

         return removed;
      }

      /// <summary>
      /// Thin wrappers that discard the base result, so adding a node twice or removing an absent
      /// node is silently ignored.
      /// </summary>
      public void AddVM(VirtualMachineNode vmNode)
      {
         AddChild(vmNode);
      }

      public void RemoveVM(VirtualMachineNode vmNode)
      {
         RemoveChild(vmNode);
      }
   }
}
