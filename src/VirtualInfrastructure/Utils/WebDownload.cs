using System;
using System.IO;
using System.Net;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// One GET of a URL (http, https or a local file). The request is made when the response
   /// or its stream is first asked for; disposing closes both.
   /// </summary>
   public class WebDownload : IDisposable
   {
      private readonly WebRequest _request;
      private WebResponse _response;
      private Stream _responseStream;

      public WebDownload(string url) : this(new Uri(url))
      {
      }

      public WebDownload(Uri uri)
      {
         _request = WebRequestPatch.Create(uri);
      }

      /// <summary>The HTTP request, to set it up before the response is asked for; null for a
      /// URL that is not http or https.</summary>
      public HttpWebRequest Request
      {
         get { return _request as HttpWebRequest; }
      }

      /// <summary>Seconds to wait for the response (the request's Timeout).</summary>
      public int ConnetionTimeoutSecs
      {
         get { return _request.Timeout / 1000; }
         set { _request.Timeout = value * 1000; }
      }

      /// <summary>Seconds to wait for each read or write of the body (HTTP only).</summary>
      public int ReadWriteTimeoutSecs
      {
         get { return Request == null ? 0 : Request.ReadWriteTimeout / 1000; }
         set
         {
            if (Request != null)
               Request.ReadWriteTimeout = value * 1000;
         }
      }

      /// <summary>The response; the request is made on first use. Throws WebException.</summary>
      public WebResponse Response
      {
         get { return GetResponse(); }
      }

      /// <summary>The body of the response; the request is made on first use.</summary>
      public Stream ResponseStream
      {
         get
         {
            if (_responseStream == null)
            {
               WebResponse response = GetResponse();
               if (response != null)
                  _responseStream = response.GetResponseStream();
            }
            return _responseStream;
         }
      }

      /// <summary>Makes the request (once) and gives its response. Throws WebException.</summary>
      public WebResponse GetResponse()
      {
         if (_response == null)
            _response = _request.GetResponse();
         return _response;
      }

      public void Dispose()
      {
         if (_responseStream != null)
         {
            _responseStream.Dispose();
            _responseStream = null;
         }
         if (_response != null)
         {
            _response.Close();
            _response = null;
         }
      }
   }
}
