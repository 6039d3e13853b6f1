using System;
using System.Collections.Generic;
using Microsoft.Win32;
using VirtualInfrastructure.Utils;
namespace VirtualInfrastructure.Utils {
   /// <summary>
   /// Represents a federation and provides facilities to persist and remove federations in the registry.
   /// </summary>
   public class Federation {
      public const string REGISTRY_KEY = @"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\LinkedVC";
      private List<ClientsXml> _listClientXml;

      public List<ClientsXml> ListClientXml {
         get { return _listClientXml; }
         set { _listClientXml = value; }
      }
      
      // Empty constructor required for serialization
      public Federation(){
      }

      /// <summary>
      /// Creates a new federation object.
      /// </summary>
      /// <param name="listClientXml">The list of participants in the federation</param>
      private Federation(List<ClientsXml> listClientXml) {
         _listClientXml = listClientXml;
      }

      /// <summary>
      /// Saves the current object and respectively updates the registry.
      /// Each participant is stored under its URL and saved as well.
      /// </summary>
      public void Save() {
         // Every member URL stores the same serialized federation, so looking up any member
         // returns the whole group.
         var serializedValue = _serializer.Serialize(this);
         if (!string.IsNullOrEmpty(serializedValue)) {
            using (var keySettings = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY)) {
               foreach (var clientXml in _listClientXml) {
                  keySettings.SetValue(clientXml.URL, serializedValue);
                  // Each member's own settings are saved too, but only when serialization produced
                  // text.
                  clientXml.Save();
               }
            }
         }
      }

      /// <summary>
      /// Deletes a federation from the registry.
      /// </summary>
      public void Delete() {
         using (var keySettings = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY)) {
            foreach (var clientXml in _listClientXml) {
               // Only the values for the current members are removed. URLs that left the list
               // earlier stay in the registry.
               keySettings.DeleteValue(clientXml.URL, false);
            }
         }
      }

      /// <summary>
      /// Creates a federation object from a list of participating servers.
      /// </summary>
      /// <param name="listClientXml">A list of participants in the federation.</param>
      /// <returns>A federation object or null is count of federated servers is less than 2.</returns>
      public static Federation Create(List<ClientsXml> listClientXml) {
         // A federation needs at least two servers. Calling this with a null list throws.
         if (listClientXml.Count < 2) return null;
         return new Federation(listClientXml);        
      }

      /// <summary>
      /// This method examines if a particular server (instance of ClientsXml structure) 
      /// is registered in a federation in the registry.
      /// </summary>
      /// <param name="clientXml">The server that would searched for a federation in the registry.</param>
      /// <returns>A federation object or null.</returns>
      public static Federation FetchIfFederationExists(ClientsXml clientXml) {
         return FetchIfFederationExists(clientXml.URL);
      }

      /// <summary>
      /// This method examines if a target server is registered in a federation.
      /// </summary>
      /// <param name="serviceUrl">The server that would searched for a federation in the registry.</param>
      /// <returns>A federation object or null.</returns>
      public static Federation FetchIfFederationExists(String serviceUrl) {
         if (string.IsNullOrEmpty(serviceUrl)) return null;
         // The URL is trimmed before the lookup. Save writes clientXml.URL directly, so both must
         // give the same key for a lookup to find the group.
         serviceUrl = ClientsXml.TrimServiceUrl(serviceUrl);
         string serializedValue = null;
         using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY)) {
            if (key != null) {
               serializedValue = key.GetValue(serviceUrl) as string;
            }
         }
         if (!string.IsNullOrEmpty(serializedValue)) {
            return _serializer.Deserialize(serializedValue);
         }
         return null;
      }

      private static TypedXmlSerializer<Federation> _serializer = new TypedXmlSerializer<Federation>();
   }
}
