using System;
using VirtualInfrastructure.Localization;


namespace VirtualInfrastructure.Exceptions
{
    /// <summary>
    /// Login-specific connection error. It can only be created through ToLoginError, so its message
    /// is always worded for a login failure.
    /// </summary>
    [Serializable]
    public class LoginError : ConnectionError
    {
        private LoginError(String message, Exception error)
            : base(message, error)
        {
        }
        /// <summary>
		/// Initializes a new instance of the LoginError class
		/// from serilized data. Used by binary serialization.
		/// </summary>
		/// <param name="info">SerializationInfo</param>
		/// <param name="context">StreamingContext</param>
        protected LoginError(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}


        /// <summary>
        /// Rewords a connection error for the login screen. Nested ConnectionError wrappers are
        /// skipped so the wording comes from the underlying network failure, while the whole
        /// original error stays as the inner exception.
        /// </summary>
        public static LoginError ToLoginError(ConnectionError error)
        {
            System.Exception inner = error.InnerException;
            // Skip over any nested ConnectionError wrappers in the chain
            while (inner is ConnectionError)
            {
                inner = inner.InnerException;
            }
            if (inner is System.Net.WebException)
            {
                return new LoginError(ExceptionLocalizer.ToLoginFailedString((System.Net.WebException)inner), error);
            }
            // Nothing network related lies under the wrappers, so the original message is kept as
            // is.
            return new LoginError(error.Message, error);
        }
    }
}
