namespace VmomiSupport.ManagedEntityServices
{

    /// <summary>
    /// Exposes internal state of the tags manager.
    /// </summary>
    internal interface TagsManagerInternal : ManagedEntityTagsManager
    {
        /// <summary>
        /// Service the tags manager works against.
        /// </summary>
        Service Service
        {
            get;
            set;
        }

        /// <summary>
        /// Lets the tags manager be turned off without discarding it.
        /// </summary>
        bool Enabled
        {
            get;
            set;
        }
    }
}
