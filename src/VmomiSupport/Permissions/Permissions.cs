/*
 * Typed wrappers over the general Map and Set classes for permission bookkeeping. Three maps are
 * keyed by privilege, method or entity and hold their update-info records, and two sets hold
 * update infos and methods. Each wrapper only narrows the key or item type and casts values on the
 * way out, leaving storage and equality to the base class. ManagedEntityMethodSet alone takes the
 * base SyncRoot lock in each method it defines, so its adds, removals, lookups and enumeration can
 * be shared between threads.
 */
using System;
using System.Collections;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace VmomiSupport.Permissions
{
	/// <summary>
	/// Maps a ManagedEntityPrivilege to its PrivilegeUpdateInfo; the synchronized flag is passed
	/// through to the base Map unchanged.
	/// </summary>
	internal class ManagedEntityPrivilege2PrivilegeUpdateInfo : VirtualInfrastructure.Utils.Map
	{
		public ManagedEntityPrivilege2PrivilegeUpdateInfo() : base()
		{
		}

		public ManagedEntityPrivilege2PrivilegeUpdateInfo(int capacity) : base(capacity)
		{
		}
		
		public ManagedEntityPrivilege2PrivilegeUpdateInfo(bool synchronized) : base(synchronized)
		{
		}
		
		
		public PrivilegeUpdateInfo this[ManagedEntityPrivilege key]
		{
			get
			{
				// A stored null stays null through this cast, but a value of another type stored
				// through the untyped base indexer throws InvalidCastException here.
				return (PrivilegeUpdateInfo)base[key]	;
			}
			
			set
			{
				base[key] = value;
			}
		}
		
		public bool Contains(ManagedEntityPrivilege key)
		{
			return base.Contains(key);
		}
		
		public void Remove(ManagedEntityPrivilege key)
		{
			base.Remove(key);
		}
	}
	
	/// <summary>
	/// Same pattern as the privilege map, keyed by ManagedEntityMethod and holding
	/// MethodInvocabilityUpdateInfo values.
	/// </summary>
	internal class ManagedEntityMethod2MethodInvocabilityUpdateInfo : VirtualInfrastructure.Utils.Map
	{
		public ManagedEntityMethod2MethodInvocabilityUpdateInfo() : base()
		{
		}

		public ManagedEntityMethod2MethodInvocabilityUpdateInfo(int capacity) : base(capacity)
		{
		}
		
		public ManagedEntityMethod2MethodInvocabilityUpdateInfo(bool synchronized) : base(synchronized)
		{
		}
		
		
		public MethodInvocabilityUpdateInfo this[ManagedEntityMethod key]
		{
			get
			{
				return (MethodInvocabilityUpdateInfo)base[key];
			}
			
			set
			{
				base[key] = value;
			}
		}
		
		public bool Contains(ManagedEntityMethod key)
		{
			return base.Contains(key);
		}
		
		public void Remove(ManagedEntityMethod key)
		{
			base.Remove(key);
		}
	}

	/// <summary>
	/// Set of PrivilegeUpdateInfo items with typed Add, Contains and Remove. ToArray asks the base
	/// for an array of the element type, so the cast to PrivilegeUpdateInfo[] succeeds.
	/// </summary>
	internal class PrivilegeUpdateInfoSet : VirtualInfrastructure.Utils.Set
	{
		public PrivilegeUpdateInfoSet() : base()
		{
		}
		
		public PrivilegeUpdateInfoSet(int capacity) : base(capacity)
		{
		}

		public PrivilegeUpdateInfoSet(bool synchronized) : base(synchronized)
		{
		}

		public void Add(PrivilegeUpdateInfo item)
		{
			base.Add(item);
		}
		
		public bool Contains(PrivilegeUpdateInfo item)
		{
			return base.Contains(item);
		}
		
		public void Remove(PrivilegeUpdateInfo item)
		{
			base.Remove(item);
		}
		
		public PrivilegeUpdateInfo[] ToArray()
		{
			return (PrivilegeUpdateInfo[])base.ToArray(typeof(PrivilegeUpdateInfo));
		}
	}
	
	/// <summary>
	/// Set of ManagedEntityMethod items with no synchronized constructor; its thread safety comes
	/// from the SyncRoot lock taken in each method below.
	/// </summary>
	internal class ManagedEntityMethodSet : VirtualInfrastructure.Utils.Set
	{
		public ManagedEntityMethodSet() : base()
		{
		}
		
		public ManagedEntityMethodSet(int capacity) : base(capacity)
		{
		}
		
		public void Add(ManagedEntityMethod item)
		{
			lock (SyncRoot)
			{
				base.Add(item);
			}
		}
		
		public bool Contains(ManagedEntityMethod item)
		{
			lock (SyncRoot)
			{
				return base.Contains(item);
			}
		}
		
		public void Remove(ManagedEntityMethod item)
		{
			lock (SyncRoot)
			{
				base.Remove(item);
			}
		}
		
		public ManagedEntityMethod[] ToArray()
		{
			lock (SyncRoot)
			{
				return (ManagedEntityMethod[])base.ToArray(typeof(ManagedEntityMethod));
			}
		}
		
		public override void Clear()
		{
			lock (SyncRoot)
			{
				base.Clear();
			}
		}
		
		public override IEnumerator GetEnumerator()
		{
			lock (SyncRoot)
			{
				// Copies Keys into a new ArrayList while the lock is held and enumerates the copy.
				// The lock is therefore released before iteration, and later adds or removes do
				// not disturb a running foreach.
				return new System.Collections.ArrayList(Keys).GetEnumerator();
			}
		}
	}
	
	/// <summary>
	/// Maps a Vmomi.ManagedEntity to its EntityDisabilityUpdateInfo, with the same typed indexer,
	/// Contains and Remove as the other maps.
	/// </summary>
	internal class ManagedEntity2EntityDisabilityUpdateInfo : VirtualInfrastructure.Utils.Map
	{
		public ManagedEntity2EntityDisabilityUpdateInfo() : base()
		{
		}
		
		public ManagedEntity2EntityDisabilityUpdateInfo(int capacity) : base(capacity)
		{
		}

		public ManagedEntity2EntityDisabilityUpdateInfo(bool synchronized) : base(true)
		{
		}

		public EntityDisabilityUpdateInfo this[Vmomi.ManagedEntity key]
		{
			get
			{
				return (EntityDisabilityUpdateInfo)base[key];
			}
			
			set
			{
				base[key] = value;
			}
		}
		
		public bool Contains(Vmomi.ManagedEntity key)
		{
			return base.Contains(key);
		}
		
		public void Remove(Vmomi.ManagedEntity key)
		{
			base.Remove(key);
		}
	}
}
