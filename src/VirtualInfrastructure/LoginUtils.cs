/*
 * Connects a login to every other server listed in the startup service's service directory,
 * loading a matching VI assembly for each peer through reflection. ConnectToPeerServers gets the
 * endpoints from RetrieveServiceEndpoints, which caches them on the MultiServiceGroup, and groups
 * them by instance UUID. For each distinct VMOMI URL that is not the startup server, it creates a
 * service, copies the login spec with a ticket source, logs in and starts Vmomi. Services that log
 * in join the group's participating services and failures are listed as disconnected. All failures
 * other than InvalidLogin are then combined into one MultiException. SoapServiceInfo objects are
 * cached per loaded assembly in a static map and reused by later services.
 */
using System;
using System.Net;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;
using Vmomi;
using Vmomi.Fault;
using VirtualInfrastructure;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Soap;
using VirtualInfrastructure.Utils;
using VmomiSupport;
using VmomiSupport.Services;
using Strings = VmomiSupport.Strings;
using ServiceEndpoint = Vmomi.ServiceDirectory.ServiceEndpoint;
using ServiceEndpointArray = Vmomi.ServiceDirectory.ServiceEndpointArray;
using ServiceProtocol = Vmomi.ServiceDirectory.ServiceProtocol;

namespace VirtualInfrastructure
{
   public class LoginUtils
   {
      /// <summary>
      /// Pairs a failure with the login spec used, so that the error message can name the
      /// endpoint's host.
      /// </summary>
      private class LoginErrorInfo
      {
         internal Exception Error;

         internal LoginSpecInternal LoginSpec;

         internal LoginErrorInfo(Exception error, LoginSpecInternal loginSpec)
         {
            Error = error;
            LoginSpec = loginSpec;
         }
      }

      /// <summary>
      /// One SoapServiceInfo per loaded VI assembly, reused by every service created from that
      /// assembly.
      /// </summary>
      private static Dictionary<Assembly, ISoapServiceInfo>
         _assemblyToSoapServiceInfoMap =
            new Dictionary<Assembly, ISoapServiceInfo>();

