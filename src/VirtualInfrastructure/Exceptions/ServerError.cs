/*
 * Serializable exception for errors reported by the server, carrying a fixed localized title; the
 * message and inner exception come from the caller.
 */
using System;
using VirtualInfrastructure.Localization;

namespace VirtualInfrastructure.Exceptions
{
    [Serializable()]
    public class ServerError : VIException
    {
        /// <summary>
        /// Read once when the type is initialized, so later changes to the UI culture do not change
        /// this title.
        /// </summary>
        static String TITLE = Strings.Exceptions_ServerError_Title;

        public ServerError(String msg)
            : base(msg)
        {
        }
        public ServerError(String msg, System.Exception exp)
            : base(msg, exp)
        {
        }        
        /// <summary>
        /// Takes its message from exp, so exp must not be null.
        /// </summary>
        public ServerError(System.Exception exp)
            : base(exp.Message, exp)
        {
        }
        
        /// <summary>
        /// Initializes a new instance of the ServerError class
        /// from serilized data. Used by binary serialization.
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected ServerError(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
        public override string Title
        {
            get
            {
                return TITLE;
            }
        }

    }
}
