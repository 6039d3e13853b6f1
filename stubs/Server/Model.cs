// Stand-in for the management server, for the library's tests and its example (not the real
// server). This file: the data model. Every value is one of: string, int, long, bool, double,
// short, sbyte, DateTime, byte[], Prim (enum or other typed text), Mor (object reference),
// DObj (data object: a type and ordered fields) or Arr (array with an element type).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace StandInServer
{
   /// <summary>A reference to a managed object: its type and id.</summary>
   public sealed class Mor
   {
      public readonly string Type, Id;
      public Mor(string type, string id) { Type = type; Id = id; }
      public override bool Equals(object o) { var m = o as Mor; return m != null && m.Id == Id; }
      public override int GetHashCode() { return Id.GetHashCode(); }
      public override string ToString() { return Type + ":" + Id; }
   }

   /// <summary>A value in a field declared anyType: it is written with its xsi:type.</summary>
   public sealed class AnyVal
   {
      public readonly object V;
      public AnyVal(object v) { V = v; }
   }

   /// <summary>A typed value written as text: an enum value, a type name, a property path.</summary>
   public sealed class Prim
   {
      public readonly string Type, Text;
      public Prim(string type, string text) { Type = type; Text = text; }
   }

   /// <summary>A data object: a type name and fields in order. Exact means the declared type on
   /// the wire is this one, so no xsi:type is written for it in a field.</summary>
   public sealed class DObj
   {
      public string Type;
      public bool Exact;
      public readonly List<KeyValuePair<string, object>> Fields = new List<KeyValuePair<string, object>>();
      public DObj(string type, bool exact = false) { Type = type; Exact = exact; }

      public object this[string name]
      {
         get
         {
            foreach (var f in Fields) if (f.Key == name) return f.Value;
            return null;
         }
         set
         {
            int i = Fields.FindIndex(f => f.Key == name);
            if (value == null) { if (i >= 0) Fields.RemoveAt(i); }
            else if (i >= 0) Fields[i] = new KeyValuePair<string, object>(name, value);
            else Fields.Add(new KeyValuePair<string, object>(name, value));
         }
      }

      /// <summary>Adds fields in order; null values are left out.</summary>
      public DObj With(params object[] nameValues)
      {
         for (int i = 0; i + 1 < nameValues.Length; i += 2) this[(string)nameValues[i]] = nameValues[i + 1];
         return this;
      }
   }

   public sealed class Arr
   {
      public string ElemType;
      public readonly List<object> Items = new List<object>();
      public Arr(string elemType, IEnumerable<object> items = null)
      {
         ElemType = elemType;
         if (items != null) Items.AddRange(items);
      }
   }

   /// <summary>A managed object: type, id and its property bag. Tag holds server-side state
   /// (views, filters, collectors).</summary>
   public sealed class MObj
   {
      public readonly string Type, Id;
      public readonly DObj Props;
      public readonly Mor Ref;
      public object Tag;
      public Session Owner;
      public readonly HashSet<string> NoAccess = new HashSet<string>();
      public MObj(string type, string id)
      {
         Type = type; Id = id; Props = new DObj(type); Ref = new Mor(type, id);
      }
   }

   public static class Values
   {
      static readonly string[] XsdNames = { "string", "int", "long", "boolean", "double", "short", "byte", "dateTime", "base64Binary", "float", "anyURI" };

      public static bool IsXsd(string t) { return XsdNames.Contains(t); }

      /// <summary>The wire type name of a value.</summary>
      public static string TypeOf(object v)
      {
         if (v is string) return "string";
         if (v is int) return "int";
         if (v is long) return "long";
         if (v is bool) return "boolean";
         if (v is double) return "double";
         if (v is short) return "short";
         if (v is sbyte) return "byte";
         if (v is DateTime) return "dateTime";
         if (v is byte[]) return "base64Binary";
         if (v is Prim) return ((Prim)v).Type;
         if (v is AnyVal) return TypeOf(((AnyVal)v).V);
         if (v is Mor) return "ManagedObjectReference";
         if (v is DObj) return ((DObj)v).Type;
         if (v is Arr) return "ArrayOf" + Cap(((Arr)v).ElemType);
         return "anyType";
      }

      public static string Cap(string s) { return char.ToUpperInvariant(s[0]) + s.Substring(1); }

      /// <summary>Text of a simple value as written on the wire.</summary>
      public static string Text(object v)
      {
         if (v is string) return (string)v;
         if (v is bool) return (bool)v ? "true" : "false";
         if (v is DateTime) return XmlConvert.ToString((DateTime)v, XmlDateTimeSerializationMode.Utc);
         if (v is double) return XmlConvert.ToString((double)v);
         if (v is byte[]) return Convert.ToBase64String((byte[])v);
         if (v is Prim) return ((Prim)v).Text;
         if (v is AnyVal) return Text(((AnyVal)v).V);
         if (v is Mor) return ((Mor)v).Id;
         if (v is IFormattable) return ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture);
         return v == null ? null : v.ToString();
      }

      /// <summary>Parses text of a simple type; types that are no XML Schema type become Prim.</summary>
      public static object Parse(string type, string text)
      {
         switch (type)
         {
            case null: case "": case "string": case "anyURI": return text;
            case "int": return XmlConvert.ToInt32(text.Trim());
            case "long": return XmlConvert.ToInt64(text.Trim());
            case "short": return XmlConvert.ToInt16(text.Trim());
            case "byte": return XmlConvert.ToSByte(text.Trim());
            case "boolean": return XmlConvert.ToBoolean(text.Trim());
            case "double": case "float": return XmlConvert.ToDouble(text.Trim());
            case "dateTime": return XmlConvert.ToDateTime(text.Trim(), XmlDateTimeSerializationMode.Utc);
            case "base64Binary": return Convert.FromBase64String(text.Trim());
            default: return new Prim(type, text.Trim());
         }
      }

      /// <summary>Reads a value from the data file form: attribute "type" makes a reference, "t" names
      /// the type ("X[]" an array whose children are the items), children make a data object, text
      /// alone a string.</summary>
      public static object FromData(XmlElement e, string defType)
      {
         if (e.HasAttribute("any")) { e.RemoveAttribute("any"); return new AnyVal(FromData(e, defType)); }
         if (e.HasAttribute("type")) return new Mor(e.GetAttribute("type"), e.InnerText.Trim());
         string t = e.HasAttribute("t") ? e.GetAttribute("t") : defType;
         if (t != null && t.EndsWith("[]"))
         {
            var a = new Arr(t.Substring(0, t.Length - 2));
            foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>()) a.Items.Add(FromData(c, a.ElemType));
            return a;
         }
         bool hasKids = e.ChildNodes.OfType<XmlElement>().Any();
         if (t == null || IsXsd(t) || (!hasKids && e.InnerText.Trim().Length > 0))
            return Parse(t, e.InnerText);
         var d = new DObj(t);
         foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>()) d[c.LocalName] = FromData(c, null);
         return d;
      }

      /// <summary>Canonical text of a value, used to compare old and new property values.</summary>
      public static string Canon(object v)
      {
         var sb = new StringBuilder();
         using (var w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment }))
            Wire.Write(w, "v", v, Wire.Ctx.Any);
         return sb.ToString();
      }

      /// <summary>Splits a property path "a.b[\"k\"].c" into (name, key) steps.</summary>
      public static List<KeyValuePair<string, string>> Steps(string path)
      {
         var steps = new List<KeyValuePair<string, string>>();
         int i = 0;
         while (i < path.Length)
         {
            int s = i;
            while (i < path.Length && path[i] != '.' && path[i] != '[') i++;
            string name = path.Substring(s, i - s);
            string key = null;
            if (i < path.Length && path[i] == '[')
            {
               int end = path.IndexOf(']', path[i + 1] == '"' ? path.IndexOf('"', i + 2) : i);
               key = path.Substring(i + 1, end - i - 1).Trim();
               if (key.Length >= 2 && key[0] == '"' && key[key.Length - 1] == '"') key = key.Substring(1, key.Length - 2);
               i = end + 1;
            }
            if (i < path.Length && path[i] == '.') i++;
            steps.Add(new KeyValuePair<string, string>(name, key));
         }
         return steps;
      }

      /// <summary>The key of an array item, for path selectors; an object reference is keyed as
      /// "WireType:id", as the client names managed-object array elements.</summary>
      public static string KeyOf(object item)
      {
         var d = item as DObj;
         if (d != null) return Text(d["key"]);
         if (item is AnyVal) return KeyOf(((AnyVal)item).V);
         if (item is Mor) return item.ToString();
         return Text(item);
      }

      /// <summary>Follows path steps from a value; "length" of an array is its count.</summary>
      public static object Follow(object v, IEnumerable<KeyValuePair<string, string>> steps)
      {
         foreach (var st in steps)
         {
            if (v is AnyVal) v = ((AnyVal)v).V;
            if (v == null) return null;
            if (st.Key.Length > 0)
            {
               if (v is Arr && st.Key == "length") v = ((Arr)v).Items.Count;
               else if (v is DObj) v = ((DObj)v)[st.Key];
               else return null;
            }
            if (st.Value != null)
               v = v is Arr ? ((Arr)v).Items.FirstOrDefault(it => KeyOf(it) == st.Value) : null;
         }
         return v is AnyVal ? ((AnyVal)v).V : v;
      }

      /// <summary>Sets the value at a path inside a data object; keyed array items are replaced or
      /// added, a null value removes.</summary>
      public static void SetAt(DObj root, IList<KeyValuePair<string, string>> steps, object value)
      {
         object cur = root;
         for (int n = 0; n < steps.Count; n++)
         {
            var st = steps[n];
            bool last = n == steps.Count - 1;
            var d = cur as DObj;
            if (d == null) throw new Fault("InvalidArgument", "Cannot set a value inside a simple value").With("invalidProperty", st.Key);
            if (st.Value == null)
            {
               if (last) { d[st.Key] = value; return; }
               cur = d[st.Key] ?? (d[st.Key] = new DObj("DataObject"));
               continue;
            }
            var a = d[st.Key] as Arr;
            if (a == null) d[st.Key] = a = new Arr(value is DObj ? ((DObj)value).Type : "anyType");
            int i = a.Items.FindIndex(it => KeyOf(it) == st.Value);
            if (last)
            {
               if (value == null) { if (i >= 0) a.Items.RemoveAt(i); }
               else if (i >= 0) a.Items[i] = value;
               else a.Items.Add(value);
               return;
            }
            if (i < 0) throw new Fault("InvalidArgument", "No item with key " + st.Value).With("invalidProperty", st.Key);
            cur = a.Items[i];
         }
      }
   }

   /// <summary>A fault sent as a SOAP Fault: the fault type, its fields, and the message.</summary>
   public sealed class Fault : Exception
   {
      public readonly DObj Detail;
      public Fault(string type, string message) : base(message) { Detail = new DObj(type); }
      public Fault With(params object[] nameValues) { Detail.With(nameValues); return this; }
   }
}
