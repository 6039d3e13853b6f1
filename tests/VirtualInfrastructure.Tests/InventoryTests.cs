/*
 * Exercises the inventory of a logged-in service while the tests change the server's data under
 * it. Each test opens a Session and activates the inventory through Load, which waits for the
 * first inventory event. It then reads nodes, topology answers or name reservations, and changes
 * data through s.Server.Data to watch the updates arrive. Until polls for results that come
 * asynchronously. Child, Subtree and PathOf walk the node tree, Mo fetches typed managed objects
 * by id, and Ids renders lists for compact asserts. Every expectation rests on the ids and names
 * that the session's server data holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using VmomiSupport;
using VmomiSupport.Inventory;
using Vmomi;
using Xunit;
using Meta = VmomiSupport.MetaTypes.Vmomi;

namespace VirtualInfrastructure.Tests
{
   /// <summary>Job 5: the inventory (InventoryData of a logged-in service).</summary>
   public class InventoryTests
   {
      /// <summary>
      /// The handler is attached before Activated is set, so an event raised during activation is
      /// not missed. The BlockingCollection carries the event from whatever thread raises it to the
      /// test thread, which waits at most 10 s. Only the first event is examined, and it must be
      /// NewInventoryData.
      /// </summary>
      static void Load(InventoryData inv)
      {
         var done = new BlockingCollection<InventoryEventArgs>();
         inv.InventoryEvent += (s, a) => done.Add(a);
         inv.Activated = true;
         InventoryEventArgs e;
         Assert.True(done.TryTake(out e, 10000), "inventory not loaded in time");
         Assert.Equal(InventoryEventType.NewInventoryData, e.EventType);
      }

      /// <summary>Waits (up to 10 s) until the inventory's updates make the condition true.</summary>
      static void Until(Func<bool> condition)
      {
         // Checks the condition every 20 ms. Once 10 000 ms have passed without it holding, the
         // assert fails the test instead of letting it hang.
         var sw = Stopwatch.StartNew();
         while (!condition()) {
            Assert.True(sw.ElapsedMilliseconds < 10000, "condition not met in time");
            Thread.Sleep(20);
         }
      }

      static T Mo<T>(VcService svc, string id) where T : ManagedObject
      {
         return svc.ManagedObjects.GetObject<T>(id);
      }

      /// <summary>
      /// Returns the first child with exactly that name, or null, so the asserts can check both
      /// presence and absence.
      /// </summary>
      static InventoryTreeNode Child(InventoryTreeNode node, string name)
      {
         return node.childNodes.FirstOrDefault(c => c.Name == name);
      }

      /// <summary>
      /// Lists the node and then its descendants, depth first. It only sees children already in
      /// childNodes, so unexpanded branches are left out. An object reached along two paths is
      /// listed twice, which is why the count below uses Distinct.
      /// </summary>
      static List<InventoryTreeNode> Subtree(InventoryTreeNode node)
      {
         var all = new List<InventoryTreeNode> { node };
         foreach (InventoryTreeNode c in node.childNodes) all.AddRange(Subtree(c));
         return all;
      }

      /// <summary>
      /// Joins names from the root down with "/", stopping at the node whose ParentNode is null.
      /// For example, root Datacenters with child DC1 gives "Datacenters/DC1".
      /// </summary>
      static string PathOf(InventoryTreeNode node)
      {
         return node.ParentNode == null ? node.Name : PathOf(node.ParentNode) + "/" + node.Name;
      }

      /// <summary>
      /// Ids are kept in input order, separated by spaces, with "-" for each null entry. For
      /// example, a, null, b gives "a - b", so an expected missing result stays visible in the
      /// string.
      /// </summary>
      static string Ids(IEnumerable<ManagedObject> objs)
      {
         return string.Join(" ", objs.Select(o => o == null ? "-" : o.Id));
      }

      [Fact]
      public void InventoryViewLoadsTheRootExpandsChildrenAndFollowsChanges()
      {
         using (var s = new Session()) {
            InventoryData inv = s.Service.Inventory;
            Load(inv);
            InventoryTreeNode root = inv.Root;
            // Loading builds only the root; its children appear once a children subscription is
            // set on it.
            Assert.Equal("Datacenters", root.Name);
            Assert.Empty(root.childNodes);

            // With Sync, DC1 is present as soon as the call returns, so it is read without
            // waiting; the datacenter's own four children still need Until.
            root.SetChildrenDataSubscription(this, true, InvocationType.Sync);
            InventoryTreeNode dc = Child(root, "DC1");
            Assert.NotNull(dc);
            Until(() => dc.childNodes.Count == 4);   // a datacenter's folders come with its folder
            InventoryTreeNode vmFolder = Child(dc, "vm");
            // With Async the children arrive later. The wait requires both the fetched list to
            // match ChildCount and that count to be 4.
            vmFolder.SetChildrenDataSubscription(this, true, InvocationType.Async);
            Until(() => vmFolder.childNodes.Count == vmFolder.ChildCount && vmFolder.ChildCount == 4);

            // Adding vm-99 to group-v3's childEntity on the server is expected to show up under
            // the expanded vm folder.
            var vm = new StandInServer.MObj("VirtualMachine", "vm-99");
            vm.Props["name"] = "new-vm";
            s.Server.Data.Add(vm, "group-v3", "childEntity");
            Until(() => Child(vmFolder, "new-vm") != null);
            var events = new BlockingCollection<string>();
            InventoryTreeNode added = Child(vmFolder, "new-vm");
            // Both listeners write to one queue. The removal message carries the renamed name,
            // which shows the rename reached the node before the removal did.
            added.DataChangeListeners += n => events.Add("changed " + n.Name);
            added.NodeRemovalListeners += n => events.Add("removed " + n.Name);
            s.Server.Data.Set("vm-99", "name", "newer-vm");
            Assert.True(events.TryTake(out string e, 10000));
            Assert.Equal("changed newer-vm", e);
            s.Server.Data.Remove("vm-99");
            Assert.True(events.TryTake(out e, 10000));
            Assert.Equal("removed newer-vm", e);
            Assert.Null(Child(vmFolder, "newer-vm"));

            // deactivated, as a relogin does, it is built afresh when activated again
            inv.Activated = false;
            // Deactivating drops the whole tree (IsPopulated false, Root null). Loading again
            // yields a new root object rather than the old one.
            Assert.False(inv.IsPopulated);
            Assert.Null(inv.Root);
            Load(inv);
            Assert.NotSame(root, inv.Root);
         }
      }

      [Theory]
      [InlineData("-noview")]
      [InlineData("container view")]
      public void NoViewAndContainerViewPathsLoadTheWholeTree(string path)
      {
         using (var s = new Session()) {
            InventoryData inv = s.Service.Inventory;
            if (path == "-noview") {
               // Set on the client spec before Load, so the option is in place when the inventory
               // activates.
               s.Service.ClientSpec.CommandLineOptions = new CommandLine(new[] { path });
            } else {
               // The other case asks for everything through a snapshot of a container at the root
               // folder, with no type filter.
               inv.RetrievesEntireInventory = true;
               inv.Snapshot = true;
               inv.Container = inv.RootFolder;
               inv.TypesOfInterest = null;
            }
            Load(inv);
            // Both paths must yield the full tree of 25 distinct objects, and vm-31 must be
            // reached through the cluster, its resource pool and the vApp.
            Assert.Equal(25, Subtree(inv.Root).Select(n => n.ManagedObject.Id).Distinct().Count());
            Assert.Equal("Datacenters/DC1/host/Cluster1/Resources/vApp1/app-01",
                         PathOf(inv.GetNode(Mo<VirtualMachine>(s.Service, "vm-31"))));
         }
      }

      [Fact]
      public void GetNodesBlockingAndWithCallbackForCachedAndUncachedEntities()
      {
         using (var s = new Session()) {
            InventoryData inv = s.Service.Inventory;
            Load(inv);
            var got = new BlockingCollection<string>();
            VirtualMachine vm30 = Mo<VirtualMachine>(s.Service, "vm-30");
            // held is kept alive until the final GC.KeepAlive. Without it, a collection could drop
            // the weakly kept node before the second request looks for it.
            InventoryTreeNode[] held = null;   // the secondary cache keeps nodes weakly
            // The callback must come for the loaded root folder and for the not yet loaded vm-30
            // together, with names in request order.
            inv.GetNodes(new ManagedObject[] { inv.RootFolder, vm30 }, ns => { held = ns; got.Add(string.Join(",", ns.Select(n => n.Name))); });
            Assert.True(got.TryTake(out string names, 10000), "no callback for an uncached entity");
            Assert.Equal("Datacenters,web-01", names);
            // now held by the secondary cache: the request is complete at once
            inv.GetNode(vm30, n => got.Add(n.Name));
            Assert.True(got.TryTake(out names, 10000), "no callback for a node the secondary cache holds");
            Assert.Equal("web-01", names);

            // In the blocking form, the property collector gets no entry: only the two virtual
            // machines come back, so nodes[1] is vm-33's node, which is a template.
            InventoryTreeNode[] nodes = inv.GetNodes(new ManagedObject[] {
                  Mo<VirtualMachine>(s.Service, "vm-31"), s.Service.ServiceInstanceContent.PropertyCollector,
                  Mo<VirtualMachine>(s.Service, "vm-33") });
            Assert.Equal("app-01 template-linux", string.Join(" ", nodes.Select(n => n.Name)));
            Assert.True(((VirtualMachineNode)nodes[1]).IsTemplate);

            // node30 is kept alive by GC.KeepAlive below, so its listener is still attached when
            // the rename arrives.
            InventoryTreeNode node30 = inv.GetNode(vm30);   // held: the secondary cache keeps it weakly
            node30.DataChangeListeners += n => got.Add(n.Name);
            s.Server.Data.Set("vm-30", "name", "web-02");
            Assert.True(got.TryTake(out names, 10000), "no change for a node fetched on demand");
            Assert.Equal("web-02", names);
            GC.KeepAlive(node30);
            GC.KeepAlive(held);
         }
      }

      [Fact]
      public void EnsureAncestrallyAvailableLoadsTheParentOrTheResourcePool()
      {
         using (var s = new Session()) {
            InventoryData inv = s.Service.Inventory;
            Load(inv);
            var prior = new List<string>();
            inv.PriorAncestrallyAvailable += mo => prior.Add(mo.Id);
            VirtualMachine vm30 = Mo<VirtualMachine>(s.Service, "vm-30"), vm32 = Mo<VirtualMachine>(s.Service, "vm-32");
            VirtualMachine vm33 = Mo<VirtualMachine>(s.Service, "vm-33");
            // vm-30 starts out not ancestrally available, since only the root was loaded.
            Assert.False(inv.IsAncestrallyAvailable(vm30, null));

            inv.EnsureAncestrallyAvailable(vm30, null, InvocationType.Sync);
            Assert.True(inv.IsAncestrallyAvailable(vm30, null));
            // The event fired once, for the object that was passed in, before it became available.
            Assert.Equal(new[] { "vm-30" }, prior);
            Assert.Equal("vm", inv.GetNode(vm30).ParentNode.Name);

            PropertyPath pool = Meta.VirtualMachine.PropertyPath.ResourcePool;
            // With the resource-pool path, the pool's ancestry is loaded rather than the folder's,
            // and the node is linked to its pool node, resgroup-14.
            inv.EnsureAncestrallyAvailable(vm32, pool, InvocationType.Sync);
            Assert.True(inv.IsAncestrallyAvailable(vm32, pool));
            Assert.Equal("resgroup-14", ((VirtualMachineNode)inv.GetNode(vm32)).ResourcePoolNode.ManagedObject.Id);

            // The Async variant returns at once, so availability is polled.
            inv.EnsureAncestrallyAvailable(vm33, null, InvocationType.Async);   // opens the vm folder
            Until(() => inv.IsAncestrallyAvailable(vm33, null));
         }
      }

      [Fact]
      public void TopologyQueriesAndRelationshipLookups()
      {
         using (var s = new Session()) {
            InventoryData inv = s.Service.Inventory;
            Load(inv);
            Topology t = inv.Topology;
            // A local shorthand that looks objects up in this session's service.
            T E<T>(string id) where T : ManagedObject { return Mo<T>(s.Service, id); }
            VirtualMachine vm30 = E<VirtualMachine>("vm-30"), vm31 = E<VirtualMachine>("vm-31"),
               vm32 = E<VirtualMachine>("vm-32"), vm33 = E<VirtualMachine>("vm-33");
            Datacenter dc = E<Datacenter>("datacenter-2");
            Folder vmFolder = E<Folder>("group-v3");
            HostSystem host10 = E<HostSystem>("host-10"), host13 = E<HostSystem>("host-13");
            ComputeResource standalone = E<ComputeResource>("domain-s12");
            ClusterComputeResource cluster = E<ClusterComputeResource>("domain-c7");
            DistributedVirtualSwitch dvs = E<DistributedVirtualSwitch>("dvs-60");

            // vm-31's parent is the vApp rather than the folder, and host-10's parent is the
            // cluster.
            Assert.Equal("group-v3 resgroup-v21 domain-c7", Ids(new[] { t.ParentOf(vm30), t.ParentOf(vm31), t.ParentOf(host10) }));
            // vm-33 has no resource pool, so it shows as "-".
            Assert.Equal("resgroup-8 resgroup-v21 -", Ids(new[] { t.ResourcePoolOf(vm30), t.ResourcePoolOf(vm31), t.ResourcePoolOf(vm33) }));
            Assert.Equal("group-v3", t.ParentFolderOf(E<VirtualApp>("resgroup-v21")).Id);
            Assert.Equal(typeof(VirtualMachine), t.ChildTypeOf(vmFolder));
            Assert.Equal("group-v3 group-h4 group-s5 group-n6", Ids(t.ChildrenOf(dc)));
            // A cluster's children are its hosts followed by its root resource pool.
            Assert.Equal("host-10 host-11 resgroup-8", Ids(t.ChildrenOf(cluster)));
            Assert.Equal("dvs-60", t.DvsOf(E<Vmomi.Dvs.DistributedVirtualPortgroup>("dvportgroup-61")).Id);
            Assert.Equal("dvportgroup-62", Ids(t.UplinkPortgroupsOf(dvs).Cast<ManagedObject>()));
            Assert.Equal(3, t.ChildCountOfType<VirtualMachine>(vmFolder, ContainmentType.Direct));
            // Three virtual machines sit directly in the vm folder; counting recursively from the
            // datacenter adds vm-31 inside the vApp, giving 4.
            Assert.Equal(4, t.ChildCountOfType<VirtualMachine>(dc, ContainmentType.Recursive));

            // A standalone compute resource and its resource pool both resolve to their single
            // host, host-13.
            Assert.Equal("host-10 host-13 host-13", Ids(new[] { inv.HostFor[vm30], inv.HostFor[standalone], inv.HostFor[E<ResourcePool>("resgroup-14")] }));
            Assert.Equal("resgroup-8 resgroup-14 resgroup-14", Ids(new[] { inv.ResourcePoolFor[vm30], inv.ResourcePoolFor[standalone], inv.ResourcePoolFor[host13] }));
            // vm-33 has no compute resource ("-"), yet the next assert still finds its datacenter.
            Assert.Equal("domain-c7 domain-c7 domain-s12 -", Ids(new[] { inv.ComputeResourceFor[host10],
               inv.ComputeResourceFor[E<ResourcePool>("resgroup-20")], inv.ComputeResourceFor[vm32], inv.ComputeResourceFor[vm33] }));
            Assert.Equal("datacenter-2 datacenter-2 datacenter-2", Ids(new[] { inv.DatacenterFor[vm31], inv.DatacenterFor[vm33], inv.DatacenterFor[E<Datastore>("datastore-40")] }));
            Assert.Equal("vm-32", Ids(inv.VirtualMachineFor[host13]));

            // Once the server's removal reaches the topology, Exists turns false and the recursive
            // count drops from 4 to 3.
            s.Server.Data.Remove("vm-33");
            Until(() => !t.Exists(vm33));
            Assert.Equal(3, t.ChildCountOfType<VirtualMachine>(dc, ContainmentType.Recursive));
         }
      }

      [Fact]
      public void ReserveUniqueNameForNewChildSkipsTakenAndReservedNames()
      {
         using (var s = new Session()) {
            InventoryData inv = s.Service.Inventory;
            Load(inv);
            var vmFolder = Mo<Folder>(s.Service, "group-v3");
            // "web-01" is taken in the vm folder, so a suffix is added. The first reservation then
            // counts as taken, so the next one gets " 2".
            Assert.Equal("web-01 1", inv.ReserveUniqueNameForNewChild(vmFolder, "web-01"));
            Assert.Equal("web-01 2", inv.ReserveUniqueNameForNewChild(vmFolder, "web-01"));
            // Reservations are per folder: the host folder has no web-01, so the name comes back
            // unchanged.
            Assert.Equal("web-01", inv.ReserveUniqueNameForNewChild(Mo<Folder>(s.Service, "group-h4"), "web-01"));
            // Names chosen by type use the type's default name, with "(n)" for clashes.
            Assert.Equal("New Folder", inv.ReserveUniqueNameForNewChild(vmFolder, typeof(Folder)));
            Assert.Equal("New Folder (1)", inv.ReserveUniqueNameForNewChild(vmFolder, typeof(Folder)));
            // Only the most recent reservation is released, so "New Folder (1)" can be handed out
            // again.
            inv.DiscardLatestChildNameReservation();
            Assert.Equal("New Folder (1)", inv.ReserveUniqueNameForNewChild(vmFolder, typeof(Folder)));
            Assert.Equal("New Cluster", inv.ReserveUniqueNameForNewChild(Mo<Folder>(s.Service, "group-h4"), typeof(ClusterComputeResource)));
         }
      }
   }
}
