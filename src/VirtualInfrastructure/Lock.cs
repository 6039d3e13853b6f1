/*
 * Scoped monitor lock for use with a using block. The constructor enters the monitor, then runs
 * the custom action with Enter, and releases the monitor if that action throws. Dispose runs the
 * action with Exit and then releases the monitor.
 */
using System;
using System.Threading;

namespace VirtualInfrastructure 
{
   public class Lock : IDisposable
   {
      public enum WhereAt { Enter, Exit };
      public delegate void CustomLockingAction(WhereAt where);

      private object mObjToLock;
      private CustomLockingAction mCustomAction;

      public Lock(object objToLock, CustomLockingAction action)
      {
         mObjToLock    = objToLock;
         mCustomAction = action;

         Monitor.Enter(mObjToLock);
         try
         {
            action(WhereAt.Enter);
         }
         catch
         {
            Monitor.Exit(mObjToLock);
            throw;
         }
      }

      public void Dispose()
      {
         // If the Exit action throws, Monitor.Exit is not reached and the monitor stays held.
         mCustomAction(WhereAt.Exit);
         Monitor.Exit(mObjToLock);
      }
   }
}
