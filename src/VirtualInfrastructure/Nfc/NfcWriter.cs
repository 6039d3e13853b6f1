using System;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// Writes a disk as an NFC disk stream into a put the caller has started with
   /// StartFilePut(path, capacity, NfcMsg.FileType.DISK): the disk header (capacity, no DDB), then
   /// the sectors as runs of data and of zeros, in FILE_DATA messages. Sectors come in ascending
   /// order; skipped sectors are zeros. Close ends the put.
   /// </summary>
   public class NfcWriter
   {
      /// <summary>
      /// Data runs are kept to one grain so the pending run stays small.
      /// </summary>
      private const int MAX_DATA_RUN = 128;

      private NfcProtocol mProtocol;
      private long mSectors;
      private long mNextLba;
      private byte[] mChunk = new byte[NfcDefs.MAX_PAYLOAD_SIZE];
      private int mChunkLen;
      private long mZeroRun;
      private byte[] mDataRun = new byte[MAX_DATA_RUN * 512];
      private int mDataRunSectors;

      public NfcWriter(NfcProtocol protocol, long capacity)
      {
         mProtocol = protocol;
         mSectors = (long)VmdkDefs.divideAndRoundUp((ulong)capacity, 512);
         Emit(BitConverter.GetBytes(NfcDefs.FILE_DSK_HDR_MAGIC));
         Emit(BitConverter.GetBytes(capacity));
         Emit(BitConverter.GetBytes((UInt32)0));
      }

      /// <summary>
      /// Writes the 512 bytes of data at offset as sector lba. Sectors past the capacity (the
      /// padding of a last, partial grain) are dropped.
      /// </summary>
      public void WriteSector(uint lba, byte[] data, int offset)
      {
         if (lba >= mSectors)
         {
            return;
         }
         if (lba < mNextLba)
         {
            throw new NfcFormatException("Unordered sector write: " + lba);
         }
         AddZeros(lba - mNextLba);
         if (IsZero(data, offset))
         {
            AddZeros(1);
         }
         else
         {
            FlushZeros();
            Array.Copy(data, offset, mDataRun, mDataRunSectors * 512, 512);
            if (++mDataRunSectors == MAX_DATA_RUN)
            {
               FlushData();
            }
         }
         mNextLba = lba + 1;
      }

      /// <summary>
      /// Writes zeros up to the capacity, sends what is left, then PUTFILE_DONE, and waits for the
      /// server to confirm the put.
      /// </summary>
      public void Close()
      {
         AddZeros(mSectors - mNextLba);
         mNextLba = mSectors;
         FlushData();
         FlushZeros();
         if (mChunkLen > 0)
         {
            mProtocol.WriteFileData(mChunk, mChunkLen);
            mChunkLen = 0;
         }
         mProtocol.SendFilePutDone();
         mProtocol.CompleteFilePut();
      }

      private static bool IsZero(byte[] data, int offset)
      {
         for (int i = offset; i < offset + 512; i++)
         {
            if (data[i] != 0)
            {
               return false;
            }
         }
         return true;
      }

      private void AddZeros(long count)
      {
         if (count <= 0)
         {
            return;
         }
         FlushData();
         while (count > 0)
         {
            long n = Math.Min(count, NfcDefs.RLE_MAX_COUNT - mZeroRun);
            mZeroRun += n;
            count -= n;
            if (mZeroRun == NfcDefs.RLE_MAX_COUNT)
            {
               FlushZeros();
            }
         }
      }

      private void FlushZeros()
      {
         if (mZeroRun > 0)
         {
            EmitRunHeader((UInt16)mZeroRun);
            mZeroRun = 0;
         }
      }

      private void FlushData()
      {
         if (mDataRunSectors > 0)
         {
            EmitRunHeader((UInt16)(NfcDefs.RLE_NON_ZERO_FLAG | (uint)mDataRunSectors));
            Emit(mDataRun, mDataRunSectors * 512);
            mDataRunSectors = 0;
         }
      }

      private void EmitRunHeader(UInt16 count)
      {
         Emit(BitConverter.GetBytes(NfcDefs.FILEDSK_RLE_HDR_MAGIC));
         Emit(BitConverter.GetBytes(count));
      }

      private void Emit(byte[] bytes)
      {
         Emit(bytes, bytes.Length);
      }

      /// <summary>
      /// Adds bytes to the pending FILE_DATA payload, sending it whenever it is full.
      /// </summary>
      private void Emit(byte[] bytes, int len)
      {
         int done = 0;
         while (done < len)
         {
            int n = Math.Min(len - done, mChunk.Length - mChunkLen);
            Array.Copy(bytes, done, mChunk, mChunkLen, n);
            mChunkLen += n;
            done += n;
            if (mChunkLen == mChunk.Length)
            {
               mProtocol.WriteFileData(mChunk, mChunkLen);
               mChunkLen = 0;
            }
         }
      }
   }
}
