/*
 * Wraps one native NFC library session for copying files to and from a server. The constructor
 * initializes the library and logs in. Each transfer passes the session handle and NUL-terminated
 * UTF-8 paths to the native calls. CloseSession or Dispose releases the handle once.
 */
using System.Text;
using VirtualInfrastructure;
using System;

namespace VirtualInfrastructure.Nfc
{
 public class NfcLibClient : IDisposable
    {
    private const uint NFC_NEW = 16;
    private IntPtr mNfcSession = IntPtr.Zero;

   public NfcLibClient(string host, int port, string service, string session, string thumbprint)
   {
      AuthdCnx.EnsureNfcLibInited();
      // A zero handle means login failed, and the constructor throws instead of returning an
      // unusable object.
      mNfcSession = AuthdCnx.OpenNfcLibSession(host, port, session, service, thumbprint, true);
      if (mNfcSession == IntPtr.Zero)
         throw new NfcFormatException("Failed to log into NFC server");
      }

      public bool UploadFile(string srcLocalPath, string dstRemotePath, NfcProgressCB progressCallback)
      {
	 AuthdCnx.EnsureNfcLibInited();
	 // The native call's result counts as success only when it is positive.
	 return AuthdCnx.PutFile(mNfcSession, encodeStringUTF8(srcLocalPath), encodeStringUTF8(dstRemotePath), NFC_NEW, progressCallback, System.IntPtr.Zero) > 0; 
      }

      public bool DownloadFile(string sourceRemotePath, string localDestPath, NfcProgressCB progressCallback)
      {
	 AuthdCnx.EnsureNfcLibInited();
	 return AuthdCnx.GetFile(mNfcSession, encodeStringUTF8(sourceRemotePath), encodeStringUTF8(localDestPath), NFC_NEW, progressCallback, System.IntPtr.Zero) > 0;
      }

      /// <summary>
      /// The native side expects C-style strings, so the UTF-8 bytes are copied into an array one
      /// byte longer whose last byte is zero.
      /// </summary>
      private static byte[] encodeStringUTF8(string s)
      {
	 byte[] tmp = System.Text.Encoding.UTF8.GetBytes(s);
	 byte[] ret = new byte[tmp.Length+1];
	 System.Array.Copy(tmp, ret, tmp.Length);
	 ret[tmp.Length] = 0; // terminating NUL character
	 return ret;
      }

      public void CloseSession()
      {
	 // Resetting the handle makes repeated calls, including the one through Dispose, do nothing.
	 if(mNfcSession != IntPtr.Zero)
	 {
	    AuthdCnx.CloseNfcLibSession(mNfcSession);
	    mNfcSession = IntPtr.Zero;
	 }
      }
      public void Dispose()
      {
	 CloseSession();
      }
   }
}
