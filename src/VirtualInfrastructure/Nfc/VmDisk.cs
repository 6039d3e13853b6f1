using System;
using System.Collections.Generic;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// A virtual disk seen as its capacity in bytes and its disk database (DDB) entries.
   /// </summary>
   public class VmDisk
   {
      public const int SECTOR_SIZE = 512;

      private long mCapacity;
      private Dictionary<string, string> mDdb;

      /// <summary>
      /// The sector after the last grain written or read; grains must come in ascending order.
      /// </summary>
      protected long mNextSector;
      /// <summary>
      /// Bytes of grain data (with markers and padding) written or read so far.
      /// </summary>
      protected long mRawSize;

      public VmDisk(long capacity, Dictionary<string, string> ddb)
      {
         SetDisk(capacity, ddb);
      }

      /// <summary>
      /// For disks whose capacity is known only after reading a header; SetDisk must follow.
      /// </summary>
      protected VmDisk()
         : this(0, null)
      {
      }

      protected void SetDisk(long capacity, Dictionary<string, string> ddb)
      {
         mCapacity = capacity;
         mDdb = ddb ?? new Dictionary<string, string>();
      }

      /// <summary>
      /// Capacity in bytes.
      /// </summary>
      public long Capacity
      {
         get { return mCapacity; }
      }

      /// <summary>
      /// Capacity in 512-byte sectors, rounded up.
      /// </summary>
      public ulong Sectors
      {
         get { return VmdkDefs.divideAndRoundUp((ulong)mCapacity, SECTOR_SIZE); }
      }

      public Dictionary<string, string> Ddb
      {
         get { return mDdb; }
      }
   }
}
