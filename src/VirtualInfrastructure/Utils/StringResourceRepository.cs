using System.Globalization;
using System.Reflection;
using System.Resources;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Strings of an embedded resource set (a .resources named baseName in the assembly).
   /// </summary>
   public class StringResourceRepository
   {
      private readonly ResourceManager _resources;

      public StringResourceRepository(string baseName, Assembly assembly)
      {
         _resources = new ResourceManager(baseName, assembly);
      }

      /// <summary>
      /// The string for the name in the current UI culture; null when there is none.
      /// </summary>
      public string GetString(string name)
      {
         return _resources.GetString(name, CultureInfo.CurrentUICulture);
      }
   }
}
