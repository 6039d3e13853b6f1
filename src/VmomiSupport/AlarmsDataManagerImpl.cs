/*
 * Keeps a cache of alarm data for the alarms callers listen to, and keeps it current through a
 * server-side list view plus a property filter on each listed alarm's Info. AddListener creates
 * cache entries and adds the alarms to the list view. The first such call builds the list view
 * asynchronously, and OnListViewCreated then installs the filter whose updates arrive in OnUpdates
 * and are written into the cached entries. RemoveListener queues alarms left without listeners and
 * starts a one-shot timer, and when it fires, alarms still unheard are removed from the list view
 * and the cache. Enabled must be set true to build the timer, and Cleanup, reached through Enabled
 * false or service disposal, tears all of this down.
 */
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using MetaVmomi = VmomiSupport.MetaTypes.Vmomi;
using System;
using System.Collections.Generic;
using System.Timers;

namespace VmomiSupport
{
   /// <summary>
   /// The cache and the pending list are guarded by locking on the collections themselves. Only
   /// OnTimerElapsed nests them, taking the pending list first and the cache inside it, while every
   /// other path holds one lock at a time, so the order never reverses.
   /// </summary>
   internal class AlarmsDataManagerImpl : AlarmsDataManagerInternal
   {
      // use a timer to do clean up every 30 seconds, or 1/2 minute
      private const int TIMER_INTERVAL = 30 * 1000;

      /// <summary>
      /// Maps each listened-to alarm to its shared data object. Entries are created only by
      /// AddListener, and outside of Cleanup they are removed only by RemoveFromAlarmCache, which
      /// also nulls their AlarmInfo.
      /// </summary>
      private Dictionary<Vmomi.Alarm.Alarm, AlarmDataInternal> _alarmsData = new Dictionary<Vmomi.Alarm.Alarm, AlarmDataInternal>();
      /// <summary>
      /// Alarms that lost their last listener. The timer checks each one once and then clears the
      /// list, so an alarm that gets a listener again in the meantime is simply skipped.
      /// </summary>
      private List<Vmomi.Alarm.Alarm> _alarmsPendingEviction = new List<Vmomi.Alarm.Alarm>();

      // container view of all alarms
      private Vmomi.View.ListView _listView;
      private Service _service;
      
      // flag to indicate whether listview filter is created or not
      private bool _listViewFilterCreated;

      #region Properties
      /// <summary>
      /// Falls back to Logger.Unknown while no service is set, so logging works before the Service
      /// property is assigned.
      /// </summary>
      private VirtualInfrastructure.Utils.Logger Log
      {
         get
         {
            if (_service == null)
            {
               return VirtualInfrastructure.Utils.Logger.Unknown;
            }
            else
            {
               return _service.Log;
            }
         }
      }

      /// <summary>
      /// Same fallback as Log, using Diagnostics.Unknown until a service is assigned.
      /// </summary>
      private VirtualInfrastructure.Utils.Diagnostics VIDebug
      {
         get
         {
            if (_service == null)
            {
               return  VirtualInfrastructure.Utils.Diagnostics.Unknown;
            }
            else
            {
               return _service.VIDebug;
            }           
         }
      }

      public Service Service
      {
         get
         {
            return _service;
         }
         // Subscribes OnDispose to the service's Disposing event so that disposing the service
         // runs Cleanup. Assigning a second time trips the debug assertion.
         set
         {
            VIDebug.Assert( _service == null, "can only be set once" );
            _service = value;
            _service.Disposing += new SimpleDelegate( OnDispose );
         }
      }
      #endregion

      private bool _enabled;
      /// <summary>
      /// Every assignment runs Initialize or Cleanup, even when the value doesn't change, and each
      /// Initialize replaces _timer with a new one.
      /// </summary>
      public bool Enabled
      {
         get
         {
            return _enabled;   
         }
         set
         {
            _enabled = value;
            if (_enabled)
            {
              Initialize();
            }
            else
            {
              Cleanup();
            }
         }
      }

