namespace VmomiSupport {
using System;
using System.Collections.Generic;





using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure.Utils.Collections;

using VmomiSupport.MetaTypes;

using ManagedEntity = Vmomi.ManagedEntity;
using CustomFieldsManager = Vmomi.CustomFieldsManager;
using PropertyCollector = Vmomi.Core.PropertyCollector;
using NodeLookupType = VmomiSupport.Inventory.NodeLookupType;

//
// This file defines the base class for building app specific InventoryNode.  This class
// is used as part of the for inventory component and provides instances of the InventoryNode
// interface.
//
internal class InventoryTreeNodeImpl : InventoryTreeNodeInternal, InventoryTreeNode, TopologyNode
{
   //-------------------------------------------------------------------------
   // We do not allocate set instance if there is not a single child node.
   // Avoiding 1k instance per node.
   private static OrderedSet<InventoryTreeNode> sEmptyChildNodeList =
      new OrderedSet<InventoryTreeNode>(0);

   /// <summary>
   /// Shared read-only empty list handed out by Children whenever there is nothing to report, so no
   /// per-call allocation is made.
   /// </summary>
   private static readonly IList<TopologyNode> sEmptyChildrenList =
      new List<TopologyNode>(0).AsReadOnly();

   //-------------------------------------------------------------------------
   private InventoryDataInternal mOwner;
   /// <summary>
   /// Null until assigned; Diagnostics, ToString and the child-collection setup all tolerate a null
   /// object.
   /// </summary>
   private ManagedObject         mObject;

   //-------------------------------------------------------------------------
   // This is an optimized List implementation to avoid creating array list by
   // default this is because of lazy evaluation support.
   private OrderedSet<InventoryTreeNode> mChildNodes;
   private string             mName;
   private ManagedObject      mParent;
   /// <summary>
   /// Cached node for mParent. It is cleared whenever mParent changes and is rebuilt lazily by
   /// RecomputeParentNodeIfNeeded.
   /// </summary>
   private InventoryTreeNodeInternal mParentNode;
   private ManagedEntity.Status mOverallStatus;
   /// <summary>
   /// Null means no subscriber. It is created on the first subscribe and reset to null when it
   /// empties, so null and empty both mean unsubscribed.
   /// </summary>
   private List<object>       mChildrenDataClients;
   /// <summary>
   /// Expected number of children as reported for the entity; mChildNodes may hold fewer until the
   /// children are loaded.
   /// </summary>
   private int                mChildCount;
   private CustomFieldsManager.ValueArray mCustomValue;

   //-------------------------------------------------------------------------
   private event InventoryNodeChangeHandler mDataChangeListeners;
   /// <summary>
   /// Plain delegate field, not an event, because the CustomValueChangeListeners accessors must see
   /// the null transitions to create or remove the update filter.
   /// </summary>
   private CustomValueChangeHandler mCustomValueChangeListeners;

   //-------------------------------------------------------------------------
   public event InventoryNodeChangeHandler NodeRemovalListeners;

   //-------------------------------------------------------------------------
   public event InventoryNodeChangeHandlerInternal DataClientsExistenceListener;

   //-------------------------------------------------------------------------
   public InventoryTreeNodeImpl()
   {
   }

   //-------------------------------------------------------------------------
   protected void OnHasDataClientsChange()
   {
      if (DataClientsExistenceListener != null) {
         DataClientsExistenceListener(this);
      }
   }

   //-------------------------------------------------------------------------
   protected Diagnostics Diagnostics
   {
      get {
         if (mObject == null || mObject.Service == null) {
            return Diagnostics.Unknown;
         }
         return mObject.Service.VIDebug;
      }
   }

   //-------------------------------------------------------------------------
   public override string ToString()
   {
      if (mObject != null) {
         string str = mObject.ToString();
         if (String.IsNullOrEmpty(mName)) {
            return str;
         }
         return String.Format("{0} | {1}", mName, str);
      }
      return base.ToString();
   }
#region InventoryTreeNode interface implementation
   //-------------------------------------------------------------------------
   InventoryData InventoryTreeNode.Owner
   {
      get {
         return mOwner;
      }
   }

