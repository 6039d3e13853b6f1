/*
 * Writes a stream-optimized sparse VMDK to a forward-only output stream without seeking back. The
 * constructor writes the header and descriptor at once and pads the output to a 65536-byte
 * boundary. Each WriteGrain call then appends one compressed grain and records its sector in an
 * in-memory grain table. When grains move into another grain-directory slot, that table is written
 * inline after its marker. Grains must arrive in ascending order, and WriteTrailer must be called
 * last to write the final table, the grain directory, a footer header with gdOffset set and an
 * end-of-stream marker. CountingStream tracks bytes written, so offsets and sectors are known
 * without asking the underlying stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static VirtualInfrastructure.Nfc.NfcDefs;
using VmomiSupport;

namespace VirtualInfrastructure.Nfc {

   public class StreamedSparseExtentWriter : VmDisk, IDisposable {

      ///<summary>
      ///Marks up a Stream so we can track file offsets without calling
      ///expensive OS functions.
      ///</summary>
      private class CountingStream : Stream {
         private Stream mOutput;
         /// <summary>
         /// Counts bytes written through this wrapper only. Position and Length still come from the
         /// wrapped stream.
         /// </summary>
         private ulong mCount; //total bytes written

         public CountingStream(Stream output) {
            mOutput = output;
            mCount = 0;
         }

         public override bool CanRead {
            get { return false; }
         }

         public override bool CanSeek {
            get { return false; }
         }

         public override bool CanWrite {
            get { return mOutput.CanWrite; }
         }

         public override long Length {
            get {
               return mOutput.Length;
            }
         }

         public override long Position {
            get {
               return mOutput.Position;
            }
            set {
               mOutput.Position = value;
            }
         }

         public override void SetLength(long value) {
            throw new Exception("The method or operation is not implemented.");
         }

         public override long Seek(long offset, SeekOrigin origin) {
            throw new Exception("The method or operation is not implemented.");
         }

         public override void Flush() {
            mOutput.Flush();
         }

         public override int Read(byte[] buffer, int offset, int count) {
            throw new Exception("The method or operation is not implemented.");
         }

         public override void Write(byte[] buffer, int offset, int count) {
            mCount += (ulong)count;
            mOutput.Write(buffer, offset, count);
         }

         /// <summary>
         /// Pads with zeros up to the next multiple of alignment. For example, a count of 1300 with
         /// alignment 512 rounds to 1536, so 236 zero bytes are written.
         /// </summary>
         public void PadTo(UInt32 alignment) {
            ulong alignedCount = VmdkDefs.align(mCount, alignment);
            if (alignedCount > mCount) {
               int pad = (int)(alignedCount - mCount);
               Write(new byte[pad], 0, pad);
            }
            VpxDebug.Assert((mCount % alignment) == 0);
         }
         public ulong CurrentSector {
            get {
               // Valid only at a 512-byte boundary, which is why each marker, table and grain
               // record is padded before the next position is taken.
               VpxDebug.Assert((mCount % 512) == 0);
               return mCount / 512;
            }
         }
      }

      private CountingStream mOutput;
      private BinaryWriter mBw;
      private byte[] mCompressionBuf;

      private SparseHeader mHeader;
      private uint[] mGrainDirectory;
      private uint[] mCurrentGrainTable;
      private uint mCurrentGDIndex;

      public StreamedSparseExtentWriter(Stream output, long capacity,
                                        Dictionary<string, string> ddb)
         : base(capacity, ddb) {

         // Rejects a capacity that is not a multiple of 128 before anything is written.
         if ((Capacity % 128) != 0) {
            throw new VmdkFormatException("Unaligned capacity: "+Capacity);
         }
         mOutput = new CountingStream(output);
         mBw = new BinaryWriter(mOutput);
         // Backing store for the MemoryStream that stages each compressed grain before it is
         // written out.
         mCompressionBuf = new byte[196608];

         mHeader = SparseHeader.GenerateCompressed(Sectors);
         // One directory slot per grain table. Each slot stays 0 until its table is flushed.
         mGrainDirectory = new uint[mHeader.numGDEntries];

         // Construction writes to the output, so the header and descriptor come before any grain.
         WriteVmdkHeader();
      }

      public StreamedSparseExtentWriter(Stream output, VmDisk pd)
         : this(output, pd.Capacity, pd.Ddb) {}

      public void WriteGrain(long sector, byte[] grain) {
         // A grain is 65536 bytes, which is 128 sectors of 512 bytes, so it must start on a
         // multiple of 128. mNextSector advances by 128 per grain to enforce ascending order.
         VpxDebug.Assert(grain.Length == 65536);
         VpxDebug.Assert((sector % 128) == 0);
         // Records the grain-table entry as the output sector where this grain's record is about
         // to begin.
         addToGrainTable((ulong)sector);
         if (sector < mNextSector) {
            throw new VmdkFormatException("Unordered grain write");
         }

         // The starting buffer size for a 65536-byte grain is 65601536 / 1000 + 13, which is 65614
         // bytes. The size doubles while Deflate reports -2.
         int outSize = ((grain.Length * 1001) / 1000) + 12 + 1;
         byte[] compressed;
         int bytesCompressed = 0;
         for (;;) {
            compressed = new byte[outSize];
            bytesCompressed = AuthdCnx.Deflate(grain, grain.Length,
                                              compressed, compressed.Length);
            if (bytesCompressed != -2) {
               break;
            }
            //Output buffer was too small, so increase and retry.
            outSize *= 2;
         }
         if (bytesCompressed == -1) {
            throw new Exception("Compression failed: not enough memory");
         } else if (bytesCompressed == -3) {
            throw new Exception("Compression failed: unknown error");
         }
         VpxDebug.Assert(bytesCompressed >= 0);
         VpxDebug.Assert(bytesCompressed <= compressed.Length);
         outSize = bytesCompressed; 

         using (MemoryStream cout = new MemoryStream(mCompressionBuf)) {
            cout.Write(compressed, 0, outSize);

            // Each record is an 8-byte sector number, a 4-byte compressed length and the data,
            // padded to 512. For example, 1000 compressed bytes plus 12 gives 1012, which rounds
            // to 1024, so 12 zero bytes follow.
            mBw.Write(sector);
            mBw.Write((uint)cout.Position);
            mBw.Write(mCompressionBuf, 0, (int)cout.Position);

            //data must be sized to 512 offset so, pad if necessary
            ulong written = (ulong)(12 + cout.Position);
            ulong aligned = VmdkDefs.align(written, 512);
            mBw.Write(new byte[aligned - written]);
            mRawSize += (long)aligned;
            mNextSector = sector + 128;
         }
      }

      ///<summary>
      ///Computes the adler32 checksum.
      ///</summary>
      private UInt32 Adler32(byte[] data) {
         UInt32 part1 = 1;
         UInt32 part2 = 0;
         if (data == null) {
            return 1;
         }
         for (int i=0; i<data.Length; i++) {
            part1 = (part1 + data[i]) % 65521;
            part2 = (part2 + part1) % 65521;
         }
         return (part2 << 16) | part1;
      }

      /// <summary>
      /// A marker is an 8-byte value, four zero bytes and a 4-byte type, padded to a full 512-byte
      /// sector.
      /// </summary>
      private void writeMarker(UInt32 type, ulong size) {
         mBw.Write(size);
         mBw.Write((UInt32)0);
         mBw.Write(type);
         mOutput.PadTo(512);
      }

      private void flushCurrentGrainTable() {
         // Grains arrive in ascending order, so each directory slot is flushed at most once.
         VpxDebug.Assert(mGrainDirectory[mCurrentGDIndex] == 0);
         //write out grain table
         writeMarker(SparseExtentMarker.GrainTable, mHeader.gtSizeSectors);

         //update the grain directory to ref this GT's extent
         mGrainDirectory[mCurrentGDIndex] = (uint)mOutput.CurrentSector;

         //write out current gt 
         foreach (uint gte in mCurrentGrainTable) {
            mBw.Write(gte);
         }
         mOutput.PadTo(512); //gt must be sized to 512 offset 
         // Clearing the table makes the next addToGrainTable start a fresh one.
         mCurrentGrainTable = null;
      }

      private void addToGrainTable(ulong logicalSector) {
         // With, say, grainSize 128 and 512 entries per table, sector 131072 is grain 1024, which
         // is directory slot 2, table slot 0.
         ulong grain = logicalSector / mHeader.grainSize;
         UInt32 gdIndex = (UInt32)(grain / mHeader.numGTEsPerGT);
         UInt32 gtIndex = (UInt32)(grain % mHeader.numGTEsPerGT);

         // Moving into another directory slot flushes the finished table first, so tables appear
         // in the stream in slot order.
         if (mCurrentGrainTable != null && gdIndex != mCurrentGDIndex) {
            //Flush the current one
            flushCurrentGrainTable();
         }

         //Start the new one
         if (mCurrentGrainTable == null) {
            mCurrentGrainTable = new uint[mHeader.numGTEsPerGT];
            mCurrentGDIndex = gdIndex;
         }
         VpxDebug.Assert(mCurrentGrainTable[gtIndex] == 0);
         mCurrentGrainTable[gtIndex] = (uint)mOutput.CurrentSector;
      }

      public void WriteTrailer() {
         if (mCurrentGrainTable != null) {
            flushCurrentGrainTable();
         }
         writeMarker(SparseExtentMarker.GrainDirectory, mHeader.gdSizeSectors);
         // Taken after the directory marker, so gdOffset points at the first directory entry, not
         // at the marker.
         ulong pos = mOutput.CurrentSector;
         foreach (uint i in mGrainDirectory) {
            mBw.Write(i);
         }
         mOutput.PadTo(512); //gd must be sized to 512 offset
         mBw.Flush();
         writeMarker(SparseExtentMarker.Footer, 1);
         mHeader.gdOffset = pos;
         // The footer repeats the header, now with gdOffset set, since the header at the start of
         // the stream is never rewritten.
         mHeader.Write(mBw);
         writeMarker(SparseExtentMarker.EOS, 0);
      }

      private void WriteVmdkHeader() {
         byte[] descriptor = GenerateDescriptor();

         // The header records the descriptor size before being written. The descriptor follows
         // right after it.
         mHeader.SetDescriptorSize(descriptor.Length);
         mHeader.Write(mBw);
         mBw.Write(descriptor);

         // Treats the header as one sector and pads the header plus descriptor to 65536 bytes. A
         // start of 1300 would need 64236 zero bytes.
         int start = SECTOR_SIZE + descriptor.Length;
         int end = (int)VmdkDefs.align((ulong)start, 65536);
         int zeroPadCount = end - start;
         byte[] zeroes = new byte[zeroPadCount];
         mBw.Write(zeroes); //pad start output to grain multiple
      }

      private byte[] GenerateDescriptor() {
         StringBuilder sb = new StringBuilder();
         sb.AppendLine("# Disk DescriptorFile");
         sb.AppendLine("version=1");
         sb.AppendLine("CID=278f54ff");
         sb.AppendLine("parentCID=ffffffff");
         // This line already ends in "\n", and the blank AppendLine after it adds a second line
         // break.
         sb.AppendLine("createType=\"streamOptimized\"\n");
         sb.AppendLine();

         sb.AppendLine("# Extent description");
         sb.AppendFormat(
            "RDONLY {0} SPARSE \"generated-stream.vmdk\"\n", 
            Capacity / 512);
         sb.AppendLine();

         sb.AppendLine("#DDB");
         foreach (KeyValuePair<string, string> p in Ddb) {
            sb.Append(p.Key);
            sb.Append(" = \"");
            sb.Append(p.Value);
            sb.AppendLine("\"");
         }

         string text = sb.ToString();
         // One extra byte is left as zero, so the descriptor ends in a NUL, and the assert checks
         // it.
         byte[] raw = new byte[text.Length+1];
         int i = 0;
         foreach (char c in text) {
            raw[i++] = (byte)c;
         }
         VpxDebug.Assert(raw[i] == '\0');
         return raw;
      }


      #region IDisposable Members

      /// <summary>
      /// Closes the writer but writes no trailer, so WriteTrailer must be called before Dispose.
      /// </summary>
      public void Dispose() {
         mBw.Close();
      }

      #endregion
   }

}
