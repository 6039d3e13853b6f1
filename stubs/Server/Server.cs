// Stand-in for the management server, for the library's tests and its example (not the real
// server). This file: the HTTP listener (127.0.0.1 only), sessions, and the SOAP methods other
// than the property collector's. Start it with Start(port) in-process or from Program.Main.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace StandInServer
{
   /// <summary>One SOAP call: the operation element, its target and the caller's session.</summary>
   sealed class Call
   {
      public XmlElement Op;
      public Mor This;
      public MObj Target;
      public Session S;

      /// <summary>A parameter by name (the element name is the parameter name).</summary>
      public XmlElement Arg(string name) { return Wire.Kid(Op, name); }
      public string Str(string name) { return Wire.Text(Op, name); }
      public Mor MorArg(string name) { return Wire.ToMor(Arg(name)); }
   }

   /// <summary>A SOAP request as received: HTTP headers, body bytes and the parsed envelope.</summary>
   public sealed class Request
   {
      public System.Collections.Specialized.NameValueCollection Headers;
      public byte[] Body;
      public XmlDocument Envelope;
   }

   public sealed partial class Server : IDisposable
   {
      public const string CookieName = "evteto_soap_session";
      public readonly Inventory Data;
      public int Port { get; private set; }
      /// <summary>While set, the server does not listen: connections are refused (a lost connection, for tests).</summary>
      public bool Offline
      {
         get { return _offline; }
         set
         {
            lock (_requests)
            {
               if (value == _offline) return;
               _offline = value;
               if (value) _listener.Close(); else Listen();
            }
         }
      }
      volatile bool _offline;

      /// <summary>The next call of this operation gets no reply: its connection is closed once the
      /// request is read (a connection broken mid-call, for tests).</summary>
      public void CutNext(string op) { _cut = op; }
      string _cut;

      /// <summary>Closes the connection under a request. Mono's listener cannot (its Response.Abort
      /// sends an empty reply), so there the socket is taken from the listener's connection.</summary>
      static void Cut(HttpListenerContext ctx)
      {
         const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
         object cnc = typeof(HttpListenerContext).GetProperty("Connection", hidden)?.GetValue(ctx);
         ((Socket)cnc?.GetType().GetField("sock", hidden)?.GetValue(cnc))?.Close();
         ctx.Response.Abort();
      }

      HttpListener _listener;
      readonly Dictionary<string, Request> _requests = new Dictionary<string, Request>();
      volatile bool _stopped;
      long _nextId;
      readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
      readonly Dictionary<string, CollectorState> _mainCollectors = new Dictionary<string, CollectorState>();
      /// <summary>Tickets from AcquireSessionTicket / AcquireCloneTicket: ticket to the issuing
      /// session. Shared by the servers of one process, so a ticket from one logs in at a peer.</summary>
      static readonly Dictionary<string, Session> _tickets = new Dictionary<string, Session>();
      readonly Dictionary<string, Func<Call, object>> _methods = new Dictionary<string, Func<Call, object>>();
      static readonly HashSet<string> NoSessionNeeded = new HashSet<string> {
         "RetrieveServiceContent", "RetrieveContent", "RetrieveInternalContent", "CurrentTime", "Login",
         "LoginBySessionTicket", "CloneSession", "LoginBySSPI" };

      /// <summary>Loads the data file (default: inventory.xml beside the program).</summary>
      public Server(string dataFile = null) : this(Inventory.Load(dataFile)) { }

      public Server(Inventory data)
      {
         Data = data;
         Register(c => Content(c, "content"), "RetrieveServiceContent", "RetrieveContent");
         Register(c => Content(c, "internalContent"), "RetrieveInternalContent");
         Register(c => DateTime.UtcNow, "CurrentTime");
         Register(Login, "Login");
         Register(c => { End(c.S); return null; }, "Logout");
         Register(c => c.S.LoggedIn ? c.S.ToUserSession() : null, "GetCurrentSession");
         Register(c => NewTicket(c.S, "cst-"), "AcquireSessionTicket");
         Register(c => NewTicket(c.S, "cct-"), "AcquireCloneTicket");
         Register(LoginByTicket, "LoginBySessionTicket", "CloneSession");
         Register(LoginBySspi, "LoginBySSPI");
         Register(c => _sessions.Values.Any(s => s.LoggedIn && s.Key == c.Str("sessionID") && s.User == c.Str("userName")), "SessionIsActive");
         Register(TerminateSession, "TerminateSession");
         Register(c => RetrieveProperties(c, false), "RetrieveProperties", "RetrieveContents");
         Register(c => RetrieveProperties(c, true), "RetrievePropertiesEx");
         // This stub answers every ContinueRetrievePropertiesEx with an InvalidArgument fault on
         // the token, whatever token is sent; the real server returns the next part of a result
         // that an earlier RetrievePropertiesEx left unfinished.
         Register(c => { throw new Fault("InvalidArgument", "No such token").With("invalidProperty", "token"); }, "ContinueRetrievePropertiesEx");
         Register(CreateFilter, "CreateFilter");
         Register(Destroy, "Destroy", "DestroyPropertyFilter", "DestroyPropertyCollector", "DestroyView");
         Register(c => WaitForUpdates(c, null), "WaitForUpdates");
         Register(c => WaitForUpdates(c, 0), "CheckForUpdates");
         Register(c =>
         {
            string max = Wire.Text(c.Arg("options"), "maxWaitSeconds");
            return WaitForUpdates(c, max == null ? (int?)null : int.Parse(max));
         }, "WaitForUpdatesEx");
         Register(CancelWaitForUpdates, "CancelWaitForUpdates");
         Register(CreatePropertyCollector, "CreatePropertyCollector");
         Register(CreateContainerView, "CreateContainerView");
         Register(CreateInventoryView, "CreateInventoryView");
         Register(CreateListView, "CreateListView", "CreateListViewFromView");
         Register(c => OpenCloseFolder(c, true), "OpenInventoryViewFolder", "OpenFolder");
         Register(c => OpenCloseFolder(c, false), "CloseInventoryViewFolder", "CloseFolder");
         Register(ModifyListView, "ModifyListView", "Modify", "ResetListView", "Reset", "ResetListViewFromView");
         Register(QueryOptions, "QueryOptions");
         Register(UpdateOptions, "UpdateOptions", "UpdateValues");
         Register(c => c.Target.Props["supportedSwitchSpec"], "QueryAvailableDvsSpec", "QuerySupportedSwitchSpec");
         Register(QueryCompatibleHostSpec, "QueryDvsCompatibleHostSpec", "QueryCompatibleHostSpec");
         Register(c => c.Target.Props["endpoint"], "QueryServiceEndpointList");
         Register(SetField, "SetField");
      }

      void Register(Func<Call, object> f, params string[] names) { foreach (string n in names) _methods[n] = f; }

      // ---- start and stop ----

      /// <summary>Listens on 127.0.0.1 at port (0: a free port) for HTTP, and at nfcPort (0: a free
      /// port) for authd/NFC, serving until Stop.</summary>
      public void Start(int port, int nfcPort = 0)
      {
         _stopped = false;
         // A free port is probed and then bound; another server may take it in between: retry.
         for (int tries = 0; ; tries++)
         {
            Port = port != 0 ? port : FreePort();
            try
            {
               Listen();
               break;
            }
            catch (Exception e) when (port == 0 && tries < 20 && (e is HttpListenerException || e is SocketException))
            {
            }
         }
         StartNfc(nfcPort);
         Data.SetPort(Port, NfcPort);
      }

      static int FreePort()
      {
         var probe = new TcpListener(IPAddress.Loopback, 0);
         probe.Start();
         int port = ((IPEndPoint)probe.LocalEndpoint).Port;
         probe.Stop();
         return port;
      }

      void Listen()
      {
         var l = new HttpListener();
         l.Prefixes.Add("http://127.0.0.1:" + Port + "/");
         l.Start();
         _listener = l;
         new Thread(() => Loop(l)) { IsBackground = true, Name = "StandInServer" }.Start();
      }

      public string Url { get { return "http://127.0.0.1:" + Port + "/sdk"; } }

      public void Stop()
      {
         _stopped = true;
         lock (Data.Sync) Monitor.PulseAll(Data.Sync);
         try { if (_listener != null) _listener.Close(); } catch (Exception) { }
         try { if (_nfc != null) _nfc.Stop(); } catch (Exception) { }
      }

      public void Dispose() { Stop(); }

      /// <summary>Ends every session, as when the server drops them; clients get NotAuthenticated.</summary>
      public void EndAllSessions()
      {
         Data.Change(() => { foreach (var s in _sessions.Values.ToList()) End(s); });
      }

      /// <summary>Lists the peer's own endpoints in this server's service directory, as linked
      /// servers do. Two stand-ins from one data file share its instance UUID, so a peer that has
      /// this server's UUID first gets a new one (in its about info and its endpoints' UUIDs and
      /// names).</summary>
      public void ListPeer(Server peer)
      {
         string own = (string)Data.Get("ServiceInstance", "content.about.instanceUuid");
         string theirs = (string)peer.Data.Get("ServiceInstance", "content.about.instanceUuid");
         if (own == theirs)
         {
            string fresh = Guid.NewGuid().ToString();
            peer.Data.Change(() =>
            {
               peer.Data.Set("ServiceInstance", "content.about.instanceUuid", fresh);
               foreach (DObj e in ((Arr)peer.Data.Get("ServiceDirectory", "endpoint")).Items)
                  if ((string)e["instanceUuid"] == theirs)
                  {
                     e["instanceUuid"] = fresh;
                     e["instanceName"] = ((string)e["instanceName"]).Replace(theirs, fresh);
                  }
            });
            theirs = fresh;
         }
         var listed = ((Arr)peer.Data.Get("ServiceDirectory", "endpoint")).Items.Where(e => (string)((DObj)e)["instanceUuid"] == theirs).ToList();
         Data.Change(() => ((Arr)Data.Get("ServiceDirectory", "endpoint")).Items.AddRange(listed));
      }

      /// <summary>The last request of an operation as received (for tests to see the wire), or null.</summary>
      public Request LastRequest(string op)
      {
         Request r;
         lock (_requests) return _requests.TryGetValue(op, out r) ? r : null;
      }

      /// <summary>Sessions logged in now (for tests).</summary>
      public int LoggedInSessions { get { lock (Data.Sync) return _sessions.Values.Count(s => s.LoggedIn); } }

      void Loop(HttpListener l)
      {
         while (!_stopped && l.IsListening)
         {
            HttpListenerContext ctx;
            try { ctx = l.GetContext(); }
            catch (Exception) { continue; }
            new Thread(() => Handle(ctx, l)) { IsBackground = true }.Start();
         }
      }

      void Handle(HttpListenerContext ctx, HttpListener l)
      {
         try
         {
            string path = ctx.Request.Url.AbsolutePath;
            byte[] body;
            int status = 200;
            string type = "text/xml; charset=utf-8";
            if (ctx.Request.HttpMethod == "POST" && path.TrimEnd('/') == "/sdk")
            {
               Session s = SessionOf(ctx);
               body = Soap(ctx, s, out status);
               if (body == null) { Cut(ctx); return; }
               ctx.Response.AddHeader("Set-Cookie", CookieName + "=\"" + s.Cookie + "\"; Path=/; HttpOnly;");
            }
            else if (path.StartsWith("/sdk/vimService"))
               body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><definitions xmlns=\"http://schemas.xmlsoap.org/wsdl/\" targetNamespace=\"urn:vim25Service\"/>");
            else if (path == "/client/clients.xml" && Data.ClientsXml != null)
               body = Encoding.UTF8.GetBytes(Data.ClientsXml);
            else if (Data.Files.TryGetValue(path, out body))
               type = "text/plain; charset=utf-8";
            else
            {
               status = 404;
               type = "text/plain";
               body = Encoding.UTF8.GetBytes("Not found: " + path);
            }
            if (!l.IsListening)   // went offline meanwhile: the request is not served
            {
               status = 503;
               body = new byte[0];
            }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
         }
         catch (Exception e)
         {
            if (!(e is HttpListenerException || e is IOException || e is ObjectDisposedException))
               Console.Error.WriteLine("stand-in server: " + e);
            try { ctx.Response.Abort(); } catch (Exception) { }
         }
      }

      Session SessionOf(HttpListenerContext ctx)
      {
         string cookie = null;
         string header = ctx.Request.Headers["Cookie"] ?? "";
         foreach (string part in header.Split(';'))
         {
            int eq = part.IndexOf('=');
            if (eq > 0 && part.Substring(0, eq).Trim() == CookieName) cookie = part.Substring(eq + 1).Trim().Trim('"');
         }
         lock (Data.Sync)
         {
            Session s;
            if (cookie == null || !_sessions.TryGetValue(cookie, out s))
            {
               s = new Session { Cookie = Guid.NewGuid().ToString("N"), Key = Guid.NewGuid().ToString().ToUpperInvariant(),
                  Ip = ctx.Request.RemoteEndPoint.Address.ToString(), Agent = ctx.Request.UserAgent };
               _sessions[s.Cookie] = s;
            }
            return s;
         }
      }

      byte[] Soap(HttpListenerContext ctx, Session s, out int status)
      {
         status = 200;
         string opName = "Unknown";
         try
         {
            var raw = new MemoryStream();
            ctx.Request.InputStream.CopyTo(raw);
            var doc = new XmlDocument();
            doc.Load(new MemoryStream(raw.ToArray()));
            var bodyEl = Wire.Kid(doc.DocumentElement, "Body");
            var op = Wire.Kids(bodyEl).FirstOrDefault();
            if (op == null) throw new Fault("InvalidRequest", "The request has no operation");
            opName = op.LocalName;
            lock (_requests) _requests[opName] = new Request { Headers = ctx.Request.Headers, Body = raw.ToArray(), Envelope = doc };
            string cut = _cut;
            if (cut == opName && Interlocked.CompareExchange(ref _cut, null, cut) == cut) return null;
            object result;
            lock (Data.Sync)
            {
               var call = new Call { Op = op, S = s, This = Wire.ToMor(Wire.Kid(op, "_this")) };
               result = Dispatch(call);
               Monitor.PulseAll(Data.Sync);   // waiting WaitForUpdates see the filters and views a call changed
            }
            return Wire.Response(opName, result);
         }
         catch (Fault f)
         {
            status = 500;
            return Wire.FaultResponse(f);
         }
         catch (Exception e)
         {
            status = 500;
            return Wire.FaultResponse(new Fault("SystemError", e.Message).With("reason", e.GetType().Name + " in " + opName));
         }
      }

      object Dispatch(Call c)
      {
         Func<Call, object> m;
         if (!_methods.TryGetValue(c.Op.LocalName, out m))
            throw new Fault("NotSupported", "The operation " + c.Op.LocalName + " is not implemented by the stand-in server");
         if (!c.S.LoggedIn && !NoSessionNeeded.Contains(c.Op.LocalName)) throw NotAuthenticated();
         if (c.This == null) throw new Fault("InvalidRequest", "The request has no _this");
         c.Target = Data.Find(c.This.Id);
         if (c.Target == null)
            throw new Fault("ManagedObjectNotFound", "The object has already been deleted or has not been completely created").With("obj", c.This);
         if (c.Target.Owner != null && c.Target.Owner != c.S)
            throw new Fault("ManagedObjectNotFound", "The object belongs to another session").With("obj", c.This);
         c.S.LastActive = DateTime.UtcNow;
         return m(c);
      }

      Fault NotAuthenticated()
      {
         var sm = Data.FindType("SessionManager");
         return new Fault("NotAuthenticated", "The session is not authenticated.").With("object", sm == null ? null : sm.Ref, "privilegeId", "System.View");
      }

      // ---- service instance and sessions ----

      object Content(Call c, string name)
      {
         var d = c.Target.Props[name] as DObj;
         if (d == null) throw new Fault("NotSupported", name + " is not available");
         return d;
      }

      void LogIn(Session s, string user, string locale)
      {
         s.User = user;
         s.Locale = string.IsNullOrEmpty(locale) ? "en" : locale;
         s.LoggedIn = true;
         s.LoginTime = s.LastActive = DateTime.UtcNow;
         Data.Generation++;
         Monitor.PulseAll(Data.Sync);
      }

      object Login(Call c)
      {
         string user = c.Str("userName"), password = c.Str("password") ?? "";
         string expected;
         if (user == null || !Data.Users.TryGetValue(user, out expected) || expected != password)
            throw new Fault("InvalidLogin", "Cannot complete login due to an incorrect user name or password.");
         LogIn(c.S, user, c.Str("locale"));
         return c.S.ToUserSession();
      }

      /// <summary>The stand-in SSPI token is the base64 of "sspi:" and the user name the client's
      /// system vouches for (any name, as with a domain account).</summary>
      object LoginBySspi(Call c)
      {
         string user = null;
         try { user = Encoding.UTF8.GetString(Convert.FromBase64String(c.Str("base64Token") ?? "")); } catch (FormatException) { }
         if (user == null || !user.StartsWith("sspi:") || user.Length == 5)
            throw new Fault("InvalidLogin", "Cannot complete login due to an incorrect user name or password.");
         LogIn(c.S, user.Substring(5), c.Str("locale"));
         return c.S.ToUserSession();
      }

      object NewTicket(Session s, string prefix)
      {
         string t = prefix + Guid.NewGuid().ToString("N");
         lock (_tickets) _tickets[t] = s;
         return t;
      }

      /// <summary>LoginBySessionTicket and CloneSession: a ticket is good once, while its session lives.</summary>
      object LoginByTicket(Call c)
      {
         string ticket = c.Str("ticket") ?? c.Str("cloneTicket") ?? Wire.Kids(c.Op).Where(e => e.LocalName != "_this").Select(e => e.InnerText.Trim()).FirstOrDefault();
         Session from;
         lock (_tickets)
         {
            if (ticket == null || !_tickets.TryGetValue(ticket, out from) || !from.LoggedIn)
               throw new Fault("InvalidLogin", "Cannot complete login due to an incorrect ticket.");
            _tickets.Remove(ticket);
         }
         LogIn(c.S, from.User, from.Locale);
         return c.S.ToUserSession();
      }

      void End(Session s)
      {
         s.LoggedIn = false;
         _mainCollectors.Remove(s.Cookie);
         foreach (var mo in Data.Objects.Values.Where(o => o.Owner == s).ToList()) Data.Objects.Remove(mo.Id);
         lock (_tickets) foreach (var t in _tickets.Where(t => t.Value == s).Select(t => t.Key).ToList()) _tickets.Remove(t);
         Data.Generation++;
         Monitor.PulseAll(Data.Sync);
      }

      object TerminateSession(Call c)
      {
         var keys = Wire.Kids(c.Op, "sessionId").Select(e => e.InnerText.Trim()).ToList();
         if (keys.Contains(c.S.Key)) throw new Fault("InvalidArgument", "Cannot terminate the current session").With("invalidProperty", "sessionId");
         foreach (var s in _sessions.Values.Where(x => x.LoggedIn && keys.Contains(x.Key)).ToList()) End(s);
         return null;
      }

      // ---- options, switches, custom fields ----

      object QueryOptions(Call c)
      {
         string name = c.Str("name") ?? "";
         var all = c.Target.Props["setting"] as Arr ?? new Arr("OptionValue");
         var hits = all.Items.Where(o => name.Length == 0 || (name.EndsWith(".") ? Values.KeyOf(o).StartsWith(name) : Values.KeyOf(o) == name)).ToList();
         if (hits.Count == 0) throw new Fault("InvalidName", "The option " + name + " does not exist").With("name", name);
         return new Arr("OptionValue", hits);
      }

      /// <summary>Sets settings by key; an option without a value is removed.</summary>
      object UpdateOptions(Call c)
      {
         foreach (var e in Wire.Kids(c.Op, "changedValue"))
         {
            string key = Wire.Text(e, "key");
            var ve = Wire.Kid(e, "value");
            object v = ve == null ? null : Wire.ReadValue(ve, "string");
            var ov = v == null ? null : new DObj("OptionValue").With("key", key, "value", new AnyVal(v));
            Values.SetAt(c.Target.Props, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("setting", key) }, ov);
         }
         Data.Generation++;
         Monitor.PulseAll(Data.Sync);
         return null;
      }

      object QueryCompatibleHostSpec(Call c)
      {
         string version = Wire.Text(c.Arg("switchProductSpec"), "version");
         var supported = c.Target.Props["supportedSwitchSpec"] as Arr;
         if (supported == null || !supported.Items.Any(s => Values.Text(((DObj)s)["version"]) == version))
            return null;
         return c.Target.Props["compatibleHostSpec"];
      }

      /// <summary>Sets a custom value on an entity (its "customValue" and "value" lists).</summary>
      object SetField(Call c)
      {
         var entity = Data.Find(c.MorArg("entity") == null ? null : c.MorArg("entity").Id);
         string key = c.Str("key"), value = c.Str("value") ?? "";
         var defs = c.Target.Props["field"] as Arr;
         if (entity == null || defs == null || !defs.Items.Any(d => Values.KeyOf(d) == key))
            throw new Fault("InvalidArgument", "Unknown entity or field").With("invalidProperty", entity == null ? "entity" : "key");
         int k = int.Parse(key);
         foreach (string prop in new[] { "customValue", "value" })
            Values.SetAt(entity.Props, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(prop, key) },
               new DObj("CustomFieldStringValue").With("key", k, "value", value));
         Data.Generation++;
         Monitor.PulseAll(Data.Sync);
         return null;
      }
   }
}
