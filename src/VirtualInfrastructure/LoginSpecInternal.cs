/*
 * Joins login, connection spec and connection info, adding two optional members.
 */
using VpxClient.SSPI;

namespace VirtualInfrastructure
{
	internal interface LoginSpecInternal : LoginSpec, ConnectionSpec, ConnectionInfo
	{
		[Optional]
		SimpleDataSource<string> AuthenticationTicketSource {get;set;}

		/// <summary>
		/// Nullable, so it can hold no SSPI credential package.
		/// </summary>
		[Optional]
		Credential.Package? SspiCredentialType {get;set;}	
	}
}
