using System;
using System.Collections.Generic;
using System.Xml;
using VirtualInfrastructure;
using VmomiSupport;

namespace VmomiSupport.Services
{
	/// <summary>
	/// A service represents a VC entity or plugin (extension) that provides
	/// a WSDL end point.
	/// </summary>
	internal interface ServiceInternal : Service, IDisposable
	{
		/// <summary>
		/// Redeclared as internal types; the new members hide the public ones of the same name.
		/// </summary>
		[Optional] new String ServerUuid {get;}
		new LoginSpecInternal ConnectionInfo {get;} // from Service
		[Optional] new InventoryDataInternal Inventory {get;}
		new ClientSpec ClientSpec {get;}
		TransportInternal Transport {get;} // from Service
		/// <summary>
		/// Passes the event to the client on the SyncContext set below.
		/// </summary>
		void NotifyClient(ServiceEventArgsInternal args);
		void Ping();
		System.Threading.SynchronizationContext SyncContext {set; get;}
		/// <summary>
		/// Headers from all parties merged into one set for outgoing SOAP calls.
		/// </summary>
		Dictionary<string, XmlNode> MakeCombinedHeaders();
		/// <summary>
		/// A null timeout sets no per-type value for that type.
		/// </summary>
		void SetTimeoutForVmodlType(Type type, int? timeoutSecs);
		int GetTimeoutForMethod(MethodName methodName, bool isAsync);
		/// <summary>
		/// Lets single methods be left out of request logging.
		/// </summary>
		bool IsLoggingofRequestDisabled(MethodName methodName);

		Vmomi.InternalServiceInstanceContent InternalContent {get;}

		/// <summary>
		/// Null when the service is not part of a group.
		/// </summary>
		[Optional] MultiServiceGroupInternal MultiServiceGroup {get; set;}
	}
}
