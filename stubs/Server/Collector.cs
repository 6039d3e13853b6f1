// Stand-in for the management server, for the library's tests and its example (not the real
// server). This file: the property collector (specs, traversal, retrieval, filters and their
// updates with versions) and the views (container, inventory, list). Generic over the data: an
// object is a type, an id and a property bag; property paths reach into nested data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;

namespace StandInServer
{
   public sealed class Session
   {
      public string Cookie, Key, User, Locale = "en", Ip, Agent;
      public bool LoggedIn;
      public DateTime LoginTime, LastActive;

      /// <summary>
      /// lastActiveTime is filled with the login time here even though LastActive exists, and
      /// extensionSession is always false; the real server reports the session's latest activity
      /// and marks sessions that an extension logged in.
      /// </summary>
      public DObj ToUserSession()
      {
         return new DObj("UserSession").With("key", Key, "userName", User, "fullName", User,
            "loginTime", LoginTime, "lastActiveTime", LoginTime, "locale", Locale, "messageLocale", Locale,
            "extensionSession", false, "ipAddress", Ip, "userAgent", Agent);
      }
   }

   sealed class PSpec { public string Type; public bool All; public List<string> Paths = new List<string>(); }

   sealed class SelSpec
   {
      public string Name, Type, Path;
      public bool Skip;
      public List<SelSpec> Select = new List<SelSpec>();
      public bool IsTraversal { get { return Path != null; } }
   }

   sealed class OSpec { public Mor Obj; public bool Skip; public List<SelSpec> Select = new List<SelSpec>(); }

   sealed class FSpec
   {
      public List<PSpec> Props = new List<PSpec>();
      public List<OSpec> Objs = new List<OSpec>();
      public bool ReportMissing;

      public static FSpec Read(XmlElement e)
      {
         var f = new FSpec { ReportMissing = Wire.Bool(e, "reportMissingObjectsInResults", false) };
         foreach (var p in Wire.Kids(e, "propSet"))
         {
            string t = Wire.Text(p, "type");
            var ps = new PSpec { Type = t.Substring(t.IndexOf(':') + 1), All = Wire.Bool(p, "all", false) };
            ps.Paths.AddRange(Wire.Kids(p, "pathSet").Select(x => x.InnerText.Trim()));
            f.Props.Add(ps);
         }
         foreach (var o in Wire.Kids(e, "objectSet"))
         {
            var os = new OSpec { Obj = Wire.ToMor(Wire.Kid(o, "obj")), Skip = Wire.Bool(o, "skip", false) };
            os.Select.AddRange(Wire.Kids(o, "selectSet").Select(ReadSel));
            f.Objs.Add(os);
         }
         if (f.Objs.Count == 0 || f.Objs.Any(o => o.Obj == null || o.Obj.Id.Length == 0))
            throw new Fault("InvalidArgument", "A filter spec needs objects").With("invalidProperty", "objectSet");
         return f;
      }

      static SelSpec ReadSel(XmlElement e)
      {
         var s = new SelSpec { Name = Wire.Text(e, "name") };
         if (Wire.Kid(e, "path") != null || Wire.XsiTypeOf(e) == "TraversalSpec")
         {
            s.Type = Wire.Text(e, "type");
            s.Type = s.Type == null ? null : s.Type.Substring(s.Type.IndexOf(':') + 1);
            s.Path = Wire.Text(e, "path") ?? "";
            s.Skip = Wire.Bool(e, "skip", false);
            s.Select.AddRange(Wire.Kids(e, "selectSet").Select(ReadSel));
         }
         return s;
      }
   }

   /// <summary>One object's result: its properties (path to value) and missing properties.</summary>
   sealed class ObjState
   {
      public MObj Obj;
      public Mor Ref;
      public readonly List<KeyValuePair<string, object>> Props = new List<KeyValuePair<string, object>>();
      public readonly List<DObj> Missing = new List<DObj>();
      public bool NotFound;
   }

