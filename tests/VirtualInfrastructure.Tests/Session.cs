using System;
using VirtualInfrastructure;
using VmomiSupport;

namespace VirtualInfrastructure.Tests
{
   /// <summary>
   /// A server stand-in on a free loopback port and a service logged in to it the way a client
   /// program joins the library: client spec with the SOAP description, transport, login.
   /// </summary>
   public sealed class Session : IDisposable
   {
      public readonly StandInServer.Server Server = new StandInServer.Server();
      public readonly VcService Service;

      public Session(string user = "admin", string password = "secret")
      {
         Server.Start(0);
         Service = NewService(Server.Url);
         Service.Login(NewLoginSpec(Server.Url, user, password));
      }

      public static VcService NewClient()
      {
         ClientSpec clientSpec = ServiceManager.NewClientSpec();
         clientSpec.SoapServiceInfo = new VirtualInfrastructure.Soap.SoapServiceInfo(null);
         return ServiceManager.NewVcService(clientSpec);
      }

      public static VcService NewService(string url)
      {
         VcService service = NewClient();
         ConnectionSpec cnx = ServiceManager.NewConnectionSpec();
         cnx.Url = new Uri(url);
         service.InitializeTransport(cnx);
         return service;
      }

      public static LoginSpec NewLoginSpec(string url, string user, string password)
      {
         LoginSpec login = ServiceManager.NewLoginSpec();
         login.Url = new Uri(url);
         login.UserName = user;
         login.Password = password;
         return login;
      }

      public void Dispose()
      {
         try {
            Service.Logout();
         } catch (Exception) {
         }
         Server.Stop();
      }
   }
}
