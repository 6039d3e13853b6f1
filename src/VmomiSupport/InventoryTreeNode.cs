/*
 * Internal inventory tree node: settable name, managed object, parent object and parent node,
 * owner, status and custom values, plus child add and remove, change and removal events,
 * data-client tracking and filter teardown.
 */
using System;
using System.Collections.Generic;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace VmomiSupport
{	
	/// <summary>
	/// Handler shape for node events; it receives the affected node.
	/// </summary>
	internal delegate void InventoryNodeChangeHandlerInternal(
		InventoryTreeNodeInternal node);

	internal interface InventoryTreeNodeInternal: InventoryTreeNode, TopologyNode
	{
		String Name {get;set;}
		ManagedObject ManagedObject 
		{
			get; 
			set;
		}
		ManagedObject Parent
		{
			get; 
			set;
		}
		InventoryTreeNodeInternal ParentNode {get;set;}
		/// <summary>
		/// Settable on its own, apart from the read-only childNodes list.
		/// </summary>
		int ChildCount {get;set;}
		InventoryDataInternal Owner {get;set;}
		Vmomi.ManagedEntity.Status OverallStatus {get;set;}
		Vmomi.CustomFieldsManager.ValueArray CustomValue { get; set; }
		Boolean AddChild(InventoryTreeNode childNode);
		Boolean RemoveChild(InventoryTreeNode childNode);
		void FireChangeEvent();
		void FireRemovalEvent();
		ReadOnlyList<InventoryTreeNode> childNodes { get; }
		List<Object> ChildrenDataClients
		{
			get;
		}

		/// <summary>
		/// Uses InventoryNodeChangeHandlerInternal, so each listener gets the node itself.
		/// </summary>
		event InventoryNodeChangeHandlerInternal DataClientsExistenceListener;
		Boolean HasChildrenPopulated {get;}
		Boolean HasDataClients {get;}
		void FireDataClientsExistenceChangeEvent();

		void DestroyFilters();
	}
}
