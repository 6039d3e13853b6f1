using System;
using System.Collections.Generic;
using System.ComponentModel;
using VirtualInfrastructure.Utils;
using VmomiSupport.Providers;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Gives the set of objects of a container that are of the listed types.
   /// </summary>
   public interface ObjectSetProvider<T>
   {
      ReadOnlySet<T> GetObjectSet();
   }

   /// <summary>
   /// An object set whose subscribers hear only what was added and removed.
   /// </summary>
   public interface PartialUpdatesObjectSetProvider<T> : ObjectSetProvider<T>
   {
      void SubscribeForUpdates(NotifyHandler<DeltaObjectSetChangeEventArgs<T>> notifyHandler);

      void UnsubscribeFromUpdates(NotifyHandler<DeltaObjectSetChangeEventArgs<T>> notifyHandler);
   }

   /// <summary>
   /// An object-view set whose subscribers get the whole set on each change.
   /// </summary>
   public interface FullUpdatesObjectSetProvider<T> : ObjectViewSetProvider<T>
   {
      void SubscribeForUpdates(NotifyHandler<ObjectSetEventArgs<ObjectView<T>>> notifyHandler);

      void UnsubscribeFromUpdates(NotifyHandler<ObjectSetEventArgs<ObjectView<T>>> notifyHandler);
   }

   public interface OrderedObjectListProvider<T> : ObjectSetProvider<T>
   {
      OrderingCriteria OrderingCriteria { get; }
   }

   /// <summary>
   /// A full-updates object-view set that can be filtered and ordered.
   /// </summary>
   public interface LiveFilterOrderObjectSetProvider<T> : FullUpdatesObjectSetProvider<T>,
      FilteredObjectSetProvider<ObjectView<T>>, OrderedObjectListProvider<ObjectView<T>>
   {
   }

   public class ObjectSetEventArgs<T> : EventArgs
   {
      private readonly ReadOnlySet<T> _objectSet;
      private readonly Exception _error;

      public ObjectSetEventArgs(ReadOnlySet<T> objectSet, Exception error)
      {
         _objectSet = objectSet;
         _error = error;
      }

      /// <summary>
      /// Null when the set could not be retrieved; Error then says why.
      /// </summary>
      public ReadOnlySet<T> ObjectSet
      {
         get { return _objectSet; }
      }

      public Exception Error
      {
         get { return _error; }
      }
   }

   public class DeltaObjectSetChangeEventArgs<T> : EventArgs
   {
      private readonly ICollection<T> _added;
      private readonly ICollection<T> _removed;

      public DeltaObjectSetChangeEventArgs(ICollection<T> added, ICollection<T> removed)
      {
         _added = added;
         _removed = removed;
      }

      public ICollection<T> Added
      {
         get { return _added; }
      }

      public ICollection<T> Removed
      {
         get { return _removed; }
      }
   }

   public class ApplicablePropertiesEventArgs : EventArgs
   {
      private readonly ReadOnlySet<PropertyPath> _oldProperties;
      private readonly ReadOnlySet<PropertyPath> _newProperties;

      public ApplicablePropertiesEventArgs(ReadOnlySet<PropertyPath> oldProperties, ReadOnlySet<PropertyPath> newProperties)
      {
         _oldProperties = oldProperties;
         _newProperties = newProperties;
      }

      public ReadOnlySet<PropertyPath> OldProperties
      {
         get { return _oldProperties; }
      }

      public ReadOnlySet<PropertyPath> NewProperties
      {
         get { return _newProperties; }
      }
   }

   /// <summary>
   /// The properties a set is ordered by, and in which direction. Every assignment of the
   /// properties is announced through ApplicablePropertiesReset.
   /// </summary>
   public class OrderingCriteria
   {
      private ReadOnlySet<PropertyPath> _applicableProperties = new ImmutableSet<PropertyPath>(new List<PropertyPath>(0));
      private ListSortDirection _type = ListSortDirection.Ascending;

      public event NotifyHandler<ApplicablePropertiesEventArgs> ApplicablePropertiesReset;

      public ReadOnlySet<PropertyPath> ApplicableProperties
      {
         get { return _applicableProperties; }
         set
         {
            ReadOnlySet<PropertyPath> old = _applicableProperties;
            _applicableProperties = value ?? new ImmutableSet<PropertyPath>(new List<PropertyPath>(0));
            NotifyHandler<ApplicablePropertiesEventArgs> handler = ApplicablePropertiesReset;
            if (handler != null)
            {
               handler(new ApplicablePropertiesEventArgs(old, _applicableProperties));
            }
         }
      }

      public ListSortDirection Type
      {
         get { return _type; }
         set { _type = value; }
      }
   }
}

namespace VirtualInfrastructure.ObjectSetProvider
{
   /// <summary>
   /// The container and the listed types shared by every object-set provider.
   /// </summary>
   public abstract class ObjectSetProviderBase<T> : ObjectSetProvider<T>
   {
      private readonly ManagedObject _container;
      private readonly Type[] _types;

      protected ObjectSetProviderBase(ManagedObject container, Type[] types)
      {
         _container = container;
         _types = types;
      }

      public ManagedObject Container
      {
         get { return _container; }
      }

      public Type[] Types
      {
         get { return _types; }
      }

      public abstract ReadOnlySet<T> GetObjectSet();
   }
}
