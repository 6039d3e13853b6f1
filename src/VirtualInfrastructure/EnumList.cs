using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using VirtualInfrastructure.Utils;
using Resource = VmomiSupport.Resource;

namespace VirtualInfrastructure
{

/// <summary>
/// A class to manage maps between keyed enums and presentation strings
/// </summary>
public class EnumList
{
   /// <summary>
   /// Construct enum list using vmodl definitions
   /// </summary>
   /// <param name="type"></param>
   public EnumList(Type type)
   {
      // Labels come from resources named "Common.Util." plus the enum member name.
      Init(type, "Common.Util.");
   }

   public EnumList(Type type, string resPrefix)
   {
      Init(type, resPrefix);
   }

   /// <summary>
   /// Construct an enum list using default enum values or
   /// using metadata
   /// </summary>
   /// <param name="type"></param>
   /// <param name="elements"></param>
   public EnumList(Type type, Vmomi.ElementDescriptionArray elements)
   {
      Init(type, elements);
   }

   /// <summary>
   /// Create enum mapping using resources
   /// </summary>
   /// <param name="type"></param>
   public void Init(Type type, string resPrefix)
   {
      mList = new HybridDictionary();
      mListReverse = new HybridDictionary();
      mListKeyLocValue = new Dictionary<string, string>();
      mValues = new StringCollection();
      mKeys = new StringCollection();

      mType = type;
      foreach (object key in Enum.GetValues(mType))
      {
         if (mDefault == null)
         {
            mDefault = key;
         }
         string val = Resource.GetStringUnsafe(resPrefix + key.ToString());
         mList.Add(key, val);
         // Labels must be unique, because Add throws on a duplicate key in the reverse map.
         mListReverse.Add(val, key);
         mValues.Add(val);
         mKeys.Add(key.ToString());
         mListKeyLocValue.Add(key.ToString(), val);
      }

      // Array copy of the labels in enum order, so a list control's index matches the IndexOf
      // result.
      mValuesArr = new string[mValues.Count];
      mValues.CopyTo(mValuesArr, 0);
   }

   /// <summary>
   /// Create enum mapping using vmodl metadata
   /// </summary>
   /// <param name="type"></param>
   public void Init(Type type, Vmomi.ElementDescriptionArray elements)
   {
      mList = new HybridDictionary();
      mListReverse = new HybridDictionary();
      mListKeyLocValue = new Dictionary<string, string>();
      mValues = new StringCollection();
      mKeys = new StringCollection();

      mType = type;

      foreach (object key in Enum.GetValues(mType))
      {
         if (mDefault == null)
         {
            mDefault = key;
         }

         // If no element description matches, the label falls back to the C# member name.
         string val = key.ToString();

         string vcEnumName = TypeOps.ServerGivenEnumName(key);

         // Linear scan for each member; the first element whose Key equals the server enum name
         // wins.
         foreach (Vmomi.ElementDescription elem in elements)
         {
            if (elem.Key == vcEnumName)
            {
               val = elem.Label;
               break;
            }
         }
         mList.Add(key, val);
         mListReverse.Add(val, key);
         mListKeyLocValue.Add(key.ToString(), val);
         mValues.Add(val);
         mKeys.Add(key.ToString());
      }

      mValuesArr = new string[mValues.Count];
      mValues.CopyTo(mValuesArr, 0);
   }

   /// <summary>
   /// Return the enum key corresponding to the enum value string
   /// specified for this enum.  Return the default value if the
   /// enum value string is not recognized.
   /// </summary>
   /// <param name="locValue"></param>
   /// <returns></returns>
   public object CsKey(string locValue)
   {
      // An unknown label asserts only once per list, then quietly returns the default member.
      if (!mListReverse.Contains(locValue))
      {
         if (!bAsserted)
         {
            Diagnostics.Unknown.Assert(false,
                                "Unrecognized enum value string provided for " +
                                mType.ToString());
            bAsserted = true;
         }

         return mDefault;
      }

      return mListReverse[locValue];
   }

   /// <summary>
   /// Return the key index used to access the vmodl / API representation
   /// of the provided enum value string
   /// </summary>
   /// <param name="locValue"></param>
   /// <returns></returns>
   public object VcKey(string locValue)
   {
      return TypeOps.ServerGivenEnumName(CsKey(locValue));
   }

   /// <summary>
   /// Return the enum value string corresponding to the vmodl / API
   /// representation provided
   /// </summary>
   /// <param name="vcKey"></param>
   /// <returns></returns>
   public string VcVal(string vcKey)
   {
      return Val(TypeOps.ValueForServiceGivenEnumName(mType, vcKey));
   }

   /// <summary>
   /// Gets the string value corresponding to the provided key
   /// </summary>
   /// <param name="key"></param>
   /// <returns></returns>
   public string Val(object key)
   {
      // A key with no label asserts and returns the key's own text, so callers always get a
      // string.
      if (((string)mList[key]) != null)
      {
         return (string)mList[key];
      }
      Diagnostics.Unknown.Assert(false, "Unknown enum key");
      return key.ToString();
   }

   public StringCollection Values()
   {
      return mValues;
   }

   public string[] ValuesArray()
   {
      return mValuesArr;
   }

   /// <summary>
   /// Gets the index of the specified enum key string
   /// Returns -1 if key string is not a member of this enumeration
   /// </summary>
   /// <param name="key"></param>
   /// <returns></returns>
   public int IndexOf(string key)
   {
      // The key is the C# member name, not the server name or the label.
      if (mKeys.IndexOf(key) >= 0)
      {
         return mKeys.IndexOf(key);
      }
      Diagnostics.Unknown.Assert(false, "Unknown index value");
      return -1;
   }

   /// <summary>
   /// Get the index of the specified vmodl enum (VmodlName-Style Enum)
   /// within this list of enums (CsName-Style Enums)
   /// </summary>
   /// <param name="vcKey">VmodlName-Style Enumeration</param>
   /// <returns></returns>
   public int IndexOfVMODLEnum(string vcKey)
   {
      // Server name to label to member; an unknown server name resolves to the default member's
      // index through CsKey.
      string valueString = VcVal(vcKey);
      object key = CsKey(valueString);
      return IndexOf(key.ToString());
   }

   /// <summary>
   /// Get key name at index
   /// </summary>
   /// <param name="index"></param>
   /// <returns></returns>
   public string GetKeyAt(int index)
   {
      // Only the upper bound is checked here.
      if (mKeys.Count <= index)
      {
         Diagnostics.Unknown.Assert(false, "Unknown index");
         return "";
      }
      // Index to C# name to label to server name; returns null if the name has no label entry.
      return (string)VcKeyByCsKey(mKeys[index]);
   }

   //does key exist in the list
   private object VcKeyByCsKey(string csKey)
   {
      object result = null;
      if (mListKeyLocValue.ContainsKey(csKey))
      {
         string strVal = "";
         if (mListKeyLocValue.TryGetValue(csKey, out strVal))
         {
            result = VcKey(strVal);
         }
      }
      return result;
   }
   #region private data
   private HybridDictionary mList;
   private HybridDictionary mListReverse;
   private Dictionary<string, string> mListKeyLocValue;
   private Type mType;
   private StringCollection mValues;
   private StringCollection mKeys;
   private string[] mValuesArr;
   private object mDefault;
   private bool bAsserted;
   #endregion
}
}