   sealed class Filter
   {
      public string Id;
      public FSpec Spec;
      public bool Partial;
      /// <summary>What was last reported: object id to (path to snapshot); null for a missing object.</summary>
      public Dictionary<string, Dictionary<string, Snapshot>> Reported = new Dictionary<string, Dictionary<string, Snapshot>>();
      public Dictionary<string, Mor> ReportedRefs = new Dictionary<string, Mor>();
   }

   /// <summary>A reported value: its canonical text, and for an array of keyed data objects
   /// the text of each item by key (partial updates report those items one by one).</summary>
   sealed class Snapshot
   {
      public string Canon;
      public Dictionary<string, string> Items;

      public static Snapshot Of(object v)
      {
         var s = new Snapshot { Canon = Values.Canon(v) };
         var a = v as Arr;
         if (a != null && (a.Items.Count > 0 ? a.Items.All(i => i is DObj && ((DObj)i)["key"] != null)
               : !Values.IsXsd(a.ElemType) && a.ElemType != "ManagedObjectReference"))
         {
            s.Items = new Dictionary<string, string>();
            foreach (var i in a.Items) s.Items[Values.KeyOf(i)] = Values.Canon(i);
         }
         return s;
      }
   }

   sealed class CollectorState
   {
      public readonly Dictionary<string, Filter> Filters = new Dictionary<string, Filter>();
      public long Version, Waiter;
      public bool Cancel;
   }

   sealed class ViewState
   {
      public Mor Container;
      public List<string> Types = new List<string>();
      public bool Recursive;
      public List<string> Opened;    // inventory view: entities opened
      public List<Mor> Listed;       // list view
   }

   public sealed partial class Server
   {
      // ---- property evaluation ----

      /// <summary>A property value of an object as seen by a session; computed properties first.</summary>
      object GetProp(MObj mo, string path, Session s)
      {
         var steps = Values.Steps(path);
         string first = steps[0].Key;
         object top;
         if (mo.Type == "SessionManager" && first == "currentSession") top = s != null && s.LoggedIn ? s.ToUserSession() : null;
         else if (mo.Type == "SessionManager" && first == "sessionList")
            top = new Arr("UserSession", _sessions.Values.Where(x => x.LoggedIn).Select(x => (object)x.ToUserSession()));
         else if (mo.Tag is ViewState && first == "view") top = new Arr("ManagedObjectReference", ViewContents(mo).Select(m => (object)m));
         else if (mo.Type == "ServiceInstance" && first == "serverClock") top = DateTime.UtcNow;
         else if (mo.Type == "PropertyFilter" && first == "partialUpdates") top = ((Filter)mo.Tag).Partial;
         else if (mo.Tag is CollectorState && first == "filter")
            top = new Arr("ManagedObjectReference", ((CollectorState)mo.Tag).Filters.Values.Select(f => (object)Data.Find(f.Id).Ref));
         else if (first == "effectiveRole" && s != null) top = RoleOf(mo, s.User) ?? mo.Props[first];
         else top = mo.Props[first];
         var rest = steps.ToList();
         rest[0] = new KeyValuePair<string, string>("", rest[0].Value);
         return Values.Follow(top, rest);
      }

      /// <summary>The role of the user's nearest permission on the entity, or one that propagates
      /// from an ancestor; null when the user has none.</summary>
      Arr RoleOf(MObj mo, string user)
      {
         for (MObj e = mo; e != null; e = Data.Find(Values.Text(e.Props["parent"])))
         {
            var perms = e.Props["permission"] as Arr;
            var p = perms == null ? null : perms.Items.OfType<DObj>().FirstOrDefault(x =>
               (string)x["principal"] == user && (e == mo || true.Equals(x["propagate"])));
            if (p != null) return new Arr("int", new[] { p["roleId"] });
         }
         return null;
      }

      IEnumerable<string> AllProps(MObj mo)
      {
         return mo.Props.Fields.Select(f => f.Key).Concat(Data.DynamicProps(mo.Type)).Distinct();
      }

