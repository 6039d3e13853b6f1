using System;
using System.Collections.Generic;
using System.Reflection;

using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure {
   internal class TypeTransform {

      private const BindingFlags MAP_SETTER_BINDING = BindingFlags.Static | BindingFlags.Public;
      private const BindingFlags METHODNAMES_BINDING = BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly;
      private const BindingFlags ACCESSOR_BINDING = BindingFlags.Public | BindingFlags.Instance;

      private const String MAPPING_METHOD_NAME = "PopulateCsToVmodlMaps";
      private const string VMODL_ARRAY_SUFFIX = "[]";
      private static int VMODL_ARRAY_SUFFIX_LENGTH = VMODL_ARRAY_SUFFIX.Length;
      private const string CS_ARRAY_SUFFIX = "Array";
      private const string VMODL_OPERATION_RESULT_NAME = "result";

      private const string NAMESPACE_NAME_SETTERS = "VmomiSupport.NamemapSetters";
      private const string NAMESPACE_META_TYPES = "VmomiSupport.MetaTypes";

      private static Type2String         Cs2VmodlTypes   = new Type2String();
      /// <summary>
      /// Wire type names are looked up case-insensitively, while the .NET type side is keyed by
      /// Type identity.
      /// </summary>
      private static Map<string, Type>   Vmodl2CsTypes   = new Map<string, Type>(new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase));
      private static String2String       Cs2VmodlMethods = new String2String();

      private static Object2String       Cs2VmodlEnums   = new Object2String();
      private static String2Object       Vmodl2CsEnums   = new String2Object();

      private static String2MethodName   CsMethodNames   = new String2MethodName();
      private static MethodName2String   VmodlMethodNames = new MethodName2String();

      private static RWLock _lock = new RWLock();
      private static RWLock _enumLock = new RWLock();

      static TypeTransform() {
         SetupPrimitiveVmodlTypes();

         Assembly sdkCsharp = typeof(VmomiSupport.NamemapSetters.CoreTypes).Assembly;
         LoadTypespace(sdkCsharp);
      }

      //
      // Known primitives
      //
      private static void SetupPrimitiveVmodlTypes() {
         Cs2VmodlTypes[typeof(int)]                           = "int";
         Cs2VmodlTypes[typeof(long)]                          = "long";
         Cs2VmodlTypes[typeof(bool)]                          = "boolean";
         Cs2VmodlTypes[typeof(string)]                        = "string";
         Cs2VmodlTypes[typeof(float)]                         = "float";
         Cs2VmodlTypes[typeof(double)]                        = "double";
         Cs2VmodlTypes[typeof(sbyte)]                         = "byte";
         Cs2VmodlTypes[typeof(short)]                         = "short";
         Cs2VmodlTypes[typeof(DateTime)]                      = "vmodl.DateTime";
         Cs2VmodlTypes[typeof(Type)]                          = "vmodl.TypeName";
         Cs2VmodlTypes[typeof(object)]                        = "vmodl.Any";
         Cs2VmodlTypes[typeof(ManagedObject)]                 = "ManagedObjectReference";
         Cs2VmodlTypes[typeof(MethodFault)]                   = "vmodl.MethodFault";
         Cs2VmodlTypes[typeof(RuntimeFault)]                  = "vmodl.RuntimeFault";
         Cs2VmodlTypes[typeof(MethodName)]                    = "vmodl.MethodName";
         Cs2VmodlTypes[typeof(PropertyPath)]                  = "vmodl.PropertyPath";

         // Each primitive is registered in both directions before the array names are added, so
         // the reverse table starts as the exact inverse of the forward one.
         foreach (KeyValuePair<Type, string> kvp in Cs2VmodlTypes) {
            Vmodl2CsTypes.Add(kvp.Value, kvp.Key);
         }

         Vmodl2CsTypes["int[]"]                              = typeof(IntArray);
         Vmodl2CsTypes["long[]"]                             = typeof(LongArray);
         Vmodl2CsTypes["boolean[]"]                          = typeof(BoolArray);
         Vmodl2CsTypes["string[]"]                           = typeof(StringArray);
         Vmodl2CsTypes["float[]"]                            = typeof(FloatArray);
         Vmodl2CsTypes["double[]"]                           = typeof(DoubleArray);
         Vmodl2CsTypes["byte[]"]                             = typeof(SbyteArray);
         Vmodl2CsTypes["short[]"]                            = typeof(ShortArray);
         Vmodl2CsTypes["vmodl.DateTime[]"]                   = typeof(DateTimeArray);
         Vmodl2CsTypes["vmodl.TypeName[]"]                   = typeof(TypeArray);
         Vmodl2CsTypes["vmodl.Any[]"]                        = typeof(ObjectArray);
         Vmodl2CsTypes["vmodl.ManagedObject[]"]              = typeof(ManagedObjectArray);
         Vmodl2CsTypes["vmodl.MethodFault[]"]                = typeof(MethodFaultArray);
         Vmodl2CsTypes["vmodl.RuntimeFault[]"]               = typeof(RuntimeFaultArray);
         Vmodl2CsTypes["vmodl.MethodName[]"]                 = typeof(MethodNameArray);
         Vmodl2CsTypes["vmodl.PropertyPath[]"]               = typeof(PropertyPathArray);

      }

      //
      // LoadTypespace() may be called many times. Typically it would be assume that only one assembly (in this case one DAO library) is
      // used at a time unless the user is forcing multiple DAO assemblies and their name resolution spaces.
      //
      internal static void LoadTypespace(Assembly assembly) {

         // A null assembly leaves all tables untouched.
         if (assembly == null) return;
         // 
         // 2nd step is to configure Cs2Vmodl for methods without need of suffixification where suffix depends on parameter counting
         // assumtion is that all methods are static therein and take a collector as a parameter and are devoid of anything else
         //
         String2StringArray MethodCs2Vmodl = new String2StringArray();
         Type[] mappingTypes = TypeOps.TypesInNamespace(NAMESPACE_NAME_SETTERS, assembly);
         String2String Propety2Method = new String2String();
         foreach (Type mappingType in mappingTypes) {
            MethodInfo[] methods = mappingType.GetMethods(MAP_SETTER_BINDING);
            foreach (MethodInfo method in methods) {
               // Only public static methods with this exact name are invoked; any other member of
               // a mapping class is ignored.
               if (method.Name == MAPPING_METHOD_NAME) {
                  // The invoked method fills all three collectors: type names into Propety2Method,
                  // method names straight into the shared Cs2VmodlMethods, and enum value lists
                  // into MethodCs2Vmodl.
                  object[] parameters = new object[] { Propety2Method, Cs2VmodlMethods, MethodCs2Vmodl };
                  method.Invoke(null, parameters);
               }
            }
         }

         // The mapping methods list each enum's wire values in declaration order, so the i-th wire
         // string is paired with the i-th value returned by Enum.GetValues; reordering either side
         // silently swaps values.
         using (_enumLock.WriterLock) {
            foreach (String name in MethodCs2Vmodl.Keys) {
               Type enumType = assembly.GetType(name);
               String[] values = MethodCs2Vmodl[name];
               Array vals = Enum.GetValues(enumType);
               String prefix = enumType.FullName + ".";
               for (int i = 0; i < vals.Length; i++) {
                  Cs2VmodlEnums[vals.GetValue(i)] = values[i];
                  // Reverse enum keys are the enum's full .NET type name plus "." plus the wire
                  // value, which is the form CsEnumValue rebuilds from a Type and a string.
                  Vmodl2CsEnums[prefix + values[i]] = vals.GetValue(i);
               }
            }
         }


         //
         // 1st step is to configure the basic type lookups. The rest can distort that content, but not tamper with it
         //
         using (_lock.WriterLock) {
            foreach (String name in Propety2Method.Keys) {
               Type tyPe = assembly.GetType(name);
               String tyNAme = Propety2Method[name];
               Cs2VmodlTypes[tyPe] = tyNAme;
               Vmodl2CsTypes[tyNAme] = tyPe;
            }
            // Runs under the writer lock already held here; the callee takes the same writer lock
            // again, so the lock has to allow recursive acquisition by one thread.
            SetupMetaTypeConstantsLookup(NAMESPACE_META_TYPES, assembly);
         }
      }

      private static void SetupMetaTypeConstantsLookup(string metaTypesNamespace, Assembly assembly) {
         using (_lock.WriterLock) {
            Type[] mappingTypes = TypeOps.TypesInNamespace(metaTypesNamespace, assembly);
            foreach (Type mappingType in mappingTypes) {
               // A meta type sits under the meta types namespace with the same relative name as
               // its class, so stripping the namespace prefix gives the class name, e.g.
               // "VmomiSupport.MetaTypes.X" becomes "X".
               String cultureInvariantMetaFullTypeName = mappingType.FullName.Replace(metaTypesNamespace + ".", "");
               Type classType = assembly.GetType(cultureInvariantMetaFullTypeName);
               if (classType == null) { continue; }

               FieldInfo[] methodNamesInfrAndStrings = mappingType.GetFields(METHODNAMES_BINDING);
               if (methodNamesInfrAndStrings == null || methodNamesInfrAndStrings.Length == 0) continue;
               string VMODLTypeName = VmodlName(classType) + ".";
               foreach (FieldInfo fi in methodNamesInfrAndStrings) {
                  MethodName cMethodName = fi.GetValue(null) as MethodName;
                  // Method keys take the form wire type name, ".", plain method name, and
                  // CsMethodName looks them up by that same string.
                  string vmodlFullTypeName = VMODLTypeName + cMethodName.Value;    // cMethodName.Value contains plain method name
                  CsMethodNames[vmodlFullTypeName] = cMethodName;
                  VmodlMethodNames[cMethodName] = vmodlFullTypeName;

               }
            }
         }
      }

      // The lookups below may cache what they derive, so they take the writer lock.
      private static Type CsType(String vmodlTypeName, bool silent = false) {
         using (_lock.WriterLock) {
            Type ret = Vmodl2CsTypes[vmodlTypeName];
            // The primitive table maps ManagedObject to "ManagedObjectReference" but its array
            // entry is keyed "vmodl.ManagedObject[]", so the wire array name is special-cased
            // here.
            if (vmodlTypeName == "ManagedObjectReference[]") ret = typeof(ManagedObjectArray);
            // Unknown array names are resolved from the element type: "Foo[][]" looks up "Foo",
            // then asks the element's assembly for the .NET type whose full name is the element's
            // full name followed by "ArrayArray".
            if ((ret == null) && vmodlTypeName.EndsWith(VMODL_ARRAY_SUFFIX)) {
               String typeName = vmodlTypeName.FirstWord('[') as String;
               Type baseType = Vmodl2CsTypes[typeName];
               if (baseType != null) {
                  String arraylessName = vmodlTypeName.Substring(typeName.Length) as String;
                  String fulleName = baseType.FullName + arraylessName.Replace(VMODL_ARRAY_SUFFIX, CS_ARRAY_SUFFIX);
                  ret = baseType.Assembly.GetType(fulleName);
                  // The result is cached even when the lookup returned null, so a failed lookup
                  // stays null on later calls.
                  Vmodl2CsTypes[vmodlTypeName] = ret;
               }
            }

            if (!silent) Diagnostics.Assert(ret != null, "Asked to translate an unknown vmomi type: " + vmodlTypeName);
            return ret;
         }
      }

      //
      // TryCsType never throws
      //
      public static Type TryCsType(String vmodlTypeName) {
         const bool silent = true;
         return CsType(vmodlTypeName, silent);
      }

      //
      // CsType never returns null
      //
      public static Type CsType(String vmodlTypeName) {
         const bool silent = false;
         return CsType(vmodlTypeName, silent);
      }

      public static String VmodlName(Type type) {
         String ret = VmodlName2(type);
         Diagnostics.Assert(ret != null, "Type " + type.FullName + " not recognized");
         return ret;
      }

      public static String VmodlName2(Type type) {
         using (_lock.WriterLock) {
            String ret = Cs2VmodlTypes[type];
            if (ret == null) {
               Type elementType = type;
               String suffix = "";
               // Peels one array layer per pass, using the "Item" indexer type as the element
               // type, and adds "[]" for each layer, so a nested int array wrapper becomes
               // "int[][]".
               while (ret == null && typeof(ArrayObject).IsAssignableFrom(elementType)) {
                  suffix = VMODL_ARRAY_SUFFIX + suffix;
                  elementType = elementType.GetProperty("Item").PropertyType;
                  ret = Cs2VmodlTypes[elementType];
               }
               // Types that are neither mapped nor array wrappers of mapped types give null, and
               // nothing is cached for them.
               if (ret == null) return null;
               ret += suffix;
               // Caches the derived name so the walk runs once per array type.
               Cs2VmodlTypes[type] = ret;
            }
            return ret;
         }
      }

      public static MethodName CsMethodName(String vmodlMethodName) {
         using (_lock.WriterLock) {
            MethodName mn = CsMethodNames[vmodlMethodName];
            if (mn == null) {
               VirtualInfrastructure.Utils.Log.Trace("Received unknown method name: " + vmodlMethodName, "Vmodl");
               // Unknown wire method names are given a placeholder MethodName and registered both
               // ways, so the same unknown name always gives back the same instance.
               mn = MethodName.CreateUnknown(vmodlMethodName);
               CsMethodNames[vmodlMethodName] = mn;
               VmodlMethodNames[mn] = vmodlMethodName;
            }
            return mn;
         }
      }

      public static String VmodlName(MethodName csMethodName) {
         using (_lock.ReaderLock) {
            return VmodlMethodNames[csMethodName];
         }
      }

      public static String VmodlName(PropertyInfo pi) {
         using (_lock.ReaderLock) {
            // The type that was reflected over is used, since a fault may inherit a property from
            // its base object.
            bool fault = pi.ReflectedType.IsSubclassOf(typeof(FaultObject));   // reflectedType rather than declaringType because of potentially inheriting property from DataObject
            bool stdFaultProperty = typeof(Exception).GetProperty(pi.Name) != null;             // both FOsdk and SEsdk fault have Message property many others

            // Properties of fault types whose names also exist on Exception get no wire name and
            // return null; every other property takes its name from its FilteredAs attribute.
            return !fault || !stdFaultProperty ? ExtractVmodlName(pi) : null;
         }
      }

      public static String VmodlName(System.Reflection.MethodInfo mi) {
        using (_lock.ReaderLock) {
         //
         // 1st check if it is cautionaryly translated
         // 
         String ret = Cs2VmodlMethods[mi.DeclaringType.FullName + "." + mi.Name];

         if (ret != null) return ret;

         //
         // 2nd - check if it is an accesor
         //
         object[] slots = mi.GetCustomAttributes(typeof(PropertyAccessorAttribute), false);

         // Accessors keep the name as written; operations have their first letter made lower case.
         return (slots.Length > 0) ? mi.Name :    // accesors are named after the name of the property
            VirtualInfrastructure.Utils.StringOps.UncapFirstChar(mi.Name);
         }
      }

      //
      // the assumage here is that the method name will not suffer overloading
      //
      public static String QualifiedVmodlName(System.Reflection.MethodInfo mi) {
         return TypeTransform.VmodlName(mi.DeclaringType) + "." + VmodlName(mi);
      }

      public static String OutputName(System.Reflection.MethodInfo mi) {
         using (_lock.ReaderLock) {
            object[] slots = mi.GetCustomAttributes(typeof(PropertyAccessorAttribute), false);

            // Accessors report the property name from their attribute, and operations always
            // report "result".
            return (slots.Length > 0) ?
                    ((PropertyAccessorAttribute)slots[0]).Name :          // name of the property will do, names as _array cannot be passed
                    VMODL_OPERATION_RESULT_NAME; // operations hardcode to result since there is no name in the code for this
         }
      }

      public static object CsEnumValue(Type type, string enumVal) {
         using (_enumLock.ReaderLock) {
            return Vmodl2CsEnums[type.FullName + "." + enumVal];
         }
      }

      public static String VmodlEnumValue(Object enumVal) {
         using (_enumLock.ReaderLock) {
            return Cs2VmodlEnums[enumVal];
         }
      }

      /// ------------------------------------------------- Private API -----------------------------------------------------

      static private Diagnostics Diagnostics {
         get {
            return Diagnostics.Unknown;
         }
      }

      private static String VmodlPropertyName(System.Reflection.MethodInfo mi) {
         using (_lock.ReaderLock) {
            object[] slots = mi.GetCustomAttributes(typeof(PropertyAccessorAttribute), false);
            // must check argument numbers since an array accessor has one argument and another one may have zero but not have associated value
            return (slots.Length > 0) && (mi.GetParameters().Length == 0) ? (slots[0] as PropertyAccessorAttribute).Name : null;
         }
      }

      private static String ExtractVmodlName(System.Reflection.PropertyInfo pi) {
         using (_lock.ReaderLock) {
            object[] attrs = pi.GetCustomAttributes(typeof(FilteredAsAttribute), false);
            Diagnostics.Assert(attrs.Length > 0, "Emitter is assumed to define FilteredAs attribute on all DataObject properties: offending property = " + pi.DeclaringType.FullName + "." + pi.Name);
            return (attrs.Length == 0) ? null : ((FilteredAsAttribute)attrs[0]).Name;
         }
      }

      //
      // always returns a getter
      //
      public static MethodInfo CsPropertyGetter(String propVmodlName, Type managedType) {
         using (_lock.ReaderLock) {
            foreach (MethodInfo mi in managedType.GetMethods(ACCESSOR_BINDING)) {
               if (TypeTransform.VmodlPropertyName(mi) == propVmodlName) {
                  object[] async = mi.GetCustomAttributes(typeof(AsyncAttribute), false);
                  // Accessors marked with the Async attribute are skipped, so the first
                  // synchronous getter whose property name matches is returned, or null if none.
                  if (async.Length == 0) return mi;
               }
            }
         }

         return null;
      }

      public static PropertyInfo CsProperty(String propVmodlName, Type daoType) {
         using (_lock.ReaderLock) {
            // Tries the capitalized wire name first, then the same name with a trailing
            // underscore, then scans every public instance property; each candidate must carry a
            // FilteredAs name equal to the wire name.
            String prop = StringOps.CapFirstChar(propVmodlName);
            PropertyInfo pi = daoType.GetProperty(prop);
            if (pi != null && TypeTransform.ExtractVmodlName(pi) == propVmodlName) return pi;

            //
            // Remote fault message is downloaded as SUPER pi which is compromised by the locally defined MOSDK
            // LocalizedMessageFaultPayload message.
            // 
            prop += "_";
            pi = daoType.GetProperty(prop);
            if (pi != null && TypeTransform.ExtractVmodlName(pi) == propVmodlName) return pi;

            foreach (System.Reflection.PropertyInfo bpi in daoType.GetProperties(ACCESSOR_BINDING)) {
               if (TypeTransform.ExtractVmodlName(bpi) == propVmodlName) return bpi;
            }
         }

         return null;
      }

      public static Type CsPropertyType(String propVmodlName, Type propProviderType) {
         using (_lock.ReaderLock) {
            {
               //
               // Is this entity array item that is addressed CsType[idx]. pretty improbable unless end user provides it
               //
               Int32 idx = propVmodlName.IndexOf('[');
               // A name such as "items[2]" resolves the type of "items" and returns the type of
               // that array's indexer.
               if (idx != -1) {
                  String arrayName = propVmodlName.Substring(0, idx);
                  Type arrayType = TypeTransform.CsPropertyType(arrayName, propProviderType);
                  PropertyInfo pi = ArrayObject.IndexerIn(arrayType);

                  return pi.PropertyType;
               }
            }
            // Managed objects expose properties through getter methods, and data and fault objects
            // through real properties; any other provider type gives null.
            if (propProviderType.IsSubclassOf(typeof(ManagedObject))) {
               MethodInfo accesorMethod = TypeTransform.CsPropertyGetter(propVmodlName, propProviderType);
               //
               // Only Manageds define a retrieve method that must be visible and it is the only variation to signature of the property accessors
               //
               return accesorMethod?.ReturnType;
            }
            else if (propProviderType.IsSubclassOf(typeof(DataObject)) || propProviderType.IsSubclassOf(typeof(FaultObject))) {
               PropertyInfo pi = TypeTransform.CsProperty(propVmodlName, propProviderType);
               return pi?.PropertyType;
            }
         }

         return null;
      }
   } // TypeTransform

} // VirtualInfrastructure
