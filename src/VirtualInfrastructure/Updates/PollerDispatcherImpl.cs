using System;
using System.Collections.Generic;
using System.Threading;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Utils;
using Vmomi.Core;
using VmomiSupport;
using VmomiSupport.Services;

namespace VirtualInfrastructure.Updates
{
   /// <summary>
   /// Creates the filters on the property collector and runs the WaitForUpdates loop on its own
   /// background thread. Each update set is split by filter and handed to the handlers in the
   /// order of their notification priority; a handler only sees the updates of its own filters.
   /// Filters are created synchronously on the caller's thread.
   /// </summary>
   internal class PollerDispatcherImpl : PollerDispatcher
   {
      /// <summary>
      /// Pause after a failed WaitForUpdates before asking again, so a broken connection does not
      /// make the loop spin.
      /// </summary>
      private const int RETRY_DELAY_MS = 5000;
      /// <summary>
      /// Longest time an update for a not yet registered filter waits for its creation to finish.
      /// </summary>
      private const int PENDING_CREATION_WAIT_MS = 60 * 1000;
      /// <summary>
      /// Longest time turning the updates off waits for the cancel of the pending wait to end.
      /// </summary>
      private const int STOP_WAIT_MS = 5000;

      private readonly ServiceInternal mService;
      private readonly object mLock = new object();
      private readonly List<NotificationInfo> mNotificationQueue = new List<NotificationInfo>();
      private readonly HashSet<UpdatesHandler> mReservedHandlers = new HashSet<UpdatesHandler>();
      private readonly List<FilterCreationInfo> mPendingCreations = new List<FilterCreationInfo>();
      private readonly UpdateNotificationPriorityComparer mComparer = new UpdateNotificationPriorityComparer();
      private PropertyCollector mPropertyCollector;
      private ErrorHandler mOnUpdateRetrievalError;
      private int mNextPriority;
      private bool mEnabled;
      private bool mConnectionDropped;
      private bool mPolling;
      private bool mWaiting;
      private int mCancelsPending;
      private string mVersion = "";
      private int mMaxWaitForUpdatesSecs = ManagerImpl.DEFAULT_WFU_TIMEOUT;

      public PollerDispatcherImpl(ServiceInternal service)
      {
         mService = service;
      }

      private Logger Log
      {
         get { return mService == null ? Logger.Unknown : mService.Log; }
      }

      public PropertyCollector PropertyCollector
      {
         get { return mPropertyCollector; }
         set
         {
            lock (mLock)
            {
               if (mPropertyCollector == value)
               {
                  return;
               }
               mPropertyCollector = value;
               // Versions belong to one collector; a new one starts from the beginning.
               mVersion = "";
               StartPollingIfNeeded();
            }
         }
      }

      public ErrorHandler OnUpdateRetrievalError
      {
         get { return mOnUpdateRetrievalError; }
         set { mOnUpdateRetrievalError = value; }
      }

      public bool Enabled
      {
         get { return mEnabled; }
         set
         {
            lock (mLock)
            {
               mEnabled = value;
               UpdatePollingState();
               // Turning the updates off lets the cancel of the pending wait end first, so that it
               // does not reach the server after what the caller does next, such as a logout. With
               // the connection dropped it is not waited for.
               if (!value)
               {
                  WaitUntil(() => mCancelsPending == 0 || mConnectionDropped, STOP_WAIT_MS);
               }
            }
         }
      }

      public void ConnectionDropped()
      {
         lock (mLock)
         {
            mConnectionDropped = true;
            UpdatePollingState();
         }
      }

      public void ConnectionRestored()
      {
         lock (mLock)
         {
            mConnectionDropped = false;
            UpdatePollingState();
         }
      }

      public int MaxWaitForUpdatesSecs
      {
         get { return mMaxWaitForUpdatesSecs; }
         set { mMaxWaitForUpdatesSecs = value; }
      }

      public void ReserveUpdateNotificationPriority(UpdatesHandler handler)
      {
         if (handler == null)
         {
            return;
         }
         lock (mLock)
         {
            mReservedHandlers.Add(handler);
            GetOrAddNotificationInfo(handler);
         }
      }

