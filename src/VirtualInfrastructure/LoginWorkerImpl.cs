using System;
using System.ComponentModel;
using System.Security;
using VirtualInfrastructure.Exceptions;

namespace VirtualInfrastructure
{
#region LoginWorker implementation

   /// <summary>
   /// Runs the login on a BackgroundWorker and turns its progress and completion into login events
   /// with their own argument types.
   /// </summary>
   public class LoginWorkerImpl : LoginWorker, IDisposable
   {
      #region constructor 
      internal LoginWorkerImpl(LoginMain main)
      {
         _main = main;
         _worker = new BackgroundWorker();
         _worker.WorkerReportsProgress = true;
         _worker.WorkerSupportsCancellation = true;
         _worker.ProgressChanged += 
            new ProgressChangedEventHandler(Worker_ProgressChanged);
         _worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
         _worker.RunWorkerCompleted += 
            new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);
       }
      #endregion
      #region public operations
      internal void LoginAsync(LoginSpecInternal loginSpec)
      {
         // RunWorkerAsync throws if the worker is still busy, so a second login must wait for the
         // first to complete or be cancelled.
         _worker.RunWorkerAsync(loginSpec);
      }
      #endregion

      #region WorkerEvents

      public event LoginProgressChangedEventHandler ProgressChanged;
      public event LoginCompletedEventHandler RunWorkerCompleted;

      public void CancelAsync()
      {
         // Only sets a cancellation request; the login stops only if the processing code checks
         // for it, and completion still fires.
         _worker.CancelAsync();
      }
      private void Worker_DoWork(object sender, DoWorkEventArgs e)
      {
         try {
           // Any exception ends up in RunWorkerCompleted as e.Error instead of being thrown on the
           // UI thread.
           _main.Process(_worker, e);
         } catch ( SSLSecurityException ) {
           // Don't crash the application in the face of an
           // SSLException here.  The next block will detect
           // that the background login thread has received
           // an exception, and will display it.
           // Leave the login text box blank, so the user can
           // enter in a different address!
           throw;
         }
      }
      private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
      {
         if ( ProgressChanged != null ) {
            LoginProgressChangedEventArgsImpl args = 
               new LoginProgressChangedEventArgsImpl();
            // UserState is cast to string, so progress must be reported with a string or null as
            // its state.
            args.ProgressText = (string)e.UserState;
            ProgressChanged(this, args);
         }
      }

      private void Worker_RunWorkerCompleted( object sender,
         RunWorkerCompletedEventArgs e )
      {
         LoginCompletedEventArgsImpl args = 
            new LoginCompletedEventArgsImpl();
         args.Error = e.Error;
         // Error is checked before Cancelled, so a login that both failed and was cancelled
         // reports the error.
         if ( e.Error != null ) {
            if ( e.Error is Vmomi.Fault.InvalidLogin )
               args.CompletionStatus = LoginCompletionStatus.BadLogin;
            else
               args.CompletionStatus = LoginCompletionStatus.Error;
         }
         else if ( e.Cancelled )
            args.CompletionStatus = LoginCompletionStatus.Cancelled;
         else
            args.CompletionStatus = LoginCompletionStatus.Success;

         if ( RunWorkerCompleted != null )
            RunWorkerCompleted(this, args);
      }
      #endregion
      #region IDisposable Members
      public void Dispose()
      {
         _worker.Dispose();
      }
      #endregion
      #region private data
      private BackgroundWorker _worker;
      private LoginMain _main;
      #endregion
   }
#endregion
}
