using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace VirtualInfrastructure.Events
{
	/// <summary>
	/// Summary description for ServerRequest.
	/// </summary>
	public abstract  class ServerRequest
	{
		/* EVENT NOTIFIERS */

		//does not expect any return type for "ON" event
		public delegate void NotificationHandler(Request r);
		//Notify Handlers event
		private static NotificationHandler windowNotify = null;
		//Notify Handlers event
		public static event NotificationHandler Handlers {
			// Adds and removes run under a lock on the type, since the members are static, so
			// concurrent subscribers never lose a handler to an interleaved delegate combine.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {
				windowNotify += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {
				windowNotify -= value;
			}
		}

		/// <summary>
		/// Handlers run synchronously on the caller's thread, in subscription order, and an
		/// exception from one stops the rest.
		/// </summary>
		internal static void NotifyClient(Request r) {
			// With no subscribers the field is null and the notice is dropped.
			if(windowNotify != null) {
				windowNotify(r);
			}
		}

		public enum Activity {Begin,End}

		// STATUS MESSAGES
		private const int LOGIN_COMPLETE = 41251;
		/// <summary>
		/// Private window message numbers, for use with SendMessage below.
		/// </summary>
		private const int VMTAB_COMPLETE = 41252;
		// DLLImports
		[DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr SendMessage(
			IntPtr hwnd, 
			uint Msg, 
			IntPtr wParam, 
			IntPtr lParam);

		/// <summary>
		/// A plain holder for one notice; the constructor stores the given lists as passed, and
		/// paramNames and paramValues are read pairwise by index.
		/// </summary>
		public class Request {
			public string description; // description of who sent this message
			/// <summary>
			/// The request is keyed by a DateTime rather than a counter, so a Begin and its End
			/// notice can share the same id.
			/// </summary>
			public DateTime id;
			public Activity activity;
			public DateTime timestamp;
			public ArrayList paramNames;
			public ArrayList paramValues;
			public MethodInvocation invocation;  

			/// <summary>
			/// Creates a new request object
			/// </summary>
			public Request(string desc, Activity activityType, DateTime requestId,
				DateTime requestTimestamp, ArrayList requestParamNames,
				ArrayList requestParamValues, MethodInvocation requestInvocation) {

				this.id = requestId;
				this.description = desc;
				this.activity = activityType;
				this.timestamp = requestTimestamp;
				this.paramNames = requestParamNames;
				this.paramValues = requestParamValues;
				this.invocation = requestInvocation;
			}
		}
	}
}