   //-------------------------------------------------------------------------
   public InventoryDataInternal Owner
   {
      get {
         return mOwner;
      }
      set {
         mOwner = value;
      }
   }

   //-------------------------------------------------------------------------
   // This event will be triggered when the values that InventoryNode hold
   // is changed. This should be specific events and also one has to be aware
   // that handlers are not thread safe.
   //
   public event InventoryNodeChangeHandler DataChangeListeners
   {
      add {
         // DataClientsExistenceListener fires only on the transition from no subscribers to at
         // least one. Further subscribers do not fire it again.
         bool hadNoSubscribers = (mDataChangeListeners == null);
         mDataChangeListeners += value;

         if (hadNoSubscribers && value != null && DataClientsExistenceListener != null) {
            DataClientsExistenceListener(this);
         }
      }
      remove {
         bool hadSubscribers = (mDataChangeListeners != null);
         mDataChangeListeners -= value;

         // DataClientsExistenceListener fires only when the last subscriber leaves. Removing an
         // unknown handler while others remain does not fire it.
         if (hadSubscribers && mDataChangeListeners == null && DataClientsExistenceListener != null) {
            DataClientsExistenceListener(this);
         }
      }
   }
#endregion

#region Node People
   //-------------------------------------------------------------------------
   public List<object> ChildrenDataClients
   {
      get {
         return mChildrenDataClients;
      }
   }

   //-------------------------------------------------------------------------
   // Subscriber, if null, simply checks if anyone is subscribed.
   //
   public void SetChildrenDataSubscription(object subscriber, bool isSubscribing, InvocationType invocType)
   {
      // Unsubscribing from a node that never had clients cannot change anything, so no change set
      // is computed and the owner is not called.
      if (subscriber == null || (!isSubscribing && mChildrenDataClients == null)) {
         return;
      }

      // The capacity is 1 because usually only this node changes. Unsubscribing can add
      // descendants as well.
      List<InventoryTreeNode> changeSet = new List<InventoryTreeNode>(1);
      ComputeSubscriptionChangeSet(subscriber, isSubscribing, changeSet);

      if (changeSet.Count > 0) {
         // The owner is told only when some node's subscription status actually flipped.
         mOwner.ChildrenDataRequired(changeSet, isSubscribing, invocType);
      }
   }

   //-------------------------------------------------------------------------
   // Computes the change set at this node. If at this node the subscription status is not
   // changed and some descendant has the status changed, then this node will NOT be in changeSet
   // although the children nodes will be in, because its children decides whether data is actually
   // consumed.
   //
   public bool ComputeSubscriptionChangeSet(object subscriber, bool isSubscribing,
                                            List<InventoryTreeNode> changeSet)
   {
      if (subscriber == null) {
         // With a null subscriber nothing is changed; the result only reports whether this node
         // has no clients.
         return mChildrenDataClients == null || mChildrenDataClients.Count == 0;
      }

      bool isChanging     = true;

      if (mChildrenDataClients == null) {
         if (isSubscribing) {
            // Tree nodes gets a lazy initalization.
            // Trial showed, even for large inventory, this max number
            // of children doesnt grow past 2.
            //
            mChildrenDataClients = new List<object>(1);
         }
      }
      
      int cntBeforeRequest = (mChildrenDataClients != null ? mChildrenDataClients.Count : 0);

      if (isSubscribing) {
         // A subscriber is recorded only on expandable objects, so subscribing a leaf leaves the
         // count unchanged.
         if (!mChildrenDataClients.Contains(subscriber) && VmomiSupport.Inventory.Common.IsExpandable(mObject)) {
            mChildrenDataClients.Add(subscriber);
         }
      } else {
         // Removal walks the whole subtree because the same subscriber may be registered on
         // descendants.
         isChanging &= RemoveSubscriberFromSubtree(subscriber, changeSet);
      }
      int cntAfterRequest = (mChildrenDataClients != null ? mChildrenDataClients.Count : 0);

      // Need to include because the subscription status is changed.
      if (IsChildrenDataSubscriptionChanging(cntBeforeRequest != cntAfterRequest, isSubscribing)) {
         changeSet.Add(this);
      }
      
      // Cleanup the data clients, this is done because connect/disconnect cycle happens in inventory which
      // we do not want this to trigger the complete inventory be collected since previous subscriptions still
      // exists, eventhough there is none.
      //
      if (mChildrenDataClients != null && mChildrenDataClients.Count == 0) {
         // The list is dropped when empty so later checks treat this node as never subscribed, for
         // example after a disconnect and reconnect.
         mChildrenDataClients = null;
      }
      return isChanging;
   }

