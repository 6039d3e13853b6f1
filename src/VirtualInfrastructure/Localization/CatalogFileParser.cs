/*
 * Reads a UTF-8 key=value message file into a map of CatalogEntry objects. LoadFile checks the
 * suffix, trims each line, skips blank and # lines, and joins backslash-continued lines. It hands
 * each logical line to ParseAndAdd, which stores the entry or sets a shared validity flag when it
 * sees the signature pair. The file counts only if that pair appears somewhere in it. Otherwise,
 * or with a wrong suffix, LoadFile returns null instead of a partial map.
 */
using System;
using System.IO;
using System.Text;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure;

namespace VirtualInfrastructure.Localization
{
   internal class CatalogFileParser
   {
      private const string FILE_SUFFIX = ".vmsg";
      private const string VALIDATION_KEY = "signature";
      private const string VALIDATION_VALUE = "sIgNaTuRe";
      /// <summary>
      /// Only spaces and tabs are trimmed, from whole lines as well as from keys and values.
      /// </summary>
      private static readonly char[] TrimChars = new char[] { ' ', '\t' };

      public static Map<String, CatalogEntry> LoadFile(String filename)
      {
         Map<string, CatalogEntry> dict = new Map<string, CatalogEntry>();

         // The suffix is checked before the file is opened, so a file with another suffix is never
         // read. The comparison is case-sensitive.
         if (!filename.EndsWith(FILE_SUFFIX))
         {
            Utils.Log.Trace("The message file " + filename +
               " doesn't have a valid suffix, vmsg");
            return null;
         }

         using (StreamReader reader = new StreamReader(filename, Encoding.UTF8))
         {
            bool isValid = false;
            // Counts every physical line read, continuation lines included, so lineNum stays the
            // zero-based index of the first physical line of each entry.
            int i = 0;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
               line=line.Trim(TrimChars);

               int lineNum = i++;
               if (!String.Equals(line, String.Empty) && 
                   ! line.StartsWith("#"))
                  // skip empty lines and comments (denoted by #)
               {
                  string line1 = line;
                  // Each line ending in a backslash loses that character and is joined to the next
                  // raw line, e.g. "a=foo\" followed by "bar" gives "a=foobar". Lines after the
                  // first are not trimmed or checked for #.
                  if (line1.EndsWith(@"\"))
                  {
                     StringBuilder str = new StringBuilder();
                     while (line != null && line.EndsWith(@"\"))
                     {
                        str.Append(line, 0, line.Length - 1);
                        i++;
                        line = reader.ReadLine();
                     }
                     // At end of file line is null and appending it adds nothing, so a trailing
                     // backslash on the last line just ends the value.
                     if (line1 != null) str.Append(line);
                     line1 = str.ToString();
                  }
                  ParseAndAdd(dict, filename, lineNum, line1, ref isValid);

               }

            }
            // The signature may sit anywhere in the file, because the flag is only checked after
            // every line has been read.
            if (! isValid)
            {
               Utils.Log.Trace(
                  "Failed to load message file " + filename +
                  " due to missing signature.");
               return null;
            }
         }
         return dict;
      }

      private static void ParseAndAdd(
         Map<string, CatalogEntry> dict,
         String filename, int lineNum, string line, ref bool isValid)
      {
         // Lines without '=' are dropped silently. Everything after the first '=' is the value, so
         // values may themselves contain '='.
         int equalsAt = line.IndexOf('=');
         if (equalsAt == -1)
         {
            return;
         }
         string key = line.Substring(0, equalsAt);
         string value = line.Substring(equalsAt + 1);

         key = key.Trim(TrimChars);
         value = value.Trim(TrimChars);

         // One pair of surrounding double quotes is removed after trimming, so spaces inside the
         // quotes survive: k = " x " yields the value " x ".
         if (value.Length >= 2 && value.StartsWith('\"' + "")
            && value.EndsWith('\"' + ""))
         {
            value = value.Substring(1, value.Length - 2);
         }

         // The signature pair only sets the flag and is never stored. A signature key with any
         // other value is also dropped, and the flag is left as it was.
         if (key.Equals(VALIDATION_KEY))
         {
            if (value.Equals(VALIDATION_VALUE))
            {
               isValid = true;
            }
            return;
         }

         //if this is being called from a catalog. interning makes sense
         //since there will be tons of repeated occurances.

         key = String.Intern(key);
         value = String.Intern(value);

         CatalogEntry dictEntry = new CatalogEntry(key, value, lineNum, filename);
         // On a duplicate key the first entry is kept, and the warning names the locations of both
         // entries.
         if (! dict.ContainsKey(key))
         {
            dict.Add(key, dictEntry);
         }
         else
         {
            StringBuilder s = new StringBuilder();
            s.AppendFormat("[Parse] Duplicate key {0} in Line {1}, File {2}", key,
                           lineNum, filename);

            // get existing message entry details
            CatalogEntry existingCE = dict[key];
            s.AppendFormat("\n Check existing key in Line {0}, File {1}", 
                           existingCE.LineNum, existingCE.Source);
            
            Utils.Log.Trace(s.ToString(), Utils.Log.TraceType.Warning);
         }
      }

   }
}