      // timer for eviciting unused alarms
      private System.Timers.Timer _timer;

      #region Private Methods
      /// <summary>
      /// The list view is requested here only when a service is already set. Otherwise the first
      /// AddListener builds it through ModifyListView. The timer is built stopped and
      /// non-repeating, so it fires once for each Start issued by RemoveListener.
      /// </summary>
      private void Initialize()
      {
         if (_service != null)
         {
            SetupListViewAndFilter(null);
         }

         _timer = new System.Timers.Timer(TIMER_INTERVAL);
         _timer.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
         _timer.AutoReset = false;
         _timer.Enabled = false;
      }

      private void OnDispose()
      {
         Cleanup();
      }

      /// <summary>
      /// Resets the filter flag so that later calls rebuild the list view and filter from scratch.
      /// The filters to remove are identified by the OnUpdates handler they were created with.
      /// Cached data objects are dropped without having their AlarmInfo nulled.
      /// </summary>
      private void Cleanup()
      {
         _listViewFilterCreated = false;

         // destroy filter for list view update
         if ((_service != null) && (_service.UpdatesManager != null))
         {
            _service.UpdatesManager.RemoveAssociatedFilters(new UpdatesHandler(OnUpdates));
         }

         // destroy list view
         if (_listView != null)
         {
            _listView.Destroy(null);
         }

         _listView = null;

         // stop timer
         if (_timer != null)
         {
           _timer.Enabled = false;
           _timer.Elapsed -= new ElapsedEventHandler(OnTimerElapsed);
           _timer = null;
         }
         
         _alarmsData.Clear();
         _alarmsPendingEviction.Clear();

      }

      /// <summary>
      /// When the list view already exists, only a missing filter is created and toAdd is not used.
      /// Otherwise the list view is requested asynchronously with toAdd as its starting contents,
      /// and OnListViewCreated continues from there. If the service content isn't ready, nothing
      /// happens, and a later ModifyListView call tries again.
      /// </summary>
      private void SetupListViewAndFilter( ManagedObjectArray toAdd )
      {
         if (_listView != null)
         {
            Log.Trace("List view is already created");
            if (!_listViewFilterCreated)
            {
               CreateFilter();
            }
            return;
         }

         // based on my expiriment, need to call this after 
         // ServiceInstanceContent is set, otherwise this API will fail
         if ((_service == null) || (_service.ServiceInstanceContent == null) ||
             (_service.ServiceInstanceContent.ViewManager == null))
         {
            Log.Trace("Could not create list view as the service is not initialized yet");
            return;
         }

         _service.ServiceInstanceContent.ViewManager.CreateListView(toAdd , new MethodInvocationReturnHandler(OnListViewCreated));
      }

      /// <summary>
      /// On error, _listView stays null and the flag stays false, so the next ModifyListView starts
      /// over. A return value that isn't a ListView leaves _listView unchanged, and CreateFilter
      /// then requests creation again itself.
      /// </summary>
      private void OnListViewCreated( MethodInvocation mi )
      {
         if (mi.Error != null)
         {
            Log.Trace(mi.Error);
            return;
         }

         if (mi.ReturnValue is Vmomi.View.ListView)
         {
            _listView = (Vmomi.View.ListView)(mi.ReturnValue);
         }

         CreateFilter();
      }

