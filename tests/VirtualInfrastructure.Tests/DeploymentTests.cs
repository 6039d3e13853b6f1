using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using VirtualInfrastructure.Utils;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   public class DeploymentTests
   {
      private const string CLIENTS_XML =
         "<ConfigRoot><clientConnection id=\"0000\"><authdPort>902</authdPort><version>5</version>" +
         "<exactVersion>5.5.0</exactVersion><patchVersion>5.5.0</patchVersion><apiVersion>5.5</apiVersion>" +
         "<downloadUrl>https://*/client/VIClient.exe</downloadUrl></clientConnection></ConfigRoot>";

      // Serves one body at /client/clients.xml on a free loopback port until disposed.
      private sealed class OneFileServer : IDisposable
      {
         private readonly HttpListener _listener = new HttpListener();
         public readonly int Port;

         public OneFileServer(string body)
         {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            new Thread(() => {
               try {
                  while (_listener.IsListening) {
                     var ctx = _listener.GetContext();
                     byte[] data = Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath == "/client/clients.xml" ? body : "");
                     ctx.Response.StatusCode = data.Length > 0 ? 200 : 404;
                     ctx.Response.OutputStream.Write(data, 0, data.Length);
                     ctx.Response.Close();
                  }
               } catch (Exception) {
               }
            }) { IsBackground = true }.Start();
         }

         public void Dispose() { _listener.Close(); }
      }

      [Fact]
      public void ClientsXmlIsFetchedAndItsRegistryCacheReadBack()
      {
         using (var server = new OneFileServer(CLIENTS_XML)) {
            var clientsXml = new ClientsXml(new Uri("http://127.0.0.1:" + server.Port + "/sdk"));
            clientsXml.ParseXml(10);

            Assert.Equal(902, clientsXml.VmdbServerPort);
            Assert.Equal("5.5.0", clientsXml.ExpectedClientVersion);
            Assert.Equal("5.5", clientsXml.ApiVersion);
            Assert.Equal("https://127.0.0.1/client/VIClient.exe", clientsXml.UpgradeUrl);

            clientsXml.Save();
            ClientsXml cached = ClientsXml.FetchIfClientsXmlExists("http://127.0.0.1:" + server.Port + "/other/path");
            Assert.NotNull(cached);
            Assert.Equal("5.5.0", cached.ExpectedClientVersion);
            Assert.Equal(new Version(5, 5, 0), cached.ExpectedClientPatchVersion);
         }
      }

      [Fact]
      public void UpgradeUrlNeedsParsedXml()
      {
         Assert.Throws<InvalidOperationException>(() => new ClientsXml("vc.example", "http", 1).UpgradeUrl);
      }

      [Fact]
      public void LinkedServerGroupIsSavedReadBackAndDeleted()
      {
         var members = new List<ClientsXml> {
            new ClientsXml { URL = "https://127.0.0.1:4431/sdk", ExpectedClientVersion = "5", Loaded = true },
            new ClientsXml { URL = "https://127.0.0.1:4432/sdk", ExpectedClientVersion = "5", Loaded = true },
         };
         Assert.Null(Federation.Create(members.GetRange(0, 1)));
         Federation group = Federation.Create(members);
         group.Save();

         Federation found = Federation.FetchIfFederationExists("https://127.0.0.1:4432/anything");
         Assert.NotNull(found);
         Assert.Equal(new[] { "https://127.0.0.1:4431", "https://127.0.0.1:4432" },
                      found.ListClientXml.ConvertAll(c => c.URL).ToArray());

         group.Delete();
         Assert.Null(Federation.FetchIfFederationExists("https://127.0.0.1:4431"));
      }
   }
}
