namespace VmomiSupport
{
    using System;
    using System.Collections.Generic;

    using VirtualInfrastructure;
    using Vmomi.View;

    /// <summary>
    /// Loads only the inventory the user opens rather than everything at once; disposable, so the
    /// owner must release it.
    /// </summary>
    internal interface SelectiveInventoryRetriever : IDisposable
    {
        ViewManager ViewManager
        {
            get;
            set;
        }

        Services.ServiceInternal Service
        {
            get;
            set;
        }

        ErrorHandler ErrorListeners
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes selective retrieving with the ViewManager. Opens the
        /// inventory for entities of the supplied type. If a callback is
        /// provided monitors the inventory for the following changes and fires
        /// the callback when a change happens: name changes, creation of the
        /// entity, deletion of the entity, addition of a VM in an event where
        /// it is registered or moved between hosts or datastores, and removal
        /// of the same facts.
        /// </summary>
        /// <param name="callback">The callback to fire when changes in the
        /// inventory (mentioned above) happens.</param>
        void Initialize(UpdatesHandler callback);

        /// <summary>
        /// Called to open the selected nodes. EnsureAncestrallyAvailable is 
        /// called during the retrieving process to ensure that each node has all its
        /// parents up till the Datacenter.
        /// </summary>
        void OpenContainers(List<InventoryTreeNode> nodes, 
            InvocationType invocType);

        /// <summary>
        /// Counterpart of OpenContainers for the same nodes.
        /// </summary>
        void CloseContainers(List<InventoryTreeNode> nodes);

        /// <summary>
        /// Same as the node overload but keyed by managed entities.
        /// </summary>
        void OpenContainers(List<Vmomi.ManagedEntity> entities,
            InvocationType invocType);

        /// <summary>
        /// Counterpart of the entity overload of OpenContainers.
        /// </summary>
        void CloseContainers(List<Vmomi.ManagedEntity> entities);

        /// <summary>
        /// Ensures that the retrieving model is ancestrally complete. When a
        /// node is opened its parents are also opened.
        /// </summary>
        void EnsureAncestrallyAvailable(ManagedObject entity,
                                        PropertyPath parentPathToUse,
                                        InvocationType invocType);
    }
}
