/*
 * Static factory and registry for services and their specs. The New methods create client,
 * connection and login specs and the different service kinds. The endpoint helpers match
 * service-directory endpoints to a service by protocol and instance UUID and turn them into
 * VimServerInfo records. GetService keeps a process-wide cache of ExtensionService instances keyed
 * by URL plus session cookie, and a private ServiceHandler drops each entry when its service
 * reports a logout.
 */
using System;
using System.Security;
using System.Net;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using VmomiSupport.Services;

using EvteTo.VimServices;
using EvteTo.VimServices.Search;

namespace VmomiSupport
{		
	/// <summary>
	/// Provides methods to create Services, determine number of Services exist
	/// and get at them in various ways.  If it is useful to keep track of your
	/// services globally in your client application, this is the place, but
	/// there is no requirement to use any of this global stuff unless you
	/// use it.
	/// </summary>
	/// <seealso cref="Service"/>
	/// <seealso cref="MultiServiceGroup"/>
	public class ServiceManager
	{
		#region Static Routines
		
		/// <summary>
		/// Create a ClientSpec object for passing to service constructors.
		/// </summary>
		/// <seealso cref="VirtualInfrastructure.ClientSpec"/>
		public static VirtualInfrastructure.ClientSpec NewClientSpec()
		{
			return new ClientSpecImpl();
		}
		
		/// <summary>
		/// Create a distinct copy of a ClientSpec.
		/// </summary>
		public static VirtualInfrastructure.ClientSpec NewClientSpec(VirtualInfrastructure.ClientSpec spec)
		{
			return new ClientSpecImpl(spec);
		}
		
		/// <summary>
		/// Create a ConnectionSpec object for passing to Service Connect method.
		/// </summary>
		/// <seealso cref="VirtualInfrastructure.ConnectionSpec"/>
		public static VirtualInfrastructure.ConnectionSpec NewConnectionSpec()
		{
			return new ConnectionSpecImpl();
		}
		
		/// <summary>
		/// Create a LoginSpec object for passing to Service Login method.
		/// </summary>
		/// <seealso cref="VirtualInfrastructure.LoginSpec"/>
		public static VirtualInfrastructure.LoginSpec NewLoginSpec()
		{
			return new LoginSpecImpl();
		}
		
		/// <summary>
		/// Stores a SecureString password in a login spec. A spec implementing LoginSpecInternal2
		/// takes it directly, while any other spec gets a managed string copy through Password,
		/// whose obsolete-member warning 618 is suppressed.
		/// </summary>
		public static void SetLoginSpecPassword(VirtualInfrastructure.LoginSpec spec, SecureString password)
		{
			if (spec == null)
				throw new ArgumentNullException("spec");
				
			LoginSpecInternal2 loginSpec = spec as LoginSpecInternal2;
			if (loginSpec != null)
			{
				loginSpec.SetPasswordSecure(password);
				return;
			}
			
			#pragma warning disable 618
			IntPtr pString = IntPtr.Zero;
			try
			{
				// The BSTR is unmanaged memory holding the plain text. The finally block zeroes
				// and frees it even if the copy throws, and the zero check skips the free when the
				// conversion itself failed.
				pString = Marshal.SecureStringToBSTR(password);
				spec.Password = Marshal.PtrToStringBSTR(pString);
			}
			finally
			{
				if (pString != IntPtr.Zero)
				{
					Marshal.ZeroFreeBSTR(pString);
				}
			}
			#pragma warning restore 618
		}
		
		/// <summary>
		/// Keeps only VMOMI-protocol endpoints and only the first endpoint per instance UUID. Three
		/// VMOMI endpoints with UUIDs a, b, a therefore give two results, for a and b, in input
		/// order.
		/// </summary>
		public static List<VimServerInfo> ToVimServerInfo(Vmomi.ServiceDirectory.ServiceEndpointArray endpoints)
		{
			Set<string> instanceIds = new Set<string>(endpoints.Count);
			string protocol = TypeOps.ServerGivenEnumName(Vmomi.ServiceDirectory.ServiceProtocol.VMOMI);
			List<VimServerInfo> solutions = new List<VimServerInfo>();
			foreach (Vmomi.ServiceDirectory.ServiceEndpoint endpoint in endpoints)
			{
				if (endpoint.Protocol != protocol)
					continue;
				if (instanceIds.Contains(endpoint.InstanceUuid))
					continue;
				instanceIds.Add(endpoint.InstanceUuid);
				VimServerSpec vsi = Utils.NewVimServerSpec();
				vsi.Name = endpoint.InstanceName;
				vsi.Uuid = endpoint.InstanceUuid;
				// System.Uri throws UriFormatException on an unparsable URL, which aborts the
				// whole conversion.
				vsi.Url = new System.Uri(endpoint.Url);
				solutions.Add(vsi);
			}
			
			return solutions;
		}
		
