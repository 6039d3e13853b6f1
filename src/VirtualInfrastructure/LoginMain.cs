/*
 * Runs a login inside a BackgroundWorker's DoWork handler and reports progress to the UI as it
 * goes. Process subscribes OnServiceEvent for the whole run, and that handler stores selected
 * service errors in _serviceError. HandleServiceError then rethrows them at fixed checkpoints, so
 * an error raised from an event surfaces on the worker thread. Vmomi initialization finishes
 * through a callback, so Process waits on _vmomiInitializeDone and gives up with a timeout. After
 * a successful login, the peer servers are connected on a separate background thread, and that
 * work does not delay the result.
 */
using System;
using System.ComponentModel;
using System.Threading;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Localization;
using VmomiSupport;
using VmomiSupport.Services;
using Strings = VmomiSupport.Strings;

namespace VirtualInfrastructure
{
   public class LoginMain
   {
      private VcServiceInternal _service;
      private Exception _serviceError;
      private bool _profilerOn;
      /// <summary>
      /// Used only when ProfilerOn is set; timing starts just before the connection is set up.
      /// </summary>
      private Profiler _profiler = new Profiler("Login");
      /// <summary>
      /// A wait in milliseconds, so EndInitializeVmomi waits at most 300000 ms, which is five
      /// minutes.
      /// </summary>
      private static int INIT_TIMEOUT = 300000;
      /// <summary>
      /// Starts unsignalled. The InitVmomi callback or a cancelled completion sets it, which
      /// releases EndInitializeVmomi.
      /// </summary>
      private ManualResetEvent _vmomiInitializeDone = new ManualResetEvent(false);
      private Thread _threadConnectingToMultiVCs = null;

      internal LoginMain(VcServiceInternal service)
      {
         // Captures the caller's context only when the service has none yet. A thread without a
         // SynchronizationContext leaves it null, and the next check rejects it.
         if (service.SyncContext == null) {
            service.SyncContext = SynchronizationContext.Current;
         }
         if (service.SyncContext == null) {
            throw new InvalidOperationException("Login Main must be " +
               "constructed on a windows thread");
         }
         _service = service;
      }

      /// <summary>
      /// Only EmptyInventoryException internal errors, authentication failures and invalid-session
      /// events are kept for HandleServiceError to throw. Other internal errors and faults are only
      /// traced, and any other event type is ignored. A later kept error overwrites an earlier one.
      /// </summary>
      private void OnServiceEvent(ServiceEventArgs args)
      {
         switch(args.EventType) {
         case ServiceEventType.Internal:
            if (args.Error is EmptyInventoryException) {
               _serviceError = args.Error;
            } else {
               Log.Trace("Internal Error during login", args.Error);
            }
            break;
         case ServiceEventType.Fault:
            Log.Trace("Error during login", args.Error);
            break;
         case ServiceEventType.AuthenticationFailure:
         case ServiceEventType.InvalidSessionState:
            _serviceError = args.Error;
            break;
         }
      }

      public bool ProfilerOn
      {
         get { return _profilerOn; }
         set { _profilerOn = value; }
      }

      internal void Process(BackgroundWorker worker, DoWorkEventArgs e)
      {
         // Unsubscribed in the finally block, so errors from later service activity can no longer
         // reach _serviceError once Process ends.
         _service.EventListeners += OnServiceEvent;
         string loginHost = string.Empty;
         try {
            // Cancel stays true until every checkpoint has passed. An early return on
            // CancellationPending therefore completes the worker as cancelled.
            e.Cancel = true;
            if (!(e.Argument is LoginSpec)) {
               throw new InternalError("DoWorkEventArgs.Argument was not a " +
                  "LoginSpec");
            }
            LoginSpecInternal loginSpec =
               (LoginSpecInternal)e.Argument;
            InitLocale(loginSpec.Locale);
            // The host is captured before connecting so that a ConnectionError can name it in its
            // localized message.
            if (loginSpec.Url != null) {
               loginHost = loginSpec.Url.Host;
            }
            worker.RunWorkerCompleted += OnWorkerCompleted;
            worker.ReportProgress(0, Strings.VpxMain_Main_Connecting);
            if (ProfilerOn) {
               Log.Trace("Starting connection to server", "Login");
               _profiler.StartTiming();
            }
            SetupConnection(loginSpec);
            ConnectToServer(loginSpec);
            // Login failures can arrive only as service events, so this checkpoint turns a stored
            // error into an exception before any further work.
            HandleServiceError();
            if (worker.CancellationPending) {
               return;
            }
            SetupMultiServiceGroup(_service);
            worker.ReportProgress(0, Strings.VpxMain_Main_LoadingInventory);
            BeginInitializeVmomi();
            // Blocks until the InitVmomi callback runs. The following HandleServiceError then
            // throws any error that callback recorded.
            EndInitializeVmomi();
            if (ProfilerOn) {
               Log.Trace("VMomi initialized", "Login");
            }
            HandleServiceError();
            if (worker.CancellationPending) {
               return;
            }
            worker.ReportProgress(0, Strings.VpxMain_Main_LoadingMainFrm);
            HandleServiceError();
            if (worker.CancellationPending) {
               return;
            }
            e.Cancel = false;
            e.Result = LoginCompletionStatus.Success;
            // Started only after the result is set. It is not awaited, and its failures come back
            // as Warning events rather than login errors.
            ConnectToPeerServersAsync(loginSpec);
         }catch (ConnectionError exc) {
            ExceptionLocalizer.AddHostNameToException(
               exc.InnerException, loginHost);
            throw LoginError.ToLoginError(exc);
         } finally {
            _service.EventListeners -= OnServiceEvent;
         }
      }

