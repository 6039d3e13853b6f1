// Stand-in for the management server, for the library's tests and its example (not the real
// server). This file: the SOAP 1.1 wire. Reads a request envelope and writes responses and faults.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace StandInServer
{
   public static class Wire
   {
      public const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
      public const string XsiNs = "http://www.w3.org/2001/XMLSchema-instance";
      public const string XsdNs = "http://www.w3.org/2001/XMLSchema";
      public const string VimNs = "urn:vim25";

      /// <summary>Where a value is written. Field: data objects carry xsi:type unless Exact.
      /// Exact: the declared type is the value's own, no xsi:type on the element itself.
      /// Any: declared type is anyType, so every value carries xsi:type.</summary>
      public enum Ctx { Field, Exact, Any }

      public static void Write(XmlWriter w, string name, object v, Ctx ctx)
      {
         if (v == null) return;
         if (v is AnyVal) { Write(w, name, ((AnyVal)v).V, Ctx.Any); return; }
         var arr = v as Arr;
         if (arr != null)
         {
            if (ctx != Ctx.Any)
            {
               foreach (object it in arr.Items) Write(w, name, it, ctx == Ctx.Exact ? Ctx.Exact : Ctx.Field);
               return;
            }
            w.WriteStartElement(name);
            XsiType(w, Values.TypeOf(arr));
            foreach (object it in arr.Items) Write(w, arr.ElemType == "anyType" ? "anyType" : arr.ElemType, it, arr.ElemType == "anyType" ? Ctx.Any : Ctx.Field);
            w.WriteEndElement();
            return;
         }
         w.WriteStartElement(name);
         var d = v as DObj;
         if (d != null)
         {
            if (ctx == Ctx.Any || (ctx == Ctx.Field && !d.Exact)) XsiType(w, d.Type);
            foreach (var f in d.Fields) Write(w, f.Key, f.Value, f.Value is DObj && ((DObj)f.Value).Exact ? Ctx.Exact : Ctx.Field);
         }
         else
         {
            var m = v as Mor;
            if (m != null) w.WriteAttributeString("type", m.Type);
            if (ctx == Ctx.Any) XsiType(w, Values.TypeOf(v));
            w.WriteString(Values.Text(v));
         }
         w.WriteEndElement();
      }

      static void XsiType(XmlWriter w, string type)
      {
         w.WriteAttributeString("xsi", "type", XsiNs, Values.IsXsd(type) ? "xsd:" + type : type);
      }

      static XmlWriter NewWriter(Stream s)
      {
         return XmlWriter.Create(s, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false });
      }

      static void StartEnvelope(XmlWriter w)
      {
         w.WriteStartDocument();
         w.WriteStartElement("soapenv", "Envelope", SoapNs);
         w.WriteAttributeString("xmlns", "xsd", null, XsdNs);
         w.WriteAttributeString("xmlns", "xsi", null, XsiNs);
         w.WriteStartElement("soapenv", "Body", SoapNs);
      }

      /// <summary>The response of an operation: OpResponse with returnval (repeated for arrays).</summary>
      public static byte[] Response(string op, object result)
      {
         var ms = new MemoryStream();
         using (var w = NewWriter(ms))
         {
            StartEnvelope(w);
            w.WriteStartElement(op + "Response", VimNs);
            Write(w, "returnval", result, Ctx.Exact);
            w.WriteEndElement();
            w.WriteEndDocument();
         }
         return ms.ToArray();
      }

      /// <summary>A SOAP fault: faultstring is the message, detail's first child names the type.</summary>
      public static byte[] FaultResponse(Fault f)
      {
         var ms = new MemoryStream();
         using (var w = NewWriter(ms))
         {
            StartEnvelope(w);
            w.WriteStartElement("soapenv", "Fault", SoapNs);
            w.WriteElementString("faultcode", "ServerFaultCode");
            w.WriteElementString("faultstring", f.Message);
            w.WriteStartElement("detail");
            w.WriteStartElement(f.Detail.Type + "Fault", VimNs);
            XsiType(w, f.Detail.Type);
            foreach (var fld in f.Detail.Fields) Write(w, fld.Key, fld.Value, Ctx.Field);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndDocument();
         }
         return ms.ToArray();
      }

      /// <summary>A fault as a LocalizedMethodFault value (for missing sets); written with its xsi:type,
      /// as the bindings declare those fields MethodFault.</summary>
      public static DObj Localized(Fault f)
      {
         var fd = new DObj(f.Detail.Type);
         fd.Fields.AddRange(f.Detail.Fields);
         return new DObj("LocalizedMethodFault").With("fault", fd, "localizedMessage", f.Message);
      }

      // ---- reading requests (by local names; namespaces and prefixes are ignored) ----

      public static IEnumerable<XmlElement> Kids(XmlElement e, string name = null)
      {
         if (e == null) return Enumerable.Empty<XmlElement>();
         return e.ChildNodes.OfType<XmlElement>().Where(c => name == null || c.LocalName == name);
      }

      public static XmlElement Kid(XmlElement e, string name) { return Kids(e, name).FirstOrDefault(); }

      public static string Text(XmlElement e, string name)
      {
         var k = Kid(e, name);
         return k == null ? null : k.InnerText.Trim();
      }

      public static bool Bool(XmlElement e, string name, bool def)
      {
         string t = Text(e, name);
         return t == null ? def : XmlConvert.ToBoolean(t);
      }

      public static Mor ToMor(XmlElement e)
      {
         return e == null ? null : new Mor(e.GetAttribute("type"), e.InnerText.Trim());
      }

      /// <summary>The xsi:type of an element without its prefix, or null.</summary>
      public static string XsiTypeOf(XmlElement e)
      {
         string t = e.GetAttribute("type", XsiNs);
         if (string.IsNullOrEmpty(t)) return null;
         int c = t.IndexOf(':');
         return c >= 0 ? t.Substring(c + 1) : t;
      }

      /// <summary>Reads a value sent by the client: xsi:type decides where present; otherwise an
      /// element with a type attribute is a reference, children make a data object of defType,
      /// text a string.</summary>
      public static object ReadValue(XmlElement e, string defType)
      {
         string t = XsiTypeOf(e) ?? defType;
         if (t == "ManagedObjectReference" || (t == null && e.HasAttribute("type") && !Kids(e).Any())) return ToMor(e);
         if (t != null && t.StartsWith("ArrayOf"))
         {
            string et = t.Substring(7);
            if (Values.IsXsd(char.ToLowerInvariant(et[0]) + et.Substring(1))) et = char.ToLowerInvariant(et[0]) + et.Substring(1);
            return new Arr(et, Kids(e).Select(c => ReadValue(c, et)));
         }
         if (Kids(e).Any())
         {
            var d = new DObj(t ?? "DataObject");
            foreach (var c in Kids(e))
            {
               object v = ReadValue(c, null);
               var prev = d[c.LocalName];
               if (prev == null) d[c.LocalName] = v;
               else if (prev is Arr && ((Arr)prev).ElemType == "anyType") ((Arr)prev).Items.Add(v);
               else d[c.LocalName] = new Arr("anyType", new[] { prev, v });
            }
            return d;
         }
         return Values.Parse(t, e.InnerText);
      }
   }
}
