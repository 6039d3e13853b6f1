using System;
using VirtualInfrastructure.Localization;


namespace VirtualInfrastructure.Exceptions
{
   /// <summary>
   /// Certificate or name check failure. It derives directly from System.Exception, so handlers
   /// catching VIException or ConnectionError will not see it.
   /// </summary>
   [Serializable()]
    public class SSLSecurityException : System.Exception
     {
       public SSLSecurityException() : base(Strings.SSLSecurityException_Message) {}
       public SSLSecurityException(String msg) : base(msg) {}
       public SSLSecurityException(String msg, System.Exception exp): base(msg, exp) {}
       /// <summary>
       /// Keeps the cause while still showing the standard certificate message.
       /// </summary>
       public SSLSecurityException(System.Exception exp): base(Strings.SSLSecurityException_Message, exp) {}
       
       /// <summary>
        /// Initializes a new instance of the SSLSecurityException class
        /// from serilized data. Used by binary serialization.
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected SSLSecurityException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
    
}
