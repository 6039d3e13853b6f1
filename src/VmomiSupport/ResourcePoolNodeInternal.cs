namespace VmomiSupport
{
    /// <summary>
    /// Exposes the internal counter for resource pool counted count of all the 
    /// virtual machines in it and all of its children. These counts are counted
    /// during the inventory is being built so that tooltips can show summary of
    /// virtual machines in a folder at the time of inventory construction.
    /// </summary>
    internal interface ResourcePoolNodeInternal : ResourcePoolNode
    {
        /// <summary>
        /// Holds the running VM total for child pools while the inventory is built, so a tooltip
        /// can show it before the full tree is loaded.
        /// </summary>
        int NumVmNodesInChildRPs
        {
            get;
            set;
        }
    }
}