      internal static void ConnectToPeerServers(VcServiceInternal service,
         LoginSpecInternal loginSpec)
      {
         MultiServiceGroupInternal multiSvcGroup = 
            service.MultiServiceGroup;
         List<ServiceInternal> services = 
            new List<ServiceInternal>();
         List<ServiceInternal> disconnectedServices = 
            new List<ServiceInternal>();
         // The startup service always counts as participating, even if every peer fails.
         services.Add(service);
         string serverProtocol = TypeOps.ServerGivenEnumName(
            ServiceProtocol.VMOMI);
         SessionManager sessionMgr = 
            service.ServiceInstanceContent.SessionManager;
         ServiceEndpointArray serviceEndpoints = RetrieveServiceEndpoints(
            service, false, null);
         Map<string, List<ServiceEndpoint>>
            endpointsByInstanceUuid = ToEndpointsByInstanceUuid(
               serviceEndpoints);
         List<LoginErrorInfo> errors = new List<LoginErrorInfo>();
         Set<string> processedUrls = new Set<string>(
            serviceEndpoints.Count);
         foreach (ServiceEndpoint endpoint in serviceEndpoints) {
            // Endpoints for other protocols are skipped, and so is any URL already handled, so
            // each VMOMI server is visited once.
            if ((endpoint.Protocol != serverProtocol) ||
                  processedUrls.Contains(endpoint.Url)) {
               continue;
            }
            processedUrls.Add(endpoint.Url);
            string instanceUuid = endpoint.InstanceUuid;
            Uri url = new Uri(endpoint.Url);
            // The startup server's own entry only fills in its VimEndpoints and InstanceName. It
            // is not logged into again.
            if (RepresentSameServer(endpoint, service)) {
               service.VimEndpoints = endpointsByInstanceUuid[instanceUuid].
                  ToArray();
               service.InstanceName = endpoint.InstanceName;
               continue;
            }
            Assembly viAssembly = null;
            LoginSpecInternal endpointLoginSpec = null;
            VcServiceInternal peerService = null;
            try {
               peerService = CreateNewService(endpoint.Url,
                  service.ClientSpec, false, out viAssembly)
                     as VcServiceInternal;
            } catch (Exception e) {
               Log.Trace(e);
            }
            // A failed or null creation is still reported. The spec is copied here with this
            // assembly's LoginSpecImpl, because none came from the peer's assembly, and is used
            // only to name the host.
            if (peerService == null) {
               endpointLoginSpec = new LoginSpecImpl(loginSpec);
               endpointLoginSpec.Url = url;
               Exception error = new Exception("Cannot create Vc Service " +
                  "instance from its respective VI.dll.");
               errors.Add(new LoginErrorInfo(error, endpointLoginSpec));
               continue;
            }
            /*
             *  The service must have its internal sync context
             *  registered in order for the Login call to work.
             */
            peerService.SyncContext = service.SyncContext;
            peerService.MultiServiceGroup = multiSvcGroup;
            peerService.VimEndpoints = endpointsByInstanceUuid[instanceUuid].
               ToArray();
            peerService.InstanceName = endpoint.InstanceName;
            // The spec is built from the peer's own assembly rather than this one, then pointed at
            // the endpoint's URL.
            endpointLoginSpec = CreateInstance<LoginSpecInternal>(
               viAssembly, "VirtualInfrastructure.LoginSpecImpl",
               new object[] { loginSpec });
            endpointLoginSpec.Url = url;
            // Without an SSPI credential type, the peer authenticates with tickets from the
            // startup session's SessionManager for this endpoint's key.
            if (!loginSpec.SspiCredentialType.HasValue) {
               endpointLoginSpec.AuthenticationTicketSource =
                  new AuthenticationTicketSource(sessionMgr, endpoint.Key);
            }
            try {
               peerService.Login(endpointLoginSpec);
            } catch (Exception e) {
               // A peer whose login fails is listed as disconnected and is neither initialised nor
               // added to the participants.
               errors.Add(new LoginErrorInfo(e, endpointLoginSpec));
               disconnectedServices.Add(peerService);
               continue;
            }
            // A null callback means no one waits for this peer's Vmomi initialization.
            peerService.InitVmomi(null);
            services.Add(peerService);
         }
         // The group is updated before any error is thrown, so the peers that connected stay
         // usable when some others failed.
         multiSvcGroup.DisconnectedServicesDuringLogin =
            disconnectedServices.ToArray();
         multiSvcGroup.ParticipatingServices = services.ToArray();
         foreach (LoginErrorInfo error in errors) {
            Log.Trace("Connect to Peer: " +
               error.LoginSpec.Url.ToString(), error.Error);
         }
         MultiException multiConnectionError = ToMultiConnectionError(
            errors);
         if (multiConnectionError != null) {
            throw multiConnectionError;
         }
      }

      public static VcService CreateNewService(string serviceUrl,
         ClientSpec clientSpec, bool waitForTopology,
         out Assembly viAssembly)
      {
         // With no matching assembly there is no service to create, and null is returned.
         viAssembly = LoadMatchingVI(serviceUrl);
         if (viAssembly == null) {
            return null;
         }
         ClientSpec newClientSpec =
            ServiceManager.NewClientSpec(clientSpec);
         // Reuses the SoapServiceInfo cached for this assembly. Otherwise it creates one from the
         // assembly's own SoapServiceInfo type and caches it.
         if (_assemblyToSoapServiceInfoMap.ContainsKey(viAssembly)) {
            newClientSpec.SoapServiceInfo =
               _assemblyToSoapServiceInfoMap[viAssembly];
         } else {
            newClientSpec.SoapServiceInfo = CreateInstance<ISoapServiceInfo>(
               viAssembly, "VirtualInfrastructure.Soap.SoapServiceInfo", new
                  object[] { null });
            _assemblyToSoapServiceInfoMap.Add(viAssembly,
               newClientSpec.SoapServiceInfo);
         }
         string classString = "VmomiSupport.VcServiceImpl";
         VcService service;
         // First tries the constructor that takes the waitForTopology flag. On any exception it
         // retries with only the client spec, for assemblies whose VcServiceImpl lacks that
         // overload.
         try {
            service = CreateInstance<VcServiceInternal>(viAssembly,
               classString, new object[] { newClientSpec,
                  waitForTopology });
         } catch {
            service = CreateInstance<VcServiceInternal>(viAssembly,
               classString, new object[] { newClientSpec });
         }
         return service;
      }

