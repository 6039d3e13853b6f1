/*
 * Tests PermissionsManager against server data changed while the session runs. It covers privilege
 * handlers that follow the user's effective role and the role list, method handlers that follow an
 * entity's disabled methods, and direct checks made without a loaded inventory. Handler
 * notifications go into BlockingCollections and are taken with timeouts by Next and Until, so a
 * missing notification fails the test instead of hanging it. Server data is changed through
 * Data.Set, Data.Change and Data.Remove on the server that Session started.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using StandInServer;
using VirtualInfrastructure;
using VmomiSupport;
using Xunit;
using Meta = VmomiSupport.MetaTypes.Vmomi;

namespace VirtualInfrastructure.Tests
{
   /// <summary>Job 7: privileges, method enablement and roles (PermissionsManager).</summary>
   public class PrivilegeTests
   {
      static readonly PrivilegeId PowerOn = new PrivilegeId("VirtualMachine.Interact.PowerOn");

      /// <summary>Activates the service's inventory, as the login does, and waits until it is loaded.</summary>
      internal static void LoadInventory(Session session)
      {
         // The handler is attached before Activated is set so the load event cannot be missed; the
         // test fails if no event comes within 10 seconds or if the event carries an error.
         var loaded = new ManualResetEvent(false);
         InventoryEventArgs result = null;
         session.Service.Inventory.InventoryEvent += (inv, e) => { result = e; loaded.Set(); };
         session.Service.Inventory.Activated = true;
         Assert.True(loaded.WaitOne(10000), "inventory not loaded");
         Assert.Null(result.Error);
      }

      internal static T Next<T>(BlockingCollection<T> queue)
      {
         T item;
         // Waits at most 5 seconds for one item.
         Assert.True(queue.TryTake(out item, 5000), "no notification");
         return item;
      }

      /// <summary>Takes notifications until one matches.</summary>
      internal static T Until<T>(BlockingCollection<T> queue, Func<T, bool> match)
      {
         T item;
         // Items that don't match are discarded; every take still has Next's 5-second limit, so
         // the loop fails once notifications stop.
         while (!match(item = Next(queue))) { }
         return item;
      }

      /// <summary>
      /// Builds a server-side array of type string, the form that disabledMethod and privilege
      /// lists take here.
      /// </summary>
      static Arr Strings(params string[] items) { return new Arr("string", items); }

      [Fact]
      public void PrivilegeHandlerFollowsEffectiveRoles()
      {
         using (var session = new Session()) {
            LoadInventory(session);
            PermissionsManager pm = session.Service.PermissionsManager;
            var vm = session.Service.ManagedObjects.GetObject<Vmomi.VirtualMachine>("vm-30");
            var node = session.Service.Inventory.GetNode(vm);   // held, as a client holds what it shows
            var granted = new BlockingCollection<bool>();
            // A new handler is first called with the current grant; admin starts out holding
            // PowerOn.
            pm.AddHandler(vm, PowerOn, a => granted.Add(a.Granted));
            Assert.True(Next(granted));
            // the server answers the role of the user's nearest permission: ReadOnly on the VM
            session.Server.Data.Set("vm-30", "permission", new Arr("Permission", new object[] {
               new DObj("Permission").With("entity", new Mor("VirtualMachine", "vm-30"), "principal", "admin",
                  "group", false, "roleId", -2, "propagate", true) }));
            // The permission on the VM itself, with role -2 (ReadOnly, as the next test shows),
            // now decides the grant, so the handler reports false and the direct check agrees.
            Assert.False(Next(granted));
            Assert.False(pm.IsPrivilegeGrantedOnEntity(vm, PowerOn));
            // Keeps the inventory node reachable until the checks are done.
            GC.KeepAlive(node);
         }
      }

      [Fact]
      public void RoleListChangesReachHandlersAndLookups()
      {
         using (var session = new Session()) {
            LoadInventory(session);
            var pm = (PermissionsManager2)session.Service.PermissionsManager;
            Vmomi.Folder root = session.Service.ServiceInstanceContent.RootFolder;
            var granted = new BlockingCollection<bool>();
            pm.AddHandler(root, new PrivilegeId("System.Read"), a => granted.Add(a.Granted));
            Assert.True(Next(granted));
            // RoleById resolves role ids, and GetRole returns null for an unknown id.
            Assert.Equal("ReadOnly", pm.RoleById[-2].Name);
            Assert.Null(pm.GetRole(42));

            var data = session.Server.Data;
            // Replaces the privileges of the first role in the server's roleList with System.View
            // alone.
            data.Change(() => ((DObj)((Arr)data.Get("AuthorizationManager", "roleList")).Items[0])["privilege"] = Strings("System.View"));
            // System.Read is gone, so the root handler turns false; GetRole(-1) shows the new
            // list, which identifies the changed role as -1.
            Assert.False(Next(granted));
            Assert.Equal(new[] { "System.View" }, pm.GetRole(-1).Privilege.ToArray());
         }
      }

      [Fact]
      public void MethodHandlersFollowDisabledMethods()
      {
         using (var session = new Session()) {
            LoadInventory(session);
            var pm = (PermissionsManager2)session.Service.PermissionsManager;
            var vm = session.Service.ManagedObjects.GetObject<Vmomi.VirtualMachine>("vm-30");
            var vm31 = session.Service.ManagedObjects.GetObject<Vmomi.VirtualMachine>("vm-31");
            // held, as a client holds what it shows: the inventory keeps them weakly
            var nodes = session.Service.Inventory.GetNodes(new ManagedObject[] { vm, vm31 });
            var enabled = new BlockingCollection<bool>();
            var disabledSets = new BlockingCollection<MethodName[]>();
            // There are two kinds of handler: one receives Enabled for a single method, the other
            // receives the entity's whole set of disabled methods.
            pm.AddHandler(vm, Meta.VirtualMachine.CreateSnapshot, a => enabled.Add(a.Enabled));
            pm.AddHandler(vm, a => disabledSets.Add(a.DisabledMethods.ToArray()));

            // The server's names ending in _Task must be matched to client method names such as
            // Meta.VirtualMachine.CreateSnapshot.
            session.Server.Data.Set("vm-30", "disabledMethod", Strings("PowerOnVM_Task", "CreateSnapshot_Task"));
            // Until, not Next, because notifications carrying the earlier state may still be
            // queued.
            Until(enabled, e => !e);
            Until(disabledSets, set => set.Contains(Meta.VirtualMachine.CreateSnapshot));
            Assert.False(pm.IsMethodEnabledOnEntity(vm, Meta.VirtualMachine.CreateSnapshot));
            Assert.Contains(Meta.VirtualMachine.CreateSnapshot, pm.MethodsDisabledOnEntity(vm));

            session.Server.Data.Set("vm-30", "disabledMethod", Strings());
            // An empty list enables the method again.
            Until(enabled, e => e);

            // a method handler added once the entity's disabled methods are known starts from them
            var vm31Sets = new BlockingCollection<MethodName[]>();
            session.Server.Data.Set("vm-31", "disabledMethod", Strings("CreateSnapshot_Task"));
            pm.AddHandler(vm31, a => vm31Sets.Add(a.DisabledMethods.ToArray()));
            Until(vm31Sets, set => set.Contains(Meta.VirtualMachine.CreateSnapshot));
            var vm31Enabled = new BlockingCollection<bool>();
            pm.AddHandler(vm31, Meta.VirtualMachine.CreateSnapshot, a => vm31Enabled.Add(a.Enabled));
            // Next, not Until: the handler's first call already reports the method disabled.
            Assert.False(Next(vm31Enabled));
            Assert.False(pm.IsMethodEnabledOnEntity(vm31, Meta.VirtualMachine.CreateSnapshot));
            GC.KeepAlive(nodes);
         }
      }

      /// <summary>Checks that read the server (no inventory): a denied read grants nothing, an entity
      /// gone from the server stays allowed (unknown).</summary>
      [Fact]
      public void ChecksWithoutCachedData()
      {
         using (var session = new Session()) {
            PermissionsManager pm = session.Service.PermissionsManager;
            var objects = session.Service.ManagedObjects;
            var vm30 = objects.GetObject<Vmomi.VirtualMachine>("vm-30");
            var vm32 = objects.GetObject<Vmomi.VirtualMachine>("vm-32");
            var vm33 = objects.GetObject<Vmomi.VirtualMachine>("vm-33");
            Assert.Throws<ArgumentNullException>(() => pm.CheckPrivilege(null, PowerOn));
            // admin holds PowerOn on vm-30.
            Assert.True(pm.CheckPrivilege(vm30, PowerOn));
            // reader holds ReadOnly from the root folder down
            VcService readerService = Session.NewService(session.Server.Url);
            readerService.Login(Session.NewLoginSpec(session.Server.Url, "reader", "reader"));
            var readerVm = readerService.ManagedObjects.GetObject<Vmomi.VirtualMachine>("vm-30");
            Assert.False(readerService.PermissionsManager.CheckPrivilege(readerVm, PowerOn));
            readerService.Logout();
            // An unknown privilege id is not granted.
            Assert.False(pm.CheckPrivilege(vm30, new PrivilegeId("No.Such")));
            Assert.True(pm.IsMethodEnabledOnEntity(vm30, Meta.VirtualMachine.CreateSnapshot));
            var vm31 = objects.GetObject<Vmomi.VirtualMachine>("vm-31");
            session.Server.Data.Set("vm-31", "disabledMethod", Strings("CreateSnapshot_Task"));
            // The server data for vm-30 disables exactly PowerOnVM_Task, which is separate from
            // the PowerOn privilege that stayed granted above.
            var byEntity = ((PermissionsManager2)pm).MethodsDisabledOnEntities(new Vmomi.ManagedEntityArray(new Vmomi.ManagedEntity[] { vm30, vm31 }));
            Assert.Equal("PowerOnVM_Task", byEntity[vm30].Single().Value);
            Assert.Contains(Meta.VirtualMachine.CreateSnapshot, byEntity[vm31]);

            var data = session.Server.Data;
            // Hides vm-33's effectiveRole and disabledMethod from the session, so both reads are
            // denied.
            data.Change(() => data.Find("vm-33").NoAccess.UnionWith(new[] { "effectiveRole", "disabledMethod" }));
            Assert.False(pm.CheckPrivilege(vm33, PowerOn));
            Assert.False(pm.IsMethodEnabledOnEntity(vm33, Meta.VirtualMachine.CreateSnapshot));

            data.Remove("vm-32");
            Assert.True(pm.CheckPrivilege(vm32, PowerOn));
            Assert.True(pm.IsMethodEnabledOnEntity(vm32, Meta.VirtualMachine.CreateSnapshot));
         }
      }
   }
}
