using System;
using System.IO;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// Reads the sector runs of an NFC disk stream, one 512-byte sector per call, from sector 0 up
   /// to the capacity. Each run is the RLE magic and a 16-bit count; the top bit set means that
   /// many sectors of data follow, clear means that many zero sectors with no data.
   /// </summary>
   public class NfcReader
   {
      private BinaryReader mReader;
      private long mCapacity;
      private long mNextLba;
      private int mRunLeft;
      private bool mRunNonZero;

      public NfcReader(BinaryReader reader, long capacity)
      {
         mReader = reader;
         mCapacity = capacity;
      }

      /// <summary>
      /// Capacity in bytes.
      /// </summary>
      public long Capacity
      {
         get { return mCapacity; }
      }

      /// <summary>
      /// Gives the next sector's number in lba. A data sector is copied to data at offset; for a
      /// zero sector isZero is set and data is left as it was.
      /// </summary>
      public void readSector(out long lba, byte[] data, int offset, out bool isZero)
      {
         if (mNextLba * 512 >= mCapacity)
         {
            throw new NfcFormatException("Read past the end of the disk at sector " + mNextLba);
         }
         if (mRunLeft == 0)
         {
            if (mReader.ReadUInt32() != NfcDefs.FILEDSK_RLE_HDR_MAGIC)
            {
               throw new NfcFormatException("Protocol violation, invalid run header");
            }
            uint count = mReader.ReadUInt16();
            mRunNonZero = (count & NfcDefs.RLE_NON_ZERO_FLAG) != 0;
            mRunLeft = (int)(count & NfcDefs.RLE_MAX_COUNT);
            if (mRunLeft == 0)
            {
               throw new NfcFormatException("Protocol violation, empty run");
            }
         }

         lba = mNextLba++;
         mRunLeft--;
         isZero = !mRunNonZero;
         if (mRunNonZero)
         {
            int total = 0;
            int n;
            while (total < 512 && (n = mReader.Read(data, offset + total, 512 - total)) > 0)
            {
               total += n;
            }
            if (total != 512)
            {
               throw new NfcFormatException("Unexpected end of stream");
            }
         }
      }
   }
}
