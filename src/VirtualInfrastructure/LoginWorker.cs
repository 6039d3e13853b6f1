/*
 * Describes a login that runs in the background. Callers subscribe to ProgressChanged for progress
 * text and to RunWorkerCompleted for the result, and may call CancelAsync. The completion
 * arguments carry one of four statuses along with an exception.
 */
using System;

namespace VirtualInfrastructure
{
   /// <summary>
   /// A login running in the background (VcService.StartLogin).
   /// </summary>
   public interface LoginWorker
   {
      event LoginProgressChangedEventHandler ProgressChanged;
      event LoginCompletedEventHandler RunWorkerCompleted;
      void CancelAsync();
   }

   public enum LoginCompletionStatus
   {
      Success,
      BadLogin,
      Error,
      Cancelled
   }

   public interface LoginCompletedEventArgs
   {
      LoginCompletionStatus CompletionStatus { get; }
      /// <summary>
      /// CompletionStatus tells which of the four outcomes ended the login; Error holds an
      /// exception.
      /// </summary>
      Exception Error { get; }
   }

   public interface LoginProgressChangedEventArgs
   {
      string ProgressText { get; }
   }

   public delegate void LoginCompletedEventHandler(object sender, LoginCompletedEventArgs e);

   public delegate void LoginProgressChangedEventHandler(object sender, LoginProgressChangedEventArgs e);
}
