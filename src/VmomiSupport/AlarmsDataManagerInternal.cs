namespace VmomiSupport
{
    /// <summary>
    /// Exposes internal APIs of AlarmsDataManager.
    /// </summary>
    public interface AlarmsDataManagerInternal : AlarmDataManager
    {
        /// <summary>
        /// Gets/Sets the high level Service reference.
        /// </summary>
        Service Service
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or Sets the Enabled state.
        /// </summary>
        bool Enabled
        {
            get;
            set;
        }
    }
}
