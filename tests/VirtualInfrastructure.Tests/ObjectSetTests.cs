/*
 * Tests the object-set providers made by the provider factory, and the container-view repository
 * of a logged-in session. Each provider is built for a container and element types. It is then
 * either read once through GetObjectSet or subscribed, with every notification turned into a
 * string on a BlockingCollection that Delta takes within Timeout. Server changes made through
 * s.Server.Data drive additions, removals and renames. Providers that depend on the topology need
 * LoadInventory first, and one test checks which provider class the factory picks for each
 * container before and after loading.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using VirtualInfrastructure.ObjectSetProvider;
using VirtualInfrastructure.Utils;
using VmomiSupport;
using VmomiSupport.Providers;
using Vmomi;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   /// <summary>Job 6: object sets from the provider factory and the container-view repository.</summary>
   public class ObjectSetTests
   {
      /// <summary>
      /// Milliseconds, used by every wait.
      /// </summary>
      const int Timeout = 10000;

      static T Mo<T>(Session s, string id) where T : ManagedObject
      {
         return s.Service.ManagedObjects.GetObject<T>(id);
      }

      static string Ids<T>(IEnumerable<T> set) where T : ManagedObject
      {
         // Sorted, so the order in which a set is delivered does not matter. An empty set gives
         // "".
         return string.Join(" ", set.Select(m => m.Id).OrderBy(x => x));
      }

      static string Ids<T>(IEnumerable<ObjectView<T>> set) where T : ManagedObject
      {
         return Ids(set.Select(v => v.Entity));
      }

      static string Names<T>(IEnumerable<ObjectView<T>> set)
      {
         // Takes the first retrieved property as the name, or "?" when none was retrieved. This is
         // correct only where the name is the sole property requested.
         return string.Join(" ", set.Select(v => v.Properties.Count == 0 ? "?" : (string)v.Properties[0].Val).OrderBy(x => x));
      }

      /// <summary>Loads the inventory (topology) as the login's post-login step does.</summary>
      static void LoadInventory(Session s)
      {
         var done = new BlockingCollection<InventoryEventArgs>();
         s.Service.Inventory.InventoryEvent += (sender, a) => done.Add(a);
         s.Service.Inventory.Activated = true;
         InventoryEventArgs e;
         Assert.True(done.TryTake(out e, Timeout), "inventory not loaded in time");
         Assert.Equal(InventoryEventType.NewInventoryData, e.EventType);
      }

      static string Delta(BlockingCollection<string> q)
      {
         string d;
         Assert.True(q.TryTake(out d, Timeout), "no change in time");
         return d;
      }

      static NotifyHandler<DeltaObjectSetChangeEventArgs<T>> Deltas<T>(BlockingCollection<string> q) where T : ManagedObject
      {
         // Formats a delta as "+added -removed". For example, adding vm-30 and vm-31 with nothing
         // removed gives "+vm-30 vm-31 -".
         return a => q.Add("+" + Ids(a.Added) + " -" + Ids(a.Removed));
      }

      [Fact]
      public void HostProviderListsItsVmsAndReportsARemoval()
      {
         using (var s = new Session()) {
            var p = Factory.NewPartialUpdatesObjectSetProvider<VirtualMachine>(Mo<HostSystem>(s, "host-10"), new[] { typeof(VirtualMachine) });
            var q = new BlockingCollection<string>();
            p.SubscribeForUpdates(Deltas<VirtualMachine>(q));
            // The first delivery after subscribing is the whole current set, given as additions.
            Assert.Equal("+vm-30 vm-31 vm-33 -", Delta(q));
            Assert.Equal("vm-30 vm-31 vm-33", Ids(p.GetObjectSet()));
            // a late subscriber alone catches up
            var late = new BlockingCollection<string>();
            p.SubscribeForUpdates(Deltas<VirtualMachine>(late));
            // The late subscriber gets the same catch-up on its own. q's next entry is only the
            // removal, so q was not sent the catch-up again.
            Assert.Equal("+vm-30 vm-31 vm-33 -", Delta(late));
            s.Server.Data.Remove("vm-33");
            Assert.Equal("+ -vm-33", Delta(q));

            // read before anyone subscribes, the provider still follows the host once subscribed
            var read = Factory.NewPartialUpdatesObjectSetProvider<VirtualMachine>(Mo<HostSystem>(s, "host-10"), new[] { typeof(VirtualMachine) });
            // Built after vm-33's removal, so it reads two VMs. Subscribing afterwards still
            // yields the full set as the first delta.
            Assert.Equal("vm-30 vm-31", Ids(read.GetObjectSet()));
            var rq = new BlockingCollection<string>();
            read.SubscribeForUpdates(Deltas<VirtualMachine>(rq));
            Assert.Equal("+vm-30 vm-31 -", Delta(rq));
         }
      }

      [Fact]
      public void FactoryPicksTheProviderByContainer()
      {
         using (var s = new Session()) {
            Type[] vms = { typeof(VirtualMachine) }, hosts = { typeof(HostSystem) };
            // before the topology is built a folder's kind comes from its childType on the server
            var got = new BlockingCollection<string>();
            foreach (string folder in new[] { "group-h4", "group-v3" }) {
               // The async factory reports through its callback either an error message or the
               // provider's class name. Generic class names carry the "`1" suffix.
               Factory.NewLiveDeltaObjectSetProviderAsync<ManagedEntity>(Mo<Folder>(s, folder), vms,
                  a => got.Add(a.Error != null ? a.Error.Message : a.Provider.GetType().Name));
               Assert.Equal(folder == "group-h4" ? "ContainerViewObjectSetProviderImpl`1" : "TopologyObjectSetProviderImpl`1", Delta(got));
            }
            LoadInventory(s);
            Func<ManagedEntity, Type[], string> kind = (c, t) =>
               Factory.NewPartialUpdatesObjectSetProvider<ManagedEntity>(c, t).GetType().Name;
            // After loading, the choice depends on both the container and the types. A host or
            // cluster asked for VMs gets a container view, a cluster asked for hosts uses the
            // topology, and a datastore gets the relational provider.
            Assert.Equal("TopologyObjectSetProviderImpl`1", kind(Mo<Datacenter>(s, "datacenter-2"), vms));
            Assert.Equal("ContainerViewObjectSetProviderImpl`1", kind(Mo<HostSystem>(s, "host-13"), vms));
            Assert.Equal("ContainerViewObjectSetProviderImpl`1", kind(Mo<ClusterComputeResource>(s, "domain-c7"), vms));
            Assert.Equal("TopologyObjectSetProviderImpl`1", kind(Mo<ClusterComputeResource>(s, "domain-c7"), hosts));
            Assert.Equal("ContainerViewObjectSetProviderImpl`1", kind(Mo<Folder>(s, "group-h4"), vms));
            Assert.Equal("TopologyObjectSetProviderImpl`1", kind(Mo<Folder>(s, "group-v3"), vms));
            Assert.Equal("RelationalLiveObjectSetProviderImpl`1", kind(Mo<Datastore>(s, "datastore-40"), vms));
         }
      }

      [Fact]
      public void TopologyProviderFollowsTheInventory()
      {
         using (var s = new Session()) {
            LoadInventory(s);
            // the set's element type holds the entities passed through that are not listed
            var p = Factory.NewPartialUpdatesObjectSetProvider<ManagedEntity>(Mo<Datacenter>(s, "datacenter-2"), new[] { typeof(VirtualMachine) });
            Assert.Equal("vm-30 vm-31 vm-32 vm-33", Ids(p.GetObjectSet()));
            var q = new BlockingCollection<string>();
            p.SubscribeForUpdates(Deltas<ManagedEntity>(q));
            Assert.Equal("+vm-30 vm-31 vm-32 vm-33 -", Delta(q));
            var vm = new StandInServer.MObj("VirtualMachine", "vm-34");
            vm.Props.With("name", "new-01");
            s.Server.Data.Add(vm, "group-v3", "childEntity");
            // A VM added under group-v3 arrives as a single addition.
            Assert.Equal("+vm-34 -", Delta(q));
         }
      }

      [Fact]
      public void RelationalProviderFollowsTheRelation()
      {
         using (var s = new Session()) {
            var p = Factory.NewPartialUpdatesObjectSetProvider<VirtualMachine>(Mo<Datastore>(s, "datastore-40"), new[] { typeof(VirtualMachine) });
            Assert.Equal("vm-30 vm-31 vm-33", Ids(p.GetObjectSet()));
            var q = new BlockingCollection<string>();
            p.SubscribeForUpdates(Deltas<VirtualMachine>(q));
            Assert.Equal("+vm-30 vm-31 vm-33 -", Delta(q));
            s.Server.Data.Remove("vm-31");
            // Removing a VM from the server also drops it from the datastore's relation.
            Assert.Equal("+ -vm-31", Delta(q));
         }
      }

      [Fact]
      public void FullAndLiveFilterOrderProvidersGiveObjectViews()
      {
         using (var s = new Session()) {
            var full = Factory.NewFullUpdatesObjectSetProvider<VirtualMachine>(Mo<HostSystem>(s, "host-10"), typeof(VirtualMachine));
            full.PropertiesToRetrieve = new ImmutableSet<PropertyPath>(new[] { VmomiSupport.MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name });
            Assert.Equal("vm-30 vm-31 vm-33", Ids(full.GetObjectSet()));
            var q = new BlockingCollection<string>();
            // The full-updates provider sends the whole set each time, not deltas. After vm-30 is
            // removed and vm-31 is renamed, the names are resent sorted.
            full.SubscribeForUpdates(a => q.Add(a.Error != null ? a.Error.Message : Names(a.ObjectSet)));
            Assert.Equal("app-01 template-linux web-01", Delta(q));
            s.Server.Data.Remove("vm-30");
            Assert.Equal("app-01 template-linux", Delta(q));
            s.Server.Data.Set("vm-31", "name", "app-02");
            Assert.Equal("app-02 template-linux", Delta(q));

            // polled every second, filtered on the name
            var live = Factory.NewLiveFilterOrderObjectSetProvider<VirtualMachine>(s.Service, false, Mo<Datastore>(s, "datastore-40"), typeof(VirtualMachine), 1);
            live.FilteringCriteria = new ImmutableSet<FilterCriterion>(new[] { new FilterCriterion(
               VmomiSupport.MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name, EvteTo.VimServices.Search.ComparisonOperator.BeginsWith, "APP") });
            var lq = new BlockingCollection<string>();
            live.SubscribeForUpdates(a => lq.Add(a.Error != null ? a.Error.Message : Ids(a.ObjectSet)));
            // "APP" matches app-02, so the comparison is expected to ignore case; vm-30 is gone
            // and template-linux does not match.
            Assert.Equal("vm-31", Delta(lq));
            // the negated operators keep what their positive ones drop: template-linux, not app-02
            var beginsWithApp = live.FilteringCriteria;
            // Each negated criterion must leave exactly template-linux. "P-0" is found in app-02
            // regardless of case, and app-02 ends with "-02".
            foreach (var negated in new[] { Tuple.Create(EvteTo.VimServices.Search.ComparisonOperator.DoesNotBeginWith, "APP"),
                                            Tuple.Create(EvteTo.VimServices.Search.ComparisonOperator.DoesNotContain, "P-0"),
                                            Tuple.Create(EvteTo.VimServices.Search.ComparisonOperator.DoesNotEndWith, "-02") }) {
               live.FilteringCriteria = new ImmutableSet<FilterCriterion>(new[] { new FilterCriterion(
                  VmomiSupport.MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name, negated.Item1, negated.Item2) });
               Assert.Equal("vm-33", Ids(live.GetObjectSet()));
            }
            live.FilteringCriteria = beginsWithApp;
            s.Server.Data.Remove("vm-31");
            // Polling may resend earlier sets, so deliveries are drained until the empty set
            // arrives.
            while (Delta(lq) != "") { }
            Assert.Equal("", Ids(live.GetObjectSet()));
            // the full set goes out even when the last item has gone
            Assert.Equal("template-linux", Delta(q));
            s.Server.Data.Remove("vm-33");
            Assert.Equal("", Delta(q));
         }
      }

      [Fact]
      public void RepositoryReusesAView()
      {
         using (var s = new Session()) {
            ContainerViewRepository repo = ((Service2)s.Service).ContainerViewRepository;
            var host = Mo<HostSystem>(s, "host-10");
            var types = new TypeArray(new[] { typeof(VirtualMachine) });
            var view = repo.GetContainerView(host, types, true);
            // A new TypeArray with the same type yields the same view, so the repository matches
            // on the host, the types and the flag, not on the array instance.
            Assert.Same(view, repo.GetContainerView(host, new TypeArray(new[] { typeof(VirtualMachine) }), true));
            var got = new BlockingCollection<Vmomi.View.ContainerView>();
            repo.GetContainerView(host, types, true, v => got.Add(v));
            Vmomi.View.ContainerView v2;
            Assert.True(got.TryTake(out v2, Timeout));
            Assert.Same(view, v2);
            // With false as the third argument, a different view comes back.
            Assert.NotSame(view, repo.GetContainerView(host, types, false));
         }
      }
   }
}