      /// <summary>Evaluates a filter spec: traversal from each object spec, then property specs.</summary>
      List<ObjState> Evaluate(FSpec spec, Session s)
      {
         var found = new List<MObj>();
         var seen = new HashSet<string>();
         var missingObjs = new List<ObjState>();
         foreach (var os in spec.Objs)
         {
            var root = Data.Find(os.Obj.Id);
            if (root == null)
            {
               if (!spec.ReportMissing)
                  throw new Fault("ManagedObjectNotFound", "The object has already been deleted or has not been completely created").With("obj", os.Obj);
               missingObjs.Add(new ObjState { Ref = os.Obj, NotFound = true });
               continue;
            }
            var named = new Dictionary<string, SelSpec>();
            Collect(os.Select, named);
            var guard = new HashSet<string>();
            Visit(root, os.Skip, os.Select, named, guard, found, seen);
         }
         var result = new List<ObjState>();
         foreach (var mo in found)
         {
            var specs = spec.Props.Where(p => Data.IsA(mo.Type, p.Type)).ToList();
            if (specs.Count == 0) continue;
            var paths = specs.Any(p => p.All) ? AllProps(mo).ToList() : new List<string>();
            foreach (var p in specs.SelectMany(p => p.Paths)) if (!paths.Contains(p)) paths.Add(p);
            var st = new ObjState { Obj = mo, Ref = mo.Ref };
            foreach (string path in paths)
            {
               if (mo.NoAccess.Contains(Values.Steps(path)[0].Key))
               {
                  st.Missing.Add(new DObj("MissingProperty", true).With("path", path, "fault",
                     Wire.Localized(new Fault("NoPermission", "Permission to perform this operation was denied.")
                        .With("object", mo.Ref, "privilegeId", "System.Read"))));
                  continue;
               }
               object v = GetProp(mo, path, s);
               if (v != null) st.Props.Add(new KeyValuePair<string, object>(path, v));
            }
            result.Add(st);
         }
         result.AddRange(missingObjs);
         return result;
      }

      static void Collect(IEnumerable<SelSpec> sels, Dictionary<string, SelSpec> named)
      {
         foreach (var sel in sels)
         {
            if (!sel.IsTraversal || (sel.Name != null && named.ContainsKey(sel.Name))) continue;
            if (!string.IsNullOrEmpty(sel.Name)) named[sel.Name] = sel;
            Collect(sel.Select, named);
         }
      }

      void Visit(MObj mo, bool skip, List<SelSpec> sels, Dictionary<string, SelSpec> named,
         HashSet<string> guard, List<MObj> found, HashSet<string> seen)
      {
         if (!skip && seen.Add(mo.Id)) found.Add(mo);
         foreach (var sel0 in sels)
         {
            SelSpec sel = sel0;
            if (!sel.IsTraversal)
            {
               if (sel.Name == null || !named.TryGetValue(sel.Name, out sel))
                  throw new Fault("InvalidArgument", "Unknown selection spec " + sel0.Name).With("invalidProperty", "selectSet");
            }
            if (!Data.IsA(mo.Type, sel.Type)) continue;
            if (!guard.Add(mo.Id + "\n" + (sel.Name ?? sel.GetHashCode().ToString()))) continue;
            object v = sel.Path.Length == 0 ? null : GetProp(mo, sel.Path, null);
            var a = v as Arr;
            foreach (object r in a != null ? a.Items : new List<object> { v })
            {
               var target = r is Mor ? Data.Find(((Mor)r).Id) : null;
               if (target != null) Visit(target, sel.Skip, sel.Select, named, guard, found, seen);
            }
         }
      }

      static DObj ToObjectContent(ObjState st)
      {
         var oc = new DObj("ObjectContent", true).With("obj", st.Ref);
         if (st.Props.Count > 0)
            oc["propSet"] = new Arr("DynamicProperty", st.Props.Select(p => (object)new DObj("DynamicProperty", true).With("name", p.Key, "val", new AnyVal(p.Value))));
         var missing = st.Missing.ToList();
         if (st.NotFound)
            missing.Add(new DObj("MissingProperty", true).With("path", "", "fault",
               Wire.Localized(new Fault("ManagedObjectNotFound", "The object has already been deleted or has not been completely created").With("obj", st.Ref))));
         if (missing.Count > 0) oc["missingSet"] = new Arr("MissingProperty", missing);
         return oc;
      }

