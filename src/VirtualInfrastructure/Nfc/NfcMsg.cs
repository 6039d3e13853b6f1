/*
 * Builds and parses NFC protocol messages. A message is a fixed 264-byte header whose first four
 * bytes hold the command code and whose other fields sit at command-specific offsets, in host byte
 * order via BitConverter. The header may be followed by a NUL-terminated UTF-8 string, an 8-byte
 * file-data header (magic plus length) and a payload. The static Create methods fill those parts,
 * and WriteToStream sends them in that order. On receipt, ReadHeader comes first; depending on the
 * type, ReadDataString or ReadFileData then reads what follows.
 */
using System;
using System.Text;
using System.IO;

namespace VirtualInfrastructure.Nfc
{
   public class NfcMsg
   {
      /// <summary>
      /// Written as a 32-bit value at header offset 4 by CreateFilePut and CreateFileGet.
      /// </summary>
      public enum FileType
      {
         RAW = 0,
         TEXT = 1,
         DISK = 2
      };

      /// <summary>
      /// Stored as a 32-bit value in the first four header bytes; GetMsgType casts it back without
      /// checking it is a defined member.
      /// </summary>
      public enum NfcCmd
      {
         HANDSHAKE = 0,
         FILE_PUT = 1,
         FILE_GET = 2,
         FILE_COMPLETE = 3,
         SESSION_COMPLETE = 4,
         RATE_CONTROL = 6,
         FILE_DATA = 7,
         PING = 8,
         ERROR = 20,
         FSSRVR_OPEN = 21,
         FSSRVR_DISKGEO = 22,
         FSSRVR_IO = 23,
         FSSRVR_CLOSE = 24,
         PUTFILESINFO = 25,
         GETFILESINFO = 26,
         PUTFILE_DONE = 27
      };

      /// <summary>
      /// The fixed-size header, allocated at MSG_SIZE in the constructor and filled in place by the
      /// Put helpers and ReadHeader.
      /// </summary>
      private byte[] mBuf;
      /// <summary>
      /// The 8-byte file-data header. It stays empty unless SetFileDataInfo or ReadFileData
      /// replaces it, and an empty array adds nothing to the output.
      /// </summary>
      private byte[] mBuf2;
      private byte[] mData;
      /// <summary>
      /// -1 means the whole of mData is written. Any other value writes only that many leading
      /// bytes, which lets CreateFileData send part of a larger reused buffer.
      /// </summary>
      private int mDataLen;
      /// <summary>
      /// When non-null, it is written after the header with a trailing NUL. ReadDataString also
      /// stores the decoded text here.
      /// </summary>
      private string mDataString;

      public NfcMsg()
      {
         mBuf = new Byte[NfcDefs.MSG_SIZE];
         mBuf2 = new Byte[0];
         mDataString = null;
         mData = new Byte[0];
         mDataLen = -1;
      }

      public NfcMsg(NfcCmd cmd)
         : this()
      {
         SetMsgType(cmd);
      }

      public string DataString
      {
         get { return mDataString; }
      }

      public byte[] Data
      {
         get { return mData; }
      }

      public bool IsPutFileDoneMsg()
      {
         return (GetMsgType() == NfcCmd.PUTFILE_DONE);
      }

      public bool IsPutFileMsg()
      {
         return (GetMsgType() == NfcCmd.FILE_PUT);
      }

      public bool IsFileDataMsg()
      {
         return (GetMsgType() == NfcCmd.FILE_DATA);
      }

      public bool IsSessionCompleted()
      {
         return (GetMsgType() == NfcCmd.SESSION_COMPLETE);
      }

      /// <summary>
      /// Header offsets mean different things per command. For example, offset 16 is read both as a
      /// 4-byte count and, by GetFileLength, as the low half of an 8-byte length.
      /// </summary>
      public NfcCmd GetMsgType()
      {
         return (NfcCmd)BitConverter.ToInt32(mBuf, 0);
      }

      public uint GetVarErrMsgSize()
      {
         return BitConverter.ToUInt32(mBuf, 4);
      }

      public uint GetErrorCnt()
      {
         return BitConverter.ToUInt32(mBuf, 8);
      }

      public int GetVarDataMsgSize()
      {
         return (int)BitConverter.ToUInt32(mBuf, 12);
      }

      public uint GetVarDataCnt()
      {
         return BitConverter.ToUInt32(mBuf, 16);
      }

      /// <summary>
      /// Reads from the file-data header, so it holds a real value only after ReadFileData or for a
      /// message built by CreateFileData.
      /// </summary>
      public UInt32 GetHdrMagic()
      {
         return BitConverter.ToUInt32(mBuf2, 0);
      }

      public int GetFileDataLength()
      {
         return BitConverter.ToInt32(mBuf2, 4);
      }

      public long GetFileLength()
      {
         return BitConverter.ToInt64(mBuf, 16);
      }

      public void SetMsgType(NfcCmd cmd)
      {
         PutUInt32(0, (uint)cmd);
      }

