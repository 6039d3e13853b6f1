using System;
using System.Collections.Generic;
using System.Text;

namespace VirtualInfrastructure.Utils
{
   public static class StringOps
   {
      [Flags]
      public enum SearchOptions
      {
         None = 0,
         /// <summary>The separator is matched without regard to case.</summary>
         IgnoreCase = 1
      }

      /// <summary>The text with its first character in upper case.</summary>
      public static string CapFirstChar(string text)
      {
         if (string.IsNullOrEmpty(text))
            return text;
         return char.ToUpperInvariant(text[0]) + text.Substring(1);
      }

      /// <summary>The text with its first character in lower case.</summary>
      public static string UncapFirstChar(string text)
      {
         if (string.IsNullOrEmpty(text))
            return text;
         return char.ToLowerInvariant(text[0]) + text.Substring(1);
      }

      /// <summary>
      /// Turns the escapes the server writes into entity names back into their characters:
      /// "%2f" into "/", "%5c" into "\" and "%25" into "%" (either case). Other text is kept.
      /// </summary>
      public static string ReformatWebCode(string text)
      {
         if (string.IsNullOrEmpty(text) || text.IndexOf('%') < 0)
            return text;
         StringBuilder sb = new StringBuilder(text.Length);
         for (int i = 0; i < text.Length; i++)
         {
            if (text[i] == '%' && i + 2 < text.Length)
            {
               string code = text.Substring(i + 1, 2).ToLowerInvariant();
               char c;
               if (code == "2f") c = '/';
               else if (code == "5c") c = '\\';
               else if (code == "25") c = '%';
               else c = '\0';
               if (c != '\0')
               {
                  sb.Append(c);
                  i += 2;
                  continue;
               }
            }
            sb.Append(text[i]);
         }
         return sb.ToString();
      }

      /// <summary>
      /// Splits the text at each occurrence of the separator; empty parts are kept. A null text
      /// gives an empty array.
      /// </summary>
      public static string[] Split(string text, string separator, SearchOptions options)
      {
         if (text == null)
            return new string[0];
         if (string.IsNullOrEmpty(separator))
            return new string[] { text };
         StringComparison cmp = (options & SearchOptions.IgnoreCase) != 0
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
         List<string> parts = new List<string>();
         int start = 0;
         int at;
         while ((at = text.IndexOf(separator, start, cmp)) >= 0)
         {
            parts.Add(text.Substring(start, at - start));
            start = at + separator.Length;
         }
         parts.Add(text.Substring(start));
         return parts.ToArray();
      }

      /// <summary>
      /// The text before the first occurrence of the separator, or the whole text when there
      /// is none.
      /// </summary>
      public static string FirstWord(this string text, char separator)
      {
         if (text == null)
            return null;
         int at = text.IndexOf(separator);
         return at < 0 ? text : text.Substring(0, at);
      }
   }
}