   //-------------------------------------------------------------------------
   private bool RemoveSubscriberFromSubtree(object subscriber, List<InventoryTreeNode> changeSet)
   {
      // True when this node had no clients before removal. Such a node does not block the subtree
      // from counting as changing.
      bool isChangingNode = (mChildrenDataClients == null) || (mChildrenDataClients.Count == 0);
      if (!isChangingNode) {
         // This node might not be part of the change set, in case children node subscriptions are not
         // getting changed.
         mChildrenDataClients.Remove(subscriber);
      }

      if (mChildNodes == null || mChildNodes.Count == 0) {
         return isChangingNode;
      }

      bool isChanging = isChangingNode;
      foreach (InventoryTreeNodeInternal childNode in mChildNodes) {
         isChanging &= childNode.ComputeSubscriptionChangeSet(subscriber, false, changeSet);
         // If one of the children node is not changing, the subtree will not be under any subscription change
         // because removal of this subscriber doesnt impact other subscribers within the subtree
         // it says the connection might be dropped but others are still subscribed.
         //
         isChanging &= (childNode.ChildrenDataClients == null) || (childNode.ChildrenDataClients.Count == 0);
      }

      return isChanging;
   }

   //-------------------------------------------------------------------------
   // Whether all the expected child nodes are present.
   public bool HasChildrenPopulated
   {
      get {
         // A ChildCount of 0 counts as populated even if mChildNodes was never created.
         return (mChildCount == 0) || (mChildNodes != null && mChildNodes.Count == mChildCount);
      }
   }

   //-------------------------------------------------------------------------
   private bool IsChildrenDataSubscriptionChanging(bool subscriberSetChanging, bool isSubscribing)
   {
      if (isSubscribing) {
         Diagnostics.Assert(mChildrenDataClients != null, "data clients collection should already be created");

         // Handles the case where inventory is populated but has no subscriptions yet.
         // When a subscription gets in, it needs to send itself as a data change so that the
         // expeditor properly optimize database operation.
         if (!HasChildrenPopulated) {
            // While children are still missing, every subscribe is reported, so that loading is
            // triggered even if the subscriber was already known.
            return true;
         }
         // From no subscription to at least one subscription, should expedite operation.
         if (subscriberSetChanging && (mChildrenDataClients.Count == 1)) {
            return true;
         }
      } else {
         // Null test is necessary when connection is dropped, there can be lots of nodes.

         if (mChildrenDataClients == null || mChildrenDataClients.Count == 0) {
            if (subscriberSetChanging) {
               return true;
            }
            // A node left unsubscribed that has loaded children is reported too, because its
            // children were already handled by RemoveSubscriberFromSubtree.
            if (mChildNodes != null && mChildNodes.Count > 0) {
               // All the children nodes are already in the change set.
               return true;
            }
         }
      }
      return false;
   }
   //-------------------------------------------------------------------------
   private static bool IsNullOrEmpty(List<InventoryTreeNode> nodes) {
      return nodes == null || nodes.Count == 0;
   }

#endregion

#region Node parent / child information
   //-------------------------------------------------------------------------
   ReadOnlyList<InventoryTreeNode> InventoryTreeNode.childNodes
   {
      get {
         SetupChildCollectionIfNecessary();
         return childNodes;
      }
   }

   //-------------------------------------------------------------------------
   public ReadOnlyList<InventoryTreeNode> childNodes
   {
      get {
         SetupChildCollectionIfNecessary();
         return mChildNodes;
      }
   }