      private void OnWorkerCompleted(object sender,
         RunWorkerCompletedEventArgs e)
      {
         // Acts only on a cancelled run. It signals the init event and aborts the peer-connection
         // thread if one is recorded and still alive.
         if (!e.Cancelled) {
            return;
         }
         _vmomiInitializeDone.Set();
         if ((_threadConnectingToMultiVCs != null) &&
            _threadConnectingToMultiVCs.IsAlive) {
            _threadConnectingToMultiVCs.Abort();
         }
      }

      private void ConnectToPeerServersAsync(LoginSpecInternal loginSpec)
      {
         // ThreadAbortException is swallowed so that an abort ends the thread quietly. Any other
         // exception becomes a Warning event carrying its message. IsBackground keeps this thread
         // from holding the process open.
         Thread thread = new Thread(delegate()
               {
                  try {
                     LoginUtils.ConnectToPeerServers(_service, loginSpec);
                  } catch (ThreadAbortException) {
                     ;
                  } catch (Exception e) {
                     ServiceEventArgsInternal args = new
                        ServiceEventArgsImpl(ServiceEventType.Warning,
                           e.Message);
                     _service.NotifyClient(args);
                  } finally {
                     _threadConnectingToMultiVCs = null;
                  }
               });
         thread.IsBackground = true;
         thread.Start();
      }

      internal static void SetupMultiServiceGroup(VcServiceInternal service)
      {
         // Does nothing if the service already belongs to a group. Otherwise the new group shares
         // the service's ClientSpec and uses the service as its startup service.
         if (service.MultiServiceGroup != null) {
            return;
         }
         MultiServiceGroupInternal multiSvcGroup =
            new MultiServiceGroupImpl();
         multiSvcGroup.ClientSpec = service.ClientSpec;
         service.MultiServiceGroup = multiSvcGroup;
         multiSvcGroup.StartupService = service;
      }

      private void HandleServiceError()
      {
         if (_serviceError != null) {
            Log.Trace("Throwing Service Error from LoginMain",
               _serviceError);
            throw _serviceError;
         }
      }

      private void BeginInitializeVmomi()
      {
         // The callback records only a non-null error and always signals the event, so the waiting
         // thread is released on both success and failure.
         _service.InitVmomi(delegate(Exception ex)
            {
               if (ex != null) {
                  _serviceError = ex;
               }
               _vmomiInitializeDone.Set();
            });
      }

      private void EndInitializeVmomi()                                 
      {
         // Passing true makes WaitOne leave the synchronization domain during the wait. A false
         // return means the callback never ran in time.
         if (!_vmomiInitializeDone.WaitOne(INIT_TIMEOUT, true)) {
            throw new RequestTimedOut(
               VirtualInfrastructure.Localization.Strings.LoginMain_InitVmomi_Timeout);
         }
      }

      private void SetupConnection(LoginSpec connSpec)
      {
         try {
            Uri url = connSpec.Url;
            // Reads an optional port override for the server at the login URL. Any failure is
            // traced and swallowed, so login goes on with whatever AuthDPort already holds.
            ClientsXml clientsXml =
               ClientsXml.FetchIfClientsXmlExists(url.OriginalString);
            if (clientsXml != null && clientsXml.VmdbServerPort != null) {
                  _service.AuthDPort = (int)clientsXml.VmdbServerPort;
            }
         } catch (Exception e) {
            Log.Trace(e);
         }
      }

      private void ConnectToServer(LoginSpec loginSpec)
      {
         _service.Login(loginSpec);
      }

      /// <summary>
      /// If you need a "Foo" thread to have a language other than your
      /// main thread, then do the following:
      /// 
      /// <code>
      ///   CultureInfo CI = new CultureInfo("en");
      ///   Thread.CurrentThread.CurrentCulture = CI;
      ///   Thread.CurrentThread.CurrentUICulture = CI;
      /// </code>
      /// 
      /// For ExceptionLocalizer.LoadRessourceString to output the
      /// messages in a different language for this thread, do the
      /// following: 
      /// 
      /// <code>
      ///   ExceptionLocalizer.UiCultureInfo = CI;
      /// </code>
      ///
      /// <B>WARNING:</B> 
      /// See footnote 2 of:
      /// http://www.codeproject.com/KB/aspnet/ManageCulture.aspx
      /// 
      /// </summary>
      public static void InitLocale(string lang)
      {
         // A null or empty language leaves the thread's UI culture unchanged.
         if (string.IsNullOrEmpty(lang)) {
            return;
         }
         // Turns names like "en_US" into the "en-US" form that CultureInfo accepts. If that name
         // is already the current UI culture, nothing is changed.
         string correctedLangCode = lang.Replace('_', '-');
         if (correctedLangCode == Thread.CurrentThread.CurrentUICulture.Name) {
            return;
         }
   
         // The true argument applies user overrides. An unrecognised name makes this constructor
         // throw, and the exception propagates to the caller.
         System.Globalization.CultureInfo CI = 
            new System.Globalization.CultureInfo(correctedLangCode, true);
         
         // Only the UI culture is set, not CurrentCulture. ExceptionLocalizer receives the same
         // culture so that exception messages match the UI.
         Thread.CurrentThread.CurrentUICulture = CI;
         ExceptionLocalizer.UiCultureInfo = CI;
      }
   }
}
