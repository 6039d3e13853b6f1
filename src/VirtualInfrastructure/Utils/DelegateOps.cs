using System;

namespace VirtualInfrastructure.Utils
{
   public static class DelegateOps
   {
      /// <summary>
      /// Sets a delegate that has no targets left in its invocation list to null, so that a
      /// null check tells whether anybody listens.
      /// </summary>
      public static void CleanDelegate<T>(ref T d) where T : class
      {
         Delegate del = d as Delegate;
         if (del != null && del.GetInvocationList().Length == 0)
            d = null;
      }
   }
}