      // ---- views ----

      IEnumerable<Mor> ViewContents(MObj view)
      {
         var vs = (ViewState)view.Tag;
         if (vs.Listed != null) return vs.Listed.Where(m => Data.Find(m.Id) != null);
         var result = new List<Mor>();
         var seen = new HashSet<string>();
         if (vs.Opened != null)
         {
            var root = Data.Find(vs.Container.Id);
            if (root != null && seen.Add(root.Id)) result.Add(root.Ref);
            foreach (string id in vs.Opened)
            {
               var mo = Data.Find(id);
               if (mo == null) continue;
               foreach (var c in Data.Children(mo).SelectMany(x => new[] { x }.Concat(Implied(x))))
                  if (seen.Add(c.Id)) result.Add(c.Ref);
            }
            return result;
         }
         var container = Data.Find(vs.Container.Id);
         if (container == null) return result;
         var todo = new Queue<MObj>(ViewChildren(container));
         while (todo.Count > 0)
         {
            var mo = todo.Dequeue();
            if (!seen.Add(mo.Id)) continue;
            if (vs.Types.Count == 0 || vs.Types.Any(t => Data.IsA(mo.Type, t))) result.Add(mo.Ref);
            if (vs.Recursive) foreach (var c in ViewChildren(mo)) todo.Enqueue(c);
         }
         return result;
      }

      /// <summary>What an inventory view shows with a child of an opened folder: a datacenter's
      /// folders, a cluster's root resource pool, a standalone compute resource's host and pool.</summary>
      IEnumerable<MObj> Implied(MObj c)
      {
         if (Data.IsA(c.Type, "ClusterComputeResource"))
            return Data.Children(c).Where(x => Data.IsA(x.Type, "ResourcePool"));
         if (Data.IsA(c.Type, "Datacenter") || Data.IsA(c.Type, "ComputeResource")) return Data.Children(c);
         return Enumerable.Empty<MObj>();
      }

      /// <summary>What a container view finds below an object: its inventory children, and for a
      /// host the virtual machines it runs (a host-rooted view lists those).</summary>
      IEnumerable<MObj> ViewChildren(MObj mo)
      {
         var vms = Data.IsA(mo.Type, "HostSystem") ? mo.Props["vm"] as Arr : null;
         var onHost = vms == null ? Enumerable.Empty<MObj>() : vms.Items.OfType<Mor>().Select(m => Data.Find(m.Id)).Where(m => m != null);
         return Data.Children(mo).Concat(onHost);
      }

      MObj NewServerObject(string type, string prefix, Session s, object tag)
      {
         var mo = new MObj(type, "session[" + s.Key + "]" + prefix + "-" + Interlocked.Increment(ref _nextId)) { Tag = tag, Owner = s };
         Data.Objects[mo.Id] = mo;
         return mo;
      }

      object CreateContainerView(Call c)
      {
         var container = c.MorArg("container");
         var cmo = Data.Find(container == null ? null : container.Id);
         if (cmo == null) throw new Fault("ManagedObjectNotFound", "The container does not exist").With("obj", container);
         var vs = new ViewState { Container = cmo.Ref, Recursive = Wire.Bool(c.Op, "recursive", false) };
         vs.Types.AddRange(Wire.Kids(c.Op, "type").Select(x => x.InnerText.Trim()));
         var mo = NewServerObject("ContainerView", "containerview", c.S, vs);
         mo.Props.With("container", cmo.Ref, "type", new Arr("string", vs.Types), "recursive", vs.Recursive);
         return mo.Ref;
      }

      object CreateInventoryView(Call c)
      {
         var root = Data.FindType("ServiceInstance").Props["content"] as DObj;
         var vs = new ViewState { Container = (Mor)root["rootFolder"], Opened = new List<string>() };
         return NewServerObject("InventoryView", "inventoryview", c.S, vs).Ref;
      }

