/*
 * Tracks one asynchronous call on a managed object, either a method call or a property read, and
 * delivers its completion notification back to the thread that created it. InvocationImpl holds
 * the target, arguments, result and error, and the SynchronizationContext captured at
 * construction. InvokeCallback marks the call complete and raises the internal completion hooks.
 * It then goes through a thread-pool thread and posts OnInvoke to the captured context. OnInvoke
 * runs the subclass's Invoke, which fires the Completed handlers at most once. The two subclasses
 * differ only in how they name the action, find the return type and keep their Completed handlers.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using System.Threading;

using VirtualInfrastructure.Events;
using VirtualInfrastructure.Utils;
using VmomiSupport;
using VmomiSupport.Services;

using Vmomi;
using Vmomi.Core;
using VmomiSupport.MetaTypes;


namespace VirtualInfrastructure
{
  /// <summary>
  /// Base for both invocation kinds; subclasses supply HasInvoke and Invoke, and the completion
  /// path here calls Invoke only when handlers exist and return notification is enabled.
  /// </summary>
  public abstract class InvocationImpl : Invocation
  {
    public InvocationImpl()
    {
      // Captures the creating thread's context; on a thread without one this is null, and
      // PostToWindowsThread then runs the handlers inline instead of posting them.
      _syncContext = SynchronizationContext.Current;
    }

    /// <summary>
    /// Raised synchronously on the completing thread in InvokeCallback, before the Completed
    /// handlers run; exceptions from its handlers are logged and swallowed there.
    /// </summary>
    internal event InvocationEventHandler AsyncCompletedEvent;

    #region Invocation implementation
    private System.Diagnostics.StackTrace _stackTrace;

    public System.Diagnostics.StackTrace StackTrace
    {
      get { return _stackTrace; }
      internal set { _stackTrace = value; }
    }

    #region Async handling
    private SynchronizationContext _syncContext;

    internal SynchronizationContext SyncContext
    {
      get { return _syncContext; }
      set { _syncContext = value; }
    }
    #endregion Async handling

    public ManagedObject Target
    {
      get { return _target; }
      set { _target = value; }
    }

    private bool _returnNotificationEnabled = true;

    public bool ReturnNotificationEnabled
    {
      get { return _returnNotificationEnabled; }
      set
      {
        _returnNotificationEnabled = value;
        // Turning notification back on after the call finished but before the handlers ran
        // delivers the held-back notification now; while it is off, InvokeCallback returns without
        // posting anything.
        if (value && _complete && !_notified)
        {
          PostToWindowsThread();
        }
      }
    }
    #endregion Invocation implementation

    #region Asynchronous Invocation
    public abstract String ActionName { get; }

    protected abstract bool HasInvoke { get; }

    protected abstract void Invoke();

    public abstract Type ReturnType { get; }

    #region Message return handling
    private void OnInvoke()
    {
      if (!_returnNotificationEnabled || _notified)
        return;

      // Set before Invoke runs, so the handlers fire at most once even if they throw or a second
      // post arrives.
      _notified = true;
      try
      {
        Invoke();
      }
      catch (Exception e)
      {
        // Handler exceptions have no caller to return to from this callback, so they are logged
        // and forwarded to the service as an Unhandled event instead.
        string detail =
                   "An unhandled exception reached InvocationImpl"
                   + " from an asynchronous callback.";
        _target.Service.Log.Trace(detail, e, "InvClBak");

        ServiceEventArgsInternal args =
           new ServiceEventArgsImpl(ServiceEventType.Unhandled, e);
        // async callbacks were not callable
        // raise unhandled exception notification
        ((ServiceInternal)_target.Service).NotifyClient(args);
      }
    }

    internal void InvokeCallback()
    {
      // Set before any hook runs, so IsCompleted is already true inside the hooks and a later
      // ReturnNotificationEnabled = true can still deliver the notification.
      _complete = true;

      //SyncContext style completion
      try
      {
        if (AsyncCompletedEvent != null)
          AsyncCompletedEvent(this);

        // After we generate the invocation return upcall, notification of the didExecute
        // MethodInvocation to interested Service listeners is sent via InvocationDone
        // SuperEvent
        OnAsyncCompleted();
      }
      catch (Exception e)
      {
        _target.Service.Log.Trace(e, "InvAsynC");
      }

      //SyncException style completion
      // Note: "OnInvoke()" is deferred to actual windows UI thread in that function
      // instead of the thread that the invocation completed (i.e., auth event notification
      // thread).  This was done because by deferring to the UI thread, we don't need to
      // hold the Service.OutstandingInvocationStateMutex concurrently with synchronized UI
      // thread operations, which require a sequence of locking/unlocking of the UI thread.

      // Simplify the (Windows) notification into a single call to the async callback delegate,
      // rather than activating the registered EventHandler instances in the delegate's
      // invocation list, passing (this, EventArgs::Empty) to all of them.

      if (!_returnNotificationEnabled || _notified)
        return;

      // On a pool thread the post happens directly; from any other thread it is first moved onto a
      // pool thread, so handlers never run inline on a non-pool caller's thread.
      if (Thread.CurrentThread.IsThreadPoolThread)
      {
        PostToWindowsThread();
        return;
      }

      WaitCallback loop1 = delegate (object threadPoolObj)
      {
        PostToWindowsThread();
      };

      ThreadPool.QueueUserWorkItem(loop1);
    }

    protected virtual void OnAsyncCompleted()
    {
    }

    private void PostToWindowsThread()
    {
      // With no Completed handlers nothing is posted and _notified stays false.
      if (!HasInvoke)
        return;

      // Posts only when a context was captured and it is not the current one; with no captured
      // context, or when already on it, OnInvoke runs inline on this thread.
      if (_syncContext != null
          && _syncContext != SynchronizationContext.Current)
      {
        _syncContext.Post(delegate(object syncContextObj)
          {
            OnInvoke();
          }, null);
      }
      else
      {
        OnInvoke();
      }
    }
    #endregion Message return handling

    [OptionalAttribute]
    public object[] Args
    {
      get { return _args; }
      set { _args = value; }
    }

    [OptionalAttribute]
    public object ReturnValue
    {
      get { return _returnValue; }
      set { _returnValue = value; }
    }
    [OptionalAttribute]
    public Exception Error
    {
      get { return _error; }
      set { _error = value; }
    }

    internal event SimpleDelegate CancelOccured;

    /// <summary>
    /// Raises CancelOccured for whoever registered; with no subscribers it does nothing.
    /// </summary>
    public virtual void Cancel()
    {
      if (CancelOccured != null)
        CancelOccured();
    }
    #endregion Asynchronous Invocation

    private object[] _args;
    private object _returnValue;
    private Exception _error;

    private ManagedObject _target;
    private bool _complete;
    private bool _notified;

    /// <summary>
    /// True once InvokeCallback has started, which is before any hook or handler runs.
    /// </summary>
    public bool IsCompleted
    {
      get { return _complete; }
    }
  }



  /// <summary>
  /// A method-call invocation; ActionName and ReturnType both read MethodName, so it must be set
  /// before either is used.
  /// </summary>
  internal class MethodInvocationImpl : InvocationImpl,
                                        MethodInvocation
  {
    public MethodInvocationImpl()
    {
    }

    private MethodName mMethodName;
    public override String ActionName
    {
      get { return mMethodName.ToString(); }
    }

    public MethodName MethodName
    {
       get { return mMethodName; }
       internal set { mMethodName = value; }
    }

    private event MethodInvocationReturnHandler
                      mInvokeCompletedHandler;

    public event MethodInvocationReturnHandler Completed
    {
      // Null handlers are ignored, so HasInvoke stays false until a real handler is added.
      add { if (value != null) mInvokeCompletedHandler += value; }
      remove { mInvokeCompletedHandler -= value; }
    }

    protected override bool HasInvoke
    {
      get { return mInvokeCompletedHandler != null; }
    }

    protected override void Invoke()
    {
      if (mInvokeCompletedHandler != null)
        mInvokeCompletedHandler(this);
    }

    public override Type ReturnType
    {
      get { return mMethodName.MethodInfo.ReturnType; }
    }
  }

  /// <summary>
  /// A property-read invocation; ActionName and ReturnType both read PropertyPath, so it must be
  /// set first.
  /// </summary>
  internal class PropertyInvocationImpl : InvocationImpl,
                                          PropertyInvocation
  {
    public PropertyInvocationImpl()
    {
    }

    private PropertyPath mPropertyPath;
    public override String ActionName
    {
      get { return mPropertyPath.ToPathString(); }
    }

    public PropertyPath PropertyPath
    {
       get { return mPropertyPath; }
       internal set { mPropertyPath = value; }
    }

    private event PropertyInvocationReturnHandler
                      mPropertyCompletedHandler;

    public event PropertyInvocationReturnHandler Completed
    {
      add { if (value != null) mPropertyCompletedHandler += value; }
      remove { mPropertyCompletedHandler -= value; }
    }

    protected override bool HasInvoke
    {
      get { return mPropertyCompletedHandler != null; }
    }

    protected override void Invoke()
    {
      if (mPropertyCompletedHandler != null)
        mPropertyCompletedHandler(this);
    }

    public override Type ReturnType
    {
      get { return mPropertyPath.PropertyType; }
    }
  }
}
