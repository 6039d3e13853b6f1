/*
 * Reads a response's content length, falling back to the Content-Length header when the
 * ContentLength property reports -1 for unknown.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using VmomiSupport;

namespace VirtualInfrastructure.Utils
{
   public static class WebAnswer
   {
      public static long GetContentLenght(WebResponse response)
      {
         long contentLength = response.ContentLength;
         if (contentLength == -1)//If content length isn't known. Do our best to find it.
         {
            string contentLengthFromHeaders = response.Headers["Content-Length"];
            if (!string.IsNullOrEmpty(contentLengthFromHeaders))
            {
               // A missing or empty header leaves -1; non-numeric header text makes long.Parse
               // throw.
               contentLength = long.Parse(contentLengthFromHeaders);
            }
         }
         return contentLength;
      }     
   }
}
