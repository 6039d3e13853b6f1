namespace VmomiSupport.Permissions
{
    using Vmomi.Event;

    /// <summary>
    /// Exposes internal operations of permissions manager. 
    /// </summary>
    internal interface ManagerInternal : PermissionsManager2
    {
        /// <summary>
        /// Service the permissions manager works against.
        /// </summary>
        Service Service
        {
            get;
            set;
        }
    }
}
