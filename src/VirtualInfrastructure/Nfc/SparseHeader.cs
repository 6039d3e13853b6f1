using System;
using System.IO;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// The one-sector header of a sparse extent, also repeated after the footer marker of a streamed
   /// extent. Sizes and offsets are in 512-byte sectors; Write emits exactly 512 bytes.
   /// </summary>
   public class SparseHeader
   {
      public const UInt32 MAGIC = 0x564d444b;
      public const UInt32 STREAM_VERSION = 3;
      /// <summary>
      /// Flags: the newline characters below are valid, grains are compressed, markers are used.
      /// </summary>
      public const UInt32 FLAG_VALID_NEWLINE_TEST = 0x1;
      public const UInt32 FLAG_COMPRESSED = 0x10000;
      public const UInt32 FLAG_MARKERS = 0x20000;
      public const UInt16 COMPRESSION_DEFLATE = 1;
      /// <summary>
      /// gdOffset value in the leading header of a streamed extent: the directory is at the end
      /// and its offset is in the footer.
      /// </summary>
      public const ulong GD_AT_END = 0xffffffffffffffffUL;

      private const int FIELDS_SIZE = 79;

      public UInt32 magicNumber;
      public UInt32 version;
      public UInt32 flags;
      public ulong capacity;
      public ulong grainSize;
      public ulong descriptorOffset;
      public ulong descriptorSize;
      public UInt32 numGTEsPerGT;
      public ulong rgdOffset;
      public ulong gdOffset;
      public ulong overHead;
      public byte uncleanShutdown;
      public UInt16 compressAlgorithm;

      /// <summary>
      /// Number of grain directory entries (one per grain table) needed to cover the capacity.
      /// </summary>
      public ulong numGDEntries
      {
         get
         {
            return VmdkDefs.divideAndRoundUp(VmdkDefs.divideAndRoundUp(capacity, grainSize),
                                             numGTEsPerGT);
         }
      }

      /// <summary>
      /// Sectors of one grain table of 4-byte entries.
      /// </summary>
      public ulong gtSizeSectors
      {
         get { return VmdkDefs.divideAndRoundUp((ulong)numGTEsPerGT * 4, 512); }
      }

      /// <summary>
      /// Sectors of the grain directory of 4-byte entries.
      /// </summary>
      public ulong gdSizeSectors
      {
         get { return VmdkDefs.divideAndRoundUp(numGDEntries * 4, 512); }
      }

      /// <summary>
      /// Header of a streamed, deflate-compressed extent of the given sectors: 128-sector grains,
      /// 512 entries per grain table, descriptor from sector 1, directory at the end.
      /// </summary>
      public static SparseHeader GenerateCompressed(ulong sectors)
      {
         SparseHeader h = new SparseHeader();
         h.magicNumber = MAGIC;
         h.version = STREAM_VERSION;
         h.flags = FLAG_VALID_NEWLINE_TEST | FLAG_COMPRESSED | FLAG_MARKERS;
         h.capacity = sectors;
         h.grainSize = 128;
         h.descriptorOffset = 1;
         h.descriptorSize = 0;
         h.numGTEsPerGT = 512;
         h.rgdOffset = 0;
         h.gdOffset = GD_AT_END;
         h.overHead = 128;
         h.uncleanShutdown = 0;
         h.compressAlgorithm = COMPRESSION_DEFLATE;
         return h;
      }

      /// <summary>
      /// Sets the descriptor size from its length in bytes, and the overhead to the header and
      /// descriptor padded to a whole grain, where the writer puts the first grain.
      /// </summary>
      public void SetDescriptorSize(int bytes)
      {
         descriptorSize = VmdkDefs.divideAndRoundUp((ulong)bytes, 512);
         overHead = VmdkDefs.align(512 + (ulong)bytes, 65536) / 512;
      }

      public void Write(BinaryWriter w)
      {
         w.Write(magicNumber);
         w.Write(version);
         w.Write(flags);
         w.Write(capacity);
         w.Write(grainSize);
         w.Write(descriptorOffset);
         w.Write(descriptorSize);
         w.Write(numGTEsPerGT);
         w.Write(rgdOffset);
         w.Write(gdOffset);
         w.Write(overHead);
         w.Write(uncleanShutdown);
         // Newline test characters: single end-of-line, non end-of-line, double end-of-line.
         w.Write((byte)'\n');
         w.Write((byte)' ');
         w.Write((byte)'\r');
         w.Write((byte)'\n');
         w.Write(compressAlgorithm);
         w.Write(new byte[512 - FIELDS_SIZE]);
      }

      /// <summary>
      /// Reads the 512 bytes that Write emits and checks the magic number.
      /// </summary>
      public static SparseHeader Read(BinaryReader r)
      {
         SparseHeader h = new SparseHeader();
         h.magicNumber = r.ReadUInt32();
         if (h.magicNumber != MAGIC)
         {
            throw new VmdkFormatException("Not a sparse extent, magic: " + h.magicNumber);
         }
         h.version = r.ReadUInt32();
         h.flags = r.ReadUInt32();
         h.capacity = r.ReadUInt64();
         h.grainSize = r.ReadUInt64();
         h.descriptorOffset = r.ReadUInt64();
         h.descriptorSize = r.ReadUInt64();
         h.numGTEsPerGT = r.ReadUInt32();
         h.rgdOffset = r.ReadUInt64();
         h.gdOffset = r.ReadUInt64();
         h.overHead = r.ReadUInt64();
         h.uncleanShutdown = r.ReadByte();
         r.ReadBytes(4); // newline test characters
         h.compressAlgorithm = r.ReadUInt16();
         byte[] pad = r.ReadBytes(512 - FIELDS_SIZE);
         if (pad.Length != 512 - FIELDS_SIZE)
         {
            throw new VmdkFormatException("Unexpected end of stream in header");
         }
         return h;
      }
   }
}
