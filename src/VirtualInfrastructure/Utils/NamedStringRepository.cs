using System;
using System.IO;
using System.Text;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Strings kept under names in a folder, one file per name; a missing name reads as null and
   /// setting a name to null removes it.
   /// </summary>
   public class NamedStringRepository
   {
      private readonly string _folder;

      public NamedStringRepository(string folder)
      {
         if (string.IsNullOrEmpty(folder))
            throw new ArgumentException("A folder is needed", "folder");
         _folder = folder;
      }

      public string this[string name]
      {
         get
         {
            string path = PathOf(name);
            lock (this)
               return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
         }
         set
         {
            string path = PathOf(name);
            lock (this)
            {
               if (value == null)
               {
                  if (File.Exists(path))
                     File.Delete(path);
                  return;
               }
               Directory.CreateDirectory(_folder);
               File.WriteAllText(path, value, new UTF8Encoding(false));
            }
         }
      }

      /// <summary>
      /// The file of a name: characters that may not be in a file name are written as _XX
      /// (their code in hex), as is the underscore itself.
      /// </summary>
      private string PathOf(string name)
      {
         if (string.IsNullOrEmpty(name))
            throw new ArgumentException("A name is needed", "name");
         StringBuilder sb = new StringBuilder(name.Length);
         foreach (char c in name)
         {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '.')
               sb.Append(c);
            else
               sb.AppendFormat("_{0:X2}", (int)c);
         }
         return Path.Combine(_folder, sb.ToString());
      }
   }
}
