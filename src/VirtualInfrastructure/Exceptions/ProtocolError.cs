using System;
using VirtualInfrastructure.Localization;

namespace VirtualInfrastructure.Exceptions
{
    /// <summary>
    /// Failure at the client-server protocol level, produced by ToConnectionError for both
    /// ProtocolError and ServerProtocolViolation statuses.
    /// </summary>
    [Serializable()]
    public class ProtocolError : ConnectionError
    {

        /// <summary>
        /// Read once at type load, so the text follows the UI culture current when the type was
        /// first used.
        /// </summary>
        private static String DEFAULT_MSG = Strings.Exceptions_ProtocolError_Message;

        public ProtocolError() : base(DEFAULT_MSG) {}
         
        public ProtocolError(String msg)
            : base(msg)
        {
        }
        public ProtocolError(String msg, System.Exception exp)
            : base(msg, exp)
        {
        }
        public ProtocolError(System.Exception exp)
            :base(DEFAULT_MSG, exp) {}

        /// <summary>
        /// Initializes a new instance of the ProtocolError class
        /// from serilized data. Used by binary serialization.
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected ProtocolError(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

    }
}
