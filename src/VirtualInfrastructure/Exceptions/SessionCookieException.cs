/*
 * Serializable exception for problems with the session cookie, built like ServerError: a
 * caller-supplied message and a fixed localized title.
 */
using System;
using VirtualInfrastructure.Localization;

namespace VirtualInfrastructure.Exceptions
{
    [Serializable()]
    public class SessionCookieException : VIException
    {

        /// <summary>
        /// Resolved once at type initialization, so the title keeps the culture in effect at that
        /// moment.
        /// </summary>
        static String TITLE = Strings.Exceptions_SessionCookieException_Title;

        public SessionCookieException(String msg)
            : base(msg)
        {
        }
        public SessionCookieException(String msg, System.Exception exp)
            : base(msg, exp)
        {
        }
        /// <summary>
        /// Copies exp.Message as its own message; exp must be non-null, since it is dereferenced
        /// before the base constructor runs.
        /// </summary>
        public SessionCookieException(System.Exception exp)
            : base(exp.Message, exp)
        {
        }
        /// <summary>
        /// Initializes a new instance of the SessionCookieException class
        /// from serilized data. Used by binary serialization.
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected SessionCookieException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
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
