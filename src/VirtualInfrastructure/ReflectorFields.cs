/*
 * Resolves, once at type initialization, descriptors for wire-named members of
 * LocalizedMethodFault, PropertyCollector.Change and PropertyCollector.ObjectUpdate. Code that
 * builds such objects sets their members through these descriptors' SetValue. Each descriptor is
 * looked up by its WSDL name, not its C# name, so the strings must match the schema's member
 * names.
 */
using Vmomi;
using static Vmomi.Core.PropertyCollector;
using VmomiSupport;
using VirtualInfrastructure;

namespace VirtualInfrastructure
{
   internal static class ReflectorFields
   {
      // type = "LocalizedMethodFault"
         public static readonly TypeInfo.PropertyInfoEx LmfFault =
            TypeInfo.GetFieldByWsdlName(typeof(VirtualInfrastructure.LocalizedMethodFault),
                                        "fault");
         public static readonly TypeInfo.PropertyInfoEx LmfLocalizedMessage =
            TypeInfo.GetFieldByWsdlName(typeof(VirtualInfrastructure.LocalizedMethodFault),
                                        "localizedMessage");

      // type = "Change"
         public static readonly TypeInfo.PropertyInfoEx PCChangeName =
            TypeInfo.GetFieldByWsdlName(typeof(Vmomi.Core.PropertyCollector.Change), "name");
         public static readonly TypeInfo.PropertyInfoEx PCChangeOp =
            TypeInfo.GetFieldByWsdlName(typeof(Vmomi.Core.PropertyCollector.Change), "op");
         public static readonly TypeInfo.PropertyInfoEx PCChangeValue =
            TypeInfo.GetFieldByWsdlName(typeof(Vmomi.Core.PropertyCollector.Change), "val");

      // type = "ObjectUpdate"
         public static readonly TypeInfo.PropertyInfoEx PCObjUpdateKind =
            TypeInfo.GetFieldByWsdlName(typeof(Vmomi.Core.PropertyCollector.ObjectUpdate), "kind");
         /// <summary>
         /// PropertyCollectorOps.EmulatedUpdate sets obj and kind on a fresh ObjectUpdate through
         /// these descriptors.
         /// </summary>
         public static readonly TypeInfo.PropertyInfoEx PCObjUpdateObj =
            TypeInfo.GetFieldByWsdlName(typeof(Vmomi.Core.PropertyCollector.ObjectUpdate), "obj");
         public static readonly TypeInfo.PropertyInfoEx PCObjUpdateChangeSet =
            TypeInfo.GetFieldByWsdlName(typeof(Vmomi.Core.PropertyCollector.ObjectUpdate), "changeSet");
         /// <summary>
         /// ToObjectUpdates sets this from the missing set of an ObjectContent.
         /// </summary>
         public static readonly TypeInfo.PropertyInfoEx PCObjUpdateMissingSet =
            TypeInfo.GetFieldByWsdlName(typeof(Vmomi.Core.PropertyCollector.ObjectUpdate), "missingSet");
   }
}
