namespace VirtualInfrastructure
{
   /// <summary>
   /// Localized messages from the server's message catalogs.
   /// </summary>
   public interface CatalogManager
   {
      string LocalizedMessageFor(string key, Vmomi.KeyAnyValueArray arg);
   }

   public interface CatalogManager2 : CatalogManager
   {
      bool HasKey(string key);
   }
}
