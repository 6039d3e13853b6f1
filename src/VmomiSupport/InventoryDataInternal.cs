using System;
using VirtualInfrastructure.Utils;
using Vmomi.Core;
using VirtualInfrastructure;
using VmomiSupport.Services;
using VmomiSupport.Inventory;
using Vmod = Vmomi.Core.PropertyCollector;

namespace VmomiSupport
{
	// This interface exposes internal methods and members of the IM class.	
	internal interface InventoryDataInternal : InventoryData, RawUpdatesProvider, InventoryCacheInternal
	{
		/// <summary>
		/// Hides the read-only base property so internal code can replace the root.
		/// </summary>
		new Vmomi.Folder RootFolder {get;set;} // override InventoryData.RootFolder with a settable prop
		new Boolean IsSingleHost {get; set;}
		ServiceInternal Service {get; set;}
		TopologyInternal Topology {get;}

		// Inventory cache access
		InventoryTreeNodeInternal GetNode(ManagedObject entity);
		/// <summary>
		/// Creates and registers a node for the object; GetNode only looks one up.
		/// </summary>
		InventoryTreeNodeInternal AddInventoryNode(ManagedObject obj);
		/// <summary>
		/// True only for nodes in this inventory's own cache, not those reached through another
		/// service.
		/// </summary>
		bool DirectlyOwns(InventoryTreeNode node);
		// effect that a managed object is added or removed from the inventory in relation
		// to another
		void EffectInventoryChange(ManagedObject inventoryItem, 
				ManagedObject itemOwner, Vmod.Change.Op op);

		// PropertyCollector Updates
		void OnUpdates(Vmod.ObjectUpdateArray updates);
		/// <summary>
		/// Forwards the unprocessed filter updates to raw listeners, apart from the object updates
		/// handled by OnUpdates.
		/// </summary>
		void NotifyRawUpdatesListeners(Vmod.FilterUpdateArray fUpdates);
		void OnTopologyCachePopulated();
	}
}
