using System;
using System.Reflection;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Names one server method of a binding type: the proxy's C# method and the operation name on
   /// the wire (Value). The bindings declare one instance per method (VmomiSupport.MetaTypes), so
   /// instances compare by reference and serve as dictionary keys.
   /// </summary>
   public class MethodName : IVmodlVisitable
   {
      private readonly Type mDeclaringType;
      private readonly string mName;
      private string mValue;
      private MethodInfo mMethodInfo;

      public MethodName(Type declaringType, string name, string value)
      {
         mDeclaringType = declaringType;
         mName = name;
         mValue = value;
      }

      /// <summary>
      /// A method the bindings do not know, named as the server gave it.
      /// </summary>
      public static MethodName CreateUnknown(string name)
      {
         return new MethodName(null, name, name);
      }

      /// <summary>
      /// The wire operation name.
      /// </summary>
      public string Value
      {
         get { return mValue; }
      }

      public void SetValue(string value)
      {
         mValue = value;
      }

      /// <summary>
      /// The blocking form of the proxy method (not marked Async, no completion handler), whose
      /// parameters and return type describe the request and the reply.
      /// </summary>
      public MethodInfo MethodInfo
      {
         get
         {
            if (mMethodInfo == null && mDeclaringType != null) {
               foreach (MethodInfo mi in mDeclaringType.GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
                  if (mi.Name != mName || mi.IsDefined(typeof(AsyncAttribute), false)) continue;
                  ParameterInfo[] pars = mi.GetParameters();
                  if (pars.Length > 0 && typeof(Delegate).IsAssignableFrom(pars[pars.Length - 1].ParameterType)) continue;
                  mMethodInfo = mi;
                  break;
               }
            }
            return mMethodInfo;
         }
      }

      public void Visit(IVmodlVisitor visitor)
      {
         visitor.Accept(this);
      }

      /// <summary>
      /// The binding type's name and the C# method name, e.g. "Vmomi.SessionManager.Login".
      /// </summary>
      public override string ToString()
      {
         return mDeclaringType == null ? mName : mDeclaringType.FullName.Replace('+', '.') + "." + mName;
      }
   }
}
