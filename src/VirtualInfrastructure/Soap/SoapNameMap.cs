using VirtualInfrastructure.Utils;
using Diagnostics = VirtualInfrastructure.Utils.Diagnostics;
using System;
using System.Globalization;
using VirtualInfrastructure.Soap.Interfaces;

namespace VirtualInfrastructure.Soap
{
internal class SoapNameMap : ISoapNameMap
{
   public SoapNameMap()
   {
   }
   public Diagnostics VIDebug
   {
      // Falls back to the shared Diagnostics.Unknown until PreInit supplies one.
      get { if(_viDebug == null) return Diagnostics.Unknown; return _viDebug; }
   }
   public string ToSoapTypeName(Type type, bool silent)
   {
      // For these two cases null is always the correct answer and the
      //  second one avoid expensive weirdo System.Type lookup
      if(type == null ||
         type == typeof(object) ||
         type == typeof(void))
      {
         return null;
      }
      VIDebug.Assert(!type.IsArray, "Array type string are not supported: " + type.FullName);
      VIDebug.Assert(type.Name != ManagedObjectReference.NAME, "Getting types form MO Refs is not supported by this method");

      string nameStr;
      // Exact mapping is tried first; Nullable types are unwrapped only if that fails, so int?
      // maps to "int".
      nameStr = _csTypeToStringMap[type];
      if(nameStr != null)
         return nameStr;
      // check for the dynamic-specific one :

      if (type == typeof(ManagedObject)) {
          return ManagedObjectReference.NAME;
      }

      bool isNullable = ReflectionOps.IsNullable(type);
      if(isNullable == true)
      {
         type = Nullable.GetUnderlyingType(type);
         nameStr = _csTypeToStringMap[type];
         if(nameStr != null)
            return nameStr;
      }
      if(!silent)
      {
         VIDebug.Assert(false, "Mapping to soap for type '" + type.FullName + "' is unknown");
      }
      return null;
   }
   public string ToSoapTypeName(Type type)
   {
      bool silent = false;
      return ToSoapTypeName(type, silent);
   }

   public string TryToSoapTypeName(Type type)
   {
      bool silent = true;
      return ToSoapTypeName(type, silent);
   }

   private Type ToVmodlType(string soapTypeString, bool silent)
   {
      if(string.IsNullOrEmpty(soapTypeString))
         return null;
      // We manually detect and remove the namespace form the soap type strings
      // mapStringToType.Get and associated methods would do this
      //  automatically but this is much faster
      int colon = soapTypeString.IndexOf(':');
      if(colon >= 0)
      {
         // A prefix with nothing after the colon yields null rather than an empty type name.
         if(colon+1 >= soapTypeString.Length)
            return null;
         // Removes a namespace prefix, so "vim25:int" is looked up as "int".
         soapTypeString = soapTypeString.Substring(colon+1);
      }

      // normal case
      Type result = null;
      if (_stringToCsTypeMap.TryGetValue(soapTypeString, out result))
      {
         return result;
      }

      // Also need to return MOARRayClass for any array types not in the above list
      if (soapTypeString == ManagedObjectReference.XML_ARRAY_NAME)
      {
         return typeof(ManagedObjectArray);
      }
      if(!silent)
      {
         string msg = "Mapping to C# stub type for soap type string '" + soapTypeString +
            "' is unknown.  This is most likely caused by a vmodl mismatch between server and client.";
         Log.Trace(msg, Log.TraceType.Warning);
      }
      return null;
   }

   ///<summary>
   /// Attempt to map a string type to a CS Vmodl type.  If the type is not found,
   /// return null; do not log the failure
   ///</summary>
   ///<param name="soapTypeString">Soap type string</param>
   public Type TryToVmodlType(string soapTypeString)
   {
      bool silent = true;
      return ToVmodlType(soapTypeString, silent);
   }

   public  Type ToVmodlType(string soapTypeString)
   {
      bool silent = false;
      return ToVmodlType(soapTypeString, silent);
   }

   private static Type DoTypeMap(Map<Type, Type> map, Type from)
   {
      if(from == null)
      {
         return null;
      }

      Type result;
      if(map.TryGetValue(from, out result))
      {
         return result;
      }
      return null;
   }

