/*
 * ConnectionError raised for a server the client cannot work with, carrying the server name both
 * in its message and in the ServerName field. The name is written for binary serialization under
 * the "ServerName" key, alongside the invocation info the base class writes.
 */
using System;
using System.Text;
using VirtualInfrastructure.Localization;


namespace VirtualInfrastructure.Exceptions
{
    [Serializable()]
    public class IncompatibleServer : ConnectionError
    {
        static readonly String MESSAGE = Strings.Exceptions_IncompatibleServer_Message;
               

        public readonly String ServerName;

        /// <summary>
        /// MESSAGE is a format string; serverName fills its {0}, and passing null as the inner
        /// exception leaves none.
        /// </summary>
        public IncompatibleServer(String serverName)
            :base(string.Format(MESSAGE, serverName), null)
        {
            this.ServerName = serverName;
        }
        public IncompatibleServer(String serverName, System.Exception exp)
            : base(string.Format(MESSAGE, serverName), exp)
        {
            this.ServerName = serverName;
        }
        /// <summary>
        /// Lets the caller supply its own format string, which receives serverName as {0}.
        /// </summary>
        public IncompatibleServer(String formatString, String serverName, System.Exception exp)
            : base(string.Format(formatString, serverName), exp)
        {
            this.ServerName = serverName;
        }
        /// <summary>
		/// Initializes a new instance of the IncompatibleServer class
		/// from serilized data. Used by binary serialization.
		/// </summary>
		/// <param name="info">SerializationInfo</param>
		/// <param name="context">StreamingContext</param>
		protected IncompatibleServer(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
			// The base constructor restores the message and invocation info first; only the name
			// is read here.
			this.ServerName = info.GetString("ServerName");
		}

		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter=true)]
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("ServerName", ServerName);	
		}
        
       
    }
}