      /// <summary>
      /// Reads exactly MSG_SIZE bytes, however many Read calls that takes; a stream that ends early
      /// throws.
      /// </summary>
      public void ReadHeader(Stream s)
      {
         if (ReadByteBuffer(s, mBuf, NfcDefs.MSG_SIZE) != true)
         {
            throw new NfcFormatException("Unexpected end of stream");
         }
      }

      /// <summary>
      /// len includes the trailing NUL, so "abc" arrives as 4 bytes and 3 are decoded. A zero
      /// length returns "" without reading and leaves mDataString unchanged, and a negative length
      /// throws. The debug asserts check the NUL and the UTF-8 byte count.
      /// </summary>
      public string ReadDataString(Stream s, int len)
      {
         if (len == 0)
         {
            return "";
         }
         if (len < 0)
         {
            throw new NfcFormatException("Protocol violation, invalid string length: " + len);
         }
         byte[] bytes = new Byte[len];
         if (ReadByteBuffer(s, bytes, len) != true)
         {
            throw new NfcFormatException("Unexpected end of stream");
         }

         NfcDefs.VpxDebug.Assert(bytes[len - 1] == 0);
         mDataString = DecodeString(bytes, 0, (len - 1));
         NfcDefs.VpxDebug.Assert((len - 1) == GetNumberOfBytes(mDataString));

         return mDataString;
      }

      /// <summary>
      /// Loops because Stream.Read may return fewer bytes than asked for. It returns false once a
      /// read gives 0, meaning the stream ended before len bytes.
      /// </summary>
      private bool ReadByteBuffer(Stream s, byte[] buf, int len)
      {
         int totalBytesRead = 0;
         while (totalBytesRead < len)
         {
            int bytesRead = s.Read(buf, totalBytesRead, len - totalBytesRead);
            if (bytesRead <= 0)
            {
               return false;
            }
            totalBytesRead += bytesRead;
         }
         return true;
      }

      /// <summary>
      /// Replaces mBuf2 and mData with what arrives. The magic must match FILE_DATA_HDR_MAGIC and
      /// the length must be between 0 and MAX_XFER_SIZE, so the payload buffer never grows past 256
      /// KiB.
      /// </summary>
      public void ReadFileData(Stream s)
      {
         mBuf2 = new Byte[8];
         if (ReadByteBuffer(s, mBuf2, mBuf2.Length) != true)
         {
            throw new NfcFormatException("Unexpected end of stream");
         }

         UInt32 magic = GetHdrMagic();
         if (magic != NfcDefs.FILE_DATA_HDR_MAGIC)
         {
            throw new NfcFormatException("Protocol violation, magic invalid: " + magic);
         }

         int len = GetFileDataLength();
         if (len < 0 || len > NfcDefs.MAX_XFER_SIZE)
         {
            throw new NfcFormatException("Protocol violation, invalid data length: " + len);
         }

         mData = new Byte[len];
         if (ReadByteBuffer(s, mData, len) != true)
         {
            throw new NfcFormatException("Unexpected end of stream");
         }
      }

      /// <summary>
      /// The header always goes out in full. The optional string and payload parts follow, and
      /// Flush pushes the whole message out as one unit.
      /// </summary>
      public void WriteToStream(Stream s)
      {
         // write out the main chunk
         s.Write(mBuf, 0, mBuf.Length);

         if (mDataString != null)
         {
            byte[] strbytes = EncodeString(mDataString);
            NfcDefs.VpxDebug.Assert(strbytes.Length == GetNumberOfBytes(mDataString));

            // write out any string information
            s.Write(strbytes, 0, strbytes.Length);
            // write out the trailing null
            s.WriteByte(0);
         }

         // write out any payload information
         s.Write(mBuf2, 0, mBuf2.Length);
         // Sends only mDataLen bytes when it is set, so a reused buffer's stale tail is not sent.
         s.Write(mData, 0, mDataLen >= 0 ? mDataLen : mData.Length);

         s.Flush();
      }

      

      //
      // generate our messages
      //
      public static NfcMsg CreatePing()
      {
         return new NfcMsg(NfcCmd.PING);
      }

      public static NfcMsg CreateSessionComplete()
      {
         return new NfcMsg(NfcCmd.SESSION_COMPLETE);
      }

      public static NfcMsg CreatePutFileDone()
      {
         return new NfcMsg(NfcCmd.PUTFILE_DONE);
      }

      /// <summary>
      /// Layout: file type at 4, conversion flags at 8, name length plus its NUL at 12, file length
      /// at 16 and space required at 24, the last two as 8 bytes each. For example, "disk.vmdk"
      /// stores 10 at offset 12.
      /// </summary>
      public static NfcMsg CreateFilePut(string filename, FileType fileType, uint conv,
         long fileSize, long spaceRequired)
      {
         NfcMsg msg = new NfcMsg(NfcCmd.FILE_PUT);
         msg.PutUInt32(4, (uint)fileType); // fileType
         msg.PutUInt32(8, conv);  // convProp

         msg.PutUInt32(12, (uint)(GetNumberOfBytes(filename) + 1));
         msg.PutUInt64(16, (ulong)fileSize); // fileLen
         msg.PutUInt64(24, (ulong)spaceRequired); // spaceRequired

         msg.mDataString = filename;

         return msg;
      }

