/*
 * Provides live, delta-reporting sets of the managed entities inside a container.
 * LiveObjectSetProviderBase keeps a cache of the current members and one multicast handler. Once
 * the cache is populated, each new subscriber is replayed the cache as an all-added event, and
 * removing the last handler clears the cache. PCBasedLiveObjectSetProviderBase builds a property
 * collector filter rooted at ObjectSpecRoot, turns its Enter and Modify updates into Notify calls,
 * and removes the filter when the last listener leaves. ContainerViewObjectSetProviderImpl roots
 * that filter at a container view, created asynchronously on the first subscription or
 * synchronously by GetObjectSet, and releases the view on cleanup.
 */
using System;
using System.Collections.Generic;
using VirtualInfrastructure.Utils;
using Vmomi;
using VmomiSupport;
using VmomiSupport.Inventory;
using VirtualInfrastructure.ObjectSetProvider;
using Vmomi.View;
using static Vmomi.Core.PropertyCollector;
using VirtualInfrastructure.Providers;

namespace VirtualInfrastructure.ObjectSetProvider
{
   public abstract class LiveObjectSetProviderBase<T>
      : ObjectSetProviderBase<T>, PartialUpdatesObjectSetProvider<T>
   {
      /// <summary>
      /// Tells UpdateContainerEntitiesCache whether to add an entity to the cache, remove it, or
      /// leave the cache alone.
      /// </summary>
      protected enum CacheAction
      {
         DoNotTouch,
         Add,
         Remove,
      }

      /// <summary>
      /// Static, so every provider with the same T shares this one instance. It serves as the empty
      /// side of delta events and must never be modified.
      /// </summary>
      protected static readonly IList<T> _emptyList = new List<T>();
      /// <summary>
      /// Set once the cache reflects the container. Until then new subscribers get no replay and
      /// wait for the first update.
      /// </summary>
      protected bool _isContainerEntitiesCachePopulated;
      protected NotifyHandler<DeltaObjectSetChangeEventArgs<T>> _notifier;
      protected Set<T> _containerEntitiesCache = new Set<T>();

      /// <summary>
      /// With no types given, the provider lists objects of type T itself.
      /// </summary>
      protected LiveObjectSetProviderBase(ManagedObject container, System.Type[] type)
         : base(container, (type == null || type.Length < 1) ? new System.Type[] { typeof(T) } : type)
      {
      }

      public virtual void SubscribeForUpdates(NotifyHandler<DeltaObjectSetChangeEventArgs<T>> notifyHandler)
      {
         if (notifyHandler == null)
         {
            return;
         }
         // All handlers are kept as one multicast delegate, so adding the same handler twice makes
         // it fire twice.
         _notifier = (NotifyHandler<DeltaObjectSetChangeEventArgs<T>>) Delegate.Combine(_notifier, notifyHandler);
         // A late subscriber gets the whole cached set as added and nothing as removed, so it
         // starts from the same state as earlier subscribers.
         if (_isContainerEntitiesCachePopulated)
         {
            notifyHandler(new DeltaObjectSetChangeEventArgs<T>(_containerEntitiesCache, _emptyList));
         }
      }

      public virtual void UnsubscribeFromUpdates(NotifyHandler<DeltaObjectSetChangeEventArgs<T>> notifyHandler)
      {
         // Delegate.Remove returns null once no handler is left, which triggers cleanup. This also
         // happens when no handler was subscribed at all.
         _notifier = (NotifyHandler<DeltaObjectSetChangeEventArgs<T>>) Delegate.Remove(_notifier, notifyHandler);
         if (_notifier == null)
         {
            CleanupAfterLastListenerRemoval();
         }
      }

      protected virtual void Notify(ICollection<T> entitiesAdded, ICollection<T> entitiesRemoved)
      {
         if (_notifier == null)
         {
            return;
         }
         // Null collections become the shared empty list, so handlers never receive null.
         ICollection<T> added = entitiesAdded ?? _emptyList;
         ICollection<T> removed = entitiesRemoved ?? _emptyList;
         _notifier(new DeltaObjectSetChangeEventArgs<T>(added, removed));
      }

      protected virtual void CleanupAfterLastListenerRemoval()
      {
         _containerEntitiesCache.Clear();
         _isContainerEntitiesCachePopulated = false;
      }

      protected void UpdateContainerEntitiesCache(T entity, CacheAction cacheAction)
      {
         switch (cacheAction)
         {
            case CacheAction.Add:
               _containerEntitiesCache.Add(entity);
               return;
            case CacheAction.Remove:
               _containerEntitiesCache.Remove(entity);
               return;
            default:
               return;
         }
      }
   }