      public static Assembly LoadMatchingVI(string serviceUrl)
      {
         // The clients XML may be absent. A null path from DeploymentScout means no matching
         // assembly, and null is returned instead of loading one.
         string vimAssemblyPath = DeploymentScout.GetVIAssemblyPath(
            ClientsXml.FetchIfClientsXmlExists(serviceUrl));
         return vimAssemblyPath == null ? 
            null : Assembly.LoadFrom(vimAssemblyPath);
      }

      public static T CreateInstance<T>(Assembly assembly, string
         typeString, object[] parameters)
      {
         // Looks up the type by name ignoring case and picks a constructor that matches the
         // argument list. A type that is not found gives null, and a type of another kind fails
         // the cast.
         return (T)assembly.CreateInstance(typeString, true,
            BindingFlags.CreateInstance, null, parameters, null, null);
      }

      private static MultiException ToMultiConnectionError(
         List<LoginErrorInfo> errors)
      {
         // Returns null for no errors, and also when every error is an InvalidLogin, because those
         // are left out of both the message and OriginalErrors.
         if (errors == null || errors.Count == 0) {
            return null;
         }
         List<string> messages = new List<string>(errors.Count);
         // The header already ends with a newline. Joining with NewLine plus four spaces therefore
         // gives, for two failed hosts A and B, the header, a blank line, "    msgA", then "
         // msgB".
         messages.Add(Strings.MultiVC_PeerServerIssues + Environment.
            NewLine);
         List<Exception> originalErrors = new List<Exception>(
            errors.Count);
         foreach (LoginErrorInfo info in errors) {
            Exception error = info.Error;
            if (error is InvalidLogin) {
               continue;
            }
            originalErrors.Add(error);
            string endpointHost = info.LoginSpec.Url.Host;
            // Chooses the message by error type: host not found, a web failure with its own text,
            // or otherwise an authentication failure for the host.
            if (error is HostCommunication) {
               messages.Add(string.Format(Strings.MultiVC_ServerNotFound,
                  endpointHost));
            } else if (error is ConnectionError &&
                  error.InnerException is WebException) {
               WebException webException =
                  (WebException)error.InnerException;
               messages.Add(string.Format(
                  Strings.MultiVC_ServerNameFailureMsgPair,
                  endpointHost, webException.Message));
            } else {
               messages.Add(string.Format(
                  Strings.MultiVC_CantAuthenticateServer, endpointHost));
            }
         }
         if (originalErrors.Count == 0) {
            return null;
         }
         string errorMessage = string.Join(Environment.NewLine + "    ",
            messages.ToArray());
         return new MultiException(errorMessage) {
            OriginalErrors = originalErrors.ToArray()
         };
      }

