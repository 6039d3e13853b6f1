// Stand-in for the management server, for the library's tests and its example (not the real
// server). This file: the authd/NFC port (plain TCP on 127.0.0.1): the authd login lines, then NFC
// messages for file put/get, disk get as an NFC disk stream, and streamed disk writes. Files are
// kept in memory in Inventory.NfcFiles, by the name the client sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandInServer
{
   public sealed partial class Server
   {
      const int Hdr = 264;
      const uint Handshake = 0, FilePut = 1, FileGet = 2, SessionComplete = 4, FileData = 7, Error = 20,
         FsOpen = 21, FsDiskGeo = 22, FsIo = 23, FsClose = 24, PutFileDone = 27;
      const int FileTypeDisk = 2;
      TcpListener _nfc;

      /// <summary>The authd/NFC port (0 before Start).</summary>
      public int NfcPort { get; private set; }

      void StartNfc(int port)
      {
         _nfc = new TcpListener(IPAddress.Loopback, port);
         _nfc.Start();
         NfcPort = ((IPEndPoint)_nfc.LocalEndpoint).Port;
         new Thread(() =>
         {
            while (!_stopped)
            {
               TcpClient c;
               try { c = _nfc.AcceptTcpClient(); } catch (Exception) { return; }
               new Thread(() => NfcSession(c)) { IsBackground = true }.Start();
            }
         }) { IsBackground = true, Name = "StandInServer NFC" }.Start();
      }

      void NfcSession(TcpClient client)
      {
         using (client)
         using (var s = client.GetStream())
         {
            client.NoDelay = true;
            try
            {
               if (!Authd(s)) return;
               MemoryStream disk = null;
               string diskName = null;
               while (true)
               {
                  byte[] h = ReadN(s, Hdr, true);
                  if (h == null) return;
                  uint cmd = U32(h, 0);
                  if (cmd == FileGet)
                  {
                     uint ft = U32(h, 4);
                     string name = ReadName(s, (int)U32(h, 8));
                     byte[] data = NfcFile(name);
                     if (data == null) { SendError(s, "cannot read " + name); continue; }
                     long len = data.Length;
                     if (ft == FileTypeDisk) { len = (data.Length + 511) / 512 * 512; data = DiskStream(data, len); }
                     byte[] nb = NameBytes(name);
                     byte[] put = Header(FilePut);
                     Put32(put, 4, ft); Put32(put, 8, U32(h, 12)); Put32(put, 12, (uint)nb.Length);
                     Put64(put, 16, (ulong)len); Put64(put, 24, (ulong)len);
                     Send(s, put, nb);
                     for (int i = 0; i < data.Length; i += 100000)
                     {
                        int n = Math.Min(100000, data.Length - i);
                        var dh = new byte[8];
                        Put32(dh, 0, 0xABCDEFAB); Put32(dh, 4, (uint)n);
                        Send(s, Header(FileData), dh, data.Skip(i).Take(n).ToArray());
                     }
                     Send(s, Header(PutFileDone));
                  }
                  else if (cmd == FilePut)
                  {
                     uint ft = U32(h, 4);
                     string name = ReadName(s, (int)U32(h, 12));
                     var buf = new MemoryStream();
                     while (true)
                     {
                        byte[] h2 = ReadN(s, Hdr, false);
                        uint c2 = U32(h2, 0);
                        if (c2 == PutFileDone) break;
                        if (c2 != FileData) throw new IOException("unexpected NFC message " + c2);
                        byte[] dh = ReadN(s, 8, false);
                        int n = (int)U32(dh, 4);
                        if (U32(dh, 0) != 0xABCDEFAB || n < 0 || n > 262144) throw new IOException("bad FILE_DATA");
                        buf.Write(ReadN(s, n, false), 0, n);
                     }
                     byte[] content = buf.ToArray();
                     string failure = null;
                     if (ft == FileTypeDisk)
                     {
                        try { content = FlatFromDiskStream(content); }
                        catch (Exception e) { failure = "bad disk stream: " + e.Message; }
                     }
                     // Unlike the real server, which stores a file under any path it can write,
                     // this stub refuses a name that is empty or starts with "/fail" and answers
                     // with an NFC error message instead of PutFileDone.
                     if (failure == null && (name.Length == 0 || name.StartsWith("/fail"))) failure = "cannot store " + name;
                     if (failure != null) { SendError(s, failure); continue; }
                     lock (Data.Sync) Data.NfcFiles[name] = content;
                     Send(s, Header(PutFileDone));
                  }
                  else if (cmd == FsOpen)
                  {
                     diskName = ReadName(s, (int)U32(h, 4));
                     disk = new MemoryStream();
                     byte[] old = NfcFile(diskName);
                     if (old != null) disk.Write(old, 0, old.Length);
                     byte[] geo = Header(FsDiskGeo);
                     Put64(geo, 8, (ulong)disk.Length);
                     Send(s, geo);
                  }
                  else if (cmd == FsIo)
                  {
                     long off = (long)U64(h, 8);
                     int size = (int)U32(h, 16);
                     byte[] d = ReadN(s, size, false);
                     if (disk == null) { SendError(s, "no disk open"); continue; }
                     if (U32(h, 4) == 1) { disk.Position = off; disk.Write(d, 0, size); }
                     Send(s, h);
                  }
                  else if (cmd == FsClose)
                  {
                     if (disk == null) { SendError(s, "no disk open"); continue; }
                     lock (Data.Sync) Data.NfcFiles[diskName] = disk.ToArray();
                     disk = null;
                     Send(s, Header(FsClose));
                  }
                  else if (cmd == SessionComplete)
                  {
                     Send(s, Header(SessionComplete));
                     return;
                  }
                  else SendError(s, "unknown NFC message " + cmd);
               }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine("stand-in NFC: " + e.Message); }
         }
      }

      byte[] NfcFile(string name)
      {
         byte[] d;
         lock (Data.Sync) return Data.NfcFiles.TryGetValue(name, out d) ? d : null;
      }

      /// <summary>authd login: a session id issued here (the SOAP cookie value of a logged-in
      /// session, quoted or not), or USER/PASS of a known user.</summary>
      bool Authd(Stream s)
      {
         SendLine(s, "220 stand-in authd ready");
         string l = ReadLine(s);
         if (l.StartsWith("USER "))
         {
            string user = l.Substring(5);
            SendLine(s, "331 password required");
            string p = ReadLine(s);
            string expected;
            lock (Data.Sync)
               if (!p.StartsWith("PASS ") || !Data.Users.TryGetValue(user, out expected) || expected != p.Substring(5))
               {
                  SendLine(s, "530 login incorrect");
                  return false;
               }
            SendLine(s, "230 logged in");
            return true;
         }
         string proxy = ReadLine(s);
         bool ok;
         lock (Data.Sync)
            ok = l.StartsWith("SESSION ") && proxy.StartsWith("PROXY ")
               && _sessions.Values.Any(x => x.LoggedIn && x.Cookie == l.Substring(8).Trim().Trim('"'));
         SendLine(s, ok ? "200 connected" : "535 session refused");
         return ok;
      }

      static string ReadLine(Stream s)
      {
         var b = new List<byte>();
         while (true)
         {
            int c = s.ReadByte();
            if (c < 0) throw new IOException("closed");
            if (c == '\n') break;
            if (b.Count < 1024) b.Add((byte)c);
         }
         return Encoding.ASCII.GetString(b.ToArray()).TrimEnd('\r');
      }

      static void SendLine(Stream s, string line) { Send(s, Encoding.ASCII.GetBytes(line + "\r\n")); }

      static void Send(Stream s, params byte[][] parts)
      {
         var all = parts.SelectMany(p => p).ToArray();
         s.Write(all, 0, all.Length);
         s.Flush();
      }

      static void SendError(Stream s, string text)
      {
         byte[] t = NameBytes(text);
         byte[] h = Header(Error);
         Put32(h, 4, 1); Put32(h, 12, (uint)t.Length);
         Send(s, h, t);
      }

      /// <summary>Reads n bytes; null at a clean end of stream when eofOk.</summary>
      static byte[] ReadN(Stream s, int n, bool eofOk)
      {
         var b = new byte[n];
         int got = 0;
         while (got < n)
         {
            int r = s.Read(b, got, n - got);
            if (r <= 0) { if (eofOk && got == 0) return null; throw new IOException("closed"); }
            got += r;
         }
         return b;
      }

      static string ReadName(Stream s, int len)
      {
         byte[] b = ReadN(s, len, false);
         return Encoding.UTF8.GetString(b, 0, Math.Max(0, len - 1));
      }

      static byte[] NameBytes(string n) { return Encoding.UTF8.GetBytes(n).Concat(new byte[] { 0 }).ToArray(); }
      static byte[] Header(uint cmd) { var h = new byte[Hdr]; Put32(h, 0, cmd); return h; }
      static uint U32(byte[] b, int o) { return BitConverter.ToUInt32(b, o); }
      static ulong U64(byte[] b, int o) { return BitConverter.ToUInt64(b, o); }
      static void Put32(byte[] b, int o, uint v) { BitConverter.GetBytes(v).CopyTo(b, o); }
      static void Put64(byte[] b, int o, ulong v) { BitConverter.GetBytes(v).CopyTo(b, o); }

      /// <summary>The NFC disk stream of a flat image: header, one DDB entry, then zero and data runs.</summary>
      static byte[] DiskStream(byte[] flat, long capacity)
      {
         var data = new byte[capacity];
         flat.CopyTo(data, 0);
         var o = new BinaryWriter(new MemoryStream());
         o.Write(0x87654321u); o.Write((ulong)capacity); o.Write(1u);
         o.Write(0xDEADBEEFu);
         foreach (string kv in new[] { "ddb.adapterType", "lsilogic" })
         {
            byte[] b = Encoding.UTF8.GetBytes(kv);
            o.Write((uint)b.Length); o.Write(b);
         }
         long sectors = capacity / 512;
         Func<long, bool> zero = sec => { for (long i = sec * 512; i < (sec + 1) * 512; i++) if (data[i] != 0) return false; return true; };
         for (long sct = 0; sct < sectors;)
         {
            bool z = zero(sct);
            long e = sct;
            while (e < sectors && e - sct < 32767 && zero(e) == z) e++;
            o.Write(0x12345678u);
            o.Write((ushort)((int)(e - sct) | (z ? 0 : 0x8000)));
            if (!z) o.Write(data, (int)(sct * 512), (int)((e - sct) * 512));
            sct = e;
         }
         return ((MemoryStream)o.BaseStream).ToArray();
      }

      static byte[] FlatFromDiskStream(byte[] stream)
      {
         var r = new BinaryReader(new MemoryStream(stream));
         if (r.ReadUInt32() != 0x87654321) throw new InvalidDataException("magic");
         long capacity = (long)r.ReadUInt64();
         uint ddb = r.ReadUInt32();
         for (uint i = 0; i < ddb; i++)
         {
            if (r.ReadUInt32() != 0xDEADBEEF) throw new InvalidDataException("ddb magic");
            r.ReadBytes((int)r.ReadUInt32());
            r.ReadBytes((int)r.ReadUInt32());
         }
         var flat = new MemoryStream();
         while (flat.Length < capacity)
         {
            if (r.ReadUInt32() != 0x12345678) throw new InvalidDataException("run magic");
            int count = r.ReadUInt16();
            int n = count & 0x7FFF;
            if (n == 0) throw new InvalidDataException("empty run");
            byte[] d = (count & 0x8000) != 0 ? r.ReadBytes(n * 512) : new byte[n * 512];
            flat.Write(d, 0, d.Length);
         }
         if (flat.Length != capacity) throw new InvalidDataException("length");
         return flat.ToArray();
      }
   }
}
