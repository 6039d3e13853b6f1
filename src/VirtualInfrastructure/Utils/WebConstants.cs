namespace VirtualInfrastructure.Utils
{
    /// <summary>
    /// Enum of WebService constants.
    /// </summary>
    public static class WebConstants
    {
        /// <summary>
        /// String representation of the user-agent id field for virtual center
        /// client.
        /// </summary>
        public const string VICLIENT_USER_AGENT_NAME = "EvteTo VI Client/4.0.0";
    }
}
