using System;

namespace VirtualInfrastructure.Utils.Security
{
   public static class AuthUtil
   {
      /// <summary>
      /// The service principal name for a server: "serviceClass/host" (default class "host").
      /// A given name that already has a "/" is used as it is.
      /// </summary>
      public static string CreateServiceSPN(Uri url, string spn)
      {
         if (!string.IsNullOrEmpty(spn) && spn.IndexOf('/') >= 0)
            return spn;
         string serviceClass = string.IsNullOrEmpty(spn) ? "host" : spn;
         return serviceClass + "/" + url.Host;
      }
   }
}