      public void CreateFilter(FilterCreationHandler fcHandler, CreateFilterArgsInternal args)
      {
         FilterCreationInfo info = new FilterCreationInfo(args, fcHandler);
         PropertyCollector pc;
         lock (mLock)
         {
            pc = mPropertyCollector;
            // The handler's place in the notification order is taken when the filter is asked
            // for, not when the server answers.
            GetOrAddNotificationInfo(args.UpdatesHandler);
            mPendingCreations.Add(info);
         }

         PropertyCollector.Filter filter = null;
         Exception error = null;
         try
         {
            filter = pc.CreateFilter(args.Spec, args.PartialUpdates);
         }
         catch (Exception e)
         {
            error = e;
         }

         lock (mLock)
         {
            mPendingCreations.Remove(info);
            NotificationInfo ni = FindNotificationInfo(args.UpdatesHandler);
            if (filter != null && ni != null)
            {
               ni.Filters.Add(filter);
            }
            else if (ni != null)
            {
               DropIfUnused(ni);
            }
            // Wakes a dispatch that holds updates for a filter not registered yet.
            Monitor.PulseAll(mLock);
         }

         info.Args.OnCreateCompleted(filter, error);
         if (info.OnFilterCreation != null)
         {
            try
            {
               info.OnFilterCreation(info.Args);
            }
            catch (Exception e)
            {
               Log.Trace("Filter creation handler failed.", e);
            }
         }
      }

      public void RemoveAssociatedFilters(UpdatesHandler h)
      {
         List<PropertyCollector.Filter> filters;
         lock (mLock)
         {
            NotificationInfo ni = FindNotificationInfo(h);
            if (ni == null)
            {
               return;
            }
            filters = new List<PropertyCollector.Filter>(ni.Filters);
            ni.Filters.Clear();
            DropIfUnused(ni);
         }
         foreach (PropertyCollector.Filter f in filters)
         {
            f.Destroy(mi =>
            {
               if (mi.Error != null && !(mi.Error is SilentException))
               {
                  Log.Trace("Error destroying filter, ignoring.", mi.Error);
               }
            });
         }
      }

      public bool Remove(PropertyCollector.Filter f)
      {
         if (f == null)
         {
            return false;
         }
         lock (mLock)
         {
            foreach (NotificationInfo ni in mNotificationQueue)
            {
               if (ni.Filters.Remove(f))
               {
                  DropIfUnused(ni);
                  return true;
               }
            }
         }
         return false;
      }

      #region private

      private NotificationInfo FindNotificationInfo(UpdatesHandler handler)
      {
         foreach (NotificationInfo ni in mNotificationQueue)
         {
            if (ni.Listener == handler)
            {
               return ni;
            }
         }
         return null;
      }

      private NotificationInfo GetOrAddNotificationInfo(UpdatesHandler handler)
      {
         NotificationInfo ni = FindNotificationInfo(handler);
         if (ni == null)
         {
            ni = new NotificationInfo(handler, mNextPriority++);
            mNotificationQueue.Add(ni);
            mNotificationQueue.Sort(mComparer);
         }
         return ni;
      }

      /// <summary>
      /// A handler without filters keeps its place only if it reserved one.
      /// </summary>
      private void DropIfUnused(NotificationInfo ni)
      {
         if (ni.Filters.Count == 0 && !mReservedHandlers.Contains(ni.Listener) && !IsCreating(ni.Listener))
         {
            mNotificationQueue.Remove(ni);
         }
      }

      private bool IsCreating(UpdatesHandler handler)
      {
         foreach (FilterCreationInfo fci in mPendingCreations)
         {
            if (fci.Args.UpdatesHandler == handler)
            {
               return true;
            }
         }
         return false;
      }

      private bool ShouldPoll
      {
         get { return mEnabled && !mConnectionDropped && mPropertyCollector != null; }
      }

      // Called under mLock.
      private void UpdatePollingState()
      {
         if (ShouldPoll)
         {
            StartPollingIfNeeded();
         }
         else if (mWaiting && mPropertyCollector != null)
         {
            // Ends the pending wait so the loop sees that it must stop.
            try
            {
               mCancelsPending++;
               mPropertyCollector.CancelWaitForUpdates(mi =>
               {
                  lock (mLock)
                  {
                     mCancelsPending--;
                     Monitor.PulseAll(mLock);
                  }
               });
            }
            catch (Exception e)
            {
               mCancelsPending--;
               Log.Trace("CancelWaitForUpdates failed, ignoring.", e);
            }
         }
         Monitor.PulseAll(mLock);
      }

      // Called under mLock.
      private void StartPollingIfNeeded()
      {
         if (mPolling || !ShouldPoll)
         {
            return;
         }
         mPolling = true;
         Thread thread = new Thread(PollLoop);
         thread.IsBackground = true;
         thread.Name = "WaitForUpdates";
         thread.Start();
      }

