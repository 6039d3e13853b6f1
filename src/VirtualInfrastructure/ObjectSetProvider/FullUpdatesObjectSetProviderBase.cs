/*
 * Base class for providers that report whole object sets to a set of handlers. SubscribeForUpdates
 * adds a handler and calls the subclass's Startup. UnsubscribeFromUpdates calls Cleanup once the
 * last handler is gone. OnObjectSetChanged lets subclasses deliver an event to every registered
 * handler.
 */
using System;
using System.Collections.Generic;
using Vmomi;
using VmomiSupport.Providers;
using VirtualInfrastructure.Utils;
using VmomiSupport.Inventory;

using VirtualInfrastructure.Providers;
using VirtualInfrastructure;

namespace VirtualInfrastructure.ObjectSetProvider
{
   public abstract class FullUpdatesObjectSetProviderBase<T> : ObjectSetProviderBase<ObjectView<T>>, FullUpdatesObjectSetProvider<T>
   {
      private readonly Set<NotifyHandler<ObjectSetEventArgs<ObjectView<T>>>> _handlers=new Set<NotifyHandler<ObjectSetEventArgs<ObjectView<T>>>>();
     
      protected FullUpdatesObjectSetProviderBase(ManagedObject container, Type[] types) : base(container, types)
      {
        
      }

      protected abstract void Startup();
      protected abstract void Cleanup();


      protected virtual void OnObjectSetChanged(ObjectSetEventArgs<ObjectView<T>> args)
      {
         // Iterates over a copy, so handlers may subscribe or unsubscribe during dispatch without
         // breaking the loop.
         List<NotifyHandler<ObjectSetEventArgs<ObjectView<T>>>> handlers = new List<NotifyHandler<ObjectSetEventArgs<ObjectView<T>>>>(_handlers);
         foreach (NotifyHandler<ObjectSetEventArgs<ObjectView<T>>> handler in handlers)
         {
            if (handler != null)
               handler(args);
         }
      }

      public void SubscribeForUpdates(NotifyHandler<ObjectSetEventArgs<ObjectView<T>>> notifyHandler)
      {
         if(notifyHandler == null)
            return;

         // A handler is registered only once, but Startup runs on every call, so subclasses must
         // tolerate repeated Startup calls.
         if(!_handlers.Contains(notifyHandler))
            _handlers.Add(notifyHandler);

         Startup();
      }

      public void UnsubscribeFromUpdates(NotifyHandler<ObjectSetEventArgs<ObjectView<T>>> notifyHandler)
      {
         // Removing an unknown handler does nothing. Cleanup runs only when a removal empties the
         // set.
         if(_handlers.Contains(notifyHandler))
         {
            _handlers.Remove(notifyHandler);
            if(_handlers.Count <= 0)
            {
               Cleanup();
            }
         }
      }

      public abstract ReadOnlySet<PropertyPath> PropertiesToRetrieve { get; set; }
   }
}
