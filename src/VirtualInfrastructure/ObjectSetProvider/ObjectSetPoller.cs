/*
 * Polls an object-set provider on request and on a thread-pool timer, and raises Polled with the
 * set or the caught exception. Setting Interval or Enabled calls Reschedule, which creates the
 * timer on first need and then starts or stops it. The _polling flag is set and cleared under
 * _lock so polls never overlap, while the provider call and the Polled handlers run outside the
 * lock. Dispose sets a flag under the same lock, after which Poll and Reschedule do nothing.
 */
using System;
using System.Threading;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Reads a provider's object set on request and, while enabled, every Interval seconds, and
   /// reports each result (or the error) through Polled. A poll that is still running makes
   /// another one a no-op.
   /// </summary>
   public class ObjectSetPoller<T> : IDisposable
   {
      private readonly object _lock = new object();
      private ObjectSetProvider<T> _provider;
      private Timer _timer;
      private bool _enabled;
      private int _interval;
      /// <summary>
      /// True while a GetObjectSet call runs; another Poll that sees it returns without raising
      /// Polled.
      /// </summary>
      private bool _polling;
      private bool _disposed;

      public event NotifyHandler<ObjectSetEventArgs<T>> Polled;

      public ObjectSetPoller(bool enabled)
      {
         _enabled = enabled;
      }

      public ObjectSetProvider<T> Provider
      {
         get { return _provider; }
         set { _provider = value; }
      }

      /// <summary>
      /// Seconds between automatic polls; 0 or less means polls happen only through Poll.
      /// </summary>
      public int Interval
      {
         get { return _interval; }
         set
         {
            _interval = value;
            Reschedule();
         }
      }

      public bool Enabled
      {
         get { return _enabled; }
         set
         {
            _enabled = value;
            Reschedule();
         }
      }

      public void Poll()
      {
         // Read once, so a Provider change during the poll does not swap providers mid-call.
         ObjectSetProvider<T> provider = _provider;
         lock (_lock)
         {
            if (provider == null || _polling || _disposed)
            {
               return;
            }
            _polling = true;
         }

         ReadOnlySet<T> objectSet = null;
         Exception error = null;
         try
         {
            objectSet = provider.GetObjectSet();
         }
         catch (Exception e)
         {
            error = e;
         }
         finally
         {
            // Cleared in finally so a throwing provider cannot leave polling stuck on.
            lock (_lock)
            {
               _polling = false;
            }
         }

         NotifyHandler<ObjectSetEventArgs<T>> polled = Polled;
         if (polled != null)
         {
            // On failure ObjectSet is null and Error holds the exception.
            polled(new ObjectSetEventArgs<T>(objectSet, error));
         }
      }

      private void Reschedule()
      {
         lock (_lock)
         {
            if (_disposed)
            {
               return;
            }
            if (_enabled && _interval > 0)
            {
               if (_timer == null)
               {
                  _timer = new Timer(OnTimer);
               }
               // For example, Interval 5 gives a first tick after 5000 ms and then one every 5000
               // ms.
               _timer.Change(_interval * 1000, _interval * 1000);
            }
            else if (_timer != null)
            {
               // Infinite stops the ticks but keeps the timer for reuse.
               _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
         }
      }

      private void OnTimer(object state)
      {
         // Checked again because a tick can already be queued when Enabled turns false.
         if (_enabled)
         {
            Poll();
         }
      }

      public void Dispose()
      {
         lock (_lock)
         {
            _disposed = true;
            if (_timer != null)
            {
               _timer.Dispose();
               _timer = null;
            }
         }
      }
   }
}
