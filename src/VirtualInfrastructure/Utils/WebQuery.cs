using System;
using System.IO;
using System.Net;
using System.Drawing;
using VirtualInfrastructure.Localization;

namespace VirtualInfrastructure.Utils
{
   public static class WebQuery
   {
      /// <summary>
      /// Buffer size used for every chunked read below; 0x1000 is 4096 bytes per read.
      /// </summary>
      const int DOWNLOAD_FUFFER_SIZE = 0x1000;

      const string DEFAULT_USER_AGENT = "EvteTo VI Client/4.0.0";


      #region Query members
      /// <summary>
      /// A null timeout leaves the matching WebDownload default untouched, so callers pass null to
      /// keep it.
      /// </summary>
      static void ApplyTimeouts(WebDownload dl, int? connectTimeoutSecs, int? readTimeoutSecs)
      {
         if (connectTimeoutSecs.HasValue == true)
            dl.ConnetionTimeoutSecs = connectTimeoutSecs.Value;
         if (readTimeoutSecs.HasValue == true)
            dl.ReadWriteTimeoutSecs = readTimeoutSecs.Value;
      }

      /// <summary>
      /// Tries to download a file from either http or local folder, if no
      /// network activity is detected for more than readTimeoutSecs seconds 
      /// the operation is aborted
      /// </summary>
      public static void DownloadFile(string url, string targetPath, int? connectTimeoutSecs, int? readTimeoutSecs)
      {
         if (string.IsNullOrEmpty(url))
            return;

         byte[] buff = new byte[DOWNLOAD_FUFFER_SIZE];

         // FileMode.Create truncates any existing file before the request is made, so a failed or
         // empty download still leaves an empty file behind.
         using (FileStream fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
         {
            using (WebDownload dl = new WebDownload(url))
            {
               try
               {
                  ApplyTimeouts(dl, connectTimeoutSecs, readTimeoutSecs);
                  dl.Request.UserAgent = DEFAULT_USER_AGENT;

                  WebResponse rsp = dl.Response;
                  Stream strm = dl.ResponseStream;

                  // A missing response or stream returns silently, leaving the target file created
                  // but empty.
                  if (rsp == null || strm == null)
                     return;

                  //Transfer file..
                  int bytesRead = 0;
                  // Read returns 0 only at end of stream, so the loop copies until the server
                  // closes the body; each write uses bytesRead, not the buffer length, because the
                  // last chunk is usually partial.
                  while ((bytesRead = strm.Read(buff, 0, DOWNLOAD_FUFFER_SIZE)) > 0)
                  {
                     fs.Write(buff, 0, bytesRead);
                  }
               }
               catch (WebException exception)
               {
                  // This always throws, so a WebException leaves here as a new WebException with a
                  // localized message and the original as inner exception.
                  LocalizeWebException(exception);
               }
            }
         }
      }

      /// <summary>
      /// Downloads an image form the specified url (either local files system or
      /// network) if the url is not valid or the image cannot be downloaded 
      /// it return null
      /// </summary>
      public static Image GetHttpImage(string url)
      {
         if (string.IsNullOrEmpty(url))
            return null;

         Image webImg = null;
         // Unlike the other queries, no timeout is applied here, so WebDownload defaults are used.
         using (WebDownload dl = new WebDownload(url))
         {
            dl.Request.UserAgent = DEFAULT_USER_AGENT;
            // Any exception, not only WebException, is logged and swallowed, so callers only ever
            // see null on failure.
            try
            {
               Stream strm = dl.ResponseStream;
               if (strm == null)
                  return null;

               // The body is copied into a memory stream that stays with the image, so the image
               // remains usable after the WebDownload is disposed.
               MemoryStream ms = new MemoryStream();
               strm.CopyTo(ms, DOWNLOAD_FUFFER_SIZE);
               ms.Position = 0;
               webImg = Image.FromStream(ms);
            }
            catch (Exception e)
            {
               //There can be many exceptions duering image download operation
               //just log and return null;
               Log.Trace("Exception while downloading image from : " + url, e); 
            }
         }

         return webImg;
      }

      /// <summary>
      /// Makes an http request to the specified URI and returns the response as bytes array; if the 
      /// request do not succeed in the timeout period null is returned.
      /// </summary>
      public static byte[] RequestBytes(string url, int? timeoutSecs)
      {
         if (string.IsNullOrEmpty(url))
            return null;

         // No try block here: network exceptions escape unlocalized, unlike DownloadFile and
         // Request.
         using (WebDownload dl = new WebDownload(url))
         {
            dl.Request.UserAgent = DEFAULT_USER_AGENT;
            // Only the connect timeout is set from timeoutSecs; the read timeout keeps its
            // default.
            if (timeoutSecs.HasValue == true)
               dl.ConnetionTimeoutSecs = timeoutSecs.Value;

            WebResponse rsp = dl.Response;
            Stream strm = dl.ResponseStream;
            if (rsp == null || strm == null)
               return null;

            using (MemoryStream result = new MemoryStream())
            {
               byte[] buff = new byte[DOWNLOAD_FUFFER_SIZE];
               int bytesRead = 0;

               while ((bytesRead = strm.Read(buff, 0, DOWNLOAD_FUFFER_SIZE)) > 0)
               {
                  result.Write(buff, 0, bytesRead);
               }

               // An empty response body gives an empty array, not null; null means no response or
               // stream.
               return result.ToArray();
            }
         }
      }

      /// <summary>
      ///  Makes an http request to the specifed URI and returns the response as a string
      /// </summary>
      public static string Request(string url, int? timeoutSecs)
      {
         if (string.IsNullOrEmpty(url))
            return null;

         // Stays null when no stream is returned, and that null is still logged and returned.
         string result = null;

         using (WebDownload dl = new WebDownload(url))
         {
            try
            {
               dl.Request.UserAgent = DEFAULT_USER_AGENT;
               if (timeoutSecs.HasValue == true)
                  dl.ConnetionTimeoutSecs = timeoutSecs.Value;

               Stream strm = dl.ResponseStream;
               if (strm != null)
               {
                  using (StreamReader reader = new StreamReader(strm))
                  {
                     result = reader.ReadToEnd();
                  }
               }
            }
            catch (WebException exception)
            {
               // Throws, so the logging below runs only on success or when no stream came back.
               LocalizeWebException(exception);
            }

            //Log operation information...
            LogHttpResponse(url, result);

            return result;
         }
      }
      #endregion

      #region Utilities
      // check whether two host name (or IP address strings) represents an equal host
      public static bool AreSameHosts(string hostId1, string hostId2)
      {
         // Exact, case-sensitive string match short-circuits without any DNS lookup; two nulls
         // also count as the same host.
         if (hostId1 == hostId2)
            return true;

         // Each id is first resolved to its canonical host name and then to all its addresses, so
         // a name and an IP literal of the same machine can match. DNS failures throw
         // SocketException to the caller.
         IPAddress[] addr1 = Dns.GetHostAddresses(Dns.GetHostEntry(hostId1).HostName);
         IPAddress[] addr2 = Dns.GetHostAddresses(Dns.GetHostEntry(hostId2).HostName);

         // Any single shared address counts as the same host; the nested loop is O(n*m) over
         // usually short lists.
         foreach (IPAddress ipAddr1 in addr1)
         {
            foreach (IPAddress ipAddr2 in addr2)
            {
               if (ipAddr1.Equals(ipAddr2) == true)
                  return true;
            }
         }

         return false;
      }

      /// <summary>
      /// Logs the specifid url and response datain the logger
      /// </summary>
      static void LogHttpResponse(string url, string response)
      {
         // A null response is logged as "(null)" so it can be told apart from an empty body.
         string msg = string.Format("Fetched {0}:\n{1}\n", url, response ?? "(null)");
         Log.Trace(msg, Log.TraceType.HttpInOut);
      }

      /// <summary>
      /// Rethrows this exception with a localized message
      /// </summary>
      static void LocalizeWebException(WebException exception)
      {
         string msg = ExceptionLocalizer.ToRequestFailedString(exception);
         throw new WebException(msg, exception);
      }

      #endregion
   }
}
