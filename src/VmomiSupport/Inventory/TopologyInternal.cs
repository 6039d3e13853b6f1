/*
 * Extends the public topology with a cache-populated flag, enable switch, service and view-manager
 * links, error listeners, and an object-update hook.
 */
using System;
using VirtualInfrastructure;
using VmomiSupport.Services;
using Vmod = Vmomi.Core.PropertyCollector;

namespace VmomiSupport.Inventory
{
	internal interface TopologyInternal : Topology, IDisposable
	{
		Boolean IsCachePopulated {get;}
		ServiceInternal Service {get;set;}
		Vmomi.View.ViewManager ViewManager {get;set;}
		event ErrorHandler ErrorListeners;
		bool Enabled {get;set;}
		void OnInventoryDataUpdates(Vmod.ObjectUpdateArray updates);
	}
}
