using System.Threading;
using System.Windows.Forms;

namespace VirtualInfrastructure.Utils
{
   public static class MainUiPostUtils
   {
      private static SynchronizationContext _mainSyncContext;

      /// <summary>
      /// The synchronization context of the UI thread: the first Windows Forms context seen
      /// on a thread that asks for it; null until then.
      /// </summary>
      public static SynchronizationContext MainSyncContext
      {
         get
         {
            if (_mainSyncContext == null)
            {
               SynchronizationContext current = SynchronizationContext.Current;
               if (current is WindowsFormsSynchronizationContext)
                  Interlocked.CompareExchange(ref _mainSyncContext, current, null);
            }
            return _mainSyncContext;
         }
      }

      /// <summary>
      /// Waits until the event is set. On a thread running a Windows Forms message loop the open
      /// forms are repainted while it waits, so the UI does not look hung; other messages wait.
      /// </summary>
      public static void PaintAllForms(ManualResetEvent done)
      {
         if (done == null)
            return;
         if (!Application.MessageLoop)
         {
            done.WaitOne();
            return;
         }
         while (!done.WaitOne(50))
         {
            foreach (Form form in Application.OpenForms)
            {
               if (form.Visible)
                  form.Update();
            }
         }
      }
   }
}
