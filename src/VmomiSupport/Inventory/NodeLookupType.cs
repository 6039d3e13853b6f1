namespace VmomiSupport.Inventory
{
    /// <summary>
    /// Defines the type of lookup to do in the cache.
    /// </summary>
    internal enum NodeLookupType
    {
        /// <summary>
        /// Information about the entity is expected to be available in the cache
        /// if not, the views will be created for the cache.
        /// </summary>
        IfAvailable,

        /// <summary>
        /// Retrieve information about the entity from the server, if this information
        /// is not available in the cache. This will pull information about the entity
        /// current state, potentially blocking on VC to respond, in progress tasks
        /// usually takes time to complete this is where the current state will differ
        /// from the state when the entity was added to cache.
        /// </summary>
        RetrieveIfNotLocal
    }
}
