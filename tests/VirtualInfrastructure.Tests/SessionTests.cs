/*
 * Tests the session kept by the SOAP transport: custom headers and the keepalive call, a dropped
 * and restored connection, a server that forgets the session, and relogin after a cut connection.
 * The SoapServiceWrapper is reached through casts to ServiceInternal and SoapTransport. Its
 * private timers, pending-call table, connection group and timer handlers are reached by
 * reflection. Service events are queued in a BlockingCollection and searched by type, waiting up
 * to 20 seconds for each event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Xml;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Soap;
using VmomiSupport;
using VmomiSupport.Services;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   /// <summary>
   /// Job 3: keeping the session. The transport's keepalive (15 min) and ping (60 s) timers are
   /// fired by calling their Elapsed handlers, as the timers would.
   /// </summary>
   public class SessionTests
   {
      static SoapServiceWrapper Wrapper(VcService service)
      {
         return ((SoapTransport)((ServiceInternal)service).Transport).SSW;
      }

      static Timer TimerOf(VcService service, string field)
      {
         // Reads the private timer field by name; if the field is renamed, GetField returns null
         // and the call fails.
         return (Timer)typeof(SoapServiceWrapper).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Wrapper(service));
      }

      static void Fire(VcService service, string handler)
      {
         // The handlers take a sender and event args; both are passed as null.
         typeof(SoapServiceWrapper).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Wrapper(service), new object[] { null, null });
      }

      static BlockingCollection<ServiceEventArgs> Events(VcService service)
      {
         var events = new BlockingCollection<ServiceEventArgs>();
         service.EventListeners += events.Add;
         return events;
      }

      static ServiceEventArgs Next(BlockingCollection<ServiceEventArgs> events, ServiceEventType type)
      {
         ServiceEventArgs e;
         string seen = "";
         while (events.TryTake(out e, 20000)) {
            if (e.EventType == type) return e;
            // Skipped events and their errors are collected for the failure message.
            seen += e.EventType + " " + e.Error + "; ";
         }
         throw new Xunit.Sdk.XunitException("no " + type + " event; seen " + seen);
      }

      static Dictionary<string, string> Headers(StandInServer.Request r)
      {
         // Exactly one SOAP Header element must exist; its child elements become a name-to-text
         // map, which throws on duplicate names.
         var header = r.Envelope.GetElementsByTagName("Header", "http://schemas.xmlsoap.org/soap/envelope/").Cast<XmlElement>().Single();
         return header.ChildNodes.Cast<XmlElement>().ToDictionary(e => e.LocalName, e => e.InnerText);
      }

      [Fact]
      public void KeepaliveSendsCurrentTimeWithTheCustomHeaders()
      {
         using (var session = new Session()) {
            Assert.True(TimerOf(session.Service, "_keepAliveTimer").Enabled);
            Assert.True(TimerOf(session.Service, "_pingTimer").Enabled);
            session.Service.Headers.AddText("clientTag", "desk-1");
            session.Service.ThreadLocalHeaders.AddText("callTag", "once");
            // This one call carries both the service-wide header and the thread-local one.
            session.Service.ServiceInstance.CurrentTime();
            var first = Headers(session.Server.LastRequest("CurrentTime"));
            Assert.Equal("desk-1", first["clientTag"]);
            Assert.Equal("once", first["callTag"]);
            // operationID is two groups of 8 uppercase hex digits joined by a hyphen.
            Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{8}$", first["operationID"]);

            // the keepalive is a CurrentTime call; thread headers were for one call only
            Fire(session.Service, "ServerKeepalive");
            var keepalive = Headers(session.Server.LastRequest("CurrentTime"));
            Assert.Equal("desk-1", keepalive["clientTag"]);
            Assert.False(keepalive.ContainsKey("callTag"));
            Assert.NotEqual(first["operationID"], keepalive["operationID"]);
            // Firing the keepalive leaves its timer enabled.
            Assert.True(TimerOf(session.Service, "_keepAliveTimer").Enabled);
         }
      }

      [Fact]
      public void DroppedAndRestoredConnection()
      {
         // False means ConnectionBroken came instead of the awaited event.
         Assert.True(DropAndRestore(), "the connection broke instead of dropping");
      }

      static bool DropAndRestore()
      {
         using (var session = new Session()) {
            var events = Events(session.Service);
            Vmomi.ServiceInstance si = session.Service.ServiceInstance;
            session.Service.UpdatesManager.Enabled = false;   // only the test's calls meet the refusals
            // and the wait it cancels is answered, and idle connections closed, before the server
            // goes: a call cut off midway, or sent on a connection the server closed, would count
            // as a broken connection
            object pending = typeof(SoapServiceWrapper).GetField("_pendingInvokes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Wrapper(session.Service));
            // Waits up to 500 × 10 ms = 5 s for pending calls to finish.
            for (int i = 0; i < 500 && (int)pending.GetType().GetProperty("Count").GetValue(pending) > 0; i++) System.Threading.Thread.Sleep(10);
            object group = typeof(SoapServiceWrapper).GetField("_connectionGroupName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Wrapper(session.Service));
            System.Net.ServicePointManager.FindServicePoint(new Uri(session.Server.Url)).CloseConnectionGroup((string)group);
            session.Server.Offline = true;
            // refused calls make the transport ping the server (GET .../vimService?wsdl): it fails too
            Func<ServiceEventType, bool> until = type => {
               ServiceEventArgs e;
               // Takes events until one of the awaited type arrives; a ConnectionBroken returns
               // false, and a 20-second gap fails the test.
               do {
                  Assert.True(events.TryTake(out e, 20000), "no " + type + " event");
                  if (e.EventType == ServiceEventType.ConnectionBroken) {
                     return false;
                  }
               } while (e.EventType != type);
               return true;
            };
            // Both calls are refused with ConnectionError while the server is offline.
            Assert.Throws<ConnectionError>(() => si.CurrentTime());
            Assert.Throws<ConnectionError>(() => si.CurrentTime());
            if (!until(ServiceEventType.ConnectionDropped)) {
               return false;
            }
            Assert.False(session.Service.Connected);

            session.Server.Offline = false;
            // Runs the ping once by hand instead of waiting for its timer; with the server back,
            // the restore is expected from this ping.
            Fire(session.Service, "OnPhysicalPingTimerElapsed");
            if (!until(ServiceEventType.ConnectionRestored)) {
               return false;
            }
            Assert.True(session.Service.Connected);
            // A call succeeds again after the restore.
            si.CurrentTime();
            return true;
         }
      }

      [Fact]
      public void NotAuthenticatedEndsTheSession()
      {
         using (var session = new Session()) {
            var events = Events(session.Service);
            session.Server.EndAllSessions();
            Assert.Throws<SilentException>(() => session.Service.ServiceInstanceContent.SessionManager.GetCurrentSession());
            Assert.IsType<Vmomi.Fault.NotAuthenticated>(Next(events, ServiceEventType.LoggedOut).Error);
            Assert.False(session.Service.Connected);
            // Later calls keep failing the same way; the service does not log in again by itself.
            Assert.Throws<SilentException>(() => session.Service.ServiceInstance.CurrentTime());
         }
      }

      [Fact]
      public void CutConnectionLogsInAgainOnlyWithAutoRelogin()
      {
         using (var server = new StandInServer.Server()) {
            server.Start(0);
            // a passthrough login is kept for relogin (a password login is not)
            VcService service = Session.NewService(server.Url);
            // Null user and password: the passthrough login uses the current OS user, as the
            // user-name check below shows.
            LoginSpec spec = Session.NewLoginSpec(server.Url, null, null);
            spec.UsePassthroughAuth = true;
            service.Login(spec);
            // Subscribed after the login, so only events from the cuts below are queued.
            var events = Events(service);

            service.AutoRelogin = false;
            // The server cuts the next CurrentTime call.
            server.CutNext("CurrentTime");
            Assert.Throws<ConnectionError>(() => service.ServiceInstance.CurrentTime());
            Next(events, ServiceEventType.ConnectionBroken);
            Assert.False(service.Connected);
            // No new login happened, so the count stays at 1.
            Assert.Equal(1, server.LoggedInSessions);

            service.AutoRelogin = true;
            server.CutNext("CurrentTime");
            Assert.Throws<ConnectionError>(() => service.ServiceInstance.CurrentTime());
            Next(events, ServiceEventType.ConnectionReestablished);
            Assert.True(service.Connected);
            // AutoRelogin made a second login, and the first session is still counted on the
            // server.
            Assert.Equal(2, server.LoggedInSessions);
            Assert.Equal(Environment.UserName, service.ServiceInstanceContent.SessionManager.GetCurrentSession().UserName);
            service.Logout();
         }
      }
   }
}
