using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using VmomiSupport;

namespace VirtualInfrastructure.Utils
{
   public class ClientsXml
   {
      #region Constants
      public const string CLIENT_VERSION_25 = "3";
      public const string API_VERSION_25 = "2.5";

      /// <summary>
      /// Per-user registry key where Save writes and FetchIfClientsXmlExists reads serialized
      /// instances, one value per trimmed service URL.
      /// </summary>
      public const string REGISTRY_KEY = @"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\ClientsXml";
      #endregion

      #region Properties

      //Xml Exchanged data
      string mHostName;
      string mProtocol;
      int? mXmlPort;
      string mUpgradeUrl;
      int? mVmdbServerPort = null;
      string mVersion;
      Version mPatchVersion;
      string mApiVersion;
      string _url;
      bool _loaded;
      public ClientsXml(string hostName, string protocol, int? xmlPort)
      {
         mProtocol = protocol == null ? "https" : protocol;
         mHostName = hostName;
         mXmlPort = xmlPort;

         var uriBuilder = new UriBuilder(mProtocol, mHostName);
         if(mXmlPort.HasValue)
         {
            uriBuilder.Port = mXmlPort.Value;
         }

         _url = TrimServiceUri(uriBuilder.Uri);
      }

      /// <summary>
      /// Uri.Port always yields a number (the scheme default when the URI has none), so mXmlPort is
      /// never null here.
      /// </summary>
      public ClientsXml(Uri uri)
      {
         _url = TrimServiceUri(uri);
         mProtocol = uri.Scheme;
         mHostName = uri.Host;
         mXmlPort = uri.Port;
      }

      /// <summary>
      /// Leaves every field unset, including the URL, so URL must be assigned before ParseXml or
      /// Save can build a request or a registry value name.
      /// </summary>
      public ClientsXml()
      {
      }

      /// <summary>
      /// The getter throws InvalidOperationException until Loaded is true, whether set by ParseXml
      /// or by the setter. No other property checks this.
      /// </summary>
      public string UpgradeUrl
      {
         get
         {
            Validate();
            return mUpgradeUrl;
         }
         set
         {
            mUpgradeUrl = value;
         }
      }

      public int? VmdbServerPort
      {
         get
         {
            return mVmdbServerPort;
         }
         set
         {
            mVmdbServerPort = value;
         }
      }

      public string ExpectedClientVersion
      {
         get
         {
            return mVersion;
         }
         set
         {
            mVersion = value;
         }
      }

      [System.Xml.Serialization.XmlIgnore]
      public Version ExpectedClientPatchVersion
      {
         get
         {
            return mPatchVersion;
         }
         set
         {
            mPatchVersion = value;
         }
      }

      /// <summary>
      /// String form of ExpectedClientPatchVersion, which is XmlIgnore'd. The setter skips null,
      /// empty and unparsable text and keeps the previous value; for example "abc" is swallowed and
      /// "3.5.1" parses.
      /// </summary>
      public string ClientPatchVersion
      {
         get
         {
            if (mPatchVersion != null)
               return mPatchVersion.ToString();
            else
               return String.Empty;
         }
         set
         {
            try
            {
               if (!String.IsNullOrEmpty(value))
                  mPatchVersion = new Version(value);
            }
            catch
            {
            }
         }
      }

      public string ApiVersion
      {
         get
         {
            return mApiVersion;
         }

         set
         {
            mApiVersion = value;
         }
      }

      public string URL
      {
         get
         {
            return _url;
         }
         set
         {
            _url = TrimServiceUrl(value);
         }
      }

      public bool Loaded
      {
         get
         {
            return _loaded;
         }
         set
         {
            _loaded = value;
         }
      }

      /// <summary>
      /// Only the exact values "1" or "2" count; "2.0" does not.
      /// </summary>
      public bool IsLegacyClient
      {
         get
         {
            return this.ExpectedClientVersion == "1" || this.ExpectedClientVersion == "2";
         }
      }

      /// <summary>
      /// Prefix match: ApiVersion "2.5.1" or client version "3.0" both qualify. Null values are
      /// treated as empty and do not match.
      /// </summary>
      public bool IsVI3Client
      {
         get
         {
            return (this.ApiVersion ?? String.Empty).StartsWith(API_VERSION_25, StringComparison.OrdinalIgnoreCase)
               || (this.ExpectedClientVersion ?? String.Empty).StartsWith(CLIENT_VERSION_25, StringComparison.OrdinalIgnoreCase);
         }
      }

      #endregion

      /// <summary>
      /// Converts string to valid version. If the version number is not in the right format
      /// adds zeros to the end of the version.
      /// </summary>
      /// <param name="str">Version string. For example : "3.5", "3"</param>
      /// <returns>Version</returns>
      public static Version ToVersion(string str)
      {
         // Pads with ".0" until there are two dots, e.g. "3" becomes "3.0.0" and "3.5" becomes
         // "3.5.0". A string that already has two or more dots is passed to Version unchanged.
         int numDots = 0;
         for (int i = 0 ; i < str.Length ; i++)
            if (str[i] == '.')
               numDots ++;

         StringBuilder strbld = new StringBuilder(str);

         // Should be a minimum of two dots in this string
         for (;numDots < 2; numDots++)
            strbld.Append(".0");

         return new Version(strbld.ToString());
      }

