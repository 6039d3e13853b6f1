
namespace VmomiSupport
{
   /// <summary>
   /// Lookup for all EVCModes for a vendor.
   /// </summary>
   internal sealed class EvcModesVendorLookupImpl : EvcModesVendorLookup
   {
      /// <summary>
      /// Holds the shared lookup; unknown or empty vendors give an empty array.
      /// </summary>
      private EvcModeLookup mLookup;

      public EvcModesVendorLookupImpl( EvcModeLookup lookup )
      {
         mLookup = lookup;
      }

      public Vmomi.EVCModeArray this[string vendor]
      {
         get
         {
            return mLookup.GetEvcModesByVendor( vendor );
         }
      }
   }
}
