namespace VmomiSupport
{
    using VirtualInfrastructure;
    using Vmomi.Alarm;

    /// <summary>
    /// Exposes the internal set of methods for the internal implementation of
    /// AlarmData.
    /// </summary>
    internal interface AlarmDataInternal : AlarmData
    {
        /// <summary>
        /// Gets or sets the AlarmInfo attribute.
        /// </summary>
        AlarmInfo AlarmInfo
        {
            // The alarm definition this data wraps.
            get;
            set;
        }

        /// <summary>
        /// Used to attach a listener.
        /// </summary>
        void AddListener(NotifyHandler<AlarmData> handler);

        /// <summary>
        /// Used to remove a listener.
        /// </summary>
        void RemoveListener(NotifyHandler<AlarmData> handler);

        /// <summary>
        /// Returns true if this instance of AlarmData has listeners attached
        /// false otherwise.
        /// </summary>
        bool HasListeners
        {
            // Lets callers tell whether anything is still listening before doing work for it.
            get;
        }
    }
}
