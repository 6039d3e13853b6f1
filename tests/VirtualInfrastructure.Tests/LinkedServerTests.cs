/*
 * Checks that logging in to one server also logs in to the peers it lists, by running PeerLogin
 * inside a host program set up by ClientLayout. PeerLogin starts four servers and lists three of
 * them as peers of a. It saves client data for b and d, deletes any saved entry for c, then stops
 * c and d before logging in. It then checks the warning that names the unreachable peers, that
 * only a and b take part in the group with d recorded as lost during login, and that search and
 * uuid lookup reach the linked service.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading;
using EvteTo.VimServices.Search;
using VirtualInfrastructure.Utils;
using VmomiSupport;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   /// <summary>
   /// Puts the class in the "ClientLayout" collection, so xUnit does not run it in parallel with
   /// other tests in that collection.
   /// </summary>
   [Collection("ClientLayout")]
   public class LinkedServerTests
   {
      [Fact]
      public void LoginReachesTheLinkedServers()
      {
         using (var layout = new ClientLayout()) {
            // A client with its version strings is added to the layout before the method runs in
            // the host.
            layout.AddClient("Client", "4.0.0", "4.0.0");
            layout.RunInHost(typeof(InHost).GetMethod(nameof(InHost.PeerLogin)));
         }
      }

      public static class InHost
      {
         /// <summary>
         /// Runs in the layout's host program: server a lists as peers b and d, whose client is
         /// installed and whose clients.xml the client program saved, and c (never seen). c and d
         /// are gone.
         /// </summary>
         public static void PeerLogin()
         {
            using (var a = new StandInServer.Server())
            using (var b = new StandInServer.Server())
            using (var c = new StandInServer.Server())
            using (var d = new StandInServer.Server()) {
               foreach (var peer in new[] { b, c, d }) {
                  // Port 0 lets each server take a free port; the peers start first so that their
                  // urls are known when they are listed on a.
                  peer.Start(0);
                  a.ListPeer(peer);
               }
               a.Start(0);
               // c was never seen, also not under a port an earlier run saved
               using (var saved = Registry.CurrentUser.OpenSubKey(ClientsXml.REGISTRY_KEY, true)) {
                  // The saved value is named by the trimmed url; false makes the delete quiet when
                  // there is nothing to remove.
                  if (saved != null) saved.DeleteValue(ClientsXml.TrimServiceUrl(c.Url), false);
               }
               foreach (var known in new[] { b, d }) {
                  var clientsXml = new ClientsXml(new Uri(known.Url));
                  // Saving client data for b and d marks them as seen, unlike c.
                  clientsXml.ParseXml(10);
                  clientsXml.Save();
               }
               // They are stopped only after saving, which leaves b as the only peer that can be
               // reached.
               c.Stop();
               d.Stop();

               VcService service = Session.NewService(a.Url);
               var warned = new ManualResetEvent(false);
               string warning = null;
               service.EventListeners += args => {
                  if (args.EventType == ServiceEventType.Warning) {
                     warning = args.Message;
                     warned.Set();
                  }
               };
               Assert.Equal(LoginCompletionStatus.Success, LocalizationJobTests.StartLogin(service, a.Url, null).CompletionStatus);
               // Waits up to 30 seconds for a Warning event, whose message is checked line by line
               // below.
               Assert.True(warned.WaitOne(30000));

               string[] lines = warning.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
               Assert.Equal(Strings.MultiVC_PeerServerIssues, lines[0]);
               // c and d are reported in either order
               string cantAuthenticate = "    " + string.Format(Strings.MultiVC_CantAuthenticateServer, "127.0.0.1");
               string[] issues = { lines[2], lines[3] };
               Assert.Contains(cantAuthenticate, issues);
               Assert.Contains(issues, line => line != cantAuthenticate && line.StartsWith("    127.0.0.1: "));
               MultiServiceGroup2 group = (MultiServiceGroup2)service.MultiServiceGroup;
               Service[] services = group.ParticipatingServices;
               Assert.Equal(2, services.Length);
               var linked = (VcService)services.Single(x => x != service);
               Assert.Equal(new Uri(b.Url), linked.ConnectionInfo.Url);
               Assert.Equal("admin", linked.CurrentSession.UserName);
               Assert.Equal(1, a.LoggedInSessions);
               Assert.Equal(1, b.LoggedInSessions);
               Assert.Equal(2, group.ConnectedServices.Length);
               // d, whose data was saved, is the single service lost during login, and it is also
               // listed among the disconnected services.
               Service gone = Assert.Single(group.DisconnectedServicesDuringLogin);
               Assert.Equal(new Uri(d.Url), gone.ConnectionInfo.Url);
               Assert.Contains(gone, group.DisconnectedServices);
               // the per-server search before anything reads the uuid maps
               Assert.NotNull(group.SearchServiceFor(linked));
               Assert.Same(linked, ServiceManager.ServiceByUuid(linked.ServiceInstanceContent.About.InstanceUuid));

               var told = new ManualResetEvent(false);
               group.ServiceAddRemoveListeners += args => {
                  // The add/remove notice must carry the same two participating services.
                  Assert.Equal(services, args.Services);
                  told.Set();
               };
               Assert.True(told.WaitOne(10000));

               var search = (Factory2)group.SearchService.Factory;
               var vms = search.NewObjectViewSetProvider<Vmomi.VirtualMachine>(linked.ServiceInstanceContent.RootFolder, typeof(Vmomi.VirtualMachine));
               Assert.NotEmpty(vms.GetObjectSet());
               // Both services are logged out, so neither server keeps a session after the test.
               service.Logout();
               linked.Logout();
            }
         }
      }
   }
}
