/*
 * Declares the client-side inventory of a service and the types around it: node lookups in
 * blocking and callback forms, per-type relation lookups, naming and subscription helpers, and
 * events for tree updates, ancestry loads and load state. InventoryData is itself a
 * RawUpdatesProvider, the type the permission and tag managers accept as a data source. The enums,
 * delegates, exception and FaultToleranceInfo carry its results and notifications.
 */
using System;
using System.Collections.Generic;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace VmomiSupport
{
   /// <summary>
   /// The client-side inventory of one service: the tree of entity nodes, its loading state and
   /// events, lookups and topology queries (read off InventoryDataImpl).
   /// </summary>
   public interface InventoryData : RawUpdatesProvider
   {
      Inventory.Topology Topology { get; }
      Vmomi.ManagedEntity Container { get; set; }
      /// <summary>
      /// TypesOfInterest and Recursive have the same TypeArray and bool shapes that
      /// ContainerViewRepository.GetContainerView takes.
      /// </summary>
      TypeArray TypesOfInterest { get; set; }
      bool Recursive { get; set; }
      bool Snapshot { get; set; }
      Logger Log { get; }
      Diagnostics VIDebug { get; }
      Vmomi.HostSystem SingleHost { get; }
      InventoryRetrievingOptions Options { get; set; }
      event InventoryUpdatesHandler InventoryChangeListeners;

      /// <summary>
      /// Takes a ManagedEntity where IsAncestrallyAvailable takes any ManagedObject, so only
      /// entity-typed values can be passed here.
      /// </summary>
      void EnsureAncestrallyAvailable(Vmomi.ManagedEntity entity, PropertyPath parentToUse,
                                      InvocationType invocType);
      bool IsAncestrallyAvailable(ManagedObject entity, PropertyPath parentPathToUse);
      bool RetrievesEntireInventory { get; set; }
      /// <summary>
      /// Uses NotifyHandler, the same delegate SyncNotifier holds;
      /// InventoryDataInternal2.NotifyPriorAncestrallyAvailable has the matching ManagedObject
      /// parameter.
      /// </summary>
      event NotifyHandler<ManagedObject> PriorAncestrallyAvailable;
      bool Contains(ManagedObject inventoryItem);
      Service Service { get; }
      bool Activated { get; set; }
      event InventoryEventHandler InventoryEvent;
      bool IsPopulated { get; }
      Vmomi.Folder RootFolder { get; }
      bool IsSingleHost { get; }
      void Refresh();

      InventoryTreeNode Root { get; }
      Vmomi.Folder SingleHostRootVmFolder { get; }
      /// <summary>
      /// NodeType must derive from InventoryTreeNode, such as VirtualMachineNode or FolderNode.
      /// </summary>
      NodeType GetNode<NodeType>(ManagedObject entity) where NodeType : InventoryTreeNode;
      InventoryTreeNode GetNode(ManagedObject entity);
      /// <summary>
      /// The callback forms take a NotifyHandler instead of returning; the handler receives a
      /// single node or a whole array.
      /// </summary>
      void GetNode(ManagedObject entity, NotifyHandler<InventoryTreeNode> callback);
      InventoryTreeNode[] GetNodes(ManagedObject[] entities);
      void GetNodes(ManagedObject[] entities, NotifyHandler<InventoryTreeNode[]> callback);

      Inventory.VirtualMachineLookup VirtualMachineFor { get; }
      Inventory.ComputeResourceLookup ComputeResourceFor { get; }
      Inventory.DatacenterLookup DatacenterFor { get; }
      Inventory.HostLookup HostFor { get; }
      Inventory.ResourcePoolLookup ResourcePoolFor { get; }

      bool? IsVirtualMachineTemplate(Vmomi.VirtualMachine vm);
      string GetName(ManagedObject entity);
      ManagedObject GetParent(ManagedObject entity);
      bool ClusterHasConnectedHosts(Vmomi.ClusterComputeResource cluster);
      string ReserveUniqueNameForNewChild(ManagedObject parent, Type childType);
      string ReserveUniqueNameForNewChild(ManagedObject parent, string initialName);
      /// <summary>
      /// Takes no argument, so it cannot say which reservation made by ReserveUniqueNameForNewChild
      /// it drops.
      /// </summary>
      void DiscardLatestChildNameReservation();
      void SetChildrenDataSubscription(List<Vmomi.ManagedEntity> entities, bool subscribe);
      /// <summary>
      /// Takes a List&lt;InventoryTreeNode&gt;, the same type
      /// InventoryTreeNode.ComputeSubscriptionChangeSet fills, plus an InvocationType.
      /// </summary>
      void ChildrenDataRequired(List<InventoryTreeNode> nodes, bool required,
                                InvocationType invocType);
   }

   /// <summary>
   /// Lets a retriever tell inventory listeners that an entity's ancestry was loaded.
   /// </summary>
   internal interface InventoryDataInternal2 : InventoryDataInternal
   {
      /// <summary>
      /// The interface is internal, so only code in this assembly can raise the notification.
      /// </summary>
      void NotifyPriorAncestrallyAvailable(ManagedObject node);
   }

   /// <summary>
   /// Only InventoryRetrievalError names a failure; InventoryEventArgs carries an Exception beside
   /// the type.
   /// </summary>
   public enum InventoryEventType
   {
      NewInventoryData,
      InventoryRetrievalError,
      InventoryDataCleared
   }

   public interface InventoryEventArgs
   {
      InventoryEventType EventType { get; }
      Exception Error { get; }
   }

   public delegate void InventoryEventHandler(InventoryData inventory, InventoryEventArgs args);

   public delegate void InventoryUpdatesHandler(InventoryData inventory,
                                                InventoryTreeNode[] changedNodes,
                                                InventoryTreeNode[] removedNodes);

   public delegate void InventoryNodeChangeHandler(InventoryTreeNode node);

   public delegate void CustomValueChangeHandler(InventoryTreeNode node,
                                                 Vmomi.CustomFieldsManager.ValueArray customValue);

   /// <summary>
   /// Extra host references fetched together with the host systems.
   /// </summary>
   [Flags]
   public enum InventoryRetrievingOptions
   {
      /// <summary>
      /// Flags values combine with |, so Datastore | Network is 3 and None is 0; test a value with
      /// &amp; rather than ==.
      /// </summary>
      None = 0,
      Datastore = 1,
      Network = 2
   }

   /// <summary>
   /// Raised when the inventory has no root the user can see.
   /// </summary>
   public class EmptyInventoryException : Exception
   {
      /// <summary>
      /// The message is fixed and the constructor takes no arguments, so no inner exception can be
      /// attached.
      /// </summary>
      public EmptyInventoryException()
         : base("The inventory has no items this user can see.")
      {
      }
   }

   /// <summary>
   /// A virtual machine's fault tolerance role with its primary or secondaries.
   /// </summary>
   public class FaultToleranceInfo
   {
      /// <summary>
      /// Plain public fields with no constructor; any of them may be left null or zero by whoever
      /// fills the object.
      /// </summary>
      public int Role;
      public Vmomi.VirtualMachineArray SecondaryVMs;
      public Vmomi.VirtualMachine PrimaryVM;
   }
}