       // NOTE: this should happen in the service thread
      private void CreateFilter()
      {

         // Covers a filter request that arrives before the list view exists: creation is retried
         // instead of building a filter on nothing.
         if (_listView == null)
         {
            Log.Trace("List view not created yet!!!");
            SetupListViewAndFilter(null);
            return;
         }

         // The spec asks only for the Info property of each object reached through the list view's
         // View property. Each listed alarm therefore reports its AlarmInfo, and alarms entering
         // or leaving the view show up as object updates.
         Vmomi.Core.PropertyCollector.FilterSpec listFilterSpec = 
            Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();

         listFilterSpec.PropSet = PropertyCollectorOps.ToPropSpecs( new PropertyPath[] { MetaVmomi.Alarm.Alarm.PropertyPath.Info } );

         Vmomi.Core.PropertyCollector.ObjectSpec oSpec = 
            Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();

         oSpec.Obj = _listView;

         oSpec.SelectSet = PropertyCollectorOps.ToSelectSpecs( 
            (MetaVmomi.View.ListView.PropertyPath.View) );

         listFilterSpec.ObjectSet.Append(oSpec);

         // Create filter on changes to properties of interest.
         _service.UpdatesManager.CreateFilter (listFilterSpec, false, 
            new UpdatesHandler (OnUpdates));
         // Set only after registration. ModifyListView relies on this flag to choose between setup
         // and Modify.
         _listViewFilterCreated = true;
      }

      /// <summary>
      /// Until the filter exists, the objects to add go to list view setup instead of Modify.
      /// Modify is skipped when both arrays are null or empty.
      /// </summary>
      private void ModifyListView( ManagedObjectArray objectsToAdd, ManagedObjectArray objectsToRemove)
      {
         if (!_listViewFilterCreated)
         {
            SetupListViewAndFilter(objectsToAdd);
            return;
         }
    
         if (_listView == null)
         {
            VIDebug.Assert(false, "mListView not created yet!");
            return;
         }

         if (((objectsToAdd != null) && (objectsToAdd.Count > 0)) 
             || ((objectsToRemove != null) && (objectsToRemove.Count > 0)))
         {        
            _listView.Modify(objectsToAdd, objectsToRemove, 
               new MethodInvocationReturnHandler( OnListViewModifyReturn ));
         }

      }

      /// <summary>
      /// Collects the objects to drop: the returned array, if there is one, plus the object named
      /// in a ManagedObjectNotFound or NoPermission fault. Any other fault is only logged. For
      /// example, a NoPermission fault on alarm A with no return value yields [A], which is then
      /// removed from both the cache and the pending list.
      /// </summary>
      private void OnListViewModifyReturn( MethodInvocation mi )
      {
         ManagedObject invalidMo = null;

         if (mi.Error is Vmomi.Fault.ManagedObjectNotFound)
         {
            invalidMo = ((Vmomi.Fault.ManagedObjectNotFound)(mi.Error)).Obj;
         }
         else if (mi.Error is Vmomi.Fault.NoPermission)
         {
            invalidMo = ((Vmomi.Fault.NoPermission)(mi.Error)).Object;
         }
         else if (mi.Error != null)
         {
            Log.Trace(mi.Error);
            return;
         }

         ManagedObjectArray result = null;
         if (mi.ReturnValue is ManagedObjectArray)
         {
             result =  (ManagedObjectArray)(mi.ReturnValue);
         }

         if (invalidMo != null)
         {
            if (result == null)
            {
               result = new ManagedObjectArray(1);
            }

            result.Append(invalidMo);
         }

         if (result != null)
         {
            RemoveFromAllLists(result);
         }

      }

      /// <summary>
      /// Null or empty input does nothing. Otherwise the alarms leave the cache first and then the
      /// pending list, each under its own lock.
      /// </summary>
      private void RemoveFromAllLists(ManagedObjectArray mos)
      {

         if ((mos == null) || (mos.Count == 0))
         {
            return;
         }
     
         RemoveFromAlarmCache(mos);
         RemoveFromAlarmsPendingEvictionList(mos);
      }

      /// <summary>
      /// Objects that aren't alarms are skipped, and alarms that aren't cached are ignored.
      /// </summary>
      private void RemoveFromAlarmCache(ManagedObjectArray mos)
      {
         if ((mos == null) || (mos.Count == 0))
         {
            return;
         }

         lock(_alarmsData)
         {
            bool found;
            AlarmDataInternal data;

            foreach (ManagedObject mo in mos)
            {
               Vmomi.Alarm.Alarm alarm = mo as Vmomi.Alarm.Alarm;

               if (alarm != null)
               {
                  data = null;
                  found = _alarmsData.TryGetValue(alarm, out data);

                  if (found)
                  {
                     // set the alarm info to null so the owner of this 
                     // alarm data object won't get forever until the owner itself realizes it 
                     data.AlarmInfo = null;
                     data = null;
                     _alarmsData.Remove(alarm);
                  }

               }
            }
         }
      }

