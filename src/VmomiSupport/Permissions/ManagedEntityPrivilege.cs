using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using Vmomi;

namespace VmomiSupport.Permissions
{
   /// <summary>
   /// Combination of a managed object, and a privilege on it. Used as the
   /// key of the ManagedEntity to privilege map in SessionSecManagerImpl
   /// </summary>
   internal class ManagedEntityPrivilege
   {
      /// <summary>
      /// The ManagedEntity that this class is based on. Will never be null
      /// </summary>
      public readonly ManagedEntity Entity;

      /// <summary>
      /// The privilege on the managed object, the combination of which is represented
      /// by this class. May be null.
      /// </summary>
      public string PrivId;

      /// <summary>
      /// Entity must not be null, since GetHashCode calls it directly; privID may be null.
      /// </summary>
      public ManagedEntityPrivilege(ManagedEntity entity, string privID)
      {
         this.Entity = entity;
         this.PrivId = privID;
      }

      public override bool Equals(object o)
      {
         ManagedEntityPrivilege other = o as ManagedEntityPrivilege;
         if (other != null && 
             object.Equals(Entity, other.Entity) &&
             object.Equals(PrivId, other.PrivId)
            )
         {
            return true;
         }
         return false;
      }

      public override int GetHashCode()
      {
         // Matches Equals: a null PrivId hashes as the entity alone, so it still works as a map
         // key.
         return (PrivId == null) ? Entity.GetHashCode() : Entity.GetHashCode() ^ PrivId.GetHashCode();
      }
   }

   /// <summary>
   /// Stores information about the privileged status of one intance and who to call
   /// (listeners) when the privilege status changes. Notification happens while
   /// holding a lock on the instance
   /// </summary>
   internal class PrivilegeUpdateInfo
   {
      public ManagedEntity Entity;
      /// <summary>
      /// Set by the caller; the constructor fills only Entity.
      /// </summary>
      public PrivilegeId PrivId;

      // deliberately left as nullable for the init case (waiting for actual value to be retrieved)
      public bool? PrivilegeGranted = null;
      public SyncNotifier<PrivilegeUpdateArgs> Listeners;

      public PrivilegeUpdateInfo(ManagedEntity entity)
      {
         Entity = entity;
      }

      /// <summary>
      /// Notifies the listeners, once the privilege status is known, while holding a
      /// lock on the instance
      /// </summary>
      public void NotifyListeners()
      {
         // The entity is the lock object, so all update records for one entity serialise their
         // notifications with each other.
         lock(Entity)
         {
            // Nothing is sent while the grant is still unknown, so listeners never see a guessed
            // value.
            if ((Listeners != null) && (PrivilegeGranted != null))
            {
               Listeners.Notify(new PrivilegeUpdateArgs(Entity, PrivId, PrivilegeGranted.Value));
            }
         }
      }


      public bool HasListeners
      {
         get { return ((Listeners != null) && (!Listeners.IsEmpty)); }
      }
   }

   /// <summary>
   /// Combination of a managed object, and a method on it. Used as the
   /// key of the ManagedEntity to method map in SessionSecManagerImpl
   /// </summary>
   internal class ManagedEntityMethod
   {
      /// <summary>
      /// The ManagedEntity that this class is based on. Will never be null
      /// </summary>
      public readonly ManagedEntity Entity;

      /// <summary>
      /// The method on the ManagedEntity that this instance represents. Can be null.
      /// </summary>
      [Optional]
      public MethodName Method;

      /// <summary>
      /// Entity must not be null because GetHashCode dereferences it; method may be null.
      /// </summary>
      public ManagedEntityMethod(ManagedEntity entity, MethodName method)
      {
         this.Entity = entity;
         this.Method = method;
      }

      public override bool Equals(object o)
      {
         ManagedEntityMethod other = o as ManagedEntityMethod;
         if (other != null && 
             object.Equals(Entity, other.Entity) && 
             object.Equals(Method, other.Method)
            )
         {
            return true;
         }
         return false;
      }

      public override int GetHashCode()
      {
         // A null Method hashes as the entity alone, consistent with Equals.
         return (Method == null) ? Entity.GetHashCode() : Entity.GetHashCode() ^ Method.GetHashCode();
      }
   }

