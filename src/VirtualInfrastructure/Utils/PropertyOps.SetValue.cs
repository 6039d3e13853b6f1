using System.Reflection;

namespace VirtualInfrastructure.Utils
{
   public partial class PropertyOps
   {
      /// <summary>
      /// Sets the property through its public setter. With ignoreReadonliness a non-public setter
      /// is used too and, when there is no setter at all, the backing field (see SetPropertyField).
      /// </summary>
      internal static void SetPropertyValue(object propOwner, object val, PropertyInfo prop, bool ignoreReadonliness)
      {
         MethodInfo setter = prop.GetSetMethod(ignoreReadonliness);
         if (setter != null)
         {
            setter.Invoke(propOwner, new object[] { val });
         }
         else if (ignoreReadonliness)
         {
            SetPropertyField(propOwner, prop.Name, val);
         }
         else
         {
            Diagnostics.Unknown.Assert(false, "property " + prop.Name + " of " + propOwner.GetType().FullName + " is read-only");
         }
      }
   }
}