   public void PreInit(Diagnostics viDebug)
   {
      if(viDebug == null)
      {
         // All maps are built here, so PreInit must run before any lookup or AddTypeMap.
         throw new ArgumentNullException("viDebug");
      }

      _viDebug = viDebug;
      _csTypeToStringMap = new Type2String(128);
      _stringToCsTypeMap = new Map<string, Type>(128);
      AddDefaultTypes();
   }

   public void AddTypeMap(Type vmodlType, string soapTypeName)
   {
      AddTypeMap(vmodlType, soapTypeName, null);
   }

   private void AddTypeMap(Type vmodlType, string soapTypeName, Type arrayType)
   {

      // This will find the object if it exists.  If not, it will construct the
      // object.
      _csTypeToStringMap[vmodlType] = soapTypeName;
      // A later mapping for the same type or name replaces the earlier one in both directions.
      _stringToCsTypeMap[soapTypeName] = vmodlType;

      // if null and we are doing custom types, use the convention name
      if (arrayType == null)
      {
         string array = vmodlType.FullName + "Array";
         // The default array type is the element type name plus "Array" in the same assembly;
         // GetType throws if it does not exist.
         arrayType = vmodlType.Assembly.GetType(array, true);
      }
      AddArrayTypeMap(soapTypeName, arrayType);
   }

   public void PostProcess()
   {
   }

   private void AddSystemTypeMap(Type systemType, string soapTypeName,
      Type vmodlArrayType)
   {
      // This will find the object if it exists.  If not, it will construct the
      // object.
      _csTypeToStringMap[systemType] = soapTypeName;
      _stringToCsTypeMap[soapTypeName] = systemType;

      AddArrayTypeMap(soapTypeName, vmodlArrayType);
   }

   private void AddArrayTypeMap(string soapTypeName, Type vmodlArrayType)
   {
      // "int" becomes "ArrayOfInt"; soapTypeName must not be empty, or indexing its first
      // character throws.
      string xmlName = XML_ARRAY_OF +
                       Char.ToUpper(soapTypeName[0], CultureInfo.InvariantCulture) +
                       soapTypeName.Substring(1);
      _csTypeToStringMap[vmodlArrayType] = xmlName;
      _stringToCsTypeMap[xmlName] = vmodlArrayType;
   }

   private void AddDefaultTypes()
   {
      AddSystemTypeMap(typeof(Int32), "int", typeof(IntArray));
      AddSystemTypeMap(typeof(Int64), "long", typeof(LongArray));
      AddSystemTypeMap(typeof(Boolean), "boolean", typeof(BoolArray));
      AddSystemTypeMap(typeof(String), "string", typeof(StringArray));
      AddSystemTypeMap(typeof(Single), "float", typeof(FloatArray));
      AddSystemTypeMap(typeof(Double), "double", typeof(DoubleArray));
      AddSystemTypeMap(typeof(SByte), "byte", typeof(SbyteArray));
      AddSystemTypeMap(typeof(Int16), "short", typeof(ShortArray));
      AddSystemTypeMap(typeof(DateTime), "dateTime", typeof(DateTimeArray));
      AddSystemTypeMap(typeof(Uri), "anyURI", typeof(UriArray));
      AddSystemTypeMap(typeof(Binary), "base64Binary", typeof(BinaryArray));
      AddSystemTypeMap(typeof(object), ANY_TYPE, typeof(ObjectArray));
      AddTypeMap(typeof(Type), "TypeName", typeof(TypeArray));
      AddTypeMap(typeof(MethodName), "MethodName", null);
      AddTypeMap(typeof(PropertyPath), "PropertyPath");
      AddTypeMap(typeof(MethodFault), "MethodFault");
      AddTypeMap(typeof(RuntimeFault), "RuntimeFault");
      AddTypeMap(typeof(LocalizedMethodFault), "LocalizedMethodFault");
      // Only the type-to-name direction is registered for references, so the name alone does not
      // map back to this type.
      _csTypeToStringMap[typeof(ManagedObjectReference)] = ManagedObjectReference.NAME;
   }

   // map to convert string type names to CS types
   private Diagnostics _viDebug;
   private Map<Type, string> _csTypeToStringMap;
   private Map<string, Type> _stringToCsTypeMap;

   public const string XML_ARRAY_OF = "ArrayOf";
   public const string ANY_TYPE = "anyType";
}
}