   //-------------------------------------------------------------------------
   public IList<TopologyNode> Children
   {
      get {
         // An unset entity or a zero expected count short-circuits without consulting the
         // topology.
         if (mChildCount == 0 || Entity == null) {
            return sEmptyChildrenList;
         }
         TopologyNode topologyNode = Entity.Service.Inventory.Topology.GetNode(Entity);
         IList<TopologyNode> children = (topologyNode != null ? topologyNode.Children : sEmptyChildrenList);
         // If the topology's child list disagrees with the expected count, a snapshot copy of the
         // local child nodes is returned instead. That copy is detached from later changes.
         if (children.Count != mChildCount && mChildNodes != null) {
            InventoryTreeNode[] nodes = new InventoryTreeNode[mChildNodes.Count];
            mChildNodes.CopyTo(nodes, 0);
            return nodes;
         }
         return children;
      }
   }

   //-------------------------------------------------------------------------
   public ManagedEntity Entity
   {
      get {
         return ManagedObject as ManagedEntity;
      }
   }

   //-------------------------------------------------------------------------
   private void SetupChildCollectionIfNecessary()
   {
      if (mChildNodes != null) {
         return;
      }
      if (VmomiSupport.Inventory.Common.IsLeafEntity(mObject)) {
         // Leaf entities all share one static empty set, so no set is allocated per leaf.
         mChildNodes = sEmptyChildNodeList;
         return;
      }
      // The set is sized from ChildCount plus one, so the expected children fit without regrowing.
      mChildNodes = new OrderedSet<InventoryTreeNode>(mChildCount+1);
   }

   //-------------------------------------------------------------------------
   string TopologyNode.Name
   {
      get {
         return Name;
      }
   }

   //-------------------------------------------------------------------------
   public string Name
   {
      get {
         return mName;
      }
      set {
         // The name is stored reformatted, so reading Name can return something other than the
         // value that was assigned.
         mName = StringOps.ReformatWebCode(value);
      }
   }

   //-------------------------------------------------------------------------
   int InventoryTreeNode.ChildCount
   {
      get {
         return ChildCount;
      }
   }
   //-------------------------------------------------------------------------
   public int ChildCount
   {
      get {
         return mChildCount;
      }
      set {
         mChildCount = value;
      }
   }

   //-------------------------------------------------------------------------
   CustomFieldsManager.ValueArray InventoryTreeNode.CustomValue
   {
      get {
         return CustomValue;
      }
   }

   //-------------------------------------------------------------------------
   public CustomFieldsManager.ValueArray CustomValue
   {
      get {
         return mCustomValue;
      }
      set {
         mCustomValue = value;
      }
   }


   //-------------------------------------------------------------------------
   ManagedObject   InventoryTreeNode.Parent
   {
      get {
         return Parent;
      }
   }

   //-------------------------------------------------------------------------
   ManagedEntity   TopologyNode.Parent
   {
      get {
         return Parent as ManagedEntity;
      }
   }

   //-------------------------------------------------------------------------
   public ManagedObject Parent
   {
      get {
         return mParent;
      }
      set {
         if (mParent == value) {
            // Assigning the same parent still retries attaching to the parent node, which may have
            // appeared in the owner since the last try.
            RecomputeParentNodeIfNeeded(NodeLookupType.IfAvailable);
            return;
         }
         if (mParentNode != null) {
            // The node detaches from the old parent node before the link changes, so it never sits
            // in two parents' child sets.
            mParentNode.RemoveChild(this);
         }
         mParent = value;
         mParentNode = null;
         RecomputeParentNodeIfNeeded(NodeLookupType.IfAvailable);
      }
   }

   //-------------------------------------------------------------------------
   InventoryTreeNode InventoryTreeNode.ParentNode
   {
      get {
         return ParentNode;
      }
   }

