/*
 * Holds the per-call SOAP state and sends a serialized SOAP request as an asynchronous HTTP POST.
 * MethodInvocationSoapImpl carries an Info block (request bytes, response text, headers, timer,
 * completion signal) that SoapTimer and SoapWebRequest both read and write. SoapWebRequest moves
 * through a chain of callbacks: BeginInvoke, OnGetRequestStream, OnWrite, OnGetResponse and
 * finally OnRequestCompleted, which calls Completed. A failure at any step is stored in the
 * invocation's Error and jumps straight to OnRequestCompleted. Before BeginInvoke the caller must
 * set MethodInvocation, SoapInfo.Timer, SoapInfo.SoapRequest, Proxy, ConnectionGroupName, Cookies
 * and Completed.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VirtualInfrastructure.Utils;
using System.Xml;
using Vmomi.Core;

namespace VirtualInfrastructure.Soap
{
   /// <summary>
   /// Adds an invocation number and a SOAP Info block to the base invocation, and raises the Info
   /// signal when the asynchronous call completes.
   /// </summary>
   internal class MethodInvocationSoapImpl : MethodInvocationImpl
   {
      #region InvocationNumber
      /// <summary>
      /// Set only by the constructor; SoapTimer and the empty-response header dump use it to tag
      /// their log lines.
      /// </summary>
      private uint _invocationNumber;
      public uint InvocationNumber
      {
         get { return _invocationNumber; }
      }
      #endregion

      #region SOAP-specific
      /// <summary>
      /// Captures information specific to SOAP based method invocation
      /// </summary>
      public Info SoapInfo = new Info();

      /// <summary>
      /// Captures soap specific information related to a method invocation
      /// </summary>
      internal class Info
      {
         #region Signal
         /// <summary>
         /// Signal is set when the method is completed
         /// </summary>
         private ManualResetEvent _signal;
         public ManualResetEvent Signal { get { return _signal; } }
         /// <summary>
         /// Replaces any existing event with a new unsignaled one, so waiters must fetch Signal
         /// after this call.
         /// </summary>
         public void CreateSignal()
         {
            _signal = new ManualResetEvent(false);
         }
         /// <summary>
         /// Sets the event and then drops the reference, so a second call does nothing and Signal
         /// returns null afterwards.
         /// </summary>
         public void RaiseSignal()
         {
            if (_signal != null)
            {
               _signal.Set();
               _signal = null;
            }
         }
         #endregion

         #region RequestLogState
         public enum DumpLogState
         {
            None,
            Suppressed,
            Logged
         }
         // Was the request (method info, serialized bytes) logged
         public DumpLogState RequestLogState = DumpLogState.None;
         #endregion

         #region SoapMethodName
         /// <summary>
         /// In a proxy call, MethodInvocation.MethodName returns the 
         /// method name on the proxy instead of the name of the 
         /// invoked method. This is to save a costly invokation path
         /// lookup on the proxy method.
         /// This field stores the name of the soap method
         /// </summary>
         public string SoapMethodName;
         #endregion

         #region Timer
         /// <summary>
         /// Time used by all layers of the invocation stack
         /// </summary>
         public SoapTimer Timer;
         #endregion

         #region SoapRequest, SoapResponse
         /// <summary>
         /// SoapRequest holds the serialized bytes; CreateWebRequest requires it and uses its
         /// length as ContentLength. SoapResponse holds the whole response body as text, filled by
         /// HandleResponse.
         /// </summary>
         public byte[] SoapRequest;
         public string SoapResponse;
         #endregion

         #region HasConversionErrors
         /// <summary>
         /// Were there conversion errors in serialiation
         /// of any argument
         /// </summary>
         public bool HasConversionErrors;
         #endregion

         #region AssertText
         /// <summary>
         /// Contains the assert from the server
         /// </summary>
         public string AssertText;
         #endregion

         #region Headers
         /// <summary>
         /// When not null, SoapTimer's start log line shows each entry as [key:innertext].
         /// </summary>
         public Dictionary<string, XmlNode> Headers;
         #endregion
      }
      #endregion

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="invocationNumber"></param>
      public MethodInvocationSoapImpl(uint invocationNumber)
      {
         _invocationNumber = invocationNumber;
      }

      /// <summary>
      /// Cancel this operation
      /// </summary>
      public override void Cancel()
      {
         base.Cancel();
      }

      /// <summary>
      /// Raise signal when async completes
      /// </summary>
      protected override void OnAsyncCompleted()
      {
         // SoapInfo is a public field and may be null; the signal is raised before the base
         // completion logic runs.
         if (SoapInfo != null)
         {
            SoapInfo.RaiseSignal();
         }
         base.OnAsyncCompleted();
      }
   }

   /// <summary>
   /// SoapTimer is used for transport invocation time measurement
   /// It starts with the beginning of the transport processing
   /// (at the point where the stack/frame wrapper is used) and 
   /// ends when the Invocation is completed at the end of the 
   /// stack/frame. 
   /// </summary>
   internal class SoapTimer
   {
      /// <summary>
      /// Records the shared stopwatch but does not mark time; MarkTime must run before the first
      /// AddTo call, or the first delta counts from the stopwatch's start. With header a whose node
      /// text is x and tag t, the start line ends with "[a:x][t]".
      /// </summary>
      public SoapTimer(SoapServiceWrapper ssw, MethodInvocationSoapImpl mi, Stopwatch sw,
         IList<string> tags)
      {
         _mi = mi;
         _log = ssw.Log;
         _sw = sw;
         StringBuilder sb = new StringBuilder();
         IFormatProvider formatter = CultureInfo.InvariantCulture;
         string methodName = FormatMethodName(mi);
         if (mi.SoapInfo.Headers != null)
         {
            foreach (KeyValuePair<string, XmlNode> keyval in mi.SoapInfo.Headers)
            {
               sb.AppendFormat("[{0}:{1}]", keyval.Key, keyval.Value.InnerText);
            }
         }
         if (tags != null && tags.Count > 0)
         {
            foreach (string s in tags)
            {
               sb.AppendFormat("[{0}]", s);
            }
         }

         _log.Trace(string.Format(formatter, "Invoke {0} Start {1} on {2}. {3}",
            InvocationNumber, methodName, mi.Target, sb), "SoapTran");
      }

      #region SoapInfo - SoapMethodInvocation maintains transport(Soap) related info
      private MethodInvocationSoapImpl.Info SoapInfo
      {
         get { return _mi.SoapInfo; }
      }
      #endregion

      #region InvocationNumber
      public uint InvocationNumber
      {
         get { return _mi.InvocationNumber; }
      }
      #endregion

      #region MarkTime, AddToSerialization, IncInvokeTranTime
      /// <summary>
      /// Sets the reference point that the next Elapsed read measures from.
      /// </summary>
      public void MarkTime()
      {
         _marker = _sw.ElapsedMilliseconds;
      }
      /// <summary>
      /// Returns the time since the last mark and moves the mark to now, so consecutive phases
      /// never overlap. Example: mark at 100 ms, AddToSerialization at 140 adds 40, AddToInvoke at
      /// 390 adds 250.
      /// </summary>
      private long Elapsed
      {
         get
         {
            long now = _sw.ElapsedMilliseconds;
            long delta = now - _marker;
            _marker = now;
            return delta;
         }
      }
      public void AddToSerialization()
      {
         _serialTime += this.Elapsed;
      }
      /// <summary>
      /// SoapWebRequest marks time in BeginInvoke and calls this in OnRequestCompleted, so the
      /// invoke figure spans the whole HTTP round trip, including failures.
      /// </summary>
      public void AddToInvoke()
      {
         _invokeTime += this.Elapsed;
      }
      #endregion


      #region Log - logs information
      /// <summary>
      /// Log serialzed time, server time and the methodinvocation object
      /// </summary>
      /// <param name="tags"></param>
      public void Log(IList<string> tags, bool suppressError, bool noStack)
      {
         // The stack trace is taken now, outside the delegate; noStack leaves it null, so no trace
         // is written or passed to the logger.
         StackTrace stackTrace = noStack ? null : _mi.StackTrace;
         LogMessage lm = new LogMessage(delegate(TextWriter tw)
         {
            IFormatProvider nfi = CultureInfo.InvariantCulture;
            string methodName = FormatMethodName(_mi);

            // Totals are kept in milliseconds and printed as seconds: 40 ms gives Serial:0.040 and
            // 250 ms gives Server:000.250.
            tw.Write("Invoke {0} Finish {1} on {2} - Serial:{3:0.000}, Server:{4:000.000}",
               InvocationNumber, methodName, _mi.Target,
               (_serialTime / 1000.0), (_invokeTime / 1000.0));

            if (tags != null && tags.Count > 0)
            {
               foreach (string tag in tags)
               {
                  tw.Write(" [{0}]", tag);
               }
            }

            tw.WriteLine();   // end the log line

            // If there is an error, no stack is written into the message. A suppressed error adds
            // only a one-line note; an unsuppressed one goes to the logger along with the stack
            // below.
            if (_mi.Error != null)
            {
               if (suppressError)
               {
                  tw.WriteLine("Suppressed: {0}: {1}", _mi.GetType().FullName, _mi.Error.Message);
               }
            }
            else
            {
               if (stackTrace != null)
               {
                  Utils.Log.WriteStackTrace(tw, stackTrace, true);
               }
            }
         });

         if (_mi.Error != null && !suppressError)
         {
            _log.Trace(lm.ToString(), stackTrace, _mi.Error, "SoapTran");
         }
         else
         {
            _log.Trace(lm.ToString(), "SoapTran");
         }

         // The request and response size line is written only when Profile tracing is enabled.
         if (Utils.Log.Enabled.HasFlag(Utils.Log.TraceType.Profile))
         {
            WriteTextDelegate dataLogger = delegate(TextWriter tw)
            {
               tw.Write("Invoke {0} Data Profiling", InvocationNumber);
               if (SoapInfo.SoapRequest != null)
               {
                  tw.Write(" - Request Bytes: {0} ", SoapInfo.SoapRequest.Length);
               }
               if (!string.IsNullOrEmpty(SoapInfo.SoapResponse))
               {
                  tw.Write(" - Response Length: {0} ", SoapInfo.SoapResponse.Length);
               }
               tw.WriteLine();
            };
            LogMessage dataInfo = new LogMessage(dataLogger);
            _log.Trace(dataInfo.ToString(), "SoapTran", Utils.Log.TraceType.Profile);
         }
      }
      #endregion

      #region FormatMethodName - string formatter for method invocation
      /// <summary>
      /// A RetrieveContents call with exactly one filter spec, one object, one property spec and
      /// one path is shown as "RetrieveContents(obj::path)". Every other call shows only the
      /// reflected method name.
      /// </summary>
      private static string FormatMethodName(MethodInvocation mi)
      {
         if (mi.MethodName == VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.RetrieveContents
             && mi.Args.Length == 1)
         {
            PropertyCollector.FilterSpecArray filterSpecArray = mi.Args[0] as PropertyCollector.FilterSpecArray;
            if (filterSpecArray != null
               && ((ArrayObject)filterSpecArray).Count == 1
               && ((ArrayObject)filterSpecArray[0].ObjectSet).Count == 1
               && ((ArrayObject)filterSpecArray[0].PropSet).Count == 1
               && ((ArrayObject)filterSpecArray[0].PropSet[0].PathSet).Count == 1)
            {
               return string.Format("{0}({1}::{2})", mi.MethodName,
                  filterSpecArray[0].ObjectSet[0].Obj,
                  filterSpecArray[0].PropSet[0].PathSet[0]);
            }
         }

         return mi.MethodName.MethodInfo.Name;
      }
      #endregion

      #region fields
      private Stopwatch _sw;
      private long _marker, _serialTime, _invokeTime;
      private MethodInvocationSoapImpl _mi;
      private Logger _log;
      #endregion fields
   }


   /// <summary>
   /// Encapsulate processing of a single soap request
   /// </summary>
   internal class SoapWebRequest
   {
      /// <summary>
      /// _wr is created by CreateWebRequest. _response lives until OnRequestCompleted disposes it.
      /// _requestStream is closed once the body is written.
      /// </summary>
      private MethodInvocationSoapImpl _mi;
      private HttpWebRequest _wr;
      private WebResponse _response;
      private Stream _requestStream;

      /// <summary>
      /// 
      /// </summary>
      public SoapWebRequest()
      {
      }

      /// <summary>
      /// Must be set before any other member is used, because SoapInfo and Log both dereference it.
      /// </summary>
      public MethodInvocationSoapImpl MethodInvocation
      {
         get { return _mi; }
         set { _mi = value; }
      }

      private MethodInvocationSoapImpl.Info SoapInfo
      {
         get { return _mi.SoapInfo; }
      }

      /// <summary>
      /// CreateWebRequest rejects a null Proxy, ConnectionGroupName or Cookies; Url, KeepAlive and
      /// SoapAction are not checked.
      /// </summary>
      public Uri Url;
      public bool KeepAlive;
      public System.Net.IWebProxy Proxy;
      public string ConnectionGroupName;
      public CookieContainer Cookies;
      public AsyncRequestCompleted Completed;
      public string SoapAction;
      public Logger Log
      {
         get
         {
            return _mi.Target.Service.Log;
         }
      }

      /// <summary>
      /// A missing Completed is thrown to the caller. Any later failure is stored in Error and
      /// reported through Completed instead. A negative timeout starts no timer.
      /// </summary>
      public void BeginInvoke(int timeout)
      {
         if (Completed == null)
         {
            throw new ArgumentException("Argument is required", "Completed");
         }

         try
         {
            _mi.CancelOccured += OnCancelOccured;
            SoapInfo.Timer.MarkTime();
            CreateWebRequest(timeout);
            if (timeout >= 0)
            {
               // The period is Infinite, so the timer fires at most once, timeout milliseconds
               // after the request starts.
               _timer = new Timer(OnTimeout, null, timeout, Timeout.Infinite);
            }
            _wr.BeginGetRequestStream(OnGetRequestStream, null);
         }
         catch (Exception ex)
         {
            _mi.Error = ex;
            OnRequestCompleted(ex);
         }
      }

      /// <summary>
      /// Set from callback threads and read by the timer and cancel handlers, so an abort is only
      /// attempted while the request is still running.
      /// </summary>
      bool _completed, _timeOut;

      private void OnTimeout(object obj)
      {
         if (!_completed)
         {
            _timeOut = true;
            // Aborting makes the pending End call throw, so the normal completion path runs.
            // _timeOut lets DisposeTimer turn the resulting error into a timeout error.
            _wr.Abort();
         }
      }

      private void OnCancelOccured()
      {
         if (!_completed)
         {
            _wr.Abort();
         }
      }

      private void CreateWebRequest(int timeout)
      {
         if (SoapInfo.SoapRequest == null)
         {
            throw new ArgumentException("Argument is required", "MethodInvocation.SoapRequest");
         }
         if (Proxy == null)
         {
            throw new ArgumentException("Argument is required", "Proxy");
         }
         if (ConnectionGroupName == null)
         {
            throw new ArgumentException("Argument is required", "ConnectionGroupName");
         }
         if (Cookies == null)
         {
            throw new ArgumentException("Argument is required", "Cookies");
         }

         _wr = WebRequestPatch.Create(Url) as HttpWebRequest;
         _wr.Proxy = Proxy;
         _wr.UserAgent = "EvteTo VI Client/4.0.0";
         _wr.ContentType = "text/xml; charset=\"utf-8\"";
         _wr.KeepAlive = this.KeepAlive;
         // Turns off Nagle on the shared service point, so small SOAP posts are sent without
         // delay; this affects every request using that point.
         _wr.ServicePoint.UseNagleAlgorithm = false;
         _wr.Method = "POST";
         // The action is wrapped in double quotes: urn:x is sent as "urn:x".
         _wr.Headers.Add("SOAPAction", "\"" + this.SoapAction + "\"");
         _wr.Timeout = timeout;
         _wr.ConnectionGroupName = ConnectionGroupName;
         // The length must match the bytes written in OnGetRequestStream, which writes the whole
         // SoapRequest array.
         _wr.ContentLength = SoapInfo.SoapRequest.Length;
         _wr.CookieContainer = Cookies;
      }

      private void OnGetRequestStream(IAsyncResult result)
      {
         try
         {
            _requestStream = _wr.EndGetRequestStream(result);
            _requestStream.BeginWrite(SoapInfo.SoapRequest, 0, SoapInfo.SoapRequest.Length, OnWrite, null);
         }
         catch (Exception ex)
         {
            _mi.Error = ex;
            OnRequestCompleted(ex);
         }
      }

      /// <summary>
      /// The finally block closes the request stream whether or not the write succeeded, which ends
      /// the body before the response is requested. After a failure, OnRequestCompleted has already
      /// closed it, so the finally block finds it null.
      /// </summary>
      private void OnWrite(IAsyncResult result)
      {
         try
         {
            _requestStream.EndWrite(result);
         }
         catch (Exception ex)
         {
            _mi.Error = ex;
            OnRequestCompleted(ex);
            return;
         }
         finally
         {
            CloseRequestStream();
         }
         try
         {
            _wr.BeginGetResponse(OnGetResponse, null);
         }
         catch (Exception ex)
         {
            _mi.Error = ex;
            OnRequestCompleted(ex);
         }
      }

      /// <summary>
      /// A 500 status still carries a SOAP fault body, so it is read even though Error is already
      /// set; HandleResponse then skips cookie capture. For non-web exceptions ex stays null, so
      /// only Error is cleaned up.
      /// </summary>
      private void OnGetResponse(IAsyncResult result)
      {
         Exception ex = null;
         try
         {
            _response = _wr.EndGetResponse(result);
            if (_response != null)
            {
               HandleResponse(_response);
            }
         }
         catch (WebException wex)
         {
            _mi.Error = wex;
            ex = wex;
            HttpWebResponse httpResponse = wex.Response as HttpWebResponse;
            if (httpResponse != null)
            {
               if (httpResponse.StatusCode == HttpStatusCode.InternalServerError)
               {
                  HandleResponse(wex.Response);
               }
            }
         }
         catch (Exception ex0)
         {
            _mi.Error = ex0;
         }

         // Errors raised after the owning service is disposed are dropped, so completion reports
         // no error.
         if (_mi.Error != null && _mi.Target.Service.IsDisposed)
         {
            _mi.Error = null;
         }
         OnRequestCompleted(ex);
      }

      /// <summary>
      /// Read the response. Save the session cookie if there is none yet.
      /// </summary>
      /// <param name="response"></param>
      private void HandleResponse(WebResponse response)
      {
         // A session cookie is captured only on the first successful response, while the container
         // is still empty. A missing or unparsable cookie sets Error, but the body is still read.
         if (response == null)
         {
            return;
         }

         try
         {
            if (_mi.Error == null && Cookies.Count == 0)
            {
               string cookieText = response.Headers["Set-Cookie"];
               if (cookieText != null)
               {
                  // Expects a quoted value, e.g. evteto_soap_session="abc"; Path=/; gives key
                  // evteto_soap_session and value abc. The captured path is not applied to the
                  // cookie.
                  Match m = COOKIE_REGEX.Match(cookieText);
                  if (m.Success)
                  {
                     string key = m.Groups["key"].Value;
                     string value = m.Groups["value"].Value;

                     string path = string.Empty;
                     if (m.Groups["path"].Success)
                     {
                        path = m.Groups["path"].Value;
                     }

                     // Only the name and value are used, and the cookie is scoped to Url.
                     Cookie cookie = new Cookie(key, value);
                     Cookies.Add(this.Url, cookie);
                  }
                  else
                  {
                     _mi.Error = new Exception("Error parsing cookie");
                  }
               }
               else
               {
                  _mi.Error = new Exception("Server did not provide session cookie");
               }
            }

            using (Stream s = response.GetResponseStream())
            using (StreamReader sr = new StreamReader(s, UTF8Encoding.UTF8, true, 4096))
            {
               // Reads the whole body as UTF-8, honoring a byte order mark if present, with a
               // 4096-byte buffer.
               SoapInfo.SoapResponse = sr.ReadToEnd();
            }

            // An empty body leaves nothing to parse, so the response headers are logged under the
            // Exception trace type to help diagnose it.
            if (String.IsNullOrEmpty(SoapInfo.SoapResponse))
            {
               StringBuilder headerInfo = new StringBuilder();
               headerInfo.AppendFormat("Invoke {0} Response Headers:", _mi.InvocationNumber);
               headerInfo.AppendLine();
               foreach (string key in response.Headers.Keys)
               {
                  string value = response.Headers[key];
                  headerInfo.AppendFormat("{0}: {1}", key, value);
                  headerInfo.AppendLine();
               }
               Log.Trace(headerInfo.ToString(), Utils.Log.TraceType.Exception);
            }
         }
         catch (Exception ex)
         {
            _mi.Error = ex;
         }
      }

      /// <summary>
      /// Disposal errors are ignored so cleanup cannot stop Completed from being called.
      /// </summary>
      private void CloseWebResponse(WebResponse response)
      {
         if (response == null)
         {
            return;
         }

         try
         {
            ((IDisposable)response).Dispose();
         }
         catch
         {
         }
      }

      /// <summary>
      /// A WebException can hold an open error response, and that response must be disposed too.
      /// </summary>
      private void CloseErrorResponseStream(Exception ex)
      {
         WebException wex = ex as WebException;
         if (wex != null)
         {
            CloseWebResponse(wex.Response);
         }
      }

      private void CloseRequestStream()
      {
         if (_requestStream != null)
         {
            try
            {
               _requestStream.Dispose();
            }
            catch
            {
            }
            _requestStream = null;
         }
      }

      /// <summary>
      /// Order matters here. Streams are closed first. _completed is set before the cancel handler
      /// is removed, so a late timer or cancel won't abort. The timer is disposed, which may
      /// rewrite the error. Then the timing is recorded, Completed runs, and the request is aborted
      /// last to release the connection.
      /// </summary>
      private void OnRequestCompleted(Exception ex)
      {
         CloseRequestStream();
         CloseErrorResponseStream(_mi.Error);
         // ex can differ from Error, for example when a disposed service cleared Error but
         // OnGetResponse still holds the WebException; both responses are then closed.
         if (!ReferenceEquals(ex, _mi.Error))
         {
            CloseErrorResponseStream(ex);
         }
         CloseWebResponse(_response);
         _response = null;

         _completed = true;
         _mi.CancelOccured -= this.OnCancelOccured;

         DisposeTimer();

         SoapInfo.Timer.AddToInvoke();
         Completed(this);
         try
         {
            if (_wr != null)
            {
               _wr.Abort();
            }
         }
         catch
         {
         }

      }

      Timer _timer = null;

      private void DisposeTimer()
      {
         // An abort caused by the timer shows up as a generic error, so it is replaced with a
         // WebException whose status is Timeout.
         if (_timeOut && _mi.Error != null)
         {
            _mi.Error = new WebException(Localization.Strings.Exceptions_RequestTimedOut_Message,
               null, WebExceptionStatus.Timeout, null);
         }
         if (_timer == null)
         {
            return;
         }

         // The field is checked again inside the lock so two completions racing here dispose the
         // timer only once.
         lock (_timer)
         {
            if (_timer == null)
            {
               return;
            }
            _timer.Dispose();
            _timer = null;
         }
      }

      /// <summary>
      /// The key must be word characters and the value must be quoted and contain no quotes. The
      /// Path part is optional and is matched only when it ends with a semicolon.
      /// </summary>
      private static Regex COOKIE_REGEX = new Regex(@"(?<key>\w+)=""(?<value>[^""]+)"";( Path=(?<path>[^;]+);)?", RegexOptions.Compiled);
   }
}
