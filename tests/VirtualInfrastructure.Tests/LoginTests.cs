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
         using (var server = new StandInServer.Server()) {
            server.Start(0);
            ClientSpec clientSpec = ServiceManager.NewClientSpec();
            clientSpec.SoapServiceInfo = new VirtualInfrastructure.Soap.SoapServiceInfo(null);
            VcService service = ServiceManager.NewVcService(clientSpec);
            ConnectionSpec cnx = ServiceManager.NewConnectionSpec();
            cnx.Url = new Uri(server.Url);
            service.InitializeTransport(cnx);
            LoginSpec login = ServiceManager.NewLoginSpec();
            login.Url = cnx.Url;
            login.UserName = "admin";
            login.Password = "secret";
            Assert.True(service.Login(login));
            Assert.Equal("admin", service.CurrentSession.UserName);
            service.Logout();
            Assert.Equal(0, server.LoggedInSessions);
         }
      }
   }
}
