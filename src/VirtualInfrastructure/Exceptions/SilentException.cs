using System;
using VirtualInfrastructure.Localization;

namespace VirtualInfrastructure.Exceptions
{
    /// <summary>
    /// Error whose title is always empty; the constructor taking only a cause also leaves the
    /// message empty.
    /// </summary>
    [Serializable()]
    public class SilentException : VIException
    {
        public SilentException(String msg)
            : base(msg)
        {
        }
        public SilentException(String msg, System.Exception exp)
            : base(msg, exp)
        {
        }        
        /// <summary>
        /// The message is deliberately empty so nothing user-readable is produced; the cause is
        /// still kept for logging.
        /// </summary>
        public SilentException(System.Exception exp)
            : base("", exp)
        {
        }
        /// <summary>
        /// Initializes a new instance of the SilentException class
        /// from serilized data. Used by binary serialization.
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected SilentException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
        public override string Title
        {
            get
            {
                return "";
            }
        }

    }
}
