using System;
using VirtualInfrastructure;
using VmomiSupport;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   public class LoginTests
   {
      [Fact]
      public void SynchronousLoginAndLogout()
      {
         using (var session = new Session()) {
            Assert.Equal("admin", session.Service.CurrentSession.UserName);
            session.Service.Logout();
            Assert.Equal(0, session.Server.LoggedInSessions);
         }
      }
   }
}
