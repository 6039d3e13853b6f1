/*
 * Internal SOAP transport contract: connection setup and teardown, keepalive and physical ping,
 * invocation blocking, a method-invoked event, and access to managed-object proxies, session
 * cookie and type conversion.
 */
using System;
using System.Net;
using Vmomi.Core;
using VmomiSupport;
using VmomiSupport.Services;

namespace VirtualInfrastructure
{
	/// <summary>
	/// The SOAP transport manager
	/// </summary>
	internal interface TransportInternal : Transport, IDisposable
	{
		ServiceInternal Service {get;}

		Boolean BlockInvokes { get; set; }
		void EstablishConnection(ConnectionSpec cnxSpec);
		void TerminateConnection();
		void StartSessionKeepalive();
		void StartPhysicalPing();
		void Reinitialize();
		bool ConnectionExists {get;}
		PropertyCollector PropertyCollector { get; set; }
		/// <summary>
		/// Listeners have the InvocationListener shape declared below.
		/// </summary>
		event InvocationListener MethodInvoked;
		ManagedObjectMap ManagedObjectMap {get;}
		/// <summary>
		/// Makes the proxy for a managed object's guid.
		/// </summary>
		ManagedObject ConstructMO(string guid);
		Utils.Diagnostics VIDebug {get;}
		Utils.Logger Log {get;}
		Cookie SessionCookie {get;}
		TypeDomainConverter TypeDomainConverter {get;}
	}

	/// <summary>
	/// Takes the invocation together with a ServerRequest.Activity value, Begin or End.
	/// </summary>
	public delegate void InvocationListener(Invocation mi, 
		Events.ServerRequest.Activity e);
}
