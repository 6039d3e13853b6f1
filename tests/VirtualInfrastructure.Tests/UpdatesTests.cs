/*
 * Tests live name updates delivered through the service's updates managers, changing server data
 * directly on a Session and watching handler output. NameSpec builds a filter on the name property
 * of given objects. Collect turns each object update into a "Kind id value" string on a blocking
 * queue. Next takes one string or fails the test after Timeout. The order in which strings reach a
 * shared queue shows which handler ran first, and an empty queue shows a handler got nothing.
 */
using System.Collections.Concurrent;
using Vmomi;
using Xunit;
using PC = Vmomi.Core.PropertyCollector;

namespace VirtualInfrastructure.Tests
{
   /// <summary>Job 4: live updates through the service's updates managers.</summary>
   public class UpdatesTests
   {
      /// <summary>
      /// Milliseconds for TryTake, so a missing update fails the test after ten seconds instead of
      /// hanging it.
      /// </summary>
      const int Timeout = 10000;

      /// <summary>
      /// Adds one ObjectSpec per object and a single PropertySpec for the name path on
      /// ManagedEntity, so each change set carries only the name. With no objects the ObjectSet
      /// stays empty.
      /// </summary>
      internal static PC.FilterSpec NameSpec(params ManagedObject[] objs)
      {
         PC.FilterSpec spec = PC.FilterSpec.NewInstance();
         foreach (ManagedObject mo in objs) {
            PC.ObjectSpec os = PC.ObjectSpec.NewInstance();
            os.Obj = mo;
            spec.ObjectSet.Append(os);
         }
         PC.PropertySpec ps = PC.PropertySpec.NewInstance();
         ps.Type = typeof(ManagedEntity);
         ps.PathSet.Append(VmomiSupport.MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name);
         spec.PropSet.Append(ps);
         return spec;
      }

      /// <summary>A handler that queues each object update with its new name.</summary>
      static UpdatesHandler Collect(BlockingCollection<string> into, string tag = "")
      {
         // For tag "1:" and a rename of vm-30 this yields "1:Modify vm-30 web-02". Reading
         // ChangeSet[0] relies on the spec asking for the name alone.
         return fus => {
            foreach (PC.FilterUpdate fu in fus)
               foreach (PC.ObjectUpdate ou in fu.ObjectSet)
                  into.Add(tag + ou.Kind_ + " " + ((ManagedObject)ou.Obj).Id + " " + ou.ChangeSet[0].Val);
         };
      }

      static string Next(BlockingCollection<string> q)
      {
         string s;
         // TryTake blocks up to Timeout; on expiry the assertion fails rather than returning a
         // null string.
         Assert.True(q.TryTake(out s, Timeout), "no update in time");
         return s;
      }

      static VirtualMachine Vm(Session s, string id)
      {
         return s.Service.ManagedObjects.GetObject<VirtualMachine>(id);
      }

      [Fact]
      public void FilterDeliversInitialSetThenChangeAndPropertyReads()
      {
         using (var s = new Session()) {
            var q = new BlockingCollection<string>();
            FilterTicket t = s.Service.UpdatesManager.CreateFilter(NameSpec(Vm(s, "vm-30")), false, Collect(q));
            // The ticket state is checked as soon as CreateFilter returns, so the filter must
            // already be established by then.
            Assert.Equal(FilterTicketState.SUCCEEDED, t.State);
            // The first update is an Enter carrying the current name, sent before any server
            // change.
            Assert.Equal("Enter vm-30 web-01", Next(q));
            s.Server.Data.Set("vm-30", "name", "web-99");
            Assert.Equal("Modify vm-30 web-99", Next(q));
            Assert.Equal("web-99", Vm(s, "vm-30").GetName());
         }
      }

