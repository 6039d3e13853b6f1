using System;
using System.Reflection;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Provides the means of getting or setting property values given names of a DataObject instance
   /// </summary>
   public partial class PropertyOps
   {
      protected static BindingFlags NonPublicInstanceBinding = BindingFlags.Instance | BindingFlags.NonPublic;

      /// <summary>
      /// Resolves a dotted path such as "a.b[k]" to the PropertyInfo of its last part; an indexed
      /// last part gives the array indexer.
      /// </summary>
      public static PropertyInfo PropertyByServerGivenName(Type viType, string propName)
      {
         return PropertyByServerGivenName(viType, propName, false);
      }

      /// <summary>
      /// Gets the PropertInfo that contains details about getting and setting properties of a DataObject
      /// </summary>
      /// <param name="viType">A DataObject subclass type</param>
      /// <param name="propName">The vmodl property name represented by the type</param>
      /// <returns>The PropertyInfo that describes how to get and set the object at the property in obj</returns>
      public static PropertyInfo PropertyByServerGivenName(Type viType, string propName, bool suppressAsserts)
      {
         Type currType = viType;
         PropertyInfo prop = null;

         Diagnostics.Unknown.Assert(suppressAsserts || viType.IsSubclassOf(typeof(DataObject))
            || viType.IsSubclassOf(typeof(FaultObject))
            || viType.IsSubclassOf(typeof(ArrayObject)),
            viType.Name + " is not a valid type");
         string[] props = StringOps.Split(propName, ".", StringOps.SearchOptions.None);
         foreach (string propI in props)
         {
            prop = ImmediatePropertyByServerGivenName(currType, propI, suppressAsserts);
            // Each step is resolved against the declared property type, not the runtime value, so
            // a subtype's own properties cannot be reached this way.
            currType = prop.PropertyType;
         }
         return prop;
      }

      public static Type PropertyTypeByServerGivenName(PropertyPath pp)
      {
         for (; pp.NestedProperty != pp; pp = pp.NestedProperty)
         {
         }
         return TypeTransform.CsPropertyType(pp.Value, pp.Provider);
      }

      public static object ValueByServerGivenPropertyName(DataObject dao, string propName)
      {
         object[] values = ValuesByServerGivenPropertyName(dao, propName);
         // Only the last value is returned; the path must have at least one part, and propName is
         // split on '.' without empty-part handling.
         return values[values.Length - 1];
      }

      /// <summary>
      /// Get an array of 1 or more property values lead by a property path, sorted 
      /// in order of PropName.
      ///
      /// This function iteratively picks up all the property values
      /// at properties in the PropName path.
      /// </summary>
      /// <param name="dao">A type of DataObject</param>
      /// <param name="propName">A string that is a period separated list of properties</param>
      /// <returns>A list of values</returns>
      public static object[] ValuesByServerGivenPropertyName(DataObject dao, string propName)
      {
         return ValuesByServerGivenPropertyName(dao, propName, false);
      }
      public static object[] ValuesByServerGivenPropertyName(DataObject dao, string propName,
         bool suppressAsserts)
      {
         string[] propsNames = propName.Split('.');
         Type daoType = dao.GetType();
         PropertyInfo prop = null;
         object daoI = dao;
         object[] values = new object[propsNames.Length];
         for (int propIndex = 0; propIndex < propsNames.Length; propIndex++)
         {
            prop = PropertyByServerGivenName(daoType, propsNames[propIndex], suppressAsserts);
            // A null intermediate value makes the next GetValue throw, since the lookup needs an
            // instance.
            daoI = IsIndexedPropertyPath(propsNames[propIndex])
               ? ImmediatePropertyValueByServerGivenName(daoI, propsNames[propIndex])
               : prop.GetValue(daoI, null);
            daoType = prop.PropertyType;
            values[propIndex] = daoI;
         }
         return values;
      }

      public static void SetValueByServerGivenPropertyName(DataObject dao, string propName, object val)
      {
         SetValueByServerGivenPropertyName(dao, propName, val, false);
      }

      /// <summary>
      /// Set a value at a property or index indicated by a property name in the DataObject. The tricky part 
      /// in this operation is walking the property path down to the owner of the leaf property.
      /// </summary>
      /// <param name="propOwner">The DataObject in which the value is to be set</param>
      /// <param name="propName">The period delimited vmodl property name string</param>
      /// <param name="val">The value to be set</param>
      internal static void SetValueByServerGivenPropertyName(object propOwner, string propName, object val,
         bool ignoreReadonliness)
      {
         //Walk the property path down to the owner of the last property
         string[] propsNames = StringOps.Split(propName, ".", StringOps.SearchOptions.None);
         object propOwnerI = propOwner;
         int propIndex;
         for (propIndex = 0; propIndex < propsNames.Length - 1; propIndex++)
         {
            // Indexed parts in the middle of the path select an array element by key, not by
            // position.
            propOwnerI = ImmediatePropertyValueByServerGivenName(propOwnerI, propsNames[propIndex]);
         }

         //If we been there, we should be at the data object or array object that has to be set with value
         if (!(propOwnerI is DataObject) && !(propOwnerI is FaultObject))
         {
            return;
         }
         string propNameCurr = propsNames[propsNames.Length - 1];
         Type propOwnerType = propOwnerI.GetType();

         //We have information about the property that will get/set val
         PropertyInfo prop = PropertyByServerGivenName(propOwnerType, propNameCurr);

         //If the propName is indexed then we are trying to set prop at index  
         if (IsIndexedPropertyPath(propNameCurr))
         {
            string indexlessPropName = PreIndexerPropName(propNameCurr);
            propOwnerI = ImmediatePropertyValueByServerGivenName(propOwnerI, indexlessPropName);

            PropertyPath pp = new PropertyPath(propOwnerType, propNameCurr);
            string key = pp.ArrayKey;
            SetElementByKey((ArrayObject)propOwnerI, key, val);
         }
         else
         {
            SetPropertyValue(propOwnerI, val, prop, ignoreReadonliness);
         }

      }

      internal static void SetPropertyField(object obj, string propName, object val)
      {
         // Sets the backing field named "m" plus the name directly, passing by the property
         // setter; a missing field throws on fi.SetValue.
         FieldInfo fi = obj.GetType().GetField("m" + propName, PropertyOps.NonPublicInstanceBinding);
         fi.SetValue(obj, val);
      }

      #region KeyGetter
      private delegate object KeyGetter(object obj);

      private static object DefaultKeyGetter(object obj)
      {
         return obj;
      }

      private static object MOSuidKeyGetter(object obj)
      {
         ManagedObject mo = obj as ManagedObject;
         if (mo != null)
         {
            return mo.Suid;
         }
         return null;
      }

      private class DataObjectKeyGetter
      {
         public DataObjectKeyGetter(PropertyInfo piKey)
         {
            if (piKey == null)
            {
               throw new ArgumentNullException("piKey");
            }
            _pi = piKey;
            _keyType = _pi.PropertyType;
            // Managed-object keys are compared by their Suid string, so the key type becomes
            // string.
            if (_keyType == typeof(ManagedObject))
            {
               _getter = MOSuidKeyGetter;
               _keyType = typeof(string);
            }
         }

         #region KeyType
         public Type KeyType
         {
            get
            {
               return _keyType;
            }
         }
         #endregion

         public object Getter(object obj)
         {
            if (obj == null)
            {
               return null;
            }
            object val = _pi.GetValue(obj, null);
            object ret = _getter(val);
            return ret;
         }

         private PropertyInfo _pi;
         private Type _keyType;
         private KeyGetter _getter = DefaultKeyGetter;
      }
      #endregion KeyGetter

      #region Array managment
      /// <summary>
      /// Chooses how elements of an array are matched to a string key. keyGetter stays null when no
      /// match is possible, and index lookup then returns -1.
      /// </summary>
      private static void GetObjectKeyGetter(Type elemType, out PropertyOps.KeyGetter keyGetter,
         out Type keyType)
      {
         keyType = elemType;
         keyGetter = null;

         if (keyType == null)
         {
            return;
         }

         if (elemType == typeof(ManagedObject))
         {
            keyGetter = MOSuidKeyGetter;
            keyType = typeof(string);
            return;
         }
         else if (typeof(DataObject).IsAssignableFrom(elemType))
         {
            PropertyInfo pi = elemType.GetProperty("Key");
            if (pi == null)
            {
               return;
            }

            if (pi.PropertyType != typeof(string)
               && pi.PropertyType != typeof(int)
               && pi.PropertyType != typeof(ManagedObject))
            {
               if (pi.PropertyType != null)
               {
                  VirtualInfrastructure.Utils.Diagnostics.Unknown.Assert(false,
                     "Key data type was not an expected type: " + pi.PropertyType.FullName
                     + " on object type of " + elemType.FullName);
               }
               return;
            }
            DataObjectKeyGetter dokg = new DataObjectKeyGetter(pi);
            keyGetter = dokg.Getter;
            keyType = dokg.KeyType;
         }
         else if (keyType != typeof(string) && keyType != typeof(int))
         {
            VirtualInfrastructure.Utils.Diagnostics.Unknown.Assert(false,
               "Key data type was not an expected type: " + keyType.FullName);
            return;
         }
         else
         {
            keyGetter = DefaultKeyGetter;
         }

         return;
      }

      private static int GetObjectIndexUsingGetter(VirtualInfrastructure.ArrayObject array, PropertyOps.KeyGetter keyGetter,
         Type keyType, string key)
      {
         if (keyType == null || keyGetter == null)
         {
            return -1;
         }

         if (keyType == typeof(int))
         {
            // Integer keys are parsed from the text, so a non-numeric key throws FormatException
            // here, not just failing to match.
            int lookUpKey = Convert.ToInt32(key);
            for (int i = 0; i < array.Count; i++)
            {
               object currObj = array.GetElement(i);
               int currKey = (int)keyGetter(currObj);
               if (currKey == lookUpKey)
               {
                  return i;
               }
            }

            return -1;
         }
         else if (keyType == typeof(string))
         {
            string lookUpKey = (string)key;
            for (int i = 0; i < array.Count; i++)
            {
               object currObj = array.GetElement(i);
               string currKey = (string)keyGetter(currObj);
               if (currKey == lookUpKey)
               {
                  return i;
               }
            }

            return -1;
         }
         else
         {
            VirtualInfrastructure.Utils.Diagnostics.Unknown.Assert(false,
               "Object data type was not an expected type: " + keyType.FullName);
            return -1;
         }
      }

      private static int GetObjectIndexByKey(VirtualInfrastructure.ArrayObject array, string key)
      {
         if (array == null)
         {
            return -1;
         }

         Type elemType = array.ElementType;
         // Identifiable elements are matched on their Key property as a string, before any
         // per-type key getter is tried.
         if (typeof(VirtualInfrastructure.Identifiable).IsAssignableFrom(elemType))
         {
            for (int i = 0; i < array.Count; i++)
            {
               VirtualInfrastructure.Identifiable currObj = (VirtualInfrastructure.Identifiable)array.GetElement(i);
               if (currObj.Key == key)
               {
                  return i;
               }
            }

            return -1;

         }
         else
         {
            PropertyOps.KeyGetter keyGetter;
            Type keyType;
            PropertyOps.GetObjectKeyGetter(elemType, out keyGetter, out keyType);
            return GetObjectIndexUsingGetter(array, keyGetter, keyType, key);
         }

      }

      /// <summary>
      /// Upsert by key: a null value removes, an existing key is overwritten in place, a new key is
      /// appended. A wrong value type only asserts and still goes on.
      /// </summary>
      public static void SetElementByKey(VirtualInfrastructure.ArrayObject array, string key, object value)
      {
         if (value == null)
         {
            RemoveElementByKey(array, key);
            return;
         }

         if (array == null || array.ElementType == null)
         {
            return;
         }

         Type elemType = array.ElementType;
         int currObjectIndex = GetObjectIndexByKey(array, key);

         if (!elemType.IsAssignableFrom(value.GetType()))
         {
            VirtualInfrastructure.Utils.Diagnostics.Unknown.Assert(false, "value not a " + elemType.FullName);
         }

         if (currObjectIndex >= 0)
         {
            array.SetElement(currObjectIndex, value);
         }
         else
         {
            //insert at last element
            array.Insert(array.Count, value);
         }
         return;
      }

      internal static void RemoveElementByKey(VirtualInfrastructure.ArrayObject array, string key)
      {
         if (array == null || array.ElementType == null)
         {
            return;
         }

         if (array.ElementType == null)
         {
            return;
         }

         int currObjectIndex = GetObjectIndexByKey(array, key);

         if (currObjectIndex >= 0)
         {
            array.RemoveAt(currObjectIndex);
         }
         return;
      }

      public static object ElementByKey(VirtualInfrastructure.ArrayObject array, string key)
      {
         if (array == null || array.ElementType == null)
         {
            return null;
         }

         if (array.ElementType == null)
         {
            return null;
         }

         int currObjectIndex = GetObjectIndexByKey(array, key);

         if (currObjectIndex >= 0)
         {
            return array.GetElement(currObjectIndex);
         }
         return null;
      }

      #endregion Array management

      #region private
      /// <summary>
      /// Get the the propertyValue of the object at prop name usine the propOwner.
      /// It has to be noted that the search cannot penetrate more than one DataObject or 
      /// ArrayObject.
      /// </summary>
      /// <param name="propOwner">The parent DataObject in which the value at porpName to be found</param>
      /// <param name="propName">The property name of the DataObject or, if the given DataObject is an 
      /// ArrayObject, the propName has to index the ArrayObject and make the party of the value</param>   
      /// <returns>The value at the given property. If the element is an ArrayObject's then 
      ///the indexed element is returned</returns>
      private static object ImmediatePropertyValueByServerGivenName(
         object propOwner, string propName)
      {
         // An invalid owner only asserts and goes on, so a non-null wrong type then fails on the
         // property lookup.
         if (!(propOwner is DataObject) && !(propOwner is FaultObject))
         {
            if (propOwner == null)
            {
               Diagnostics.Unknown.Assert(false, "propOwner in null ");
               return null;
            }
            Diagnostics.Unknown.Assert(false, "propOwner type is invalid: " + propOwner.GetType().FullName);
         }

         Type propOwnerType = propOwner.GetType();
         PropertyInfo prop = PreIndexerPropInfo(propOwnerType, propName);

         Diagnostics.Unknown.Assert(prop != null, "vmodl property name " + propName
            + " is not valid for the type " + propOwnerType.FullName);

         object val = prop.GetValue(propOwner, null);
         //In case of indexed properties, the gotten value, which is an ArrayObject, is resubscripted 
         //with the index
         if (IsIndexedPropertyPath(propName))
         {
            Diagnostics.Unknown.Assert(val is ArrayObject, "not an array");
            ArrayObject array = (ArrayObject)val;
            PropertyPath pp = new PropertyPath(propOwnerType, propName);
            string key = pp.ArrayKey;
            // A key with no matching element gives null, which the next step of a path walk will
            // reject.
            val = PropertyOps.ElementByKey(array, key);
         }
         return val;
      }

      private static object IndexValue(PropertyPath propPath, PropertyInfo indexer)
      {
         string index = propPath.ArrayKey;
         System.Reflection.ParameterInfo[] parameters = indexer.GetIndexParameters();
         if (parameters.Length == 0)
         {
            return null;
         }

         ParameterInfo parameter = parameters[0];
         object valIndex = TypeOps.FromString(index, parameter.ParameterType);
         return valIndex;
      }
      #endregion

      #region PropertyInfo
      /// <summary>
      /// A wrapper function around <c>Type.GetProperty</c>. The wrapper is necessary because there 
      /// is a strict convention being followed in the interface binding converter on generaing the property
      /// names of DataObject's. To make the convention independent code, when a property is looked up in a 
      /// DataObject, always use this function rather than the generic Type.GetProperty
      /// </summary>
      /// <param name="daoType">A type which is a sub-type of a DataObject</param>
      /// <param name="propName">The property name</param>
      /// <returns>A PropertyInfo, an object containing the informatio needed to get and set a property 
      /// at the method who created the PropertyInfo object</returns>
      private static PropertyInfo ImmediatePropertyByServerGivenName(Type daoType, string propName,
         bool suppressAsserts)
      {
         PropertyInfo prop = PreIndexerPropInfo(daoType, propName);

         Diagnostics.Unknown.Assert(suppressAsserts || (prop != null), "server provided"
            + " property name " + propName + " is not valid for the type "
            + daoType.FullName);

         if (IsIndexedPropertyPath(propName))
         {
            Type propType = prop.PropertyType;
            Diagnostics.Unknown.Assert(suppressAsserts || propType.IsSubclassOf(typeof(ArrayObject)), propName + " indexes a non-ArrayObject");
            prop = ArrayObject.IndexerIn(propType);
         }
         return prop;
      }

      private static PropertyInfo PreIndexerPropInfo(Type daoType, string propName)
      {
         propName = PreIndexerPropName(propName);
         PropertyInfo prop = TypeTransform.CsProperty(propName, daoType);
         return prop;
      }

      /// <summary>
      /// "disk[3]" becomes "disk"; names without '[' come back unchanged.
      /// </summary>
      private static string PreIndexerPropName(string propName)
      {
         int indexOfIndex = (propName.IndexOf('['));
         if (indexOfIndex != -1) //we are showing proper respect towards index diplomacy :)
         {
            propName = propName.Substring(0, indexOfIndex);
         }
         return propName;
      }

      private static bool IsIndexedPropertyPath(string propName)
      {
         return propName.IndexOf('[') != -1;
      }
      #endregion
   }
}
