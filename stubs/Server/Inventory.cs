// Stand-in for the management server, for the library's tests and its example (not the real
// server). This file: the inventory read from the data file, the type table, and the calls a test
// may use to change the data so that watchers see an update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace StandInServer
{
   public sealed class Inventory
   {
      /// <summary>Everything is read and changed under this lock; a change pulses it so that
      /// waiting WaitForUpdates calls look again.</summary>
      public readonly object Sync = new object();
      public readonly Dictionary<string, MObj> Objects = new Dictionary<string, MObj>();
      public readonly Dictionary<string, string> Users = new Dictionary<string, string>();
      /// <summary>Files served over HTTP by path (message catalogs).</summary>
      public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
      /// <summary>Files of the authd/NFC port, by the name the client uses.</summary>
      public readonly Dictionary<string, byte[]> NfcFiles = new Dictionary<string, byte[]>();
      public string ClientsXml;
      public long Generation;
      readonly Dictionary<string, string> _base = new Dictionary<string, string>();
      readonly Dictionary<string, string[]> _children = new Dictionary<string, string[]>();
      readonly Dictionary<string, string[]> _dynamic = new Dictionary<string, string[]>();

      public static string DefaultFile
      {
         get { return Path.Combine(Path.GetDirectoryName(typeof(Inventory).Assembly.Location), "inventory.xml"); }
      }

      /// <summary>Reads a data file; null: inventory.xml beside the program, else the copy built in.</summary>
      public static Inventory Load(string file)
      {
         var doc = new XmlDocument();
         if (file == null && !File.Exists(DefaultFile))
            using (var s = typeof(Inventory).Assembly.GetManifestResourceStream("StandInServer.inventory.xml")) doc.Load(s);
         else doc.Load(file ?? DefaultFile);
         var inv = new Inventory();
         var root = doc.DocumentElement;
         foreach (XmlElement e in Wire.Kids(root))
         {
            switch (e.LocalName)
            {
               case "user": inv.Users[e.GetAttribute("name")] = e.GetAttribute("password"); break;
               case "type":
                  inv._base[e.GetAttribute("name")] = e.GetAttribute("base");
                  if (e.HasAttribute("children")) inv._children[e.GetAttribute("name")] = e.GetAttribute("children").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                  if (e.HasAttribute("dynamic")) inv._dynamic[e.GetAttribute("name")] = e.GetAttribute("dynamic").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                  break;
               case "object":
                  var mo = new MObj(e.GetAttribute("type"), e.GetAttribute("id"));
                  foreach (XmlElement p in Wire.Kids(e)) mo.Props[p.LocalName] = Values.FromData(p, null);
                  foreach (string n in e.GetAttribute("noAccess").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) mo.NoAccess.Add(n);
                  inv.Objects[mo.Id] = mo;
                  break;
               case "clients": inv.ClientsXml = Wire.Kids(e).First().OuterXml; break;
               case "catalog": inv.AddCatalog(e); break;
               case "file":
                  byte[] text = Encoding.UTF8.GetBytes(e.InnerText.Trim());
                  var content = new byte[Math.Max(text.Length, e.HasAttribute("size") ? int.Parse(e.GetAttribute("size")) : 0)];
                  text.CopyTo(content, 0);
                  inv.NfcFiles[e.GetAttribute("name")] = content;
                  break;
            }
         }
         return inv;
      }

      /// <summary>A message catalog: served at its URI and listed by the localization manager.</summary>
      void AddCatalog(XmlElement e)
      {
         string module = e.GetAttribute("module"), name = e.GetAttribute("name"), locale = e.GetAttribute("locale");
         string text = string.Join("\n", e.InnerText.Split('\n').Select(l => l.Trim())).Trim() + "\n";
         byte[] bytes = Encoding.UTF8.GetBytes(text);
         string uri = string.Format("/catalogs/{0}/{1}/{2}.vmsg", locale, module, name);
         Files[uri] = bytes;
         string md5;
         using (var h = MD5.Create()) md5 = string.Concat(h.ComputeHash(bytes).Select(b => b.ToString("x2")));
         var lm = Objects.Values.First(o => o.Type == "LocalizationManager");
         var list = lm.Props["catalog"] as Arr ?? new Arr("LocalizationManagerMessageCatalog");
         list.Items.Add(new DObj("LocalizationManagerMessageCatalog").With("moduleName", module, "catalogName", name,
            "locale", locale, "catalogUri", uri, "lastModified", DateTime.UtcNow, "md5sum", md5, "version", e.GetAttribute("version")));
         lm.Props["catalog"] = list;
      }

      /// <summary>Replaces "{port}" in every string of the data (URLs that point back here), and
      /// "{authdPort}" in clients.xml.</summary>
      public void SetPort(int port, int authdPort)
      {
         foreach (var mo in Objects.Values) Subst(mo.Props, port);
         if (ClientsXml != null) ClientsXml = ClientsXml.Replace("{port}", port.ToString()).Replace("{authdPort}", authdPort.ToString());
      }

      static object Subst(object v, int port)
      {
         var s = v as string;
         if (s != null) return s.Replace("{port}", port.ToString());
         var d = v as DObj;
         if (d != null) for (int i = 0; i < d.Fields.Count; i++) d.Fields[i] = new KeyValuePair<string, object>(d.Fields[i].Key, Subst(d.Fields[i].Value, port));
         var a = v as Arr;
         if (a != null) for (int i = 0; i < a.Items.Count; i++) a.Items[i] = Subst(a.Items[i], port);
         return v;
      }

      public MObj Find(string id)
      {
         MObj mo;
         return id != null && Objects.TryGetValue(id, out mo) ? mo : null;
      }

      public MObj FindType(string type) { return Objects.Values.FirstOrDefault(o => o.Type == type); }

      /// <summary>True if type is baseType or derives from it (managed and data types alike).</summary>
      public bool IsA(string type, string baseType)
      {
         if (string.IsNullOrEmpty(baseType) || baseType == "ManagedObject" || baseType == "DataObject") return true;
         for (string t = type; !string.IsNullOrEmpty(t); _base.TryGetValue(t, out t))
            if (t == baseType) return true;
         return false;
      }

      string[] Lookup(Dictionary<string, string[]> table, string type)
      {
         string[] r;
         for (string t = type; !string.IsNullOrEmpty(t); _base.TryGetValue(t, out t))
            if (table.TryGetValue(t, out r)) return r;
         return new string[0];
      }

      /// <summary>Properties computed by the server for this type (not stored).</summary>
      public string[] DynamicProps(string type) { return Lookup(_dynamic, type); }

      /// <summary>The objects an entity contains, by the "children" properties of its type.</summary>
      public IEnumerable<MObj> Children(MObj mo)
      {
         foreach (string p in Lookup(_children, mo.Type))
         {
            object v = mo.Props[p];
            var a = v as Arr;
            foreach (object r in a != null ? a.Items : new List<object> { v })
            {
               var m = r as Mor;
               var c = m == null ? null : Find(m.Id);
               if (c != null) yield return c;
            }
         }
      }

      // ---- calls for tests: change the data; watchers see the change at their next poll ----

      /// <summary>Runs a change under the lock and wakes the waiting update calls.</summary>
      public void Change(Action change)
      {
         lock (Sync)
         {
            change();
            Generation++;
            System.Threading.Monitor.PulseAll(Sync);
         }
      }

      /// <summary>Sets a property path of an object (for example "name" or
      /// "summary.runtime.powerState"); null removes the value.</summary>
      public void Set(string id, string path, object value)
      {
         Change(() =>
         {
            var mo = Find(id);
            if (mo == null) throw new ArgumentException("No object " + id);
            Values.SetAt(mo.Props, Values.Steps(path), value);
         });
      }

      public object Get(string id, string path)
      {
         lock (Sync)
         {
            var mo = Find(id);
            return mo == null ? null : Values.Follow(mo.Props, Values.Steps(path));
         }
      }

      /// <summary>Adds an object and lists it in its parent's array property (for example
      /// "childEntity" or "vm").</summary>
      public void Add(MObj mo, string parentId, string parentProperty)
      {
         Change(() =>
         {
            Objects[mo.Id] = mo;
            var parent = Find(parentId);
            if (parent == null) return;
            var a = parent.Props[parentProperty] as Arr ?? new Arr("ManagedObjectReference");
            a.Items.Add(mo.Ref);
            parent.Props[parentProperty] = a;
            if (mo.Props["parent"] == null && IsA(mo.Type, "ManagedEntity")) mo.Props["parent"] = parent.Ref;
         });
      }

      /// <summary>Removes an object and every reference to it in array properties.</summary>
      public void Remove(string id)
      {
         Change(() =>
         {
            var mo = Find(id);
            if (mo == null) return;
            Objects.Remove(id);
            foreach (var o in Objects.Values)
               foreach (var f in o.Props.Fields)
               {
                  var a = f.Value as Arr;
                  if (a != null) a.Items.RemoveAll(x => x is Mor && ((Mor)x).Id == id);
               }
         });
      }
   }
}
