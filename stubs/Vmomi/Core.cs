// Stands in for the generated server-API bindings: the generated metadata that is not per type
// (core type names, reflection definition sets, the SOAP name/method tables, array property paths).
// Written from the callers in src/ (TypeTransform, Reflector, SoapServiceInfo, MetaTypes users).
// The stand-in derives the per-type tables from the binding classes themselves (their FilteredAs
// properties, NamemapSetters tables and MetaTypes MethodName fields) instead of listing them.
using System;
using System.Collections.Generic;
using System.Reflection;
using VirtualInfrastructure;
using VirtualInfrastructure.Soap.Interfaces;
using VirtualInfrastructure.Utils;

namespace VmomiSupport.NamemapSetters
{
   /// <summary>
   /// Wire names of the project's own core types that the primitive tables do not hold.
   /// </summary>
   public static class CoreTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["VirtualInfrastructure.LocalizedMethodFault"] = "LocalizedMethodFault";
      }
   }
}

namespace VmomiSupport.Reflection
{
   /// <summary>
   /// Field lists of data objects and faults, read from their FilteredAs properties in declaration
   /// order (declaration order is wire order). Each type gets only the fields it declares.
   /// </summary>
   internal static class FieldScan
   {
      internal static void Define(IReflector reflector, Predicate<Type> which)
      {
         foreach (Type t in typeof(FieldScan).Assembly.GetTypes()) {
            if (!(typeof(DataObject).IsAssignableFrom(t) || typeof(FaultObject).IsAssignableFrom(t))
                || t.IsGenericTypeDefinition || !which(t)) {
               continue;
            }
            List<PropertyInfo> props = new List<PropertyInfo>();
            foreach (PropertyInfo pi in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
               if (pi.IsDefined(typeof(FilteredAsAttribute), false) && pi.GetIndexParameters().Length == 0) {
                  props.Add(pi);
               }
            }
            if (props.Count == 0) continue;
            props.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
            List<ReflectorFieldInfo> fields = new List<ReflectorFieldInfo>();
            foreach (PropertyInfo pi in props) {
               PropertyInfo p = pi;
               string name = ((FilteredAsAttribute)p.GetCustomAttributes(typeof(FilteredAsAttribute), false)[0]).Name;
               fields.Add(new ReflectorFieldInfo(name,
                                                 o => p.GetValue(o, null),
                                                 (o, v) => p.SetValue(o, v, null)));
            }
            reflector.AddFields(t, fields);
         }
      }
   }

   /// <summary>
   /// The bindings' data objects and faults.
   /// </summary>
   public sealed class ReflectorDefs : IReflectorDefinition
   {
      public static readonly ReflectorDefs Instance = new ReflectorDefs();
      public void Define(IReflector reflector)
      {
         FieldScan.Define(reflector, t => t.Namespace != "VirtualInfrastructure");
      }
   }

   /// <summary>
   /// The project's own core types (LocalizedMethodFault, the base faults).
   /// </summary>
   public sealed class ReflectorMapCoreTypes : IReflectorDefinition
   {
      public static readonly ReflectorMapCoreTypes Instance = new ReflectorMapCoreTypes();
      public void Define(IReflector reflector)
      {
         FieldScan.Define(reflector, t => t.Namespace == "VirtualInfrastructure");
      }
   }

   /// <summary>
   /// Server-object definitions: all are in ReflectorDefs in this stand-in.
   /// </summary>
   public sealed class ReflectorMapServerObjects : IReflectorDefinition
   {
      public static readonly ReflectorMapServerObjects Instance = new ReflectorMapServerObjects();
      public void Define(IReflector reflector) {}
   }

   /// <summary>
   /// Storage-monitoring definitions: none are called by the library.
   /// </summary>
   public sealed class ReflectorMapSmsObjects : IReflectorDefinition
   {
      public static readonly ReflectorMapSmsObjects Instance = new ReflectorMapSmsObjects();
      public void Define(IReflector reflector) {}
   }

   /// <summary>
   /// Storage-policy definitions: none are called by the library.
   /// </summary>
   public sealed class ReflectorMapSpsObjects : IReflectorDefinition
   {
      public static readonly ReflectorMapSpsObjects Instance = new ReflectorMapSpsObjects();
      public void Define(IReflector reflector) {}
   }
}

namespace VmomiSupport.SoapMaps
{
   /// <summary>
   /// The SOAP name and method tables: every type of the NamemapSetters tables under its wire
   /// name, every MetaTypes MethodName under "&lt;binding FullName&gt;.&lt;field&gt;" with its wire
   /// operation name.
   /// </summary>
   public static class Generated
   {
      private const string NAMEMAP_SETTERS = "VmomiSupport.NamemapSetters";
      private const string META_TYPES = "VmomiSupport.MetaTypes.";

      public static void Populate(ISoapNameMap names, ISoapMethodMap methods)
      {
         Assembly assembly = typeof(Generated).Assembly;
         String2String types = new String2String();
         foreach (Type setter in TypeOps.TypesInNamespace(NAMEMAP_SETTERS, assembly)) {
            MethodInfo populate = setter.GetMethod("PopulateCsToVmodlMaps", BindingFlags.Public | BindingFlags.Static);
            if (populate != null) {
               populate.Invoke(null, new object[] { types, new String2String(), new String2StringArray() });
            }
         }
         foreach (KeyValuePair<string, string> entry in types) {
            Type type = assembly.GetType(entry.Key);
            if (type == null || assembly.GetType(entry.Key + "Array") == null) {
               Log.Trace("Binding type or its array type is missing: " + entry.Key, Log.TraceType.Error);
               continue;
            }
            names.AddTypeMap(type, entry.Value);
         }
         foreach (Type meta in TypeOps.TypesInNamespace(META_TYPES.TrimEnd('.'), assembly)) {
            if (!meta.FullName.StartsWith(META_TYPES, StringComparison.Ordinal)) continue;
            string owner = meta.FullName.Substring(META_TYPES.Length);
            foreach (FieldInfo fi in meta.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)) {
               MethodName mn = fi.GetValue(null) as MethodName;
               if (mn != null) {
                  methods.AddMethod(owner + "." + fi.Name, mn.Value);
               }
            }
         }
      }
   }
}

namespace VmomiSupport.MetaTypes
{
   /// <summary>
   /// Path of an array-valued property: its element count (Length) and its elements by key.
   /// </summary>
   public class ArrayPath : VirtualInfrastructure.PropertyPath
   {
      public ArrayPath(Type provider, string path) : base(provider, path) {}

      public VirtualInfrastructure.PropertyPath Length
      {
         get { return new VirtualInfrastructure.PropertyPath(Provider, Value + ".length"); }
      }

      public VirtualInfrastructure.PropertyPath this[string key]
      {
         get { return new VirtualInfrastructure.PropertyPath(Provider, ElementPath(key)); }
      }

      /// <summary>
      /// The text of the element path: name["key"].
      /// </summary>
      protected string ElementPath(string key)
      {
         return Value + "[\"" + key.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]";
      }
   }
}
