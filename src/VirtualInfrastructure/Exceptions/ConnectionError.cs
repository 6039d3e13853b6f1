/*
 * Serializable exception for failures while talking to a server over the network, with subclasses
 * for protocol errors and timeouts. ToConnectionError turns a WebException into one of them: the
 * WebException's status picks the subclass, ExceptionLocalizer builds the message, and the running
 * MethodInvocation is attached through SetInvocation. The WebExceptionStatus and SocketError
 * properties walk the InnerException chain, so callers can read the network cause however deeply
 * it is wrapped. The invocation info is stored for binary serialization under the key "_mi".
 */
using System;
using VirtualInfrastructure.Localization;
using System.Net;
using System.Net.Sockets;


namespace VirtualInfrastructure.Exceptions
{
    [Serializable()]
    public class ConnectionError : VIException
    {

        /// <summary>
        /// Null until SetInvocation runs; the public constructors leave it unset.
        /// </summary>
        private MethodInvocationInfo _mi = null;
        public MethodInvocationInfo InvocationInfo
        {
            get { return _mi; }
        }
        internal void SetInvocation(MethodInvocation mi)
        {
            _mi = MethodInvocationInfoImpl.Create(mi);
        }

        private static readonly String DEFAULT_MSG = Strings.Exceptions_ConnectionError_UnknownMessage; 
        public ConnectionError() : base(DEFAULT_MSG) {}
        /// <summary>
		/// Initializes a new instance of the ConnectionError class
		/// from serilized data. Used by binary serialization.
		/// </summary>
		/// <param name="info">SerializationInfo</param>
		/// <param name="context">StreamingContext</param>
		protected ConnectionError(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
			// Must read the same "_mi" key that GetObjectData writes.
			_mi = (MethodInvocationInfo) info.GetValue ("_mi", typeof(MethodInvocationInfo));
		}

		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter=true)]
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue ("_mi", _mi);	
		}


        public ConnectionError(String msg)
            : base(msg)
        {
        }

        public ConnectionError(String msg, System.Exception exp)
            : base(msg, exp)
        {
        }

        /// <summary>
        /// Reads exp.Message before the base constructor runs, so exp must not be null.
        /// </summary>
        public ConnectionError(System.Exception exp)
            : base(exp.Message, exp)
        {
        }
        /// <summary>
        /// Find the status of the first WebException in the
        /// exception chain. 
        /// </summary>
        public WebExceptionStatus WebExceptionStatus
        {
            get
            {
                return FindWebExceptionStatus(this);
            }
        }
        
        /// <summary>
        /// Checks e, then recurses into InnerException; Success is returned both when no
        /// WebException is found and when one reports Success. For a ConnectionError wrapping a
        /// Timeout WebException, the first call finds no WebException and the second returns
        /// Timeout.
        /// </summary>
        private WebExceptionStatus FindWebExceptionStatus(System.Exception e)
        {
            if (e is WebException) {
                return (e as WebException).Status;
            }
            if (e.InnerException != null) {
                return FindWebExceptionStatus(e.InnerException);    
            }
            return WebExceptionStatus.Success;
        }

        /// <summary>
        /// Find the error code of the first SocketException in the
        /// exception chain. 
        /// </summary>
        public SocketError SocketError
        {
            get
            {
                return FindSocketException(this);
            }
        }

        /// <summary>
        /// Same walk for SocketException; SocketError.Success also means none was found.
        /// </summary>
        private SocketError FindSocketException(System.Exception e)
        {
            if (e is SocketException) {
                return (e as SocketException).SocketErrorCode;
            }
            if (e.InnerException != null) {
                return FindSocketException(e.InnerException);    
            }
            return SocketError.Success;
        }

        
        public static ConnectionError ToConnectionError(System.Net.WebException we, MethodInvocation mi)
        {
        
           ConnectionError ce;
           String errorPrefix = ExceptionLocalizer.ToRequestFailedString(we);

            // ProtocolError and ServerProtocolViolation map to ProtocolError, Timeout to
            // RequestTimedOut, and all other statuses to a plain ConnectionError, each wrapping
            // the WebException.
            switch (we.Status) {
                case WebExceptionStatus.ProtocolError:
                case WebExceptionStatus.ServerProtocolViolation:
                    ce = new ProtocolError(errorPrefix, we);
                    break;
                case WebExceptionStatus.Timeout:
                    ce = new RequestTimedOut(errorPrefix, we);
                    break;
                default:
                    ce = new ConnectionError(errorPrefix, we);
                    break;
            }
           // Applies to whichever subclass was built, so InvocationInfo is set on every result.
           ce.SetInvocation(mi);
           return ce; 
        }

        public override string Title
        {
            get
            {
                return Strings.Exceptions_ConnectionError_Title;
            }
        }
    }
}