      /// <summary>
      /// Its only caller, RemoveFromAllLists, has already rejected null or empty input. List.Remove
      /// drops only the first occurrence of each alarm.
      /// </summary>
      private void RemoveFromAlarmsPendingEvictionList(ManagedObjectArray mos)
      {

         lock(_alarmsPendingEviction)
         {
            foreach (ManagedObject mo in mos)
            {
               Vmomi.Alarm.Alarm alarm = mo as Vmomi.Alarm.Alarm;

               if (alarm != null)
               {
                  _alarmsPendingEviction.Remove(alarm);
               }
            }
         }
      }

      /// <summary>
      /// Alarms reported as Leave have left the list view; they are gathered and removed together
      /// after the loop. For any other update kind, the first change's value is taken as the new
      /// AlarmInfo, since the filter requests only the Info property. An update with an empty
      /// change set is ignored.
      /// </summary>
      private void OnUpdates(Vmomi.Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         ManagedObjectArray removed = new ManagedObjectArray();

         foreach (Vmomi.Core.PropertyCollector.FilterUpdate fUpdate in fUpdates)
         {
            // update
            foreach (Vmomi.Core.PropertyCollector.ObjectUpdate updateObj in fUpdate.ObjectSet)
            {
               if (!(updateObj.Obj is Vmomi.Alarm.Alarm))
               {
                  _service.VIDebug.Assert(false, "only expecting updates on alarms");
                  continue;
               }

               Vmomi.Alarm.Alarm mo = (Vmomi.Alarm.Alarm)(updateObj.Obj);

               if (updateObj.Kind_ == Vmomi.Core.PropertyCollector.ObjectUpdate.Kind.Leave)
               {
                  // alarm has been removed
                  removed.Append(mo);
                  continue;
               }
               else
               {
                  if (updateObj.ChangeSet.Count > 0)
                  {
                     Vmomi.Core.PropertyCollector.Change change = updateObj.ChangeSet[0];
                     SetAlarmInfo(mo,  (Vmomi.Alarm.AlarmInfo)change.Val);
                  }
               }
            }
         }

         if (removed.Count > 0)
         {
            RemoveFromAllLists(removed);
         }
      }

      private void SetAlarmInfo(Vmomi.Alarm.Alarm alarm, Vmomi.Alarm.AlarmInfo info)
      {

         AlarmDataInternal data = null;
         bool found;

         // Read under the _alarmsData lock like the other paths; updates for alarms not in
         // the cache are ignored.
         lock(_alarmsData)
         {
            found = _alarmsData.TryGetValue(alarm, out data);
         }
        
         if (found)
         {
             data.AlarmInfo = info;
         }

      }

      /// <summary>
      /// Only pending alarms that are still cached and have no listeners are evicted. Alarms that
      /// were registered again or already removed are skipped, and the whole pending list is
      /// cleared either way. Example: pending [A, B], where B got a listener again, evicts only A.
      /// </summary>
      private void OnTimerElapsed(object sender, ElapsedEventArgs e)
      {
         ManagedObjectArray result = new ManagedObjectArray();

         lock(_alarmsPendingEviction)
         {
            foreach (Vmomi.Alarm.Alarm alarm in _alarmsPendingEviction)
            {
               AlarmDataInternal data = null;
               bool found;

               lock(_alarmsData)
               {
                  found = _alarmsData.TryGetValue(alarm, out data);
               }
               
               if (found && (!data.HasListeners))
               {
                  result.Append(alarm);
               }
            }

            _alarmsPendingEviction.Clear();
         }

         // Eviction happens outside the pending lock: first the list view drops the alarms, then
         // the cache does.
         if (result.Count > 0)
         {
            // remove from list view
            ModifyListView(null, result);

            // remove from cache
            RemoveFromAlarmCache(result);
         }
      }
      #endregion

