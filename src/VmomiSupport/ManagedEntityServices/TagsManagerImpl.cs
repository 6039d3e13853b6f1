using System;
using System.Collections.Generic;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using VmomiSupport.Inventory;
using static Vmomi.Core.PropertyCollector;
using System.Runtime.CompilerServices;

namespace VmomiSupport.ManagedEntityServices
{
   /// <summary>
   /// Manages the state of the tags associated with managed entities.
   /// </summary>
   internal class TagsManagerImpl : TagsManagerInternal, ManagedEntityTagsManager
   {
      /// <summary>
      /// Service instance this instance is attached to.
      /// </summary>
      private Service _service;

      /// <summary>
      /// Controls whether the instance is enabled or not.
      /// </summary>
      /// <remarks>
      /// When the instance is disabled, it does not track state changes.
      /// </remarks>
      private bool _enabled = true;

      /// <summary>
      /// Map of the tags that are currently associated with entities. 
      /// </summary>
      private readonly IDictionary<Vmomi.ManagedEntity, Vmomi.TagArray> _entityTags = new Dictionary<Vmomi.ManagedEntity, Vmomi.TagArray>();

      /// <summary>
      /// List of the data sources attached to this instance.
      /// </summary>
      private readonly List<VirtualInfrastructure.RawUpdatesProvider> _providersList = new List<VirtualInfrastructure.RawUpdatesProvider>();

      private static readonly PropertyPath TAG_PROPPATH = MetaTypes.Vmomi.ManagedEntity.PropertyPath.Tag;

      private static PropertySpec EntityPropertySpec
      {
         get 
         { 
            return PropertyCollectorOps.ToPropertySpec(MetaTypes.Vmomi.ManagedEntity.PropertyPath.Tag);
         }
      }

      /// <summary>
      /// Special type of updates change listeners.
      /// </summary>
      private ManagedEntityTagsChangeListener _changeListeners;

      /// <summary>
      /// Gets/sets the service instance that this instance is attached to.
      /// </summary>
      public Service Service
      {
         get
         {
            return _service;
         }
         set
         {
            // Assigning the same service again is a no-op. Initialize hooks handlers only while
            // enabled.
            if (_service == value)
               return;

            _service = value;
            Initialize();
         }
      }

      /// <summary>
      /// Attaches this instance to a raw-updates provider instance.
      /// </summary>
      /// <param name="dataSource">provider instance to use as data-source</param>
      public void AddDataSource(VirtualInfrastructure.RawUpdatesProvider dataSource)
      {
         // Asks the provider for the tag property so that its updates carry tag changes.
         dataSource.ExtraPropertiesRequested.Add(EntityPropertySpec);
         dataSource.RawUpdatesListeners += OnEntityUpdates;
         _providersList.Add(dataSource);
      }

      /// <summary>
      /// Detaches this instance from a raw-updates provider instance.
      /// </summary>
      /// <param name="dataSource">provider instance</param>
      public void RemoveDataSource(VirtualInfrastructure.RawUpdatesProvider dataSource)
      {
         dataSource.RawUpdatesListeners -= OnEntityUpdates;
         _providersList.Remove(dataSource);
      }

