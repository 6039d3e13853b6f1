/*
 * Opens an authenticated byte stream to a remote service through a proxy daemon, either by handing
 * off to the native connection library in AuthdCnxStream or by running a plain-text line protocol
 * over a raw TCP socket. On the plain path, ProxyConnect connects to the host's first IPv4 address
 * and reads a greeting whose three-digit code must be 220. It then sends the SESSION and PROXY
 * commands as CRLF-terminated ASCII lines and reads one more reply, which must carry code 200.
 * ReadLine reads replies one byte at a time and ReceiveReply parses them. Protocol failures give a
 * null stream rather than an exception.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace VirtualInfrastructure.Nfc
{
   public class Authd
   {
      /// <summary>
      /// The command words end in a space because the session id or proxy name is appended directly
      /// after them.
      /// </summary>
      private const string PROXY_COMMAND = "PROXY ";
      private const string SESSION_COMMAND = "SESSION ";
      /// <summary>
      /// Substring searched for anywhere in the greeting line.
      /// </summary>
      private const string SSL_REQUIRED = "SSL Required";

      /// <summary>
      /// Reply code that must follow the SESSION and PROXY commands for the connection to be handed
      /// back.
      /// </summary>
      private const int CONNECT_CODE = 200;
      /// <summary>
      /// Reply code that the server's first line must carry.
      /// </summary>
      private const int HELLO_CODE = 220;

      /// <summary>
      /// Goes straight to the native library, which returns null when it gives no connection
      /// handle.
      /// </summary>
      public static Stream ProxyConnect(string host, int port, string proxy, string sessionId)
      {

         return AuthdCnxStream.Connect(host, port, proxy, sessionId);
      }

      /// <summary>
      /// Connect using thumbprint
      /// </summary>
      public static Stream ProxyConnect(string host, int port, string proxy, string sessionId, string thumbprint)
      {
         // Same as the plain overload, except that the native call also receives the thumbprint;
         // returns null when no handle comes back.
         return AuthdCnxStream.ConnectThumbprint(host, port, proxy, sessionId, thumbprint);
      }

      /// <summary>
      /// With allowSSL true, this matches the first overload. With false, the handshake runs in
      /// managed code over an unencrypted socket, and the returned stream is that socket.
      /// </summary>
      public static Stream ProxyConnect(string host, int port, string proxy, string sessionId, bool allowSSL)
      {
         if (allowSSL)
         {
            return AuthdCnxStream.Connect(host, port, proxy, sessionId);
         }

         Stream stream = ConnectToHost(host, port);
         if (stream == null)
         {
            return null;
         }

         {
            int code;
            string msg;
            // Read HELLO code
            if (ReceiveReply(stream, out code, out msg) == false)
            {
               return null;
            }

            // Verify reply
            if (code != HELLO_CODE)
            {
               return null;
            }
            
            // Checks whether the greeting says SSL is required, which the plain-text path is
            // asserted never to meet.
            bool sslRequired = msg.IndexOf(SSL_REQUIRED) >= 0;
            Console.WriteLine(msg);

            NfcDefs.VpxDebug.Assert(false == sslRequired);
         }
         // Send SESSION command
         SendMsg(stream, SESSION_COMMAND + sessionId);

         // Send PROXY command
         SendMsg(stream, PROXY_COMMAND + proxy);

         {
            int code;
            string msg;
            // Read connect status code
            if (ReceiveReply(stream, out code, out msg) == false)
            {
               // Closing here releases the socket, because the caller gets null and has no stream
               // to close.
               stream.Close();
               return null;
            }

            Console.WriteLine(msg);
            // Verify reply
            if (code != CONNECT_CODE)
            {
               stream.Close();
               return null;
            }
         }

         return stream;
      }

      /// <summary>
      /// Appends CRLF and encodes as ASCII; for example, "SESSION abc" goes out as 13 bytes.
      /// Characters outside ASCII are sent as '?' by the ASCII encoder.
      /// </summary>
      static void SendMsg(Stream ns, string msg)
      {
         Byte[] msgBytes;

         msgBytes = System.Text.Encoding.ASCII.GetBytes(msg + "\r\n");
         ns.Write(msgBytes, 0, msgBytes.Length);
      }

      /// <summary>
      /// Uses only the first resolved IPv4 address. Returns null if the name resolves to no IPv4 address.
      /// </summary>
      static Stream ConnectToHost(string host, int port)
      {
         // Resolution may yield IPv6 addresses too, so the list is filtered to match this IPv4
         // socket.
         Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
         IPHostEntry hostEntry = Dns.GetHostEntry(host);
         IPAddress[] addresses = Array.FindAll(hostEntry.AddressList,
                                               a => a.AddressFamily == AddressFamily.InterNetwork);
         if (addresses.Length == 0)
         {
            return null;
         }
         IPEndPoint endpoint = new IPEndPoint(addresses[0], port);
         s.Connect(endpoint);
         if (s.Connected == false)
         {
            return null;
         }

         // ownsSocket is true, so closing the returned stream also closes the socket.
         return new NetworkStream(s, true);
      }

      /// <summary>
      /// The code is the first three characters and msg keeps the whole line; for example, "220
      /// ready" gives code 220 and msg "220 ready". End of stream, a line shorter than three
      /// characters or a non-numeric prefix gives false, code -1 and msg null.
      /// </summary>
      static bool ReceiveReply(Stream ns, out int code, out string msg)
      {
         msg = ReadLine(ns);
         // Extract reply code
         if (msg == null ||
             msg.Length < 3 ||
             Int32.TryParse(msg.Substring(0, 3), out code) == false)
         {
            code = -1;
            msg = null;
            return false;
         }

         return true;
      }

      /// <summary>
      /// Reads byte by byte so that nothing past the newline is consumed, which leaves later data
      /// on the stream for its next reader. Returns null at end of stream before a newline. It also
      /// returns null after 1024 bytes without one, and CR bytes count toward that limit.
      /// </summary>
      static string ReadLine(Stream ns)
      {
         StringBuilder sb = new StringBuilder();
         for (int i = 0; i < 1024; ++i)
         {
            int c = ns.ReadByte();
            if (c < 0)
            {
               // End of stream reached
               return null;
            }
            else if (c == '\n')
            {
               // End of line
               return sb.ToString();
            }
            else if (c == '\r')
            {
               // Skip \r
            }
            else
            {
               // Each byte becomes the char with the same numeric value, with no multi-byte
               // decoding.
               sb.Append((char)c);
            }
         }
         // line too long
         return null;
      }
   }

}
