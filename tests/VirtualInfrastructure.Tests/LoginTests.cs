/*
 * Exercises VcService login three ways. The first is the background StartLogin driven on a Windows
 * Forms message loop, with its success, bad-password, cancel and refused-connection outcomes. The
 * second is the blocking Login and Logout. The third attaches to a logged-in session through
 * ServiceManager.GetService and its cookie. Each test starts its own server on port 0 and uses a
 * fresh client, so no login state carries from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using VirtualInfrastructure;
using VmomiSupport;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   public class LoginTests
   {
      // Runs VcService.StartLogin on a Windows Forms message loop, as a client program does.
      private static LoginCompletedEventArgs StartLogin(VcService service, LoginSpec spec, List<string> progress,
                                                        bool cancel = false)
      {
         LoginCompletedEventArgs result = null;
         // The context is installed before posting, so the start delegate below runs inside the
         // message loop that Application.Run pumps on this thread, as it would in a client
         // program.
         SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
         service.LoginProgressChanged += (s, e) => progress.Add(e.ProgressText);
         SynchronizationContext.Current.Post(delegate {
               // The completion callback stores the event args and ends the loop, which makes
               // Application.Run return.
               LoginWorker worker = service.StartLogin(spec, (s, e) => { result = e; Application.ExitThread(); }, false);
               if (cancel) {
                  // Cancelling in the same posted step as the start is what gives the Cancelled
                  // outcome in the second test.
                  worker.CancelAsync();
               }
            }, null);
         // Guards against a login that never completes: after 60 seconds the loop ends anyway and
         // the method returns null.
         var timer = new System.Windows.Forms.Timer { Interval = 60000 };
         timer.Tick += (s, e) => Application.ExitThread();
         timer.Start();
         Application.Run(new ApplicationContext());
         timer.Stop();
         return result;
      }

      [Fact]
      public void BackgroundLoginReportsProgressAndLoadsTheInventory()
      {
         using (var server = new StandInServer.Server()) {
            server.Start(0);
            VcService service = Session.NewClient();
            var progress = new List<string>();
            LoginCompletedEventArgs done = StartLogin(service, Session.NewLoginSpec(server.Url, "admin", "secret"), progress);

            Assert.Equal(LoginCompletionStatus.Success, done.CompletionStatus);
            // At least two progress texts must have been reported while the login ran.
            Assert.True(progress.Count >= 2);
            // The inventory root already has its name when completion arrives, so the background
            // login also loaded the inventory.
            Assert.Equal("Datacenters", service.Inventory.Root.Name);
            service.Logout();
         }
      }

      [Fact]
      public void BackgroundLoginEndsInBadLoginErrorOrCancelled()
      {
         using (var server = new StandInServer.Server()) {
            server.Start(0);
            string url = server.Url;
            Assert.Equal(LoginCompletionStatus.BadLogin, StartLogin(Session.NewClient(),
               Session.NewLoginSpec(url, "admin", "wrong"), new List<string>()).CompletionStatus);
            Assert.Equal(LoginCompletionStatus.Cancelled, StartLogin(Session.NewClient(),
               Session.NewLoginSpec(url, "admin", "secret"), new List<string>(), cancel: true).CompletionStatus);
            // With the server stopped the connection is refused, which gives Error with a
            // LoginError rather than BadLogin.
            server.Stop();
            LoginCompletedEventArgs refused = StartLogin(Session.NewClient(),
               Session.NewLoginSpec(url, "admin", "secret"), new List<string>());
            Assert.Equal(LoginCompletionStatus.Error, refused.CompletionStatus);
            Assert.IsType<VirtualInfrastructure.Exceptions.LoginError>(refused.Error);
         }
      }

      [Fact]
      public void SynchronousLoginLogoutAndAttachByCookie()
      {
         using (var session = new Session()) {
            Assert.Equal("admin", session.Service.CurrentSession.UserName);
            Service attached = ServiceManager.GetService(new Uri(session.Server.Url), session.Service.SessionCookie);
            // Asking again with the same URI and cookie returns the same Service instance, not a
            // second attachment.
            Assert.Same(attached, ServiceManager.GetService(new Uri(session.Server.Url), session.Service.SessionCookie));
            var instance = (Vmomi.ServiceInstance)attached.ManagedObjects[typeof(Vmomi.ServiceInstance), "ServiceInstance"];
            instance.CurrentTime();
            session.Service.Logout();
            // Logout ends the session on the server as well, so the server counts none.
            Assert.Equal(0, session.Server.LoggedInSessions);

            // the same service logs in again
            session.Service.Login(Session.NewLoginSpec(session.Server.Url, "admin", "secret"));
            session.Service.ServiceInstance.CurrentTime();
            Assert.Equal(1, session.Server.LoggedInSessions);
         }
      }
   }
}