      /// <summary>
      /// Gets/sets the "enabled" state of this instance.
      /// </summary>
      public bool Enabled
      {
         get
         {
            return _enabled;
         }
         set
         {
            if (_enabled == value)
               return;

            _enabled = value;
            // Enabling re-hooks the current service. Disabling drops all tracked tags and detaches
            // the service and every provider, so providers must be added again after re-enabling.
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

      #region ManagedEntityTagsManager Members

      public event ManagedEntityTagsChangeListener ChangeListeners
      {
         add
         {
            // A new listener is called at once with every tagged entity as the added set, so it
            // needs no separate initial query.
            _changeListeners += value;

            //Notify the new listener of the entities that currently have tags.
            if (value != null && _entityTags.Count > 0)
            {
               var changedEntities = new List<Vmomi.ManagedEntity>(_entityTags.Keys);
               value(this, changedEntities.ToArray(), new Vmomi.ManagedEntity[0]);
            }
         }
         remove
         {
            _changeListeners -= value;
         }
      }

      public Vmomi.TagArray TagsFor(Vmomi.ManagedEntity entity)
      {
         Vmomi.TagArray findTags;
         // Returns a value clone so callers cannot alter the tracked array. Returns null when the
         // entity has no tags.
         _entityTags.TryGetValue(entity, out findTags);
         if (findTags != null)
         {
            findTags = (Vmomi.TagArray)findTags.ValueClone();
         }
         return findTags;
      }

      /// <summary>
      /// Keys match ignoring case, and each entity is listed at most once.
      /// </summary>
      public List<Vmomi.ManagedEntity> EntitiesWithTag(String tagQueried)
      {
         var filteredList = new List<Vmomi.ManagedEntity>();
         foreach (var entity in _entityTags)
         {
            foreach (Vmomi.Tag tag in entity.Value)
            {
               if (String.Equals(tag.Key, tagQueried, StringComparison.OrdinalIgnoreCase))
               {
                  filteredList.Add(entity.Key);
                  break;
               }
            }
         }
         return filteredList;
      }

      #endregion

      /// <summary>
      /// Handles updates to entities being monitored.
      /// </summary>
      /// <param name="filterUpdates">raw updates received</param>
      private void OnEntityUpdates(FilterUpdateArray filterUpdates)
      {
         List<Vmomi.ManagedEntity> changedEntities = null;
         List<Vmomi.ManagedEntity> addedEntities = null;

         foreach (FilterUpdate filterUpdate in filterUpdates)
         {
            foreach (ObjectUpdate objUpdate in filterUpdate.ObjectSet)
            {
               // Dont track entities that have been removed
               if (objUpdate.Kind_ == ObjectUpdate.Kind.Leave)
                  continue;

               Vmomi.ManagedEntity entity = objUpdate.Obj as Vmomi.ManagedEntity;

               if (entity != null)
               {
                  var isChanged = false;
                  foreach(Change propChange in objUpdate.ChangeSet)
                  {
                     if (IsTagPropertyPath(propChange.Name))
                     {
                        // |= keeps applying every tag change in the set instead of stopping at the
                        // first one that changes.
                        isChanged |= ProcessChange(entity, propChange);
                     }
                  }
                  if (isChanged)
                  {
                     // Enter updates are reported as added and all other kinds as changed. An
                     // entity can repeat across filter updates in one batch.
                     if (objUpdate.Kind_ == ObjectUpdate.Kind.Enter)
                     {
                        if (addedEntities == null)
                        {
                           addedEntities = new List<Vmomi.ManagedEntity>();
                        }
                        addedEntities.Add(entity);
                     }
                     else
                     {
                        if (changedEntities == null)
                        {
                           changedEntities = new List<Vmomi.ManagedEntity>();
                        }
                        changedEntities.Add(entity);
                     }
                  }
               }
            }
         }

         // Listeners fire only when something changed, and a missing list becomes an empty array,
         // never null.
         if((changedEntities != null || addedEntities != null) && _changeListeners != null)
         {
            var added = addedEntities != null ? addedEntities.ToArray() : new Vmomi.ManagedEntity[0];
            var changed = changedEntities != null ? changedEntities.ToArray() : new Vmomi.ManagedEntity[0];
            _changeListeners(this, added, changed);
         }
      }

      /// <summary>
      /// Handles attach/removal callbacks from the service's inventory.
      /// </summary>
      /// <param name="args">event arguments</param>
      private void OnInventoryTopologyUpdates(TopologyChangeEventArgs args)
      {
         foreach (Vmomi.ManagedEntity removed in args.EntitiesRemoved)
         {
            // Removing an entity that is not tracked is a no-op.
            _entityTags.Remove(removed);
         }
      }

      /// <summary>
      /// Processes a tag change for a given entity
      /// </summary>
      /// <param name="entity">entity</param>
      /// <param name="change">change to apply</param>
      /// <returns>true if the tags changed, false otherwise</returns>
      private bool ProcessChange(Vmomi.ManagedEntity entity, Change change)
      {
         switch (change.Op_)
         {
            // assign replaces the whole set, while add, remove and indirectRemove touch one key;
            // other ops change nothing.
            case Change.Op.assign:
               return ApplyTagsToEntity(entity, (Vmomi.TagArray)change.Val);
            case Change.Op.add:
            case Change.Op.remove:
            case Change.Op.indirectRemove:
               return ApplyChangeToEntity(entity, change);
            default:
               return false;
         }
      }

      /// <summary>
      /// Assigns a new set of tags to an entity, clears the set of tags assigned to an
      /// entity if all tags were removed.
      /// </summary>
      /// <param name="entity">entity</param>
      /// <returns>true if the tags changed, false otherwise</returns>
      private bool ApplyTagsToEntity(Vmomi.ManagedEntity entity, Vmomi.TagArray newTags)
      {
         Vmomi.TagArray currentTags;
         bool hasTags = _entityTags.TryGetValue(entity, out currentTags);
         // A null or empty set means no tags: the entity is dropped, and a change is reported only
         // if it had tags.
         if (newTags != null && newTags.Count > 0)
         {
            if (!hasTags || !AreTagSetsIdentical(currentTags, newTags))
            {
               // The array from the change is stored as-is.
               _entityTags[entity] = newTags;
               return true;
            }
         }
         else
         {
            if (hasTags)
            {
               _entityTags.Remove(entity);
            }
            return hasTags;
         }
         return false;
      }
      /// <summary>
      /// Processes a property change related to an item in the tag set of a given entity.
      /// </summary>
      /// <param name="entity">entity</param>
      /// <param name="change">change to apply</param>
      /// <returns>true if the tags have changed, otherwise it returns false.</returns>
      private bool ApplyChangeToEntity(Vmomi.ManagedEntity entity, Change change)
      {
         // Item-level changes carry the tag key as the array key of the property path.
         string key = change.Name.ArrayKey;
         if (String.IsNullOrEmpty(key))
         {
            entity.Service.VIDebug.Assert(false, String.Format("Empty tag for entity '{0}' found.", entity.ToString()));
            return false;
         }

         bool addTag = change.Op_ == Change.Op.add;
         Vmomi.TagArray entityTags;
         _entityTags.TryGetValue(entity, out entityTags);

         // Removing from an entity with no tags is a no-op, while adding creates its array first.
         if (entityTags == null)
         {
            if (addTag)
            {
               entityTags = new Vmomi.TagArray();
               _entityTags.Add(entity, entityTags);
            }
            else
            {
               return false;
            }
         }

         var isChanged = ApplyTagToTagArray(addTag, key, entityTags);

         // An empty array is never kept, so presence in the map means at least one tag.
         if (entityTags.Count == 0)
         {
            _entityTags.Remove(entity);
         }

         return isChanged;
      }

      /// <summary>
      /// Analyzes two sets of tags and returns true if they are the same set
      /// </summary>
      /// <param name="setA">first set of tags</param>
      /// <param name="setB">second set of tags</param>
      /// <returns>true if the two sets of tags are identical, otherwise it returns false</returns>
      private static bool AreTagSetsIdentical(Vmomi.TagArray setA, Vmomi.TagArray setB)
      {
         // Compares keys only, ignoring case and order.
         if(setA.Count != setB.Count)
         {
            return false;
         }

         foreach (Vmomi.Tag tagA in setA)
         {
            bool found = false;
            foreach (Vmomi.Tag tagB in setB)
            {
               if (String.Equals(tagA.Key, tagB.Key, StringComparison.OrdinalIgnoreCase))
               {
                  found = true;
                  break;
               }
            }
            if (!found)
            {
               return false;
            }
         }
         return true;
      }

      /// <summary>
      /// Compares a change operation to the set of existing tags for an entity and applies this change
      /// if relevant.
      /// </summary>
      /// <param name="addTag">if set to true, the <c>key</c> item should be added to the tag array, otherwise is should be removed from the tags</param>
      /// <param name="key">tag key</param>
      /// <param name="tagArray">tag array</param>
      /// <returns>true of the tag array changed, otherwise it returns false.</returns>
      private static bool ApplyTagToTagArray(bool addTag, String key, Vmomi.TagArray tagArray)
      {
         // Keys match ignoring case. Adding an existing key changes nothing, and removing deletes
         // only the first match.
         for(int index = 0; index < tagArray.Count; index++)
         {
            if(String.Equals(tagArray[index].Key, key, StringComparison.OrdinalIgnoreCase))
            {
               if(addTag)
               {
                  return false;
               }

               tagArray.RemoveAt(index);
               return true;
            }
         }

         // If here, we haven't found the tag

         if (addTag)
         {
            var newTag = new Vmomi.Tag();
            newTag.Key = key;
            tagArray.Append(newTag);
            return true;
         }
         return false;
      }

      private static bool IsTagPropertyPath(VirtualInfrastructure.PropertyPath propPath)
      {
         // Accepts the tag property itself, or a path whose parent lies under it, such as a single
         // tag item.
         return propPath == TAG_PROPPATH
            || propPath.Super.IsSubPropertyOf(TAG_PROPPATH);
      }

      /// <summary>
      /// Initializes this instance for use with a valid service object.
      /// </summary>
      /// <remarks>
      /// Must be called after a change in the state of the "enabled" flag or the service-instance set
      /// on this instance.
      /// </remarks>
      private void Initialize()
      {
         // Called by both the Enabled and Service setters, so hooking happens on whichever is set
         // last once both conditions hold.
         if (!_enabled || _service == null)
            return;

         PropertyCollectorOps.Merge2ndInto1st(_service.Inventory.ExtraPropertiesRequested,
                                              EntityPropertySpec);
         _service.Inventory.RawUpdatesListeners += OnEntityUpdates;
         _service.Inventory.Topology.ChangeListeners += OnInventoryTopologyUpdates;
         _service.Disposing += OnDispose;
      }

      /// <summary>
      /// Sets up this instance for disable/service or object-unused conditions.
      /// </summary>
      /// <remarks>
      /// Must be called after a change in the state of the "enabled" flag or the service-instance set
      /// on this instance.
      /// </remarks>
      private void Cleanup()
      {
         // Tags are discarded because no updates arrive while disabled, so they would go stale.
         _entityTags.Clear();

         UnhookListeners();
      }

      /// <summary>
      /// Detaches this instance from its attached service instance and provider instances.
      /// </summary>
      private void UnhookListeners()
      {
         if(_service != null)
         {
            _service.Disposing -= OnDispose;

            // Inventory can be null by the time the service is disposed, so then only Disposing is
            // unhooked.
            if (_service.Inventory != null)
            {
               _service.Inventory.RawUpdatesListeners -= OnEntityUpdates;
               _service.Inventory.Topology.ChangeListeners -= OnInventoryTopologyUpdates;
            }
         }

         if(_providersList.Count > 0)
         {
            foreach(var provider in _providersList)
            {
               provider.RawUpdatesListeners -= OnEntityUpdates;
            }
            _providersList.Clear();
         }
      }

      /// <summary>
      /// Releases resources when the service is disposed.
      /// </summary>
      private void OnDispose()
      {
         // Unlike Cleanup, this keeps the tracked tags.
         UnhookListeners();
      }

   }

}
