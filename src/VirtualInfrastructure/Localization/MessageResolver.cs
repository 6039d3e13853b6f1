/*
 * Looks up localized message templates by key in a shared synchronized map of CatalogEntry objects
 * and fills in their {placeholders} from a KeyAnyValueArray. LocalizedMessageFor fetches the
 * template with ValueForKey and passes it to ResolveMessages, which asks ValueForVariable for each
 * placeholder. A plain name is read from the arguments by ValueFromArgs, and a name containing '@'
 * is turned into a further catalog key that is resolved recursively. MergeCatalog copies parsed
 * catalogs into the map under a lock, and later entries replace earlier ones.
 */
using System;
using Vmomi;
using VirtualInfrastructure.Utils;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace VirtualInfrastructure.Localization
{
   public class MessageResolver
   {
      private Utils.SyncMap<string, CatalogEntry> _dict;
      public Utils.SyncMap<string, CatalogEntry> Dict {
         get { return _dict; }
         // The first assignment needs no lock. Later assignments lock the current map, so a
         // replacement waits for any MergeCatalog that holds that map's lock.
         set { if (_dict == null) { _dict = value; } else { lock (_dict) { _dict = value; } } }
      }
      private const string DEFALUT_SEPARATOR=",";
      public MessageResolver(Utils.SyncMap<string, CatalogEntry> dict)
      {
         _dict = dict;
      }

      public String LocalizedMessageFor(string key, KeyAnyValueArray arg)
      {
         string value = ValueForKey(key);
         return ResolveMessages(key,value,arg);
      }

      /// <summary>
      /// True only when the key maps to an entry whose value is not null.
      /// </summary>
      public bool HasKey(string key)
      {
         string value = ValueForKey(key);
         return (value != null);
      }

      public void MergeCatalog(VirtualInfrastructure.Utils.Map<string, CatalogEntry> catalog)
      {
         // Locks the map object itself, the same object the Dict setter locks, so merges and
         // replacements of the map do not overlap.
         lock (_dict)
         {
            foreach (KeyValuePair<string, CatalogEntry> mapping in catalog)
            {
               string key = mapping.Key;
               CatalogEntry ce = mapping.Value;
               try
               {
                  // A key that is already present is overwritten, so the last merged catalog wins;
                  // the clash is only traced.
                  if (_dict.ContainsKey(key))
                  {
                     StringBuilder s = new StringBuilder();
                     s.AppendFormat("[Merge] Duplicate key {0} in Line {1}, File {2}", 
                        ce.Key, ce.LineNum, ce.Source);

                     // get existing message entry details
                     CatalogEntry existingCE = _dict[key];
                     s.AppendFormat("\n Check existing key in Line {0}, File {1}",
                        existingCE.LineNum, existingCE.Source);

                     VirtualInfrastructure.Utils.Log.Trace(s.ToString());
                     _dict[key] = ce;
                  }
                  else
                  {
                     _dict.Add(key, ce);
                  }
               }
               catch (Exception e)
               {
                  VirtualInfrastructure.Utils.Log.Trace(e);
               }
            }
         }
      }

      private string ValueForKey(string key)
      {
         // Any exception from the lookup is traced and turned into null, so callers treat it like
         // a missing key.
         try
         {
            if (_dict != null)
            {
               CatalogEntry ce = _dict[key];
               if (ce != null)
               {
                  return ce.Value;
               }
            }
            return null;
         }
         catch (Exception e)
         {
            Utils.Log.Trace(e);
            return null;
         }
      }

      private string ResolveMessages(string key, string value, KeyAnyValueArray arg)
      {
         if (value == null) return null;

         string valueCopy = value;
         // Each pass takes the first {…} pair in the part of the template not yet scanned,
         // replaces every occurrence of that placeholder in the copy, then scans only after the
         // '}'. E.g. "Host {name} has {n}" with name=h1 and n=3 gives "Host h1 has 3". The loop
         // stops at a '}' that comes before the next '{', and nothing is substituted when arg is
         // empty.
         int openBrace = value.IndexOf('{');
         int closeBrace = value.IndexOf('}');
         while ((openBrace != -1) && (closeBrace != -1) && (openBrace < closeBrace) &&
            ((ArrayObject)arg).Count>0)
         {
            int variableLength = closeBrace - openBrace - 1;
            string variable = value.Substring(openBrace + 1, variableLength);
            string variableValue = ValueForVariable(variable, arg);
            if (variableValue == null)
            {
               VirtualInfrastructure.Utils.Log.Trace(
                  "Null value for variable " + variable + " in key " + key);
            }
            string strToBeReplaced = "{" + variable + "}";
            // A null variable value makes Replace remove the placeholder from the text.
            valueCopy = valueCopy.Replace(strToBeReplaced, variableValue);
            value = value.Substring(closeBrace + 1);

            openBrace = value.IndexOf('{');
            closeBrace = value.IndexOf('}');
         }

         // Turns the two-character sequence backslash-n from the catalog into the platform
         // newline. This runs even when nothing was substituted.
         valueCopy=valueCopy.Replace("\\n", System.Environment.NewLine);

         return valueCopy;
      }

      private string ValueForVariable(string variable, KeyAnyValueArray arg)
      {

         // Without '@' the name is a plain argument key.
         int atSign = variable.IndexOf('@');
         if (atSign == -1)
         {
            string valueFromArgs1=ValueFromArgs(variable, arg);
            return valueFromArgs1;
         }

         string property = variable.Substring(0, atSign - 1);
         string varValue = ValueFromArgs(property, arg);
         if (varValue == null)
         {
            return null;
         }
         
         // fetch DynamicType key value from parameter array
         string dynamicType = variable.Substring(atSign + 1, variable.Length - atSign - 1);

         // build out the key in dot separated format
         string key=String.Format("{0}.{1}.label", dynamicType, varValue);

         // The key has the form dynamicType.value.label and is cut after its first dot. E.g.
         // dynamic type "Foo" and argument value "on" give "Foo.on.label", which becomes
         // "on.label".
         int firstOccurance=key.IndexOf(".");

         string keyTrimmed=key.Substring(firstOccurance+1);

         // The message found this way is resolved with the same arguments, so it may carry its own
         // placeholders. A missing key gives null.
         return LocalizedMessageFor(keyTrimmed,arg);         
      }

      private string ValueFromArgs(string property, KeyAnyValueArray arg)
      {
         // The first argument whose key matches is used. A null value gives null, a string is
         // returned as is, and a list (direct or through IListSource) is joined with commas. Any
         // other value uses ToString.
         foreach (KeyAnyValue kav in arg)
         {
            string key = kav.Key;
            if (key.Equals(property))
            {
               object value = kav.Value;
               if (value == null) return null;
               if (value is string) return (value as string);
               if (value is IListSource)
               {
                  IListSource lSource = (value as IListSource);
                  IList list = lSource.GetList();
                  return JoinList (list, DEFALUT_SEPARATOR);
               }
               if (value is IList)
               {
                  IList list = (value as IList);
                  return JoinList (list, DEFALUT_SEPARATOR);
               }
               return value.ToString();
            }
         }
         // When no argument matches, the placeholder name itself is returned, so "{name}" becomes
         // "name".
         return property; // no replacement available - but hey! we tried.
      }

      /// <summary>
      /// Null items leave an empty slot between separators, e.g. [a, null, b] gives "a,,b". A null
      /// list gives null.
      /// </summary>
      private string JoinList(IList list, string separator)
      {
         if (list == null) return null;
         StringBuilder sb = new StringBuilder();
         for (int i = 0; i < list.Count; ++i)
         {
            if (i != 0)
            {
               sb.Append(separator);
            }
            if (list[i] != null)
            {
               sb.Append(list[i].ToString());
            }
         }
         return sb.ToString();
      }
   }
}
