// Stands in for the generated server-API bindings: the service capability and its EVC modes (Vmomi.Capability, Vmomi.EVCMode). Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   /// <summary>
   /// A CPU compatibility mode that clusters can be set to.
   /// </summary>
   public class EVCMode : ElementDescription
   {
      [FilteredAs("vendor")] public string Vendor { get; set; }
      [FilteredAs("vendorTier"), Optional] public int? VendorTier { get; set; }
   }

   public class EVCModeArray : ArrayObject<EVCMode> { public EVCModeArray() { } public EVCModeArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// What the service supports.
   /// </summary>
   public class Capability : DataObject
   {
      [FilteredAs("provisioningSupported")] public bool ProvisioningSupported { get; set; }
      [FilteredAs("multiHostSupported")] public bool MultiHostSupported { get; set; }
      [FilteredAs("userShellAccessSupported")] public bool UserShellAccessSupported { get; set; }
      [FilteredAs("supportedEVCMode"), Optional] public EVCModeArray SupportedEVCMode { get; set; } = new EVCModeArray();
   }

   public class CapabilityArray : ArrayObject<Capability> { public CapabilityArray() { } public CapabilityArray(int capacity) : base(capacity) { } }
}

namespace VmomiSupport.NamemapSetters
{
   using VirtualInfrastructure.Utils;

   public static class EvcTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.EVCMode"] = "EVCMode";
         types["Vmomi.Capability"] = "Capability";
      }
   }
}