   //-------------------------------------------------------------------------
   public InventoryTreeNodeInternal ParentNode
   {
      get {
         NodeLookupType nodeLookupType = NodeLookupType.RetrieveIfNotLocal;
         // While disconnected, the lookup is limited to nodes already in the owner, so no remote
         // retrieval is attempted.
         if (!mOwner.Service.Connected) {
            nodeLookupType = NodeLookupType.IfAvailable;
         }
         RecomputeParentNodeIfNeeded(nodeLookupType);
         return mParentNode;
      }
      set {
         // The caller must pass the node that represents mParent. This is checked only through the
         // assert.
         Diagnostics.Assert(value.ManagedObject == mParent, "parent node does not match the parent");
         mParentNode = value;

         // Ensure self is added in the parent.
         // If not, some other node will do adding later.
         if (!value.childNodes.Contains(this)) {
            mParentNode.AddChild(this);
         }
      }
   }

   //-------------------------------------------------------------------------
   private void RecomputeParentNodeIfNeeded(NodeLookupType nodeLookupType)
   {
      // Nothing is done without a parent or an owner, or when the cached parent node already lists
      // this node as a child.
      if (mParent == null || (mParentNode != null && mParentNode.childNodes.Contains(this)) || mOwner == null) {
         return;
      }

      if (nodeLookupType == NodeLookupType.IfAvailable && !mOwner.Contains(mParent)) {
         return;
      }

      InventoryTreeNodeInternal ptntNode = mOwner.GetNode(mParent);

      // A resource pool's VM total, its own VMs plus those in its child pools, moves from the old
      // parent pool to the new one. For example, 3 own and 5 nested VMs shift 8 between them.
      if (this is ResourcePoolNodeInternal) {
         ResourcePoolNodeInternal rpnode = (ResourcePoolNodeInternal)this;
         if (mParentNode is ResourcePoolNodeInternal) {
            ((ResourcePoolNodeInternal)mParentNode).NumVmNodesInChildRPs -=
                                     rpnode.NumVMs + rpnode.NumVmNodesInChildRPs;
         }
         if (ptntNode is ResourcePoolNodeInternal) {
            ((ResourcePoolNodeInternal)ptntNode).NumVmNodesInChildRPs +=
                                     rpnode.NumVMs + rpnode.NumVmNodesInChildRPs;
         }
      }
      mParentNode = ptntNode;
      if (mParentNode != null) {
         mParentNode.AddChild(this);
      }
   }

   //-------------------------------------------------------------------------
   ManagedObject InventoryTreeNode.ManagedObject
   {
      get {
         return ManagedObject;
      }
   }
   //-------------------------------------------------------------------------
   /// <summary>
   /// Returns the managed object this node represents.
   /// </summary>
   public ManagedObject ManagedObject
   {
      get {
         return mObject;
      }
      set {
         mObject = value;
      }
   }

   //-------------------------------------------------------------------------
   ManagedEntity.Status InventoryTreeNode.OverallStatus
   {
      get {
         return OverallStatus;
      }
   }

   //-------------------------------------------------------------------------
   public ManagedEntity.Status OverallStatus
   {
      get {
         return mOverallStatus;
      }
      set {
         mOverallStatus = value;
      }
   }

   //-------------------------------------------------------------------------
   // Returns whether it was added.
   // If false, no event is fired
   //
   public virtual bool AddChild(InventoryTreeNode childNode)
   {
      // A child must belong to the same owner, and both nodes must be owned directly. Otherwise
      // the child is rejected and no event fires.
      if (childNode == null || mOwner != childNode.Owner) {
         return false;
      }

      if (!mOwner.DirectlyOwns(this) || !mOwner.DirectlyOwns(childNode)) {
         return false;
      }

      SetupChildCollectionIfNecessary();
      if (mChildNodes.Contains(childNode)) {
         return false;
      }
      mChildNodes.Add(childNode);
      return true;
   }

