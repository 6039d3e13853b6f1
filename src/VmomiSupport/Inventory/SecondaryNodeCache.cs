namespace VmomiSupport.Inventory
{
    using System;
    using System.Collections.Generic;

    using VirtualInfrastructure;
    using Vmomi.View;

    /// <summary>
    /// The management APIs exposed by a secondary node cache.
    /// </summary>
    internal interface SecondaryNodeCache : InventoryCacheInternal, IDisposable
    {
        #region Properties
        /// <summary>
        /// Service the cache reads from; it must be set before use.
        /// </summary>
        Services.ServiceInternal Service
        {
            get;
            set;
        }

        ViewManager ViewManager
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Called when nodes are removed from the primary cache. To keep the
        /// secondary cache up-to-date.
        /// </summary>
        /// <param name="nodes">The list of nodes of the same inventory type
        /// removed from the secondary cache.</param>
        void OnNodesRemovedFromPrimaryCache(
            List<InventoryTreeNodeInternal> nodes);

        /// <summary>
        /// Called when nodes are added to the primary cache (mainly during
        /// initial retrieval of the primary cache). Nodes are not propagated to
        /// the UI until this method is called.
        /// </summary>
        /// <param name="nodes">The list of nodes of the same inventory type
        /// added to the secondary cache.</param>
        void OnNodesAddedToPrimaryCache(List<InventoryTreeNodeInternal> nodes);

        /// <summary>
        /// Checks only what is already cached.
        /// </summary>
        bool Contains(ManagedObject inventoryItem);

        InventoryTreeNodeInternal GetNode(ManagedObject entity);

        /// <summary>
        /// The invocation type decides how the entities are looked up.
        /// </summary>
        IList<InventoryTreeNodeInternal> GetNodes(ManagedObject[] entities,
            InvocationType invocationType);

        /// <summary>
        /// Raised with the nodes that changed.
        /// </summary>
        event NotifyHandler<IList<InventoryTreeNodeInternal>> ChangeListeners;
    }
}