		public static VimServerInfo VimServerInfoFor(Service service)
		{
			Vmomi.ServiceDirectory.ServiceEndpoint endpoint = VimServiceEndpointFor(service);
			if (endpoint != null)
			{
				VimServerSpec vsi = Utils.NewVimServerSpec();
				vsi.Name = endpoint.InstanceName;
				vsi.Uuid = endpoint.InstanceUuid;
				vsi.Url = new System.Uri(endpoint.Url);
				return vsi;
			}
			
			return null;
		}
		
		/// <summary>
		/// Returns null for a service that is not ServiceInternal, has no group, or has no
		/// ServiceInstanceContent yet. Otherwise it returns the first group endpoint whose UUID
		/// equals the service's About.InstanceUuid.
		/// </summary>
		public static Vmomi.ServiceDirectory.ServiceEndpoint VimServiceEndpointFor(Service service)
		{
			ServiceInternal si = service as ServiceInternal;
			if (si == null || si.MultiServiceGroup == null)
			{
				return null;
			}
						
			Vmomi.ServiceDirectory.ServiceEndpointArray endpoints = si.MultiServiceGroup.VimServiceEndpoints;
			if (endpoints != null)
			{
				foreach (Vmomi.ServiceDirectory.ServiceEndpoint endpoint in endpoints)
				{
					if (service.ServiceInstanceContent != null && endpoint.InstanceUuid == service.ServiceInstanceContent.About.InstanceUuid)
					{
						return endpoint;
					}
				}
			}
			
			return null;
		}
		
		public static MultiServiceGroup MultiServiceGroupFor(Service service)
		{
			return service == null ? null : service.MultiServiceGroup;
		}
		
		/// <summary>
		/// Groups are searched in list order and the first non-null hit wins, so a UUID present in
		/// two groups resolves to the earlier group's service.
		/// </summary>
		public static Service ServiceByUuid(string uuid)
		{			
			foreach (MultiServiceGroupInternal lt in ServiceGroups)
			{
				Service service = lt.ServicesByUuid[uuid];
				if (service != null)
					return service;
			}
			
			return null;
		}
		
		public static VcService NewVcService(VirtualInfrastructure.ClientSpec clientSpec)
		{
			return new VcServiceImpl(clientSpec);
		}
		
		public static VcService NewVcService(VirtualInfrastructure.ClientSpec clientSpec, bool waitForTopology)
		{
			return new VcServiceImpl(clientSpec, waitForTopology);
		}
		
		public static VcService NewPrivateVcService(VirtualInfrastructure.ClientSpec clientSpec, bool waitForTopology)
		{
			return new VcServiceImpl(clientSpec, waitForTopology) {NoVimServiceManagerEntry = true};
		}
		
		public static Service NewExtensionService(VirtualInfrastructure.ClientSpec clientSpec)
		{
			return new ExtensionService(clientSpec);
		}
		
		public static Service NewExtensionService(VirtualInfrastructure.ClientSpec clientSpec, object auxData)
		{
			return new ExtensionService(clientSpec, auxData);
		}
		
		public static UserPreferences NewUserPreferences(NamedStringRepository repository)
		{
			return new VmomiSupport.Persistence.UserPreferencesImpl(repository);
		}
		
		/// <summary>
		/// Among webserver endpoints, one whose InstanceName contains the service's instance UUID
		/// wins at once; failing that, the last one whose InstanceUuid matches is kept. With a UUID
		/// match first and a name match second, the name match is returned; with two UUID matches,
		/// the second is.
		/// </summary>
		public static Vmomi.ServiceDirectory.ServiceEndpoint WebServiceEndpointFor(VcService service)
		{
			Vmomi.ServiceDirectory.ServiceEndpoint[] endpoints = service.VimEndpoints;
			string protocol = TypeOps.ServerGivenEnumName(Vmomi.ServiceDirectory.ServiceProtocol.webserver);
			Vmomi.ServiceDirectory.ServiceEndpoint endpoint = null;
			foreach (Vmomi.ServiceDirectory.ServiceEndpoint ep in endpoints)
			{
				if (ep.Protocol == protocol)
				{
					if (ep.InstanceName.Contains(service.ServiceInstanceContent.About.InstanceUuid))
					{
						endpoint = ep;
						break;
					}
					else if (ep.InstanceUuid == service.ServiceInstanceContent.About.InstanceUuid)
					{
						endpoint = ep;
					}
				}
			}
			return endpoint;
		}
		
