/*
 * Runs file and disk transfers over one NFC connection. Each constructor gets an authenticated
 * stream through the Authd proxy (by session id, optionally with a thumbprint) or through a native
 * user and password login, then wraps it in an NfcProtocol; a failed login throws
 * NfcFormatException. Plain files and streamed VMDK disks are downloaded and uploaded through that
 * single protocol instance. Progress is reported in bytes, and a transfer stops with false when
 * the delegate returns false. CloseSession shuts the protocol session down and Dispose disposes
 * it.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// NFC client interface
   /// </summary>
   public class NfcClient : IDisposable
   {
      /// <summary>
      /// Shared by every transfer method. It is set in each constructor, so after construction it
      /// is never null.
      /// </summary>
      private NfcProtocol mProtocol;

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="host">hostname/ip (example: 192.168.0.1)</param>
      /// <param name="port">port</param>
      /// <param name="service">(vpx, esx, viwes depending on the client target service)</param>
      /// <param name="session">Valid session Id (ex. VIM session)</param>
      public NfcClient(string host, int port, string service, string session)
      {
         // Connect/authenticate

         Stream stream = Authd.ProxyConnect(host, port, service, session);
         // A null stream means the connection or login failed, and it is turned into an exception
         // so that no client exists without a protocol.
         if (stream == null)
         {
            throw new NfcFormatException("Failed to log into NFC server");
         }
         mProtocol = new NfcProtocol(stream);
      }

      /// <summary>
      /// Create NFC connection using thumbprint instead of CA issued SSL certificate.
      /// </summary>
      public NfcClient(string host, int port, string service, string session, string thumbprint)
      {
         // Connect/authenticate

         Stream stream = Authd.ProxyConnect(host, port, service, session, thumbprint);
         if (stream == null)
         {
            throw new NfcFormatException("Failed to log into NFC server");
         }
         mProtocol = new NfcProtocol(stream);
      }

      /// <summary>
      /// The argument order differs from the other constructors: user and password come first, then
      /// host and port.
      /// </summary>
      public NfcClient(string usr, string pwd, string host, int port)
      {
         // Connect/authenticate

         Stream stream = AuthdCnxStream.ConnectUsrPwd(host, port, usr, pwd);
         if (stream == null)
         {
            throw new NfcFormatException("Failed to log into NFC server");
         }
         mProtocol = new NfcProtocol(stream);
      }

      /// <summary>
      /// Goes to the native library call that takes no handle, so it is not tied to this client's
      /// connection.
      /// </summary>
      public void SetTimeouts(int readTimeout, int writeTimeout)
      {
         AuthdCnx.SetTimeouts(readTimeout, writeTimeout);
      }

      /// <summary>
      /// The local file is created, or truncated, before the remote request is made. Data is copied
      /// in MAX_XFER_SIZE chunks until the input stream returns 0, and progress is measured against
      /// the stream's Capacity. If the delegate cancels, the partial file is closed and deleted.
      /// </summary>
      public bool DownloadFile(string sourceRemotePath, string localDestPath, ProgressDelegate pd)
      {
         using (BinaryWriter writer = new BinaryWriter(new FileStream(localDestPath, FileMode.Create)))
         {
            NfcProtocol.NfcInputStream inputStream = mProtocol.GetFileInputStream(sourceRemotePath);
            long totalToRead = inputStream.Capacity;

            Byte[] xferData = new Byte[NfcDefs.MAX_XFER_SIZE];
            int read = inputStream.Read(xferData, 0, xferData.Length);
            long totalRead = 0;
            while (read > 0)
            {
               totalRead += read;
               writer.Write(xferData, 0, read);
               if (pd != null)
               {
                  if (!pd(totalRead, totalToRead))
                  {
                     writer.Close();
                     File.Delete(localDestPath);
                     return false;
                  }
               }
               read = inputStream.Read(xferData, 0, xferData.Length);
            }
            writer.Close();
            return true;
         }
      }

      /// <summary>
      /// The size is taken from FileInfo before the file is opened and is sent in the put request.
      /// The order is StartFilePut, WriteFileData per chunk of up to MAX_PAYLOAD_SIZE bytes,
      /// SendFilePutDone, then CompleteFilePut. Cancelling returns false before the done messages
      /// are sent.
      /// </summary>
      public bool UploadFile(string srcLocalPath, string dstRemotePath, ProgressDelegate pd)
      {
         FileInfo fi = new FileInfo(srcLocalPath);
         long filesize = fi.Length;

         BinaryReader reader = new BinaryReader(new FileStream(srcLocalPath, FileMode.Open, FileAccess.Read, FileShare.Read));
         // create the maximum data block size array
         Byte[] raw = new Byte[NfcDefs.MAX_PAYLOAD_SIZE];

         using (reader)
         {
            mProtocol.StartFilePut(dstRemotePath, filesize);

            long totalWritten = 0;
            int read = reader.Read(raw, 0, raw.Length);
            while (read > 0)
            {
               mProtocol.WriteFileData(raw, read);
               totalWritten += read;
               if (pd != null)
               {
                  if (!pd(totalWritten, filesize))
                  {
                     return false;
                  }
               }
               read = reader.Read(raw, 0, raw.Length);
            }

            mProtocol.SendFilePutDone();
            mProtocol.CompleteFilePut();
         }

         return true;
      }

      /// <summary>
      /// Capacity and the descriptor dictionary come from the remote disk stream before conversion
      /// starts. The local file is created before the remote open, and success carries
      /// ConvertNfcToVmdk's result.
      /// </summary>
      public bool DownloadStreamedVmdkFile(string sourceRemotePath, string localDestPath, ProgressDelegate pd, out long populatedSize)
      {
         Stream output = new FileStream(localDestPath, FileMode.Create);
         bool success = false;

         using (output)
         {
            NfcProtocol.NfcInputStream stream = mProtocol.GetDiskInputStream(sourceRemotePath);
            long capacity = stream.Capacity;
            Dictionary<string, string> ddb = stream.Ddb;

            using (BinaryReader reader = new BinaryReader(stream))
            {
               success = DiskConversion.ConvertNfcToVmdk(reader, capacity, ddb, output, pd, out populatedSize);
            }
         }

         return success;
      }

      /// <summary>
      /// Takes ownership of source and disposes it on return. Each grain is written to the remote
      /// disk at byte offset lba*512 through the FSSRVR commands. FssrvrClose runs in finally, so
      /// the remote file is closed on cancel or exception too.
      /// </summary>
      public bool UploadStreamedVmdkFile(BinaryReader source, string dstRemotePath, ProgressDelegate pd)
      {
         using (BinaryReader reader = source)
         {
            StreamedSparseExtentReader vmdk = new StreamedSparseExtentReader(source);

            byte[] toc = new byte[vmdk.GrainSizeInBytes];

            mProtocol.FssrvrOpen(dstRemotePath);
            try
            {
               long totalWritten = 0;
               long lba;
               while (vmdk.ReadGrain(out lba, toc))
               {
                  long offset = (lba * 512);
                  mProtocol.FssvrWrite(offset, toc);
                  // Counts whole grains; for example, a grain of 128 sectors adds 65536 even where
                  // part of it is zeros.
                  totalWritten += toc.Length;

                  if (pd != null && !pd(totalWritten, vmdk.Capacity))
                  {
                     return false;
                  }
               }

            }
            finally
            {
               mProtocol.FssrvrClose();
            }
         }

         return true;
      }

      /// <summary>
      /// Close the session and NFC connection
      /// </summary>
      public void CloseSession()
      {
         // Shutdown ends the protocol session but does not dispose the protocol; Dispose does
         // that.
         if (mProtocol != null)
         {
            mProtocol.Shutdown();
         }
      }

      ///<summary>
      ///Releases unmanaged resources and performs other cleanup operations before the
      /// NfcClient is reclaimed by garbage collection.
      ///</summary>
      public void Dispose()
      {
         if (mProtocol != null)
         {
            mProtocol.Dispose();
         }
      }
   }

}
