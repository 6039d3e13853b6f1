// Stands in for VpxClient.SSPI, the client side of Windows SSPI (not on these machines). Written
// from the callers in src/. The token it makes names the user the process runs as; the stand-in
// server's LoginBySSPI accepts such a token (base64 of "sspi:" and the user name).
using System;
using System.Text;

namespace VpxClient.SSPI
{
   public class Credential
   {
      /// <summary>
      /// The security package that makes the tokens.
      /// </summary>
      public enum Package
      {
         Negotiate,
         Kerberos,
         NTLM
      }
   }

   /// <summary>
   /// The credentials of the user the process runs as.
   /// </summary>
   public class ClientCredential
   {
      public ClientCredential(Credential.Package package)
      {
         Package = package;
         UserName = Environment.UserName;
      }

      public Credential.Package Package { get; private set; }

      public string UserName { get; private set; }
   }

   /// <summary>
   /// One client side of a handshake: Token is the next token to send, null when the client has
   /// nothing more to send.
   /// </summary>
   public class ClientContext
   {
      [Flags]
      public enum ContextAttributeFlags
      {
         None = 0
      }

      private const string TOKEN_PREFIX = "sspi:";

      public ClientContext(ClientCredential credential, string serverPrincipal, ContextAttributeFlags flags)
      {
         if (credential == null)
         {
            throw new ArgumentNullException("credential");
         }
         if (string.IsNullOrEmpty(credential.UserName))
         {
            throw new SSPIException("No user to make a security token for");
         }
         if (credential.Package == Credential.Package.Negotiate && string.IsNullOrEmpty(serverPrincipal))
         {
            throw new SSPIException("Negotiate needs the server's principal name");
         }
         Token = Encoding.UTF8.GetBytes(TOKEN_PREFIX + credential.UserName);
      }

      public byte[] Token { get; private set; }

      /// <summary>
      /// Continues the handshake with the server's token. The first token is the whole of this
      /// handshake, so a further server token leaves nothing to answer with.
      /// </summary>
      public void Initialize(byte[] serverToken)
      {
         if (serverToken == null)
         {
            throw new ArgumentNullException("serverToken");
         }
         Token = null;
      }
   }

   public class SSPIException : Exception
   {
      public SSPIException(string message) : base(message)
      {
      }
   }
}