   internal abstract partial class PCBasedLiveObjectSetProviderBase<T>
      : LiveObjectSetProviderBase<T>
      where T : ManagedEntity
   {
      /// <summary>
      /// Always true here; a subclass can change it only by overriding PartialUpdates.
      /// </summary>
      private readonly bool _partialUpdates=true;
      private ManagedObject _objectSpecRoot;

      protected virtual bool PartialUpdates
      {
         get { return _partialUpdates; }
      }

      /// <summary>
      /// By default no property specs are given.
      /// </summary>
      protected virtual PropertySpecArray PropertySpecs
      {
         get { return new PropertySpecArray();}
      }

      /// <summary>
      /// One object spec rooted at ObjectSpecRoot, rebuilt on every access.
      /// </summary>
      protected virtual ObjectSpecArray ObjectSpecs
      {
         get
         {
            ObjectSpec oSpec=ObjectSpec.NewInstance();
            oSpec.Obj = ObjectSpecRoot;
            ObjectSpecArray oSpecs=new ObjectSpecArray();
            oSpecs.Append(oSpec);
            return oSpecs;
         }
      }

      /// <summary>
      /// Built fresh on each read from the overridable ObjectSpecs and PropertySpecs, so those
      /// overrides decide what the filter watches.
      /// </summary>
      protected FilterSpec FilterSpec
      {
         get
         {
            FilterSpec filter = FilterSpec.NewInstance();
            filter.ObjectSet = ObjectSpecs;
            filter.PropSet = PropertySpecs;
            return filter;
         }
      }

      /// <summary>
      /// Falls back to the container the first time it is read, then keeps that value.
      /// </summary>
      protected virtual ManagedObject ObjectSpecRoot
      {
         get {
            if (_objectSpecRoot == null)
            {
               _objectSpecRoot = Container;
            }
            return _objectSpecRoot;
         }
      }

      internal PCBasedLiveObjectSetProviderBase(ManagedObject container, System.Type[] type) : base(container,type)
      {
         // The base constructor substitutes a one-element array for a null or empty type list, so
         // only an explicit list of two or more types is rejected.
         if (Types.Length > 1)
         {
            throw new System.NotImplementedException("PCBasedLiveObjectSetProviderBase does not support more than one constraint type.");
         }
      }

      protected void CreateFilter(UpdatesHandler uHandler)
      {
         UpdatesManager upMgr = Container.Service.UpdatesManager;
         // Passes PartialUpdates to the updates manager along with the filter spec. The given
         // handler receives the filter's updates.
         upMgr.CreateFilter(null, FilterSpec, PartialUpdates, uHandler);
      }

      protected void OnObjectArrayUpdate(FilterUpdateArray fUpdates)
      {
         // Only the first filter update in the array is read.
         ObjectUpdateArray objectUpdates = fUpdates[0].ObjectSet;
         foreach (ObjectUpdate objUpd in objectUpdates)
         {
            // For Enter, the whole cache is sent as added once ProcessFirstUpdate has handled the
            // change set. For Modify, only the computed differences are sent, and only when at
            // least one side is non-empty. Other kinds are ignored.
            if (objUpd.Kind_ == ObjectUpdate.Kind.Enter)
            {
               ProcessFirstUpdate(objUpd.ChangeSet);
               Notify(_containerEntitiesCache, _emptyList);
            }
            else if (objUpd.Kind_ == ObjectUpdate.Kind.Modify)
            {
               Set<T> entitiesAdded;
               Set<T> entitiesRemoved;
               ProcessModification(objUpd.ChangeSet, out entitiesAdded,
                                   out entitiesRemoved);
               if (entitiesAdded.Count > 0 || entitiesRemoved.Count > 0)
               {
                  Notify(new ImmutableSet<T>(entitiesAdded),
                         new ImmutableSet<T>(entitiesRemoved));
               }
            }
         }
      }

      protected override void CleanupAfterLastListenerRemoval()
      {
         try
         {
            UpdatesManager upMgr = Container.Service.UpdatesManager;
            // Removes the filters registered with this handler. The finally block clears the cache
            // and the populated flag even when that removal throws.
            upMgr.RemoveAssociatedFilters(OnObjectArrayUpdate);
         }
         catch (Exception e)
         {
            Log.Trace("PCBasedLiveOSP: Failed to release filter.", e);
         }
         finally
         {
            base.CleanupAfterLastListenerRemoval();
         }
      }
  }

