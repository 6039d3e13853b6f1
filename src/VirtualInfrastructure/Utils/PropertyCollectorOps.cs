/*
 * Builds PropertyCollector request objects from property paths and managed objects, and rebuilds
 * on the client the update records the collector would send. Paths become PropertySpec,
 * TraversalSpec, ObjectSpec and FilterSpec instances, and Merge2ndInto1st folds specs together by
 * provider type. ToObjectUpdates and the two Emulate methods turn retrieved contents into Enter
 * updates made of assign changes, setting fields through ReflectorFields descriptors. The
 * ApplyChange methods write a received change into a local array, data object or fault object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VmomiSupport;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Utils {
   using Vmomi;
   using Vmomi.Core;
   using static Vmomi.Core.PropertyCollector;

   public static class PropertyCollectorOps {
      #region ObjectUpdate Manipulation
      /// <summary>
      /// Creates an ObjectUpdate with only its object and kind set; EmulateChangeForUpdate fills
      /// its change set afterwards.
      /// </summary>
      public static ObjectUpdate EmulatedUpdate (ManagedObject obj, ObjectUpdate.Kind kind)
      {
         ObjectUpdate objUpdate = ObjectUpdate.NewInstance();
         ReflectorFields.PCObjUpdateObj.SetValue(objUpdate, obj);
         ReflectorFields.PCObjUpdateKind.SetValue(objUpdate, kind);
         return objUpdate;
      }

      /// <summary>
      /// Wraps one property value in a Change and appends it to the given update, so repeated calls
      /// build the change set in call order.
      /// </summary>
      public static void EmulateChangeForUpdate (PropertyPath prop, Change.Op op, Object val, ObjectUpdate emulatedUpdate) {
         Change change = Change.NewInstance();
         ReflectorFields.PCChangeName.SetValue(change, prop);
         ReflectorFields.PCChangeOp.SetValue(change, op);
         ReflectorFields.PCChangeValue.SetValue(change, val);
         emulatedUpdate.ChangeSet.Append(change);
      }

      /// <summary>
      /// Applies one change to a locally held array property. The array is passed by ref because a
      /// change with no key on its top-level path replaces the whole array; the array is assigned
      /// only when the new value is an ArrayObject or null, and other values are ignored. A keyed
      /// change needs an existing array. When the path stops at the keyed element, that element is
      /// replaced; for a deeper path, the change is applied inside the element.
      /// </summary>
      public static void ApplyChangeToArrayObject(
         ref ArrayObject array,
         Change change)
      {
         if (change == null) {
            return;
         }
         PropertyPath path = change.Name;
         PropertyPath topLevelPath = path.Top;
         string key = topLevelPath.ArrayKey;
         if (key == null) {
            if (change.Val is ArrayObject || change.Val == null) {
               array = (ArrayObject)change.Val;
            }
            return;
         }
         if (array == null) {
            return;
         }
         Type elemType = array.ElementType;
         Object cval = change.Val;
         if (path == topLevelPath) {
            // A complete element has been updated.
            if (key != null) {
               PropertyOps.SetElementByKey(array, key, cval);
            }
            return;
         }
         else {
            // For a deeper path, the element found by key gets the rest of the path applied to it;
            // an element that is not a DataObject hits the assertion.
            Object element = PropertyOps.ElementByKey(array, key);
            if (element is DataObject) {
               // Update nested property.
               PropertyPath nestedPath = path.NestedProperty;
               ApplyChangeToDataObject(nestedPath, cval, (DataObject)element);
               return;
            }
            Diagnostics.Unknown.Assert(false, "Unexpected case.");
         }
      }

      public static void ApplyChangeToDataObject(
         PropertyPath pp, Object newValue,
         DataObject dao)
      {
         ApplyChangeToPropertyOwner(pp, newValue, dao);
      }

      public static void ApplyChangeToFaultObject(
         PropertyPath pp, Object newValue,
         FaultObject fao)
      {
         ApplyChangeToPropertyOwner(pp, newValue, fao);
      }

      /// <summary>
      /// Sets the property named by the path's Value on the owner; data objects and fault objects
      /// share this step.
      /// </summary>
      private static void ApplyChangeToPropertyOwner(
         PropertyPath pp, Object val,
         Object propOwner)
      {
         string serverGivenPropertyName = pp.Value;
         PropertyOps.SetValueByServerGivenPropertyName(propOwner, serverGivenPropertyName, val, true);
      }
      #endregion


      #region PropertySpecArray Operations
      /// <summary>
      /// Merges the specs one at a time, so specs within fromSpecs that share a type also end up
      /// combined.
      /// </summary>
      public static void Merge2ndInto1st(
         PropertySpecArray toSpecs,
         IList<PropertySpec> fromSpecs)
      {
         foreach(PropertySpec speci in fromSpecs) {
            Merge2ndInto1st(toSpecs, speci);
         }
      }

      public static void Merge2ndInto1st(PropertySpecArray toSpecs, PropertyPathSet props) {
         foreach(PropertyPath prop in props) {
            Merge2ndInto1st(toSpecs, prop);
         }
      }

      /// <summary>
      /// Finds the first spec whose Type exactly equals srcSpec.Type and appends the source paths
      /// it lacks; with no match, srcSpec itself is appended. Example: merging {T, [a, b]} into
      /// [{T, [a]}] gives [{T, [a, b]}], while merging {U, [c]} adds a second entry. A subclass of
      /// an existing type is not merged into that type's spec.
      /// </summary>
      public static void Merge2ndInto1st(PropertySpecArray toSpecs, PropertySpec srcSpec) {
         bool found = false;
         foreach(PropertySpec dstSpec in toSpecs) {
            if (srcSpec.Type == dstSpec.Type) {
               // Merge the two PathSet together.
               foreach(PropertyPath path in srcSpec.PathSet) {
                  if (false == dstSpec.PathSet.Contains(path)) {
                     dstSpec.PathSet.Append(path);
                  }
               }
               found = true;
               break;
            }
         }
         if (!found) {
            toSpecs.Append(srcSpec);
         }
      }

      /// <summary>
      /// Same merge as the PropertySpecArray overload, for a plain list; a null srcSpec is ignored.
      /// </summary>
      public static void Merge2ndInto1st(
         IList<PropertySpec> propSpecList, PropertySpec srcSpec)
      {
         if (srcSpec == null) {
            return;
         }
         foreach(PropertySpec dstSpec in propSpecList) {
            if (srcSpec.Type == dstSpec.Type) {
               // Merge the two PathSet together.
               foreach(PropertyPath path in srcSpec.PathSet) {
                  if (false == dstSpec.PathSet.Contains(path)) {
                     dstSpec.PathSet.Append(path);
                  }
               }
               return;
            }
         }
         propSpecList.Add(srcSpec);
       }

      /// <summary>
      /// Wraps the single path in a spec of its provider type and then merges it, so paths of one
      /// provider gather into one spec.
      /// </summary>
      public static void Merge2ndInto1st(PropertySpecArray toSpecs, PropertyPath prop) {
         Merge2ndInto1st(toSpecs, ToPropertySpec(prop));
      }
      #endregion

      /// <summary>
      /// Builds a spec holding one path, typed by the path's provider; asserts that both the path
      /// and the provider are set.
      /// </summary>
      public static PropertySpec ToPropertySpec(PropertyPath prop) {
         Diagnostics.Unknown.Assert(
            prop != null && prop.Provider != null,
            "either PropertyPath or its ProviderType is null");
         PropertySpec spec = PropertySpec.NewInstance();
         spec.Type = prop.Provider;
         spec.PathSet.Append(prop);
         return spec;
      }

      public static PropertySpec ToPropertySpec(this IEnumerable<PropertyPath> props) {
         return ToPropertySpec(new List<PropertyPath>(props).ToArray());
      }

      /// <summary>
      /// Builds one spec for paths whose providers may be related. The spec's Type starts at the
      /// first provider and moves to any later provider that is a subclass of it. A provider that
      /// is neither equal to the Type nor a subclass of it fails the assertion, and the method
      /// returns null. Example: providers [Base, Derived] give Type Derived, but [Derived, Base]
      /// give null, so order matters. No paths, or a null first path, also give null.
      /// </summary>
      public static PropertySpec ToPropertySpec(params PropertyPath[] props) {
         if (props == null || props.Length == 0) {
            return null;
         }
         PropertyPath firstProp = props[0];
         if (firstProp == null) {
            return null;
         }
         PropertySpec spec = PropertySpec.NewInstance();
         spec.Type = firstProp.Provider;
         foreach(var prop in props) {
            if (prop.Provider.IsSubclassOf(spec.Type)) {
               spec.Type = prop.Provider;
            }
            else if (prop.Provider != spec.Type) {
               Diagnostics.Unknown.Assert(false, "Property provider types are not compatible.");
               return null;
            }
            spec.PathSet.Append(prop);
         }
         return spec;
      }

      public static PropertySpecArray ToPropSpecs(this IEnumerable<PropertyPath> props) {
         return ToPropSpecs(new List<PropertyPath>(props).ToArray());
      }

      /// <summary>
      /// Unlike Merge2ndInto1st, this makes one spec per path without merging, so two paths of the
      /// same provider become two specs.
      /// </summary>
      public static PropertySpecArray ToPropSpecs(params PropertyPath[] props) {
         PropertySpecArray propSpecArray = new PropertySpecArray();
         foreach(var prop in props) {
            PropertySpec spec = ToPropertySpec(prop);
            propSpecArray.Append(spec);
         }
         return propSpecArray;
      }

      /// <summary>
      /// Builds a traversal rooted at the path's provider type that follows the path; asserts that
      /// the path and its provider are set.
      /// </summary>
      public static TraversalSpec ToTraversalSpec(PropertyPath prop) {
         Diagnostics.Unknown.Assert(prop != null && prop.Provider != null,
            "either PropertyPath or its ProviderType is null");
         TraversalSpec spec = TraversalSpec.NewInstance();
         spec.Type = prop.Provider;
         spec.Path = prop;
         return spec;
      }

      public static SelectionSpecArray ToSelectSpecs(PropertyPath prop) {
         SelectionSpecArray spec = new SelectionSpecArray();
         spec.Append(ToTraversalSpec(prop));
         return spec;
      }

      public static SelectionSpecArray ToSelectSpecs(params PropertyPath[] props) {
         SelectionSpecArray spec = new SelectionSpecArray();
         foreach(PropertyPath prop in props) {
            spec.Append(ToTraversalSpec(prop));
         }
         return spec;
      }

      /// <summary>
      /// Extension that selects mo and adds one traversal spec per path to its select set; with no
      /// paths, none are added.
      /// </summary>
      public static ObjectSpec ToObjectSpec(this ManagedObject mo, params PropertyPath[] props) {
         ObjectSpec spec = ObjectSpec.NewInstance();
         spec.Obj = mo;
         foreach(PropertyPath prop in props) {
            spec.SelectSet.Append(PropertyCollectorOps.ToTraversalSpec(prop));
         }
         return spec;
      }

      /// <summary>
      /// Turns retrieved contents into what an update stream reports for newly seen objects. Each
      /// object gets one Enter update, with its missing set copied over and one assign change per
      /// retrieved property, in PropSet order.
      /// </summary>
      public static ObjectUpdateArray ToObjectUpdates (ObjectContentArray contents) {
         ObjectUpdateArray updates = new ObjectUpdateArray(contents.Count);
         foreach(ObjectContent oc in contents) {
            ObjectUpdate u = EmulatedUpdate(oc.Obj, ObjectUpdate.Kind.Enter);
            ReflectorFields.PCObjUpdateMissingSet.SetValue(u, oc.MissingSet);
            foreach(DynamicProperty dp in oc.PropSet) {
               EmulateChangeForUpdate(dp.Name, Change.Op.assign, dp.Val, u);
            }
            updates.Append(u);
         }
         return updates;
      }

      /// <summary>
      /// Groups the objects by the Service each belongs to and returns one FilterSpec per service,
      /// listing that service's objects. The property specs are built once from props, and every
      /// FilterSpec is assigned that same PropertySpecArray. A null or empty list gives an empty
      /// dictionary.
      /// </summary>
      public static Dictionary<Service, FilterSpec> ToFilterSpecs(
         List<ManagedObject> mos,
         params PropertyPath[] props)
      {
         Dictionary<Service, FilterSpec> specs = new Dictionary<Service, FilterSpec>();
         if (mos == null || mos.Count == 0) {
            return specs;
         }
         PropertySpecArray propSet = PropertyCollectorOps.ToPropSpecs(props);
         foreach(ManagedObject mo in mos) {
            Service so = mo.Service;
            FilterSpec spec;
            if (specs.ContainsKey(so)) {
               spec = specs[so];
            }
            else {
               spec = FilterSpec.NewInstance();
               spec.PropSet = propSet;
               specs[so] = spec;
            }
            ObjectSpec moSpec = ObjectSpec.NewInstance();
            moSpec.Obj = mo;
            spec.ObjectSet.Append(moSpec);
         }
         return specs;
      }

      /// <summary>
      /// Puts all the objects in one spec with a single PropertySpec built from props. When that
      /// builder returns null (no paths, a null first path or incompatible providers), null is what
      /// gets appended.
      /// </summary>
      public static FilterSpec ToFilterSpec(IEnumerable moArray, params PropertyPath[] props) {
         FilterSpec spec = FilterSpec.NewInstance();
         spec.ObjectSet = PropertyCollectorOps.ToObjectSet(moArray);
         PropertySpec pSpec = PropertyCollectorOps.ToPropertySpec(props);
         spec.PropSet.Append(pSpec);
         return spec;
      }

      public static FilterSpecArray ToFilterSpecArray(
         IEnumerable moArray,
         params PropertyPath[] propSet)
      {
         FilterSpecArray specs = new FilterSpecArray();
         FilterSpec spec = PropertyCollectorOps.ToFilterSpec(moArray, propSet);
         specs.Append(spec);
         return specs;
      }

      /// <summary>
      /// The foreach casts each element to ManagedObject, so an element of any other type throws
      /// InvalidCastException.
      /// </summary>
      private static ObjectSpecArray ToObjectSet(IEnumerable moArray) {
         ObjectSpecArray objSet = new ObjectSpecArray();
         foreach(ManagedObject mo in moArray) {
            ObjectSpec objSpec = ObjectSpec.NewInstance();
            objSpec.Obj = mo;
            objSet.Append(objSpec);
         }
         return objSet;
      }
   } // PropertyCollectorOps
}