      #region Public Methods
      /// <summary>
      /// Null or empty arguments are ignored. Uncached alarms get a fresh AlarmDataImpl, and both
      /// new alarms and cached ones whose AlarmInfo is still null are sent to the list view so the
      /// filter reports their info. The handler is added to every alarm given. Afterwards the
      /// alarms are taken off the pending list so the timer won't evict them.
      /// </summary>
      public void AddListener(List<Vmomi.Alarm.Alarm> alarms, NotifyHandler<AlarmData> handler)
      {
         if ((alarms == null) || (handler == null) || (alarms.Count == 0))
         {
            return;
         }

         ManagedObjectArray newMobjs = new ManagedObjectArray();

         lock (_alarmsData)
         {
            foreach (Vmomi.Alarm.Alarm alarm in alarms)
            {
               AlarmDataInternal data = null;
               bool found;

               found = _alarmsData.TryGetValue(alarm, out data);

               if (!found)
               {
                 data = new AlarmDataImpl(alarm);
                 _alarmsData[alarm] = data;
                 newMobjs.Append(alarm);
               }
               else if (data.AlarmInfo == null)
               {
                  newMobjs.Append(alarm);
               }

               data.AddListener(handler);
            }

         }

         // modify listview
         if (newMobjs.Count > 0)
         {
            ModifyListView( newMobjs, null);
         }

         // take it out from PendingEviction list if it is registered again
         lock (_alarmsPendingEviction)
         {
            if (_alarmsPendingEviction.Count > 0)
            {
               foreach (Vmomi.Alarm.Alarm alarm in alarms)
               {
                  _alarmsPendingEviction.Remove(alarm);
               }
            }
         }
      }

      /// <summary>
      /// The handler is removed from every cached alarm, since the call names no alarms. Each alarm
      /// left with no listeners is queued, and the timer is started only if it isn't running, so a
      /// burst of removals shares one 30-second eviction pass.
      /// </summary>
      public void RemoveListener(NotifyHandler<AlarmData> handler)
      {

         if (handler == null)
         {
            return;
         }

         List<Vmomi.Alarm.Alarm> removedList = new List<Vmomi.Alarm.Alarm>();
         // The keys are snapshotted and walked under the _alarmsData lock, like AddListener and
         // OnTimerElapsed.
         lock(_alarmsData)
         {
            List<Vmomi.Alarm.Alarm> alarmKeyList = new List<Vmomi.Alarm.Alarm>(_alarmsData.Keys);
      
            foreach (Vmomi.Alarm.Alarm alarm in alarmKeyList)
            {
               AlarmDataInternal data = null;
               bool found;
               found = _alarmsData.TryGetValue(alarm, out data);
               
               if (found)
               {
                  data.RemoveListener(handler);
                  if (!data.HasListeners)
                  {
                     removedList.Add(alarm);
                  }
               }
            }
         }
         
         if (removedList.Count > 0)
         {
            lock(_alarmsPendingEviction)
            {
               _alarmsPendingEviction.AddRange(removedList);
            }

            // start timer
            if ((_timer != null) && (!_timer.Enabled))
            {
               // A running timer is not restarted, so alarms queued later are checked when the
               // earlier start fires.
               _timer.Start();
            }
         }
      }

      /// <summary>
      /// Returns the shared data object, or null for an alarm that was never registered through
      /// AddListener or has since been evicted.
      /// </summary>
      public AlarmData this[Vmomi.Alarm.Alarm alarm]
      {
         get
         {
            AlarmDataInternal data = null;
            bool found;
            lock(_alarmsData)
            {
               found = _alarmsData.TryGetValue(alarm, out data);
            }
            if (found)
            {
               return data;
            }
            else
            {
               return null;
            }
         }
      }
      #endregion
   }
}