   /// <summary>
   /// Stores the invocability of a particular {entity, method} pair + it's notification
   /// capabilities in another class (watch out for deadlock)
   /// </summary>
   internal class MethodInvocabilityUpdateInfo
   {
      /// <summary>
      /// At init time, everything is enabled - so we start by setting this bool
      /// to true
      /// </summary>
      public bool Enabled = true;

      public ManagedEntity Entity;
      public MethodName Method;

      public SyncNotifier<MethodInvocabilityUpdateArgs> Listeners;

      /// <summary>
      /// Notify listeners while holding a lock on the instance
      /// </summary>
      public void NotifyListeners()
      {
         // I need an instance lock here due to the data I am accessing
         lock(Entity)
         {
         	if (Listeners != null)
            {
               Listeners.Notify(new MethodInvocabilityUpdateArgs(Entity, Method, Enabled));
            }
         }
      }

      /// <summary>
      /// Does not need cleanup. just read
      /// </summary>
      public bool HasListeners()
      {
         return ((Listeners != null) && (!Listeners.IsEmpty));
      }
   }

   /// <summary>
   /// Stores the disabled set of methods on a particular entity
   /// </summary>
   internal class EntityDisabilityUpdateInfo
   {
      public ManagedEntity Entity;

      /// <summary>
      /// This is kept private because we want to maintain the readonly list of disabled
      /// methods everytime the sync set is set.
      /// </summary>
      private SyncSet<MethodName> mDisabledMethods;

      /// <summary>
      /// Read-only view of the disabled methods, kept in step with the sync set
      /// </summary>
      public ReadOnlySet<MethodName> ReadonlyDisabledMethods;

      public SyncNotifier<EntityDisabilityUpdateArgs> Listeners;

      public EntityDisabilityUpdateInfo()
      {
      }

      /// <summary>
      /// maintain the readonly disabled methods collection with the sync set on any
      /// write operation here
      /// </summary>
      public SyncSet<MethodName> DisabledMethods
      {
         get
         {
            return mDisabledMethods;
         }
         set
         {
            mDisabledMethods = value;
            // A fresh read-only copy is built on each set, so listeners get a snapshot; later
            // edits made straight on the returned set do not reach it.
            ReadonlyDisabledMethods = new ImmutableSet<MethodName>(value);
         }
      }

      public void NotifyListeners()
      {
         lock(Entity)
         {
            if (Listeners != null)
            {
               // Sends the snapshot, never the live set, so listeners cannot change the disabled
               // methods.
               Listeners.Notify(new EntityDisabilityUpdateArgs(Entity, ReadonlyDisabledMethods));
            }
         }
      }

      public bool HasListeners()
      {
         return ((Listeners != null) && (!Listeners.IsEmpty));
      }
   }

   /// <summary>
   /// A class that stores role information thats comparable - useful for the listentask..
   /// </summary>
   internal class RoleInfo
   {
      public string Name;
      public int RoleId;
      public bool System;
      public Description Info;

      public SyncSet<string> Privileges;

      public RoleInfo(AuthorizationManager.Role role)
      {
         Name = role.Name;
         RoleId = role.RoleId;
         System = role.System;
         Info = role.Info;
         // A role with no privilege list keeps Privileges null, and GetRole then also leaves
         // Privilege null; an empty list stays empty.
         if (role.Privilege != null)
         {
            Privileges = new SyncSet<string>();
            foreach (string priv in role.Privilege)
            {
               Privileges.Add(priv);
            }
         }
      }

      public AuthorizationManager.Role GetRole()
      {
         AuthorizationManager.Role role = new AuthorizationManager.Role();
         role.Name = Name;
         role.RoleId = RoleId;
         role.System = System;
         role.Info = Info;
         if (Privileges != null)
         {
            // Rebuilt from the set, so duplicate privileges in the source role appear only once
            // and their order is not kept.
            role.Privilege = new StringArray();
            foreach (string priv in Privileges)
            {
               role.Privilege.Append(priv);
            }
         }
         return role;
      }
   }
}