   //-------------------------------------------------------------------------
   // Returns whether the node was removed.
   // If false, no event is fired
   //
   public virtual bool RemoveChild(InventoryTreeNode childNode)
   {
      if (mChildNodes == null) {
         return false;
      }
      int countBefore = mChildNodes.Count;
      // Success is measured by the count changing, which also covers a node that was not present.
      mChildNodes.Remove(childNode);
      int countAfter = mChildNodes.Count;
      return countBefore != countAfter;
   }
#endregion

#region Event Firing
   //-------------------------------------------------------------------------
   public void FireChangeEvent()
   {
      // Dead delegates are pruned before invoking, so stale handlers are not called.
      DelegateOps.CleanDelegate(ref mDataChangeListeners);

      if (mDataChangeListeners != null) {
         mDataChangeListeners(this);
      }
   }

   //-------------------------------------------------------------------------
   public void FireRemovalEvent()
   {
      if (NodeRemovalListeners != null) {
         NodeRemovalListeners(this);
      }
   }

   //-------------------------------------------------------------------------
   public void FireDataClientsExistenceChangeEvent()
   {
      if (DataClientsExistenceListener != null) {
         DataClientsExistenceListener(this);
      }
   }

   //-------------------------------------------------------------------------
   private void OnCustomValueUpdates(PropertyCollector.FilterUpdateArray fUpdates)
   {
      bool isCustomValueChange = false;
      foreach (PropertyCollector.FilterUpdate fupdate in fUpdates) {
         foreach (PropertyCollector.ObjectUpdate oUpdate in fupdate.ObjectSet) {
            foreach (PropertyCollector.Change pc in oUpdate.ChangeSet) {
               // Only changes to the custom value property are taken. The last such change across
               // all updates wins, and listeners are notified once.
               if (pc.Name == (PropertyPath)MetaTypes.Vmomi.ManagedEntity.PropertyPath.Value) {
                  mCustomValue = (CustomFieldsManager.ValueArray)pc.Val;
                  isCustomValueChange = true;
               }
            }
         }
      }
      if (isCustomValueChange && mCustomValueChangeListeners != null) {
         mCustomValueChangeListeners(this, mCustomValue);
      }
   }

   //-------------------------------------------------------------------------
   // Determines if there's anyone listening to the current node.
   public virtual bool HasDataClients
   {
      get {
         return mDataChangeListeners != null || mCustomValueChangeListeners != null;
      }
   }

   //-------------------------------------------------------------------------
   public event CustomValueChangeHandler CustomValueChangeListeners
   {
      add {
         bool hadNoSubscribers = (mCustomValueChangeListeners == null);
         mCustomValueChangeListeners += value;

         // The first subscriber creates the server-side update filter, and its first value arrives
         // through OnCustomValueUpdates.
         if (hadNoSubscribers && value != null) {
            Service sp      = mOwner.Service;
            VirtualInfrastructure.UpdatesManager um = sp.UpdatesManager;
            VmomiSupport.Inventory.Utils.CreateFilter(um, new UpdatesHandler(OnCustomValueUpdates),
                                                      mObject, false, new PropertyPath[] {
               (PropertyPath)MetaTypes.Vmomi.ManagedEntity.PropertyPath.Value
            });
         } else if (value != null && mCustomValue != null) {
            // Later subscribers get the cached value at once, because the filter already exists
            // and will not resend it.
            value(this, mCustomValue);
         }
      }
      remove {
         mCustomValueChangeListeners -= value;
         // When the last listener leaves, the cached value is dropped and the filter is removed,
         // so stale data is not replayed to a later subscriber.
         if (mCustomValueChangeListeners == null) {
            //no need to fire, since all are gone.
            mCustomValue = null;

            Service sp      = mOwner.Service;
            VirtualInfrastructure.UpdatesManager um = sp.UpdatesManager;
            um.RemoveAssociatedFilters(new UpdatesHandler(OnCustomValueUpdates));
         }
      }
   }

   //-------------------------------------------------------------------------
   public virtual void DestroyFilters()
   {
      if (mOwner != null) {
         Service sp = mOwner.Service;
         VirtualInfrastructure.UpdatesManager um = sp.UpdatesManager;
         // The handler is recreated from the same method and target, so it compares equal to the
         // one that was registered and its filters are found.
         um.RemoveAssociatedFilters(new UpdatesHandler(OnCustomValueUpdates));
      }
   }
#endregion
}
}