      object CreateListView(Call c)
      {
         var vs = new ViewState { Listed = new List<Mor>() };
         foreach (var mo in Wire.Kids(c.Op, "obj").Select(e => Data.Find(e.InnerText.Trim())))
            if (mo != null && !vs.Listed.Contains(mo.Ref)) vs.Listed.Add(mo.Ref);
         var view = c.Op.LocalName == "CreateListViewFromView" ? Data.Find(c.MorArg("view").Id) : null;
         if (view != null && view.Tag is ViewState) vs.Listed.AddRange(ViewContents(view).Where(m => !vs.Listed.Contains(m)));
         return NewServerObject("ListView", "listview", c.S, vs).Ref;
      }

      ViewState ViewOf(Call c)
      {
         var vs = c.Target.Tag as ViewState;
         if (vs == null) throw new Fault("InvalidArgument", "Not a view").With("invalidProperty", "_this");
         return vs;
      }

      /// <summary>OpenFolder/CloseFolder of an inventory view; returns the entities not found.</summary>
      object OpenCloseFolder(Call c, bool open)
      {
         var vs = ViewOf(c);
         var unresolved = new Arr("ManagedObjectReference");
         foreach (var m in Wire.Kids(c.Op, "entity").Select(Wire.ToMor))
         {
            var mo = Data.Find(m.Id);
            if (mo == null) { unresolved.Items.Add(m); continue; }
            if (open) { if (!vs.Opened.Contains(mo.Id)) vs.Opened.Add(mo.Id); }
            else CloseRecursive(vs, mo);
         }
         return unresolved;
      }

      void CloseRecursive(ViewState vs, MObj mo)
      {
         if (!vs.Opened.Remove(mo.Id)) return;
         foreach (var ch in Data.Children(mo)) CloseRecursive(vs, ch);
      }

      object ModifyListView(Call c)
      {
         var vs = ViewOf(c);
         var unresolved = new Arr("ManagedObjectReference");
         if (c.Op.LocalName.StartsWith("Reset")) vs.Listed.Clear();
         var view = c.Op.LocalName == "ResetListViewFromView" ? Data.Find(c.MorArg("view").Id) : null;
         if (view != null && view.Tag is ViewState) vs.Listed.AddRange(ViewContents(view));
         foreach (var m in Wire.Kids(c.Op, "add").Concat(Wire.Kids(c.Op, "obj")).Select(Wire.ToMor))
         {
            var mo = Data.Find(m.Id);
            if (mo == null) unresolved.Items.Add(m); else if (!vs.Listed.Contains(mo.Ref)) vs.Listed.Add(mo.Ref);
         }
         foreach (var m in Wire.Kids(c.Op, "remove").Select(Wire.ToMor)) vs.Listed.Remove(m);
         return unresolved;
      }

      // ---- the collector's methods ----

      object RetrieveProperties(Call c, bool ex)
      {
         var specs = Wire.Kids(c.Op).Where(e => e.LocalName != "_this" && Wire.Kid(e, "objectSet") != null).Select(FSpec.Read).ToList();
         var contents = specs.SelectMany(f => Evaluate(f, c.S)).Select(st => (object)ToObjectContent(st)).ToList();
         if (!ex) return new Arr("ObjectContent", contents);
         // Every object comes back in one RetrieveResult with no token, and no maxObjects option
         // is read; the real collector may return only part of the objects along with a token for
         // ContinueRetrievePropertiesEx.
         return contents.Count == 0 ? null : new DObj("RetrieveResult", true).With("objects", new Arr("ObjectContent", contents));
      }

      CollectorState StateOf(Call c)
      {
         var cs = c.Target.Tag as CollectorState;
         if (cs != null) return cs;
         if (c.Target.Type != "PropertyCollector") throw new Fault("InvalidArgument", "Not a property collector").With("invalidProperty", "_this");
         lock (_sessions)
         {
            string key = c.S.Cookie;
            if (!_mainCollectors.TryGetValue(key, out cs)) _mainCollectors[key] = cs = new CollectorState();
            return cs;
         }
      }

