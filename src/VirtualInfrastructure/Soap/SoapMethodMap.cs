/*
 * Maps SOAP method names to MethodName objects, which are read by reflection from fields of types
 * under VmomiSupport.MetaTypes in VmodlAssembly. AddMethod stores each pair both ways, and
 * GetSoapMethodInfo turns a MethodName back into its SOAP name. VmodlAssembly must be set before a
 * dotted name is added.
 */
using System;
using System.Reflection;
using VirtualInfrastructure.Soap.Interfaces;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Soap{

internal class SoapMethodMap : ISoapMethodMap
{
   public SoapMethodMap()
   {
   }
   public Assembly VmodlAssembly
   {
      get { return _vmodlAssembly; }
      set { _vmodlAssembly = value; }
   }
   void ISoapMethodMap.AddMethod(string vmodlName, string soapName)
   {
      MethodName methodName = ToMethodNameInternal(vmodlName);
      _soapToMethodName[soapName] = methodName;
      _methodNameToString[methodName.ToString()] = soapName;
      // The SOAP name becomes the Value only when none is set, so an existing Value is kept.
      if (methodName.Value == null)
      {
         methodName.SetValue(soapName);
      }
   }

   public void PreInit()
   {
   }

   public MethodName ToMethodName(string soapMethodName)
   {
      return _soapToMethodName[soapMethodName];
   }

   private MethodName ToMethodNameInternal(string csFullName)
   {
      if (csFullName != null)
      {
         // Splits at the last dot: "A.B.Foo" looks up type "VmomiSupport.MetaTypes.A.B" and field
         // "Foo". A null name, no dot, or a missing type or field gives null.
         int pos = csFullName.LastIndexOf('.');
         //we always expect the fullname to be the form of SomeType.SomeMember
         if (pos >= 0)
         {
            //C# name space is much closer to the Java package than the Vbase namespaces
            string csNameSpace = csFullName.Substring(0, pos);
            string csName = csFullName.Substring(pos + 1);
            Type type = VmodlAssembly.GetType("VmomiSupport.MetaTypes." + csNameSpace, false);
            if (type != null)
            {
               FieldInfo field = type.GetField(csName, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
               if (field != null)
               {
                  return (MethodName)field.GetValue(null);
               }
            }
         }
      }
      return null;
   }
   internal string GetSoapMethodInfo(MethodName methodName)
   {
      // A non-empty Value takes precedence over the map. Null comes back when neither source has
      // the name.
      string value = methodName.Value;
      if (!string.IsNullOrEmpty(value))
      {
         return value;
      }
      string loc = methodName.ToString();
      if (_methodNameToString.TryGetValue(loc, out value))
      {
         return value;
      }
      return null;
   }

   const BindingFlags MAP_SETTER_BINDING = BindingFlags.Public | BindingFlags.Static;
   const BindingFlags SOAP_METHOD_BINDING = BindingFlags.Public |
        BindingFlags.DeclaredOnly | BindingFlags.Instance;
   private Assembly _vmodlAssembly;
   private Map<string, MethodName> _soapToMethodName = new Map<string, MethodName>();
   private Map<string, string> _methodNameToString = new Map<string, string>();
}
}