      /// <summary>
      /// Uses a different layout from FILE_PUT: the name length sits at offset 8 and the conversion
      /// flags at 12.
      /// </summary>
      public static NfcMsg CreateFileGet(string filename, FileType fileType, uint conv)
      {
         NfcMsg msg = new NfcMsg(NfcCmd.FILE_GET);
         msg.PutUInt32(4, (uint)fileType);
         msg.PutUInt32(8, (uint)(GetNumberOfBytes(filename) + 1));
         msg.PutUInt32(12, conv);

         msg.mDataString = filename;

         return msg;
      }

      /// <summary>
      /// The caller's array is stored without copying, so it must stay unchanged until the message
      /// is written. Only len bytes are sent, and the 8-byte header records the same len.
      /// </summary>
      public static NfcMsg CreateFileData(Byte[] data, int len)
      {
         NfcMsg msg = new NfcMsg(NfcCmd.FILE_DATA);
         msg.SetFileDataInfo(len);

         msg.mData = data;
         msg.mDataLen = len;

         return msg;
      }

      public static NfcMsg CreateFssrvrOpen(string filename)
      {
         NfcMsg msg = new NfcMsg(NfcCmd.FSSRVR_OPEN);

         // Name length in UTF-8 bytes plus the terminating NUL.
         msg.PutUInt32(4, (uint)(GetNumberOfBytes(filename) + 1));
         msg.PutUInt32(8, (uint)2); // o_flags

         msg.mDataString = filename;

         return msg;
      }

      /// <summary>
      /// Stores write direction at 4, the 8-byte disk offset at 8 and the data size at 16. The
      /// whole array is the payload, with no 8-byte file-data header.
      /// </summary>
      public static NfcMsg CreateFssrvrIOWrite(long diskOffset, Byte[] data)
      {
         NfcMsg msg = new NfcMsg(NfcCmd.FSSRVR_IO);

         msg.PutUInt32(4, 1U); // rw, one for write
         msg.PutUInt64(8, (ulong)diskOffset); // disk offset
         msg.PutUInt32(16, (uint)data.Length); // data size

         msg.mData = data;
         return msg;
      }

      public static NfcMsg CreateFssrvrClose()
      {
         NfcMsg msg = new NfcMsg(NfcCmd.FSSRVR_CLOSE);
         return msg;
      }

      /// <summary>
      /// To be called after ReadHeader has returned an ERROR message. The string length comes from
      /// header offset 12 and the text is read from the stream that follows, prefixed with "Error:
      /// ".
      /// </summary>
      public string ReadNfcErrorMsg(Stream s)
      {
         NfcDefs.VpxDebug.Assert(GetMsgType() == NfcCmd.ERROR);

         int errorMsgSize = (int)BitConverter.ToUInt32(mBuf, 12);

         string str = ReadDataString(s, errorMsgSize);

         return String.Format("Error: {0}", str);
      }

      //
      // Helpers
      //
      private static int GetNumberOfBytes(String str)
      {
         // Length fields count UTF-8 bytes, not characters; for example, "é" counts 2.
         return Encoding.UTF8.GetByteCount(str);
      }

      private static byte[] EncodeString(String str)
      {
         return Encoding.UTF8.GetBytes(str);
      }

      private static String DecodeString(byte[] buf, int start, int len)
      {
         return Encoding.UTF8.GetString(buf, start, len);
      }

      //
      // Format the NFC message
      //
      private void SetFileDataInfo(int len)
      {
         // Builds the 8-byte header that goes between any string and the payload: the magic in
         // bytes 0-3 and the payload length in bytes 4-7.
         mBuf2 = new Byte[8];

         byte[] byteMagic = BitConverter.GetBytes(NfcDefs.FILE_DATA_HDR_MAGIC);
         byte[] bytelen = BitConverter.GetBytes(len);

         NfcDefs.VpxDebug.Assert(byteMagic.Length == 4);
         NfcDefs.VpxDebug.Assert(bytelen.Length == 4);

         Array.Copy(byteMagic, 0, mBuf2, 0, 4);
         Array.Copy(bytelen, 0, mBuf2, 4, 4);
      }

      // 
      // Nfc protocol marshalling routines
      //
      private void PutUInt32(int index, uint value)
      {
         // Overwrites four header bytes at index in host byte order; the 64-bit version does the
         // same with eight.
         byte[] valuebuf = BitConverter.GetBytes(value);
         Array.Copy(valuebuf, 0, mBuf, index, valuebuf.Length);
      }
      private void PutUInt64(int index, ulong value)
      {
         byte[] valuebuf = BitConverter.GetBytes(value);
         Array.Copy(valuebuf, 0, mBuf, index, valuebuf.Length);
      }
   }
}
