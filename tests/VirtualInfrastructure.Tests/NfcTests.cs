/*
 * Tests file transfer over NFC against a server that accepts the session cookie as the NFC session
 * id. It covers NfcClient put and get, server errors that leave the connection usable, and a disk
 * uploaded flat, fetched as a streamed sparse vmdk and uploaded back. It also covers the
 * NfcLibClient wrapper, the raw NfcProtocol put sequence and refusal of a wrong id. Two tests need
 * no server: one checks NfcMsg byte layout and header validation, the other checks
 * StreamedSparseExtentWriter against StreamedSparseExtentReader and the grain directory in the
 * written bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VirtualInfrastructure.Nfc;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   public class NfcTests
   {
      // A logged-in session, its NFC session id and a scratch folder for local files.
      private sealed class NfcSession : IDisposable
      {
         public readonly Session Session = new Session();
         /// <summary>
         /// The folder name is unique per instance, so tests never share local files; Dispose
         /// deletes it with everything in it.
         /// </summary>
         public readonly string Dir = Path.Combine(Path.GetTempPath(), "nfc-" + Guid.NewGuid().ToString("N"));

         public NfcSession() { Directory.CreateDirectory(Dir); }
         public int Port { get { return Session.Server.NfcPort; } }
         /// <summary>
         /// The NFC connection authenticates with the value of the service's session cookie.
         /// </summary>
         public string Id { get { return Session.Service.SessionCookie.Value; } }
         /// <summary>
         /// Maps a file name to its path in the scratch folder; the file need not exist yet.
         /// </summary>
         public string this[string name] { get { return Path.Combine(Dir, name); } }
         public NfcClient Client() { return new NfcClient("127.0.0.1", Port, "nfc", Id); }

         public string Write(string name, byte[] data)
         {
            File.WriteAllBytes(this[name], data);
            return this[name];
         }

         /// <summary>
         /// The session is closed first, and the folder is deleted after it.
         /// </summary>
         public void Dispose()
         {
            Session.Dispose();
            Directory.Delete(Dir, true);
         }
      }

      /// <summary>
      /// A fixed seed gives the same data on every run, and each test uses its own seed.
      /// </summary>
      private static byte[] Bytes(int length, int seed)
      {
         var data = new byte[length];
         new Random(seed).NextBytes(data);
         return data;
      }

      /// <summary>
      /// Serializes a message exactly as it goes on the wire, so tests can check byte offsets.
      /// </summary>
      private static byte[] Wire(NfcMsg msg)
      {
         var s = new MemoryStream();
         msg.WriteToStream(s);
         return s.ToArray();
      }

      [Fact]
      public void NfcClientUploadsAndDownloadsAFile()
      {
         using (var nfc = new NfcSession())
         using (NfcClient client = nfc.Client()) {
            // 300000 bytes is more than 262144, the largest FILE_DATA payload NfcMsgFraming
            // accepts, so the file cannot fit in one message.
            byte[] data = Bytes(300000, 1); // more than one FILE_DATA message
            long done = 0;
            // The progress callback keeps the last byte count and returns whether the reported
            // total equals the file size; the final count must be the whole file.
            Assert.True(client.UploadFile(nfc.Write("up", data), "/vmfs/a.bin", (now, total) => { done = now; return total == data.Length; }));
            Assert.Equal(data.Length, done);
            Assert.True(client.DownloadFile("/vmfs/a.bin", nfc["down"], null));
            Assert.Equal(data, File.ReadAllBytes(nfc["down"]));
            client.CloseSession();
         }
      }

      [Fact]
      public void ServerErrorsThrowAndTheSessionGoesOn()
      {
         using (var nfc = new NfcSession())
         using (NfcClient client = nfc.Client()) {
            string up = nfc.Write("up", Bytes(1000, 2));
            Assert.Contains("cannot store", Assert.Throws<NfcFormatException>(() => client.UploadFile(up, "/fail/a", null)).Message);
            Assert.Throws<NfcFormatException>(() => client.DownloadFile("/missing", nfc["x"], null));
            // After the two exceptions the same connection is still usable: the client stores a
            // file and reads it back.
            Assert.True(client.UploadFile(up, "/vmfs/b", null));
            Assert.True(client.DownloadFile("/vmfs/b", nfc["down"], null));
            Assert.Equal(File.ReadAllBytes(up), File.ReadAllBytes(nfc["down"]));
         }
      }

      [Fact]
      public void StreamedDiskRoundTrip()
      {
         // 392 sectors: a data grain, a zero grain, a grain of zero and data sectors mixed (stale
         // bytes of the grain before must not leak into its zero sectors), a short last grain.
         byte[] flat = Bytes(200704, 3);
         // A grain is 65536 bytes, or 128 sectors. This clears all of grain 1 (bytes 65536 to
         // 131071) and the first 10 sectors of grain 2.
         Array.Clear(flat, 65536, 65536 + 10 * 512);
         // Clears sectors 11 to 20 of grain 2, so data sector 10 sits between two zero runs;
         // 200704 = 3 * 65536 + 4096 leaves grain 3 with 8 sectors.
         Array.Clear(flat, 131072 + 11 * 512, 10 * 512);
         using (var nfc = new NfcSession())
         using (NfcClient client = nfc.Client()) {
            Assert.True(client.UploadFile(nfc.Write("flat", flat), "/vmfs/disk-flat.vmdk", null));
            long populated;
            Assert.True(client.DownloadStreamedVmdkFile("/vmfs/disk-flat.vmdk", nfc["disk.vmdk"], null, out populated));
            // Grains 0, 2 and 3 hold data and grain 1 is all zero, so three grains are counted;
            // the short last grain counts as a full 65536.
            Assert.Equal(3 * 65536, populated);
            Assert.True(client.UploadStreamedVmdkFile(new BinaryReader(File.OpenRead(nfc["disk.vmdk"])), "/vmfs/copy.vmdk", null));
            Assert.True(client.DownloadFile("/vmfs/copy.vmdk", nfc["back"], null));
            byte[] back = File.ReadAllBytes(nfc["back"]);
            // The copy may run past the source's 200704 bytes: the first 200704 must match, and
            // anything after them must be zero.
            Assert.True(flat.SequenceEqual(back.Take(flat.Length)));
            Assert.True(back.Skip(flat.Length).All(b => b == 0));
         }
      }

      [Fact]
      public void NfcLibClientPutsAndGetsAFile()
      {
         using (var nfc = new NfcSession())
         using (var client = new NfcLibClient("127.0.0.1", nfc.Port, "nfc", nfc.Id, null)) {
            byte[] data = Bytes(300000, 4);
            int percent = -1;
            NfcProgressCB progress = (cbData, pct) => { percent = pct; return true; };
            Assert.True(client.UploadFile(nfc.Write("up", data), "/vmfs/lib.bin", progress));
            Assert.Equal(100, percent);
            Assert.True(client.DownloadFile("/vmfs/lib.bin", nfc["down"], progress));
            Assert.Equal(data, File.ReadAllBytes(nfc["down"]));
            Assert.False(client.DownloadFile("/missing", nfc["x"], null));
            Assert.False(File.Exists(nfc["x"]));
         }
      }

      [Fact]
      public void PlainHandshakeAndAWrongSessionIdIsRefused()
      {
         using (var nfc = new NfcSession()) {
            // Order of a raw put: StartFilePut with the name and size 3, the data,
            // SendFilePutDone, CompleteFilePut, and Shutdown last.
            using (var protocol = new NfcProtocol(Authd.ProxyConnect("127.0.0.1", nfc.Port, "nfc", nfc.Id, false))) {
               protocol.StartFilePut("/vmfs/c", 3);
               protocol.WriteFileData(new byte[] { 1, 2, 3 }, 3);
               protocol.SendFilePutDone();
               protocol.CompleteFilePut();
               protocol.Shutdown();
            }
            // With a wrong session id the raw connect returns null, while both client constructors
            // throw NfcFormatException.
            Assert.Null(Authd.ProxyConnect("127.0.0.1", nfc.Port, "nfc", "wrong", false));
            Assert.Throws<NfcFormatException>(() => new NfcClient("127.0.0.1", nfc.Port, "nfc", "wrong"));
            Assert.Throws<NfcFormatException>(() => new NfcLibClient("127.0.0.1", nfc.Port, "nfc", "wrong", null));
         }
      }

      [Fact]
      public void NfcMsgFraming()
      {
         // FILE_PUT and FILE_GET carry the name length and conversion flags at swapped offsets;
         // the name follows as UTF-8 and a zero byte.
         byte[] put = Wire(NfcMsg.CreateFilePut("\u00e9", NfcMsg.FileType.DISK, 16, 5L << 32, 7));
         // In the first 16 bytes, 16 is the flags argument and 3 is the name length: the two UTF-8
         // bytes of é plus the zero byte.
         Assert.Equal(new uint[] { 1, 2, 16, 3 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt32(put, 4 * i)));
         // The two 64-bit arguments follow at offsets 16 and 24; the value 5L << 32 checks that
         // the high half survives.
         Assert.Equal(new long[] { 5L << 32, 7 }, new[] { BitConverter.ToInt64(put, 16), BitConverter.ToInt64(put, 24) });
         // The name starts at offset 264, after the fixed header.
         Assert.Equal(new byte[] { 0xc3, 0xa9, 0 }, put.Skip(264));
         byte[] get = Wire(NfcMsg.CreateFileGet("\u00e9", NfcMsg.FileType.RAW, 16));
         // In FILE_GET the length 3 comes before the flags 16, the reverse of FILE_PUT.
         Assert.Equal(new uint[] { 2, 0, 3, 16 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt32(get, 4 * i)));
         // The message is the 264-byte header plus the 3 name bytes, nothing more.
         Assert.Equal(264 + 3, get.Length);

         // FILE_DATA sends only the first len bytes after its magic and length, and reads back.
         byte[] data = Wire(NfcMsg.CreateFileData(new byte[] { 1, 2, 3, 4 }, 3));
         // That is 264 header bytes, 8 bytes of magic and length, then 3 of the 4 bytes passed.
         Assert.Equal(264 + 8 + 3, data.Length);
         var s = new MemoryStream(data);
         var msg = new NfcMsg();
         msg.ReadHeader(s);
         Assert.True(msg.IsFileDataMsg());
         msg.ReadFileData(s);
         Assert.Equal(new byte[] { 1, 2, 3 }, msg.Data);

         // A wrong magic, a length over 256 KiB, a cut header and a cut payload are protocol errors.
         Func<byte[], Exception> read = bytes => Record.Exception(() => {
            var r = new MemoryStream(bytes);
            var m = new NfcMsg();
            m.ReadHeader(r);
            m.ReadFileData(r);
         });
         byte[] badMagic = (byte[])data.Clone();
         // Flips the low bit of the magic's first byte at offset 264.
         badMagic[264] ^= 1;
         byte[] tooLong = (byte[])data.Clone();
         // Writes 262145 into the length field at offset 268, one more than 256 KiB (262144).
         BitConverter.GetBytes(262145).CopyTo(tooLong, 268);
         Assert.IsType<NfcFormatException>(read(badMagic));
         Assert.IsType<NfcFormatException>(read(tooLong));
         // 263 bytes cut the header one byte short.
         Assert.IsType<NfcFormatException>(read(data.Take(263).ToArray()));
         // Magic and length are complete, but only 1 of the 3 payload bytes is present.
         Assert.IsType<NfcFormatException>(read(data.Take(264 + 8 + 1).ToArray()));
      }

      [Fact]
      public void SparseExtentWriterAndReaderAgree()
      {
         // Grains 0 and 512 fall into different grain tables.
         byte[] g0 = Bytes(65536, 5), g1 = Bytes(65536, 6);
         var ddb = new Dictionary<string, string> { { "ddb.adapterType", "lsilogic" } };
         var output = new MemoryStream();
         // The capacity 600L * 65536 and the ddb map must come back unchanged from the reader.
         var writer = new StreamedSparseExtentWriter(output, 600L * 65536, ddb);
         writer.WriteGrain(0, g0);
         // 512 * 128 = 65536 is grain index 512, the first entry of the second grain table when
         // each table holds 512 grains.
         writer.WriteGrain(512 * 128, g1);
         writer.WriteTrailer();
         byte[] vmdk = output.ToArray();

         var reader = new StreamedSparseExtentReader(new BinaryReader(new MemoryStream(vmdk)));
         Assert.Equal(600L * 65536, reader.Capacity);
         Assert.Equal("lsilogic", reader.Ddb["ddb.adapterType"]);
         long lba;
         var grain = new byte[reader.GrainSizeInBytes];
         Assert.True(reader.ReadGrain(out lba, grain));
         Assert.Equal(0, lba);
         Assert.Equal(g0, grain);
         Assert.True(reader.ReadGrain(out lba, grain));
         Assert.Equal(512 * 128, lba);
         Assert.Equal(g1, grain);
         // After the two written grains the reader reports no more.
         Assert.False(reader.ReadGrain(out lba, grain));

         // The footer (the header copy before the end-of-stream sector) locates the directory,
         // whose tables point at each grain's marker.
         SparseHeader footer = SparseHeader.Read(new BinaryReader(new MemoryStream(vmdk, vmdk.Length - 1024, 512)));
         foreach (long sector in new[] { 0L, 512 * 128L }) {
            long index = sector / 128;
            // The directory holds 4-byte table sectors starting at sector gdOffset; for sector
            // 65536, index 512 / 512 picks entry 1.
            uint table = BitConverter.ToUInt32(vmdk, (int)((long)footer.gdOffset * 512 + index / 512 * 4));
            // Entry index % 512 of that table gives the marker's sector; index 512 picks entry 0.
            uint marker = BitConverter.ToUInt32(vmdk, (int)(table * 512L + index % 512 * 4));
            // Each grain marker begins with its grain's sector as a 64-bit value.
            Assert.Equal(sector, BitConverter.ToInt64(vmdk, (int)(marker * 512L)));
         }

         // Grains must come in ascending order.
         var unordered = new StreamedSparseExtentWriter(new MemoryStream(), 600L * 65536, ddb);
         // After sector 128, a grain at a lower sector is refused.
         unordered.WriteGrain(128, g0);
         Assert.Throws<VmdkFormatException>(() => unordered.WriteGrain(0, g1));
      }
   }
}
