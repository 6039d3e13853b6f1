/*
 * These tests check how the client finds, caches and describes client installations, plus two web
 * helpers. ClientsXml is fetched over HTTP from a small local server, saved to its registry cache
 * and read back. DeploymentScout runs in a separate Mono process laid out by ClientLayout, and
 * there it matches server versions against emitted VIClient.DLL stamps. Other tests check that
 * login reads the authd port from a cached ClientsXml, that WebQuery requests and downloads files
 * and maps failures, how client patch versions are ordered, and how a Federation of linked servers
 * is saved, fetched and deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Utils;
using VmomiSupport;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   /// <summary>
   /// A client installation as DeploymentScout sees it: its base folder is the parent of the
   /// program's folder, so a scenario runs in a child program at Root/Host/host.exe, and client
   /// folders Root/NAME hold VIClient.DLL (stamped with client and patch versions) and VI.dll.
   /// </summary>
   internal sealed class ClientLayout : IDisposable
   {
      /// <summary>
      /// Each layout gets its own temp folder named with a fresh GUID, so layouts never share
      /// files. Dispose removes the folder.
      /// </summary>
      public readonly string Root = Path.Combine(Path.GetTempPath(), "deploy-" + Guid.NewGuid().ToString("N"));

      /// <summary>
      /// Creates Root/name holding VIClient.DLL and VI.dll. VIClient.DLL is an emitted assembly
      /// that carries two assembly-level attributes, ServerSpecificClientVersion and
      /// ServerSpecificPatchVersion, with the given strings. VI.dll is a copy of the library that
      /// defines ClientsXml.
      /// </summary>
      public void AddClient(string name, string clientVersion, string patchVersion)
      {
         string dir = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
         var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("VIClient"), AssemblyBuilderAccess.Save, dir);
         ModuleBuilder mb = ab.DefineDynamicModule("VIClient", "VIClient.DLL");
         // Each stamp defines an attribute type whose constructor takes a string. The emitted
         // constructor only calls the base Attribute constructor and drops its argument, so the
         // version lives only in the attribute's metadata on the assembly.
         foreach (var stamp in new[] { new[] { "ServerSpecificClientVersion", clientVersion }, new[] { "ServerSpecificPatchVersion", patchVersion } }) {
            TypeBuilder tb = mb.DefineType(stamp[0], TypeAttributes.Public, typeof(Attribute));
            ILGenerator il = tb.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(string) }).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // The lookup includes non-public constructors because Attribute's parameterless
            // constructor is protected.
            il.Emit(OpCodes.Call, typeof(Attribute).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null));
            il.Emit(OpCodes.Ret);
            // CreateType must run before GetConstructor can return a usable constructor for
            // CustomAttributeBuilder.
            ab.SetCustomAttribute(new CustomAttributeBuilder(tb.CreateType().GetConstructor(new[] { typeof(string) }), new object[] { stamp[1] }));
         }
         // Save writes the file into dir, the folder given when the assembly was defined.
         ab.Save("VIClient.DLL");
         File.Copy(typeof(ClientsXml).Assembly.Location, Path.Combine(dir, "VI.dll"));
      }

      /// <summary>Runs a public static method of the tests in Root/Host/host.exe; its output when it fails.</summary>
      public void RunInHost(MethodInfo scenario)
      {
         // host.exe's Main only calls scenario, so scenario must be public, static and take no
         // parameters, because Main pushes no arguments.
         string dir = Directory.CreateDirectory(Path.Combine(Root, "Host")).FullName;
         var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("host"), AssemblyBuilderAccess.Save, dir);
         TypeBuilder tb = ab.DefineDynamicModule("host", "host.exe").DefineType("Host", TypeAttributes.Public);
         MethodBuilder main = tb.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
         ILGenerator il = main.GetILGenerator();
         il.Emit(OpCodes.Call, scenario);
         il.Emit(OpCodes.Ret);
         tb.CreateType();
         ab.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
         ab.Save("host.exe");
         // The host runs under mono, with --debug for line numbers in stack traces. MONO_PATH
         // points at the test's base directory, so host.exe resolves the test and library
         // assemblies from there.
         var start = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(dir, "host.exe") + "\"") {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
         start.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
         using (Process p = Process.Start(start)) {
            // stderr is read asynchronously while stdout is read to its end. This keeps both pipes
            // draining, so the child is not stalled by a full buffer.
            var stderr = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd() + stderr.Result;
            // The test fails if the child has not exited after 60 s or exits nonzero. A failed
            // assertion inside the scenario is an unhandled exception there, and the child's
            // combined output becomes the failure message.
            Assert.True(p.WaitForExit(60000) && p.ExitCode == 0, output);
         }
      }

      public void Dispose()
      {
         // An IOException during cleanup is ignored, so a file still in use does not fail the
         // test. Other exceptions still propagate.
         try {
            Directory.Delete(Root, true);
         } catch (IOException) {
         }
      }
   }

   // Programs laid out by ClientLayout share DeploymentScout's registry cache: one at a time.
   [Collection("ClientLayout")]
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
            // Binding to port 0 makes the OS choose a free loopback port. The probe is then
            // released so HttpListener can take that port.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            new Thread(() => {
               // Each request gets the body with status 200 on /client/clients.xml, and an empty
               // 404 on any other path. If body is empty, even that path returns 404. Closing the
               // listener makes GetContext throw, and the catch ends the thread.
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
            // The URL points at /sdk, but ParseXml must fetch /client/clients.xml from the same
            // host and port, because that is the only path this server answers.
            var clientsXml = new ClientsXml(new Uri("http://127.0.0.1:" + server.Port + "/sdk"));
            clientsXml.ParseXml(10);

            Assert.Equal(902, clientsXml.VmdbServerPort);
            Assert.Equal("5.5.0", clientsXml.ExpectedClientVersion);
            Assert.Equal("5.5", clientsXml.ApiVersion);
            Assert.Equal("https://127.0.0.1/client/VIClient.exe", clientsXml.UpgradeUrl);

            // Save writes the registry cache. The cached entry is found again from a URL with the
            // same host and port but another path, so the lookup does not depend on the path.
            clientsXml.Save();
            ClientsXml cached = ClientsXml.FetchIfClientsXmlExists("http://127.0.0.1:" + server.Port + "/other/path");
            Assert.NotNull(cached);
            Assert.Equal("5.5.0", cached.ExpectedClientVersion);
            // The patchVersion text 5.5.0 is read back as a Version.
            Assert.Equal(new Version(5, 5, 0), cached.ExpectedClientPatchVersion);
         }
      }

      [Fact]
      public void DeploymentScoutFindsTheClientOfAServerVersion()
      {
         using (var layout = new ClientLayout()) {
            // a lower-case folder, as the registry cache gives it back under Mono
            layout.AddClient("client4", "4.0.0", "4.0.2");
            // The scenario runs in a child process started from Root/Host. This makes
            // DeploymentScout take Root as its base folder.
            layout.RunInHost(typeof(InHost).GetMethod(nameof(InHost.FindClient)));
         }
      }

      public static class InHost
      {
         /// <summary>Runs in the layout's host program.</summary>
         public static void FindClient()
         {
            // With the client stamped 4.0.0 and patch 4.0.2, a request for patch 4.0.1 finds it,
            // while 4.0.3 does not. A higher installed patch satisfies a lower request, but not
            // the reverse. A null patch with version 4.0 matches, 4.1.0 does not, and a null
            // ClientsXml gives null.
            DeploymentScout.Init(DeploymentScout.InitMode.Normal);
            Func<string, string, string> find = (version, patch) =>
               DeploymentScout.GetVIAssemblyPath(new ClientsXml { ExpectedClientVersion = version, ClientPatchVersion = patch });
            Assert.Equal(Path.Combine(DeploymentScout.BaseDeploymentDir, "client4", "VI.dll"), find("4.0.0", "4.0.1"));
            Assert.NotNull(find("4.0", null));
            Assert.Null(find("4.0.0", "4.0.3"));
            Assert.Null(find("4.1.0", "4.0.0"));
            Assert.Null(DeploymentScout.GetVIAssemblyPath(null));

            // a second pass keeps the registry cache the first one saved, and it is read back as is
            DeploymentScout.Init(DeploymentScout.InitMode.Normal);
            // NoRecheck must give the same path from the cache the earlier Normal passes left.
            DeploymentScout.Init(DeploymentScout.InitMode.NoRecheck);
            Assert.Equal(Path.Combine(DeploymentScout.BaseDeploymentDir, "client4", "VI.dll"), find("4.0.0", "4.0.1"));
         }
      }

      [Fact]
      public void LoginReadsTheAuthdPortFromTheCachedClientsXml()
      {
         using (var server = new StandInServer.Server()) {
            // The address is read back through Url and Port rather than fixed in the test.
            server.Start(0);
            var clientsXml = new ClientsXml(new Uri(server.Url));
            clientsXml.ParseXml(10);
            // The ClientsXml is saved before login, so the cache holds the authd port that login
            // reads. The check compares it with the server's NfcPort.
            clientsXml.Save();

            VcService service = Session.NewService(server.Url);
            Assert.Equal(LoginCompletionStatus.Success, LocalizationJobTests.StartLogin(service, server.Url, null).CompletionStatus);
            Assert.Equal(server.NfcPort, ((VcServiceInternal)service).AuthDPort);
            service.Logout();
         }
      }

      [Fact]
      public void WebQueryRequestsAndDownloads()
      {
         using (var server = new StandInServer.Server()) {
            server.Start(0);
            string url = "http://127.0.0.1:" + server.Port + "/catalogs/en/vim/task.vmsg";
            string text = WebQuery.Request(url, 10);
            Assert.Contains("Power On virtual machine", text);

            string file = Path.GetTempFileName();
            try {
               // The downloaded file must hold exactly the text Request returned. The file is
               // deleted even if the check fails.
               WebQuery.DownloadFile(url, file, 10, 10);
               Assert.Equal(text, File.ReadAllText(file));
            } finally {
               File.Delete(file);
            }
            // A null URL gives null rather than an exception.
            Assert.Null(WebQuery.Request(null, 10));

            // A missing path throws a new WebException that wraps the original one. Its message is
            // the original's text after ExceptionLocalizer.ToRequestFailedString.
            var missing = Assert.Throws<WebException>(() => WebQuery.Request(url + ".gone", 10));
            var original = Assert.IsType<WebException>(missing.InnerException);
            Assert.Equal(ExceptionLocalizer.ToRequestFailedString(original), missing.Message);
         }
      }

      [Fact]
      public void HigherPatchOfTheSameClientVersionComesFirst()
      {
         // With equal client versions, the patch decides: 4.0.2 against 4.0.1 gives 1, the reverse
         // gives -1, and equal patches give 0.
         var patch1 = new ClientsXml { ExpectedClientVersion = "4.0.0", ClientPatchVersion = "4.0.1" };
         var patch2 = new ClientsXml { ExpectedClientVersion = "4.0.0", ClientPatchVersion = "4.0.2" };
         Assert.Equal(1, ClientDllScanner.CompareClientXml(patch2, patch1));
         Assert.Equal(-1, ClientDllScanner.CompareClientXml(patch1, patch2));
         Assert.Equal(0, ClientDllScanner.CompareClientXml(patch1, new ClientsXml { ExpectedClientVersion = "4.0.0", ClientPatchVersion = "4.0.1" }));
      }

      [Fact]
      public void UpgradeUrlNeedsParsedXml()
      {
         // The instance is constructed but never parsed, so UpgradeUrl throws
         // InvalidOperationException instead of returning a value.
         Assert.Throws<InvalidOperationException>(() => new ClientsXml("vc.example", "http", 1).UpgradeUrl);
      }

      [Fact]
      public void LinkedServerGroupIsSavedReadBackAndDeleted()
      {
         // With only one member, Create gives null; with both, it gives a group.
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

         // After Delete, the other member's URL no longer finds the group.
         group.Delete();
         Assert.Null(Federation.FetchIfFederationExists("https://127.0.0.1:4431"));
      }
   }
}
