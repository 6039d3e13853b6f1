/*
 * Sends SOAP method calls for one service connection and turns the replies into return values,
 * faults or connection events. Each call gets a number, SOAP headers with an operation ID, and a
 * serialized envelope. It is then kept in a pending map and handed to a thread-pool wait on a
 * semaphore, which caps how many requests run at once. When a SoapWebRequest completes, the slot
 * is released and the response is parsed. HandleError then folds the outcome into a locked
 * connection state and error counters. Two one-shot timers send session keep-alive pings and probe
 * the raw HTTP link with backoff, and every logged request or response first passes through
 * credential-stripping regexes.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Xml;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Soap.Conversion;
using VirtualInfrastructure.Utils;
using VmomiSupport;
using VmomiSupport.Services;
using static VirtualInfrastructure.Events.ServerRequest;
using UtilsLog = VirtualInfrastructure.Utils.Log;

#endregion Namespaces

namespace VirtualInfrastructure.Soap {
    /// <summary>
    /// Each instance owns one connection's cookies, connection group name, semaphore, timers and
    /// pending map. Its constructor also changes process-wide ServicePointManager defaults, which
    /// then apply to every HTTP request the process makes.
    /// </summary>
    internal class SoapServiceWrapper : IDisposable {
        #region Public Members

        /// <summary>
        /// Taken by HandleError around TerminateConnection and the error counters, so that
        /// concurrent failures decide termination and thresholds one at a time;
        /// _connectionStateLock guards only the state field.
        /// </summary>
        private object _errorLock = new Object();

        /// <summary>
        /// Auto conformance lets DumpMethodResult save a loaded response document into a TextWriter
        /// for pretty-printed logging.
        /// </summary>
        internal static readonly XmlWriterSettings XML_SETTINGS =
            GetXmlSettings(ConformanceLevel.Auto /*needed for XML fragments*/);

        /// <summary>
        /// Document conformance matches BuildRequest, which writes a whole envelope starting with
        /// WriteStartDocument.
        /// </summary>
        internal static readonly XmlWriterSettings XML_DOC_SETTINGS =
            GetXmlSettings(ConformanceLevel.Document);

        /// <summary>
        /// Both writer settings share UTF-8, two-space indentation and no XML declaration.
        /// CloseOutput is false, so disposing the writer leaves BuildRequest's MemoryStream open
        /// for reading. CheckCharacters is false, so the writer does not reject characters that XML
        /// forbids.
        /// </summary>
        private static XmlWriterSettings GetXmlSettings(ConformanceLevel level) {
            return new XmlWriterSettings() {
                CheckCharacters = false,
                CloseOutput = false,
                ConformanceLevel = level,  // ignore document conformance rules
                Encoding = Encoding.UTF8 /*BOM=true*/,
                Indent = true,
                IndentChars = "  ",
                NewLineChars = Environment.NewLine,
                NewLineHandling = NewLineHandling.Replace,
                NewLineOnAttributes = false,
                OmitXmlDeclaration = true,
            };
        }

        /// <remarks>
        /// This constructor is internal to prevent use from outside the assembly.
        /// <para>
        /// This class should be used as a member of another
        /// class inside this assembly, for example <see cref="VirtualInfrastructure"/>.
        /// </para>
        /// </remarks>
        internal SoapServiceWrapper(TransportInternal transport) {
            // The transport must be non-null because the service, and through it the client spec,
            // options and logger, are all reached from it.
            if (transport == null) {
                throw new ArgumentNullException("transport");
            }

            this._transport = transport;
            this._viService = transport.Service;

            // _ssi supplies the SOAP action, namespace and method-name map that every request
            // built later relies on.
            _ssi = _viService.ClientSpec.SoapServiceInfo as SoapServiceInfo;

            // we NEED to parse the command line first to configure various settings
            // before receiving the first connection.
            ParseCommandLineArgs();

            // Next 3 lines for faster server response
            ServicePointManager.UseNagleAlgorithm = false;
            // POST bodies go out without first waiting for a 100-Continue reply; like the other
            // ServicePointManager lines, this is a process-wide default.
            ServicePointManager.Expect100Continue = false;
            // This depends on _maxConnections, which is why ParseCommandLineArgs has to run first.
            ServicePointManager.DefaultConnectionLimit = _maxConnections;
            // The max idle time of a ServicePoint. After this time service point is removed and recreated
            ServicePointManager.MaxServicePointIdleTime = MAX_SERVICEPOINT_IDLE_TIME;

            // at init we assume a good state
            ConnectionState = ConnectState.Unset;

            // One running clock for the wrapper's lifetime, handed to each SoapTimer to measure
            // call phases.
            _sw = new Stopwatch();
            _sw.Start();

            // Both timers start with no handler and disabled; StartSessionKeepalive and
            // StartPhysicalPing attach their handlers and arm them.
            _keepAliveTimer = new System.Timers.Timer();
            _pingTimer = new System.Timers.Timer();
            // Starts full with _maxConnections slots and the same maximum. Each request takes a
            // slot through the wait registered in DoInvokeInternal and gives it back in
            // HandleInvokeCompleted, or in OnQueuePop when sending fails. Releasing more often
            // than taking would make Release throw SemaphoreFullException.
            _connectionQueue = new Semaphore(_maxConnections, _maxConnections);

            // Computed once per wrapper, so all operation IDs from this connection share one
            // prefix.
            CreateOperationIDBase();
        }


        /// <summary>
        /// Folds the 16 GUID bytes into one uint by XOR-ing its four 4-byte words; for words a, b,
        /// c, d the base is a^b^c^d. The result prefixes every operationID header.
        /// </summary>
        private void CreateOperationIDBase() {
            Guid g = Guid.NewGuid();
            byte[] gb = g.ToByteArray();
            _operationIDBase = BitConverter.ToUInt32(gb, 0);
            _operationIDBase ^= BitConverter.ToUInt32(gb, 4);
            _operationIDBase ^= BitConverter.ToUInt32(gb, 8);
            _operationIDBase ^= BitConverter.ToUInt32(gb, 12);
        }

        private void ParseCommandLineArgs() {
            // Keep-alive defaults to on and the client thread check to off when the option is
            // absent.
            _keepAlive = _viService.ClientSpec.CommandLineOptions.GetBool("keep-alive") ?? true;
            _doClientThreadCheck = _viService.ClientSpec.CommandLineOptions.GetBool("client-thread-check") ?? false;

            String mcValueStr = _viService.ClientSpec.CommandLineOptions.GetFirstValue("maxconnections");
            // Missing, non-numeric or too-small values fall back to MAX_CONNECTIONS. For example
            // "12" gives 12, while "1", "abc" or no value give 8. A failed TryParse leaves 0 in
            // the field, and that 0 is then replaced.
            if (String.IsNullOrEmpty(mcValueStr) || !Int32.TryParse(mcValueStr, out _maxConnections) || _maxConnections < 2) {
                _maxConnections = MAX_CONNECTIONS;
            }

            HideConversionAssert =  _viService.ClientSpec.CommandLineOptions.GetBool("a-soap-conversion") ?? false;

            //process the verbose argument
            string[] verboseMethods = _viService.UserOptions.GetValues("verbose");
            // A null or empty verbose list becomes an empty set, so later Contains calls need no
            // null check.
            _verboseMethods = verboseMethods != null && verboseMethods.Length > 0 ? new Set<string>(verboseMethods) : new Set<string>(0);
        }

        /// <summary>
        /// Must run after construction and before any invoke, because requests read Url, _proxy,
        /// _cookies and _connectionGroupName from the state set here.
        /// </summary>
        public void EstablishConnection(ConnectionSpec cnxSpec) {
            // establish a connection with the specified URL
            // and persistent cookie or ticket

            // If the connection is being created using the cookie of an existing
            // connection, then the target url will be the same
            if (cnxSpec.Proxy == null) {
                // A spec without a proxy gets an empty WebProxy, so later code always has a
                // non-null proxy object to assign to requests.
                _proxy = new WebProxy();
            } else {
                _proxy = cnxSpec.Proxy;
            }
            // The Url setter also calls SetConnectionSettings, so the shared ServicePoint for this
            // host is tuned here.
            Url = cnxSpec.Url;
            if (cnxSpec.Cookie != null) {
                // A reused cookie is both cached as the session cookie and added to the container,
                // so every request of this connection sends it.
                _sessionCookie = cnxSpec.Cookie;
                _cookies.Add(_sessionCookie);
            }

            // Just create a random connection group name per connection
            _connectionGroupName = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// This method is called every time the 'Url' property is changed.
        /// These values are useful if a servicePoint has been recreated for some reason
        /// </summary>
        private void SetConnectionSettings() {
            VIDebug.Assert(Url != null, "No url set in transport layer, but setting connection settings.");
            if (Url != null) {
                // ServicePointManager may drop an idle ServicePoint and create a new one, so the
                // Nagle, limit and idle settings are reapplied each time Url is assigned.
                ServicePoint sp = ServicePointManager.FindServicePoint(Url);
                if (sp != null) {
                    sp.UseNagleAlgorithm = false;
                    sp.ConnectionLimit = _maxConnections;
                    // Idle pooled connections to the host are closed after 300000 ms, which is
                    // five minutes.
                    sp.MaxIdleTime = MAX_CONNECTION_IDLE_TIME;
                }
            }
        }

        /// <summary>
        /// Stores the first cookie with the session name that the container holds for Url. If none
        /// matches, it throws SessionCookieException.
        /// </summary>
        private void GetSessionCookie(CookieContainer container) {
            CookieCollection cookies = container.GetCookies(Url);
            foreach (Cookie cookie in cookies) {
                if (cookie.Name.Equals(SESSION_COOKIE_NAME)) {
                    _sessionCookie = cookie;
                    return;
                }
            }
            throw new SessionCookieException("Unable to find VC session cookie.");
        }

        /// <summary>
        /// Looked up lazily from the cookie container only while nothing is cached. Unlike
        /// GetSessionCookie, the last matching cookie wins. It yields null when Url is unset or no
        /// cookie matches, and once found the value is never refreshed.
        /// </summary>
        public Cookie SessionCookie {
            get {
                if (_sessionCookie == null && Url != null) {
                    CookieCollection cookies = _cookies.GetCookies(Url);
                    foreach(Cookie cookie in cookies) {
                        if(cookie.Name == SESSION_COOKIE_NAME) {
                            _sessionCookie = cookie;
                        }
                    }

                }
                return _sessionCookie;
            }
        }

        public Uri Url {
            get { return _url; }
            set {
                _url = value;

                SetConnectionSettings();
            }
        }

        /// <summary>
        /// Exposes DoInvokeSync as a delegate, so holders of the wrapper can make blocking calls
        /// without seeing the private method.
        /// </summary>
        public DoInvokeDelegate DoInvoke {
            get { return DoInvokeSync; }
        }

        /// <summary>
        /// timeoutSecs of -1 means wait without limit; any other value is converted to milliseconds
        /// by the callers.
        /// </summary>
        public delegate object DoInvokeDelegate(ManagedObject mo, MethodName methodName, object[] parameters, int timeoutSecs);

        /// <summary>
        /// Unset holds until the first call outcome or ping decides the state. Disconnected is set
        /// only by TerminateConnection. No path in this class moves the state away from
        /// Disconnected, and DoInvokeSync and DoBeginInvoke refuse calls while it holds.
        /// </summary>
        internal enum ConnectState {
            Unset,
            Unconnected,
            Disconnected,
            Connected
        };

        /// <summary>
        /// Both the read and the write take _connectionStateLock, so a state check and its logging
        /// cannot interleave with another thread's change.
        /// </summary>
        public ConnectState ConnectionState {
            get {
                ConnectState tmp;
                lock (_connectionStateLock) {
                    tmp = _connectionState;
                }
                return tmp;
            }
            private set {
                lock (_connectionStateLock) {
                    if (this._connectionState != value) {
                        _connectionState = value;
                        if (this.Log != null) {
                            this.Log.Trace(string.Format("Connection State[{0}]: {1}", Url == null ? "" : Url.Host, _connectionState), UtilsLog.TraceType.Verbose);
                        }
                    }
                    // This runs on every assignment of Connected, not only on a change. Each
                    // successful response therefore zeroes the ping-failure count, and on an
                    // enabled timer it restarts the full PHYSICAL_PING_DELAY countdown.
                    if (_connectionState == ConnectState.Connected) {
                        this._numPhysicalPingsFailed = 0;
                        ResetPhysicalPing();
                    }
                }
            }
        }
        #endregion Public Members

        #region Private Members
        private bool HideConversionAssert {
            get { return true; }
            set { }
        }
        public Logger Log { get { return _viService.Log; } }
        public Diagnostics VIDebug { get { return _viService.VIDebug; } }

        /// <summary>
        /// The service that supplies options, headers, logging, pings and client notifications.
        /// </summary>
        private ServiceInternal _viService;
        private TransportInternal _transport;
        private Stopwatch _sw;
        private ConnectState _connectionState;
        private Set<string> _verboseMethods;
        /// <summary>
        /// The plain-HTTP address used for physical pings. It is built from the server-reported
        /// port, and until that port arrives DoPhysicalPing sets it to Url.
        /// </summary>
        private Uri _httpUrl;
        /// <summary>
        /// Stays null until OnHttpPortReceived succeeds, and DoPhysicalPing keeps asking for the
        /// port while it is null.
        /// </summary>
        private int? _httpPort;

        //keep a record of the invocations that are active (to kill them on disconnect).
        private SyncMap<uint, MethodInvocationSoapImpl> _pendingInvokes = new SyncMap<uint, MethodInvocationSoapImpl>();
        /// <summary>
        /// Guards only _connectionState; HandleError takes it while checking for Disconnected.
        /// </summary>
        private object _connectionStateLock = new object();

        /// <summary>
        /// Makes the increment of _invokeCount and the creation of the invocation one step, so
        /// invocation numbers stay unique across threads.
        /// </summary>
        private object _invocationLock = new object();

        /// <summary>
        /// ServerKeepalive reads this after each ping to decide whether to re-arm the one-shot
        /// timer, so stopping during a ping still prevents the next one.
        /// </summary>
        private bool _sessionKeepAliveEnabled = true;

        // Cookies for the connection to the server
        private CookieContainer _cookies = new CookieContainer();

        private IWebProxy _proxy = new WebProxy();

        /// <summary>
        /// PING_TIMEOUT_MS is compared with each attempt's stopwatch time to tell a timed-out ping
        /// from a fast failure.
        /// </summary>
        private const int PING_TIMEOUT_SECONDS = 30;
        private const int PING_TIMEOUT_MS = PING_TIMEOUT_SECONDS * 1000;

        #endregion Private Members

        #region Const Definitions
        /// <summary>
        /// Also used as a marker: HandleError compares an inner exception's message with it to
        /// avoid wrapping the same closed-connection error twice.
        /// </summary>
        private const string CONNECTION_CLOSED = "Connection has been manually closed.";
        internal const string SOAP_CONVERSION_ERROR = "An error occurred during conversion from soap objects to C# stub objects, details have been logged.";

        private const string SESSION_COOKIE_NAME = "evteto_soap_session";
        /// <summary>
        /// Matched at the end of element names, both to spot a fault body and to trim fault detail
        /// names.
        /// </summary>
        private const string FAULT_PREFIX = "Fault";
        /// <summary>
        /// Pings use their own connection group, so they never reuse request connections and can be
        /// closed on their own between retries.
        /// </summary>
        private const string PING_CONNECTION_GROUP = "PingConnectionGroup";
        /// <summary>
        /// Header key under which SetSoapHeaders stores the per-call operation ID.
        /// </summary>
        private const string OPERATION_ID = "operationID";

        #region HTTP Keepalives

        /// <summary> MaxConnection to use (overridable by -maxconnections) </summary>
        private const int MAX_CONNECTIONS = 8;

        /// <summary> Max outbound connection to VC idle time to then close it. 5 minutes. </summary>
        private const int MAX_CONNECTION_IDLE_TIME = 300000; /*ms*/

        /// <summary> Max service point (connections to the same host) idle time to then kill it</summary>
        private const int MAX_SERVICEPOINT_IDLE_TIME = 20 * 60 * 1000; /* ms */

        #region VI Session Pings (Soap Ping -> talking to Vpx)

        /// <summary> Value for 15 minutes </summary>
        private const int SESSION_KEEPALIVE_DELAY = 900000; /*ms*/

        #endregion VI Session Pings (Soap Ping -> talking to Vpx)

        #region Physical Connection Ping

        /// <summary> Value for 60 seconds delay before next HTTP ping </summary>
        private const int PHYSICAL_PING_DELAY = 60000;

        /// <summary> Min Delay for unconnected </summary>
        private const int STARTINGOFF_UNCONNECTED_PING_DELAY = 20000;
        /// <summary> Max Delay for unconnected </summary>
        private const int MAX_UNCONNECTED_PING_DELAY = 1000 * 60 * 30;

        /// <summary> Physical ping number of timeout tolerated </summary>
        private const int MAX_PHYSICAL_PING_TIMEOUT_ATTEMPTS = 3;

        #endregion Physical Connection Ping

        #endregion

        /// <summary> Value for 30 Seconds for graceful shutdown </summary>
        private const int GRACEFUL_SHUTDOWN_TIME = 30000;


        /// <summary> Every time N connection errors occurs, we'll ping VC</summary>
        private const int SERIOUS_ERROR_THRESHOLD = 2;
        /// <summary> This number of connection errors causes the connection to be closed </summary>
        private const int FATAL_ERROR_THRESHOLD = 4;

        /// <summary>
        /// When set, synchronous calls made on a thread running a WinForms message loop get a
        /// WINTHREAD tag, and their result is logged with a stack.
        /// </summary>
        private bool _doClientThreadCheck;

        /// <summary>
        /// Resource location on the server to perform the connection test with
        /// http(s)://host/sdk/vimService?wsdl
        /// </summary>
        private const string CONNECTION_TEST_PATH = "/sdk/vimService?wsdl";

        /// <summary>
        /// Carries one invocation from the semaphore wait to the web request. It keeps the time the
        /// call was queued, so time spent waiting for a slot is taken out of the timeout left for
        /// the request.
        /// </summary>
        private class InvokeQueueItem {

            SoapServiceWrapper _soap;
            MethodInvocationSoapImpl _mi;
            DateTime _start;
            /// <summary>
            /// Milliseconds left for the call, or -1 for no limit; reduced in OnQueuePop.
            /// </summary>
            int _timeout;

            public InvokeQueueItem(SoapServiceWrapper soap, MethodInvocationSoapImpl mi, int timeout) {
                this._soap = soap;
                this._mi = mi;
                this._timeout = timeout;
                this._start = DateTime.Now;
            }

            /// <summary>
            /// Runs on a pool thread once a semaphore slot is taken, or with timedOut true when
            /// none freed up in time. In that case no slot is held, and none may be released.
            /// </summary>
            public void OnQueuePop(object state, bool timedOut) {
                MethodInvocationSoapImpl mi = _mi;
                ConvertContext ctx = new ConvertContext(_soap._transport, mi);
                bool popped = !timedOut;
                try {
                    if (popped) {
                        //if timeout == -1 -> infinite
                        if (_timeout >= 0) {
                            TimeSpan ts = DateTime.Now.Subtract(_start);
                            // For example, a 10000 ms timeout after 3000 ms in the queue leaves
                            // 7000 ms for the request. Scheduling delay can push the elapsed time
                            // past the timeout, which clamps to 0.
                            _timeout -= (int)ts.TotalMilliseconds;
                            if (_timeout < 0) {
                                _timeout = 0;
                            }
                        }
                        SoapWebRequest webRequest = new SoapWebRequest();
                        webRequest.MethodInvocation = mi;
                        webRequest.KeepAlive = _soap._keepAlive;
                        webRequest.Proxy = _soap._proxy;
                        webRequest.Url = _soap.Url;
                        webRequest.Cookies = _soap._cookies;
                        webRequest.SoapAction = _soap._ssi.SoapAction;
                        webRequest.ConnectionGroupName = _soap._connectionGroupName;
                        // Completion goes to OnTryInvokeAsyncCompleted, whose
                        // HandleInvokeCompleted returns the semaphore slot.
                        webRequest.Completed += _soap.OnTryInvokeAsyncCompleted;
                        webRequest.BeginInvoke(_timeout);
                    } else {
                        // Thrown into the catch below so that a queue timeout is converted and
                        // reported like any other send failure.
                        throw new WebException("Connection timeout while waiting in the queue.", WebExceptionStatus.Timeout);
                    }
                } catch (ThreadAbortException) {
                    // The program is ending; the request may already have returned its slot.
                } catch (Exception ex) {
                    // The slot is returned only when one was taken; a timed-out wait never took
                    // one.
                    if (popped) _soap._connectionQueue.Release();
                    mi.Error = ToVmodlConvertor.ConvertError(ctx, mi, ex);
                    // Completing the call also removes it from the pending map and fires the End
                    // event.
                    _soap.SignalInvokeCompleted(mi);
                }
            }
        }

        /// <summary>
        /// Used by TerminateConnection to give calls still in the pending map up to
        /// GRACEFUL_SHUTDOWN_TIME to finish before KillRemainingInvocations cancels them.
        /// </summary>
        private class GracefullyShutdownMgr {
            SoapServiceWrapper _wrapper;
            Stopwatch _sw = new Stopwatch();
            /// <summary>
            /// Auto-reset, so each completion wakes Wait once, and Wait then rechecks the pending
            /// count.
            /// </summary>
            AutoResetEvent _oneCompletedSignal = new AutoResetEvent(false);

            private GracefullyShutdownMgr(SoapServiceWrapper wrapper) {
                this._wrapper = wrapper;
                ICollection<MethodInvocationSoapImpl> pendingInvokes = wrapper._pendingInvokes.Values;
                wrapper.Log.Trace("Pending Invocation Count: " + pendingInvokes.Count, "SoapMsg");
                // Subscribes before checking IsCompleted, so a call that finishes between the two
                // steps still signals; one already complete is handled right away.
                foreach (MethodInvocationSoapImpl inv in pendingInvokes) {
                    inv.AsyncCompletedEvent += OnCompleted;
                    if (inv.IsCompleted) {
                        OnCompleted(inv);
                    }
                }
            }

            public static void Attempt(SoapServiceWrapper wrapper) {
                wrapper.Log.Trace("Attempting graceful shutdown of service ...", "SoapMsg");
                GracefullyShutdownMgr mgr = new GracefullyShutdownMgr(wrapper);
                mgr.Wait();
                // Success means the pending map was empty when waiting stopped; otherwise the
                // remaining count is logged.
                if (wrapper._pendingInvokes.Count == 0) {
                    wrapper.Log.Trace("Graceful shutdown of service: Success", "SoapMsg");
                } else {
                    wrapper.Log.Trace(
                        string.Format("Graceful shutdown of service: Failed ({0} pending invocations)", wrapper._pendingInvokes.Count),
                        "SoapMsg");
                }
            }

            /// <summary>
            /// Loops until the pending map is empty or 30000 ms have passed, waiting only for the
            /// remaining budget each time. For example, after 12000 ms it waits at most 18000 ms
            /// for the next completion.
            /// </summary>
            public void Wait() {
                _sw.Start();
                while (_wrapper._pendingInvokes.Count > 0 && _sw.ElapsedMilliseconds < GRACEFUL_SHUTDOWN_TIME) {
                    int toWait = GRACEFUL_SHUTDOWN_TIME - (int)_sw.ElapsedMilliseconds;
                    _oneCompletedSignal.WaitOne(toWait);
                }
                _sw.Stop();
            }

            private void OnCompleted(Invocation inovocation) {
                MethodInvocationSoapImpl mi = inovocation as MethodInvocationSoapImpl;
                // Unsubscribes so this invocation's completion does not keep the manager
                // referenced after shutdown.
                mi.AsyncCompletedEvent -= OnCompleted;
                _wrapper.Log.Trace(string.Format("Invocation #{0} Ended Gracefully", mi.InvocationNumber), "SoapMsg");
                _oneCompletedSignal.Set();
            }
        }

        //contains a filter for string used to wipe passwords off any logging out (version 2 -> vim 4/r5)
        private static readonly Regex PASSWORD_MATCH_REGEX = new Regex(@"\<password\>[^\<]*\</password\>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Removes whole userName elements whose content has no nested tag, for example
        /// "&lt;userName&gt;x&lt;/userName&gt;" becomes "".
        /// </summary>
        private static readonly Regex USERNAME_MATCH_REGEX = new Regex(@"<userName>[^<]*</userName>",
                    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace);

        /// <summary>
        /// Matches every item element without nested tags. FilterPassword applies it only for login
        /// methods and replaces each match with an empty item, which keeps the element count
        /// visible.
        /// </summary>
        private static readonly Regex PASSWORD_MATCH_REGEX2 = new Regex(@"\<item\>[^\<]*\</item\>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// IgnorePatternWhitespace makes the spaces in the pattern insignificant, while \s+ and \s*
        /// match real whitespace. This removes a PasswordField Value wrapper and its inner Value,
        /// with or without xsi: and Vmomi. prefixes.
        /// </summary>
        private static readonly Regex PASSWORD3_MATCH_REGEX = new Regex(
            @"<Value \s+ (xsi:)? type=""(Vmomi\.)?PasswordField""> \s* <Value>[^<]*</Value> \s* </Value>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace
        );

        /// <summary>
        /// Removes a KeyAnyValue item whose Key is userName, together with its value.
        /// </summary>
        private static readonly Regex KV_USERNAME_MATCH_REGEX = new Regex(
            @"<item \s+ (xsi:)? type=""(Vmomi\.)?KeyAnyValue""> \s* <Key>userName</Key> \s* <Value>[^<]*</Value> \s* </item>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace
        );

        /// <summary>
        /// Same as the user-name pattern, for a KeyAnyValue item whose Key is password.
        /// </summary>
        private static readonly Regex KV_PASSWORD_MATCH_REGEX = new Regex(
            @"<item \s+ (xsi:)? type=""(Vmomi\.)?KeyAnyValue""> \s* <Key>password</Key> \s* <Value>[^<]*</Value> \s* </item>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace
        );

        //the RegEx to match when logging in -> something will be masked for masked content.
        private const string PASSWORD_MASK2 = "<item></item>";
        #endregion Const Definitions

        #region Private Methods

        /// <summary>
        /// Asks the proxy service for the server's HTTP port asynchronously; the answer arrives in
        /// OnHttpPortReceived. It does nothing while InternalContent or ProxyService is null.
        /// </summary>
        private void GetHttpPort() {
            if (this._viService.InternalContent != null && this._viService.InternalContent.ProxyService != null)
                _viService.InternalContent.ProxyService.GetHttpPort(OnHttpPortReceived);
        }

        private void OnHttpPortReceived(PropertyInvocation method) {
            if (method.Error != null) {
                Log.Trace("Could not get the HTTP port of the server: " + method.Error);
            } else {
                _httpPort = (int)method.ReturnValue;
                string url = string.Format("{0}://{1}:{2}{3}", Uri.UriSchemeHttp, Url.Host, _httpPort.ToString(), Url.AbsolutePath);
                _httpUrl = new Uri(url);
            }
        }

        private bool PhysicalConnectionExists() {
            try {
                if (_httpUrl == null) {
                    // We don't have an alternate URL yet, so just say we're OK
                    return true;
                }
                if (ConnectionState != ConnectState.Disconnected) {
                    return PhysicalPingFetchFile(new Uri(_httpUrl, CONNECTION_TEST_PATH));
                }
            } catch { }
            return false;
        }


        /// <summary>
        /// Uses raw http to test for connection.
        /// </summary>
        /// <returns> if it succeeded as be being CLOSE to a command response.</returns>
        private bool PhysicalPingFetchFile(Uri target) {
            // Set to true when another attempt is allowed and to false when the loop should give
            // up.
            bool is400ExpectedResponse;
            // Counts attempts that failed only after the full PING_TIMEOUT_MS; three such attempts
            // end the loop.
            int physicalPingItTimeoutCount = 0;
            // Counts retries of any kind; a fast failure is retried only when this is still 0.
            int networkTimeoutCount = 0;
            // Each pass opens a new download. Any answer, including one IsPingFail accepts,
            // returns true. For example, a fast failure followed by three slow ones makes four
            // passes and returns false. A slow failure followed by a fast one stops after two
            // passes.
            do {
                Stopwatch sw = new Stopwatch();
                using(WebDownload download = new WebDownload(target)) {
                    download.ConnetionTimeoutSecs = PING_TIMEOUT_SECONDS;
                    HttpWebRequest request = download.Request;

                    if (request == null) {
                        Log.Trace("Physical ping request to URL failed: " + target);
                        // A download that cannot build its request counts as a live link after
                        // logging, so it never marks the connection down.
                        return true;
                    }

                    request.ConnectionGroupName = PING_CONNECTION_GROUP;
                    request.UseDefaultCredentials = true;
                    // No keep-alive and no redirects: a 302 surfaces as a ProtocolError, which
                    // IsPingFail counts as the server answering.
                    request.KeepAlive = false;
                    request.AllowAutoRedirect = false;
                    if (_proxy != null) request.Proxy = _proxy;
                    sw.Start();
                    try {
                        download.GetResponse();
                        sw.Stop();
                        Log.Trace(string.Format("Physical ping OK for {0}", target), UtilsLog.TraceType.Noise);
                        return true;
                    } catch (WebException wx) {
                        sw.Stop();

                        if (IsPingFail(wx)) {
                            // Name resolution and connect failures end the probe at once, with no
                            // retry.
                            if (wx.Status == WebExceptionStatus.NameResolutionFailure || wx.Status == WebExceptionStatus.ConnectFailure) {
                                Log.Trace(string.Format("Physical ping for: {0} failed with: {1}", target, wx.Status), UtilsLog.TraceType.Error | UtilsLog.TraceType.BigText);
                                return false;
                            }
                            // An attempt lasting at least 30000 ms is treated as a timeout rather
                            // than a quick network error.
                            if (sw.ElapsedMilliseconds >= PING_TIMEOUT_MS) {
                                physicalPingItTimeoutCount++;
                                is400ExpectedResponse = (physicalPingItTimeoutCount < MAX_PHYSICAL_PING_TIMEOUT_ATTEMPTS);
                                /* quit */
                            } else {
                                is400ExpectedResponse = (networkTimeoutCount == 0);
                                /* try, once more */
                            }
                            if (!is400ExpectedResponse) { // no more tries left.
                                StringBuilder sb = new StringBuilder();
                                SocketException se = wx.InnerException as SocketException;
                                sb.AppendFormat("Physical ping for: {0} failed with status '{1}'", target, wx.Status);
                                if (se != null) {
                                    sb.AppendFormat(", Socket Error: {0}", se.SocketErrorCode);
                                }
                                Log.Trace(sb.ToString(), wx);
                                return false;
                            } else {
                                networkTimeoutCount++;
                                ServicePoint sp = request.ServicePoint;
                                // Closing the ping group makes the retry start on a new
                                // connection.
                                if (sp != null) sp.CloseConnectionGroup(PING_CONNECTION_GROUP);
                                continue;
                            }
                        } else {
                            // Statuses that IsPingFail accepts, such as a 404 or 400 reply, prove
                            // the server answered.
                            Log.Trace(string.Format("Physical ping OK for {0}", target), UtilsLog.TraceType.Noise);
                            return true;
                        }
                    }
                }
            } while (true);
        }

        /// <summary>
        /// Classifies a ping exception. Null is not a failure. A protocol error with OK, Found,
        /// BadRequest, NotFound or NotImplemented is not a failure because the server replied.
        /// Other HTTP codes such as 500 or 503 are failures. A protocol error without an HTTP
        /// response is not a failure, and every other status is one.
        /// </summary>
        private static bool IsPingFail(WebException we) {
            if (we == null)
                return false;
            switch (we.Status) {
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.Timeout:
                    return true;
                case WebExceptionStatus.ProtocolError:
                    HttpWebResponse webResp = we.Response as HttpWebResponse;
                    if (webResp != null)
                    {
                        switch (webResp.StatusCode)
                        {
                            case HttpStatusCode.OK:
                            case HttpStatusCode.Found:
                            case HttpStatusCode.BadRequest:
                            case HttpStatusCode.NotFound:
                            case HttpStatusCode.NotImplemented:
                                return false;
                            default:
                                return true;
                        }
                    }
                    return false;
                case WebExceptionStatus.ConnectFailure:   //e.g., HostDown
                    return true;
            }
            return true;
        }

        /// <summary>
        /// With SOAP channel logging on or the method listed as verbose, the raw request XML goes
        /// to SoapMsg. RequestLogState is then marked so DumpMethodResult does not repeat it.
        /// Otherwise each argument is rendered by parameter name under SrvMsg. Both paths go
        /// through FilterPassword first.
        /// </summary>
        private void DumpMethodCall(MethodInvocationSoapImpl mi) {
            MethodInvocationSoapImpl.Info soapInfo = mi.SoapInfo;
            bool verboseMethod = _verboseMethods.Contains(soapInfo.SoapMethodName);

            if (ChannelLoggingEnabled || verboseMethod) {
                LogMessage lm = new LogMessage((tw) => {
                    tw.WriteLine("RMI Request {0} - {1}", mi.MethodName, mi.InvocationNumber);
                    if (soapInfo.SoapRequest != null) {
                        string xml = Encoding.UTF8.GetString(soapInfo.SoapRequest);
                        tw.WriteLine(xml);
                    }
                });
                UtilsLog.TraceType type = UtilsLog.TraceType.Write;
                if (verboseMethod)
                    type |= UtilsLog.TraceType.Verbose;
                Log.Trace(FilterPassword(lm.ToString(), mi), "SoapMsg", type);;
                soapInfo.RequestLogState = MethodInvocationSoapImpl.Info.DumpLogState.Logged;
            } else {
                LogMessage lm = new LogMessage((tw) => {
                    tw.WriteLine("RMI Request {0} - {1}", mi.MethodName, mi.InvocationNumber);
                    MethodInfo methodInfo = mi.MethodName.MethodInfo;
                    ParameterInfo[] parameters = methodInfo.GetParameters();
                    // Arguments are paired with the method's declared parameters by position.
                    for (int i = 0; i < parameters.Length; i++) {
                        SoapLogger.WriteXml(tw, parameters[i].Name, mi.Args[i]);
                        tw.WriteLine();
                    }
                });
                Log.Trace(FilterPassword(lm.ToString(), mi), "SrvMsg", UtilsLog.TraceType.Info);
            }
        }

        /// <summary>
        /// While BlockInvokes is set, every call is refused except Logout and CurrentTime.
        /// </summary>
        public bool IsCallBlocked(MethodName name) {
            if (!BlockInvokes) return false;
            if (VmomiSupport.MetaTypes.Vmomi.SessionManager.Logout == name) return false;
            if (VmomiSupport.MetaTypes.Vmomi.ServiceInstance.CurrentTime == name) return false;
            return true;
        }

        /// <summary>
        /// Adds a Caller tag naming the first frame outside ManagedObject in the captured stack;
        /// WaitForUpdates is left untagged.
        /// </summary>
        static void AppendMethodInvocationShortInfo(MethodInvocationSoapImpl mi, IList<string> tags) {
            if (!SkipMethodCallerLogging(mi.SoapInfo.SoapMethodName)) {
                tags.Add(String.Format("Caller: {0}", Diagnostics.GetCallstackTop_SkippingPastType(typeof(ManagedObject), mi.StackTrace)));
            }
        }

        static bool SkipMethodCallerLogging(string soapMethodName) {
            return soapMethodName == "WaitForUpdates";
        }

        /// <summary>
        /// The order matters. The SOAP name is resolved, headers are set, the caller is tagged, the
        /// Begin event fires, the timer is created and the block check runs. Only then is the
        /// request built, logged, made pending and queued. An unknown method completes before
        /// Begin, so listeners see End without Begin; a blocked call sees both.
        /// </summary>
        private void DoInvokeInternal(int timeout, MethodInvocationSoapImpl mi) {
            ConvertContext ctx = new ConvertContext(_transport, mi);
            string methodName = mi.MethodName.ToString();
            Type returnType = mi.MethodName.MethodInfo.ReturnType;
            string soapMethodName = _ssi.MethodMap.GetSoapMethodInfo(mi.MethodName);
            mi.SoapInfo.SoapMethodName = soapMethodName;
            IList<string> logTags;
            if (soapMethodName == null) {
                VIDebug.Assert(false, "Unknown method " + methodName);
                mi.Error = new SilentException("Unknown method " + methodName);
                SignalInvokeCompleted(mi);
                return;
            }
            logTags = new List<string>();
            SetSoapHeaders(mi);
            AppendMethodInvocationShortInfo(mi, logTags);
            OnMethodInvoked(mi, Activity.Begin);

            SoapTimer timer = new SoapTimer(this, mi, this._sw, logTags);
            mi.SoapInfo.Timer = timer;

            if (IsCallBlocked(mi.MethodName)) {
                mi.Error = new SilentException(new ConnectionError(CONNECTION_CLOSED));
                SignalInvokeCompleted(mi);
                return;
            }
            try {
                BuildRequest(mi);
                DumpMethodCall(mi);
                // The call is made pending before it is queued, so a graceful shutdown or
                // KillRemainingInvocations sees it while it waits for a slot.
                AddPendingInvocation(mi);
                InvokeQueueItem queueItem = new InvokeQueueItem(this, mi, timeout); /* proceed with callback */
                // The timeout is in milliseconds, and -1 waits without limit. With executeOnlyOnce
                // set to true, OnQueuePop runs exactly once, either on acquiring a slot or on
                // timing out.
                ThreadPool.RegisterWaitForSingleObject(this._connectionQueue, queueItem.OnQueuePop, mi, timeout, true);
            } catch (Exception x) {
                // A failure in serialization, logging or queuing is converted to the VMODL error
                // form and completed right away; completion also removes it from the pending map.
                mi.Error = ToVmodlConvertor.ConvertError(ctx, mi, x);
                SignalInvokeCompleted(mi);
            }
        }

        /// <summary>
        /// Runs at most once per invocation. DoBeginInvoke calls it before DoInvokeInternal, and
        /// the second call returns early because Headers is already set.
        /// </summary>
        private void SetSoapHeaders(MethodInvocationSoapImpl mi) {
            if (mi.SoapInfo.Headers != null)
                return;
            try {
                Dictionary<string, XmlNode> headers = _viService.MakeCombinedHeaders();
                ServiceInternal2 si2 = _viService as ServiceInternal2;
                if (si2 != null) {
                    // The service's thread-local headers are cleared once they have been merged
                    // into this call's headers.
                    si2.ClearThreadLocalHeaders();
                }

                // Eight hex digits of the base, a dash, then eight of the invocation number; a
                // base of 0x1A2B with invocation 5 gives "00001A2B-00000005".
                string operationID = String.Format("{0}-{1}", ToHex(_operationIDBase), ToHex(mi.InvocationNumber));
                BaseService.HeaderDictionaryImpl.SetText(headers, OPERATION_ID, operationID);

                mi.SoapInfo.Headers = headers;
            } catch (Exception ex) {
                // On failure Headers stays null, so BuildRequest writes no Header element and a
                // later SetSoapHeaders call tries again.
                Log.Trace(ex);
            }

        }

        /// <summary>
        /// Uppercase hexadecimal padded to eight digits; 255 gives "000000FF".
        /// </summary>
        private string ToHex(uint num) {
            string ret = num.ToString("X")
                .PadLeft(8, '0');
            return ret;
        }

        /// <summary>
        /// Removal from the pending map is harmless when it has already happened. Calls with a
        /// Signal, which come from DoInvokeSync, go straight to InvokeCallback, because
        /// DoInvokeSync logs and frees them itself. Others take the async path. The End event fires
        /// in finally, even when the callback throws.
        /// </summary>
        private void SignalInvokeCompleted(MethodInvocationSoapImpl mi) {
            try {
                RemoveCompletedInvocation(mi);
                ManualResetEvent signal = mi.SoapInfo.Signal;
                if (signal != null) {
                    mi.InvokeCallback();
                } else {
                    OnAsyncInvokeCompleted(mi);
                }
            } finally {
                OnMethodInvoked(mi, Activity.End);
            }
        }

        private void OnTryInvokeAsyncCompleted(SoapWebRequest wr) {
            MethodInvocationSoapImpl mi = wr.MethodInvocation;
            // The invocation leaves the pending list before its reply is handled, so a graceful
            // shutdown begun while handling it (NotAuthenticated) does not wait for it. Completions
            // for invocations already removed, for example by KillRemainingInvocations during
            // TerminateConnection, are not parsed. They end as a silent "Discarded Invocation"
            // with no return value.
            if (_pendingInvokes.Remove(mi.InvocationNumber)) {
                // HandleInvokeCompleted returns the slot, parses the reply and updates the
                // connection state before the caller is told.
                try {
                    HandleInvokeCompleted(wr);
                    ManualResetEvent signal = mi.SoapInfo.Signal;
                    SignalInvokeCompleted(mi);
                } catch (ThreadAbortException) {
                    /* done with us */
                } catch (AppDomainUnloadedException) {
                    /* done with us; hanlded in disconnect */
                } catch (Exception x) {
                    VIDebug.Assert(false, "Unhandled error in OnTryInvokeAsyncCompleted, see log for details");
                    Log.Trace(x);
                }
            } else {
                string message = string.Format("Discarding invocation {0} for method {1}", mi.InvocationNumber, mi.MethodName);
                Log.Trace(message);
                mi.Error = new SilentException("Discarded Invocation");
                mi.ReturnValue = null;  //-make sure something won't be assigned from anywhere.
                SignalInvokeCompleted(mi);
            }
        }

        /// <summary>
        /// Parsing sits in try/finally so the semaphore slot comes back even when parsing throws.
        /// Conversion errors are recorded only while Connected. A remaining error is converted to
        /// VMODL form, and an unexpected exception becomes InternalError before HandleError
        /// classifies the outcome.
        /// </summary>
        private void HandleInvokeCompleted(SoapWebRequest wr) {
            MethodInvocationSoapImpl mi = wr.MethodInvocation;
            MethodInvocationSoapImpl.Info soapInfo = mi.SoapInfo;
            try {
                ConvertContext ctx = new ConvertContext(_transport, mi);
                bool conversionErrors = false;
                try {
                    ParseResponse(mi, out conversionErrors);
                } finally {
                    _connectionQueue.Release();
                }

                if (ConnectionState == ConnectState.Connected) {
                    if (conversionErrors) {
                        soapInfo.HasConversionErrors = true;
                    }
                }
                if (mi.Error != null) {
                    mi.Error = ToVmodlConvertor.ConvertError(ctx, mi, mi.Error);
                }
            } catch (Exception ex) {
                mi.Error = new InternalError(ex);
            }
            HandleError(mi);
        }

        /// <summary>
        /// Rules apply in order. While calls are blocked, non-fault errors become a silent
        /// closed-connection error. Once Disconnected, errors are silenced with the server name.
        /// NotAuthenticated ends the session. Connection errors feed the counters. A success or a
        /// server fault proves the link and resets the counters.
        /// </summary>
        private void HandleError(MethodInvocationSoapImpl mi) {
            //consider the state of this wrapper.  if we're being shutdown
            //then supress all errors
            if (IsCallBlocked(mi.MethodName) && mi.Error != null && !(mi.Error is FaultObject)) {
                if (mi.Error is SilentException &&
                    mi.Error.InnerException != null &&
                    mi.Error.InnerException.Message == CONNECTION_CLOSED) {
                    //already there
                } else {
                    // Wrapped only once; an error already carrying CONNECTION_CLOSED in a silent
                    // wrapper is left as it is.
                    mi.Error = new SilentException(new ConnectionError(CONNECTION_CLOSED));
                }
                return;
            }

            lock (_connectionStateLock) {
                if (ConnectionState == ConnectState.Disconnected) {
                    if (mi.Error != null) {
                        mi.Error = new SilentException(_viService.ClientSpec.InformalServerName + ": " + mi.Error, mi.Error);
                    }
                    return;
                }
            }

            // Only the first of several concurrent NotAuthenticated replies terminates the
            // connection and raises LoggedOut. Later ones find the state Disconnected under
            // _errorLock.
            if (mi.Error is Vmomi.Fault.NotAuthenticated) {
                bool notifyEvent = false;
                lock (_errorLock) {
                    if (ConnectionState != ConnectState.Disconnected) {
                        // This can wait up to GRACEFUL_SHUTDOWN_TIME while holding _errorLock. The
                        // current call already left the pending map, so the wait does not include
                        // it.
                        TerminateConnection();
                        notifyEvent = true;
                    }
                }
                if (notifyEvent) {
                    ServiceEventArgsInternal e = new ServiceEventArgsImpl(ServiceEventType.LoggedOut, mi.Error);
                    _viService.NotifyClient(e);
                }
                mi.Error = new SilentException(_viService.ClientSpec.InformalServerName + ": " + mi.Error, mi.Error);
                return;
            }

            // Any outcome reaching here restarts the 15-minute keep-alive countdown if the timer
            // is running, so session pings are sent only after that long without a completed call.
            ResetServerKeepAlive();
            ConnectionError ce = mi.Error as ConnectionError;
            if (ce != null) {
                bool notify;
                // The first connection error decides an Unset state: a timeout counts as
                // Connected, and anything else as Unconnected.
                if (ConnectionState == ConnectState.Unset) {
                    if (ce.WebExceptionStatus == WebExceptionStatus.Timeout) {
                        ConnectionState = ConnectState.Connected;
                    } else {
                        ConnectionState = ConnectState.Unconnected;
                    }
                }

                // Errors are counted only while Connected; while Unconnected, the physical ping
                // loop alone decides recovery.
                if (ConnectionState == ConnectState.Connected) {
                    lock (_errorLock) {
                        HandleConnectionError(ce, out notify);
                    }
                    if (notify) {
                        Log.Trace("Connection error threshold reached.");
                        _viService.NotifyClient(new ServiceEventArgsImpl(ServiceEventType.ConnectionBroken, ce));
                    }
                }
            } else if (mi.Error == null || mi.Error is FaultObject) {
                ConnectState oldState;
                lock (_errorLock) {
                    _numConnectionErrors = 0;
                    _numSeriousErrors = 0;
                    oldState = ConnectionState;
                    ConnectionState = ConnectState.Connected;
                }
                CheckConnectionStateChanged(oldState, ConnectState.Connected);
            }
        }

        /// <summary>
        /// Counts lesser connection errors; reaching FATAL_ERROR_THRESHOLD reports the connection
        /// as broken.
        /// </summary>
        private int _numConnectionErrors;
        /// <summary>
        /// Counts errors that prompt a physical ping at SERIOUS_ERROR_THRESHOLD, after which it
        /// returns to 0.
        /// </summary>
        private int _numSeriousErrors;
        /// <summary>
        /// Drives the backoff in GetPhysicalPingDelay; it is zeroed whenever the state is set to
        /// Connected.
        /// </summary>
        private int _numPhysicalPingsFailed;

        /// <summary>
        /// For example, two refused connects bring the serious count to 2 and trigger a ping. A
        /// non-400 protocol error jumps straight to the threshold. A receive failure other than a
        /// reset, or an unknown status, sets the fatal count at once. The tests use equality, so
        /// increments past 4 do not report again until a success resets the count.
        /// </summary>
        private void HandleConnectionError(ConnectionError e, out bool connectionLost) {
            connectionLost = false;

            switch (e.WebExceptionStatus) {
                case WebExceptionStatus.ConnectFailure:
                    switch (e.SocketError) {
                        case SocketError.ConnectionAborted:
                        case SocketError.TimedOut:   // WSAETIMEDOUT: Host behind firewall
                        case SocketError.ConnectionRefused: //WSAECONNREFUSED: e.g., HostDown
                            _numSeriousErrors++;
                            break;
                        default:
                            _numConnectionErrors++;
                            break;
                    }
                    break;

                case WebExceptionStatus.ProtocolError:
                    WebException we = e.InnerException as WebException;
                    bool badRequest = false;
                    if (we != null && we.Response != null) {
                        HttpWebResponse resp = we.Response as HttpWebResponse;
                        if (resp != null && resp.StatusCode == HttpStatusCode.BadRequest) {
                            badRequest = true;
                        }
                    }
                    if (badRequest) {
                        _numSeriousErrors++;
                    } else {
                        _numSeriousErrors = SERIOUS_ERROR_THRESHOLD;
                    }
                    break;
                case WebExceptionStatus.ReceiveFailure:
                    if (e.SocketError == SocketError.ConnectionReset) {
                        _numConnectionErrors++;
                    } else {
                        _numConnectionErrors = FATAL_ERROR_THRESHOLD;
                    }
                    break;

                // These statuses leave both counters unchanged.
                case WebExceptionStatus.RequestCanceled:
                //--initiated in GracefullyShutdownMgr.Attempt.
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.Timeout:
                //-likely reset by peer or proxies sakes.
                //this happens when a very big request is submitted
                    break;
                default:
                    Log.Trace("HandleConnectionError: Unknown error:", e);
                    _numConnectionErrors = FATAL_ERROR_THRESHOLD;
                    break;
            }

            if (_numConnectionErrors == FATAL_ERROR_THRESHOLD) {
                connectionLost = true;
            }

            if (_numSeriousErrors == SERIOUS_ERROR_THRESHOLD) {
                // The ping runs synchronously on this thread, while the caller still holds
                // _errorLock, and with retries it can take several 30-second attempts.
                DoPhysicalPing();
                _numSeriousErrors = 0;
            }
        }

        /// <summary>
        /// Disconnected is set first, so new calls are refused and late replies are silenced while
        /// the graceful wait runs. Calls still pending after it are cancelled, and then both timers
        /// stop.
        /// </summary>
        internal void TerminateConnection() {
            ConnectionState = ConnectState.Disconnected;
            // try to not kill it yet.
            GracefullyShutdownMgr.Attempt(this);
            KillRemainingInvocations();
            StopSessionKeepalive();
            StopPhysicalPing();
        }

        /// <summary>
        /// Terminates first, then closes only this wrapper's connection group. Failures here, for
        /// example from a Url that was never set, are logged rather than thrown.
        /// </summary>
        public void Dispose() {
            this.TerminateConnection();
            try {
                ServicePoint sp = ServicePointManager.FindServicePoint(Url);
                //if it still exists, let's close it.
                if (sp != null) {
                    sp.CloseConnectionGroup(_connectionGroupName);
                }
            } catch (Exception x) {
                Log.Trace(x);
            }
        }

        /// <summary>
        /// Calls cancelled here leave the map; their late completions take the discard path in
        /// OnTryInvokeAsyncCompleted.
        /// </summary>
        private void KillRemainingInvocations() {
            foreach (MethodInvocationSoapImpl mi in this._pendingInvokes.Values) {
                mi.Cancel();
            }
            this._pendingInvokes.Clear();
        }

        /// <summary>
        /// The handler is removed before it is added, so calling this repeatedly never attaches
        /// ServerKeepalive twice. The timer is one-shot, and ServerKeepalive re-arms it.
        /// </summary>
        public void StartSessionKeepalive() {
            _sessionKeepAliveEnabled = true;
            _keepAliveTimer.AutoReset = false;
            _keepAliveTimer.Interval = SESSION_KEEPALIVE_DELAY;
            _keepAliveTimer.Elapsed -= ServerKeepalive;
            _keepAliveTimer.Elapsed += ServerKeepalive;
            _keepAliveTimer.Enabled = true;
        }

        public void StopSessionKeepalive() {
            _sessionKeepAliveEnabled = false;
            _keepAliveTimer.Enabled = false;
        }

        /// <summary>
        /// Setting Interval on an enabled System.Timers.Timer restarts its countdown; on a stopped
        /// timer it only changes the next delay.
        /// </summary>
        private void ResetServerKeepAlive() {
            _keepAliveTimer.Interval = SESSION_KEEPALIVE_DELAY;
        }

        /// <summary>
        /// Ping failures are only logged. The timer is re-armed from _sessionKeepAliveEnabled in
        /// finally, whatever the ping's outcome.
        /// </summary>
        private void ServerKeepalive(Object sender, ElapsedEventArgs eea) {
            Exception ex = null;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try {
                _viService.Ping();
            } catch (Exception x) {
                ex = x;
            } finally {
                sw.Stop();
                double elapsed = sw.ElapsedMilliseconds / 1000.0;
                Log.Trace(string.Format("Session Keep-Alive Took {0} sec. to {1}", elapsed, ex == null ? "succeed" : "fail"), UtilsLog.TraceType.Debug);
                _keepAliveTimer.Enabled = _sessionKeepAliveEnabled;
            }
        }

        private System.Timers.Timer _keepAliveTimer;
        private System.Timers.Timer _pingTimer;
        private SoapServiceInfo _ssi;

        /// <summary>
        /// Set from outside the class; IsCallBlocked reads it to refuse new calls and HandleError
        /// to silence their errors.
        /// </summary>
        public bool BlockInvokes;
        /// <summary>
        /// From the keep-alive option; applied to each SoapWebRequest.
        /// </summary>
        private bool _keepAlive;
        private Cookie _sessionCookie;
        private Uri _url;
        private string _connectionGroupName;
        /// <summary>
        /// Limits how many requests are in flight at once; see the constructor for how slots are
        /// taken and returned.
        /// </summary>
        private Semaphore _connectionQueue;
        private int _maxConnections;

        /// <summary>
        /// One-shot with a 60-second first delay; DoPhysicalPing re-arms it after each probe unless
        /// Disconnected.
        /// </summary>
        public void StartPhysicalPing() {
            _pingTimer.AutoReset = false;
            _pingTimer.Interval = PHYSICAL_PING_DELAY;
            _pingTimer.Elapsed -= OnPhysicalPingTimerElapsed;
            _pingTimer.Elapsed += OnPhysicalPingTimerElapsed;
            _pingTimer.Enabled = true;
        }

        public void StopPhysicalPing() {
            _pingTimer.Enabled = false;
        }

        /// <summary>
        /// Called on every assignment of Connected, putting the next probe a full 60 seconds away.
        /// </summary>
        public void ResetPhysicalPing() {
            _pingTimer.Interval = PHYSICAL_PING_DELAY;
        }

        private void OnPhysicalPingTimerElapsed(Object sender, ElapsedEventArgs e) {
            DoPhysicalPing();
        }

        /// <summary>
        /// Until the HTTP port is known, the probe targets Url itself and asks for the port while
        /// Connected. The timer is disabled during the probe, which can block for minutes. A
        /// failure outside Disconnected moves Connected to Unconnected and backs off. Success moves
        /// Unconnected back to Connected, and that reset restores the 60-second delay.
        /// </summary>
        private void DoPhysicalPing() {
            if (_httpPort == null) {
                _httpUrl = Url;
                if (ConnectionState == ConnectState.Connected) {
                    Log.Trace("HTTP port not received yet. Will call GetHttpPort().");
                    GetHttpPort();
                }
            }
            _pingTimer.Enabled = false;

            // Are we still connected physically?
            bool pcOk = PhysicalConnectionExists();
            if (!pcOk && ConnectionState != ConnectState.Disconnected) {
                // Physically unconnected
                if (ConnectionState == ConnectState.Connected) {
                    ConnectionState = ConnectState.Unconnected;
                    CheckConnectionStateChanged(ConnectState.Connected, ConnectState.Unconnected);
                }
                // The backoff also applies while the state is still Unset, although only Connected
                // raises the dropped event.
                _pingTimer.Interval = GetPhysicalPingDelay();
                _numPhysicalPingsFailed++;
            } else {
                // Physical connecton is OK
                if (this.ConnectionState == ConnectState.Unconnected) {
                    ConnectionState = ConnectState.Connected;
                    CheckConnectionStateChanged(ConnectState.Unconnected, ConnectState.Connected);
                }
            }
            // The probe cycle stops for good once the connection is Disconnected.
            if (ConnectionState != ConnectState.Disconnected) {
                _pingTimer.Enabled = true;
            }
        }

        /// <summary>
        /// For example, with 0 failures: 20000 + 1000 = 21000 ms, times a factor from 0.5 to 1.5,
        /// gives 10500 to 31500 ms. With 50 failures, 1.1^50 is about 117.4, giving 137391 ms
        /// scaled to roughly 69 to 206 s. Past about 86 failures every delay hits the 30-minute
        /// cap.
        /// </summary>
        private double GetPhysicalPingDelay() {
            /* Thundering Herd issue avoided: Client side exponential backoff. */
            double exp = Math.Pow(1.1, _numPhysicalPingsFailed) * 1000;
            double withJitter = (STARTINGOFF_UNCONNECTED_PING_DELAY + exp) * (0.5 + new Random().NextDouble()) /* 50% to 150% jitter */;
            return Math.Min(withJitter, MAX_UNCONNECTED_PING_DELAY);
        }

        /// <summary>
        /// Only the move between Connected and Unconnected raises ConnectionDropped or
        /// ConnectionRestored; other changes are silent.
        /// </summary>
        private void CheckConnectionStateChanged(ConnectState oldState, ConnectState newState) {
            if (oldState == newState) return;

            if (oldState == ConnectState.Connected && newState == ConnectState.Unconnected) {
                Log.Trace(string.Format("Lost physical connection to server: {0}", _viService.ConnectionInfo.Url));
                _viService.NotifyClient(new ServiceEventArgsImpl(ServiceEventType.ConnectionDropped));
            } else if (oldState == ConnectState.Unconnected && newState == ConnectState.Connected) {
                Log.Trace(string.Format("Restored physical connection to server: {0}", _viService.ConnectionInfo.Url));
                _viService.NotifyClient(new ServiceEventArgsImpl(ServiceEventType.ConnectionRestored));
            }
        }

        private int ActiveTCPConnections {
            get {
                ServicePoint sp = ServicePointManager.FindServicePoint(Url);
                return sp.CurrentConnections;
            }
        }

        private bool ServerLoggingEnabled {
            // Tests the process-wide log flags for server-side logging, which adds object
            // renderings of successful results.
            get { return (UtilsLog.Enabled & UtilsLog.TraceType.LogSoapServer) != 0; }
        }

        private bool ChannelLoggingEnabled {
            get { return (UtilsLog.Enabled & UtilsLog.TraceType.LogSoapMessage) != 0; }
        }

        private void AddPendingInvocation(MethodInvocationSoapImpl mi) {
            // Keyed by invocation number, which CreateMethodInvocation keeps unique.
            _pendingInvokes.Add(mi.InvocationNumber, mi);
        }

        private void RemoveCompletedInvocation(MethodInvocationSoapImpl mi) {
            _pendingInvokes.Remove(mi.InvocationNumber);
        }

        /// <summary>
        /// Fired with Begin before a call is sent and with End when it completes.
        /// </summary>
        public event InvocationListener MethodInvoked;

        private void OnMethodInvoked(Invocation mi, Activity e) {
            if (MethodInvoked != null) {
                try {
                    // A listener's exception is logged and not passed on, so a failing listener
                    // cannot stop a call from completing.
                    MethodInvoked(mi, e);
                } catch (Exception ex) {
                    Log.Trace(ex);
                }
            }
        }

        #endregion Private Methods

        #region Internal Methods

        /// <summary>
        /// Drops the request bytes, response, headers and timer once logging is done;
        /// DumpMethodResult reads SoapInfo and must run first.
        /// </summary>
        private void FreeMISoapData(MethodInvocationSoapImpl mi) {
            mi.SoapInfo = null;
        }

        /// <summary>
        /// The local named error marks an expected outcome that is logged quietly: a timeout or
        /// cancel of WaitForUpdates, or an SSPI challenge when no SOAP logging is on. Such calls
        /// only log timing, without the ERROR tag. Other errors get the tag and also the message
        /// dumps below.
        /// </summary>
        private void DumpMethodResult(MethodInvocationSoapImpl mi, List<string> tags, bool noStack) {
            MethodInvocationSoapImpl.Info soapInfo = mi.SoapInfo;
            long id = mi.InvocationNumber;
            bool error = false;
            if (mi.Error != null) {
                if (mi.MethodName == VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.WaitForUpdates) {
                    if (mi.Error is RequestTimedOut || mi.Error is Vmomi.Fault.RequestCanceled) {
                        error = true;
                    }
                } else if (mi.MethodName == VmomiSupport.MetaTypes.Vmomi.SessionManager.LoginBySSPI
                    && mi.Error is Vmomi.Fault.SSPIChallenge
                    && (!ChannelLoggingEnabled && !ServerLoggingEnabled)
                    ) {
                    error = true;
                }
                if (!error) {
                    if (tags == null) {
                        tags = new List<string>();
                    }
                    tags.Add("ERROR");
                }
            }
            if (soapInfo.Timer != null) {
                soapInfo.Timer.Log(tags, error, noStack);
            }
            if(error) return;

            bool verboseMethod = false;
            if (soapInfo.SoapMethodName != null) {
                verboseMethod = _verboseMethods.Contains(soapInfo.SoapMethodName);
            }

            // An error, a conversion problem or an assert text forces the raw dump even without
            // channel logging.
            bool dump = mi.Error != null || soapInfo.HasConversionErrors || soapInfo.AssertText != null;

            //allows to ignore the upon-exception dump if we're doing normal message logging already
            if ((ChannelLoggingEnabled || dump ? true : verboseMethod) && soapInfo.SoapResponse != null) {
                LogMessage lm = new LogMessage((tw) => {
                    // The request is written here only when DumpMethodCall has not already logged
                    // it.
                    if (soapInfo.RequestLogState == MethodInvocationSoapImpl.Info.DumpLogState.None) {
                        // Write the request if not already dumped in verbose mode
                        soapInfo.RequestLogState = MethodInvocationSoapImpl.Info.DumpLogState.Logged;
                        tw.WriteLine("RMI Request {0} - {1}", mi.MethodName, mi.InvocationNumber);
                        if (soapInfo.SoapRequest != null) {
                            string request = Encoding.UTF8.GetString(soapInfo.SoapRequest);
                            tw.WriteLine(request);
                        }
                    }

                    if (mi.Error != null) {
                        tw.WriteLine("Method Invocation Error {0} - {1}", mi.MethodName, id);
                        tw.WriteLine("Message: {0}", mi.Error.Message);
                    } else {
                        tw.WriteLine("RMI Result {0} - {1}", mi.MethodName, id);
                    }
                    tw.WriteLine("Server XML:");

                    string sr = soapInfo.SoapResponse;
                    sr = sr.Trim();
                    // A blank response gets a placeholder. Otherwise the XML is reindented through
                    // XML_SETTINGS, and text that does not parse is written as is.
                    if (sr == string.Empty) {
                        tw.WriteLine("[Empty Soap Response]");
                    } else {
                        try {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(sr);

                            using (XmlWriter writer = XmlWriter.Create(tw, XML_SETTINGS)) {
                                doc.Save(writer);
                            }
                        } catch {
                            tw.WriteLine(sr);
                        }
                    }
                });
                UtilsLog.TraceType type = UtilsLog.TraceType.Write;
                if (dump) {
                    type |= UtilsLog.TraceType.Error;
                } else if (verboseMethod) {
                    type |= UtilsLog.TraceType.Verbose;
                }
                //this condition is to prevent serializing the response when it won't be dumped
                bool enabled = (UtilsLog.Enabled & type) != 0;
                // When the chosen trace flags are off, only a warning is traced instead of the
                // dump.
                if (enabled) {
                    string text = FilterPassword(lm.ToString(), mi);
                    Log.Trace(text, "SoapMsg", type | UtilsLog.TraceType.BigText);
                } else {
                    Log.Trace("ShouldDumpResponse was specified, however logger setting prevented the dump", "SoapMsg", UtilsLog.TraceType.Warning | UtilsLog.TraceType.BigText);
                }
                // Asserted after the dump so the log already holds the response XML.
                if (soapInfo.AssertText != null) {
                    VIDebug.Assert(false, soapInfo.AssertText, "Invoke # " + mi.InvocationNumber);
                }
                if (soapInfo.HasConversionErrors) {
                    // HideConversionAssert reads true, so conversion errors end up as a logged
                    // warning rather than an assert.
                    if (HideConversionAssert) {
                        Log.Trace(SOAP_CONVERSION_ERROR, UtilsLog.TraceType.Warning);
                    } else {
                        VIDebug.Assert(false, SOAP_CONVERSION_ERROR, "Invoke # " + mi.InvocationNumber);
                    }
                }
            }

            // Renders successful results as object XML under SrvMsg; errors are logged below
            // instead.
            if (ServerLoggingEnabled) {
                if (mi.Error == null) {
                    LogMessage lm = new LogMessage((tw) => {
                        tw.WriteLine("RMI Result {0} - {1}", mi.MethodName, id);
                        SoapLogger.WriteXml(tw, "Result", mi.ReturnValue);
                    });
                    Log.Trace(FilterPassword(lm.ToString(), mi), "SrvMsg", UtilsLog.TraceType.Result);
                }
            }

            // Every error is also logged at Error level, whether or not a raw dump was written.
            if (mi.Error != null) {
                LogMessage lm = new LogMessage((tw) => {
                    tw.WriteLine("RMI Error {0} - {1}", mi.MethodName, id);
                    SoapLogger.WriteXml(tw, "Error", mi.Error);
                });
                Log.Trace(FilterPassword(lm.ToString(), mi), UtilsLog.TraceType.Error | UtilsLog.TraceType.BigText);
            }
        }

        /// <summary>
        /// Returns null when either input is null. The five patterns remove matched elements
        /// entirely, in order. For login methods every item element is also emptied, so
        /// "&lt;item&gt;abc&lt;/item&gt;" becomes "&lt;item&gt;&lt;/item&gt;". Elements with nested
        /// tags inside do not match and stay as they are.
        /// </summary>
        private string FilterPassword(string inLogMessage, MethodInvocationSoapImpl mi) {
            if (inLogMessage == null || mi == null) {
                return null;
            }
            string logMessageAfterFilter = PASSWORD_MATCH_REGEX.Replace(inLogMessage, "");
            logMessageAfterFilter = USERNAME_MATCH_REGEX.Replace(logMessageAfterFilter, "");
            logMessageAfterFilter = PASSWORD3_MATCH_REGEX.Replace(logMessageAfterFilter, "");
            logMessageAfterFilter = KV_USERNAME_MATCH_REGEX.Replace(logMessageAfterFilter, "");
            logMessageAfterFilter = KV_PASSWORD_MATCH_REGEX.Replace(logMessageAfterFilter, "");
            //checking if this is a logging method and need to apply the second filter
            if (mi.MethodName == VmomiSupport.MetaTypes.Vmomi.SessionManager.Login ||
                mi.MethodName == VmomiSupport.MetaTypes.Vmomi.SessionManager.LoginBySessionTicket ||
                mi.MethodName == VmomiSupport.MetaTypes.Vmomi.SessionManager.LoginBySSLThumbprint ||
                mi.MethodName == VmomiSupport.MetaTypes.Vmomi.SessionManager.LoginBySSPI ||
                mi.MethodName == VmomiSupport.MetaTypes.Vmomi.SessionManager.LoginExtension) {
                logMessageAfterFilter = PASSWORD_MATCH_REGEX2.Replace(logMessageAfterFilter, PASSWORD_MASK2);
            }
            return logMessageAfterFilter;
        }

        #region Process Invoke Request

        //created by a method invocation call from the user or the system
        private MethodInvocationSoapImpl CreateMethodInvocation() {
            MethodInvocationSoapImpl mi;

            // The increment and the construction share the lock, so invocation numbers start at 1
            // and are never given out twice.
            lock (_invocationLock) {
                _invokeCount++;
                mi = new MethodInvocationSoapImpl(_invokeCount);
            }

            return mi;
        }

        private uint _invokeCount;

        /// <summary>
        /// A Disconnected connection throws at once rather than queuing. Seconds become
        /// milliseconds, so 30 becomes 30000 and -1 stays -1. The signal then goes to
        /// MainUiPostUtils.PaintAllForms before the result is read. Logging and freeing happen
        /// here, not on the completion thread, because SignalInvokeCompleted sends calls with a
        /// Signal straight to InvokeCallback.
        /// </summary>
        private object DoInvokeSync(ManagedObject mo, MethodName methodName, object[] parameters, int timeoutSecs) {
            MethodInvocationSoapImpl mi = CreateMethodInvocation();
            mi.Target = mo;
            mi.Args = parameters;
            mi.MethodName = methodName;
            MethodInvocationSoapImpl.Info mii = mi.SoapInfo;
            mii.CreateSignal();
            // Skips the two innermost frames, so the recorded stack starts further out in the
            // calling code.
            mi.StackTrace = new StackTrace(2, true /* needFileInfo */);
            if (ConnectionState == ConnectState.Disconnected) {
                throw new SilentException(new ConnectionError(CONNECTION_CLOSED));
            }
            int timeout = (timeoutSecs == -1) ? -1 : timeoutSecs * 1000;
            DoInvokeInternal(timeout, mi);
            MainUiPostUtils.PaintAllForms(mii.Signal);

            List<string> logTags = null;
            // The stack is logged only for failed calls, and for calls made on a message-loop
            // thread when the thread check is on.
            bool pumping = mi.Error != null;
            if (_doClientThreadCheck) {
                if (System.Windows.Forms.Application.MessageLoop) {
                    if (logTags == null) {
                        logTags = new List<string>();
                    }
                    logTags.Add("WINTHREAD");
                    pumping = true;
                }
            }
            bool nostack = !pumping;
            DumpMethodResult(mi, logTags, nostack);
            FreeMISoapData(mi);
            if (mi.Error != null) {
                // An error that already has a stack trace is wrapped in TargetInvocationException
                // so its original trace survives; one without a trace is thrown as is.
                if (!String.IsNullOrEmpty(mi.Error.StackTrace)) {
                    throw new TargetInvocationException(mi.Error.Message, mi.Error);
                } else {
                    throw mi.Error;
                }
            }
            return mi.ReturnValue;
        }

        /// <summary>
        /// Returns the invocation at once, and the handler h runs on completion. On a Disconnected
        /// connection, completion is queued to the thread pool so the caller holds the object
        /// before h fires. An unknown method name only asserts here and is not passed to
        /// DoInvokeInternal.
        /// </summary>
        public MethodInvocation DoBeginInvoke(ManagedObject mo, MethodName methodName, MethodInvocationReturnHandler h, object[] parameters, int timeoutSecs) {
            string methodString = methodName.ToString();
            MethodInvocationSoapImpl mi = CreateMethodInvocation();
            Type returnType = methodName.MethodInfo.ReturnType;
            mi.Target = mo;
            mi.Args = parameters;
            mi.MethodName = methodName;
            mi.Completed += h;
            mi.StackTrace = new StackTrace(2, true /* needFileInfo */);

            if (ConnectionState == ConnectState.Disconnected) {
                mi.Error = new SilentException(new ConnectionError(CONNECTION_CLOSED));
                ThreadPool.QueueUserWorkItem(delegate(Object obj) { SignalInvokeCompleted(mi); });
                return mi;
            }

            // Headers are set here on the caller's thread, before any queuing; DoInvokeInternal's
            // own call then returns early.
            SetSoapHeaders(mi);

            string soapMethodName = _ssi.MethodMap.GetSoapMethodInfo(methodName);
            if (soapMethodName == null) {
                VIDebug.Assert(false, "Unknown method " + methodString);
            } else {
                int timeout = (timeoutSecs == -1) ? -1 : timeoutSecs * 1000;
                try {
                    DoInvokeInternal(timeout, mi);
                } catch (Exception x) {
                    // Unlike DoInvokeInternal's own catch, this stores the exception without VMODL
                    // conversion.
                    mi.Error = x;
                    SignalInvokeCompleted(mi);
                }
            }

            return mi; // this must be returned here, before any callbacks
        }

        /// <summary>
        /// Successful CreateFilter results are tagged with the new object's Id, and successes are
        /// logged without a stack. An exception from the user's callback is caught, logged and
        /// raised as an Unhandled service event instead of escaping onto the pool thread.
        /// </summary>
        private void OnAsyncInvokeCompleted(MethodInvocationSoapImpl mi) {
            try {
                List<string> tags = null;
                bool noStack = false;
                if (mi.Error == null) {
                    noStack = true;
                    if (mi.ActionName.EndsWith("CreateFilter")) {
                        ManagedObject mobject = mi.ReturnValue as ManagedObject;
                        if (mobject != null) {
                            if (tags == null) {
                                tags = new List<string>();
                            }
                            tags.Add(mobject.Id);
                        }
                    }
                }
                DumpMethodResult(mi, tags, noStack);
                FreeMISoapData(mi);
                mi.InvokeCallback();
            } catch (Exception ex) {
                string text = "An unhandled exception reached soap transport from an asynchronous callback.";
                Log.Trace(text, ex, "SoapTransport");
                ServiceEventArgsInternal sea = new ServiceEventArgsImpl(ServiceEventType.Unhandled, ex);
                _viService.NotifyClient(sea);
            }
        }

        #endregion Process Invoke Request

        #region Process Invoke Response

        /// <summary>
        /// Writes an Envelope that declares the xsd and xsi namespaces, an optional Header, and a
        /// Body holding one element named after the SOAP method in the service namespace.
        /// ToSoapConvertor fills in the target and arguments. MarkTime and AddToSerialization
        /// bracket the work, even when it throws.
        /// </summary>
        private void BuildRequest(MethodInvocationSoapImpl mi) {
            MethodInvocationSoapImpl.Info soapMethodInfo = mi.SoapInfo;
            soapMethodInfo.Timer.MarkTime();
            ConvertContext ctx = new ConvertContext(_transport, mi);
            try {
            byte[] request = null;
            int len = 0;

            // Starts at 4096 bytes and grows as the envelope needs.
            using (MemoryStream stm = new MemoryStream(4096 /* no point in looking at stm.Length here, it is more expensive */)) {
                using (XmlWriter writer = XmlWriter.Create(stm, XML_DOC_SETTINGS)) {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                    writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                    writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");

                    #region Write SOAP Headers

                    Dictionary<string, XmlNode> headers = mi.SoapInfo.Headers;
                    if (headers != null && headers.Count > 0) {
                        writer.WriteStartElement("soap", "Header", "http://schemas.xmlsoap.org/soap/envelope/");
                        foreach (KeyValuePair<string, System.Xml.XmlNode> kvp in headers) {
                            // Entries with a null node or empty key are skipped. A node with inner
                            // XML is copied raw inside an element named by the key, and one
                            // without is written with its Value as text.
                            if (kvp.Value != null && !string.IsNullOrEmpty(kvp.Key)) {
                                if (!string.IsNullOrEmpty(kvp.Value.InnerXml)) {
                                    writer.WriteStartElement(kvp.Key);
                                    writer.WriteRaw(kvp.Value.InnerXml);
                                    writer.WriteEndElement();
                                } else {
                                    writer.WriteElementString(kvp.Key, kvp.Value.Value);
                                }
                            }
                        }
                        writer.WriteEndElement();
                    }

                    #endregion Write SOAP Headers

                    writer.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
                    writer.WriteStartElement(soapMethodInfo.SoapMethodName, _ssi.SoapNamespace);

                    ToSoapVisitor.SetNamespaceAttribute(writer, _ssi.SoapNamespace);

                    ToSoapConvertor.Convert(ctx, writer, mi.Target, mi.Args, mi.MethodName.MethodInfo, _ssi.SoapNamespace);
                    writer.WriteEndElement();

                    // Closes Body, then Envelope.
                    writer.WriteEndElement();
                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                }

                // GetBuffer returns the whole internal array, which can be longer than the written
                // data, so its length is trimmed to Length below.
                request = stm.GetBuffer();
                len = (int)stm.Length;
            }

            Array.Resize(ref request, len);

            soapMethodInfo.SoapRequest = request;
            } finally {
            soapMethodInfo.Timer.AddToSerialization();
        }
        }

        /// <summary>
        /// An empty response returns with any error the transport already set. Malformed XML
        /// becomes InternalError only when no error exists yet, and is otherwise just logged. A
        /// parsed result always replaces ReturnValue, but replaces Error only when the parse
        /// produced one.
        /// </summary>
        private void ParseResponse(MethodInvocationSoapImpl mi, out bool errorsOccurred) {
            errorsOccurred = false;

            MethodInvocationSoapImpl.Info soapMethodInfo = mi.SoapInfo;
            soapMethodInfo.Timer.MarkTime();

            try {

                if (String.IsNullOrEmpty(soapMethodInfo.SoapResponse)) {
                    return;
                }

                XmlDocument doc = new XmlDocument();
                try {
                    doc.LoadXml(soapMethodInfo.SoapResponse);
                } catch (XmlException xe) {
                    if (mi.Error == null) {
                        mi.Error = new InternalError(xe);
                    } else {
                        Log.Trace("Error parsing xml - request # " + mi.InvocationNumber, xe, "SoapExp");
                    }
                    // even if the server response is invalid
                    //  the invocation might be ok (eg: async callbacks)
                    return;
                }

                ParseResponseResult res = ParseResponseImpl(_transport, mi, doc, mi.MethodName.MethodInfo.ReturnType);

                if (res.AssertText != null) {
                    soapMethodInfo.AssertText = res.AssertText;
                }

                mi.ReturnValue = res.ReturnValue;
                if (res.Error != null) {
                    mi.Error = res.Error;
                }
                errorsOccurred = res.HasConversionErrors;

            } finally {
                soapMethodInfo.Timer.AddToSerialization();
            }
        }



        /// <summary>
        /// Runs the same parsing with no invocation attached. An invalid document throws
        /// XmlException here instead of being turned into an InternalError.
        /// </summary>
        internal ParseResponseResult TestParseResponse(string soapResponse, Type returnType) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(soapResponse);
            ParseResponseResult result = ParseResponseImpl(_transport, null, doc, returnType);
            return result;
        }

        public struct ParseResponseResult {
            public bool HasConversionErrors;
            public Exception Error;
            public object ReturnValue;
            public string AssertText;
        }

        /// <summary>
        /// Expects the Envelope's first child to be Body, and reads the Body's first child. A name
        /// ending in Fault is a SOAP fault: faultstring gives the message, and the detail's first
        /// child becomes the fault object. Without a fault object the result is a ConnectionError
        /// carrying the fault string. Otherwise the localized fault, with its message resolved,
        /// becomes the error.
        /// </summary>
        static ParseResponseResult ParseResponseImpl(TransportInternal transport, MethodInvocation mi, XmlDocument doc, Type returnType) {
            ConvertContext ctx = new ConvertContext(transport, mi);
            ParseResponseResult res = new ParseResponseResult();
            res.HasConversionErrors = false;

            XmlNode node = doc.DocumentElement;
            if (node == null) {
                // Structural problems set only AssertText, leaving the return value and error
                // empty; DumpMethodResult later dumps and asserts.
                res.AssertText = "Does not have document element";
            } else if (!node.Name.EndsWith("Envelope")) {
                res.AssertText = "Did not reach soap envelope";
            } else {
                node = node.ChildNodes[0];
                if (!node.Name.EndsWith("Body")) {
                    res.AssertText = "Did not reach soap body";
                } else {
                    node = node.ChildNodes[0];
                    if (node.Name.EndsWith(FAULT_PREFIX)) {
                        // This is a SOAP fault
                        LocalizedMethodFault lmf = new LocalizedMethodFault();
                        foreach (XmlNode child in node.ChildNodes) {
                            if (child.LocalName == "faultstring") {
                                lmf.LocalizedMessage = child.InnerText;
                            } else if (child.LocalName == "detail") {
                                XmlNode faultDetailNode = null;
                                if (child.ChildNodes.Count > 0) {
                                    faultDetailNode = child.ChildNodes[0];
                                }
                                XmlNode detailRes = null;

                                if (faultDetailNode != null) {
                                    Type faultType = null;
                                    string faultDetailName = ToVmodlConvertor.GetNodeSoapTypeName(faultDetailNode);
                                    // When the node carries no SOAP type name, its local name is
                                    // tried, then the same name without a trailing Fault. For
                                    // example, NotAuthenticatedFault is tried first, then
                                    // NotAuthenticated. When the node has its own type name,
                                    // faultType stays null here.
                                    if (String.IsNullOrEmpty(faultDetailName)) {
                                        faultDetailName = faultDetailNode.LocalName;
                                        if (!String.IsNullOrEmpty(faultDetailName)) {
                                            faultType = ctx.NameMap.TryToVmodlType(faultDetailName);
                                            if (faultType == null) {
                                                if (faultDetailName.EndsWith(FAULT_PREFIX)) {
                                                    int pos = faultDetailName.Length - FAULT_PREFIX.Length;
                                                    faultDetailName = faultDetailName.Substring(0, pos);
                                                }
                                                faultType = ctx.NameMap.TryToVmodlType(faultDetailName);
                                            }
                                        }
                                    }
                                    // Names that resolve to nothing fall back to FaultObject, so a
                                    // fault object is always built from a non-empty detail.
                                    faultType = faultType ?? typeof(FaultObject);// default to FaultObject.
                                    FaultObject faultObject = ToVmodlConvertor.Convert(ctx, faultDetailNode, faultType, out res.HasConversionErrors, out detailRes) as FaultObject;
                                    lmf.Fault = faultObject;
                                }
                            }
                        }

                        if (lmf.Fault == null) {
                            res.Error = new ConnectionError(lmf.LocalizedMessage);
                        } else {
                            ToVmodlConvertor.ResolveCoreErrorMessage(ctx, lmf);
                            res.Error = lmf.LocalizedFault;
                        }
                    } else {
                        // ChildNodes[0] yields null when the response element is empty. A first
                        // child named anything but returnval is also treated as no result before
                        // conversion.
                        XmlNode result = node.ChildNodes[0];
                        if (result != null && result.LocalName != "returnval") {
                            result = null;
                        }
                        res.ReturnValue = ToVmodlConvertor.Convert(ctx, result,
                                                    returnType,
                                                    out res.HasConversionErrors,
                                                    out result);
                    }
                }
            }
            return res;
        }

        #endregion Process Invoke Response

        #endregion Internal Methods
        /// <summary>
        /// Set once in CreateOperationIDBase and shared as the prefix of every operationID header
        /// this wrapper sends.
        /// </summary>
        uint _operationIDBase;
    }
}
