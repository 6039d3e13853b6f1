using System;

// ReSharper disable once CheckNamespace
namespace VirtualInfrastructure.Utils {
   //------------------------------------------------------------------------
   /// <summary>
   /// Class <see cref="CancelableProcess"/> defines a simple wrapper for
   /// an asynchronous process that can be cancelled and completed.
   /// It encapsulates the process controls and cleanup into a single class.
   /// </summary>
   /// <remarks>
   /// <para>
   /// Use this class to execute a VIM task or other long-running task
   /// asynchronously on a background thread.  Call the <see cref="Cancel"/>
   /// method to stop any process.  The class takes care of the necessary
   /// cleanup for you when the process is cancelled, completed, or an exception
   /// is thrown.
   /// </para>
   /// <para>
   /// Derive any new task from this class and implement its method
   /// <c>DoRun</c> to spawn a background thread.  Periodically check the
   /// <see cref="Cancelled"/> property to determine if the task has been
   /// cancelled.  If so, cleanup external resources (if any) and set the
   /// <see cref="Finished"/> property to <c>true</c> to indicate that the task
   /// has been completed.
   /// </para>
   /// </remarks>
   public abstract class CancelableProcess {

      #region Constructors
      //---------------------------------------------------------------------
      /// <summary>
      /// This constructor simply performs necessary initializations.
      /// You should call one of the 'Start' methods of this class to run this
      /// process.
      /// </summary>
      public CancelableProcess() {
      }
      #endregion // Constructors

      #region Static Methods
      //---------------------------------------------------------------------
      /// <summary>
      /// Runs the new process after running the predecessor.
      /// </summary>
      /// <remarks>
      /// <para>
      /// This allows insertion of any number of processes or tasks without
      /// risk of a backlog, simply by chaining the tasks.  Such a chain becomes
      /// in fact a "pipeline" of scheduled tasks.
      /// </para>
      /// </remarks>
      /// <param name="predecessor">The previous process in the pipeline.</param>
      /// <param name="newProcess">The process to run pending completion of
      /// the previous process.</param>
      public static void Run(CancelableProcess predecessor, CancelableProcess newProcess)
      {
         // A running predecessor is asked to stop, and the new process starts from its completion
         // callback, so at most one of them runs at a time. This replaces any Completed delegate
         // already set.
         if (null != predecessor && predecessor.DeferUntilFinished(newProcess.Run)) {
            predecessor.Cancel();
         }
         else {
            newProcess.Run();
         }
      }
      #endregion // Static Methods

      #region Public Properties
      //---------------------------------------------------------------------
      /// <summary>
      /// Gets a boolean value indicating whether the process is finished.
      /// A process is finished when it has completed, exited due to an
      /// exception, or cancelled.
      /// </summary>
      public bool Finished {
         get { return _finished; }
      }

      //---------------------------------------------------------------------
      /// <summary>
      /// Gets a boolean value indicating whether <see cref="Cancel"/> has
      /// been called.
      /// </summary>
      public bool Cancelled {
         get { return _cancelled; }
      }
      #endregion // Public Properties

      #region Public Methods
      //---------------------------------------------------------------------
      /// <summary>
      /// Permits the callee to request a task cancellation but does not wait
      /// for the task to terminate execution.
      /// </summary>
      public void Cancel() {
         _cancelled = true;
      }
      //---------------------------------------------------------------------
      /// <summary>
      /// Executes the task by calling the <c>DoRun</c> method (implemented in
      /// derived classes).  It also checks whether the task was cancelled 
      /// before initiating the task and sets the <see cref='Finished'/>
      /// property, if necessary.
      /// </summary>
      /// <remarks>
      /// This method is intended to run in a separate thread created in the
      /// <c>DoRun</c> method.
      /// </remarks>
      public void Run() {
         // A process cancelled before it starts still runs cleanup and its completion callback, so
         // a chained successor will still start.
         if (_cancelled) {
            OnCompletion();
            return;
         }
         try {
            DoRun();
         }
         catch (Exception e) {
            Log.Trace(e);
            OnCompletion();
         }
      }
      #endregion // Public Methods

      #region Protected Properties
      //---------------------------------------------------------------------
      /// <summary>
      /// Gets or sets a delegate that gets executed on completion of this
      /// process.
      /// </summary>
      public SimpleDelegate Completed;
      #endregion // Protected Properties

      #region Protected Methods
      //---------------------------------------------------------------------
      /// <summary>
      /// Performs the actual work of the process.
      /// </summary>
      protected abstract void DoRun();

      //---------------------------------------------------------------------
      /// <summary>
      /// Define externally cleanup activities to be performed on completion.
      /// </summary>
      protected abstract void DoCleanup();

      //---------------------------------------------------------------------
      /// <summary>
      /// Handle the outcome of <see cref="Cancelled"/> test.
      /// </summary>
      /// <returns>The result of the <see cref="Cancelled"/> test.</returns>
      protected bool HandleCancel() {
         if (Cancelled) {
            OnCompletion();
            return true;
         }
         return false;
      }
      //---------------------------------------------------------------------
      /// <summary>
      /// Perform cleanup tasks, if any, at the completion of the main loop.
      /// This also calls the completion delegate, if any.
      /// </summary>
      /// <remarks>
      /// Caller-specific completion may be implemented in the <see cref="DoCleanup"/>
      /// method.
      /// </remarks>
      protected void OnCompletion() {
         // Guards against running more than once: cleanup and the callback run only the first
         // time, even if the completion and cancel paths both reach here.
         bool first;
         lock (_sync) {
            first = !_finished;
            _finished = true;
         }
         if (first) {
            DoCleanup();
            if (null != Completed) {
               Completed();
               // Cleared after the call so the callback can never run twice.
               Completed = null; // discard it
            }
         }
      }
      //---------------------------------------------------------------------
      // Sets the completion delegate if not yet finished; returns false otherwise.
      private bool DeferUntilFinished(SimpleDelegate next) {
         lock (_sync) {
            if (_finished) {
               return false;
            }
            Completed = next;
            return true;
         }
      }
      #endregion // Protected Methods

      #region Data
      //------------------------------------------------------------------------
      // Data
      bool _cancelled;
      bool _finished;
      readonly object _sync = new object();
      #endregion // Data
   }
}
