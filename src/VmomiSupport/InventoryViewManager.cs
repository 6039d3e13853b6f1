/*
 * Tracks which inventory containers are open on a server-side inventory view, and closes them
 * lazily. OpenContainers records a ContainerStatus for each entity in a shared map and sends
 * OpenFolder requests, either synchronously or asynchronously; the responses then move each entry
 * to Opened or drop it. CloseContainers only marks entries CloseRequested and starts a timer. On
 * each tick, OnCloseFolderTime weighs how long a request has waited and how many changes the
 * container was charged by inventory-change callbacks, and sends the chosen containers in one
 * CloseFolder batch. Every read or write of the status map is done under a lock on the map,
 * because timer ticks run on a pool thread and responses arrive through callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using System.Globalization;
using Microsoft.Win32;
using Vmomi;
using static Vmomi.Core.PropertyCollector;
using Vmomi.View;
using Vmomi.Fault;
using VirtualInfrastructure;
using VmomiSupport.Inventory;
using VMUtils = VirtualInfrastructure;
using Log = VirtualInfrastructure.Utils.Log;
using VIDebug = VirtualInfrastructure.Utils.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace VmomiSupport
{
   /// <summary>
   /// Keeps the open/close bookkeeping for containers on one InventoryView. Initialize must run
   /// first, because it creates the view that every open and close call uses.
   /// </summary>
   internal class InventoryViewManager : SelectiveInventoryRetrieverCommonImpl
   {
      /// <summary>
      /// Per-container record in mContainerStatus. It holds the lifecycle state, the time the last
      /// open was asked for, a pending-cancel flag, and a count of inventory changes charged to the
      /// container since its last state change.
      /// </summary>
      private class ContainerStatus
      {
         public ContainerStatus(ManagedEntity entity)
         {
            mEntity = entity;
         }
         readonly ManagedEntity mEntity;

         /// <summary>
         /// Count of inventory changes attributed to this container. The State setter resets it, so
         /// it only counts changes seen in the current state.
         /// </summary>
         int mChargedChanges;
         public int ChargedChanges => mChargedChanges;

         /// <summary>
         /// Starts as OpenPending because that is the enum's zero value, so a fresh record already
         /// describes an open request that is in flight.
         /// </summary>
         ContainerState mState;
         /// <summary>
         /// Set each time the state becomes CloseRequested and never cleared, so while in that
         /// state it always has a value.
         /// </summary>
         DateTime? mCloseRequestedAt;
         /// <summary>
         /// True when a close was asked for while the open was still pending; the open response
         /// turns this into a CloseRequested state instead of Opened.
         /// </summary>
         bool mOpenCancelled;

         /// <summary>
         /// Defaults to creation time, so a brand-new record already counts as opened now when
         /// descendants are compared against a parent's close time.
         /// </summary>
         DateTime mLastOpenRequestedAt = DateTime.Now;

         [Conditional("DEBUG")]
         [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode",
            Justification = "Used for debugging")]
         void AssertState(ContainerState newState, params ContainerState[] expectedCurrentState)
         {
         }

         /// <summary>
         /// How long the current close request has waited, or zero in any other state. The Value
         /// access is safe here because entering CloseRequested always stamps the time first.
         /// </summary>
         public TimeSpan ClosePendingTime
            => mState == ContainerState.CloseRequested ?
               (DateTime.Now - mCloseRequestedAt.Value) : TimeSpan.Zero;

         public ContainerState State
         {
            get { return mState; }
            // Any real change of state clears the charge count and the cancel flag, and entering
            // CloseRequested records the request time. Setting the same state again changes
            // nothing, so callers that need the old flag must read it before assigning.
            set
            {
               if(mState != value)
               {
                  mChargedChanges = 0;
                  mOpenCancelled = false;
                  switch(value)
                  {
                     case ContainerState.CloseRequested:
                        mCloseRequestedAt = DateTime.Now;
                        break;
                     case ContainerState.OpenPending:
                        break;
                     case ContainerState.Opened:
                        break;
                     case ContainerState.CloseSent:
                        break;
                  }
                  mState = value;
               }
            }
         }

         public DateTime? CloseRequestedAt
         {
            get { return mCloseRequestedAt; }
         }

         public DateTime LastOpenRequestedAt
         {
            get { return mLastOpenRequestedAt; }
            set { mLastOpenRequestedAt = value; }
         }

         public bool OpenCancelled
         {
            get { return mOpenCancelled; }
            set { mOpenCancelled = value; }
         }

         /// <summary>
         /// Called once for each changed child attributed to this container; ShouldCloseContainer
         /// compares the total against the effective child count.
         /// </summary>
         public void Charge()
         {
            mChargedChanges++;
         }
      }
      /// <summary>
      /// Lifecycle of a tracked container: OpenPending → Opened → CloseRequested → CloseSent, after
      /// which the close response removes the entry. A CloseSent entry that is opened again goes
      /// back to OpenPending, and CloseRequested can fall back to Opened.
      /// </summary>
      enum ContainerState
      {
         OpenPending,
         Opened,
         CloseRequested,
         CloseSent
      }

      /// <summary>
      /// Server-side view created in Initialize; the open and close folder calls and the filter's
      /// traversal all go through it.
      /// </summary>
      InventoryView mInventoryView;
      /// <summary>
      /// Fires every MinimumFolderAge (60 s by default). It is started whenever a close request
      /// appears and stopped by OnCloseFolderTime once no request is waiting.
      /// </summary>
      readonly Timer mCloseFolderTimer;
      /// <summary>
      /// Entity → status map, and also the lock object. An entity missing from the map is treated
      /// as closed, so the next open sends a fresh request for it.
      /// </summary>
      Dictionary<ManagedEntity, ContainerStatus> mContainerStatus =
         new Dictionary<ManagedEntity, ContainerStatus>();

      /// <summary>
      /// Tuning values read once from the current user's registry the first time the class is used.
      /// Timeouts are in seconds.
      /// </summary>
      static class Settings
      {
         private const string UI_PREFERENCES_REG_KEY = @"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI";

         /// <summary>
         /// Returns the default if the key is missing, the value is absent, or conversion fails.
         /// Conversion uses the invariant culture, so a string value such as "90" becomes 90
         /// regardless of locale.
         /// </summary>
         static T GetRegistrySetting<T>(string valueName, T @default)
         {
            T result = @default;
            try
            {
               using(RegistryKey key =Registry.CurrentUser.OpenSubKey(UI_PREFERENCES_REG_KEY))
               {
                  if(key != null)
                  {
                     result = (T) Convert.ChangeType(key.GetValue(valueName, @default), typeof(T),
                        CultureInfo.InvariantCulture);
                  }
               }
            }
            catch
            {
               //Ignore exceptions reading reg values
            }

            return result;
         }

         /// <summary>
         /// Shortest time a close request waits before it can be sent; also the timer period.
         /// </summary>
         public static readonly TimeSpan MinimumFolderAge =
            TimeSpan.FromSeconds(GetRegistrySetting("CloseFolderTimeout", 60));

         /// <summary>
         /// Wait after which a close request is sent no matter how few changes were charged
         /// (default 180 s).
         /// </summary>
         public static readonly TimeSpan MaximumFolderAge =
            TimeSpan.FromSeconds(GetRegistrySetting("CloseFolderMax", 3*60));

         /// <summary>
         /// When true, closing depends only on MinimumFolderAge and changes are not charged at all.
         /// </summary>
         public static readonly bool NoAdaptive =
            GetRegistrySetting("NoAdaptive", false);
      }

      public InventoryViewManager()
      {
         // Timer interval is in milliseconds, so the 60 s default becomes 60000.
         mCloseFolderTimer = new Timer(Settings.MinimumFolderAge.TotalMilliseconds);
         mCloseFolderTimer.Elapsed += OnCloseFolderTime;
      }

      /// <summary>
      /// Synchronous open. If the call throws, the whole request is treated as failed, so those
      /// entries leave the map and can be retried later. NoPermission is not reported to listeners;
      /// any other exception is reported after the states are updated.
      /// </summary>
      private void OpenFolders(ManagedEntityArray entities)
      {
         ManagedEntityArray failedToOpen;
         Exception error = null;
         try
         {
            failedToOpen = mInventoryView.OpenFolder(entities);
         }
         catch(Exception ex)
         {
            failedToOpen = entities;
            // Clearing the request makes the state update see no successes, only the failed list.
            entities = null;
            if(!(ex is NoPermission))
            {
               error = ex;
            }
         }

         UpdateStatesForOpenFoldersResponse(entities, failedToOpen);

         if(error != null)
         {
            NotifyError(error);
         }
      }

      /// <summary>
      /// Applies an open response. Failed entries are first removed from the request array, which
      /// mutates the caller's array, so what remains are the successes. Example: a request of
      /// {A,B,C} with failure {B} marks A and C Opened and drops B from the map.
      /// </summary>
      private void UpdateStatesForOpenFoldersResponse(ManagedEntityArray entireRequest, ManagedEntityArray failedToOpen)
      {
         bool hasEntities = entireRequest != null && entireRequest.Count > 0;
         bool hasFailures = failedToOpen != null && failedToOpen.Count > 0;

         if(hasEntities && hasFailures)
         {
            foreach(ManagedEntity me in failedToOpen)
            {
               entireRequest.Remove(me);
            }
            hasEntities = entireRequest.Count > 0;
         }

         if(hasEntities || hasFailures)
         {
            lock(mContainerStatus)
            {
               ContainerStatus status;
               if(hasEntities)
               {
                  foreach(ManagedEntity me in entireRequest)
                  {
                     if(mContainerStatus.TryGetValue(me, out status))
                     {
                        // Read before the state assignment below, because the setter clears the
                        // flag.
                        bool openCancelled = status.OpenCancelled;
                        status.State = ContainerState.Opened;
                        if(openCancelled)
                        {
                           // A close arrived while the open was pending, so the container becomes
                           // a close request at once and waits for the timer like any other.
                           status.State = ContainerState.CloseRequested;
                           mCloseFolderTimer.Start();
                        }
                     }
                  }
               }
               if(hasFailures)
               {
                  foreach(ManagedEntity me in failedToOpen)
                  {
                     if(mContainerStatus.TryGetValue(me, out status))
                     {
                        // Forgetting the entry means a later OpenContainers treats the entity as
                        // new and sends a fresh request.
                        mContainerStatus.Remove(me);
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Applies a close response. Only entries still in CloseSent are removed; an entry reopened
      /// after the close was sent is now OpenPending and is kept.
      /// </summary>
      private void UpdateStatesForCloseFoldersResponse(ManagedEntityArray entities)
      {
         if(entities != null && entities.Count > 0)
         {
            lock(mContainerStatus)
            {
               ContainerStatus status;
               foreach(ManagedEntity me in entities)
               {
                  if(mContainerStatus.TryGetValue(me, out status) &&
                     status.State == ContainerState.CloseSent)
                  {
                     mContainerStatus.Remove(me);
                  }
               }
            }
         }
      }

      //Entry start

      public override void Initialize(VMUtils.UpdatesHandler callback)
      {
         try
         {
            // The view must exist before any open, close, or filter setup below uses it.
            mInventoryView = ViewManager.CreateInventoryView();
            VIDebug.Assert(mInventoryView != null);

            // A single-host inventory opens its host folder before the filter is created; the
            // other branch starts the filter over whatever the view holds.
            if(this.Inventory.IsSingleHost)
            {
               InitializeHostClient(callback);
               return;
            }
            VIDebug.Assert(callback != null);
            SetupFilter(callback);
         }
         catch(Exception error)
         {
            NotifyError(error);
         }
      }

      /// <summary>
      /// The view is destroyed only while the service is connected. The timer and the
      /// inventory-change listener are unhooked, and the map is replaced with an empty one so no
      /// state survives.
      /// </summary>
      public override void Dispose()
      {
         if(mInventoryView != null && mInventoryView.Service.Connected)
         {
            mInventoryView.Destroy(null);
         }
         if(mCloseFolderTimer != null)
         {
            mCloseFolderTimer.Elapsed -= OnCloseFolderTime;
            mCloseFolderTimer.Dispose();
         }
         if(Service != null)
         {
            Service.Inventory.InventoryChangeListeners -= OnInventoryChange;
         }
         mContainerStatus = new Dictionary<ManagedEntity, ContainerStatus>();
      }

      /// <summary>
      /// Expects the root folder to have exactly one child, a datacenter, and opens that
      /// datacenter's host folder synchronously. It then sets up the filter. A NoPermission here is
      /// reported as an empty inventory rather than as the raw fault.
      /// </summary>
      private void InitializeHostClient(VMUtils.UpdatesHandler callback)
      {
         try
         {
            Folder folder = Service.ServiceInstanceContent.RootFolder;
            ManagedEntityArray mea = folder.GetChildEntity();
            VIDebug.Assert(mea.Count == 1);
            Datacenter dc = mea[0] as Datacenter;
            folder = dc.GetHostFolder();

            // Uses the service's own managed-object instance for the folder, so the status map key
            // matches the entities that inventory callbacks supply.
            var managedObjInView =
               (ManagedEntity)Service.ManagedObjects[folder.Suid];

            var openList = new List<ManagedEntity>();
            openList.Add(managedObjInView);
            OpenContainers(openList, VMUtils.InvocationType.Sync);
            VIDebug.Assert(callback != null);
            SetupFilter(callback);
         }
         catch(NoPermission)
         {
            NotifyError(new EmptyInventoryException());
         }
         catch(Exception error)
         {
            NotifyError(error);
         }
      }

      /// <summary>
      /// Builds a property-collector filter that starts at the inventory view and follows its View
      /// property to every entity the view holds. Skip keeps the view object itself out of the
      /// results. The change listener is hooked before the filter is created, so charges are
      /// counted from the first updates on.
      /// </summary>
      private void SetupFilter(VMUtils.UpdatesHandler callback)
      {
         FilterSpec spec = FilterSpec.NewInstance();
         ObjectSpec objSpec = ObjectSpec.NewInstance();
         objSpec.Obj = mInventoryView;
         objSpec.Skip = true;
         spec.ObjectSet.Append(objSpec);
         TraversalSpec tSpec = TraversalSpec.NewInstance();
         tSpec.Name = "traverseEntities";
         tSpec.Type = typeof(InventoryView);
         tSpec.Path = MetaTypes.Vmomi.View.InventoryView.PropertyPath.View;
         objSpec.SelectSet.Append(tSpec);

         //NOTE This is not fully per our contract - ie since we
         //allow multiple filters to be setup, each with different
         //properties, one solution is to combine all property sets,
         //etc etc. Note that this is not an issue as long as only one
         //filter is created and type on which filter is created also
         //uses the same TraversalSpec to descend. This is current code,
         //revisit if either of these change.
         //Other alternate design would be to implement our own versioning
         //scheme - ie keep a global counter of version and increment it
         //each time a filter returns update info that is forwareded to clients
         spec.PropSet = Common.InventoryObjectProperties
            (Inventory.ExtraPropertiesRequested,
             !Inventory.RetrievesEntireInventory,
             Inventory.IsSingleHost);

         Service.Inventory.InventoryChangeListeners += OnInventoryChange;
         Log.Trace("creating inventory filter", VirtualInfrastructure.Utils.Log.TraceType.Verbose);
         UpdatesManager ctr = this.Service.UpdatesManager;
         // Creation completes asynchronously; failures come back through OnInventoryFilterCreated.
         ctr.CreateFilter(OnInventoryFilterCreated, spec, false, callback);
      }

      private void OnInventoryFilterCreated(CreateFilterArgs args)
      {
         if(args.Error != null)
         {
            NotifyError(args.Error);
         }
      }

      /// <summary>
      /// Does nothing when no listener is registered, so errors are dropped silently in that case.
      /// </summary>
      private void NotifyError(Exception error)
      {
         if(ErrorListeners != null)
         {
            ErrorListeners(error);
         }
      }

      //Callbacks from InventoryData

      void OnInventoryChange(InventoryData inventory,
                             InventoryTreeNode[] changedNodes,
                             InventoryTreeNode[] removedNodes)
      {
         // Keeps the status map in step with inventory changes. Removed nodes lose their tracking
         // entry. Each changed node charges the containers it counts against, unless NoAdaptive is
         // set. Everything happens under the map lock, since IncChargeCount takes none.
         ManagedEntity me;
         ContainerStatus status;
         lock(mContainerStatus)
         {
            foreach(InventoryTreeNode node in removedNodes)
            {
               me = node.ManagedObject as ManagedEntity;
               if(me != null && mContainerStatus.TryGetValue(me, out status))
               {
                  mContainerStatus.Remove(me);
               }
            }
            if(!Settings.NoAdaptive)
            {
               foreach(InventoryTreeNode node in changedNodes)
               {
                  ChargeNodeContainer(node);
               }
            }
         }
      }

      /// <summary>
      /// Charges one change to a container if it is tracked and reports whether it was. The
      /// argument must be a ManagedEntity, or the cast throws.
      /// </summary>
      bool IncChargeCount(ManagedObject containerMO, bool mustSucceed)
      {
         Debug.Assert(containerMO != null);
         ManagedEntity me = (ManagedEntity)containerMO;
         ContainerStatus status;
         if(mContainerStatus.TryGetValue(me, out status))
         {
            status.Charge();
            return true;
         }
         return false;
      }

      /// <summary>
      /// True for node/parent pairs where the parent tracked in the map sits one level higher: a
      /// host under a compute resource, a resource pool under a compute resource or cluster, and a
      /// folder under a datacenter. The caller then charges the grandparent.
      /// </summary>
      private static bool IsImplicitlyReturnedEntity(InventoryTreeNode node)
      {
         //We implicly return
         //1. hosts when retrieving creating work with root computerResource
         //and hostFolder (with all computerResource, etc)
         //2. Retrieving resourcePools changes children in compute resource
         //and clusters
         //3. Retrieving folders, changes children of datacenter

         //NOTE: Only the last level of parent needs to be checked, because
         //that last level does refer to enough info to find the [implicit] parent
         InventoryTreeNode directParent = node.ParentNode;
         if(node is HostSystemNode && directParent is ComputeResourceNode)
         {
            return true;
         }
         if(node is ResourcePoolNode)
         {
            if(directParent is ComputeResourceNode || directParent is ClusterNode)
            {
               return true;
            }
         }
         if(node is FolderNode && directParent is DatacenterNode)
         {
            return true;
         }
         return false;
      }

      //A folder entity can change if
      // - its the root folder
      // - itself changes
      // - its child list changes (implicitly for now)
      private bool ChargeNodeContainer(InventoryTreeNode changedNode)
      {
         // Charges the containers whose visible children a changed node belongs to, and returns
         // whether any was charged. Example: a VM whose folder F and resource pool P are both
         // tracked adds one to F and one to P.
         bool chargedDirectParent = false;
         bool chargedImplicitParent = false;

         if(changedNode.Parent != null) //Root folder??
         {
            chargedDirectParent = IncChargeCount(changedNode.Parent, false);
            // The direct parent is not tracked, but this kind of node was retrieved through its
            // grandparent, so the change is charged there instead.
            if(!chargedDirectParent && IsImplicitlyReturnedEntity(changedNode))
            {
               //By contract implicitly retrieved containers MUST be charged!!
               chargedDirectParent = IncChargeCount(changedNode.ParentNode.Parent, true);
            }
         }
         else if(changedNode.ManagedObject == changedNode.Owner.RootFolder)
         {
            //The parent MUST NOT be null for rootfolder as we can only
            //changed child entities - just make the assert condition
            //to what the contract actually is
            return IncChargeCount(changedNode.ManagedObject, true);
         }

         // A vApp also appears under its parent folder, and a VM under its resource pool, so that
         // second container is charged as well.
         VirtualAppNode vAppNode = changedNode as VirtualAppNode;
         if(vAppNode != null && vAppNode.ParentFolder != null)
         {
            chargedImplicitParent = IncChargeCount(vAppNode.ParentFolder,
                                                   !chargedDirectParent);
         }
         else
         {
            VirtualMachineNode vmNode = changedNode as VirtualMachineNode;
            if(vmNode != null && vmNode.ResourcePool != null)
            {
               chargedImplicitParent = IncChargeCount(vmNode.ResourcePool,
                                                     !chargedDirectParent);
            }
         }

         return chargedDirectParent || chargedImplicitParent;
      }

      //Entry Open

      public override void OpenContainers(List<ManagedEntity> entities,
                                          VMUtils.InvocationType invocType)
      {
         // Entry point for opening. Each entity is reconciled with its current state; only
         // entities that actually need a server request are batched. The batch is sent
         // synchronously or through OnOpenFolderReturn.
         if(entities == null || entities.Count == 0)
         {
            return;
         }

         var openList = new ManagedEntityArray();
         lock(mContainerStatus)
         {
            ContainerStatus status;
            foreach(ManagedEntity entity in entities)
            {
               if(mContainerStatus.TryGetValue(entity, out status))
               {
                  //No Need to open
                  status.LastOpenRequestedAt = DateTime.Now;
                  switch(status.State)
                  {
                     // Open already in flight; a later open overrides an earlier close that had
                     // cancelled it.
                     case ContainerState.OpenPending:
                        status.OpenCancelled = false;
                        break;
                     case ContainerState.CloseRequested:
                        // Close not yet sent, so it is withdrawn by going back to Opened, which
                        // also clears the charge count.
                        status.State = ContainerState.Opened;
                        break;
                     case ContainerState.CloseSent:
                        // A close is already on the wire, so the container must be requested
                        // again.
                        openList.Append(entity);
                        status.State = ContainerState.OpenPending;
                        break;
                  }
               }
               else if(Common.IsExpandable(entity))
               {
                  openList.Append(entity);
                  mContainerStatus[entity] = new ContainerStatus(entity);
               }
            }
         }
         if(openList.Count == 0)
         {
            return;
         }

         if(invocType == VMUtils.InvocationType.Sync)
         {
            OpenFolders(openList);
         }
         else
         {
            mInventoryView.OpenFolder
               (openList, OnOpenFolderReturn);
         }
      }

      /// <summary>
      /// Overload for tree nodes: keeps only nodes backed by a ManagedEntity and defers to the
      /// entity overload.
      /// </summary>
      public override void OpenContainers(List<InventoryTreeNode> nodes,
                                          VMUtils.InvocationType invocType)
      {
         if(nodes == null || nodes.Count == 0)
         {
            return;
         }
         var btList = new List<ManagedEntity>(nodes.Count);
         foreach(InventoryTreeNode node in nodes)
         {
            ManagedEntity mbr = node.ManagedObject as ManagedEntity;
            if(mbr != null)
            {
               btList.Add(mbr);
            }
         }
         OpenContainers(btList, invocType);
      }

      //Entry Close

      public override void CloseContainers(List<InventoryTreeNode> nodes)
      {
         // A null list is ignored; an empty one flows through and closes nothing.
         if(nodes == null)
         {
            return;
         }
         var meList = new List<ManagedEntity>(nodes.Count);
         foreach(InventoryTreeNode node in nodes)
         {
            ManagedEntity mbr = node.ManagedObject as ManagedEntity;
            if(mbr != null)
            {
               meList.Add(mbr);
            }
         }
         CloseContainers(meList);
      }

      /// <summary>
      /// Closing is deferred. An Opened container becomes CloseRequested and the timer starts. A
      /// pending open is flagged so that its response turns it into a close request. Entities
      /// already closing, or not tracked, are left as they are.
      /// </summary>
      public override void CloseContainers(List<ManagedEntity> entitiesToClose)
      {
         bool timerRequired;
         lock(mContainerStatus)
         {
            timerRequired = false;
            ContainerStatus status;
            foreach(ManagedEntity entity in entitiesToClose)
            {
               if(Common.IsExpandable(entity) &&
                  mContainerStatus.TryGetValue(entity, out status))
               {
                  switch(status.State)
                  {
                     case ContainerState.CloseRequested:
                        break;
                     case ContainerState.CloseSent:
                        break;
                     case ContainerState.OpenPending:
                        status.OpenCancelled = true;
                        break;
                     case ContainerState.Opened:
                        status.State = ContainerState.CloseRequested;
                        timerRequired = true;
                        break;
                  }
               }
            }
            if(timerRequired)
            {
               mCloseFolderTimer.Start();
            }
         }
      }

      /// <summary>
      /// Decides whether a waiting close request is due. Without adaptivity it only needs to be
      /// older than MinimumFolderAge. Otherwise, older than MaximumFolderAge always closes, younger
      /// than MinimumFolderAge never does, and in between it closes once at least half the
      /// effective children were charged. Example: 10 children and 5 charges gives 10 ≥ 10, so it
      /// closes. If the node is unknown, the count is -1 and any charge total qualifies.
      /// </summary>
      bool ShouldCloseContainer(ManagedEntity entity, ContainerStatus status)
      {
         if(Settings.NoAdaptive)
         {
            return status.ClosePendingTime > Settings.MinimumFolderAge;
         }
         //NoAdaptive, closing is deterministic on time
         if(status.ClosePendingTime > Settings.MaximumFolderAge)
         {
            return true;
         }
         if(status.ClosePendingTime < Settings.MinimumFolderAge)
         {
            return false;
         }
         //Adaptive scheme, change more than 50 % of visiable children
         int childCount = GetEffectiveChildCount(entity);
         bool changedMajority = (2 * status.ChargedChanges) >= childCount;
         return changedMajority;
      }

      /// <summary>
      /// Looks the entity up in the inventory tree; an entity with no node counts as having no
      /// recently opened descendants.
      /// </summary>
      bool HasDescendantOpenedAfter(DateTime time,
                                    ManagedEntity entity,
                                    List<ManagedEntity> entitiesToClose)
      {
         //The implicitly opened entities can be directly opened, but
         //that does not imply that its children were also open
         InventoryTreeNode node = Inventory.GetNode(entity);
         if(node == null)
         {
            return false;
         }
         return HasDescendantOpenedAfter(time, node, entitiesToClose);
      }

      /// <summary>
      /// Walks the tree below a container looking for an open or opening descendant requested after
      /// the given time. A child newer than the time ends the search on that branch. Sibling
      /// containers found with no newer descendant are collected, and they are added to
      /// entitiesToClose only when the walk returns true. The caller must hold the map lock.
      /// </summary>
      bool HasDescendantOpenedAfter(DateTime time,
                                    InventoryTreeNode node,
                                    List<ManagedEntity> entitiesToClose)
      {
         bool result = false;
         IList<ManagedEntity> mayBeToClose = null;
         ContainerStatus status;
         foreach(InventoryTreeNode child in node.childNodes)
         {
            if(Common.IsExpandable(child.Entity) &&
               mContainerStatus.TryGetValue(child.Entity, out status))
            {
               if(status.State == ContainerState.Opened ||
                  status.State == ContainerState.OpenPending)
               {
                  // A child requested after the parent's close time counts as a reopen, so there
                  // is no need to look deeper along this branch.
                  if(status.LastOpenRequestedAt.CompareTo(time) > 0)
                  {
                     result = true; //a speed optimization
                  }
                  else if(HasDescendantOpenedAfter(time, child, entitiesToClose))
                  {
                     result = true;
                  }
                  else
                  {
                     if(mayBeToClose == null)
                     {
                        mayBeToClose = new List<ManagedEntity>();
                     }
                     mayBeToClose.Add(child.Entity);
                  }
               }
            }
         }
         if(result && mayBeToClose != null)
         {
            entitiesToClose.AddRange(mayBeToClose);
         }
         return result;
      }

      /// <summary>
      /// Child count used as the denominator for adaptive closing. It adds entries that are charged
      /// through implicit retrieval: 4 for each datacenter under a datacenter folder, and for a
      /// compute-resource folder 1 for each compute resource plus 1 more for each
      /// ComputeResourceNode. Example: ChildCount 3 with three such children gives 3 + 3 + 3 = 9.
      /// An unknown node gives -1.
      /// </summary>
      int GetEffectiveChildCount(ManagedEntity entity)
      {
         //NOTE - impl charge goes across host-resPool boundaries, deem as
         //resPool
         InventoryTreeNode node = Inventory.GetNode(entity);
         if(node == null)
         {
            return -1;
         }
         int result = node.ChildCount;
         FolderNode fNode = node as FolderNode;
         if(fNode != null)
         {
            if(fNode.FolderType == typeof(Datacenter))
            {
               foreach(InventoryTreeNode  child in fNode.childNodes)
               {
                  if(child is DatacenterNode)
                  {
                     result += 4; //a computerest host, hostFolder, etc...
                  }
               }
            }
            else if(fNode.FolderType == typeof(ComputeResource))
            {
               foreach(InventoryTreeNode child in fNode.childNodes)
               {
                  if(child.ManagedObject is ComputeResource)
                  {
                     result += 1; //a host
                  }
                  if(child is ComputeResourceNode)
                  {
                     ++result; //its resource pool
                  }
               }
            }
         }

         return result;
      }

      /// <summary>
      /// Timer tick on a pool thread. For each due close request it first checks whether something
      /// below was reopened after the request. If so, the close is deferred and the open siblings
      /// collected by the walk are pushed into closing themselves. Otherwise the entry becomes
      /// CloseSent and joins one CloseFolder batch. A failure to send is reported only after the
      /// lock is released.
      /// </summary>
      void OnCloseFolderTime(object sender, ElapsedEventArgs e)
      {
         bool leftoverRequests = false;
         Exception error = null;
         lock(mContainerStatus)
         {
            var closeList = new ManagedEntityArray();
            foreach(var kvp in mContainerStatus)
            {
               if(kvp.Value.State == ContainerState.CloseRequested)
               {
                  if(ShouldCloseContainer(kvp.Key, kvp.Value))
                  {
                     List<ManagedEntity> entitiesToClose = new List<ManagedEntity>();
                     if(HasDescendantOpenedAfter(kvp.Value.CloseRequestedAt.Value,
                                                 kvp.Key,
                                                 entitiesToClose))
                     {
                        //restitute the implicitly cntrs that are open...
                        foreach(ManagedEntity entity in entitiesToClose)
                        {
                           // Every collected entity came from a tracked entry during this same
                           // locked pass, so the indexer lookup finds it.
                           var entStatus = mContainerStatus[entity];
                           if(entStatus.State == ContainerState.Opened)
                           {
                              // Entering CloseRequested stamps a new request time, so these
                              // siblings wait their own full minimum age.
                              entStatus.State = ContainerState.CloseRequested;
                           }
                           else if(entStatus.State == ContainerState.OpenPending)
                           {
                              entStatus.OpenCancelled = true;
                           }
                        }
                        leftoverRequests = true;
                        continue;
                     }
                     // Marked before the batch is sent, so a reopen that arrives meanwhile sees
                     // CloseSent and sends a fresh open.
                     kvp.Value.State = ContainerState.CloseSent;
                     closeList.Append(kvp.Key);
                  }
                  else
                  {
                     leftoverRequests = true;
                  }
               }
            }
            // The timer keeps running only while some request is waiting for its age or churn
            // condition. Requests that were skipped above for recently opened descendants also
            // set this flag.
            if(!leftoverRequests)
            {
               mCloseFolderTimer.Stop();
            }
            if(closeList.Count > 0)
            {
               try
               {
                  mInventoryView.CloseFolder
                     (closeList, OnCloseFolderReturn);
               }
               catch(Exception ex)
               {
                  error = ex;
               }
            }
         }
         if(error != null)
         {
            NotifyError(error);
         }
      }

      /// <summary>
      /// Args[0] is the batch that was sent. States are updated even when the call failed, and the
      /// error is only logged, not passed to listeners.
      /// </summary>
      private void OnCloseFolderReturn(MethodInvocation mi)
      {
         UpdateStatesForCloseFoldersResponse((ManagedEntityArray)mi.Args[0]);
         if(mi.Error != null)
         {
            Log.Trace(mi.Error);
         }
      }

      /// <summary>
      /// Args[0] is the request and the return value lists the failures. On error the whole request
      /// is treated as failed and the error is passed to listeners; unlike the synchronous path,
      /// NoPermission is not filtered out here.
      /// </summary>
      void OnOpenFolderReturn(MethodInvocation mi)
      {
         ManagedEntityArray entities = (ManagedEntityArray)mi.Args[0];
         if(mi.Error == null)
         {
            ManagedEntityArray failedToOpen =
               (ManagedEntityArray)mi.ReturnValue;
            UpdateStatesForOpenFoldersResponse(entities, failedToOpen);
         }
         else
         {
            UpdateStatesForOpenFoldersResponse(null, entities);
            NotifyError(mi.Error);
         }
      }

      public override void
         EnsureAncestrallyAvailable(ManagedObject entity,
                                    PropertyPath parentPathToUse,
                                    VMUtils.InvocationType invocType)
      {
         // Ensures the nearest expandable ancestor of an entity is open, so the entity's changes
         // have a container to be charged to. Non-entities are ignored.
         ManagedEntity mEntity = entity as ManagedEntity;
         if(mEntity == null)
         {
            return;
         }

         //Open all containers that will be charged
         ManagedEntity parent = Common.EffectiveParent(mEntity, parentPathToUse);
         if(invocType == VMUtils.InvocationType.Sync)
         {
            //Slighly hokey, in that
            //-retrieve a different set of properties than whats required for reparenting
            //-apply it to the inventory
            FilterSpec filterSpec =
               Common.AncestryRetrievingFilterSpec(entity, Inventory);
            Common.ApplyFilterSpecToInventory(filterSpec, Inventory);
            // Only inventories that implement this interface are told the ancestry was loaded.
            InventoryDataInternal2 invInternal2 = Inventory as InventoryDataInternal2;
            if(invInternal2 != null)
            {
               invInternal2.NotifyPriorAncestrallyAvailable(entity);
            }
         }

         Topology topology = entity.Service.Inventory.Topology;
         bool openable;
         // Climbs the topology until an expandable ancestor is found or there is no parent left.
         while((openable = Common.IsExpandable(parent)) == false && parent != null)
         {
            parent = topology.ParentOf(parent);
         }

         if(openable && parent != null) //top folder - root case???
         {
            var openList = new List<ManagedEntity>(1);
            openList.Add(parent);
            // Always asynchronous, whatever invocType the caller passed.
            OpenContainers(openList, VMUtils.InvocationType.Async);
         }
      }

      /// <summary>
      /// Trace sources for profiling. Because of the Conditional attribute, calls to these logging
      /// methods are dropped from builds that do not define IVMPROFILE.
      /// </summary>
      static class Trc
      {
         public class TraceSource2 : TraceSource
         {
            public TraceSource2(string name, SourceLevels defaultLevel)
               : base(name, defaultLevel)
            { }

            [Conditional("IVMPROFILE")]
            public void Indent()
            { }
            [Conditional("IVMPROFILE")]
            public void UnIndent()
            { }
            [Conditional("IVMPROFILE")]
            public void Inf(string message)
            { }
            [Conditional("IVMPROFILE")]
            public void Inf(string format, params object[] args)
            { }
            [Conditional("IVMPROFILE")]
            public void Err(string message)
            { }
            [Conditional("IVMPROFILE")]
            public void Err(string format, params object[] args)
            { }
            [Conditional("IVMPROFILE")]
            public void Warn(string message)
            { }
            [Conditional("IVMPROFILE")]
            public void Warn(string format, params object[] args)
            { }
            [Conditional("IVMPROFILE")]
            public void Verbose(string message)
            { }
            [Conditional("IVMPROFILE")]
            public void Verbose(string format, params object[] args)
            { }
            [Conditional("IVMPROFILE")]
            public void Start(string message)
            { }
            [Conditional("IVMPROFILE")]
            public void Start(string format, params object[] args)
            { }
            [Conditional("IVMPROFILE")]
            public void Stop(string message)
            { }
            [Conditional("IVMPROFILE")]
            public void Stop(string format, params object[] args)
            { }
         }

         public static readonly TraceSource2 Inv, Charge, Trans;
      }

      /// <summary>
      /// Named trace points for container lifecycle events. Like Trc, their calls exist only when
      /// IVMPROFILE is defined.
      /// </summary>
      static class OpTrc
      {
         // - opening, [reopening, canceling, partial hiding]
         // - Opened, Unchanged, Changed (charge +/-), Unchanged,
         // - Charge on, (self, parent, implicit) charge off
         // - Will close now,
         // - cancelling close request, (while state-closing, not yet sent - so ignore server rsp)
         // - sent for closing/ response from server
         // - potentially forked off a request [too!]
         // - close child for implicit close

         [Conditional("IVMPROFILE")]
         public static void COpenFailed(ManagedEntityArray array)
         { }

         [Conditional("IVMPROFILE")]
         public static void COpenPending(ManagedEntity container)
         { }

         [Conditional("IVMPROFILE")]
         public static void CPendingDiscarded(ManagedEntity container)
         { }

         [Conditional("IVMPROFILE")]
         public static void COpened(ManagedEntity container)
         { }

         [Conditional("IVMPROFILE")]
         public static void COpenedCancelled(ManagedEntity container)
         { }

         [Conditional("IVMPROFILE")]
         public static void CCloseRequested(ManagedEntity container)
         { }

         [Conditional("IVMPROFILE")]
         public static void CRevokeCloseRequested(ManagedEntity container)
         { }

         [Conditional("IVMPROFILE")]
         public static void CCloseSent(ManagedEntity container)
         { }

         [Conditional("IVMPROFILE")]
         public static void CCloseSentDicard(ManagedEntity container)
         { }

         [Conditional("IVMPROFILE")]
         public static void CCloseSentReopened(ManagedEntity container)
         { }

         [Conditional("IVMPROFILE")]
         public static void CExternalRemove(ManagedEntity container, ContainerState state)
         { }

         [Conditional("IVMPROFILE")]
         public static void CNullParent(InventoryTreeNode node)
         { }

         [Conditional("IVMPROFILE")]
         public static void CUnknownCharge(ManagedObject entity,
                                           ManagedObject directParent)
         { }

         [Conditional("IVMPROFILE")]
         public static void CChargeChanged(ManagedEntity chargeParent, int chargeCount)
         { }

         [Conditional("IVMPROFILE")]
         public static void ZeroInit()
         { }
      }

      /// <summary>
      /// Type and condition assertions whose calls exist only in builds that define DEBUG.
      /// </summary>
      static class Ty
      {
         [Conditional("DEBUG")]
         public static void AssertType<T>(ManagedObject e)
            where T : ManagedEntity
         {
         }

         [Conditional("DEBUG")]
         public static void AssertExactType<T>(ManagedObject e)
            where T : ManagedEntity
         {
         }

         [Conditional("DEBUG")]
         public static void AssertSpecificFolder<T>(ManagedObject o)
            where T : ManagedEntity
         {
         }

         [Conditional("DEBUG")]
         [SuppressMessage("Microsoft.Design", "CA1720:IdentifiersShouldNotContainTypeNames",
            MessageId = "bool", Justification = "Debug feature")]
         public static void Asrt(ManagedObject viSource,
                                 bool condition,
                                 string format,
                                 params object[] args)
         {
         }

         [Conditional("DEBUG")]
         [SuppressMessage("Microsoft.Design", "CA1720:IdentifiersShouldNotContainTypeNames",
            MessageId = "bool", Justification = "Debug feature")]
         public static void Asrt(ManagedObject viSource, bool condition, string message)
         {
         }
      }
   }
}
