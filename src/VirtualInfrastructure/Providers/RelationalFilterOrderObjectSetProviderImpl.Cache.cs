using System.Collections.Generic;
using VirtualInfrastructure.Utils;
using Vmomi;
using VmomiSupport.Providers;
using static Vmomi.Core.PropertyCollector;

namespace VirtualInfrastructure.Providers
{
   /// <summary>
   /// The cache half: merges the filter's updates into the result set, and builds a one-shot
   /// result from retrieved contents the same way.
   /// </summary>
   internal sealed partial class RelationalFilterOrderObjectSetProviderImpl<T>
   {
      private void AddToCache(ObjectUpdate oUpdate)
      {
         AddObject(oUpdate.Obj, GetProperties(oUpdate), _resultSet, _referenceObjects, _joinSet);
      }

      private void UpdateCache(ObjectUpdate oUpdate)
      {
         ManagedObject obj = oUpdate.Obj;
         if (obj == Container)
         {
            // Without requested properties the items are only listed by the container.
            foreach (Change change in oUpdate.ChangeSet)
            {
               if (change.Name == _objectRelation)
               {
                  ApplyRelationChange(change);
               }
            }
            return;
         }

         T item = obj as T;
         if (item == null)
         {
            return;
         }

         if (_resultSet.ContainsKey(item))
         {
            ObjectView<T> view = _resultSet[item];
            bool relationChanged = false;
            foreach (Change change in oUpdate.ChangeSet)
            {
               UpdateItemInternal(_resultSet, item, change);
               DynamicProperty property = FindProperty(view.Properties, change.Name);
               if (property != null)
               {
                  UpdatePropertyProvider(property, Types[0]);
               }
               if (_relations.Contains(change.Name))
               {
                  relationChanged = true;
               }
            }
            if (relationChanged)
            {
               // The item now points at other related objects: their properties replace those of
               // the old ones at the next merge.
               RemoveFromJoinSet(item, true);
               PopulateJoinSet(_joinSet, item, view);
            }
         }
         else if (_referenceObjects.ContainsKey(item))
         {
            // Merged items share the reference's property objects, so changed values reach them
            // too; new properties are merged after the batch.
            foreach (Change change in oUpdate.ChangeSet)
            {
               UpdateItemInternal(_referenceObjects, item, change);
               DynamicProperty property = FindProperty(_referenceObjects[item].Properties, change.Name);
               if (property != null)
               {
                  UpdatePropertyProvider(property, item.GetType());
               }
            }
         }
      }

      private void DeleteFromCache(ObjectUpdate oUpdate)
      {
         T item = oUpdate.Obj as T;
         if (item == null)
         {
            return;
         }
         if (_resultSet.Remove(item))
         {
            RemoveFromJoinSet(item, false);
         }
         else if (_referenceObjects.Remove(item))
         {
            _joinSet.Remove(item);
         }
      }

      /// <summary>
      /// Builds the result of a one-shot retrieval without touching the cache.
      /// </summary>
      private ReadOnlySet<ObjectView<T>> BuildResult(ObjectContentArray contents)
      {
         var resultSet = new Dictionary<T, ObjectView<T>>();
         var referenceObjects = new Dictionary<T, ObjectView<T>>();
         var joinSet = new Dictionary<ManagedEntity, Dictionary<T, RelationInfo>>();
         if (contents != null)
         {
            foreach (ObjectContent content in contents)
            {
               DynamicPropertyArray properties = new DynamicPropertyArray();
               if (content.PropSet != null)
               {
                  foreach (DynamicProperty prop in content.PropSet)
                  {
                     properties.Append(prop);
                  }
               }
               AddObject(content.Obj, properties, resultSet, referenceObjects, joinSet);
            }
         }
         MergeReferenceObjects(referenceObjects, joinSet, resultSet);
         return new ImmutableSet<ObjectView<T>>(resultSet.Values);
      }

