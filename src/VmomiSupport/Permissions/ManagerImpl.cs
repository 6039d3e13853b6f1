/*
 * Caches permission state for managed entities and tells registered handlers when a privilege
 * result or a method's enabled state changes. Role definitions arrive through a filter on the
 * authorization manager's role list. Entity effective roles and disabled methods arrive as raw
 * property updates from the inventory or from added data sources. Event handlers only queue these
 * updates; a thread-pool item drains both queues under one lock, roles before entities, and entity
 * updates stay queued until a role table exists. Changed privilege records and entity/method keys
 * are collected into modified sets and passed to listeners by NotifyClient. Synchronous queries
 * fall back to server calls when the cache cannot answer, and a topology removal drops the
 * entity's handler records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using VmomiSupport.Inventory;

using Def = Vmomi;
using Core = Vmomi.Core;
using Meta = VmomiSupport.MetaTypes.Vmomi;
using Utils = VirtualInfrastructure.Utils;

namespace VmomiSupport.Permissions
{
   internal class ManagerImpl : ManagerInternal, PermissionsManager2, PermissionsManager
   {
      /// <summary>
      /// Proceeds only once the manager is both activated and has a service, so whichever of the
      /// two setters comes last completes setup. It subscribes to role-list changes, asks the
      /// inventory for the effective-role and disabled-method properties, and hooks entity updates
      /// and topology changes. Cleanup removes the two inventory listeners and the role filter
      /// again.
      /// </summary>
      private void Initialize()
      {
         if (!mActivated || mService == null) { return; }

         Log.Trace("Retrieving roles data", Utils.Log.TraceType.init);
         mAuthMgr = mService.ServiceInstanceContent.AuthorizationManager;
         // Must follow the assignment of mAuthMgr, because the filter is built on that object; its
         // callback OnRoleUpdates feeds mPendingRoleUpdates.
         CreateAuthorizationMgrFilter(mAuthMgr);

         // Register for service dispose event to cleanup service singletons
         mService.Disposing += OnDispose;
         // Adds the effective-role and disabled-method paths to the inventory's extra requested
         // properties, so the raw updates delivered to OnEntityUpdates carry them.
         PropertyCollectorOps.Merge2ndInto1st(mService.Inventory.ExtraPropertiesRequested, EntityPropertySpec);
         mService.Inventory.RawUpdatesListeners += OnEntityUpdates;

         // Now taking care of Inventory Structure Changes i.e. VM Removal, Host Removal..)
         mService.Inventory.Topology.ChangeListeners += OnInventoryTopologyChange;
      }

      /// <summary>
      /// Falls back to the unknown logger while no service is assigned, so logging works before
      /// Service is set.
      /// </summary>
      private Utils.Logger Log
      {
         get
         {
            if (mService == null)
               return Utils.Logger.Unknown;
            else
               return mService.Log;
         }
      }

      /// <summary>
      /// Same fallback as Log, so assertions made before a service is assigned go to the unknown
      /// diagnostics.
      /// </summary>
      private Utils.Diagnostics VIDebug
      {
         get
         {
            if (mService == null)
               return Utils.Diagnostics.Unknown;
            else
               return mService.VIDebug;
         }
      }

      /// <summary>
      /// Resets both readiness flags and drops cached roles, effective roles, pending queues and
      /// unsent modified entries, then detaches the inventory listeners and the role filter.
      /// Handler registrations in mEntityPrivileges, mEntityMethodPerms and mDisabledMethods are
      /// kept; OnDispose clears those as well. With the flags false, the role list is fetched again
      /// on the next check, and method checks go to the server until entity data is processed
      /// again.
      /// </summary>
      private void Cleanup()
      {
         mEntityLookupReady = false;
         mRoleLookupReady = false;
         mRolesInfoById.Clear();
         mEffectiveRolesByEntity.Clear();
         mModifiedPrivs.Clear();
         mModifiedMethodPerms.Clear();
         mPendingEntityUpdates.Clear();
         mPendingRoleUpdates.Clear();
         // mService may still be null when Activated is turned off before a service was assigned.
         if (mService != null)
         {
            if (mService.Inventory != null)
            {
               mService.Inventory.RawUpdatesListeners -= OnEntityUpdates;
               mService.Inventory.Topology.ChangeListeners -= OnInventoryTopologyChange;
            }
            if (mService.UpdatesManager != null)
            {
               mService.UpdatesManager.RemoveAssociatedFilters(OnRoleUpdates);
            }
         }
      }

      #region PermissionsManager Members

      /// <summary>
      /// Turning it on runs Initialize, which does nothing until Service is also set; turning it
      /// off runs Cleanup. Assigning the current value is ignored, so listeners are not attached
      /// twice.
      /// </summary>
      bool PermissionsManager.Activated
      {
         get { return mActivated; }
         set
         {
            if (mActivated == value) { return; }
            mActivated = value;
            if (mActivated)
                 Initialize();
            else Cleanup();
         }
      }

      /// <summary>
      /// May be assigned only once; assigning the same service again is a no-op. Setting it runs
      /// Initialize, which proceeds only if Activated is already true.
      /// </summary>
      public Service Service
      {
         get { return mService; }
         set
         {
            if (mService == value) { return; }
            VIDebug.Assert(mService == null, "can only set once");
            mService = value;
            Initialize();
         }
      }

      /// <summary>
      /// Lets another raw-update provider feed the same cache: it is asked for the effective-role
      /// and disabled-method properties, and its updates go through OnEntityUpdates like the
      /// inventory's. RemoveDataSource reverses both steps.
      /// </summary>
      public void AddDataSource(RawUpdatesProvider dataSource)
      {
         dataSource.ExtraPropertiesRequested.Add(EntityPropertySpec);
         dataSource.RawUpdatesListeners += OnEntityUpdates;
      }

      public void RemoveDataSource(RawUpdatesProvider dataSource)
      {
         dataSource.ExtraPropertiesRequested.Remove(EntityPropertySpec);
         dataSource.RawUpdatesListeners -= OnEntityUpdates;
      }

      /// <summary>
      /// Built anew on each access from the effective-role and disabled-method paths, so every
      /// caller gets its own instance.
      /// </summary>
      private static Core.PropertyCollector.PropertySpec EntityPropertySpec
      {
         get
         {
            return PropertyCollectorOps.ToPropertySpec(Meta.ManagedEntity.PropertyPath.EffectiveRole,
                                                       Meta.ManagedEntity.PropertyPath.DisabledMethod);
         }
      }
      #endregion

      #region PermissionsManager Members

      /// <summary>
      /// Registers a handler for one entity/privilege pair. The first registration creates a record
      /// with an unknown grant state. Each call then tries to compute the state from cached roles
      /// and, once it is known, calls the new handler at once. The handler therefore sees the
      /// current value without waiting for an update. Later changes reach it through
      /// RecomputePrivilegesFor and NotifyClient.
      /// </summary>
      public void AddHandler(Def.ManagedEntity entity, PrivilegeId id,
                             NotifyHandler<PrivilegeUpdateArgs> handler)
      {
         VIDebug.Assert(handler != null, "no use registering a null handler");
         // Tracking is judged only by mDisabledMethods; an entity not found there is looked up in
         // the inventory with GetNode, whose result is not used.
         if (!Contains(entity)) { // entity not already being tracked
            mService.Inventory.GetNode(entity);
         }

         ManagedEntityPrivilege key = new ManagedEntityPrivilege(entity, id.Value);
         PrivilegeUpdateInfo info;
         // The entity object serves as the lock for its own records and is shared with
         // CheckPrivilege, RemoveHandler and ProcessEntityUpdates. The map's SyncRoot is also
         // taken for the insert.
         lock (entity)
         {
            info = mEntityPrivileges[key];
            if (info == null)
            {
               info = new PrivilegeUpdateInfo(entity);
               info.PrivId = id;
               info.PrivilegeGranted = null; // unknown
               lock (mEntityPrivileges.SyncRoot) {
                  mEntityPrivileges[key] = info;
               }
            }
            info.Listeners += handler;
            // The computation yields null while the entity's effective roles are not cached; the
            // handler then hears the value only when a later update supplies them.
            if (info.PrivilegeGranted == null)
            {
               info.PrivilegeGranted = ComputeIfPrivilegeIsGranted(entity, id.Value);
            }
            if (info.PrivilegeGranted != null)
            {
               handler(new PrivilegeUpdateArgs(entity, id, info.PrivilegeGranted.Value));
            }
         }
      }

      /// <summary>
      /// Unregisters a handler and drops the record once it has no listeners left, so a later
      /// AddHandler starts again from an unknown state. Pairs that were never registered are
      /// ignored.
      /// </summary>
      public void RemoveHandler(Def.ManagedEntity entity, PrivilegeId id,
                                NotifyHandler<PrivilegeUpdateArgs> handler)
      {
         ManagedEntityPrivilege key = new ManagedEntityPrivilege(entity, id.Value);
         PrivilegeUpdateInfo info;
         lock (entity)
         {
            info = mEntityPrivileges[key];
            if (info == null) { return; } // not tracking entity/priv pair
            info.Listeners -= handler;
            if (!info.HasListeners)
            {
               lock (mEntityPrivileges.SyncRoot) {
                  mEntityPrivileges.Remove(key);
               }
            }
         }
      }

      /// <summary>
      /// Reads a flag from the process command line; any failure while parsing it is logged and
      /// treated as the flag being absent.
      /// </summary>
      private static bool IsSpecified(string flag)
      {
         bool isSpecified = false;
         try {
            Utils.CommandLine cmdLine = new Utils.CommandLine();
            isSpecified = cmdLine.IsSpecified(flag);
         } catch (Exception e) {
            Utils.Log.Trace(e); // commandlineToArgvW failed.
         }
         return isSpecified;
      }

      private static void LogPrivilegeCheck(Def.ManagedEntity entity,
                                            PrivilegeId pid,
                                            bool granted)
      {
         // Null entity or privilege id produces no trace line.
         if (entity != null && pid != null)
         {
            string trace = "Privilege check {0} {1} granted? {2}";
            string s = string.Format(trace, entity.Id, pid.Value, granted);
            Utils.Log.Trace(s);
         }
      }

      /// <summary>
      /// Logs the real check result when logPermissionChecks is given, then forces true when
      /// disablePermissionChecks is given. The check itself still runs first, so it may still reach
      /// the server.
      /// </summary>
      public bool IsPrivilegeGrantedOnEntity(Def.ManagedEntity entity, PrivilegeId id)
      {
         bool status = CheckPrivilege(entity, id);
         if (LogChecks) { LogPrivilegeCheck(entity, id, status); }
         // Note: superuser overrides everything!
         if (SuperUser) { status = true; }
         return status;
      }

      /// <summary>
      /// Copies, under the cache lock, each RoleInfo.GetRole result into a new map and wraps that
      /// map read-only. A later rebuild of mRolesInfoById does not change a map already returned.
      /// The map is empty until a role list is loaded.
      /// </summary>
      public Utils.ReadOnlyMap<int, Def.AuthorizationManager.Role> RoleById
      {
         get
         {
            Utils.SyncMap<int, Def.AuthorizationManager.Role> map =
               new Utils.SyncMap<int, Def.AuthorizationManager.Role>();
            lock (mRolesInfoById)
            {
               foreach (RoleInfo info in mRolesInfoById.Values)
               {
                  map.Add(info.RoleId, info.GetRole());
               }
            }
            return new Utils.ImmutableMap<int, Def.AuthorizationManager.Role>(map);
         }
      }

      /// <summary>
      /// gets copy of role corresponding to roleId from local cache
      /// </summary>
      /// <param name="roleId"></param>
      /// <returns></returns>
      public Def.AuthorizationManager.Role GetRole(int roleId)
      {
         // Returns null for unknown ids and before a role list is loaded; unlike CheckPrivilege,
         // this does not fetch roles.
         RoleInfo rinfo;
         lock (mRolesInfoById)
         {
            rinfo = null;
            if (mRolesInfoById.TryGetValue(roleId, out rinfo)) { 
               return rinfo.GetRole();
            }
         }
         return null;
      }

      #endregion


      #region Privilege check routines

      // check for having required privilege on a particular entity
      public bool CheckPrivilege(Def.ManagedEntity entity, PrivilegeId id)
      {
         // Resolution order: a known result held in a registered handler's record is returned
         // first. Otherwise the role list is fetched if it was never loaded, and the result is
         // computed from cached effective roles. If those are missing, the entity's effective
         // roles are fetched from the server, stored, and the result is computed again. A result
         // still unknown after that, for example because the fetch failed, counts as granted.
         if (entity == null)
         {
            throw new ArgumentNullException("entity");
         }

         // is the retrieved info good enough to lookup in local cache?
         lock (entity)
         {
            // Only pairs with a registered handler have a record, so for any other pair this
            // lookup falls through to computation.
            ManagedEntityPrivilege key = new ManagedEntityPrivilege(entity, id.Value);
            PrivilegeUpdateInfo info = mEntityPrivileges[key];
            if (info != null &&
                info.PrivilegeGranted != null)
               return (bool)info.PrivilegeGranted;
         }

         // first do roleList retrieval if not done already.
         RetrieveRolesIfNecessary();

         // if we don't have entity properties from outside already, request entityprops from server.
         bool? computedystatus = ComputeIfPrivilegeIsGranted(entity, id.Value);
         
         if (computedystatus == null) {
            // Stores the fetched role ids in the cache, so later checks on this entity can be
            // answered without another server call.
            this.GetEffectiveRolesForEntity(entity);
            computedystatus = ComputeIfPrivilegeIsGranted(entity, id.Value);
         }

         // if still unknown, we are returning true (i.e show control for the button)
         if (computedystatus == null) { return true; }

         return (bool)computedystatus;
      }

      /// <summary>
      /// Obtains the effective roles on entity and computes the privileges.
      /// </summary>
      /// <param name="entity"></param>
      private void GetEffectiveRolesForEntity(Def.ManagedEntity entity)
      {
         // A NoPermission fault stores an empty role list, which makes every privilege on the
         // entity false. Any other failure stores nothing, leaving the result unknown, which
         // CheckPrivilege then reports as granted.
         IntArray roles;
         try {
            roles = entity.GetEffectiveRole();
         }
         catch (Def.Fault.NoPermission npe) {
            Log.Trace(npe);
            roles = new IntArray();
         }
         catch (Exception e) {
            Log.Trace(e);
            return;
         }
         SetEntityEffectiveRoles(entity, roles);
      }

      /// <summary>
      /// Makes a synchronous server call for the role list only while none is loaded.
      /// SetupRolesInfo then marks roles ready and recomputes every registered privilege.
      /// Exceptions from GetRoleList propagate to the caller.
      /// </summary>
      private void RetrieveRolesIfNecessary()
      {
         if (!mRoleLookupReady)
         {
            Def.AuthorizationManager.RoleArray roles = mAuthMgr.GetRoleList();
            SetupRolesInfo(roles);
         }
      }

      #endregion

      #region Method Invocability check

      /// <summary>
      /// Registers a handler for one entity/method pair. A new record takes its enabled state from
      /// the entity's cached disabled-method set when one exists; otherwise it keeps the record's
      /// default. The handler is called at once only after the first batch of entity updates has
      /// been processed.
      /// </summary>
      public void AddHandler(Def.ManagedEntity entity,
                             MethodName method,
                             NotifyHandler<MethodInvocabilityUpdateArgs> handler)
      {
         VIDebug.Assert(handler != null, "no use registering a null handler");
         if (!Contains(entity)) { // entity not already being tracked
            mService.Inventory.GetNode(entity);
         }

         ManagedEntityMethod key = new ManagedEntityMethod(entity, method);
         MethodInvocabilityUpdateInfo info;
         lock (entity)
         {
            info = mEntityMethodPerms[key];
            if (info == null)
            {
               info = new MethodInvocabilityUpdateInfo();
               info.Entity = entity;
               info.Method = method;
               EntityDisabilityUpdateInfo disablingInfo = mDisabledMethods[entity];
               if (disablingInfo != null && disablingInfo.DisabledMethods != null)
               {
                  info.Enabled = !disablingInfo.DisabledMethods.Contains(method);
               }
               lock (mEntityMethodPerms.SyncRoot) {
                  mEntityMethodPerms[key] = info; 
               }
            }
            info.Listeners += handler;
            // mEntityLookupReady becomes true at the end of the first ProcessEntityUpdates run.
            if (mEntityLookupReady)
            {
                handler(new MethodInvocabilityUpdateArgs(entity, method, info.Enabled));
            }
         }
      }

      /// <summary>
      /// A record with no listeners is dropped only while enabled. A disabled record stays in the
      /// map, so later disabled-method updates keep adjusting it and IsMethodEnabledOnEntity still
      /// reads it as disabled.
      /// </summary>
      public void RemoveHandler(Def.ManagedEntity entity,
                                MethodName method,
                                NotifyHandler<MethodInvocabilityUpdateArgs> handler)
      {
         ManagedEntityMethod key = new ManagedEntityMethod(entity, method);
         MethodInvocabilityUpdateInfo info;
         lock (entity)
         {
            info = mEntityMethodPerms[key];
            if (info == null) { return; } // not tracking entity/priv pair
            info.Listeners -= handler;

            if (!info.HasListeners() && info.Enabled)
            {
               lock (mEntityMethodPerms.SyncRoot) {
                  mEntityMethodPerms.Remove(key);
               }
            }
         }
      }

      /// <summary>
      /// Answers from a registered record once entity data is ready. Otherwise it asks the server
      /// for the entity's disabled methods, without caching the answer. A NoPermission fault counts
      /// as disabled and any other failure as enabled. A method is disabled only if it appears in
      /// the returned list.
      /// </summary>
      public bool IsMethodEnabledOnEntity(Def.ManagedEntity entity, MethodName method)
      {
         ManagedEntityMethod key = new ManagedEntityMethod(entity, method);
         lock (entity)
         {
            if (mEntityLookupReady)
            {
               MethodInvocabilityUpdateInfo info = mEntityMethodPerms[key];
               if (info != null) { return info.Enabled; }

               // no info available, no listeners registered, so we
               // evaluate and store info only when necessary
            }
         }

         MethodNameArray disabledMethods;
         try {
            disabledMethods = entity.GetDisabledMethod();
         }
         catch (Def.Fault.NoPermission npe) {
            Log.Trace(npe);
            return false;
         }
         catch (Exception e) {
            Log.Trace(e);
            return true;
         }

         foreach (MethodName dm in disabledMethods)
         {
            if (method == dm) { return false; }
         }
         return true;
      }

      /// <summary>
      /// Registers a handler for the whole disabled-method set of an entity. A new record starts
      /// with an empty set, and its presence makes Contains treat the entity as tracked. The
      /// handler receives the current set at once only after entity data is ready.
      /// </summary>
      public void AddHandler(Def.ManagedEntity entity, NotifyHandler<EntityDisabilityUpdateArgs> handler)
      {
         VIDebug.Assert(handler != null, "no use registering a null handler");
         if (!Contains(entity)) { // entity not already being tracked
            mService.Inventory.GetNode(entity);
         }

         EntityDisabilityUpdateInfo disablingInfo;
         lock (entity)
         {
            disablingInfo = mDisabledMethods[entity];
            if (disablingInfo == null)
            {
               disablingInfo = new EntityDisabilityUpdateInfo();
               disablingInfo.Entity = entity;
               lock (mDisabledMethods.SyncRoot)
               {
                  mDisabledMethods[entity] = disablingInfo;
               }
               disablingInfo.DisabledMethods = CreateMethodNameSet(0);
            }
            disablingInfo.Listeners += handler;
            if (disablingInfo.DisabledMethods != null && mEntityLookupReady)
            {
               handler(
                  new EntityDisabilityUpdateArgs(entity, disablingInfo.ReadonlyDisabledMethods));
            }
         }
      }



      /// <summary>
      /// Only detaches the handler. The record stays in mDisabledMethods, so the entity stays
      /// tracked and its set keeps being updated until a topology removal or disposal.
      /// </summary>
      public void RemoveHandler(Def.ManagedEntity entity,
                                NotifyHandler<EntityDisabilityUpdateArgs> handler)
      {
         EntityDisabilityUpdateInfo disablingInfo;
         lock (entity)
         {
            disablingInfo = mDisabledMethods[entity];
            if (disablingInfo == null)
            {
               return;
            }
            disablingInfo.Listeners -= handler;
         }
      }
      
      
      
      /// <summary>
      ///    Get a list of methods that are disabled on the entity.
      /// </summary>
      /// <param name="entity"></param>
      public Utils.ReadOnlySet<MethodName> MethodsDisabledOnEntity(Def.ManagedEntity entity)
      {
         // Before entity data is ready, fetches the disabled methods from the server and feeds
         // them through SetupMethodPermissions, which also creates the entity's record. A failed
         // fetch counts as no disabled methods. It then wraps the cached set in an ImmutableSet,
         // or returns an empty one if the entity has no record.
         lock (entity)
         {
            if (!mEntityLookupReady)
            {
               MethodNameArray methodNames;
               try
               {
                  methodNames = entity.GetDisabledMethod();
               }
               catch (Exception e)
               {
                  Log.Trace(e);
                  // defaulting to all methods enabled
                  methodNames = new MethodNameArray();
               }
               // Runs while the entity lock is held, as in ProcessEntityUpdates. The entity-level
               // key it queues lets the next NotifyClient run tell this entity's listeners.
               SetupMethodPermissions(entity, methodNames);
            }

            EntityDisabilityUpdateInfo disablingInfo = mDisabledMethods[entity];
            // entity got removed from permissions manager cache while an activity we kicked
            // off was in progress, so there are no methods to disable if the entity is
            // to be removed from the UI.
            if (disablingInfo == null)
            {
               Log.Trace("Disabled methods being queried on " + entity + 
                  " which seems to have been removed by now", "PermissionsManager");
               return new Utils.ImmutableSet<MethodName>(CreateMethodNameSet(0));
            }
            return new Utils.ImmutableSet<MethodName>(disablingInfo.DisabledMethods);
         }
      }
      

      /// <summary>
      /// This is highly uncoupled from Permission Manager's cache and is always retrieved from Server when called
      /// It would"NOT"add a listener on the entity, but it is meant to be used in conjunction with AddHandler (at this entity)
      /// to kick off a 2-pass async initial update.
      /// </summary>
      /// <param name="entityArr"></param>
      /// <returns></returns>
      public Utils.ReadOnlyMap<Def.ManagedEntity,Utils.ReadOnlySet<MethodName>> MethodsDisabledOnEntities(Def.ManagedEntityArray entityArr)
      {
          // The final ret val
          var retMethodByEntity = new Utils.SyncMap<Def.ManagedEntity, Utils.SyncSet<MethodName>>();
         // Single PropertyCollector to retrieve DisabledMethods on all entities in 1 query
         Core.PropertyCollector.FilterSpecArray filterArr = new Core.PropertyCollector.FilterSpecArray();

         // Create FilterSpecs for retrieval of their DisabledMethods from the server.
         foreach (Def.ManagedEntity entity in entityArr)
         {
            // Each entity gets its own filter spec for the disabled-method property. Entities that
            // already have a record in mDisabledMethods are answered from the cached set and need
            // no server round trip. All others are gathered into one RetrieveContents call.
            Core.PropertyCollector.FilterSpec filter = Core.PropertyCollector.FilterSpec.NewInstance();
            filter.PropSet = Utils.PropertyCollectorOps.ToPropSpecs(Meta.ManagedEntity.PropertyPath.DisabledMethod);

            // Account for any entities we are currently tracking in PermManager cache i.e. that have addHandler and retrieve data from cache
            // Otherwise construct a query on the fly, without adding it to mDisabledMethods listeners list.
            if (!mDisabledMethods.Contains(entity) || mDisabledMethods[entity] == null)
            {
               Core.PropertyCollector.ObjectSpec objspec = Core.PropertyCollector.ObjectSpec.NewInstance();
               objspec.Obj = entity;
               filter.ObjectSet.Append(objspec);
               filterArr.Append(filter);
            }
            else
            {
               // The cached set itself goes into the result map; the final loop wraps each entry
               // read-only.
               retMethodByEntity[entity] = mDisabledMethods[entity].DisabledMethods;
            }
         }

         // setup local map entities being tracked and entities for whom to query the server.
         if (filterArr.Count > 0)
         {
            try
            {
               // One synchronous RetrieveContents covers all untracked entities. Any exception is
               // logged, and those entities are then absent from the result.
               Core.PropertyCollector.ObjectContentArray updateArr = Service.UpdatesManager.PropertyCollector.RetrieveContents(filterArr);

               foreach (Core.PropertyCollector.ObjectContent content in updateArr)
               {
                  Def.ManagedEntity changedEntity = content.Obj as Def.ManagedEntity;

                  foreach (Def.DynamicProperty changedProperty in content.PropSet)
                  {
                     if ((changedProperty.Name == Meta.ManagedEntity.PropertyPath.DisabledMethod) &&
                           (changedProperty.Val != null))
                     {
                              // Each returned entity is looked up in the inventory and cached
                              // through SetupMethodPermissions, so later calls answer it from
                              // cache. An entity reporting an empty list is cached but gets no
                              // result entry, because entries are created only while adding
                              // methods.
                              MethodNameArray methodArr = changedProperty.Val as MethodNameArray;
                              // compute new value based on changedProperty
                              if (!Contains(changedEntity)) { // entity not already being tracked
                                 mService.Inventory.GetNode(changedEntity);
                              }
                              SetupMethodPermissions(changedEntity, methodArr);

                              // Add it to return value
                              foreach (MethodName method in methodArr)
                              {
                                 if (!retMethodByEntity.ContainsKey(changedEntity))
                                    retMethodByEntity[changedEntity] = new Utils.SyncSet<MethodName>();

                                 retMethodByEntity[changedEntity].Add(method);
                              }
                     }
                  }
               }
            }
            catch (Exception e)
            {
               Log.Trace("Retrieve Content of disabledmethods threw Exception", e);
            }
         }
         // finally returning only immutables
         {
             // Each entity maps to an ImmutableSet over its method set. Tracked entities always
             // appear. An untracked entity missing here reported no disabled methods, or its
             // retrieval failed.
             var retReadonlyMethodByEntity = new Utils.SyncMap<Def.ManagedEntity, Utils.ReadOnlySet<MethodName>>();
             foreach (Def.ManagedEntity entity in retMethodByEntity.Keys )
             {
                 retReadonlyMethodByEntity[entity] = new Utils.ImmutableSet<MethodName>(retMethodByEntity[entity]);
             }

             return new Utils.ImmutableMap<Def.ManagedEntity, Utils.ReadOnlySet<MethodName>>(retReadonlyMethodByEntity);
         }
      }

      #endregion

      /// <summary>
      /// Runs when the service is disposed. Cleanup detaches listeners and drops caches, and
      /// clearing the three registration maps forgets every handler and record.
      /// </summary>
      private void OnDispose()
      {
         // detach
         Cleanup();
         // clear client registrations for state notifications
         mEntityPrivileges.Clear();
         mEntityMethodPerms.Clear();
         mDisabledMethods.Clear();
      }

      /// <summary>
      /// An entity counts as tracked only if it has a disabled-method record. Privilege and method
      /// handlers do not create one, so those AddHandler overloads call GetNode each time until
      /// some update creates the record.
      /// </summary>
      private bool Contains(Def.ManagedEntity entity)
      {
         return mDisabledMethods.Contains(entity);
      }

      // Thread pool queued work item
      private void ProcessPendingUpdates(object state)
      {
         // One lock serializes all work items, so items queued back to back run one after another.
         // An item may find the queues already drained by an earlier one and then only notifies
         // whatever is pending. Roles go first because entity processing waits for
         // mRoleLookupReady. Exceptions are logged so none escapes the thread-pool callback.
         lock (_updatesProcessingLock)
         {
            try
            {
               ProcessPendingRoleUpdatesIfAny();
               ProcessPendingEntityUpdatesIfAny();
               // inform client of any changes and clear local cache
               NotifyClient();
            }
            catch (Exception e)
            {
               Log.Trace(e);
            }
         }
      }

      /// <summary>
      /// Dequeues under the queue's lock but processes outside it, so OnRoleUpdates can keep
      /// enqueuing meanwhile; the loop ends once the queue is empty.
      /// </summary>
      private void ProcessPendingRoleUpdatesIfAny()
      {
         for (;;)
         {
            Core.PropertyCollector.FilterUpdate filterUpdate;
            lock (((ICollection)mPendingRoleUpdates).SyncRoot)
            {
               if (mPendingRoleUpdates.Count == 0)
               {
                  break;
               }
               filterUpdate = mPendingRoleUpdates.Dequeue();
            }
            ProcessRoleUpdates(filterUpdate);
         }
      }
      
      /// <summary>
      /// Only the first filter update in the array is queued; any others are ignored. Processing
      /// happens on the scheduled thread-pool item, not on the caller's thread.
      /// </summary>
      private void OnRoleUpdates(Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         if (fUpdates.Count == 0) { return; }

         Core.PropertyCollector.FilterUpdate fUpdate = fUpdates[0];
         lock (((ICollection)mPendingRoleUpdates).SyncRoot)
         {
            mPendingRoleUpdates.Enqueue(fUpdate);
         }
         ThreadPool.QueueUserWorkItem(ProcessPendingUpdates);
      }

      private void ProcessPendingEntityUpdatesIfAny()
      {
         if (!mRoleLookupReady)
         {
            // Role information is an optimization on dispatch of EntityChangeArgs and so the operation can
            // elide notifying the listeners if the role information is not available currently.
            // For all obtained and newly arriving Entity updates, corresponding roes would be obtained async.
            // Once the role information arrives in above step, we in turn set RoleLookUpReady to true and process queued entity updates,
            // computing effective privileges that client specifically queried for on relevant entities.
            //
            // In this case, we delay until we receive and process role infos
            return;
         }

         // Drains like the role queue: dequeue under the queue lock, process outside it, stop when
         // empty.
         for (;;)
         {
            Core.PropertyCollector.FilterUpdate filterUpdate;
            lock (((ICollection)mPendingEntityUpdates).SyncRoot)
            {
               if (mPendingEntityUpdates.Count == 0)
               {
                  break;
               }
               filterUpdate = mPendingEntityUpdates.Dequeue();
            }
            ProcessEntityUpdates(filterUpdate);
         }
      }
      
      /// <summary>
      /// Queues every filter update of the batch in arrival order and schedules a work item; an
      /// empty batch schedules nothing.
      /// </summary>
      private void OnEntityUpdates(Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         if (fUpdates.Count == 0) { return; }
         lock (((ICollection)mPendingEntityUpdates).SyncRoot)
         {
            foreach (Core.PropertyCollector.FilterUpdate fUpdate in fUpdates)
            {
               mPendingEntityUpdates.Enqueue(fUpdate);
            }
         }
         ThreadPool.QueueUserWorkItem(ProcessPendingUpdates);
      }

      /// <summary>
      /// Drops privilege and method records for each removed entity; their handlers are released
      /// without a final notification.
      /// </summary>
      private void OnInventoryTopologyChange(TopologyChangeEventArgs args)
      {
         foreach (Def.ManagedEntity entity in args.EntitiesRemoved)
         {
            RemoveEntity(entity);
         }
      }

      // fire notifications for any state changes and clean up state
      private void NotifyClient()
      {
         // Takes a snapshot of each modified set and clears it under its lock, then notifies
         // outside the lock. Handlers thus run without holding the sets, and changes recorded
         // during notification wait for the next run.
         PrivilegeUpdateInfo[] privInfos;
         lock (mModifiedPrivs.SyncRoot)
         {
            privInfos = mModifiedPrivs.ToArray();
            mModifiedPrivs.Clear();
         }
         foreach (PrivilegeUpdateInfo info in privInfos)
         {
            info.NotifyListeners();
         }

         ManagedEntityMethod[] methodInfos;
         lock (mModifiedMethodPerms.SyncRoot)
         {
            methodInfos = mModifiedMethodPerms.ToArray();
            mModifiedMethodPerms.Clear();
         }
         foreach (ManagedEntityMethod methodInfo in methodInfos)
         {
            // A key with a null Method stands for an entity's whole disabled-method set; any other
            // key names one entity/method record.
            if (methodInfo.Method == null)
            {
               EntityDisabilityUpdateInfo disableInfo = mDisabledMethods[methodInfo.Entity];
               // The entity may have left mDisabledMethods since the key was queued, for example
               // through a topology change, in which case there is no one to notify.
               if (disableInfo != null) { disableInfo.NotifyListeners(); }
            }
            else
            {
               // The key may have been unregistered since it was queued, by a topology change or
               // by removal of its last handler, in which case there is no one to notify.
               MethodInvocabilityUpdateInfo info = mEntityMethodPerms[methodInfo];
               if (info != null) { info.NotifyListeners(); }
            }
         }
      }

      /// <summary>
      /// Walks each object update in one filter update. Whole-property changes replace the entity's
      /// effective roles or disabled-method set, and element changes add or remove one role id or
      /// method. Leave updates and non-entity objects are skipped. Afterwards only entities whose
      /// roles changed are recomputed; disabled-method changes queue their own keys. The first
      /// completed call marks entity data ready.
      /// </summary>
      private void ProcessEntityUpdates(Core.PropertyCollector.FilterUpdate filterUpdate)
      {
         SyncSet<Def.ManagedEntity> entitiesModified = new SyncSet<Def.ManagedEntity>();
         Core.PropertyCollector.ObjectUpdateArray entityUpdates = filterUpdate.ObjectSet;
         foreach (Core.PropertyCollector.ObjectUpdate entityUpdate in entityUpdates)
         {
            if (entityUpdate.Obj is Def.ManagedEntity)
            {
               // Each entity's changes are applied under the entity lock, so AddHandler and
               // RemoveHandler calls on that entity wait for the whole update.
               lock (entityUpdate.Obj)
               {
                  if (entityUpdate.Kind_ == Core.PropertyCollector.ObjectUpdate.Kind.Leave)
                  {
                     continue;
                  }
                  foreach (Core.PropertyCollector.Change change in entityUpdate.ChangeSet)
                  {
                     if (change.Name == Meta.ManagedEntity.PropertyPath.EffectiveRole)
                     {
                        SetEntityEffectiveRoles(entityUpdate.Obj as Def.ManagedEntity,
                                                change.Val as IntArray);
                        entitiesModified.Add(entityUpdate.Obj as Def.ManagedEntity);
                     }
                     else if (change.Name.IsSubPropertyOf(Meta.ManagedEntity.PropertyPath.EffectiveRole))
                     {
                        // An element change under effectiveRole carries one role id, and its op
                        // decides between adding and removing it.
                        ProcessRoleEffectivenessChange(entityUpdate.Obj as Def.ManagedEntity, change);
                        entitiesModified.Add(entityUpdate.Obj as Def.ManagedEntity);
                     }
                     else if (change.Name == Meta.ManagedEntity.PropertyPath.DisabledMethod)
                     {
                        SetupMethodPermissions(entityUpdate.Obj as Def.ManagedEntity,
                                               change.Val as MethodNameArray);
                     }
                     else if (change.Name.IsSubPropertyOf(Meta.ManagedEntity.PropertyPath.DisabledMethod))
                     {
                        ProcessMethodDisabilityChange(entityUpdate.Obj as Def.ManagedEntity, change);
                     }
                  }
               }
            }
         }
         if (entitiesModified.Count > 0)
         {
            // Recomputation runs after the loop, outside the entity locks, and only touches
            // privilege records of the collected entities.
            RecomputePrivilegesFor(entitiesModified);
         }
         if (!mEntityLookupReady)
         {
            Log.Trace("Permissions data retrieved and processed", Utils.Log.TraceType.init);
            mEntityLookupReady = true;
         }
      }
      
      /// <summary>
      /// Any change to the role-list property replaces the whole role table. Each such change
      /// recomputes all registered privileges through SetupRolesInfo.
      /// </summary>
      private void ProcessRoleUpdates(Core.PropertyCollector.FilterUpdate filterUpdate)
      {
         Core.PropertyCollector.ObjectUpdateArray roleUpdates = filterUpdate.ObjectSet;
         foreach (Core.PropertyCollector.ObjectUpdate roleUpdate in roleUpdates)
         {
            foreach (Core.PropertyCollector.Change change in roleUpdate.ChangeSet)
            {
               if (change.Name == Meta.AuthorizationManager.PropertyPath.RoleList)
               {
                  SetupRolesInfo(change.Val as Def.AuthorizationManager.RoleArray);
               }
            }
         }
      }
      
      /// <summary>
      /// Rebuilds the id-to-role table from scratch, so roles gone from the new list disappear.
      /// mRoleLookupReady is set inside the same lock. A repeated role id in the array makes
      /// Dictionary.Add throw ArgumentException. The recompute with null, covering every registered
      /// record, runs after the lock is released.
      /// </summary>
      private void SetupRolesInfo(Def.AuthorizationManager.RoleArray roles)
      {
         lock (mRolesInfoById)
         {
            mRolesInfoById.Clear();
            foreach (Def.AuthorizationManager.Role role in roles)
            {
               RoleInfo roleInfo = new RoleInfo(role);
               mRolesInfoById.Add(role.RoleId, roleInfo);
            }
            mRoleLookupReady = true;
         }
         RecomputePrivilegesFor(null);
      }
      
      /// <summary>
      /// For every registered privilege record whose entity is in the set, or every record when the
      /// set is null, recomputes the grant. The record is queued for NotifyClient only if the value
      /// changed, including changes to or from unknown. For example, a record at null becomes true
      /// once its entity's roles arrive and is queued; a record that stays false is not.
      /// </summary>
      private void RecomputePrivilegesFor(SyncSet<Def.ManagedEntity> entitiesModified)
      {
         RetrieveRolesIfNecessary();

         lock (mEntityPrivileges.SyncRoot)
         {
            foreach (PrivilegeUpdateInfo privInfo in mEntityPrivileges.Values)
            {
               Def.ManagedEntity entity = privInfo.Entity;
               string privilege         = privInfo.PrivId.Value;
               bool? privilegeGranted   = privInfo.PrivilegeGranted;
               if (entitiesModified == null || entitiesModified.Contains(entity))
               {
                  privInfo.PrivilegeGranted = ComputeIfPrivilegeIsGranted(entity, privilege);
                  // Lifted comparison on bool?: null against false counts as different, so the
                  // first known result is always reported.
                  if (privInfo.PrivilegeGranted != privilegeGranted)
                  {
                     mModifiedPrivs.Add(privInfo);
                  }
               }
            }
         }
      }
      
      /// <summary>
      /// Returns null when the entity's effective roles are not cached. Otherwise it returns true
      /// if any of those role ids maps to a cached role whose privilege list contains the queried
      /// id, and false if none does. Role ids missing from the table are skipped. For example,
      /// roles {3, 7}, where only role 7 holds the privilege, give true; an empty role list gives
      /// false.
      /// </summary>
      private bool? ComputeIfPrivilegeIsGranted(Def.ManagedEntity entity, string privilegeQueried)
      {
         if (entity == null) { return null; }

         IntArray roles = null;
         lock (mEffectiveRolesByEntity)
         {
            mEffectiveRolesByEntity.TryGetValue(entity, out roles);
         }

         if (roles != null)
         {
            lock (mRolesInfoById)
            {
               RoleInfo rinfo = null;
               foreach (int role in roles)
               {
                  if (mRolesInfoById.TryGetValue(role, out rinfo) &&
                      rinfo.Privileges != null && rinfo.Privileges.Contains(privilegeQueried))
                  {
                     return true;
                  }
               }
            }
            return false;
         }
         return null;
      }
      
      /// <summary>
      /// Replaces the whole cached list. A null list is stored as is and makes later computations
      /// for the entity return unknown.
      /// </summary>
      private void SetEntityEffectiveRoles(Def.ManagedEntity entity, IntArray roles)
      {
         lock (mEffectiveRolesByEntity)
         {
            mEffectiveRolesByEntity[entity] = roles;
         }
      }

      /// <summary>
      /// Applies one element change to the stored list in place. Adding creates a one-element list
      /// when the entity has no list or a null one, and skips ids already present. Removing does
      /// nothing if the entity or the id is absent. For example, adding 5 to {2, 5} leaves {2, 5}.
      /// </summary>
      private void ModifyEntityEffectiveRoles(Def.ManagedEntity entity, int role, bool add)
      {
         lock (mEffectiveRolesByEntity)
         {
            if (add)
            {
               IntArray roles = null;
               bool entityExists = mEffectiveRolesByEntity.TryGetValue(entity, out roles);
               if (entityExists)
               {
                  if (roles == null)
                  {
                     mEffectiveRolesByEntity[entity] = new IntArray(new int[] { role });
                  }
                  else if (!roles.Contains(role))
                  {
                     roles.Append(role);
                  }
               }
               else
               {
                  mEffectiveRolesByEntity[entity] = new IntArray(new int[] { role });
               }
            }
            else
            {
               IntArray roles = null;
               bool entityFound = mEffectiveRolesByEntity.TryGetValue(entity, out roles);
               if (entityFound && roles != null && roles.Contains(role))
               {
                  roles.Remove(role);
               }
            }
         }
      }
      
      /// <summary>
      /// Every op other than add, including remove and indirectRemove, is applied as a removal. The
      /// value is unboxed to int, so a non-integer value throws InvalidCastException.
      /// </summary>
      private void ProcessRoleEffectivenessChange(Def.ManagedEntity entity, Core.PropertyCollector.Change change)
      {
         VIDebug.Assert(change.Op_    == Core.PropertyCollector.Change.Op.add      ||
                        change.Op_    == Core.PropertyCollector.Change.Op.remove   ||
                        change.Op_    == Core.PropertyCollector.Change.Op.indirectRemove,
                        "effectiveRole elements assumed to get either added or removed");
         ModifyEntityEffectiveRoles(entity, (int)change.Val,
               change.Op_    == Core.PropertyCollector.Change.Op.add);
      }
      
      /// <summary>
      /// Replaces an entity's disabled-method set with the given list, creating the entity's record
      /// if needed. It compares new and old sets in both directions so that each registered method
      /// whose state flips gets its own key queued. Example: old {A, B}, new {B, C}, with records
      /// for A and C: A and C are queued, B is not. RepopulateDisabledMethodInfo then rewrites the
      /// flags and installs the new set.
      /// </summary>
      private void SetupMethodPermissions(Def.ManagedEntity entity,
                                          MethodNameArray disabledMethods)
      {
         ManagedEntityMethod key = new ManagedEntityMethod(entity, null);
         // This null-method key stands for the entity as a whole; NotifyClient routes it to the
         // entity's disabled-method listeners.
         mModifiedMethodPerms.Add(key);

         SyncSet<MethodName> methodSetComputed = CreateMethodNameSet(disabledMethods.Count);
         foreach (MethodName method in disabledMethods)
         {
            methodSetComputed.Add(method);
         }
         
         {
            EntityDisabilityUpdateInfo disablingInfo = mDisabledMethods[entity];
            if (disablingInfo == null)
            {
               disablingInfo = new EntityDisabilityUpdateInfo();
               disablingInfo.Entity = entity;
               lock (mDisabledMethods.SyncRoot)
               {
                  mDisabledMethods[entity] = disablingInfo; 
               }
               disablingInfo.DisabledMethods = CreateMethodNameSet(disabledMethods.Count);
            }
            
            SyncSet<MethodName> methodSetLocal = disablingInfo.DisabledMethods;
            PopulateModifiedMethodPermsFromDelta(entity, methodSetComputed, methodSetLocal);
            PopulateModifiedMethodPermsFromDelta(entity, methodSetLocal, methodSetComputed);

            RepopulateDisabledMethodInfo(entity, methodSetComputed); 
         }
      }
      
      /// <summary>
      /// First resets every method record of the entity to enabled and empties the old set. It then
      /// marks the records of methods in the new set disabled and swaps in the new set object. The
      /// entity's record in mDisabledMethods must already exist, which SetupMethodPermissions
      /// ensures.
      /// </summary>
      private void RepopulateDisabledMethodInfo(Def.ManagedEntity entity,
                                                SyncSet<MethodName> disabledMethods)
      {
         ClearupMethodDisabilityInfoFor(entity);
         ManagedEntityMethod key = new ManagedEntityMethod(entity, null);
         MethodInvocabilityUpdateInfo info;

         foreach (MethodName method in disabledMethods)
         {
            // One key object is reused purely for lookups and is never stored.
            key.Method = method;
            info = mEntityMethodPerms[key];
            if (info != null)
            {
               info.Enabled = false;
            }
         }
         {
            EntityDisabilityUpdateInfo disablingInfo = mDisabledMethods[entity];
            disablingInfo.DisabledMethods = disabledMethods;
         }
      }

      
      /// <summary>
      /// Queues a key for each method that is in disabled1, has a registered record and is missing
      /// from disabled2, so its disabled state differs between the two sets. Callers run it once
      /// per direction.
      /// </summary>
      private void PopulateModifiedMethodPermsFromDelta(Def.ManagedEntity entity,
                                                        SyncSet<MethodName> disabled1,
                                                        SyncSet<MethodName> disabled2)
      {
         ManagedEntityMethod key = new ManagedEntityMethod(entity, null);
         MethodInvocabilityUpdateInfo info;

         foreach (MethodName method in disabled1)
         {
            key.Method = method;
            info = mEntityMethodPerms[key];
            // if info is null, we aren't tracking this method and we can ignore
            if (info != null && !disabled2.Contains(method))
            {
               // A fresh key is created for each stored entry, so the reused lookup key never
               // enters the set.
               ManagedEntityMethod key2 = new ManagedEntityMethod(entity, method);
               mModifiedMethodPerms.Add(key2);
            }
         }
      }
      
      private static SyncSet<MethodName> CreateMethodNameSet(int capacity)
      {
         return new SyncSet<MethodName>(capacity);
      }

      /// <summary>
      /// Process Entity Property Updates that is a particular subset of individual disabled methods. i.e. addition or removal within a DisabledMethods Set.
      /// </summary>
      private void ProcessMethodDisabilityChange(Def.ManagedEntity entity,
                                                 Core.PropertyCollector.Change change)
      {
         VIDebug.Assert(change.Op_    == Core.PropertyCollector.Change.Op.add      ||
                        change.Op_    == Core.PropertyCollector.Change.Op.remove   ||
                        change.Op_    == Core.PropertyCollector.Change.Op.indirectRemove,
                        "disabledMethod elements assumed to get either added or removed");

         // The entity's record in mDisabledMethods is dereferenced without a null check, so
         // SetupMethodPermissions or AddHandler must have created it first.
         MethodName method = change.Val as MethodName;
         ManagedEntityMethod key = new ManagedEntityMethod(entity, null);
         mModifiedMethodPerms.Add(key);

         // Only add marks the method disabled; remove and indirectRemove both re-enable it.
         bool isDisabled = (change.Op_ == Core.PropertyCollector.Change.Op.add);

         // update the disablingInfo managed entity
         lock (mDisabledMethods.SyncRoot)
         {
            if (isDisabled)
               mDisabledMethods[entity].DisabledMethods.Add(method);
            else
               mDisabledMethods[entity].DisabledMethods.Remove(method);
         }
         // update the Individual Methods at entity
         key = new ManagedEntityMethod(entity, method);
         MethodInvocabilityUpdateInfo info = mEntityMethodPerms[key];
         // A method with no registered record is covered by the entity-level key alone.
         if (info != null)
         {
            info.Enabled = !isDisabled;
            mModifiedMethodPerms.Add(key);
         }
      }
      
      
      /// <summary>
      /// Drops both privilege and method tracking for the entity; afterwards Contains reports it as
      /// untracked.
      /// </summary>
      private void RemoveEntity(Def.ManagedEntity entity)
      {
         RemovePrivilegeInfoFor(entity);
         RemoveMethodDisabilityInfoFor(entity);
      }

      private void RemoveMethodDisabilityInfoFor(Def.ManagedEntity entity)
      {
         ArrayList keys;
         lock (mEntityMethodPerms.SyncRoot)
         {
            // Keys are copied to an ArrayList first, so the map is not changed while its key
            // collection is being enumerated.
            keys = new ArrayList(mEntityMethodPerms.Keys);
            foreach (ManagedEntityMethod key in keys)
            {
               if (key.Entity == entity)
               {
                  mEntityMethodPerms.Remove(key);
               }
            }
         }
         
         lock (mDisabledMethods.SyncRoot)
         {
            mDisabledMethods.Remove(entity);
         }
      }
      
      /// <summary>
      /// Sets every method record of the entity back to enabled and empties its current set in
      /// place, without queuing notifications. The only caller path, SetupMethodPermissions, queues
      /// the keys that actually change beforehand.
      /// </summary>
      private void ClearupMethodDisabilityInfoFor(Def.ManagedEntity entity)
      {
         lock (mEntityMethodPerms.SyncRoot)
         {
            foreach (MethodInvocabilityUpdateInfo info in mEntityMethodPerms.Values)
            {
               if (info.Entity == entity)
               {
                  info.Enabled = true;
               }
            }
         }
         
         lock (mDisabledMethods.SyncRoot)
         {
            if (mDisabledMethods.Contains(entity))
            {
               mDisabledMethods[entity].DisabledMethods.Clear();
            }
         }
      }
      
      /// <summary>
      /// Removes every entity/privilege pair for the entity with the same copy-then-remove pattern,
      /// and then also the pair with a null privilege.
      /// </summary>
      private void RemovePrivilegeInfoFor(Def.ManagedEntity entity)
      {
         ArrayList keys;
         lock (mEntityPrivileges.SyncRoot)
         {
            keys = new ArrayList(mEntityPrivileges.Keys);
            foreach (ManagedEntityPrivilege key in keys)
            {
               if (key.Entity == entity)
               {
                  mEntityPrivileges.Remove(key);
               }
            }
            ManagedEntityPrivilege key2 = new ManagedEntityPrivilege(entity, null);
            mEntityPrivileges.Remove(key2);
         }
      }

      /// <summary>
      /// Subscribes, through the updates manager, to the role-list property of the authorization
      /// manager alone. Each update reaches OnRoleUpdates. Cleanup removes the filter through
      /// RemoveAssociatedFilters with that same callback.
      /// </summary>
      private void CreateAuthorizationMgrFilter(Def.AuthorizationManager authMgr)
      {
         UpdatesManager updates = mService.UpdatesManager;

         Core.PropertyCollector.FilterSpec filter = Core.PropertyCollector.FilterSpec.NewInstance();
         Core.PropertyCollector.ObjectSpec objspec = Core.PropertyCollector.ObjectSpec.NewInstance();
         objspec.Obj = authMgr;
         filter.ObjectSet.Append(objspec);

         filter.PropSet = PropertyCollectorOps.ToPropSpecs(Meta.AuthorizationManager.PropertyPath.RoleList);

         updates.CreateFilter(null, filter, false, OnRoleUpdates);
      }

      /// <summary>
      /// Role id to role data, rebuilt as a whole by SetupRolesInfo; every reader locks on the
      /// dictionary itself.
      /// </summary>
      private readonly IDictionary<int, RoleInfo> mRolesInfoById = new Dictionary<int, RoleInfo>();
      /// <summary>
      /// Last reported effective role ids per entity. A missing entry or a null list means unknown,
      /// for which ComputeIfPrivilegeIsGranted returns null.
      /// </summary>
      private readonly IDictionary<Def.ManagedEntity, IntArray> mEffectiveRolesByEntity =
            new Dictionary<Def.ManagedEntity, IntArray>();
      /// <summary>
      /// Entity/privilege records created by AddHandler, each holding the last computed grant and
      /// its listeners.
      /// </summary>
      private readonly ManagedEntityPrivilege2PrivilegeUpdateInfo mEntityPrivileges =
            new ManagedEntityPrivilege2PrivilegeUpdateInfo(true);
      /// <summary>
      /// Entity/method records created by AddHandler, holding an enabled flag and listeners;
      /// disabled records may outlive their last listener.
      /// </summary>
      private readonly ManagedEntityMethod2MethodInvocabilityUpdateInfo mEntityMethodPerms =
            new ManagedEntityMethod2MethodInvocabilityUpdateInfo(true);
      /// <summary>
      /// Per-entity disabled-method sets; having an entry here is what Contains treats as tracked.
      /// </summary>
      private readonly ManagedEntity2EntityDisabilityUpdateInfo mDisabledMethods =
            new ManagedEntity2EntityDisabilityUpdateInfo(true);
      /// <summary>
      /// Privilege records whose grant changed since the last NotifyClient run.
      /// </summary>
      private readonly PrivilegeUpdateInfoSet mModifiedPrivs = new PrivilegeUpdateInfoSet(true);
      /// <summary>
      /// Keys to notify on the next NotifyClient run: a null method means the entity's whole set,
      /// otherwise one entity/method record.
      /// </summary>
      private readonly ManagedEntityMethodSet mModifiedMethodPerms = new ManagedEntityMethodSet();
      /// <summary>
      /// Filled by event handlers on the caller's thread and drained by the thread-pool worker.
      /// </summary>
      private readonly Queue<Core.PropertyCollector.FilterUpdate> mPendingEntityUpdates =
         new Queue<Core.PropertyCollector.FilterUpdate>(1);
      private readonly Queue<Core.PropertyCollector.FilterUpdate> mPendingRoleUpdates =
         new Queue<Core.PropertyCollector.FilterUpdate>();
      // avoid concurrent processing of multiple update threads
      private readonly object _updatesProcessingLock = new object();

      private Service mService;
      private Def.AuthorizationManager mAuthMgr;
      /// <summary>
      /// Set after the first batch of entity updates is processed and cleared by Cleanup; it gates
      /// immediate callbacks and cache answers for methods.
      /// </summary>
      private bool mEntityLookupReady;
      /// <summary>
      /// Set once a role list is loaded; entity updates stay queued while it is false.
      /// </summary>
      private bool mRoleLookupReady;
      private bool mActivated;

      /// <summary>
      /// Both flags are read from the command line once, when the type is initialized; later
      /// changes to the command line have no effect.
      /// </summary>
      private static readonly bool SuperUser = IsSpecified("disablePermissionChecks");
      private static readonly bool LogChecks = IsSpecified("logPermissionChecks");
   }
}
