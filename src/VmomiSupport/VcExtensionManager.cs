/*
 * Keeps one registered extension manager per VcService, plus this instance's map of extensions
 * keyed by string. Once both Enabled and Service are set, Initialize registers the instance in the
 * static registry and creates a property-collector filter on the service's extension list, with
 * OnUpdates as its callback. Disabling, changing Service or the service's Disposing event runs
 * Cleanup, which destroys the filter and removes the registry entry if it points at this instance.
 * Each event replays the current state to a newly added listener. Code here takes a lock on
 * mExtensions before reading it and on sExtensionManagers before changing it.
 */
using System.Collections.Generic;

using VirtualInfrastructure;

using Vmomi;
using VirtualInfrastructure.Utils;

namespace VmomiSupport
{
   	public partial class VcExtensionManager
   	{
   		static VcExtensionManagerChangeListener sExtManChangeListeners;
   		
   		static Dictionary<VcService, VcExtensionManager> sExtensionManagers = new Dictionary<VcService, VcExtensionManager>();
   		
   		VcService mService;
		bool mEnabled;
   		FilterTicket mPcTicket;
   		Dictionary<string, global::Vmomi.Extension> mExtensions;

   		VcExtensionChangeListener mChangeListeners;
   		
   		public VcExtensionManager()
   		{
   			mExtensions = new Dictionary<string, Vmomi.Extension>();
   		}

   		public static VcExtensionManager GetExtensionManager(VcService vcService)
   		{
   			VcExtensionManager VcExtensionManager = null;
   			// Returns null when no enabled instance has registered for this service.
   			sExtensionManagers.TryGetValue(vcService, out VcExtensionManager);
   			return VcExtensionManager;
   		}
   		
   		public Vmomi.Extension GetExtension(string key)
   		{
   			Vmomi.Extension extension = null;
   			lock (mExtensions)
   			{
   				mExtensions.TryGetValue(key, out extension);
   			}
   			return extension;
   		}
   		
   		/// <summary>
   		/// This event fires when extension managers are created or destroyed.
   		/// </summary>
   		/// <remarks>When a listener is added, it is invoked with all the currently existing managers.</remarks>
   		public static event VcExtensionManagerChangeListener ExtensionManagerChangeListeners
   		{
   			add
   			{
   				List<VcExtensionManager> existingManagers;
   				
   				lock (sExtensionManagers)
   				{
	   				// The snapshot is copied under the lock so the replay below can call the new
	   				// listener without holding the registry lock.
	   				existingManagers = new List<VcExtensionManager>(sExtensionManagers.Values);
	   				sExtManChangeListeners += value;
   				}
   				
				if (value != null)
					foreach (VcExtensionManager clusterManager in existingManagers)
						value(clusterManager);
   			}
   			remove
   			{
   				sExtManChangeListeners -= value;
   			}
   		}

   		/// <summary>
		/// This event fires when the extension list changes.
		/// </summary>
		/// <remarks>When a listener is added, it is invoked with all the currently known extensions.</remarks>
		public event VcExtensionChangeListener ChangeListeners
		{
			add
			{
				mChangeListeners += value;
				
				if (value != null)
				{
					List<Vmomi.Extension> extensions = null;
					
					lock (mExtensions)
					{
						// Replay is skipped when nothing is known yet; otherwise the listener
						// receives every current extension and an empty string list.
						if (mExtensions.Count > 0)
						{
		   					extensions = new List<Vmomi.Extension>(mExtensions.Values);
						}
					}
					
					if (extensions != null)
					{
						value(this, extensions, new List<string>());
					}
				}
			}
			remove
			{
				mChangeListeners -= value;
			}
		}
   		
   		
		public VcService Service
		{
			get { return mService; }
			set
			{
				if (mService == value)
					return;
					
				if (value == null)
				{
					lock (sExtensionManagers)
					{
						sExtensionManagers.Remove(mService);
					}
				}

				// Cleanup runs against the old service so its filter and Disposing handler are
				// released; Initialize then does nothing if disabled or if the new value is null.
				Cleanup();
				mService = value;
				Initialize();
			}
		}

   		public bool Enabled
   		{
   			get { return mEnabled; }
   			set
   			{
   				// Returning on an unchanged value keeps a second Initialize from creating a
   				// duplicate filter.
   				if (mEnabled == value)
   					return;

   				mEnabled = value;

   				if (mEnabled)
   					Initialize();
   				else
   					Cleanup();
   			}
   		}
   		
   		void Initialize()
   		{
   			if (mEnabled == false || mService == null)
   				return;
   			
   			lock (sExtensionManagers)
   			{
   				// Only the first instance for a service is registered and announced; a later one
   				// still monitors but GetExtensionManager never returns it.
   				if (!sExtensionManagers.ContainsKey(mService))
   				{
	   				sExtensionManagers[mService] = this;
		   			if (sExtManChangeListeners != null)
		   				sExtManChangeListeners(this);
   				}
   			}
   			
   			VirtualInfrastructure.ManagedObject extensionManager = mService.ServiceInstanceContent.ExtensionManager;
   			// With no extension manager, no filter or Disposing handler is set, yet the registry
   			// entry stays.
   			if (extensionManager == null)
   				return;
   			
   			// start monitoring extension 
   			var spec = global::Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();
			var objSpec = global::Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
			objSpec.Obj = extensionManager;
			spec.ObjectSet.Append(objSpec);
			var propSpec = VirtualInfrastructure.Utils.PropertyCollectorOps.ToPropertySpec(
				VmomiSupport.MetaTypes.Vmomi.ExtensionManager.PropertyPath.ExtensionList);
			spec.PropSet.Append(propSpec);
			// The ticket is kept so UnhookListeners can destroy this filter later.
			mPcTicket = mService.UpdatesManager.CreateFilter(null, spec, true, OnUpdates);
			
			mService.Disposing += OnDispose;
   		}

   		void Cleanup()
   		{
			UnhookListeners();

			if (mService != null)
			{
				lock (sExtensionManagers)
				{
					VcExtensionManager registered;
					// Checking ownership stops Cleanup from removing another instance registered
					// for the same service.
					if (sExtensionManagers.TryGetValue(mService, out registered) && registered == this)
						sExtensionManagers.Remove(mService);
				}
			}
		}

		void UnhookListeners()
		{
			if (mPcTicket != null)
			{
				// Destruction completes asynchronously; its outcome arrives in
				// OnAsyncFilterDestroy.
				mPcTicket.Filter.Destroy(OnAsyncFilterDestroy);
				mPcTicket = null;
			}
			
			if (mService != null)
			{
				mService.Disposing -= OnDispose;
			}
   		}
   		
		void OnAsyncFilterDestroy(MethodInvocation mi)
		{
			if (mi.Error != null)
			{
				// SilentException errors are dropped without logging; any other error is traced
				// and ignored.
				if (mi.Error is VirtualInfrastructure.Exceptions.SilentException)
					return;
					
				Log.Trace("Error occured destroying a filter, ignoring.", mi.Error);
			}
		}
		
		public Logger Log
		{
			get { return (mService == null) ? Logger.Unknown : mService.Log; }
		}

   		void OnDispose()
   		{
   			// mService and mEnabled are left as they are, so only the filter, the handler and the
   			// registry entry are released.
   			Cleanup();
   		}
   	}
}