      /// <summary>
      /// Sorts one retrieved object: an item of the listed type becomes a view, the container
      /// lists items through its relation property, and any other entity is a related object whose
      /// properties are merged into the items that point at it.
      /// </summary>
      private void AddObject(ManagedObject obj, DynamicPropertyArray properties,
         IDictionary<T, ObjectView<T>> resultSet, IDictionary<T, ObjectView<T>> referenceObjects,
         IDictionary<ManagedEntity, Dictionary<T, RelationInfo>> joinSet)
      {
         if (obj == Container && !Types[0].IsInstanceOfType(obj))
         {
            foreach (DynamicProperty prop in properties)
            {
               if (prop.Name == _objectRelation)
               {
                  foreach (T listed in ObjectSetProvider.Utils.ArrayToList<T>(prop.Val as ArrayObject))
                  {
                     if (!resultSet.ContainsKey(listed))
                     {
                        resultSet.Add(listed, new ObjectView<T>(listed, new DynamicPropertyArray()));
                     }
                  }
               }
            }
            return;
         }

         T item = obj as T;
         if (item == null)
         {
            return;
         }

         if (Types[0].IsInstanceOfType(item))
         {
            foreach (DynamicProperty prop in properties)
            {
               UpdatePropertyProvider(prop, Types[0]);
            }
            ObjectView<T> view = new ObjectView<T>(item, properties);
            resultSet[item] = view;
            PopulateJoinSet(joinSet, item, view);
         }
         else
         {
            foreach (DynamicProperty prop in properties)
            {
               UpdatePropertyProvider(prop, item.GetType());
            }
            AddReferenceObject(referenceObjects, item, properties);
         }
      }

      /// <summary>
      /// Applies a change of the container's relation property to the listed items.
      /// </summary>
      private void ApplyRelationChange(Change change)
      {
         string key = change.Name.Top.ArrayKey;
         if (key == null)
         {
            List<T> listed = ObjectSetProvider.Utils.ArrayToList<T>(change.Val as ArrayObject);
            foreach (T item in new List<T>(_resultSet.Keys))
            {
               if (!listed.Contains(item))
               {
                  _resultSet.Remove(item);
                  RemoveFromJoinSet(item, false);
               }
            }
            foreach (T item in listed)
            {
               if (!_resultSet.ContainsKey(item))
               {
                  _resultSet.Add(item, new ObjectView<T>(item, new DynamicPropertyArray()));
               }
            }
         }
         else if (change.Op_ == Change.Op.add || change.Op_ == Change.Op.assign)
         {
            T item = change.Val as T;
            if (item != null && !_resultSet.ContainsKey(item))
            {
               _resultSet.Add(item, new ObjectView<T>(item, new DynamicPropertyArray()));
            }
         }
         else
         {
            foreach (T item in new List<T>(_resultSet.Keys))
            {
               if (item.Suid == key || item.Id == key)
               {
                  _resultSet.Remove(item);
                  RemoveFromJoinSet(item, false);
               }
            }
         }
      }

      /// <summary>
      /// Forgets the item's relations; with dropMergedProperties the properties merged in from
      /// its related objects are taken off the item as well.
      /// </summary>
      private void RemoveFromJoinSet(T item, bool dropMergedProperties)
      {
         foreach (KeyValuePair<ManagedEntity, Dictionary<T, RelationInfo>> entry in _joinSet)
         {
            if (!entry.Value.Remove(item) || !dropMergedProperties || !_resultSet.ContainsKey(item))
            {
               continue;
            }
            T related = entry.Key as T;
            if (related == null || !_referenceObjects.ContainsKey(related))
            {
               continue;
            }
            DynamicPropertyArray itemProperties = _resultSet[item].Properties;
            foreach (DynamicProperty refProp in _referenceObjects[related].Properties)
            {
               DynamicProperty merged = FindProperty(itemProperties, refProp.Name);
               if (merged == refProp)
               {
                  itemProperties.Remove(merged);
               }
            }
         }
      }
   }
}