      /// <SUMMARY>
      /// Invokes the query service directory.  If a sync notifier is passed
      /// in, this function does not block and does not return the endpoints.  
      /// Instead, it notifies the sync notifier to notify the waiting parties
      /// </SUMMARY>
      internal static ServiceEndpointArray RetrieveServiceEndpoints(
         ServiceInternal service, bool update,
         SyncNotifier<ServiceEndpointArray> notifier)
      {
         VcService vcService = service as VcService;
         // A service that is not a VC service, or that has no service directory, yields an empty
         // array. With a notifier, that empty array is passed to the notifier and null is
         // returned.
         if (vcService == null || vcService.InternalContent == null ||
               vcService.InternalContent.ServiceDirectory == null) {
            if (notifier == null) {
               return new ServiceEndpointArray();
            }
            notifier.Notify(new ServiceEndpointArray());
            return null;
         }
         MultiServiceGroup serviceGroup = service.MultiServiceGroup;
         // Unless update is set, a non-empty array cached on the group is returned at once,
         // without querying the server or calling the notifier.
         if (!update && serviceGroup.VimServiceEndpoints != null &&
               serviceGroup.VimServiceEndpoints.Count > 0) {
            return serviceGroup.VimServiceEndpoints;
         }
         ServiceDirectory serviceDir = vcService.InternalContent.
               ServiceDirectory;
         // The blocking path queries the directory, caches the result on the group and returns it.
         if (notifier == null) {
            ServiceEndpointArray result = serviceDir.
               QueryServiceEndpointList();
            serviceGroup.VimServiceEndpoints = result;
            return result;
         }
         // The asynchronous path caches and notifies only on success. On failure it sends an
         // Internal service event and the notifier is never called. This path always returns null.
         serviceDir.QueryServiceEndpointList(delegate(MethodInvocation mi) {
            if (mi.Error == null) {
               ServiceEndpointArray ep =
                  mi.ReturnValue as ServiceEndpointArray;
               serviceGroup.VimServiceEndpoints = ep;
               notifier.Notify(ep);
               return;
            }
            ServiceEventArgsInternal args 
                  = new ServiceEventArgsImpl(ServiceEventType.Internal, mi.Error);
            service.NotifyClient(args);
         });
         return null;
      }

      internal static bool RepresentSameServer(ServiceEndpoint endpoint,
         Service service)
      {
         // Matches on the instance UUID. Failing that, it accepts an InstanceName that contains
         // the service's UUID, for example a name ending in "/" followed by that UUID.
         bool isSameServer = endpoint.InstanceUuid == service.
            ServiceInstanceContent.About.
               InstanceUuid;
         if (!isSameServer) {
            isSameServer = endpoint.InstanceName.Contains(service.
               ServiceInstanceContent.About.InstanceUuid);
         }
         return isSameServer;
      }

      internal static void EnsureEndpointsAvailableOnService(
         ServiceInternal service)
      {
         if (!(service is VcService)) {
            return;
         }
         VcServiceInternal vService = (VcServiceInternal)service;
         // Does nothing when the VC service already has endpoints. Otherwise it keeps only the
         // endpoints that represent the same server, and the result may be empty.
         if (vService.VimEndpoints.Length > 0) {
            return;
         }
         ServiceEndpointArray endpoints = RetrieveServiceEndpoints(
            vService, false, null);
         List<ServiceEndpoint> vimEndpoints = new List<ServiceEndpoint>();
         foreach (ServiceEndpoint e in endpoints) {
            try {
               if (RepresentSameServer(e, vService)) {
                  vimEndpoints.Add(e);
               }
            } catch {
               ;
            }
         }
         vService.VimEndpoints = vimEndpoints.ToArray();
      }

      private static Map<string, List<ServiceEndpoint>>
         ToEndpointsByInstanceUuid(ServiceEndpointArray serviceEndpoints)
      {
         Map<string, List<ServiceEndpoint>> result =
            new Map<string, List<ServiceEndpoint>>();
         foreach (ServiceEndpoint e in serviceEndpoints) {
            // VMOMI endpoints are keyed by their InstanceUuid. Other protocols are keyed by the
            // text after the first "/" in InstanceName, so "svc/abc-123" gives "abc-123", or by an
            // empty string when there is no "/".
            string instanceUuid = e.InstanceUuid;
            string serverProtocol = TypeOps.ServerGivenEnumName(
               ServiceProtocol.VMOMI);
            if (e.Protocol != serverProtocol) {
               int index = e.InstanceName.IndexOf('/');
               if (index >= 0) {
                  instanceUuid = e.InstanceName.Substring(index + 1);
               } else {
                  instanceUuid = string.Empty;
               }
            }
            // The Map indexer returns null for an unknown key, and that creates the list on first
            // use.
            List<ServiceEndpoint> endpoints = result[instanceUuid];
            if (endpoints == null) {
               endpoints = new List<ServiceEndpoint>(2);
               result[instanceUuid] = endpoints;
            }
            endpoints.Add(e);
         }
         return result;
      }
   }
}
