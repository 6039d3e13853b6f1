/*
 * LogMessage holds a writer callback and runs it only when ToString is called. SoapLogger walks an
 * object graph by recursion, writing one indented XML line per element. Simple values are
 * formatted with the invariant culture and escaped. Anything that is not simple is written in full
 * only while the depth stays below MAX_DEPTH and the object is not already on the current path.
 * The set of objects on that path is shared across the recursion and trimmed on the way back out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// A log text that is written only when asked for: ToString runs the writer.
   /// </summary>
   public class LogMessage
   {
      private readonly WriteTextDelegate _writer;

      public LogMessage(WriteTextDelegate writer)
      {
         _writer = writer;
      }

      public override string ToString()
      {
         StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
         // A null writer yields an empty string rather than an exception.
         if (_writer != null)
            _writer(sw);
         return sw.ToString();
      }
   }

   /// <summary>
   /// Writes an object as indented XML for the log: simple values as text, lists as repeated
   /// elements, other objects as one element per public field and property.
   /// </summary>
   public static class SoapLogger
   {
      private const int MAX_DEPTH = 8;

      public static void WriteXml(TextWriter writer, string name, object value)
      {
         // The set compares by reference, so two distinct objects whose Equals says they match are
         // both written.
         WriteXml(writer, name, value, 0, new HashSet<object>(ReferenceComparer.Instance));
      }

      private static void WriteXml(TextWriter writer, string name, object value, int depth,
                                   HashSet<object> seen)
      {
         // Two spaces per level: depth 3 gives six spaces.
         string indent = new string(' ', depth * 2);
         if (value == null)
         {
            writer.WriteLine("{0}<{1} xsi:nil=\"true\"/>", indent, name);
            return;
         }
         Type type = value.GetType();
         if (IsSimple(type))
         {
            writer.WriteLine("{0}<{1}>{2}</{1}>", indent, name, Escape(Format(value)));
            return;
         }
         if (value is ManagedObject)
         {
            // A managed object is written as its reference: its properties are server calls.
            writer.WriteLine("{0}<{1}>{2}</{1}>", indent, name, Escape(((ManagedObject)value).Suid));
            return;
         }
         if (value is Exception)
         {
            Exception e = (Exception)value;
            writer.WriteLine("{0}<{1} type=\"{2}\">{3}</{1}>", indent, name, type.FullName, Escape(e.Message));
            return;
         }
         // This check comes after the simple, ManagedObject and Exception cases, so those are
         // never tracked. Levels 0 to 7 are expanded; at depth 8 only "..." is written. A failed
         // Add means the object is an ancestor of itself here, a cycle, which would otherwise
         // recurse forever.
         if (depth >= MAX_DEPTH || !seen.Add(value))
         {
            writer.WriteLine("{0}<{1} type=\"{2}\">...</{1}>", indent, name, type.Name);
            return;
         }
         try
         {
            writer.WriteLine("{0}<{1} type=\"{2}\">", indent, name, type.Name);
            // Strings are IEnumerable but were already written as simple values above, so they
            // never reach this branch.
            IEnumerable list = value as IEnumerable;
            if (list != null)
            {
               foreach (object item in list)
                  WriteXml(writer, "item", item, depth + 1, seen);
            }
            else
            {
               foreach (FieldInfo fi in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                  WriteXml(writer, fi.Name, fi.GetValue(value), depth + 1, seen);
               foreach (PropertyInfo pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
               {
                  // Indexers are skipped because GetValue with no index arguments would throw, and
                  // write-only properties have nothing to read.
                  if (!pi.CanRead || pi.GetIndexParameters().Length > 0)
                     continue;
                  object v;
                  try
                  {
                     v = pi.GetValue(value, null);
                  }
                  catch (Exception e)
                  {
                     // A throwing getter is recorded by exception type name, usually
                     // TargetInvocationException since reflection wraps it, and the rest of the
                     // object is still written.
                     v = "(" + e.GetType().Name + ")";
                  }
                  WriteXml(writer, pi.Name, v, depth + 1, seen);
               }
            }
            writer.WriteLine("{0}</{1}>", indent, name);
         }
         finally
         {
            // Removing on the way out means an object reached again through a sibling branch is
            // written in full, not as a cycle.
            seen.Remove(value);
         }
      }

      private static bool IsSimple(Type type)
      {
         // The IsAssignableFrom test also covers runtime subclasses of Type, which the equality
         // test misses.
         return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
            || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(Uri)
            || type == typeof(Type) || typeof(Type).IsAssignableFrom(type);
      }

      private static string Format(object value)
      {
         if (value is DateTime)
            return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
         IFormattable f = value as IFormattable;
         return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
      }

      private static string Escape(string text)
      {
         // SecurityElement.Escape returns null for null input; this turns that into an empty
         // element body.
         return SecurityElement.Escape(text) ?? string.Empty;
      }

      private sealed class ReferenceComparer : IEqualityComparer<object>
      {
         public static readonly ReferenceComparer Instance = new ReferenceComparer();

         /// <summary>
         /// The new modifier hides the static object.Equals(object, object) so this interface
         /// method can take the name.
         /// </summary>
         public new bool Equals(object x, object y)
         {
            return ReferenceEquals(x, y);
         }

         public int GetHashCode(object obj)
         {
            // This ignores any overridden GetHashCode, matching the reference equality above.
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
         }
      }
   }
}
