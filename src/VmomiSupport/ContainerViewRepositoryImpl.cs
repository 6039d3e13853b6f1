/*
 * Shares container views among callers by key, handing back a live view or creating one through
 * the service's ViewManager, either blocking or asynchronously. Each view is held only through a
 * weak reference, and its guid is kept alongside so that a view whose reference has died can still
 * be found and destroyed. Concurrent asynchronous requests for the same key are queued and
 * answered together by a single creation. A repeating one-minute timer, running only while views
 * are cached, prunes dead entries. Enabled must be set true first, since that is where the timer
 * is created.
 */
using VirtualInfrastructure;
using System;
using System.Timers;
using System.Collections.Generic;
namespace VmomiSupport
{
   internal class ContainerViewRepositoryImpl : ContainerViewRepositoryInternal
   {
      /// <summary>
      /// container views in the repository are reaped if 
      /// the container views are not being used in the last
      /// 1 minute by any summary views
      /// </summary>
      private Dictionary<ContainerViewKey, WeakReference> _cvRefDictionary = 
         new Dictionary<ContainerViewKey, WeakReference>(new ContainerViewKeyComparer());

      /// <summary>
      /// waithandlers are callbacks to be called for async creation of the
      /// same container views
      /// </summary>
      private Dictionary<ContainerViewKey, List<NotifyHandler<Vmomi.View.ContainerView>>> _cvWaitHandlers = 
         new Dictionary<ContainerViewKey, List<NotifyHandler<Vmomi.View.ContainerView>>>(new ContainerViewKeyComparer());

      // guid of the container views. Since the weak reference can be removed, the container views need to be destroyed 
      // explicitly. In order to not get that object from the service by getting the weak reference and checking
      // if it is null, we can first look up the guid from the guid repository and get the object from the service via guid
      // This is more efficient.
      // The guids are removed as the weak references are.
      private Dictionary<ContainerViewKey, string> _cvGuidDictionary = 
         new Dictionary<ContainerViewKey, string>(new ContainerViewKeyComparer());

      /// <summary>
      /// Prune interval of 60 000 ms. Once garbage collection has cleared a view's weak reference,
      /// that view is destroyed at the next tick.
      /// </summary>
      private const int THRESHOLD = 60 * 1000;
      private System.Timers.Timer _timer;

      private bool _enabled;
      /// <summary>
      /// Each true assignment creates a new timer. False disposes the timer and empties the
      /// repository.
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


      /// <summary>
      /// Everything runs under the _cvRefDictionary lock. When a live view is cached, the handler
      /// is called synchronously before this method returns. A dead entry is destroyed and removed,
      /// and then the request joins or starts an asynchronous creation.
      /// </summary>
      public void GetContainerView(Vmomi.ManagedEntity entity, TypeArray typeArray, bool recursive, NotifyHandler<Vmomi.View.ContainerView> handler)
      {
         if (entity == null)
         {
            throw (new System.ArgumentNullException("entity"));
         }

         if (typeArray == null)
         {
            throw (new System.ArgumentNullException("typeArray"));
         }

         if (handler == null)
         {
            throw (new System.ArgumentNullException("handler"));
         }

         lock (_cvRefDictionary)
         {
             ContainerViewKey key = new ContainerViewKey(entity, typeArray, recursive);

            if (_cvRefDictionary.ContainsKey(key))
            {
               WeakReference wr = _cvRefDictionary[key];

               if (wr.IsAlive)
               {
                  handler(wr.Target as Vmomi.View.ContainerView);
               }
               else
               {
                  RemoveFromRepository(key);

                  // recreated the container view, also trigger the waithandlers
                  GetContainerView(key, handler);
               }
            }
            else
            {
               GetContainerView(key, handler);
            }

         }
      }

