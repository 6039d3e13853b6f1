/*
 * Redeclares the service-event members so internal code can set the service, event type and error;
 * the message stays read-only.
 */
using System;
using VirtualInfrastructure;

namespace VmomiSupport.Services
{
	/// <summary>
	/// Defines a service event. 
	/// </summary>
	internal interface ServiceEventArgsInternal : ServiceEventArgs
	{
		[Optional]new String Message {get;}
		new Service Service {get;set;}
		new ServiceEventType EventType {get;set;}
		[Optional]new Exception Error {get;set;}
	}
}
