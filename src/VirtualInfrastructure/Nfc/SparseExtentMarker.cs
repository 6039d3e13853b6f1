using System;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// Types of the metadata markers of a streamed sparse extent. A marker is an 8-byte sector
   /// count, a 4-byte zero (where a grain marker has its data length) and this 4-byte type, padded
   /// to one sector.
   /// </summary>
   public static class SparseExtentMarker
   {
      public const UInt32 EOS = 0;
      public const UInt32 GrainTable = 1;
      public const UInt32 GrainDirectory = 2;
      public const UInt32 Footer = 3;
   }
}