		public static string WebServiceUrlFor(Service service)
		{
			if (!(service is VcService))
			{
				return null;
			}
			
			VcService vcService = (VcService)service;
			Vmomi.ServiceDirectory.ServiceEndpoint endpoint = WebServiceEndpointFor(vcService);
			if (endpoint != null)
			{
				return endpoint.Url;
			}
			
			return null;
		}
		
		/// <summary>
		/// Both arguments are required. Returns the cached ExtensionService for this URL and cookie
		/// when there is one; otherwise it connects a new one, registers a ServiceHandler to evict
		/// it on logout, and caches it.
		/// </summary>
		public static Service GetService(Uri url, Cookie cookie)
		{
			if (url == null)
				throw new ArgumentNullException("url");
			if (cookie == null)
				throw new ArgumentNullException("cookie");
				
			VirtualInfrastructure.ClientSpec clientSpec = NewClientSpec();
			clientSpec.InformalServerName = url.Host;
			clientSpec.SoapServiceInfo = new VirtualInfrastructure.Soap.SoapServiceInfo(null);
			
			// pick an informal name for logging service
			string name = url.Host;
			// A host of 12 characters keeps only its last 8 for the logger name, while hosts of 8
			// characters or fewer are used whole.
			if (name.Length > 8)
			{
				name = name.Substring(name.Length - 8);
			}
			clientSpec.Log = new Logger(name);
										
			ConnectionSpec connSpec = NewConnectionSpec();
			connSpec.Url = url;
			connSpec.Cookie = cookie;
			
			// use a unique name
			string serviceId = ToServiceId(connSpec.Url, connSpec.Cookie);
			// The key is the URL text followed directly by the cookie value, so a different
			// session cookie on the same server yields a separate cached service.
			ExtensionService service = _serviceMap[serviceId];
			if (service == null)
			{
				service = new ExtensionService(clientSpec);
				// The connection is made before caching, so if EstablishConnection throws, nothing
				// is stored and no handler is attached.
				service.EstablishConnection(connSpec);
				
				// The handler is not stored here; it stays reachable through the delegate it adds
				// to the service's EventListeners.
				new ServiceHandler(serviceId, service);
				_serviceMap[serviceId] = service;
			}
			
			return service;
		}
		
		private static string ToServiceId(Service service)
		{
			return ToServiceId(service.ConnectionInfo.Url, service.SessionCookie);
		}
		
		private static string ToServiceId(Uri uri, Cookie cookie)
		{
			return uri.ToString() + cookie.Value;
		}
		
		/// <summary>
		/// Ties one cached ExtensionService to its cache key. On logout it removes both its event
		/// subscription and the cache entry, and it ignores every other event type.
		/// </summary>
		private class ServiceHandler
		{
			private ExtensionService _service;
			private readonly string _id;
			
			public ServiceHandler(string id, ExtensionService service)
			{
				_id = id;
				_service = service;
				
				service.EventListeners += new NotifyHandler<ServiceEventArgs>(Service_Event);
			}
			
			private void Service_Event(ServiceEventArgs args)
			{
				if (args.EventType == ServiceEventType.LoggedOut)
				{
					// A new delegate over the same target and method compares equal to the one
					// added, so this unsubscribes the original handler.
					_service.EventListeners -= new NotifyHandler<ServiceEventArgs>(Service_Event);
					_serviceMap.Remove(_id);
					_service = null;
					return;
				}	
			}
		}
		
		/// <summary>
		/// Process-wide cache shared by GetService and ServiceHandler, keyed by the output of
		/// ToServiceId.
		/// </summary>
		private static Map<string, ExtensionService> _serviceMap = new Map<string, ExtensionService>();
		
		/// <summary>
		/// Only an ExtensionService accepts a UUID, and a null or empty value throws. Repeating the
		/// value already set is accepted without error.
		/// </summary>
		public static void SetServiceUUID(Service service, string uuid)
		{
			if (service == null)
				throw new ArgumentNullException("service");
			if (string.IsNullOrEmpty(uuid))
				throw new ArgumentException();
				
			ExtensionService extensionService = service as ExtensionService;
			if (extensionService == null)
				throw new InvalidOperationException();
			
			// even though it's setting, only allow setting once for a given server object
			if (extensionService.ServerUuid != null && extensionService.ServerUuid != uuid)
			{
				throw new InvalidOperationException();
			}
						
			extensionService.ServerUuid = uuid;
		}
		
		/// <summary>
		/// Shared, process-wide list that ServiceByUuid searches; it starts with capacity for one
		/// group.
		/// </summary>
		internal static System.Collections.Generic.List<MultiServiceGroupInternal> ServiceGroups =
			new System.Collections.Generic.List<MultiServiceGroupInternal>(1);
		
		#endregion
	}
}
