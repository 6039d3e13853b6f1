using System;
using VmomiSupport;
using System.Collections;
using VirtualInfrastructure.Utils;
using System.Reflection;

namespace VirtualInfrastructure.Utils
{
   public class TypeOps
   {
      /// <summary>
      /// Get all the data/managed object types in the specified namespace and declared in the specified assembly.
      /// </summary>
      /// <param name="namespaceName">name of the specific namespace, no wildcard allowed</param>
      /// <param name="assembly">assembly from which types are requested</param>
      /// <returns>all data/managed object's types in the specified namespace and declared in the specified assembly</returns>
      public static Type[] TypesInNamespace(string namespaceName, Assembly assembly)
      {
         bool recursiveSearch = false;
         assembly.GetCustomAttributes(recursiveSearch);
         ArrayList types = new ArrayList();
         assembly.GetTypes();
         foreach(Type t in assembly.GetTypes())
         {
            // Matches by prefix, so nested namespaces are included. For example, "A.B" also
            // matches "A.B.C" and "A.BC".
            if ((t.Namespace != null) && (t.Namespace.StartsWith(namespaceName)))
               types.Add(t);
         }
         return (Type[])types.ToArray(typeof(Type));
      }

      /// <summary>
      /// Resolves the caller's assembly, so calling this through another helper method changes
      /// which assembly is searched.
      /// </summary>
      public static Type[] TypesInNamespace(string namespaceName)
      {
         return TypesInNamespace(namespaceName, Assembly.GetCallingAssembly());
      }

      public static string ServerGivenEnumName(object val)
      {
         Diagnostics.Unknown.Assert(val is Enum, "input val must be of enum type");
         return TypeTransform.VmodlEnumValue(val);
      }

      public static object ValueForServiceGivenEnumName(Type type, string name)
      {
         return TypeTransform.CsEnumValue(type, name);
      }

      public static MethodName MethodName(MethodInfo mi)
      {
         string methodVmodlName = TypeTransform.QualifiedVmodlName(mi);
         return TypeTransform.CsMethodName(methodVmodlName);
      }

      /// <summary>
      /// Relies on the naming rule that an array type is the element type's full name plus "Array".
      /// Type.GetType looks only in the calling assembly and mscorlib, and returns null when
      /// nothing is found.
      /// </summary>
      public static Type ArrayTypeFromElementType (Type elemType)
      {
         return Type.GetType(elemType.FullName + "Array");
      }

      /// <summary>
      /// Only string and int are converted, and any other type yields null. A non-numeric string
      /// for int makes Convert throw.
      /// </summary>
      public static Object FromString(string index, Type type) {
         if (type == typeof(string)) {
            return index;
         }
         if (type == typeof(int)) {
            return Convert.ToInt32(index);
         }
         return null;
      }
   }
}