   internal class ContainerViewObjectSetProviderImpl<T>
      : PCBasedLiveObjectSetProviderBase<T>
      where T : ManagedEntity
   {
      #region members
      /// <summary>
      /// Null until a view is created or fetched. ObjectSpecRoot returns this field, so filters are
      /// created only after it is set.
      /// </summary>
      private ContainerView _containerView;
      /// <summary>
      /// True while an asynchronous view request is outstanding, so further subscribers wait
      /// instead of requesting another view.
      /// </summary>
      private bool _creatingContainerView;
      /// <summary>
      /// Reset on cleanup. Together with _containerView, it tells SubscribeForUpdates whether the
      /// current view still needs its filter.
      /// </summary>
      private bool _filterCreated;
      #endregion members

      protected override ManagedObject ObjectSpecRoot
      {
         get
         {
            return _containerView;
         }
      }

      protected override PropertySpecArray PropertySpecs
      {
         get
         {
            // Watches only the view property, the list of objects the container view currently
            // holds.
            return PropertyCollectorOps.ToPropSpecs(new PropertyPath[]{VmomiSupport.MetaTypes.Vmomi.View.ContainerView.PropertyPath.View});
         }
      }

      public ContainerViewObjectSetProviderImpl(ManagedEntity container, System.Type[] type) :
            base(container, type)
      {
      }

      #region methods
      public override void SubscribeForUpdates(NotifyHandler<DeltaObjectSetChangeEventArgs<T>> notifyHandler)
      {
         //in this case we create our objectset/filter only on the first subscription
         //and keep it around until last subscription goes away
         _notifier = (NotifyHandler<DeltaObjectSetChangeEventArgs<T>>)  Delegate.Combine(_notifier, notifyHandler);

         // No second view is requested while one exists or a request is pending.
         if (_containerView != null || _creatingContainerView)
         {
            //we have created our objectview earlier or are in the process of creating one
            if (_isContainerEntitiesCachePopulated)
            {
               // Only the new handler catches up; the others already hold the set.
               if (notifyHandler != null)
               {
                  notifyHandler(new DeltaObjectSetChangeEventArgs<T>(_containerEntitiesCache, _emptyList));
               }
            }
            else if (!_creatingContainerView && !_filterCreated)
            {
               // A view that GetObjectSet made before the first subscription has no filter yet.
               OnContainerViewCreated(_containerView);
            }
            //else wait to receive objectarray event if we are in the process of creating our objectview
            return;
         }
         
         // On the first subscription the view is requested asynchronously: from the repository
         // when the service is a Service2, otherwise from the view manager. OnContainerViewCreated
         // then creates the filter.
         _creatingContainerView = true;
         Service2 service2 = Container.Service as Service2;
         if(service2 != null)
         {
            service2.ContainerViewRepository.GetContainerView((ManagedEntity)Container, (TypeArray)Types, true, OnContainerViewCreated);
         }
         else 
         {
            ViewManager viewManager = GetViewManager();
            if (viewManager != null)
            {
               viewManager.CreateContainerView((ManagedEntity)Container, (TypeArray)Types, true,
                                            OnContainerViewCreated);
            }
         }
      }

      /// <summary>
      /// Without a populated cache, the set is read synchronously. The container view is fetched or
      /// created, kept in _containerView for later subscriptions, and the objects it lists are
      /// returned.
      /// </summary>
      public override ReadOnlySet<T> GetObjectSet()
      {
         if (_isContainerEntitiesCachePopulated)
         {
            return new ImmutableSet<T>(_containerEntitiesCache);
         }
         Service2 service2 = Container.Service as Service2;
         if (_containerView == null)
         {
            if(service2 != null)
            {
               _containerView = service2.ContainerViewRepository.GetContainerView((ManagedEntity)Container, (TypeArray)Types, true);
               
            }
            else 
            {
               _containerView = CreateContainerView();
            }
         }
         ManagedObjectArray views = null;
         if (_containerView != null)
         {
            views = _containerView.GetView();
         }
         return new ImmutableSet<T>(Utils.ArrayToList<T>(views));
      }

      protected override void CleanupAfterLastListenerRemoval()
      {
         // The base removes the filter and clears the cache before the view is released. Resetting
         // _filterCreated means any later view gets a new filter.
         base.CleanupAfterLastListenerRemoval();
         _filterCreated = false;
         try
         {
            DestroyContainerView(ref _containerView);
         }
         catch (Exception e)
         {
            Log.Trace("Failed to release container view OSP resources.", e);
         }
         return;
      }
      #endregion methods

      #region private methods
      private ContainerView CreateContainerView()
      {
         ContainerView cv=null;
         ViewManager vm = GetViewManager();
         if (vm != null)
         {
            cv = vm.CreateContainerView((ManagedEntity)Container, (TypeArray)Types, true);
         }
         return cv;
      }

      private ViewManager GetViewManager()
      {
         if (Container.Service!=null && 
            Container.Service.ServiceInstanceContent!=null)
         {
            return Container.Service.ServiceInstanceContent.ViewManager;
         }
         return null;
      }

      private void OnContainerViewCreated(MethodInvocation mi)
      {
         // On error only the in-progress flag is cleared, so the next subscription requests a view
         // again.
         if (mi.Error != null)
         {
            _creatingContainerView = false;
            return;
         }
         OnContainerViewCreated(mi.ReturnValue as ContainerView);
      }

      private void OnContainerViewCreated(ContainerView containerView)
      {
         _creatingContainerView = false;
         // A null view leaves no filter, and the next subscription starts a new request.
         if (containerView == null) return;
         _containerView = containerView;
         CreateFilter(OnObjectArrayUpdate);
         _filterCreated = true;
      }

      private void DestroyContainerView(ref Vmomi.View.ContainerView cv)
      {
         // For a Service2 only the reference is dropped. Other views are destroyed asynchronously
         // with the result ignored, and the field is nulled in both cases.
         if(Container.Service is Service2)
         {
            //service2 caches containerviews. need not destroy ourselves
            cv = null;
            return;
         }
         if (cv != null)
         {
            cv.Destroy(delegate(MethodInvocation mi){});
            cv = null;
         }
         return;
      }
      #endregion private methods
   }
}
