using System.Collections.Generic;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// A thread-safe list of listeners. <c>n += handler</c> adds one (making the notifier when n
   /// is null), <c>n -= handler</c> removes one; Notify calls each listener, in the order they
   /// were added, on the calling thread.
   /// </summary>
   public class SyncNotifier<T>
   {
      private readonly List<NotifyHandler<T>> _handlers = new List<NotifyHandler<T>>();

      public static SyncNotifier<T> operator +(SyncNotifier<T> notifier, NotifyHandler<T> handler)
      {
         if (notifier == null)
            notifier = new SyncNotifier<T>();
         if (handler != null)
         {
            lock (notifier._handlers)
               notifier._handlers.Add(handler);
         }
         return notifier;
      }

      public static SyncNotifier<T> operator -(SyncNotifier<T> notifier, NotifyHandler<T> handler)
      {
         if (notifier != null && handler != null)
         {
            lock (notifier._handlers)
               notifier._handlers.Remove(handler);
         }
         return notifier;
      }

      /// <summary>True when no listener is registered.</summary>
      public bool IsEmpty
      {
         get
         {
            lock (_handlers)
               return _handlers.Count == 0;
         }
      }

      /// <summary>
      /// Calls every listener with the value. The listeners are copied first, so a listener may
      /// add or remove listeners.
      /// </summary>
      public void Notify(T arg)
      {
         NotifyHandler<T>[] handlers;
         lock (_handlers)
            handlers = _handlers.ToArray();
         foreach (NotifyHandler<T> handler in handlers)
            handler(arg);
      }
   }
}
