using System;

namespace VirtualInfrastructure.Utils
{
   public static class ReflectionOps
   {
      /// <summary>True for Nullable&lt;T&gt; types such as int?.</summary>
      public static bool IsNullable(Type type)
      {
         return type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
      }
   }
}
