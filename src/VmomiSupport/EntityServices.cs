using System;
using System.Collections.Generic;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace VmomiSupport
{
   /// <summary>
   /// The client's view of one alarm: its definition, kept current.
   /// </summary>
   public interface AlarmData
   {
      Vmomi.Alarm.AlarmInfo AlarmInfo { get; }
   }

   /// <summary>
   /// Keeps alarm data current for the alarms that have listeners (read off AlarmsDataManagerImpl).
   /// </summary>
   public interface AlarmDataManager
   {
      void AddListener(List<Vmomi.Alarm.Alarm> alarms, NotifyHandler<AlarmData> handler);
      void RemoveListener(NotifyHandler<AlarmData> handler);
      AlarmData this[Vmomi.Alarm.Alarm alarm] { get; }
   }

   /// <summary>
   /// The EVC modes the server supports, by key and by vendor.
   /// </summary>
   public interface EvcDataManager
   {
      void Initialize(Vmomi.ServiceInstance si);
      EvcModeKeyLookup EvcModeForKey { get; }
      EvcModesVendorLookup EvcModesForVendor { get; }
      Vmomi.EVCModeArray EvcModes { get; }
   }

   public interface EvcModeKeyLookup
   {
      Vmomi.EVCMode this[string key] { get; }
   }

   public interface EvcModesVendorLookup
   {
      Vmomi.EVCModeArray this[string vendor] { get; }
   }

   /// <summary>
   /// User data kept with an extension service.
   /// </summary>
   public interface ExtensionServiceAuxData
   {
      object AuxData { get; }
   }

   /// <summary>
   /// The name of a privilege, such as "VirtualMachine.Config.Rename".
   /// </summary>
   public class PrivilegeId
   {
      private readonly string mValue;

      public PrivilegeId(string value)
      {
         mValue = value;
      }

      public string Value
      {
         get { return mValue; }
      }
   }

   public class PrivilegeUpdateArgs
   {
      public readonly Vmomi.ManagedEntity Entity;
      public readonly PrivilegeId PrivilegeId;
      public readonly bool Granted;

      public PrivilegeUpdateArgs(Vmomi.ManagedEntity entity, PrivilegeId privilegeId, bool granted)
      {
         Entity = entity;
         PrivilegeId = privilegeId;
         Granted = granted;
      }
   }

   public class MethodInvocabilityUpdateArgs
   {
      public readonly Vmomi.ManagedEntity Entity;
      public readonly MethodName Method;
      public readonly bool Enabled;

      public MethodInvocabilityUpdateArgs(Vmomi.ManagedEntity entity, MethodName method, bool enabled)
      {
         Entity = entity;
         Method = method;
         Enabled = enabled;
      }
   }

   public class EntityDisabilityUpdateArgs
   {
      public readonly Vmomi.ManagedEntity Entity;
      public readonly ReadOnlySet<MethodName> DisabledMethods;

      public EntityDisabilityUpdateArgs(Vmomi.ManagedEntity entity,
                                        ReadOnlySet<MethodName> disabledMethods)
      {
         Entity = entity;
         DisabledMethods = disabledMethods;
      }
   }

   /// <summary>
   /// Privileges, method enablement and roles of the session's user (read off
   /// Permissions.ManagerImpl).
   /// </summary>
   public interface PermissionsManager
   {
      bool Activated { get; set; }
      void AddDataSource(RawUpdatesProvider dataSource);
      void RemoveDataSource(RawUpdatesProvider dataSource);
      void AddHandler(Vmomi.ManagedEntity entity, PrivilegeId id,
                      NotifyHandler<PrivilegeUpdateArgs> handler);
      void RemoveHandler(Vmomi.ManagedEntity entity, PrivilegeId id,
                         NotifyHandler<PrivilegeUpdateArgs> handler);
      bool IsPrivilegeGrantedOnEntity(Vmomi.ManagedEntity entity, PrivilegeId id);
      ReadOnlyMap<int, Vmomi.AuthorizationManager.Role> RoleById { get; }
      bool CheckPrivilege(Vmomi.ManagedEntity entity, PrivilegeId id);
      void AddHandler(Vmomi.ManagedEntity entity, MethodName method,
                      NotifyHandler<MethodInvocabilityUpdateArgs> handler);
      void RemoveHandler(Vmomi.ManagedEntity entity, MethodName method,
                         NotifyHandler<MethodInvocabilityUpdateArgs> handler);
      bool IsMethodEnabledOnEntity(Vmomi.ManagedEntity entity, MethodName method);
      void AddHandler(Vmomi.ManagedEntity entity, NotifyHandler<EntityDisabilityUpdateArgs> handler);
      void RemoveHandler(Vmomi.ManagedEntity entity, NotifyHandler<EntityDisabilityUpdateArgs> handler);
      ReadOnlySet<MethodName> MethodsDisabledOnEntity(Vmomi.ManagedEntity entity);
   }

   public interface PermissionsManager2 : PermissionsManager
   {
      Vmomi.AuthorizationManager.Role GetRole(int roleId);
      ReadOnlyMap<Vmomi.ManagedEntity, ReadOnlySet<MethodName>> MethodsDisabledOnEntities(
         Vmomi.ManagedEntityArray entityArr);
   }

   /// <summary>
   /// Added lists entities whose tags first arrived with them; changed lists entities whose tags
   /// changed later.
   /// </summary>
   public delegate void ManagedEntityTagsChangeListener(ManagedEntityTagsManager sender,
                                                        Vmomi.ManagedEntity[] addedEntities,
                                                        Vmomi.ManagedEntity[] changedEntities);

   /// <summary>
   /// The tags of the entities seen through the inventory or added data sources.
   /// </summary>
   public interface ManagedEntityTagsManager
   {
      event ManagedEntityTagsChangeListener ChangeListeners;
      Vmomi.TagArray TagsFor(Vmomi.ManagedEntity entity);
      List<Vmomi.ManagedEntity> EntitiesWithTag(string tagQueried);
      void AddDataSource(RawUpdatesProvider dataSource);
      void RemoveDataSource(RawUpdatesProvider dataSource);
   }

   public delegate void VMFTConfigDataChangeListener(VMFTConfigDataManager sender,
                                                     Vmomi.VirtualMachine[] addedVMs,
                                                     Vmomi.VirtualMachine[] changedVMs);

   /// <summary>
   /// Fault tolerance settings and state of the virtual machines seen through the inventory.
   /// </summary>
   public interface VMFTConfigDataManager
   {
      Vmomi.Vm.FaultToleranceConfigInfo FTConfigInfoFor(Vmomi.VirtualMachine vm);
      Vmomi.VirtualMachine.FaultToleranceState? FTStateFor(Vmomi.VirtualMachine vm);
      event VMFTConfigDataChangeListener ChangeListeners;
      void AddDataSource(RawUpdatesProvider dataSource);
      void RemoveDataSource(RawUpdatesProvider dataSource);
   }
}
