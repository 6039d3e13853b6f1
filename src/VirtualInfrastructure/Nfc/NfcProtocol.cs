using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// One NFC session over an authenticated stream: file and disk gets, file puts, disk writes
   /// through the file server (FSSRVR) messages, and the session end. The request and reply order
   /// is written down beside each call.
   /// </summary>
   public class NfcProtocol : IDisposable
   {
      private Stream mStream;

      public NfcProtocol(Stream stream)
      {
         mStream = stream;
      }

      /// <summary>
      /// Sends FILE_GET for a plain file; the server answers FILE_PUT with the file length, then
      /// FILE_DATA messages and PUTFILE_DONE, which the returned stream reads.
      /// </summary>
      public NfcInputStream GetFileInputStream(string path)
      {
         NfcInputStream stream = StartGet(path, NfcMsg.FileType.RAW);
         stream.Capacity = stream.FileLength;
         return stream;
      }

      /// <summary>
      /// As GetFileInputStream for a disk: the data is the NFC disk stream, whose header (capacity
      /// and DDB) is read here; what follows are the sector runs that NfcReader reads.
      /// </summary>
      public NfcInputStream GetDiskInputStream(string path)
      {
         NfcInputStream stream = StartGet(path, NfcMsg.FileType.DISK);
         BinaryReader reader = new BinaryReader(stream);
         if (reader.ReadUInt32() != NfcDefs.FILE_DSK_HDR_MAGIC)
         {
            throw new NfcFormatException("Protocol violation, invalid disk header");
         }
         stream.Capacity = reader.ReadInt64();
         UInt32 count = reader.ReadUInt32();
         stream.Ddb = new Dictionary<string, string>();
         for (UInt32 i = 0; i < count; i++)
         {
            if (reader.ReadUInt32() != NfcDefs.FILEDSK_DDB_ENTRTY_MAGIC)
            {
               throw new NfcFormatException("Protocol violation, invalid disk database entry");
            }
            string key = ReadCountedString(reader);
            stream.Ddb[key] = ReadCountedString(reader);
         }
         return stream;
      }

      private NfcInputStream StartGet(string path, NfcMsg.FileType fileType)
      {
         NfcMsg.CreateFileGet(path, fileType, 0).WriteToStream(mStream);
         NfcMsg reply = ReadReply();
         if (!reply.IsPutFileMsg())
         {
            throw new NfcFormatException("Protocol violation, unexpected reply: " + reply.GetMsgType());
         }
         reply.ReadDataString(mStream, reply.GetVarDataMsgSize());
         return new NfcInputStream(this, reply.GetFileLength());
      }

      private static string ReadCountedString(BinaryReader reader)
      {
         int len = reader.ReadInt32();
         if (len < 0 || len > NfcDefs.MAX_XFER_SIZE)
         {
            throw new NfcFormatException("Protocol violation, invalid string length: " + len);
         }
         byte[] bytes = reader.ReadBytes(len);
         if (bytes.Length != len)
         {
            throw new NfcFormatException("Unexpected end of stream");
         }
         return Encoding.UTF8.GetString(bytes);
      }

      /// <summary>
      /// Sends FILE_PUT; the data follows with WriteFileData, then SendFilePutDone and
      /// CompleteFilePut. The server does not answer until the put is done.
      /// </summary>
      public void StartFilePut(string path, long size, NfcMsg.FileType fileType = NfcMsg.FileType.RAW)
      {
         NfcMsg.CreateFilePut(path, fileType, 0, size, size).WriteToStream(mStream);
      }

      /// <summary>
      /// Sends the first len bytes of data as one FILE_DATA message (len at most MAX_XFER_SIZE).
      /// </summary>
      public void WriteFileData(byte[] data, int len)
      {
         NfcMsg.CreateFileData(data, len).WriteToStream(mStream);
      }

      public void SendFilePutDone()
      {
         NfcMsg.CreatePutFileDone().WriteToStream(mStream);
      }

      /// <summary>
      /// Waits for the server's PUTFILE_DONE, which says the file is stored; ERROR throws.
      /// </summary>
      public void CompleteFilePut()
      {
         ExpectReply(NfcMsg.NfcCmd.PUTFILE_DONE);
      }

      /// <summary>
      /// Opens a disk on the server for writing; the server answers with its geometry.
      /// </summary>
      public void FssrvrOpen(string path)
      {
         NfcMsg.CreateFssrvrOpen(path).WriteToStream(mStream);
         ExpectReply(NfcMsg.NfcCmd.FSSRVR_DISKGEO);
      }

      /// <summary>
      /// Writes data at the byte offset of the open disk; the server acknowledges each write.
      /// </summary>
      public void FssvrWrite(long offset, byte[] data)
      {
         NfcMsg.CreateFssrvrIOWrite(offset, data).WriteToStream(mStream);
         ExpectReply(NfcMsg.NfcCmd.FSSRVR_IO);
      }

      public void FssrvrClose()
      {
         NfcMsg.CreateFssrvrClose().WriteToStream(mStream);
         ExpectReply(NfcMsg.NfcCmd.FSSRVR_CLOSE);
      }

      /// <summary>
      /// Ends the session: SESSION_COMPLETE, the server's SESSION_COMPLETE (or the connection
      /// closing), then the stream is closed.
      /// </summary>
      public void Shutdown()
      {
         NfcMsg.CreateSessionComplete().WriteToStream(mStream);
         try
         {
            NfcMsg reply = new NfcMsg();
            reply.ReadHeader(mStream);
            NfcDefs.VpxDebug.Assert(reply.IsSessionCompleted());
         }
         catch (NfcFormatException)
         {
            // The server closed the connection without answering.
         }
         mStream.Close();
      }

      public void Dispose()
      {
         mStream.Close();
      }

      /// <summary>
      /// Reads the next message header; an ERROR message is read whole and thrown.
      /// </summary>
      private NfcMsg ReadReply()
      {
         NfcMsg msg = new NfcMsg();
         msg.ReadHeader(mStream);
         if (msg.GetMsgType() == NfcMsg.NfcCmd.ERROR)
         {
            throw new NfcFormatException(msg.ReadNfcErrorMsg(mStream));
         }
         return msg;
      }

      private void ExpectReply(NfcMsg.NfcCmd cmd)
      {
         NfcMsg reply = ReadReply();
         if (reply.GetMsgType() != cmd)
         {
            throw new NfcFormatException("Protocol violation, expected " + cmd + ", got " +
                                         reply.GetMsgType());
         }
      }

      /// <summary>
      /// The data of one get: the payloads of the FILE_DATA messages up to PUTFILE_DONE, where
      /// Read returns 0. Closing it reads and drops what is left, so the session stays in step.
      /// </summary>
      public class NfcInputStream : Stream
      {
         private NfcProtocol mProtocol;
         private long mFileLength;
         private byte[] mData = new byte[0];
         private int mDataPos;
         private bool mDone;

         internal NfcInputStream(NfcProtocol protocol, long fileLength)
         {
            mProtocol = protocol;
            mFileLength = fileLength;
         }

         internal long FileLength
         {
            get { return mFileLength; }
         }

         /// <summary>
         /// Bytes of the file, or of the disk for a disk get.
         /// </summary>
         public long Capacity { get; internal set; }

         /// <summary>
         /// The disk database of a disk get; null for a file.
         /// </summary>
         public Dictionary<string, string> Ddb { get; internal set; }

         public override int Read(byte[] buffer, int offset, int count)
         {
            while (mDataPos == mData.Length)
            {
               if (mDone)
               {
                  return 0;
               }
               NfcMsg msg = mProtocol.ReadReply();
               if (msg.IsPutFileDoneMsg())
               {
                  mDone = true;
               }
               else if (msg.IsFileDataMsg())
               {
                  msg.ReadFileData(mProtocol.mStream);
                  mData = msg.Data;
                  mDataPos = 0;
               }
               else
               {
                  throw new NfcFormatException("Protocol violation, unexpected message: " +
                                               msg.GetMsgType());
               }
            }
            int n = Math.Min(count, mData.Length - mDataPos);
            Array.Copy(mData, mDataPos, buffer, offset, n);
            mDataPos += n;
            return n;
         }

         protected override void Dispose(bool disposing)
         {
            if (disposing && !mDone)
            {
               byte[] buf = new byte[NfcDefs.MAX_XFER_SIZE];
               while (Read(buf, 0, buf.Length) > 0)
               {
               }
            }
            base.Dispose(disposing);
         }

         public override bool CanRead
         {
            get { return true; }
         }

         public override bool CanSeek
         {
            get { return false; }
         }

         public override bool CanWrite
         {
            get { return false; }
         }

         public override long Length
         {
            get { throw new NotSupportedException(); }
         }

         public override long Position
         {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
         }

         public override void Flush()
         {
         }

         public override long Seek(long offset, SeekOrigin origin)
         {
            throw new NotSupportedException();
         }

         public override void SetLength(long value)
         {
            throw new NotSupportedException();
         }

         public override void Write(byte[] buffer, int offset, int count)
         {
            throw new NotSupportedException();
         }
      }
   }
}