      [Fact]
      public void HandlersRunInPriorityOrderAndReservedSlotsComeFirst()
      {
         using (var s = new Session()) {
            UpdatesManager um = s.Service.UpdatesManager;
            var q = new BlockingCollection<string>();
            UpdatesHandler first = Collect(q, "1:"), second = Collect(q, "2:"), reserved = Collect(q, "0:");
            // The reservation precedes the filters, and the reserved handler is expected first
            // even though its filter is created last.
            um.ReserveUpdateNotificationPriority(reserved);
            um.CreateFilter(NameSpec(Vm(s, "vm-30")), false, first);
            um.CreateFilter(NameSpec(Vm(s, "vm-30")), false, second);
            um.CreateFilter(NameSpec(Vm(s, "vm-30")), false, reserved);
            // Enter order is not asserted, only consumed, so the Modify checks start from an empty
            // queue.
            for (int i = 0; i < 3; i++) Next(q);   // the three enter updates
            s.Server.Data.Set("vm-30", "name", "web-02");
            Assert.Equal(new[] { "0:Modify vm-30 web-02", "1:Modify vm-30 web-02", "2:Modify vm-30 web-02" },
               new[] { Next(q), Next(q), Next(q) });
            // Afterwards only the reserved and second handlers receive, still in that order.
            um.RemoveAssociatedFilters(first);
            s.Server.Data.Set("vm-30", "name", "web-03");
            Assert.Equal("0:Modify vm-30 web-03", Next(q));
            Assert.Equal("2:Modify vm-30 web-03", Next(q));
         }
      }

      [Fact]
      public void SecondaryUpdatesManagerPollsItsOwnCollector()
      {
         using (var s = new Session()) {
            var got = new BlockingCollection<UpdatesManager2>();
            s.Service.CreateUpdatesManager(m => got.Add(m));
            UpdatesManager2 second;
            Assert.True(got.TryTake(out second, Timeout));
            Assert.NotNull(second);
            // The new manager polls its own property collector, not the default manager's.
            Assert.NotSame(s.Service.UpdatesManager.PropertyCollector, second.PropertyCollector);
            var q = new BlockingCollection<string>();
            second.CreateFilter(NameSpec(Vm(s, "vm-31")), false, Collect(q));
            Assert.Equal("Enter vm-31 app-01", Next(q));
            s.Server.Data.Set("vm-31", "name", "app-02");
            Assert.Equal("Modify vm-31 app-02", Next(q));
            // Destroying succeeds once and disables the manager; a repeat returns false.
            Assert.True(s.Service.DestroyUpdatesManager(second));
            Assert.False(second.Enabled);
            Assert.False(s.Service.DestroyUpdatesManager(second));
         }
      }

      [Fact]
      public void FailedFilterAndMissingPropertyReportTheirFaults()
      {
         using (var s = new Session()) {
            // a filter on an object the server does not have: the ticket fails with the fault
            FilterTicket t = s.Service.UpdatesManager.CreateFilter(NameSpec(Vm(s, "vm-999")), false, fus => { });
            Assert.Equal(FilterTicketState.FAILED, t.State);
            Assert.IsType<Vmomi.Fault.ManagedObjectNotFound>(t.Error);

            // a property the session may not read: the read throws the missing property's fault
            s.Server.Data.Change(() => s.Server.Data.Find("vm-32").NoAccess.Add("name"));
            VirtualMachine vm = Vm(s, "vm-32");
            Assert.IsType<Vmomi.Fault.NoPermission>(Record.Exception(() => vm.GetName()));

            // a ticket disposed before its filter exists leaves no filter behind
            var q = new BlockingCollection<string>();
            // The hook runs before the filter exists and disposes the ticket, which then ends DONE
            // with no Filter.
            s.Service.UpdatesManager.DefaultActionBeforeCreateFilter = args => args.Ticket.Dispose();
            t = s.Service.UpdatesManager.CreateFilter(NameSpec(Vm(s, "vm-33")), false, Collect(q));
            Assert.Equal(FilterTicketState.DONE, t.State);
            Assert.Null(t.Filter);
            // Clearing the hook lets the next CreateFilter run normally.
            s.Service.UpdatesManager.DefaultActionBeforeCreateFilter = null;
            var later = new BlockingCollection<string>();
            s.Service.UpdatesManager.CreateFilter(NameSpec(Vm(s, "vm-33")), false, Collect(later));
            Assert.Equal("Enter vm-33 template-linux", Next(later));
            while (q.TryTake(out _)) { }   // an enter may slip through while the creation ends
            s.Server.Data.Set("vm-33", "name", "template-2");
            Assert.Equal("Modify vm-33 template-2", Next(later));
            // The empty queue shows the disposed ticket's handler got no Modify.
            Assert.Equal(0, q.Count);
         }
      }
   }
}
