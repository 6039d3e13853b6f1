
namespace VmomiSupport
{
   /// <summary>
   /// Provides methods to retrieve EVC data and information.
   /// </summary>
   internal class EvcDataManagerImpl : EvcDataManager
   {
      /// <summary>
      /// Retrieves the SupportedEVCMode property of a Capability object associated with a service.
      /// </summary>
      /// <param name="si">Current <see cref="Vmomi.ServiceInstance"/></param>
      public void Initialize( Vmomi.ServiceInstance si )
      {
         _evcLookup.InitializeAsync( si );
      }

      /// <summary>
      /// Gets the lookup to EVCModes for a key
      /// </summary>
      public EvcModeKeyLookup EvcModeForKey
      {
         get
         {
            return _evcModeLookup;
         }
      }
      /// <summary>
      /// Both wrappers share the single static lookup, so every instance sees the same modes once
      /// any Initialize call completes.
      /// </summary>
      private EvcModeKeyLookup _evcModeLookup = 
         new EvcModeKeyLookupImpl( _evcLookup );

      /// <summary>
      /// Gets the lookup to EVCModes for a vendor.
      /// </summary>
      public EvcModesVendorLookup EvcModesForVendor
      {
         get
         {
            return _evcModeVendorLookup;
         }
      }
      private EvcModesVendorLookup _evcModeVendorLookup = 
         new EvcModesVendorLookupImpl( _evcLookup );

      /// <summary>
      /// Gets all the EVCModes
      /// </summary>
      public Vmomi.EVCModeArray EvcModes
      {
         get
         {
            return _evcLookup.GetEvcModes();
         }
      }

      /// <summary>
      /// Static, so the loaded modes are shared across service instances; the last capability reply
      /// to arrive wins.
      /// </summary>
      static readonly EvcModeLookup _evcLookup = new EvcModeLookup();
   }
}
