
using System;
using System.Collections.Generic;

namespace VmomiSupport
{
   /// <summary>
   /// Looks up the supported EVC mode for a key.
   /// </summary>
   internal class EvcModeLookup
   {
      private Dictionary< string, Vmomi.EVCMode > mEvcModeMap;

      public EvcModeLookup()
      {
         mEvcModeMap = new Dictionary<string,Vmomi.EVCMode>();
      }

      /// <summary>
      /// Retrieves the SupportedEVCMode property of a Capability object associated with a service.
      /// </summary>
      /// <param name="si">Current <see cref="Vmomi.ServiceInstance"/></param>
      public void InitializeAsync( Vmomi.ServiceInstance si )
      {
         if ( si == null )
         {
            return;
         }

         // Asynchronous: lookups return empty results until the capability reply arrives.
         si.GetCapability(OnGetCapabilityCompleted);
      }

      private void OnGetCapabilityCompleted(VirtualInfrastructure.PropertyInvocation pi)
      {
         if (pi.Error == null)
         {
            Vmomi.Capability capability = pi.ReturnValue as Vmomi.Capability;
            if ( capability == null )
            {
               return;
            }

            // The map is rebuilt only on a successful reply; errors leave the earlier contents in
            // place.
            mEvcModeMap.Clear();

            foreach (Vmomi.EVCMode mode in capability.SupportedEVCMode)
            {
               // Add throws on a duplicate key, which would leave the map partly filled.
               mEvcModeMap.Add( mode.Key, mode );
            }
         }
      }

      /// <summary>
      /// Retrieves the EVCMode for a key.
      /// </summary>
      /// <param name="key">key to EVCMode</param>
      /// <returns>EVCMode</returns>
      public Vmomi.EVCMode GetEvcModeByKey( string key )
      {
         if ( String.IsNullOrEmpty(key) )
         {
            // Missing keys give a new empty EVCMode rather than null, so callers must not use null
            // to test for absence.
            return new Vmomi.EVCMode();
         }

         if ((mEvcModeMap.Count > 0) && (mEvcModeMap.ContainsKey(key)))
         {
            return mEvcModeMap[key];
         }

         return new Vmomi.EVCMode();
      }

      /// <summary>
      /// Retrieves a vendor's EVCModes.
      /// </summary>
      /// <param name="vendor">vendor to which the EVCModes apply</param>
      /// <returns>List of EVCModes</returns>
      public Vmomi.EVCModeArray GetEvcModesByVendor( string vendor )
      {
         Vmomi.EVCModeArray modeList = new Vmomi.EVCModeArray();

         if ( String.IsNullOrEmpty( vendor ) )
         {
            return modeList;
         }

         foreach ( KeyValuePair<string,Vmomi.EVCMode> mode in mEvcModeMap )
         {
            // Exact, case-sensitive match; a mode with a null Vendor would throw here.
            if ( mode.Value.Vendor.Equals(vendor) )
            {
               modeList.Append(mode.Value);
            }
         }

         return modeList;
      }

      /// <summary>
      /// Retrieves all the EVCModes
      /// </summary>
      public Vmomi.EVCModeArray GetEvcModes()
      {
          Vmomi.EVCModeArray modeList = new Vmomi.EVCModeArray( mEvcModeMap.Count );

         foreach ( KeyValuePair<string,Vmomi.EVCMode> mode in mEvcModeMap )
         {
            modeList.Append(mode.Value);
         }

         return modeList;
      }
   }
}
