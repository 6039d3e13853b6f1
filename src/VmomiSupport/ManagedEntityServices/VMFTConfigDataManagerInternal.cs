namespace VmomiSupport.ManagedEntityServices
{

    /// <summary>
    /// Exposes internal operations of the VMFTConfigDataManager.
    /// </summary>
    internal interface VMFTConfigDataManagerInternal : VMFTConfigDataManager
    {
        /// <summary>
        /// Service the fault-tolerance data is read from.
        /// </summary>
        Service Service
        {
            get;
            set;
        }

        /// <summary>
        /// Lets the manager be turned off without discarding it.
        /// </summary>
        bool Enabled
        {
            get;
            set;
        }
    }
}
