/*
 * Builds a message catalog list from .vmsg files installed under Catalogs\Default beside the
 * executing assembly, laid out as component folder, then locale folder, then files. Each file
 * becomes a catalog with its file name as CatalogName, its folder name as Locale, and its full
 * path as CatalogUri, which CatalogManagerImpl loads directly in local mode. Missing folders are
 * only traced, so the result may be empty but is never null.
 */
using Vmomi;
using static Vmomi.LocalizationManager;
using System.Reflection;
using System.IO;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Localization
{
   /// <summary>
   /// We mock it with the same accessor names as the actual 
   /// LocalizationManager Vmomi object.
   /// </summary>
   internal class LocalLocalizationManager
   {
      /// <summary>
      /// Relative to the executing assembly's folder; combined in GetTopCatalogPath.
      /// </summary>
      private static readonly string LOCAL_CATALOG_FOLDER = Path.Combine("Catalogs", "Default");

      /// <summary>
      /// Retrevies the catalog mocking the accessor used by the actual
      /// vsphere localization manager(type remotelocalizationmanager)
      /// </summary>
      public MessageCatalogArray GetCatalog()
      {
         MessageCatalogArray result = new MessageCatalogArray();
         string catalogRootFolder = GetTopCatalogPath();

         if (Directory.Exists(catalogRootFolder))
         {
            string[] componentFolders = Directory.GetDirectories(catalogRootFolder);
            foreach (string componentFolder in componentFolders)
            {
               AddCatalogs(result, componentFolder);
            }
         }
         else
         {
            Log.Trace(string.Format("Local top catalog folder '{0}', does not exist", catalogRootFolder));
         }

         return result; 
      }

      private void AddCatalogs(MessageCatalogArray catalogs, string componentFolder)
      {
         if (Directory.Exists(componentFolder))
         {
            string[] localeFolders = Directory.GetDirectories(componentFolder);
            string locale;
            foreach (string localeFolder in localeFolders)
            {
               // Taking the folder name as a locale without its "extension" drops anything after a
               // final dot in the folder name.
               locale = Path.GetFileNameWithoutExtension(localeFolder);
               AddCatalogFiles(catalogs, locale, localeFolder);
            }
         }
         else
         {
            Log.Trace(string.Format("Adding catalogs: Folder {0} does not exist.", componentFolder));
         }
      }

      private void AddCatalogFiles(MessageCatalogArray catalogs, string locale, string localePath)
      {
         if (Directory.Exists(localePath))
         {
            string[] catalogFiles = Directory.GetFiles(localePath, "*.vmsg");
            MessageCatalog messageCatalog;
            foreach (string catalogFile in catalogFiles)
            {
               // Md5sum, LastModified and ModuleName stay unset; the local path in
               // CatalogManagerImpl reads only the locale, name and URI.
               messageCatalog = MessageCatalog.NewInstance();
               messageCatalog.CatalogName = Path.GetFileNameWithoutExtension(catalogFile);
               messageCatalog.Locale = locale;
               messageCatalog.CatalogUri = catalogFile;
               catalogs.Append(messageCatalog);
            }
         }
         else
         {
            Log.Trace(string.Format("Adding catalogs: Locale folder {0} does not exist.", localePath));
         }
      }

      private string GetTopCatalogPath()
      {
         // Location of the assembly containing this code, which is not necessarily the host
         // executable.
         Assembly assem = System.Reflection.Assembly.GetExecutingAssembly();
         string clientExePath = Path.GetDirectoryName(assem.Location);
         string catalogRootFolder = Path.Combine(clientExePath, LOCAL_CATALOG_FOLDER);

         return catalogRootFolder;

      }

   }
}
