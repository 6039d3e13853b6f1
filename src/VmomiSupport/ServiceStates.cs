namespace VmomiSupport
{
    using System;
    
    /// <summary>
    /// Flags, so several states can hold at once, for example LoggedIn with RestoringConnection is
    /// 0x02 | 0x10 = 0x12; keep values as distinct powers of two.
    /// </summary>
    [Flags]
    internal enum ServiceStates
    {
        /// <summary>
        /// This is a fake value. A service is always in the connected state.
        /// Changes in the connection state is observed by changes in the
        /// <see cref="LoggedIn"/> and <see cref="ReLoggingIn"/> states.
        /// </summary>
        ConnectionEstablished = 0x01,

        /// <summary>
        /// Indicates that the service is logged in.
        /// </summary>
        LoggedIn              = 0x02,

        /// <summary>
        /// Indicates that the service is trying to log in.
        /// </summary>
        ReLoggingIn           = 0x04,

        /// <summary>
        /// Set while the connection is down; expect RestoringConnection to follow.
        /// </summary>
        ConnectionDropped     = 0x08,

        RestoringConnection   = 0x10,

        /// <summary>
        /// Marks a logout in progress.
        /// </summary>
        LoggingOut            = 0x20
    }
}
