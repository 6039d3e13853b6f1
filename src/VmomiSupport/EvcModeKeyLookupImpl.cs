
namespace VmomiSupport
{
   /// <summary>
   /// Lookup for an EVCMode for a key.
   /// </summary>
   internal sealed class EvcModeKeyLookupImpl : EvcModeKeyLookup
   {
      /// <summary>
      /// Holds the shared lookup, so results change once it finishes loading.
      /// </summary>
      private EvcModeLookup mLookup;

      public EvcModeKeyLookupImpl( EvcModeLookup lookup )
      {
         mLookup = lookup;
      }

      public Vmomi.EVCMode this[string key]
      {
         get
         {
            return mLookup.GetEvcModeByKey( key );
         }
      }
   }
}