      public void ParseXml(int timeoutSecs)
      {
         var uriBuilder = new UriBuilder(_url);
         uriBuilder.Path = "/client/clients.xml";
         string reqURL = uriBuilder.Uri.ToString();
         string downloadedData = VirtualInfrastructure.Utils.WebQuery.Request(reqURL, timeoutSecs);

         XmlDocument xmlDoc = new XmlDocument();
         // With no resolver, external DTDs and entities are not fetched while the downloaded text
         // is loaded.
         xmlDoc.XmlResolver = null;
         xmlDoc.InnerXml = downloadedData;

         string exactVersion = null;
         // Get the root element
         XmlElement xmlElement = xmlDoc.DocumentElement;
         // Only the first clientConnection element is read; the break below stops the scan. Tags
         // that are absent leave earlier field values untouched.
         foreach (XmlNode node in xmlElement.ChildNodes)
         {
            if (node.Name == "clientConnection")
            {
               foreach (XmlNode child in node.ChildNodes)
               {
                  if (child.InnerText != null)
                  {
                     // A child that throws is logged and skipped, and the remaining children are
                     // still processed.
                     try
                     {
                        if (child.Name == "authdPort")
                        {
                           int parsedNumber;
                           // Text that does not parse leaves parsedNumber at 0, and that 0 is
                           // stored.
                           Int32.TryParse(child.InnerText, out parsedNumber);
                           mVmdbServerPort = parsedNumber;
                        }
                        else if (child.Name == "version")
                        {
                           mVersion = child.InnerText.Trim();
                           if (mVersion.Contains("."))
                           {
                              Diagnostics.Unknown.Assert(false, "Version tag should be an int to be compatible with VIC 2.0.0");
                           }
                        }
                        else if (child.Name == "exactVersion")
                        {
                           exactVersion = child.InnerText.Trim();
                        }
                        else if (child.Name == "patchVersion")
                        {
                           mPatchVersion = ToVersion(child.InnerText);
                        }
                        else if (child.Name == "apiVersion")
                        {
                           mApiVersion = child.InnerText;
                        }
                        else if (child.Name == "downloadUrl")
                        {
                           mUpgradeUrl = child.InnerText.Replace("*", mHostName);
                        }
                     }
                     catch (Exception exc)
                     {
                        string errorMsg = string.Format("Error parsing clients.XML argument '{0}' with value '{1}', ignoring.", child.Name, child.InnerText);
                        VirtualInfrastructure.Utils.Log.Trace(errorMsg, exc);
                     }
                  }
               }
               break;
            }
         }

         // exactVersion overrides version whatever order the two tags appear in.
         if (exactVersion != null)
            mVersion = exactVersion; // Prefer the exact version

         // Reached only if the download and XML load did not throw, so Loaded stays false after a
         // failed fetch.
         _loaded = true;
      }


      private void Validate()
      {
         if (!_loaded)
            throw new InvalidOperationException("ParseXml must be called first.");
      }
 
      /// <summary>
      /// One serializer shared by Save and FetchIfClientsXmlExists.
      /// </summary>
      private static TypedXmlSerializer<ClientsXml> _serializer = new TypedXmlSerializer<ClientsXml>();

      public void Save()
      {
         var xmlString = _serializer.Serialize(this);
         if (!string.IsNullOrEmpty(xmlString))
         {
            using (var sk = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
            {
               // The value name is the trimmed URL, matching the key that FetchIfClientsXmlExists
               // looks up.
               sk.SetValue(TrimServiceUrl(_url), xmlString);
            }
         }
      }
        
      /// <summary>
      /// Static cache keyed by trimmed service URL, guarded by locking on itself. Entries are never
      /// removed, and Save does not update it.
      /// </summary>
      private static readonly Dictionary<string, ClientsXml> _cache = new Dictionary<string, ClientsXml>();

      /// <summary>
      /// Returns null for an empty URL or when no non-empty registry value exists. The registry
      /// read runs outside the lock, so concurrent callers may each deserialize before one result
      /// is stored.
      /// </summary>
      public static ClientsXml FetchIfClientsXmlExists(string serviceUrl)
      {
         if (string.IsNullOrEmpty(serviceUrl)) { return null; }
         serviceUrl = TrimServiceUrl(serviceUrl);
         ClientsXml cachedXmlDoc = null;
         lock (_cache)
         {
            if (_cache.TryGetValue(serviceUrl, out cachedXmlDoc))
            {
               return cachedXmlDoc;
            }
         }

         string xmlString = null;
         using (var sk = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
         {
            if (sk != null)
            {
               xmlString = sk.GetValue(serviceUrl) as string;
            }
         }

         if (!string.IsNullOrEmpty(xmlString))
         {
            cachedXmlDoc = _serializer.Deserialize(xmlString);
         }

         if(cachedXmlDoc != null)
         {
            lock(_cache)
            {
               _cache[serviceUrl] = cachedXmlDoc;
            }
         }

         return cachedXmlDoc;
      }

      public static string TrimServiceUrl(string serviceUrl)
      {
         return TrimServiceUri(new Uri(serviceUrl));
      }

      public static string TrimServiceUri(Uri uri)
      {
         return string.Format(@"{0}://{1}:{2}", uri.Scheme, uri.Host, uri.Port);
      }
      
      public static int CompareServicesStrangely(string service1, string service2)
      {
         return ClientDllScanner.CompareService(service1, service2);
      }
   }
}
