/*
 * Record of one parsed catalog line: its key, its value, the line number and the file it came
 * from. The constructor sets all of them, and no member changes them afterwards.
 */
namespace VirtualInfrastructure.Localization
{
   public class CatalogEntry
   {
      private string _key = null;
      private string _value = null;
      private int _lineNum = 0;
      /// <summary>
      /// Path of the catalog file the entry was read from, for use alongside LineNum when reporting
      /// where an entry came from.
      /// </summary>
      private string _source = null; // origin file

      public string Key
      {
         get { return _key; }
      }

      public string Value
      {
         get { return _value; }
      }

      public int LineNum
      {
         get { return _lineNum; }
      }

      public string Source
      {
         get { return _source; }
      }

      public CatalogEntry(string key, string value, int lineNum, string source)
      {
         _key = key;
         _value = value;
         _lineNum = lineNum;
         _source = source;
      }

   }
}
