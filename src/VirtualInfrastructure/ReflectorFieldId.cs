/*
 * Identifies a field by its declaring type's runtime handle and its name, and prints as the type's
 * full name, a dot, then the field name.
 */
using System;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure {
   internal class ReflectorFieldId : Pair<RuntimeTypeHandle, string> {
      public ReflectorFieldId(RuntimeTypeHandle type, string field) : base(type, field)
      {
      }

      public override string ToString()
      {
         return string.Format("{0}.{1}",
                              First == null ? "null" : Type.GetTypeFromHandle(First).FullName, Second);
      }
   }
}
