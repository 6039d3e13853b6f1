using System;
using static Vmomi.ServiceDirectory;
using VirtualInfrastructure;
using VmomiSupport.Services;

namespace VmomiSupport
{
	/// <summary>
	/// A service that represents an individual VC entity.
	/// </summary>
	internal interface VcServiceInternal : ServiceInternal, VcService, IDisposable
	{
		/// <summary>
		/// The VIM endpoints of this VC entity, set from the service directory.
		/// </summary>
		ServiceEndpoint[] VimEndpoints {get;set;}

		void InitVmomi(ErrorHandler callback);
		// auth dynamic data
		int AuthDPort {get;set;}
	}
}