      object CreateFilter(Call c)
      {
         var spec = FSpec.Read(Wire.Kids(c.Op).First(e => Wire.Kid(e, "objectSet") != null));
         Evaluate(spec, c.S);   // faults now for a bad spec
         var f = new Filter { Spec = spec, Partial = Wire.Bool(c.Op, "partialUpdates", false) };
         var mo = NewServerObject("PropertyFilter", "filter", c.S, f);
         f.Id = mo.Id;
         mo.Props["collector"] = c.Target.Ref;
         StateOf(c).Filters[f.Id] = f;
         return mo.Ref;
      }

      object CreatePropertyCollector(Call c)
      {
         return NewServerObject("PropertyCollector", "propertycollector", c.S, new CollectorState()).Ref;
      }

      /// <summary>Destroy of a filter, a collector or a view.</summary>
      object Destroy(Call c)
      {
         if (c.Target.Owner == null) throw new Fault("NotSupported", "This object cannot be destroyed");
         var f = c.Target.Tag as Filter;
         if (f != null)
         {
            var pc = Data.Find(((Mor)c.Target.Props["collector"]).Id);
            var cs = pc == null ? null : pc.Tag as CollectorState ?? (_mainCollectors.ContainsKey(c.S.Cookie) ? _mainCollectors[c.S.Cookie] : null);
            if (cs != null) cs.Filters.Remove(f.Id);
         }
         var own = c.Target.Tag as CollectorState;
         if (own != null) foreach (string id in own.Filters.Keys) Data.Objects.Remove(id);
         Data.Objects.Remove(c.Target.Id);
         return null;
      }

      /// <summary>WaitForUpdates, WaitForUpdatesEx and CheckForUpdates. maxWait: null waits until
      /// something changes, 0 returns at once.</summary>
      object WaitForUpdates(Call c, int? maxWaitSecs)
      {
         var cs = StateOf(c);
         string version = Wire.Text(c.Op, "version");
         if (string.IsNullOrEmpty(version))
            foreach (var f in cs.Filters.Values) { f.Reported.Clear(); f.ReportedRefs.Clear(); }
         else
         {
            long v;
            if (!long.TryParse(version, out v) || v > cs.Version)
               throw new Fault("InvalidArgument", "Unknown version " + version).With("invalidProperty", "version");
         }
         cs.Cancel = false;
         long me = ++cs.Waiter;   // a newer call on this collector ends an older one still waiting
         DateTime end = maxWaitSecs == null ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(maxWaitSecs.Value);
         while (true)
         {
            // a wait still pending when its session ends is canceled with it
            if (_stopped || cs.Waiter != me || !c.S.LoggedIn) throw new Fault("RequestCanceled", "The request was canceled.");
            var updates = cs.Filters.Values.Select(f => Diff(f, c.S)).Where(u => u != null).Select(u => (object)u).ToList();
            if (updates.Count > 0)
            {
               cs.Version++;
               // One UpdateSet carries the changes of every filter and is never marked truncated;
               // the real server can cap it through the maxObjectUpdates wait option and then sets
               // truncated.
               return new DObj("UpdateSet", true).With("version", cs.Version.ToString(), "filterSet", new Arr("PropertyFilterUpdate", updates));
            }
            if (cs.Cancel) { cs.Cancel = false; throw new Fault("RequestCanceled", "The task was canceled by a user."); }
            TimeSpan left = end - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return null;
            Monitor.Wait(Data.Sync, left > TimeSpan.FromSeconds(5) ? TimeSpan.FromSeconds(5) : left);
         }
      }

      object CancelWaitForUpdates(Call c)
      {
         StateOf(c).Cancel = true;
         Monitor.PulseAll(Data.Sync);
         return null;
      }

