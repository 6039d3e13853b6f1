using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// Reads a stream-optimized sparse extent in a single forward pass, as StreamedSparseExtentWriter
   /// writes it: header, descriptor (its DDB becomes Ddb), then the compressed grains one by one;
   /// grain tables, directory and footer are skipped, and the end-of-stream marker ends the grains.
   /// </summary>
   public class StreamedSparseExtentReader : VmDisk, IDisposable
   {
      private BinaryReader mInput;
      private SparseHeader mHeader;
      private bool mEnd;

      public StreamedSparseExtentReader(BinaryReader input)
      {
         mInput = input;
         mHeader = SparseHeader.Read(input);

         const UInt32 streamFlags = SparseHeader.FLAG_COMPRESSED | SparseHeader.FLAG_MARKERS;
         if ((mHeader.flags & streamFlags) != streamFlags ||
             mHeader.compressAlgorithm != SparseHeader.COMPRESSION_DEFLATE)
         {
            throw new VmdkFormatException("Not a streamed compressed extent, flags: " + mHeader.flags);
         }
         if (mHeader.grainSize == 0 || mHeader.grainSize > 2048)
         {
            throw new VmdkFormatException("Invalid grain size: " + mHeader.grainSize);
         }

         ulong position = SECTOR_SIZE;
         Dictionary<string, string> ddb = new Dictionary<string, string>();
         if (mHeader.descriptorSize > 0)
         {
            ulong start = mHeader.descriptorOffset * SECTOR_SIZE;
            ulong size = mHeader.descriptorSize * SECTOR_SIZE;
            if (start < position || size > 1024 * 1024)
            {
               throw new VmdkFormatException("Invalid descriptor location");
            }
            Skip(start - position);
            ParseDescriptor(ReadExact((int)size), ddb);
            position = start + size;
         }
         ulong firstGrain = mHeader.overHead * SECTOR_SIZE;
         if (firstGrain < position)
         {
            throw new VmdkFormatException("Invalid overhead: " + mHeader.overHead);
         }
         Skip(firstGrain - position);

         SetDisk((long)mHeader.capacity * SECTOR_SIZE, ddb);
      }

      /// <summary>
      /// Grain size in sectors.
      /// </summary>
      public uint GrainSize
      {
         get { return (uint)mHeader.grainSize; }
      }

      public int GrainSizeInBytes
      {
         get { return (int)mHeader.grainSize * SECTOR_SIZE; }
      }

      /// <summary>
      /// Reads the next grain into grain (GrainSizeInBytes long) and gives its first sector in lba.
      /// Grains come in ascending order; grains never written are absent. Returns false at the
      /// end-of-stream marker.
      /// </summary>
      public bool ReadGrain(out long lba, byte[] grain)
      {
         lba = 0;
         while (!mEnd)
         {
            byte[] marker = new byte[12];
            int got = ReadSome(marker, marker.Length);
            if (got == 0)
            {
               // The stream ended at a marker boundary without an end-of-stream marker.
               mEnd = true;
               break;
            }
            if (got < marker.Length)
            {
               throw new VmdkFormatException("Unexpected end of stream in marker");
            }
            ulong value = BitConverter.ToUInt64(marker, 0);
            UInt32 size = BitConverter.ToUInt32(marker, 8);

            if (size != 0)
            {
               // A grain: its first sector, the compressed length, the data, padding to a sector.
               if ((value % mHeader.grainSize) != 0 || value >= mHeader.capacity ||
                   (long)value < mNextSector)
               {
                  throw new VmdkFormatException("Invalid or unordered grain at sector " + value);
               }
               if (size > 2 * (ulong)GrainSizeInBytes + 4096)
               {
                  throw new VmdkFormatException("Invalid compressed grain size: " + size);
               }
               Inflate(ReadExact((int)size), grain);
               ulong used = 12 + (ulong)size;
               ulong aligned = VmdkDefs.align(used, SECTOR_SIZE);
               Skip(aligned - used);
               mRawSize += (long)aligned;
               mNextSector = (long)(value + mHeader.grainSize);
               lba = (long)value;
               return true;
            }

            UInt32 type = BitConverter.ToUInt32(ReadExact(4), 0);
            Skip(SECTOR_SIZE - 16);
            switch (type)
            {
               case SparseExtentMarker.EOS:
                  mEnd = true;
                  break;
               case SparseExtentMarker.GrainTable:
               case SparseExtentMarker.GrainDirectory:
               case SparseExtentMarker.Footer:
                  // value is the number of sectors of metadata that follow the marker.
                  Skip(value * SECTOR_SIZE);
                  break;
               default:
                  throw new VmdkFormatException("Unknown marker type: " + type);
            }
         }
         return false;
      }

      /// <summary>
      /// Grains are zlib streams: a two-byte header, raw deflate data, an Adler-32 trailer. A grain
      /// that inflates to less than the buffer is padded with zeros.
      /// </summary>
      private void Inflate(byte[] compressed, byte[] grain)
      {
         if (compressed.Length < 2 || (compressed[0] & 0x0f) != 8 || (compressed[1] & 0x20) != 0)
         {
            throw new VmdkFormatException("Grain is not a zlib stream");
         }
         int total = 0;
         using (DeflateStream inflater = new DeflateStream(
                   new MemoryStream(compressed, 2, compressed.Length - 2), CompressionMode.Decompress))
         {
            int n;
            while (total < grain.Length &&
                   (n = inflater.Read(grain, total, grain.Length - total)) > 0)
            {
               total += n;
            }
         }
         Array.Clear(grain, total, grain.Length - total);
      }

      /// <summary>
      /// Takes the lines after "#DDB" of the form key = "value".
      /// </summary>
      private static void ParseDescriptor(byte[] raw, Dictionary<string, string> ddb)
      {
         int end = Array.IndexOf(raw, (byte)0);
         string text = Encoding.ASCII.GetString(raw, 0, end < 0 ? raw.Length : end);
         bool inDdb = false;
         foreach (string rawLine in text.Split('\n'))
         {
            string line = rawLine.Trim();
            if (line == "#DDB")
            {
               inDdb = true;
               continue;
            }
            int eq = line.IndexOf('=');
            if (!inDdb || line.StartsWith("#") || eq <= 0)
            {
               continue;
            }
            string value = line.Substring(eq + 1).Trim();
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
            {
               value = value.Substring(1, value.Length - 2);
            }
            ddb[line.Substring(0, eq).Trim()] = value;
         }
      }

      private int ReadSome(byte[] buf, int len)
      {
         int total = 0;
         int n;
         while (total < len && (n = mInput.Read(buf, total, len - total)) > 0)
         {
            total += n;
         }
         return total;
      }

      private byte[] ReadExact(int len)
      {
         byte[] buf = new byte[len];
         if (ReadSome(buf, len) != len)
         {
            throw new VmdkFormatException("Unexpected end of stream");
         }
         return buf;
      }

      private void Skip(ulong count)
      {
         byte[] buf = new byte[65536];
         while (count > 0)
         {
            int len = (int)Math.Min(count, (ulong)buf.Length);
            if (ReadSome(buf, len) != len)
            {
               throw new VmdkFormatException("Unexpected end of stream");
            }
            count -= (ulong)len;
         }
      }

      #region IDisposable Members

      public void Dispose()
      {
         mInput.Close();
      }

      #endregion
   }
}
