/*
 * Builds and caches, per CLR type, the list of serializable properties marked with FilteredAs and
 * related attributes, and lets callers look them up by WSDL name or by CLR property name. The
 * first request for a type runs PopulateType under one static lock, whether it comes through
 * GetFields, GetTypeVersion or a by-name lookup. PopulateType first populates the base type and
 * copies its entries under the derived type's handle. It then appends the type's own properties in
 * the order Reflector reports its fields. Property values are read and written through the
 * ReflectorFieldInfo attached during population.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using System.Collections.Generic;
using VirtualInfrastructure.VmodlSupport.Version;
using VirtualInfrastructure.Utils;
using SysExcep = System.Exception;
using ReflectorFieldInfo = VmomiSupport.ReflectorFieldInfo;

namespace VirtualInfrastructure {
   internal class TypeInfo {
      /// <summary>
      /// Create picks Link over Linkable when a property carries both attributes.
      /// </summary>
      public enum LinkType {
         None     ,
         Link     ,
         Linkable ,
      };

      /// <summary>
      /// Name is the WSDL name from FilteredAs, StubName is the CLR property name, and FieldType
      /// unwraps Nullable types.
      /// </summary>
      public interface PropertyInfoEx {
         Type FieldType {get;}
         Type DeclaringType {get;}
         string StubName { get; }
         string Name { get; }
         string VersionTypeId { get; }
         bool IsOptional { get; }
         LinkType LinkCategory { get; }
         bool IsArray { get; }
         object GetValue(object obj);
         void SetValue(object obj, object value) ;
      }

      private class PropertyInfoExImpl : PropertyInfoEx
      {
         private readonly PropertyInfo _property ;
         private readonly string _wsdlName;
         private readonly string _versionTypeId;
         private readonly bool _optional;
         private readonly LinkType _link;
         /// <summary>
         /// Assigned by PopulateType after the WSDL name is matched to a reflector field; GetValue
         /// and SetValue go through it, and only matched instances are stored in the caches.
         /// </summary>
         private ReflectorFieldInfo _reflectorField;
         private Type _fieldType;

         private PropertyInfo Property { get { return _property;  }}

         public string StubName { get { return Property.Name; } }
         public Type FieldType {
            get {
               // Computed on first access and cached; a property of type int? yields int, any
               // other property yields its declared type.
               if (null == _fieldType) {
                  if (ReflectionOps.IsNullable(Property.PropertyType))
                     _fieldType = Nullable.GetUnderlyingType(Property.PropertyType);
                  else
                     _fieldType = Property.PropertyType;
               }
               return _fieldType;
            }
         }
         public Type DeclaringType { get { return Property.DeclaringType; }}

         public string Name { get { return _wsdlName; } }
         public string VersionTypeId { get { return _versionTypeId; } }
         public bool IsOptional { get { return _optional; } }
         public LinkType LinkCategory { get { return _link; } }

         public object GetValue(object obj)
         {
            return ReflectorField.GetValue(obj);
         }
         public void SetValue(object obj, object value)
         {
            ReflectorField.SetValue(obj, value);
         }

         internal ReflectorFieldInfo ReflectorField { private get { return _reflectorField; }   set { _reflectorField = value; } }

         private object PropertyGetter(object obj) { return Property.GetValue(obj, null); }
         private void   PropertySetter(object obj, object value) { Property.SetValue(obj, value, null); }

         /// <summary>
         /// True when the declared property type is ArrayObject or derives from it.
         /// </summary>
         public bool IsArray { get { return typeof(ArrayObject).IsAssignableFrom(Property.PropertyType); } }

         /// <summary>
         /// Returns null for properties without FilteredAs, which is how PopulateType skips
         /// unattributed properties; the other attributes only fill in the optional, link and
         /// version details.
         /// </summary>
         public static PropertyInfoEx Create(PropertyInfo pi)
         {

            FilteredAsAttribute nameAttrib = GetAttrib<FilteredAsAttribute>(pi);
            if (nameAttrib == null)
               return null;

            string name = nameAttrib.Name;
            string versionId = null;
            bool optional = false;
            LinkType lt = LinkType.None;

            {
               LinkAttribute     l = GetAttrib<LinkAttribute>(pi);
               LinkableAttribute lnk = GetAttrib<LinkableAttribute>(pi);

               if (l != null)
                  lt = LinkType.Link;
               else if (lnk != null)
                  lt = LinkType.Linkable;
            }

            optional = GetAttrib<OptionalAttribute>(pi) != null;

            {
               // VersionTypeId stays null when the property has no VmodlVersion attribute.
               VmodlVersionAttribute vmodlAttrib = GetAttrib<VmodlVersionAttribute>(pi);
               if (vmodlAttrib != null)
                  versionId = vmodlAttrib.Name;
            }

            return new PropertyInfoExImpl(pi, name, versionId, optional, lt);
         }

         private PropertyInfoExImpl(PropertyInfo pi, string wsdlName, string versionTypeId, bool optional, LinkType link)
         {
            _property  = pi;
            _wsdlName = wsdlName;
            _versionTypeId = versionTypeId;
            _optional = optional;
            _link = link;
         }
      }

      /// <summary>
      /// Guards all three maps; GetField and GetTypeInfo hold it across PopulateType, and
      /// populating a base type reenters it on the same thread, which a C# lock allows.
      /// </summary>
      private static object _lock = new object();
      /// <summary>
      /// Presence of a type handle here marks that type as fully populated.
      /// </summary>
      private static Map<RuntimeTypeHandle, TypeInfoEx> _typeFieldList = new Map<RuntimeTypeHandle, TypeInfoEx>();
      /// <summary>
      /// Both field maps are keyed by type handle plus name, and a derived type gets its own
      /// entries for inherited properties, so a lookup never walks the hierarchy.
      /// </summary>
      private static Map<ReflectorFieldId, PropertyInfoEx> _wsdlField = new Map<ReflectorFieldId, PropertyInfoEx>();
      private static Map<ReflectorFieldId, PropertyInfoEx> _stubField = new Map<ReflectorFieldId, PropertyInfoEx>();

      const BindingFlags PropertyBinding = BindingFlags.Public|BindingFlags.Instance|BindingFlags.DeclaredOnly;

      private static PropertyInfoEx GetField(Map<ReflectorFieldId, PropertyInfoEx> dict, Type t, string stubName) {
         ReflectorFieldId key = new ReflectorFieldId(t.TypeHandle, stubName);
         lock (_lock)
         {
            PropertyInfoEx field = dict[key];
            // A miss on an already populated type means the name does not exist, so null is
            // returned without populating again.
            if (field == null && !_typeFieldList.Contains(t.TypeHandle))
            {
               PopulateType(t);
               field = dict[key];
            }
            return field;
         }
      }

      public static PropertyInfoEx GetFieldByStubName(Type t, string stubName) { return GetField(_stubField, t, stubName); }
      public static PropertyInfoEx GetFieldByWsdlName(Type t, string wsdlName) { return GetField(_wsdlField, t, wsdlName); }

      public static ReadOnlySet<PropertyInfoEx> GetFields(Type t)
      {
         // returns all fields for this type
         return new ImmutableSet<PropertyInfoEx>(GetFieldsInternal(t));
      }



      public static string GetTypeVersion(Type t)
      {
         return GetTypeInfo(t).VmodlVersion;
      }
      private static TypeInfoEx GetTypeInfo(Type t)
      {
         TypeInfoEx result = null;
         lock (_lock)
         {
            if (!_typeFieldList.TryGetValue(t.TypeHandle, out result))
            {
               PopulateType(t);
               result = _typeFieldList[t.TypeHandle];
            }
         }
         return result;
      }
      private static PropertyInfoEx[] GetFieldsInternal(Type t)
      {
         return GetTypeInfo(t).PropList;
      }

      public class TypeInfoEx {
         private readonly string _vmodlVersion;
         private readonly PropertyInfoEx[] _propList;

         internal TypeInfoEx(Type type, PropertyInfoEx[] props) {
            VmodlVersionAttribute attr = GetAttrib<VmodlVersionAttribute>(type);
            if (attr == null) {
               _vmodlVersion = null;
            }
            else {
               _vmodlVersion = attr.Name;
            }
            _propList = props;
         }
         
         public string VmodlVersion {
            get { return _vmodlVersion; }
         }

         public PropertyInfoEx[] PropList {
            get {
               return _propList;
            }
         }
      }
      /// <summary>
      /// Pairs a reflector field with its 1-based position in Reflector.GetFields so that matched
      /// properties can be ordered by it.
      /// </summary>
      private class FieldSortRank {
         public readonly int Rank;
         public readonly ReflectorFieldInfo Info;
         public FieldSortRank(int rank, ReflectorFieldInfo info) {
            Rank = rank;
            Info = info;
         }
      }

      /// <summary>
      /// Looks only at attributes declared directly on the member (inherit is false) and returns
      /// the first one of type T, or null.
      /// </summary>
      private static T GetAttrib<T>(MemberInfo mi) where T : Attribute
      {
         // Get all attribute off of the MemberInfo mi
         object[] attribs = mi.GetCustomAttributes(typeof(T), false);
         foreach (object o in attribs) {
            T result = o as T;
            if (result != null) {
               return result;
            }
         }
         return null;
      }

      private static void PopulateType(Type t)
      {
         // Waits on the assembly reflection cache before any reflection data for the type is read.
         AssemblyReflectionCache.WaitTillReady();
         List<PropertyInfoEx> props = new List<PropertyInfoEx>();
         // Object and System.Exception end the recursion; any other base is populated first so its
         // entries can be registered under t's handle and placed ahead of t's own properties.
         Type baseType = t.BaseType;

         // Get the base class stuff too
         if (baseType != typeof(object) && baseType != typeof(SysExcep))
         {
            PropertyInfoEx[] baseProps = GetFieldsInternal(baseType);
            foreach (PropertyInfoEx pie in baseProps)
            {
               _wsdlField.Add(new ReflectorFieldId(t.TypeHandle, pie.Name),      pie);
               _stubField.Add(new ReflectorFieldId(t.TypeHandle, pie.StubName), pie);
            }
            props.AddRange(baseProps);
         }

         // get all PropertyInfo's of type PropertyInfo (i.e. NOT inherited and declared) that have FilteredName tagging
         PropertyInfo[] properties = t.GetProperties(PropertyBinding);
         // Only properties declared on t itself are considered here; if Reflector has no fields
         // for t, none of them are added and t exposes only its inherited properties.
         ReflectorFieldInfo[] reflectorFields = Reflector.GetFields(t);
         if (reflectorFields != null && reflectorFields.Length > 0)
         {
            // Rank the reflector fields by their declared order
            Map<string, FieldSortRank> ranks = new Map<string, FieldSortRank>();
            // Example: reflector fields [b, a] give ranks b=1 and a=2, so the property named a is
            // listed after b whatever order GetProperties returns.
            int rank = 1;
            foreach (ReflectorFieldInfo rfi in reflectorFields)
            {
               ranks.Add(rfi.Name, new FieldSortRank(rank++, rfi));
            }

            SortedList<int, PropertyInfoEx> sorted = new SortedList<int, PropertyInfoEx>();
            foreach (PropertyInfo fi in properties)
            {
               PropertyInfoEx pie = PropertyInfoExImpl.Create(fi);

               // Read the FilteredAs attrib and add that as the name
               if (pie != null)
               {
                  // Matched by the FilteredAs name, not the CLR property name; an unmatched
                  // property is logged and left out of every map.
                  FieldSortRank sortRank = ranks[pie.Name];
                  if (sortRank == null)
                  {
                     Log.Trace(string.Format("ReflectorInfo not found for field: {0} on type {1}", fi.Name, t.FullName), Log.TraceType.Error | Log.TraceType.Reflection);
                  }
                  else
                  {
                     sorted[sortRank.Rank] = pie;
                     ((PropertyInfoExImpl)pie).ReflectorField = sortRank.Info;
                     _wsdlField.Add(new ReflectorFieldId(t.TypeHandle, pie.Name), pie);
                     _stubField.Add(new ReflectorFieldId(t.TypeHandle, pie.StubName), pie);
                  }
               }
            }
            // SortedList yields values by ascending rank, which restores the reflector's declared
            // order.
            props.AddRange(sorted.Values);
         }

         // Registered last, so the type counts as populated only after its field entries are in
         // place.
         _typeFieldList.Add(t.TypeHandle, new TypeInfoEx(t, props.ToArray()));
      }



      public static object NewObject(Type type)
      {
         return Reflector.NewObject(type);
      }
      public static object NewArrayObject(Type type, int capacity)
      {
         return Reflector.NewArrayObject(type, capacity);
      }
   }
}
