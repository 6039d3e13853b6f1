/*
 * Keeps a cached, filtered set of views of the T entities reachable from a container, fed by a
 * property collector filter. Startup registers the filter, or replays the cache to a new
 * subscriber. Each update batch goes to the add, update or delete cache step by kind, under a
 * lock. Properties of related objects are then merged in, and subscribers get the filtered set.
 * GetObjectSet serves the cache once it is populated and otherwise runs a one-off RetrieveContents
 * with the same spec. Changing the requested properties rebuilds the relation paths and, if a
 * filter exists, replaces it, which also flushes the cache.
 */
using System;
using System.Collections.Generic;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure.Utils.Collections;
using Vmomi.Core;
using static Vmomi.Core.PropertyCollector;
using Vmomi;
using VmomiSupport.Providers;
using VirtualInfrastructure;
using static VirtualInfrastructure.Utils.Diagnostics;
using VmomiSupport;
using VirtualInfrastructure.Soap;
using Comp = EvteTo.VimServices.Search.ComparisonOperator;

namespace VirtualInfrastructure.Providers
{
   internal sealed partial class RelationalFilterOrderObjectSetProviderImpl<T>
      : ObjectSetProvider.FullUpdatesObjectSetProviderBase<T>,
      LiveFilterOrderObjectSetProvider<T>
      where T : ManagedEntity
   {
      /// <summary>
      /// Set after the first update batch and cleared by FlushCache. While it is true, GetObjectSet
      /// and Startup use the cache instead of querying the server.
      /// </summary>
      private bool _cachePopulated = false;
      /// <summary>
      /// Stops Startup from registering a second filter, and limits a property change to replacing
      /// a filter that is already registered.
      /// </summary>
      private bool _filterExists = false;
      /// <summary>
      /// Path from the container type to T. It is the root traversal path, and the only property
      /// requested when none are set.
      /// </summary>
      private readonly PropertyPath _objectRelation;
      /// <summary>
      /// Starts empty. An empty set makes BuildFilterSpec request only the container relation.
      /// </summary>
      private ReadOnlySet<PropertyPath> _propertiesToRetrieve = new ImmutableSet<PropertyPath>(new List<PropertyPath>(0));
      /// <summary>
      /// Cached views keyed by entity. The property collector thread writes them, so read and
      /// change them only under _cacheLock.
      /// </summary>
      private readonly Dictionary<T, ObjectView<T>> _resultSet = new Dictionary<T, ObjectView<T>>();
      // Filter criteria.
      private ReadOnlySet<FilterCriterion> _fliterCriteria = new ImmutableSet<FilterCriterion>(new List<FilterCriterion>(0));
      private readonly OrderingCriteria _orderCriteria = new OrderingCriteria();
      /// <summary>
      /// Relation paths from T to each other provider type among the requested properties. They add
      /// nested traversal specs and locate references to related entities in each view.
      /// </summary>
      private readonly Set<PropertyPath> _relations = new Set<PropertyPath>();
      /// <summary>
      /// Maps a related entity to the T objects that reference it and the property each one uses,
      /// so the entity's properties can be copied into each of them.
      /// </summary>
      private readonly Dictionary<ManagedEntity, Dictionary<T, RelationInfo>> _joinSet =
          new Dictionary<ManagedEntity, Dictionary<T, RelationInfo>>();
      /// <summary>
      /// Views of related objects, keyed by entity. MergeReferenceObjects copies their properties
      /// into the views that reference them.
      /// </summary>
      private readonly Dictionary<T, ObjectView<T>> _referenceObjects =
          new Dictionary<T, ObjectView<T>>();
      /// <summary>
      /// Guards the cache and the relations, which the property collector thread changes while
      /// callers read them.
      /// </summary>
      private readonly object _cacheLock = new object();

      /// <summary>
      /// Pairs a referencing T object with the property holding the reference, so the merge knows
      /// which view to extend and which property to drop.
      /// </summary>
      private class RelationInfo
      {
         /// <summary>
         /// Object for which relation was created
         /// </summary>
         public readonly T RelationObject;
         /// <summary>
         /// Property whose value is the related entity. Only its Name is used when merging.
         /// </summary>
         public readonly DynamicProperty RelationProperty;

         public RelationInfo(T relObject, DynamicProperty relProp)
         {
            RelationObject = relObject;
            RelationProperty = relProp;
         }
      }

      /// <summary>
      /// Creates an object set provider.
      /// </summary>
      public RelationalFilterOrderObjectSetProviderImpl(ManagedObject container, Type type)
         : base(container, new Type[] { type })
      {
         // Resolved once at construction, this path fixes the root of every filter spec this
         // provider builds.
         _objectRelation = ObjectRelationUtils.GetRelation(container.GetType(), type);
      }

      #region Filtering

      /// <summary>
      /// Linear scan that returns the first property whose name equals the path, or null, which
      /// callers treat as the property being absent.
      /// </summary>
      private static DynamicProperty FindProperty(DynamicPropertyArray properties, PropertyPath propertyPath)
      {
         foreach (DynamicProperty prop in properties)
         {
            if (prop.Name == propertyPath)
            {
               return prop;
            }
         }

         return null;
      }

      /// <summary>
      /// A null value never matches, not even for Ne or DoesNotContain. Text operators compare
      /// ToString case-insensitively: value "WebServer01" with BeginsWith "web" matches. Eq, Is and
      /// Ne use Equals on the raw values, so they depend on type and case: an int 5 does not equal
      /// the string "5".
      /// </summary>
      private static bool IsMatch(DynamicProperty prop, FilterCriterion filterCriterion)
      {
         if (prop.Val == null)
         {
            return false;
         }

         // For custom-value criteria the value is cast to a string custom value, and only Eq, Ne
         // and Contains are allowed, all case-insensitive.
         if ((PropertyPath)filterCriterion.Property.Super == VmomiSupport.MetaTypes.Vmomi.ManagedEntity.PropertyPath.CustomValue)
         {
            if (filterCriterion.ComparisonOperator != Comp.Eq &&
               filterCriterion.ComparisonOperator != Comp.Contains &&
                filterCriterion.ComparisonOperator != Comp.Ne)
            {
               throw new System.NotSupportedException();
            }
            else
            {
               CustomFieldsManager.StringValue value = (CustomFieldsManager.StringValue)prop.Val;
               switch (filterCriterion.ComparisonOperator)
               {
                  case Comp.Eq:
                     return string.Equals(value.Value, filterCriterion.Value.ToString(), StringComparison.OrdinalIgnoreCase);
                  case Comp.Ne:
                     return !string.Equals(value.Value, filterCriterion.Value.ToString(), StringComparison.OrdinalIgnoreCase);
                  case Comp.Contains:
                     return value.Value.IndexOf(filterCriterion.Value.ToString(), StringComparison.OrdinalIgnoreCase) != -1;
               }
               return false;
            }
         }

         switch (filterCriterion.ComparisonOperator)
         {
            case Comp.BeginsWith:
               return (prop.Val.ToString().StartsWith(filterCriterion.Value.ToString(), StringComparison.OrdinalIgnoreCase));
            case Comp.EndsWith:
               return (prop.Val.ToString().EndsWith(filterCriterion.Value.ToString(), StringComparison.OrdinalIgnoreCase));
            case Comp.Contains:
               return (prop.Val.ToString().IndexOf(filterCriterion.Value.ToString(), StringComparison.OrdinalIgnoreCase) >= 0);
            case Comp.DoesNotBeginWith:
               return (!prop.Val.ToString().StartsWith(filterCriterion.Value.ToString(), StringComparison.OrdinalIgnoreCase));
            case Comp.DoesNotContain:
               return (prop.Val.ToString().IndexOf(filterCriterion.Value.ToString(), StringComparison.OrdinalIgnoreCase) < 0);
            case Comp.DoesNotEndWith:
               return (!prop.Val.ToString().EndsWith(filterCriterion.Value.ToString(), StringComparison.OrdinalIgnoreCase));
            case Comp.Eq:
            case Comp.Is:
               return (prop.Val.Equals(filterCriterion.Value));
            case Comp.Ne:
               return (!prop.Val.Equals(filterCriterion.Value));
            default:
               throw new NotSupportedException("The case is not implemented");
         }
      }

      /// <summary>
      /// Criteria are ORed: a view is kept as soon as any criterion finds its property and matches,
      /// and with no criteria nothing is dropped. A missing property counts as no match. With {name
      /// BeginsWith "a", power Eq on}, a view named "abc" with no power property is kept.
      /// </summary>
      private bool FilterOut(ObjectView<T> objectView)
      {
         // Filter out if not empty and fails to match
         bool filterOut = _fliterCriteria.Count > 0;

         foreach (FilterCriterion filterCriterion in _fliterCriteria)
         {
            DynamicProperty dynProp = FindProperty(objectView.Properties, filterCriterion.Property);
            if (dynProp != null)
            {
               if (IsMatch(dynProp, filterCriterion))
               {
                  return false; // do not filter out
               }
            }
         }
         return filterOut;
      }

      /// <summary>
      /// Returns a new immutable set and leaves the input unchanged, so the cache keeps unfiltered
      /// views and new criteria need no refetch.
      /// </summary>
      private ReadOnlySet<ObjectView<T>> ApplyFilter(IEnumerable<ObjectView<T>> resultSet)
      {
         ICollection<ObjectView<T>> newSet = new Set<ObjectView<T>>();

         foreach (ObjectView<T> item in resultSet)
         {
            if (!FilterOut(item))
            {
               newSet.Add(item);
            }

         }

         return new ImmutableSet<ObjectView<T>>(newSet);
      }

      #endregion

      /// <summary>
      /// Each requested property whose provider is neither T nor a base of T adds the relation path
      /// from T to that provider; duplicates collapse in the set. The setter runs this under
      /// _cacheLock.
      /// </summary>
      private void InitRelations()
      {
         _relations.Clear();

         foreach (PropertyPath pp in _propertiesToRetrieve)
         {
            if (pp != null && pp.Provider != null && !pp.Provider.IsAssignableFrom(this.Types[0]))
            {
               PropertyPath relation = ObjectRelationUtils.GetRelation(this.Types[0], pp.Provider);
               _relations.Add(relation);
            }
         }
      }

      #region Private Member Functions

      /// <summary>
      /// Turns each change of the update into a dynamic property with the same name and value, in
      /// change order.
      /// </summary>
      private static DynamicPropertyArray GetProperties(ObjectUpdate oUpdate)
      {
         DynamicPropertyArray properties = new DynamicPropertyArray();

         foreach (Change change in oUpdate.ChangeSet)
         {
            DynamicProperty dynProp = CreateProperty(change);

            properties.Append(dynProp);
         }

         return properties;
      }

      private static DynamicProperty CreateProperty(Change change)
      {
         DynamicProperty prop = DynamicProperty.NewInstance();
         prop.Name = change.Name;
         prop.Val = change.Val;

         return prop;
      }

      /// <summary>
      /// Gives a provider-less property name the given provider and keeps its path text. Names that
      /// already have a provider are left alone.
      /// </summary>
      private static void UpdatePropertyProvider(DynamicProperty property, Type providerType)
      {
         if (property.Name.Provider == null)
         {
            property.Name = new PropertyPath(providerType, property.Name.Value);
         }
      }


      /// <summary>
      /// Groups paths by provider type. The path is appended to that type's spec, and a new spec is
      /// created the first time a type is seen. The provider must be non-null, and repeated paths
      /// are appended again.
      /// </summary>
      private static void AddPropertyToPropertySet(PropertyPath prop, PropertySpecArray propSet)
      {
         PropertySpec propSpec = null;
         Type type = prop.Provider;
         Unknown.Assert(type != null, "PropertyPath with null ProviderType");

         foreach (PropertySpec item in propSet)
         {
            if (item.Type == type)
            {
               propSpec = item;
               break;
            }
         }

         if (propSpec == null)
         {
            propSpec = PropertySpec.NewInstance();
            propSpec.Type = type;
            propSet.Append(propSpec);
         }

         propSpec.PathSet.Append(prop);

      }

      /// <summary>
      /// For each property owned by another type, the relation path from T to that type is also
      /// requested before the property itself. Updates then carry the reference needed to join the
      /// related object.
      /// </summary>
      private PropertySpecArray ToPropertySpec(IEnumerable<PropertyPath> properties)
      {
         PropertySpecArray propertySpecs = new PropertySpecArray();

         foreach (PropertyPath pp in properties)
         {
            if (pp != null && pp.Provider != null && !pp.Provider.IsAssignableFrom(this.Types[0]))
            {
               PropertyPath relation = ObjectRelationUtils.GetRelation(this.Types[0], pp.Provider);
               AddPropertyToPropertySet(relation, propertySpecs);
            }

            AddPropertyToPropertySet(pp, propertySpecs);
         }
         return propertySpecs;
      }

      /// <summary>
      /// Starts at the container and follows _objectRelation to the T objects. Relations that
      /// convert to traversal specs are nested under it so that related entities are visited too.
      /// Returns null without a container.
      /// </summary>
      private ObjectSpec GetObjectSetSpec()
      {
         if (Container == null)
         {
            return null;
         }
         ObjectSpec ospec = ObjectSpec.NewInstance();
         ospec.Obj = Container;
         TraversalSpec traversal = TraversalSpec.NewInstance();
         traversal.Type = this.Container.GetType();
         traversal.Path = _objectRelation;

         foreach (PropertyPath relation in _relations)
         {
            TraversalSpec ts = PropertyCollectorOps.ToTraversalSpec(relation);
            if (ts != null)
            {
               traversal.SelectSet.Append(ts);
            }
         }

         ospec.SelectSet.Append(traversal);
         return ospec;
      }

      /// <summary>
      /// Without a container the spec has no object set. With no requested properties only the
      /// container relation path is requested.
      /// </summary>
      private FilterSpec BuildFilterSpec()
      {
         FilterSpec spec = FilterSpec.NewInstance();
         ObjectSpec ospec = GetObjectSetSpec();

         if (ospec != null)
         {
            spec.ObjectSet.Append(ospec);

            if (_propertiesToRetrieve != null && _propertiesToRetrieve.Count > 0)
            {
               spec.PropSet = ToPropertySpec(_propertiesToRetrieve);
            }
            else
            {
               spec.PropSet = PropertyCollectorOps.ToPropSpecs(new PropertyPath[] { _objectRelation });
            }
         }
         return spec;
      }


      /// <summary>
      /// Removes the filters registered with OnUpdate as callback, then clears the cache so the
      /// next read fetches afresh. If removal throws, the error is logged and rethrown and
      /// _filterExists stays true.
      /// </summary>
      private void DeleteFilter()
      {
         try
         {
            UpdatesManager updatesManager = Container.Service.UpdatesManager;
            updatesManager.RemoveAssociatedFilters(OnUpdate);
            _filterExists = false;
            FlushCache();
         }
         catch (Exception ex)
         {
            Log.Trace("Failed to remove RelationalFilterOrderOSP PC filter.", ex);
            throw;
         }
      }

      // The OnUpdate is called from the PC thread. Want it to be responsive.
      private void OnUpdate(FilterUpdateArray fUpdates)
      {
         // Runs on the property collector thread and changes the cache under the cache lock. The
         // merge and the notification below run after the whole batch has been applied; the
         // subscribers are called outside the lock, with a copy of the result set.
         List<ObjectView<T>> resultSet;
         lock (_cacheLock)
         {
            foreach (FilterUpdate fUpdate in fUpdates)
            {
               ObjectUpdateArray oUpdates = fUpdate.ObjectSet;

               foreach (ObjectUpdate oUpdate in oUpdates)
               {
                  // Update kinds other than Enter, Modify and Leave are ignored.
                  switch (oUpdate.Kind_)
                  {
                     case ObjectUpdate.Kind.Enter:
                        AddToCache(oUpdate);
                        break;
                     case ObjectUpdate.Kind.Modify:
                        UpdateCache(oUpdate);
                        break;
                     case ObjectUpdate.Kind.Leave:
                        DeleteFromCache(oUpdate);
                        break;
                  }
               }
            }

            // Merge reference objects (that are created to get updates for reference view objects) 
            MergeReferenceObjects(_referenceObjects, _joinSet, _resultSet);

            // Set even for an empty batch, so GetObjectSet stops querying the server after the
            // first callback.
            _cachePopulated = true;
            resultSet = new List<ObjectView<T>>(_resultSet.Values);
         }

         // Notify
         Notify(resultSet);
      }

      /// <summary>
      /// Each T object referencing a related object loses its reference property and gains those
      /// related properties it lacks by name, so existing ones win: its own "name" stays. Every
      /// object recorded in joinSet must still be in resultSet, or the indexer throws
      /// KeyNotFoundException.
      /// </summary>
      private void MergeReferenceObjects(IDictionary<T, ObjectView<T>> referenceObjects,
         IDictionary<ManagedEntity, Dictionary<T, RelationInfo>> joinSet, IDictionary<T, ObjectView<T>> resultSet)
      {
         foreach (ObjectView<T> referenceObject in referenceObjects.Values)
         {
            if (joinSet.ContainsKey(referenceObject.Entity))
            {
               Dictionary<T, RelationInfo> relationData = joinSet[referenceObject.Entity];
               foreach (RelationInfo relInfo in relationData.Values)
               {
                  ObjectView<T> managedObjView = resultSet[relInfo.RelationObject];

                  DynamicProperty dynProp = FindProperty(managedObjView.Properties, relInfo.RelationProperty.Name);
                  if (dynProp != null)
                  {
                     // Drops the entity reference so the view shows the related object's
                     // properties instead. On later merges it is already gone, and the removal is
                     // skipped.
                     managedObjView.Properties.Remove(dynProp);
                  }

                  foreach (DynamicProperty refObjProp in referenceObject.Properties)
                  {
                     DynamicProperty objProp = FindProperty(managedObjView.Properties, refObjProp.Name);
                     if (objProp == null)
                     {
                        managedObjView.Properties.Append(refObjProp);
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// For each relation property whose value is an entity, records that managedObject references
      /// that entity through it. A repeated pair keeps its first recorded property.
      /// </summary>
      private void PopulateJoinSet(IDictionary<ManagedEntity, Dictionary<T, RelationInfo>> joinSet, T managedObject, ObjectView<T> view)
      {
         foreach (PropertyPath relation in _relations)
         {
            DynamicProperty dynProp = FindProperty(view.Properties, relation);
            if (dynProp != null && dynProp.Val is ManagedEntity)
            {
               ManagedEntity relObject = (ManagedEntity)dynProp.Val;
               if (!joinSet.ContainsKey(relObject))
               {
                  joinSet.Add(relObject, new Dictionary<T, RelationInfo>());
               }

               if (!joinSet[relObject].ContainsKey(managedObject))
               {
                  joinSet[relObject].Add(managedObject, new RelationInfo(managedObject, dynProp));
               }
            }
         }
      }

      /// <summary>
      /// Stores a view of a related object built from the given properties, keyed by its entity.
      /// </summary>
      private static void AddReferenceObject(IDictionary<T, ObjectView<T>> referenceObjects, T managedObject,
                                             DynamicPropertyArray refProperties)
      {
         // If reference object already exists ignore duplicate entries.
         if (!referenceObjects.ContainsKey(managedObject))
         {
            referenceObjects.Add(managedObject, new ObjectView<T>(managedObject, refProperties));
         }
      }

      /// <summary>
      /// Clears the result set, reference views and join data together under the lock, so readers
      /// never see one without the others. The next read then queries the server.
      /// </summary>
      private void FlushCache()
      {
         lock (_cacheLock)
         {
            _cachePopulated = false;
            _resultSet.Clear();

            _referenceObjects.Clear();
            _joinSet.Clear();
         }
      }

      /// <summary>
      /// Overwrites the matching property's value or appends a new property. Objects not in
      /// resultSet are ignored.
      /// </summary>
      private static void UpdateItemInternal(IDictionary<T, ObjectView<T>> resultSet, T managedObject, Change change)
      {
         if (resultSet.ContainsKey(managedObject))
         {
            ObjectView<T> oView = resultSet[managedObject];
            DynamicProperty property = FindProperty(oView.Properties, change.Name);
            if (property == null)
            {
               property = CreateProperty(change);
               oView.Properties.Append(property);
            }
            else
            {
               property.Val = change.Val;
            }
         }
      }

      /// <summary>
      /// Filters with the criteria current at notification time, so changed criteria take effect on
      /// the next update.
      /// </summary>
      private void Notify(IEnumerable<ObjectView<T>> resultSet)
      {
         ReadOnlySet<ObjectView<T>> objList = ApplyFilter(resultSet);
         // Every update sends the whole filtered set, so an empty one tells subscribers that the
         // last item went.
         ObjectSetEventArgs<ObjectView<T>> args = new ObjectSetEventArgs<ObjectView<T>>(objList, null);

         OnObjectSetChanged(args);
      }

      /// <summary>
      /// Updates for the new filter arrive on OnUpdate. _filterExists is set only after
      /// registration returns without throwing.
      /// </summary>
      private void CreateFilter()
      {
         FilterSpec spec = BuildFilterSpec();
         UpdatesManager updatesManager = Container.Service.UpdatesManager;
         updatesManager.CreateFilter(null, spec, true, OnUpdate);
         _filterExists = true;
      }

      /// <summary>
      /// One-off read used before the cache is populated, with the same filter spec. For a
      /// BaseService it sets the next call's timeout to the async default. The filtered result is
      /// returned without filling the cache.
      /// </summary>
      private ReadOnlySet<ObjectView<T>> RetrieveData()
      {
         FilterSpec spec = BuildFilterSpec();
         FilterSpecArray specSet = new FilterSpecArray();
         specSet.Append(spec);

         if (Container.Service is BaseService)
         {
            BaseService bs = (BaseService)Container.Service;
            bs.NextCallTimeout = bs.DefaultAsyncTimeoutSecs;
         }

         PropertyCollector pc = Container.Service.ServiceInstanceContent.PropertyCollector;
         ObjectContentArray retObjects = pc.RetrieveContents(specSet);
         ReadOnlySet<ObjectView<T>> set = BuildResult(retObjects);
         set = ApplyFilter(set);

         return set;
      }

      #endregion

      #region OSP implementation

      #region Startup / Cleanup

      /// <summary>
      /// A populated cache is replayed to the new subscriber. Otherwise a filter is registered
      /// unless one exists, and data arrives through OnUpdate.
      /// </summary>
      protected override void Startup()
      {
         if (_cachePopulated)
         {
            // Someone subscribed for OSP updates after the cache has been populated --
            // so notify that subscriber with all objects currently in cache
            List<ObjectView<T>> resultSet;
            lock (_cacheLock)
            {
               resultSet = new List<ObjectView<T>>(_resultSet.Values);
            }
            Notify(resultSet);
         }
         else
         {
            if (!_filterExists)
            {
               CreateFilter();
            }
         }
      }

      /// <summary>
      /// Errors from DeleteFilter are logged and swallowed, so Cleanup itself does not throw.
      /// </summary>
      protected override void Cleanup()
      {
         // No notifications anymore -- no more subscribers
         try
         {
            DeleteFilter();
         }
         catch (Exception exc)
         {
            Log.Trace("Failed to release container view OSP resources.", exc);
         }
      }

      #endregion

      #region Properties

      public override VirtualInfrastructure.Utils.ReadOnlySet<PropertyPath> PropertiesToRetrieve
      {
         get { return _propertiesToRetrieve; }
         // An equal set changes nothing and avoids a rebuild. Otherwise the set and relations are
         // swapped under the lock. Then, if a filter is registered, it is deleted, which clears
         // the cache, and recreated with the new spec; these server calls run outside the lock.
         set
         {
            if (!CollectionUtils.AreEqual(_propertiesToRetrieve, value))
            {
               lock (_cacheLock)
               {
                  _propertiesToRetrieve = value;

                  InitRelations();
               }

               if (_filterExists)
               {
                  DeleteFilter();
                  CreateFilter();
               }
            }
         }
      }

      #endregion

      #region Methods

      /// <summary>
      /// Call Service to get the ObjectView list of all ProviderTypes.
      /// </summary>
      public override ReadOnlySet<ObjectView<T>> GetObjectSet()
      {
         // A populated cache is filtered under the lock. Otherwise RetrieveData runs outside the
         // lock, so that server call does not hold up the update thread.
         lock (_cacheLock)
         {
            if (_cachePopulated)
            {
               ReadOnlySet<ObjectView<T>> resultView = ApplyFilter(_resultSet.Values);
               return resultView;
            }
         }
         return RetrieveData();
      }

      #endregion

      #endregion

      #region Public Properties

      /// <summary>
      /// Setting criteria sends no notification. They apply at the next GetObjectSet or update.
      /// </summary>
      public ReadOnlySet<FilterCriterion> FilteringCriteria
      {
         get { return _fliterCriteria; }
         set { _fliterCriteria = value; }
      }

      public OrderingCriteria OrderingCriteria
      {
         get { return _orderCriteria; }
      }

      #endregion

   }
}
