using System;
using System.Net;
using System.Threading;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Where to connect: the server URL, an optional proxy and, to attach to an existing
   /// session, its cookie.
   /// </summary>
   public interface ConnectionSpec
   {
      IWebProxy Proxy { get; set; }
      Uri Url { get; set; }
      Cookie Cookie { get; set; }
   }

   /// <summary>
   /// What a service knows of its connection once it is made.
   /// </summary>
   public interface ConnectionInfo : ConnectionSpec
   {
      string UserName { get; }
      string Locale { get; }
   }

   /// <summary>
   /// A connection spec with the credentials to log in with.
   /// </summary>
   public interface LoginSpec : ConnectionInfo
   {
      new string UserName { get; set; }
      string Password { get; set; }
      new string Locale { get; set; }
      [Optional] SynchronizationContext SyncContext { get; set; }
      bool UsePassthroughAuth { get; set; }
   }
}
