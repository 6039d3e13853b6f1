/*
 * Tests how a logged-in service localizes text: message catalogs downloaded from the server and
 * cached on disk, descriptions of tasks, privileges and events, login errors, catalogs found
 * beside the assembly, and enum labels. StartLogin is shared with the linked server tests; it runs
 * the asynchronous login and blocks until its callback has stored the completion arguments. Args
 * builds the key-value array that LocalizedMessageFor uses to fill message placeholders.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Localization;
using Vmomi;
using Vmomi.Event;
using VmomiSupport;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   public class LocalizationJobTests
   {
      /// <summary>Logs in through StartLogin (which also loads the descriptions); the completion arguments.</summary>
      internal static LoginCompletedEventArgs StartLogin(VcService service, string url, string locale)
      {
         LoginSpec spec = Session.NewLoginSpec(url, "admin", "secret");
         spec.Locale = locale;
         var done = new ManualResetEvent(false);
         LoginCompletedEventArgs result = null;
         SynchronizationContext previous = SynchronizationContext.Current;
         // StartLogin runs with a plain SynchronizationContext installed; the caller's context is
         // put back in finally, even if StartLogin throws.
         SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
         try {
            service.StartLogin(spec, (s, e) => { result = e; done.Set(); }, false);
         } finally {
            SynchronizationContext.SetSynchronizationContext(previous);
         }
         // Fails the test if the callback has not run within 30 seconds; otherwise result holds
         // what the callback stored.
         Assert.True(done.WaitOne(30000));
         return result;
      }

      /// <summary>
      /// Reads alternating keys and values; for example ("vm.name", "web-01", "minutes", 3) gives
      /// two entries. An odd count makes keyValues[i + 1] throw IndexOutOfRangeException.
      /// </summary>
      private static KeyAnyValueArray Args(params object[] keyValues)
      {
         var args = new KeyAnyValueArray();
         for (int i = 0; i < keyValues.Length; i += 2) {
            args.Append(new KeyAnyValue { Key = (string)keyValues[i], Value = keyValues[i + 1] });
         }
         return args;
      }

      [Fact]
      public void CatalogsAreDownloadedAndCached()
      {
         using (var server = new StandInServer.Server()) {
            server.Start(0);
            // Finds the de catalog, because its md5sum is part of the name of the cache file.
            var de = ((StandInServer.Arr)server.Data.Get("LocalizationManager", "catalog")).Items
               .Cast<StandInServer.DObj>().Single(c => (string)c["locale"] == "de");
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"EvteTo\vpx");
            Func<string[]> cached = () => Directory.Exists(cache) ?
               Directory.GetFiles(cache, "*task_" + de["md5sum"] + ".vmsg", SearchOption.AllDirectories) : new string[0];
            // Old cache files are deleted, so the first login has to download the catalog.
            foreach (string file in cached()) {
               File.Delete(file);
            }

            for (int login = 0; login < 2; login++) {
               VcService service = Session.NewService(server.Url);
               LoginSpec spec = Session.NewLoginSpec(server.Url, "admin", "secret");
               // A de_AT locale is expected to resolve to the de catalog.
               spec.Locale = "de_AT";
               service.Login(spec);
               CatalogManager catalogs = service.CatalogManager;
               Assert.Equal("Virtuelle Maschine einschalten", catalogs.LocalizedMessageFor("VirtualMachine.powerOn.label", Args()));
               // A missing key returns a marker string naming the key instead of throwing, and
               // HasKey reports false.
               Assert.Equal("XXX Folder.nothing.label not found XXX", catalogs.LocalizedMessageFor("Folder.nothing.label", Args()));
               Assert.False(((CatalogManager2)catalogs).HasKey("Folder.nothing.label"));
               // Exactly one cached file exists after each login, so the second login reuses it
               // instead of adding a copy.
               Assert.Single(cached());
               service.Logout();
               // The second login finds the catalog only in the cache.
               server.Data.Files.Clear();
            }
         }
      }

      [Fact]
      public void DescriptionsTaskMetadataAndErrorsAreLocalized()
      {
         using (var server = new StandInServer.Server()) {
            server.Start(0);
            VcService service = Session.NewService(server.Url);
            Assert.Equal(LoginCompletionStatus.Success, StartLogin(service, server.Url, null).CompletionStatus);

            VimDescriptions descriptions = service.EntityDescriptions;
            Assert.Equal("Power On virtual machine", descriptions.GetTaskMetaDataLabel("VirtualMachine.powerOn"));
            Assert.Equal("View", descriptions.GetPrivLabel("System.View"));
            Assert.Equal("Visible only, no access to the object", descriptions.GetPrivSummary("System.View"));
            Assert.Equal("** INVALID PRIVILEGE NAME", descriptions.GetPrivLabel(null));
            Assert.Equal("Warning", descriptions.GetLocalizedEventCategoryLabel(EventDescription.EventCategory.warning));
            // The reverse lookup from label to category may fill in later, so this polls up to 100
            // times 20 ms.
            for (int i = 0; i < 100 && descriptions.GetEventCategory("Warning") == null; i++) {
               Thread.Sleep(20);
            }
            Assert.Equal(EventDescription.EventCategory.warning, descriptions.GetEventCategory("Warning"));
            EventDescription.EventDetail detail = descriptions.GetEventDescription(new EventEx { EventTypeId = "com.standin.backup.done" });
            Assert.Equal("Backup finished", detail.Description);
            Assert.Equal("info", detail.Category);
            Assert.Equal("Backup of web-01 finished after 3 minutes", service.CatalogManager.LocalizedMessageFor(
               "com.standin.backup.done.fullFormat", Args("vm.name", "web-01", "minutes", 3)));

            Assert.Equal("Power On virtual machine", service.TaskMetaData.GetTaskMetaDataLabel("VirtualMachine.powerOn"));
            // A task without metadata gets a marker label that names the task.
            Assert.Equal("** NO DESCRIPTION FOR: Folder.destroy", service.TaskMetaData.GetTaskMetaDataLabel("Folder.destroy"));
            service.Logout();

            // A server that stops answering: the login fails with a localized login error.
            server.Offline = true;
            ClientSpec clientSpec = ServiceManager.NewClientSpec();
            // A fresh client spec whose SoapServiceInfo is built from null, passed to a new
            // service for the failing login.
            clientSpec.SoapServiceInfo = new VirtualInfrastructure.Soap.SoapServiceInfo(null);
            LoginCompletedEventArgs failed = StartLogin(ServiceManager.NewVcService(clientSpec), server.Url, null);
            Assert.Equal(LoginCompletionStatus.Error, failed.CompletionStatus);
            Assert.IsType<LoginError>(failed.Error);
            Exception inner = failed.Error.InnerException;
            // The WebException sits some levels down in the chain of inner exceptions, so the loop
            // walks down until it reaches one.
            while (!(inner is WebException)) {
               inner = inner.InnerException;
            }
            // The login error's message must equal the localized login-failed text for that
            // WebException.
            Assert.Equal(ExceptionLocalizer.ToLoginFailedString((WebException)inner), failed.Error.Message);
         }
      }

      [Fact]
      public void ServerWithoutCatalogsUsesTheLocalOnes()
      {
         // Local catalogs are looked up under Catalogs/Default/vim/en next to the assembly.
         string folder = Path.Combine(Path.GetDirectoryName(typeof(CatalogManager).Assembly.Location), "Catalogs", "Default", "vim", "en");
         Directory.CreateDirectory(folder);
         File.WriteAllText(Path.Combine(folder, "local.vmsg"), "signature = sIgNaTuRe\nLocal.greeting.label = Hello {user}\n");
         try {
            using (var server = new StandInServer.Server()) {
               // With localizationManager cleared in the server content, the service has to use
               // the local catalog.
               server.Data.Set("ServiceInstance", "content.localizationManager", null);
               server.Start(0);
               VcService service = Session.NewService(server.Url);
               service.Login(Session.NewLoginSpec(server.Url, "admin", "secret"));
               Assert.Equal("Hello admin", service.CatalogManager.LocalizedMessageFor("Local.greeting.label", Args("user", "admin")));
               service.Logout();
            }
         } finally {
            // Goes three levels up from en and deletes the whole Catalogs folder this test
            // created.
            Directory.Delete(Path.Combine(folder, "..", "..", ".."), true);
         }
      }

      private enum Power { PoweredOn, PoweredOff, Suspended }

      [Fact]
      public void EnumLabelsComeFromResourcesOrServerDescriptions()
      {
         // An EnumList built from the type alone takes labels from resources, so PoweredOn gives
         // "Powered on".
         var power = new EnumList(typeof(Power));
         Assert.Equal("Powered on", power.Val(Power.PoweredOn));
         Assert.Equal(Power.Suspended, power.CsKey("Suspended"));

         var described = new ElementDescriptionArray();
         described.Append(new ElementDescription { Key = "notResponding", Label = "Not responding" });
         // With server descriptions, a described key gets its label, and a key without a
         // description falls back to its enum name.
         var states = new EnumList(typeof(HostSystem.ConnectionState), described);
         Assert.Equal("Not responding", states.Val(HostSystem.ConnectionState.notResponding));
         Assert.Equal("disconnected", states.Val(HostSystem.ConnectionState.disconnected));
         // VcKey maps a label back to its key, and VcVal maps a key to its label.
         Assert.Equal("notResponding", states.VcKey("Not responding"));
         Assert.Equal("Not responding", states.VcVal("notResponding"));
      }
   }
}
