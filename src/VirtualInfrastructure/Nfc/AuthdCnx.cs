/*
 * Declares the entry points of the native authdCnx.dll and wraps its connection handles as a .NET
 * Stream. AuthdCnx holds the raw imports for library setup, the connect variants, reading,
 * writing, closing, deflating, timeouts and file-transfer sessions. AuthdCnxStream runs the
 * one-time library initialisation with the executing assembly's directory before any connect call.
 * It wraps only a non-zero handle; Read and Write pass straight to the native calls. A negative
 * native result clears the handle and raises IOException. The stream cannot seek and has no length
 * or position.
 */
using System;
using System.Runtime.InteropServices;
using VirtualInfrastructure.Utils;
using System.IO;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// Where CharSet.Ansi is given, string arguments are marshalled as ANSI single-byte strings.
   /// </summary>
   internal class AuthdCnx
   {

      /// <summary>
      /// AuthdCnxStream calls this once, passing the directory that holds the executing assembly.
      /// </summary>
      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_Init",
         CharSet = CharSet.Ansi)]
      public static extern void Initialize(string dllPath);

      /// <summary>
      /// Returns an opaque connection handle, and the wrappers treat IntPtr.Zero as failure. A
      /// handle is later passed to Read, Write and Close.
      /// </summary>
      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_Connect",
         CharSet = CharSet.Ansi)]
      public static extern IntPtr Connect(string hostname,
                                          int port,
                                          string service,
                                          string session);

      [DllImport("authdCnx.dll",
                  EntryPoint = "AuthdCnx_ConnectThumbprint",
                  CharSet = CharSet.Ansi)]
      public static extern IntPtr ConnectThumbprint(string hostname,
                                          int port,
                                          string service,
                                          string session,
                                          string thumbprint); 

      /// <summary>
      /// Fills buffer from offset. AuthdCnxStream treats a negative return as an error and
      /// otherwise returns the value as the byte count.
      /// </summary>
      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_Read")]
      public static extern int Read(IntPtr handle,
                                    byte[] buffer,
                                    int offset,
                                    int count);

      /// <summary>
      /// A negative return is treated as an error by AuthdCnxStream; non-negative values are
      /// ignored.
      /// </summary>
      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_Write")]
      public static extern int Write(IntPtr handle,
                                     byte[] buffer,
                                     int offset,
                                     int count);

      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_Close")]
      public static extern void Close(IntPtr handle);

      public const int Z_MEM_ERROR = -1;
      public const int Z_BUF_ERROR = -2;
      public const int Z_WTF_ERROR = -3;

      /// <summary>
      /// Takes source and destination buffers, each with its own length, and returns an int result.
      /// </summary>
      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_Deflate")]
      public static extern int Deflate(
                    byte[] src,
                    int slen,
                    byte[] dst,
                    int dlen);

      [DllImport("authdCnx.dll",
          EntryPoint = "AuthdCnx_ConnectUsrPwd",
          CharSet = CharSet.Ansi)]
      public static extern IntPtr ConnectUsrPwd(string hostname,
                                          int port,
                                          string usr,
                                          string pwd);

      /// <summary>
      /// Takes no handle, so the timeouts are set on the library as a whole rather than on one
      /// connection.
      /// </summary>
      [DllImport("authdCnx.dll",
          EntryPoint = "AuthdCnx_SetTimeouts",
          CharSet = CharSet.Ansi)]
      public static extern IntPtr SetTimeouts(int readTimeout, int writeTimeout);


      //
      // NFC Wrappers
      //

      static object _nfcLibLocker = new object();
      /// <summary>
      /// Volatile, so the unlocked first check sees a true written inside the lock by another
      /// thread.
      /// </summary>
      static volatile bool _isNfcLibInitialized = false;

      /// <summary>
      /// Double-checked locking, so NfcLibInit runs once per process even under concurrent callers.
      /// The flag is set only after the call returns, so an exception leaves it false and the next
      /// caller tries again.
      /// </summary>
      public static void EnsureNfcLibInited()
      {
         if (!_isNfcLibInitialized)
         {
            lock (_nfcLibLocker)
            {
               if (!_isNfcLibInitialized)
               {
                  NfcLibInit();
                  _isNfcLibInitialized = true;
               }
            }
         }
      }

      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_NfcLibInit",
         CharSet = CharSet.Ansi)]
      public static extern void NfcLibInit();


      /// <summary>
      /// The returned handle is used by PutFile and GetFile and is released with
      /// CloseNfcLibSession.
      /// </summary>
      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_OpenNfcLibSession",
         CharSet = CharSet.Ansi)]
      public static extern IntPtr OpenNfcLibSession(string hostname,
                                                    int port,
                                                    string session,
                                                    string service,
                                                    string thumbprint,
                                                    bool useSSL);

      /// <summary>
      /// Paths are passed as raw byte arrays, so the caller chooses their encoding and termination.
      /// The progress callback and its data pointer go through to the native side.
      /// </summary>
      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_PutFile",
         CharSet = CharSet.Ansi)]
      public static extern int PutFile(IntPtr handle,
                                       byte[] srcPath,
                                       byte[] dstPath,
                                       uint flags,
                                       NfcProgressCB progressCB,
                                       IntPtr progressCbData);

      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_GetFile",
         CharSet = CharSet.Ansi)]
      public static extern int GetFile(IntPtr handle,
                                       byte[] srcPath,
                                       byte[] dstPath,
                                       uint flags,
                                       NfcProgressCB progressCB,
                                       IntPtr progressCbData);

      [DllImport("authdCnx.dll",
         EntryPoint = "AuthdCnx_CloseNfcLibSession")]
      public static extern void CloseNfcLibSession(IntPtr handle);

   }

   /// <summary>
   /// Owns one native connection handle for its lifetime. Instances are created only by the static
   /// connect methods, after a non-zero handle is returned.
   /// </summary>
   internal class AuthdCnxStream : System.IO.Stream
   {
      /// <summary>
      /// Set to IntPtr.Zero after Close or after a failed native read or write.
      /// </summary>
      private IntPtr handle;


      private AuthdCnxStream(IntPtr handle)
      {
         this.handle = handle;
      }

      static object _locker = new object();
      /// <summary>
      /// Same volatile double-checked pattern as the NFC library flag, but guarding
      /// AuthdCnx.Initialize.
      /// </summary>
      static volatile bool _isInitialized = false;

      /// <summary>
      /// Initialisation needs the directory taken from Assembly.Location, so it runs lazily on the
      /// first connect and not at type load.
      /// </summary>
      static private void EnsureAuthdInited()
      {
         if (!_isInitialized)
         {
            lock (_locker)
            {
               if (!_isInitialized)
               {
                  System.Reflection.Assembly aAssembly;
                  string appDirectory;
                  aAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                  appDirectory = Path.GetDirectoryName(aAssembly.Location);
                  AuthdCnx.Initialize(appDirectory);
                  _isInitialized = true;
               }
            }
         }
      }

      /// <summary>
      /// Initialises the library first, because the native connect calls are made only after
      /// Initialize. Returns null instead of throwing when no handle is returned.
      /// </summary>
      public static Stream Connect(string hostname, int port, string service, string session)
      {
         EnsureAuthdInited();
         IntPtr handle = AuthdCnx.Connect(hostname, port, service, session);
         if (handle != IntPtr.Zero)
         {
            return new AuthdCnxStream(handle);
         }
         else
         {
            return null;
         }
      }

            public static Stream ConnectThumbprint(string hostname, int port, string service, string session, string thumbprint)
            {
                EnsureAuthdInited();
                IntPtr handle = AuthdCnx.ConnectThumbprint(hostname, port, service, session, thumbprint);
                if (handle != IntPtr.Zero)
                {
                    return new AuthdCnxStream(handle);
                }
                else
                {
                    return null;
                }
            }


      /// <summary>
      /// Same pattern with user name and password in place of a session id. Here the third and
      /// fourth native arguments are the credentials rather than service and session.
      /// </summary>
      public static Stream ConnectUsrPwd(string hostname, int port, string usr, string pwd)
      {
         EnsureAuthdInited();
         IntPtr handle = AuthdCnx.ConnectUsrPwd(hostname, port, usr, pwd);
         if (handle != IntPtr.Zero)
         {
            return new AuthdCnxStream(handle);
         }
         else
         {
            return null;
         }
      }

      /// <summary>
      /// Checks only that offset + count does not pass the buffer end. For example, with a 10-byte
      /// buffer, offset 4 and count 6 pass, while count 7 throws. A negative native result drops
      /// the handle and throws IOException; zero is returned as is.
      /// </summary>
      public override int Read(byte[] buffer, int offset, int count)
      {
         if ((offset + count) > buffer.Length)
         {
            throw new ArgumentException();
         }

         int bytesRead = AuthdCnx.Read(handle, buffer, offset, count);
         if (bytesRead < 0)
         {
            handle = IntPtr.Zero;
            throw new IOException();
         }

         return bytesRead;
      }

      /// <summary>
      /// Same bounds check as Read. The native return value is used only to detect failure, so
      /// nothing here checks for a short write.
      /// </summary>
      public override void Write(byte[] buffer, int offset, int count)
      {
         if ((offset + count) > buffer.Length)
         {
            throw new ArgumentException();
         }

         int ret = AuthdCnx.Write(handle, buffer, offset, count);
         if (ret < 0)
         {
            handle = IntPtr.Zero;
            throw new IOException();
         }
      }

      /// <summary>
      /// The native close runs before base.Close, and the handle is zeroed only afterwards.
      /// </summary>
      public override void Close()
      {
         AuthdCnx.Close(handle);
         base.Close();

         handle = IntPtr.Zero;

      }

      public override bool CanRead
      {
         get
         {
            return true;
         }
      }

      public override bool CanSeek
      {
         get
         {
            return false;
         }
      }

      public override bool CanWrite
      {
         get
         {
            return true;
         }
      }

      /// <summary>
      /// No-op, because Write hands bytes to the native call at once and keeps no managed buffer.
      /// </summary>
      public override void Flush()
      {
      }

      public override long Length
      {
         get
         {
            throw new System.NotSupportedException();
         }
      }

      public override long Position
      {
         get
         {
            throw new System.NotSupportedException();
         }
         set
         {
            throw new System.NotSupportedException();
         }
      }

      public override long Seek(long offset, System.IO.SeekOrigin origin)
      {
         throw new System.NotSupportedException();
      }

      public override void SetLength(long value)
      {
         throw new System.NotSupportedException();
      }

   }
}