      private void PollLoop()
      {
         while (true)
         {
            PropertyCollector pc;
            string version;
            int waitSecs;
            lock (mLock)
            {
               if (!ShouldPoll)
               {
                  mPolling = false;
                  return;
               }
               pc = mPropertyCollector;
               version = mVersion;
               waitSecs = mMaxWaitForUpdatesSecs;
               mWaiting = true;
            }

            PropertyCollector.UpdateSet updateSet = null;
            Exception error = null;
            // The timeout is thread-local; it is cleared again so that calls made by handlers on
            // this thread keep their usual timeouts.
            BaseService bs = mService as BaseService;
            try
            {
               if (bs != null)
               {
                  bs.NextCallTimeout = waitSecs;
               }
               updateSet = pc.WaitForUpdates(version);
            }
            catch (Exception e)
            {
               error = e;
            }
            finally
            {
               if (bs != null)
               {
                  bs.NextCallTimeout = null;
               }
            }

            bool enabled;
            lock (mLock)
            {
               mWaiting = false;
               enabled = mEnabled;
               if (error == null && updateSet != null && pc == mPropertyCollector)
               {
                  mVersion = updateSet.Version;
               }
            }

            if (error == null)
            {
               // An update set that comes back after the updates were turned off is not handed on.
               if (updateSet != null && enabled)
               {
                  Dispatch(updateSet);
               }
            }
            else if (!(error is RequestTimedOut) && !(error is Vmomi.Fault.RequestCanceled))
            {
               // A wait that ran out or was cancelled is expected; anything else is reported and
               // retried after a pause, unless polling has been stopped meanwhile.
               bool report;
               lock (mLock)
               {
                  report = ShouldPoll;
               }
               if (report)
               {
                  Log.Trace("WaitForUpdates failed.", error);
                  ErrorHandler onError = mOnUpdateRetrievalError;
                  if (onError != null)
                  {
                     try
                     {
                        onError(error);
                     }
                     catch (Exception e)
                     {
                        Log.Trace("Update retrieval error handler failed.", e);
                     }
                  }
                  lock (mLock)
                  {
                     if (ShouldPoll)
                     {
                        Monitor.Wait(mLock, RETRY_DELAY_MS);
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Called under mLock: waits, woken by PulseAll, until the condition holds or the time is up.
      /// </summary>
      private void WaitUntil(Func<bool> condition, int timeoutMs)
      {
         DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
         while (!condition())
         {
            TimeSpan left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
            {
               return;
            }
            Monitor.Wait(mLock, left);
         }
      }

      private bool IsRegistered(PropertyCollector.Filter filter)
      {
         foreach (NotificationInfo ni in mNotificationQueue)
         {
            if (ni.Filters.Contains(filter))
            {
               return true;
            }
         }
         return false;
      }

      private void Dispatch(PropertyCollector.UpdateSet updateSet)
      {
         PropertyCollector.FilterUpdateArray filterSet = updateSet.FilterSet;
         if (filterSet == null || filterSet.Count == 0)
         {
            return;
         }

         var work = new List<KeyValuePair<UpdatesHandler, PropertyCollector.FilterUpdateArray>>();
         lock (mLock)
         {
            // The server may report a new filter before its CreateFilter call has returned here;
            // such updates wait for the creation instead of being dropped.
            WaitUntil(() =>
            {
               if (mPendingCreations.Count == 0)
               {
                  return true;
               }
               foreach (PropertyCollector.FilterUpdate fu in filterSet)
               {
                  if (!IsRegistered(fu.Filter))
                  {
                     return false;
                  }
               }
               return true;
            }, PENDING_CREATION_WAIT_MS);

            // mNotificationQueue is kept sorted by priority.
            foreach (NotificationInfo ni in mNotificationQueue)
            {
               PropertyCollector.FilterUpdateArray own = null;
               foreach (PropertyCollector.FilterUpdate fu in filterSet)
               {
                  if (ni.Filters.Contains(fu.Filter))
                  {
                     if (own == null)
                     {
                        own = new PropertyCollector.FilterUpdateArray();
                     }
                     own.Append(fu);
                  }
               }
               if (own != null && ni.Listener != null)
               {
                  work.Add(new KeyValuePair<UpdatesHandler, PropertyCollector.FilterUpdateArray>(ni.Listener, own));
               }
            }
         }

         foreach (var item in work)
         {
            try
            {
               item.Key(item.Value);
            }
            catch (Exception e)
            {
               Log.Trace("Updates handler failed.", e);
            }
         }
      }

      #endregion
   }
}
