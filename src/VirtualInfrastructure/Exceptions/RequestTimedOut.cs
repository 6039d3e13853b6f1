using System;
using VirtualInfrastructure.Localization;

namespace VirtualInfrastructure.Exceptions
{
    /// <summary>
    /// Timeout variant of ConnectionError, produced by ToConnectionError for a Timeout status.
    /// </summary>
    [Serializable()]
    public class RequestTimedOut : ConnectionError
    {
        /// <summary>
        /// Read once at type load, like the other default messages; culture changes later do not
        /// alter it.
        /// </summary>
        private static String DEFAULT_MSG = Strings.Exceptions_RequestTimedOut_Message;
                       
        public RequestTimedOut() : base(DEFAULT_MSG) {}
        public RequestTimedOut(String msg)
            : base(msg)
        {
        }
        public RequestTimedOut(String msg, System.Exception exp)
            : base(msg, exp)
        {
        }
        public RequestTimedOut(System.Exception exp)
            :base(DEFAULT_MSG, exp) {}

        /// <summary>
        /// Initializes a new instance of the RequestTimedOut class
        /// from serilized data. Used by binary serialization.
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected RequestTimedOut(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