      /// <summary>
      /// this API is blocking. It will block UI thread so no other callback can run
      /// </summary>
      /// <param name="entity"></param>
      /// <param name="typeArray"></param>
      /// <param name="recursive"></param>
      public Vmomi.View.ContainerView GetContainerView(Vmomi.ManagedEntity entity, TypeArray typeArray, bool recursive)
      {
         if (entity == null)
         {
            throw (new System.ArgumentNullException("entity"));
         }

         if (typeArray == null)
         {
            throw (new System.ArgumentNullException("typeArray"));
         }

         Vmomi.View.ContainerView containerView = null;

         // Creation happens while the lock is held, so async callbacks and other callers wait
         // until the view exists and is cached.
         lock (_cvRefDictionary)
         {
            ContainerViewKey key = new ContainerViewKey(entity, typeArray, recursive);

            if (_cvRefDictionary.ContainsKey(key))
            {
               WeakReference wr = _cvRefDictionary[key];

               if (wr.IsAlive)
               {
                  containerView = wr.Target as Vmomi.View.ContainerView;
               }
               else
               {
                  RemoveFromRepository(key);

                  // recreated the container view 
                  containerView = CreateContainerView(key);
               }
            }
            else
            {
               // create the container view
               containerView = CreateContainerView(key);
            }
         }

         return (containerView);
      }

      /// <summary>
      /// The callback takes the lock and reconciles its result with any entry a blocking call may
      /// have added in the meantime. On error, nothing is cached and every waiting handler receives
      /// null.
      /// </summary>
      private void CreateContainerViewAsync(ContainerViewKey key)
      {
         Vmomi.View.ViewManager viewManager = key.Entity.Service.ServiceInstanceContent.ViewManager;

         viewManager.CreateContainerView(key.Entity, key.Types, key.Recursive, delegate(MethodInvocation mi)
         {
            lock (_cvRefDictionary)
            {
               Vmomi.View.ContainerView containerView = null;

               if (mi.Error == null)
               {
                  containerView = mi.ReturnValue as Vmomi.View.ContainerView;

                  // If a blocking creation already added this key, its live view is kept and handed on.
                  if (_cvRefDictionary.ContainsKey(key))
                  {
                     Vmomi.View.ContainerView existing = _cvRefDictionary[key].Target as Vmomi.View.ContainerView;

                     if (existing != null)
                     {
                        if (containerView != null)
                        {
                           // The duplicate just created is destroyed so that only the cached view
                           // remains for this key.
                           containerView.Destroy();
                        }
                        containerView = existing;
                     }
                     else
                     {
                        // The cached view has died, so its old server view is destroyed by guid
                        // and the new one takes its place.
                        RemoveFromRepository(key);
                        AddToRepository(key, containerView);
                     }
                  }
                  else
                  {
                     AddToRepository(key, containerView);
                  }
               }

               // invoke all waithandlers
               if (_cvWaitHandlers.ContainsKey(key))
               {
                  // Handlers run inside the lock, in the order they were queued. The list is then
                  // removed, so a later request starts a fresh creation.
                  foreach (NotifyHandler<Vmomi.View.ContainerView> handler in _cvWaitHandlers[key])
                  {
                     handler(containerView);
                  }

                  _cvWaitHandlers.Remove(key);
               }
            }
            return;
         });
      }

      /// <summary>
      /// Blocking counterpart of CreateContainerViewAsync; the new view is cached before it is
      /// returned.
      /// </summary>
      private Vmomi.View.ContainerView CreateContainerView(ContainerViewKey key)
      {
         Vmomi.View.ContainerView containerView = null;
         Vmomi.View.ViewManager viewManager = key.Entity.Service.ServiceInstanceContent.ViewManager;

         containerView = viewManager.CreateContainerView(key.Entity, key.Types, key.Recursive);

         AddToRepository(key, containerView);

         return containerView;
      }

      /// <summary>
      /// Keys are copied first because RemoveFromRepository changes the dictionary during the loop.
      /// Only entries whose weak reference has died are removed, and the timer stops once none
      /// remain.
      /// </summary>
      private void PruneRepository()
      {
         ContainerViewKey[] keys;

         lock (_cvRefDictionary)
         {
            keys = new ContainerViewKey[_cvRefDictionary.Keys.Count];
            _cvRefDictionary.Keys.CopyTo(keys, 0);

            foreach (ContainerViewKey key in keys)
            {
               WeakReference wr = _cvRefDictionary[key];

               if (!wr.IsAlive)
               {
                  RemoveFromRepository(key);
               }
            }

            StopTimerIfNecessary();
         }
      }

