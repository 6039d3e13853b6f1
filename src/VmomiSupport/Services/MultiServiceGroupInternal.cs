using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using Vmom = Vmomi.ServiceDirectory;

namespace VmomiSupport.Services
{
	/// <summary>
	/// Provides services for one or more VC servers.
	/// </summary>
	internal interface MultiServiceGroupInternal : MultiServiceGroup2, IDisposable
	{
		ClientSpec ClientSpec {get; set;}
		/// <summary>
		/// The VC service the group was started from.
		/// </summary>
		VcServiceInternal StartupService {get;set;}
		/// <summary>
		/// Services from the last login, kept apart from ServicesByUuid, which reflects current
		/// membership.
		/// </summary>
		ServiceInternal[] ParticipatingServices {get; set;} // participated in at least last login

		/// <summary>
		/// Keyed by server UUID, so two services sharing one UUID cannot both be held.
		/// </summary>
		ReadOnlyMap<string, ServiceInternal> ServicesByUuid		{get;}

		void AddService(ServiceInternal service);
		void RemoveService(ServiceInternal service);		

		Vmom.ServiceEndpointArray VimServiceEndpoints {get; set;}

		// a workaround for failover cycling when we login.  
		// we call MultiserviceGroup.Startup during Login and it in turn 
		// calls Service.Startup for each service and each call invokes 
		// this event (as NETWORCK_RESTORED) as a result of which MR restarts cycling
		// if we set this property with MultiserviceGroup.Startup would ignore 
		// this event. And we do this in Login.
		ServiceInternal[] DisconnectedServicesDuringLogin {get;set;}
	}
}
