using System.Collections.Generic;
using VirtualInfrastructure.Utils;
using Vmomi;
using static Vmomi.Core.PropertyCollector;

namespace VirtualInfrastructure.ObjectSetProvider
{
   /// <summary>
   /// Keeps the cache in step with the one array-valued property the filter watches (a view's
   /// contents or a relation such as a host's virtual machines).
   /// </summary>
   internal abstract partial class PCBasedLiveObjectSetProviderBase<T>
   {
      /// <summary>
      /// The enter update carries the whole property, which becomes the cache.
      /// </summary>
      protected void ProcessFirstUpdate(ChangeArray changeSet)
      {
         _containerEntitiesCache.Clear();
         if (changeSet != null)
         {
            foreach (Change change in changeSet)
            {
               ApplyChange(change, new Set<T>(), new Set<T>());
            }
         }
         _isContainerEntitiesCachePopulated = true;
      }

      protected void ProcessModification(ChangeArray changeSet, out Set<T> entitiesAdded, out Set<T> entitiesRemoved)
      {
         entitiesAdded = new Set<T>();
         entitiesRemoved = new Set<T>();
         if (changeSet == null)
         {
            return;
         }
         foreach (Change change in changeSet)
         {
            ApplyChange(change, entitiesAdded, entitiesRemoved);
         }
      }

      /// <summary>
      /// A change of the whole property replaces the set; a change of one element (a path with an
      /// array key) adds or removes that element.
      /// </summary>
      private void ApplyChange(Change change, Set<T> added, Set<T> removed)
      {
         string key = change.Name == null ? null : change.Name.Top.ArrayKey;
         if (key == null)
         {
            List<T> newSet = Utils.ArrayToList<T>(change.Val as ArrayObject);
            foreach (T entity in new List<T>(_containerEntitiesCache))
            {
               if (!newSet.Contains(entity))
               {
                  RemoveEntity(entity, added, removed);
               }
            }
            foreach (T entity in newSet)
            {
               AddEntity(entity, added, removed);
            }
            return;
         }

         if (change.Op_ == Change.Op.add || change.Op_ == Change.Op.assign)
         {
            T entity = change.Val as T;
            if (entity != null)
            {
               AddEntity(entity, added, removed);
            }
            return;
         }

         // remove and indirectRemove carry no value: the element is found by its key.
         foreach (T entity in new List<T>(_containerEntitiesCache))
         {
            if (entity.Suid == key || entity.Id == key)
            {
               RemoveEntity(entity, added, removed);
            }
         }
      }

      private void AddEntity(T entity, Set<T> added, Set<T> removed)
      {
         if (_containerEntitiesCache.Contains(entity))
         {
            return;
         }
         UpdateContainerEntitiesCache(entity, CacheAction.Add);
         if (!removed.Remove(entity))
         {
            added.Add(entity);
         }
      }

      private void RemoveEntity(T entity, Set<T> added, Set<T> removed)
      {
         UpdateContainerEntitiesCache(entity, CacheAction.Remove);
         if (!added.Remove(entity))
         {
            removed.Add(entity);
         }
      }
   }
}