      /// <summary>
      /// Dictionary.Add throws on an existing key, so callers remove a key before adding it again.
      /// The guid is stored so the view can still be destroyed after its weak reference dies.
      /// </summary>
      private void AddToRepository(ContainerViewKey key, Vmomi.View.ContainerView containerView)
      {
         if (key == null)
         {
            return;
         }

         _cvGuidDictionary.Add(key, containerView.Guid);

         _cvRefDictionary.Add(key, new WeakReference(containerView));

         StartTimerIfNecessary();

      }

      /// <summary>
      /// Destroy runs first because it reads the guid entry and removes it; the reference entry is
      /// removed here afterwards.
      /// </summary>
      private void RemoveFromRepository( ContainerViewKey key )
      {
         if (key == null)
         {
            return;
         }
         DestroyContainerView(key);

         _cvRefDictionary.Remove(key);

         StopTimerIfNecessary();
      }

      private void DestroyContainerView(ContainerViewKey key)
      {
         if ((key == null) || (!_cvGuidDictionary.ContainsKey(key)))
         {
            return;
         }

         // The view is found by guid in the service's ManagedObjects, so it can be destroyed even
         // when the weak reference's target is gone.
         ManagedObject mo = key.Entity.Service.ManagedObjects[_cvGuidDictionary[key]];
         Vmomi.View.ContainerView containerView = mo as Vmomi.View.ContainerView;

         if (containerView != null)
         {
            containerView.Destroy();
         }            
         
         _cvGuidDictionary.Remove(key);

      }

      /// <summary>
      /// Both callers hold the _cvRefDictionary lock. Only the first request for a key starts
      /// creation; later requests are appended and answered by the same callback.
      /// </summary>
      private void GetContainerView(ContainerViewKey key, NotifyHandler<Vmomi.View.ContainerView> handler)
      {
         if (_cvWaitHandlers.ContainsKey(key))
         {
            _cvWaitHandlers[key].Add(handler);
         }
         else
         {
            List<NotifyHandler<Vmomi.View.ContainerView>> newlist = new List<NotifyHandler<Vmomi.View.ContainerView>>();
            newlist.Add(handler);

            _cvWaitHandlers.Add(key, newlist);

            // start async operation
            CreateContainerViewAsync(key);
         }
      }

      private void OnTimerElapsed(object sender, ElapsedEventArgs e)
      {
         // prune the container view repository
         PruneRepository();
      }

      private void OnDispose()
      {
         Cleanup();
      }

      private void Initialize()
      {
         CreateTimer();
      }

      /// <summary>
      /// Disposes the timer and clears all three maps under the lock. Cached views are not
      /// destroyed, and queued handlers are dropped without being called.
      /// </summary>
      private void Cleanup()
      {
         if (_timer != null)
         {
            _timer.Enabled = false;
            _timer.Dispose();
         }

         lock (_cvRefDictionary)
         {
            _cvRefDictionary.Clear();
            _cvGuidDictionary.Clear();
            _cvWaitHandlers.Clear();
         }

      }

      /// <summary>
      /// Repeating timer, created stopped; AddToRepository starts it when the first view is cached.
      /// </summary>
      private void CreateTimer()
      {
         _timer = new System.Timers.Timer();
         _timer.AutoReset = true;
         _timer.Interval = THRESHOLD;
         _timer.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
         _timer.Enabled = false;
      }

      /// <summary>
      /// Uses the timer built by Initialize, so Enabled must already be true when a view is cached.
      /// The timer starts only when there are entries to prune.
      /// </summary>
      private void StartTimerIfNecessary()
      {
         if ((!_timer.Enabled) && (_cvRefDictionary.Count > 0))
         {
            _timer.Start();
         }
      }

      /// <summary>
      /// Stops the timer once the last entry is gone, so an empty repository does no periodic work.
      /// </summary>
      private void StopTimerIfNecessary()
      {
         if ((_timer.Enabled) && (_cvRefDictionary.Count == 0))
         {
            _timer.Stop();
         }
      }
   }
}