      static DObj Change(string name, string op, object val)
      {
         return new DObj("PropertyChange", true).With("name", name, "op", new Prim("PropertyChangeOp", op), "val", val == null ? null : new AnyVal(val));
      }

      /// <summary>What changed for one filter since it last reported; updates its record.</summary>
      DObj Diff(Filter f, Session s)
      {
         List<ObjState> now;
         try { now = Evaluate(f.Spec, s); }
         catch (Fault) { now = new List<ObjState>(); }
         var objUpdates = new List<object>();
         var missingObjs = new List<object>();
         var current = new HashSet<string>();
         foreach (var st in now)
         {
            if (st.NotFound)
            {
               if (!f.ReportedRefs.ContainsKey(st.Ref.Id))
               {
                  f.ReportedRefs[st.Ref.Id] = st.Ref;
                  f.Reported[st.Ref.Id] = null;
                  missingObjs.Add(new DObj("MissingObject", true).With("obj", st.Ref, "fault",
                     Wire.Localized(new Fault("ManagedObjectNotFound", "The object has already been deleted or has not been completely created").With("obj", st.Ref))));
               }
               current.Add(st.Ref.Id);
               continue;
            }
            current.Add(st.Ref.Id);
            var canon = st.Props.ToDictionary(p => p.Key, p => Snapshot.Of(p.Value));
            Dictionary<string, Snapshot> old;
            bool known = f.Reported.TryGetValue(st.Ref.Id, out old) && old != null;
            var changes = new List<object>();
            foreach (var p in st.Props)
            {
               Snapshot was = null;
               if (known && old.TryGetValue(p.Key, out was) && was.Canon == canon[p.Key].Canon) continue;
               if (known && f.Partial && was != null && was.Items != null && canon[p.Key].Items != null)
               {
                  var items = ((Arr)p.Value).Items;
                  foreach (var it in items)
                  {
                     string k = Values.KeyOf(it), prev;
                     string name = p.Key + "[\"" + k + "\"]";
                     if (!was.Items.TryGetValue(k, out prev)) changes.Add(Change(name, "add", it));
                     else if (prev != canon[p.Key].Items[k]) changes.Add(Change(name, "assign", it));
                  }
                  foreach (string k in was.Items.Keys.Where(k => !canon[p.Key].Items.ContainsKey(k)))
                     changes.Add(Change(p.Key + "[\"" + k + "\"]", "remove", null));
               }
               else changes.Add(Change(p.Key, "assign", p.Value));
            }
            if (known)
               foreach (string gone in old.Keys.Where(k => !canon.ContainsKey(k)))
                  changes.Add(Change(gone, "assign", null));
            if (known && changes.Count == 0) continue;
            f.Reported[st.Ref.Id] = canon;
            f.ReportedRefs[st.Ref.Id] = st.Ref;
            var ou = new DObj("ObjectUpdate", true).With("kind", new Prim("ObjectUpdateKind", known ? "modify" : "enter"), "obj", st.Ref);
            if (changes.Count > 0) ou["changeSet"] = new Arr("PropertyChange", changes);
            if (!known && st.Missing.Count > 0) ou["missingSet"] = new Arr("MissingProperty", st.Missing);
            objUpdates.Add(ou);
         }
         foreach (string id in f.Reported.Keys.Where(k => !current.Contains(k)).ToList())
         {
            if (f.Reported[id] != null)
               objUpdates.Add(new DObj("ObjectUpdate", true).With("kind", new Prim("ObjectUpdateKind", "leave"), "obj", f.ReportedRefs[id]));
            f.Reported.Remove(id);
            f.ReportedRefs.Remove(id);
         }
         if (objUpdates.Count == 0 && missingObjs.Count == 0) return null;
         var fu = new DObj("PropertyFilterUpdate", true).With("filter", Data.Find(f.Id).Ref);
         if (objUpdates.Count > 0) fu["objectSet"] = new Arr("ObjectUpdate", objUpdates);
         if (missingObjs.Count > 0) fu["missingSet"] = new Arr("MissingObject", missingObjs);
         return fu;
      }
   }
}
