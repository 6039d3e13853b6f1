using System;
using System.Net;

namespace VirtualInfrastructure.Utils
{
   public static class WebRequestPatch
   {
      /// <summary>
      /// Makes the request for a URI. HTTP requests are made without the "Expect: 100-continue"
      /// round trip, so a body is sent straight after the headers.
      /// </summary>
      public static WebRequest Create(Uri uri)
      {
         WebRequest request = WebRequest.Create(uri);
         HttpWebRequest http = request as HttpWebRequest;
         if (http != null)
            http.ServicePoint.Expect100Continue = false;
         return request;
      }
   }
}
