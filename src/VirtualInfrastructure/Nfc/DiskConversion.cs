/*
 * Converts disk images between a streamed sparse VMDK and the NFC disk stream format.
 * ConvertVmdkToNfc walks the grains of a VMDK reader and writes each 512-byte sector to an
 * NfcWriter at its LBA. ConvertNfcToVmdk reads sectors from an NfcReader in 64 KiB groups and
 * writes a grain only for groups holding some non-zero sector. Both report progress in bytes
 * through the delegate and return false as soon as it returns false.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Collections.Generic;

namespace VirtualInfrastructure.Nfc
{
   public class DiskConversion
   {

      public static bool ConvertVmdkToNfc(StreamedSparseExtentReader vmdkReader, NfcProtocol nfcProtocol, ProgressDelegate pd)
      {
         // Capacity is read up front so that the final progress report has it after the using
         // block disposes the reader.
         long capacity = vmdkReader.Capacity;

         using (StreamedSparseExtentReader vmdk = vmdkReader)
         {
            NfcWriter writer = new NfcWriter(nfcProtocol, capacity);
            byte[] toc = new byte[vmdkReader.GrainSizeInBytes];
            long lba;
            while (vmdkReader.ReadGrain(out lba, toc))
            {
               // Splits each grain into sectors: sector i sits at byte i*512 of the buffer and
               // goes to LBA lba+i.
               for (uint i = 0; i < vmdkReader.GrainSize; i++)
               {
                  writer.WriteSector((uint)(lba + i), toc, (int)i * 512);
                  if (pd != null)
                  {
                     if (!pd((lba + i) * 512, capacity))
                     {
                        return false;
                     }
                  }
               }
            }
            writer.Close();
         }
         // A final call reports capacity out of capacity, which ends progress at 100% even if the
         // last sector written was below the end.
         if (pd != null)
         {
            pd(capacity, capacity);
         }
         return true;
      }

      public static bool ConvertNfcToVmdk(BinaryReader reader, long capacity, Dictionary<string, string> ddb,
                                          Stream output, ProgressDelegate pd, out long populatedSize)
      {
         populatedSize = 0;
         if (capacity % 512 != 0)
         {
            throw new NfcFormatException("Disk size must be sector aligned (" + capacity + ")");
         }
         // Number of 64 KiB groups, rounded up. For example, a capacity of 100352 bytes (196
         // sectors) gives 2 groups, and the second holds 34816 bytes.
         long tocs = (long)VmdkDefs.divideAndRoundUp((ulong)capacity, 65536UL);

         long bytesLeft = capacity;



         NfcReader nfcReader = new NfcReader(reader, capacity);
         using (StreamedSparseExtentWriter writer = new StreamedSparseExtentWriter(output, nfcReader.Capacity, ddb))
         {
            byte[] data = new byte[65536];
            for (long i=0; i < tocs; ++i)
            {
               bool zeroed = true;

               // Only the last group can be shorter than 64 KiB, and it is still a whole number of
               // sectors because of the alignment check above.
               uint grainSize = 65536;
               if (bytesLeft < 65536)
               {
                  grainSize = (uint)bytesLeft;
               }

               int offset = 0;
               for (; offset < grainSize; offset += 512)
               {
                  long lba;
                  bool isZero;
                  nfcReader.readSector(out lba, data, offset, out isZero);
                  bytesLeft -= 512;
                  if (pd != null)
                  {
                     if (!pd(lba * 512, capacity))
                     {
                        return false;
                     }
                  }
                  // zeroed stays true while every sector so far in the group is zero. The buffer
                  // is reused across groups, so when the first non-zero sector arrives, the bytes
                  // before it are cleared. From then on, each zero sector is cleared explicitly,
                  // so the grain never carries stale data.
                  if (!zeroed || !isZero)
                  {
                     if (zeroed)
                     {
                        System.Array.Clear(data, 0, offset);
                        zeroed = false;
                     }

                     if (isZero)
                     {
                        System.Array.Clear(data, offset, 512);
                     }
                  }
               }

               // Groups that held only zero sectors are skipped, which keeps the output sparse.
               // The tail past a short last group is zero-filled. The grain is placed at sector
               // i*128, since 65536 / 512 = 128, and populatedSize grows by a full 64 KiB per
               // grain written.
               if (!zeroed)
               {
                  System.Array.Clear(data, offset, (int)(65536 - offset));
                  writer.WriteGrain(i * 128, data);
                  populatedSize += 65536;
               }
               
            }

            writer.WriteTrailer();
         }

         return true;
      }
   }
}
