/*
 * Checks that the entity data managers on a Session follow changes made to the test server's data:
 * tags, fault tolerance config, custom values and field definitions, alarm data, EVC mode lookups
 * and the extension list. Most tests register a listener that pushes ids or strings into a
 * BlockingCollection. They then edit server data through Data.Set or Data.Change, and check both
 * what the listener received and what the manager's query methods return. Ids, TagKeys and Get
 * turn managed objects and tag arrays into plain values that the assertions can compare. The last
 * test checks that ServiceManager hands out one Service per url and cookie, and lets a service
 * uuid be set only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using StandInServer;
using VirtualInfrastructure;
using VmomiSupport;
using Xunit;
using static VirtualInfrastructure.Tests.PrivilegeTests;

namespace VirtualInfrastructure.Tests
{
   /// <summary>Jobs 8 to 11: tags, fault tolerance data, custom values, alarms, EVC modes, extensions.</summary>
   public class EntityServiceTests
   {
      /// <summary>
      /// Projects entities to their ids, so that listener arguments can be compared as string
      /// arrays.
      /// </summary>
      static string[] Ids(IEnumerable<Vmomi.ManagedEntity> entities) { return entities.Select(e => e.Id).ToArray(); }

      /// <summary>
      /// A null tag array stays null instead of becoming an empty array, so a test can assert that
      /// an untagged entity reports null.
      /// </summary>
      static string[] TagKeys(Vmomi.TagArray tags) { return tags == null ? null : tags.Select(t => t.Key).ToArray(); }

      /// <summary>
      /// Looks up a managed object by its id in the session's object table, typed as T.
      /// </summary>
      static T Get<T>(Session session, string id) where T : ManagedObject
      {
         return session.Service.ManagedObjects.GetObject<T>(id);
      }

      [Fact]
      public void TagsFollowTheServer()
      {
         using (var session = new Session()) {
            LoadInventory(session);
            ManagedEntityTagsManager tags = session.Service.ManagedEntityTagsManager;
            var added = new BlockingCollection<string[]>();
            var changed = new BlockingCollection<string[]>();
            // Each callback adds exactly one array to each collection, even if that array is
            // empty, so added and changed stay in step; the predicates below pick out the report
            // that names vm-30.
            tags.ChangeListeners += (s, a, c) => { added.Add(Ids(a)); changed.Add(Ids(c)); };
            var vm = Get<Vmomi.VirtualMachine>(session, "vm-30");
            // the node is held as a client holds what it shows: the secondary cache keeps it weakly
            var node = session.Service.Inventory.GetNode(vm);
            Until(added, ids => ids.Contains("vm-30"));
            // Keys keep the server's order and case; the next line searches for "production" in
            // lower case and still expects vm-30, so this test expects EntitiesWithTag to match
            // tag keys regardless of case.
            Assert.Equal(new[] { "Production", "Web" }, TagKeys(tags.TagsFor(vm)));
            Assert.Contains(vm, tags.EntitiesWithTag("production"));

            // Replacing the whole tag array drops Production and adds Db, so the listener should
            // report vm-30 as changed.
            session.Server.Data.Set("vm-30", "tag", new Arr("Tag", new object[] { new DObj("Tag").With("key", "Web"), new DObj("Tag").With("key", "Db") }));
            Until(changed, ids => ids.Contains("vm-30"));
            Assert.Equal(new[] { "Web", "Db" }, TagKeys(tags.TagsFor(vm)));
            // After the removal, the Production lookup must no longer include vm-30.
            Assert.DoesNotContain(vm, tags.EntitiesWithTag("Production"));

            // An empty tag array on the server is the case checked next.
            session.Server.Data.Set("vm-30", "tag", new Arr("Tag"));
            Until(changed, ids => ids.Contains("vm-30"));
            // Zero tags come back as null rather than as an empty array.
            Assert.Null(tags.TagsFor(vm));
            // Keeps the node reachable up to this point, so the weakly held cache entry survives
            // every step above.
            GC.KeepAlive(node);
         }
      }

      [Fact]
      public void FaultToleranceDataFollowsTheServer()
      {
         using (var session = new Session()) {
            LoadInventory(session);
            VMFTConfigDataManager ft = session.Service.VMFTConfigDataManager;
            var added = new BlockingCollection<string[]>();
            var changed = new BlockingCollection<string[]>();
            ft.ChangeListeners += (s, a, c) => { added.Add(Ids(a)); changed.Add(Ids(c)); };
            var vm = Get<Vmomi.VirtualMachine>(session, "vm-31");
            // The node is cast to VirtualMachineNode to read its FaultToleranceInfo, which is
            // checked apart from what the manager returns.
            var node = (VirtualMachineNode)session.Service.Inventory.GetNode(vm);
            Until(added, ids => ids.Contains("vm-31"));
            Assert.Equal("vm-31", node.FaultToleranceInfo.PrimaryVM.Id);
            // The config info must be of the secondary type, and its PrimaryVM must point back to
            // vm-31.
            var info = Assert.IsType<Vmomi.Vm.FaultToleranceSecondaryConfigInfo>(ft.FTConfigInfoFor(vm));
            Assert.Equal("vm-31", info.PrimaryVM.Id);
            Assert.Equal(Vmomi.VirtualMachine.FaultToleranceState.running, ft.FTStateFor(vm));
            // vm-33 carries no fault tolerance data, so its lookup returns null.
            Assert.Null(ft.FTConfigInfoFor(Get<Vmomi.VirtualMachine>(session, "vm-33")));

            // Role and state are changed together inside a single Change block.
            session.Server.Data.Change(() => {
               session.Server.Data.Set("vm-31", "config.ftInfo.role", 2);
               session.Server.Data.Set("vm-31", "summary.runtime.faultToleranceState", new Prim("VirtualMachineFaultToleranceState", "needSecondary"));
            });
            // The predicate waits for role 2 in the manager itself, not only for a report that
            // names vm-31.
            Until(changed, ids => ids.Contains("vm-31") && ft.FTConfigInfoFor(vm).Role == 2);
            // The node updates separately from the manager, so this polls up to 100 times 20 ms,
            // about 2 seconds, before asserting.
            for (int i = 0; i < 100 && node.FaultToleranceInfo.Role != 2; i++) Thread.Sleep(20);
            Assert.Equal(2, node.FaultToleranceInfo.Role);
            Assert.Equal(Vmomi.VirtualMachine.FaultToleranceState.needSecondary, ft.FTStateFor(vm));
         }
      }

      [Fact]
      public void CustomValuesFollowTheServer()
      {
         using (var session = new Session()) {
            LoadInventory(session);
            // The two custom field definitions come back in server order.
            Assert.Equal(new[] { "Owner", "Cost center" }, session.Service.CustomFields.Select(f => f.Name).ToArray());
            var node = session.Service.Inventory.GetNode(Get<Vmomi.VirtualMachine>(session, "vm-30"));
            var values = new BlockingCollection<string>();
            // Each notification is flattened to "key=value" pairs joined by commas; for example,
            // keys 101 and 102 give "101=db-team,102=cc-7".
            node.CustomValueChangeListeners += (n, v) => values.Add(string.Join(",", v.Cast<Vmomi.CustomFieldsManager.StringValue>().Select(x => x.Key + "=" + x.Value)));
            // The first notification carries the value already on the server, before any change is
            // made.
            Assert.Equal("101=ops-team", Next(values));

            session.Server.Data.Set("vm-30", "value", new Arr("CustomFieldValue", new object[] {
               new DObj("CustomFieldStringValue").With("key", 101, "value", "db-team"),
               new DObj("CustomFieldStringValue").With("key", 102, "value", "cc-7") }));
            Assert.Equal("101=db-team,102=cc-7", Next(values));
            Assert.Equal(2, node.CustomValue.Count);

            var fieldsChanged = new ManualResetEvent(false);
            session.Service.OnCustomFieldsChange += s => fieldsChanged.Set();
            // The field array is taken from the server and its Items are edited in place inside
            // Change, instead of being replaced with Set.
            var fields = (Arr)session.Server.Data.Get("CustomFieldsManager", "field");
            session.Server.Data.Change(() => fields.Items.Add(new DObj("CustomFieldDef").With("key", 103, "name", "Backup", "type", "string")));
            // Waits at most 5 seconds for OnCustomFieldsChange to fire.
            Assert.True(fieldsChanged.WaitOne(5000));
            // The new field is appended after the two existing ones, at index 2.
            Assert.Equal("Backup", session.Service.CustomFields[2].Name);
         }
      }

      [Fact]
      public void AlarmListenerGetsInfoAndChanges()
      {
         using (var session = new Session()) {
            AlarmDataManager alarms = session.Service.AlarmsDataManager;
            var alarm = Get<Vmomi.Alarm.Alarm>(session, "alarm-1");
            var first = new BlockingCollection<string>();
            var second = new BlockingCollection<string>();
            // The handler is kept in a variable so that the same delegate can be passed to
            // RemoveListener later.
            NotifyHandler<AlarmData> one = d => first.Add(d.AlarmInfo.Name);
            alarms.AddListener(new List<Vmomi.Alarm.Alarm> { alarm }, one);
            // Adding a listener delivers the alarm's current data right away.
            Assert.Equal("Host connection and power state", Next(first));

            // A second listener on the same alarm; each change must now reach both listeners.
            alarms.AddListener(new List<Vmomi.Alarm.Alarm> { alarm }, d => second.Add(d.AlarmInfo.Name));
            session.Server.Data.Set("alarm-1", "info.name", "Host state");
            Assert.Equal("Host state", Next(first));
            Assert.Equal("Host state", Next(second));
            Assert.Equal("Host state", alarms[alarm].AlarmInfo.Name);

            // Only the first listener is removed; the second still gets an update, even for a
            // description change that leaves the name unchanged.
            alarms.RemoveListener(one);
            session.Server.Data.Set("alarm-1", "info.description", "changed");
            Assert.Equal("Host state", Next(second));
            // The removed listener must have received nothing further.
            Assert.Empty(first);
            // alarm-2 has no listener, and the indexer returns null for it.
            Assert.Null(alarms[Get<Vmomi.Alarm.Alarm>(session, "alarm-2")]);
         }
      }

      [Fact]
      public void EvcModesByKeyAndVendor()
      {
         using (var session = new Session()) {
            EvcDataManager evc = session.Service.EvcDataManager;
            // Initialize is called directly; the loop then polls up to 250 times 20 ms, 5 seconds,
            // until three modes are present.
            evc.Initialize(session.Service.ServiceInstance);
            for (int i = 0; i < 250 && evc.EvcModes.Count < 3; i++) Thread.Sleep(20);
            // the lookup is one map for the process: an earlier login may have filled it before this
            // reply, which then rebuilds it
            Thread.Sleep(500);
            Assert.Equal(new[] { "intel-gen1", "intel-gen2", "amd-gen1" }, evc.EvcModes.Select(m => m.Key).ToArray());
            Assert.Equal("Intel generation 2", evc.EvcModeForKey["intel-gen2"].Label);
            Assert.Equal(new[] { "intel-gen1", "intel-gen2" }, evc.EvcModesForVendor["intel"].Select(m => m.Key).ToArray());
            // An unknown key, or a null key, yields an entry whose Key is null rather than
            // throwing or returning null.
            Assert.Null(evc.EvcModeForKey["via-gen1"].Key);
            Assert.Null(evc.EvcModeForKey[null].Key);
            // An unknown vendor and an empty vendor both give an empty list.
            Assert.Empty(evc.EvcModesForVendor["via"]);
            Assert.Empty(evc.EvcModesForVendor[""]);
         }
      }

      [Fact]
      public void ExtensionListFollowsTheServer()
      {
         const string key = "com.example.standin.plugin";
         using (var session = new Session()) {
            VcExtensionManager extensions = session.Service.VcExtensionManager;
            // GetExtensionManager returns the very same instance for the same service.
            Assert.Same(extensions, VcExtensionManager.GetExtensionManager(session.Service));
            var updated = new BlockingCollection<string>();
            var removed = new BlockingCollection<string>();
            // Updates report key and version, for example "key 1.0.0"; removals report only the
            // key.
            extensions.ChangeListeners += (s, u, r) => {
               foreach (var e in u) updated.Add(e.Key + " " + e.Version);
               foreach (var k in r) removed.Add(k);
            };
            Assert.Equal(key + " 1.0.0", Next(updated));
            Assert.Equal("Example", extensions.GetExtension(key).Company);

            // The quoted key in the path addresses a single entry of extensionList.
            session.Server.Data.Set("ExtensionManager", "extensionList[\"" + key + "\"].version", "2.0.0");
            Assert.Equal(key + " 2.0.0", Next(updated));
            // Setting the entry to null removes it, which the listener reports through its removed
            // keys.
            session.Server.Data.Set("ExtensionManager", "extensionList[\"" + key + "\"]", null);
            Assert.Equal(key, Next(removed));
            Assert.Null(extensions.GetExtension(key));
         }
      }

      [Fact]
      public void ExtensionServiceSharesTheSessionOfItsCookie()
      {
         using (var session = new Session()) {
            var url = new Uri(session.Server.Url);
            Cookie cookie = session.Service.SessionCookie;
            // The same url and cookie must give the same Service object on both calls.
            Service extension = ServiceManager.GetService(url, cookie);
            Assert.Same(extension, ServiceManager.GetService(url, cookie));
            var sessionManager = extension.ManagedObjects.GetObject<Vmomi.SessionManager>("SessionManager");
            // The service built from the cookie can call the session manager; the ticket prefix
            // shows that the call reached the server.
            Assert.StartsWith("cst-", sessionManager.AcquireSessionTicket(null));

            ServiceManager.SetServiceUUID(extension, "uuid-1");
            // Setting the same uuid again is accepted; a different uuid on this service, or the
            // same uuid on another service, throws InvalidOperationException.
            ServiceManager.SetServiceUUID(extension, "uuid-1");
            Assert.Throws<InvalidOperationException>(() => ServiceManager.SetServiceUUID(extension, "uuid-2"));
            Assert.Throws<InvalidOperationException>(() => ServiceManager.SetServiceUUID(session.Service, "uuid-1"));
            // A null url or a null cookie throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => ServiceManager.GetService(null, cookie));
            Assert.Throws<ArgumentNullException>(() => ServiceManager.GetService(url, null));
         }
      }
   }
}
