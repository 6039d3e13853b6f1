/*
 * Serializable exception for operations refused for lack of permission, with a localized title
 * and, when only an inner exception is given, a localized default message.
 */
using System;
using VirtualInfrastructure.Localization;

namespace VirtualInfrastructure.Exceptions
{
    [Serializable()]
    public class NoPermissions : VIException
    {
        private static readonly String DEFAULT_MSG = Strings.Exceptions_NoPermission_Message;
 
        public NoPermissions(String msg)
            : base(msg)
        {
        }

        public NoPermissions(String msg, System.Exception exp)
            : base(msg, exp)
        {
        }
        
        /// <summary>
        /// Uses DEFAULT_MSG instead of the inner exception's message, unlike the single-exception
        /// constructors of ServerError and ConnectionError.
        /// </summary>
        public NoPermissions(System.Exception exp) :
            base(DEFAULT_MSG, exp) {}

      
        /// <summary>
		/// Initializes a new instance of the NoPermissions class
		/// from serilized data. Used by binary serialization.
		/// </summary>
		/// <param name="info">SerializationInfo</param>
		/// <param name="context">StreamingContext</param>
        protected NoPermissions(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Overrides the base Title with a fixed localized string.
        /// </summary>
        public override string Title
        {
            get
            {
                return Strings.Exceptions_NoPermission_Title;
            }
        }
    }
}
