/*
 * Loads localized message catalogs for a connected service and answers key lookups from their
 * merged entries. Assigning Service runs Init once the service content exists. Init derives the
 * locale, base URL and a per-API-version cache folder, resets the resolver, then either subscribes
 * to the server LocalizationManager's catalog property (remote) or scans installed folders
 * (local). Process picks the locale, maps each matching catalog to a file, and loads new ones on a
 * thread-pool worker, downloading missing files first. _managerReady is a one-shot gate that
 * WaitForLoad blocks on until SignalReady fires. _updateLock guards the loaded-file set and
 * catalog list shared by update callbacks and loader threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Threading;
using Vmomi;
using VmomiSupport;
using VirtualInfrastructure.Utils;
using static Vmomi.Core.PropertyCollector;
using static Vmomi.LocalizationManager;

namespace VirtualInfrastructure.Localization
{
   internal class CatalogManagerImpl : CatalogManagerInternal, CatalogManager2
   {
      // [Catalog folder]/{Language}/{Component}_xx.vmsg
      private const string CATALOG_FOLDER = @"EvteTo\vpx";

      // [Locale]/{Component}_xx.vmsg
      private const string DEFAULT_LOCALE = "en";

      /// <summary>
      /// Per-user local application data root; the catalog cache lives under APP_DATA combined with
      /// CATALOG_FOLDER.
      /// </summary>
      static readonly string APP_DATA =
         Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

      /// <summary>
      /// Remote means the service exposes a LocalizationManager and catalogs are fetched by URI.
      /// Local means CatalogUri is already a file path on disk.
      /// </summary>
      enum CacheSource { Remote, Local };

      CacheSource _cacheSource;

      /// <summary>
      /// Paths of catalog files already merged into the resolver, so a file is merged only once
      /// until ResetInternalCache clears the set.
      /// </summary>
      Set<String> _loadedCatalogs = new Set<string>();
      VmomiSupport.Service _service;
      string _locale;
      /// <summary>
      /// Connection URL with its last path segment removed; each remote CatalogUri is appended to
      /// it to form a download address.
      /// </summary>
      string _baseUrl;
      string _catalogFolderPath;

      /// <summary>
      /// Created on first Process and appended with every catalog queued for loading, under
      /// _updateLock.
      /// </summary>
      LocalizationManager.MessageCatalogArray _messageCatalogList;

      MessageResolver _messageResolver;
      /// <summary>
      /// Starts unsignaled. SignalReady swaps it for null, so the gate opens only once.
      /// </summary>
      ManualResetEvent _managerReady = new ManualResetEvent(false);
      object _updateLock = new Object();

      #region IDisposable Members

      bool _disposed = false;

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      private void Dispose(bool disposing)
      {
         if (!_disposed)
         {
            try
            {
               // Unregisters the OnUpdate callback added by CreateCatalogFilter so server updates
               // stop reaching this manager. A failure is only traced, and the instance is still
               // marked disposed.
               if (disposing && _service != null)
                  _service.UpdatesManager.RemoveAssociatedFilters(OnUpdate);
            }
            catch (Exception e)
            {
               Log.Trace(e);
            }
            _disposed = true;
         }
      }
      #endregion

      #region Public Interface
      public VmomiSupport.Service Service 
      {
         get {return _service;}
         set
         {
            if (value == null)
               throw new ArgumentNullException("Service");

            _service = value;
            // Init, and with it any signal from these load paths, runs only when
            // ServiceInstanceContent is already present at assignment time.
            if (_service.ServiceInstanceContent != null)
               Init();
         }
      }


      /// <summary>
      /// Before Init builds a resolver, or for an unknown key, the result is a marker string: key
      /// "a.b" gives "XXX a.b not found XXX".
      /// </summary>
      public string LocalizedMessageFor(string key,
            Vmomi.KeyAnyValueArray arg)
      {
         if (_messageResolver != null)
         {
            string out_string = _messageResolver.LocalizedMessageFor(key, arg);
            if (out_string != null)
               return out_string;
         }

         return "XXX " + key + " not found XXX";
      }

      public bool HasKey(string key)
      {
         // False before Init, because no resolver exists yet.
         return (_messageResolver != null && _messageResolver.HasKey(key));
      }

      public void WaitForLoad()
      {
         // The field is read once into a local because SignalReady may null it concurrently. Once
         // it is null, the call returns at once. Logging goes through _service, so Service must
         // have been set.
         ManualResetEvent managerReady = _managerReady;
         if (managerReady != null)
         {
            _service.Log.Trace("Waiting Catalog Manager to load ...",
                               Log.TraceType.Localization);
            managerReady.WaitOne();
         }
      }
      

      #endregion

      /// <summary>
      /// Updates the internal caches
      /// </summary>
      void ResetInternalCache()
      {
         // A new empty synchronized map behind a new resolver. Clearing the loaded set lets every
         // catalog file load again into this fresh cache.
         SyncMap<string, CatalogEntry> mergedCatalog =
            new SyncMap<string, CatalogEntry>();

         _messageResolver = new MessageResolver(mergedCatalog);
         _loadedCatalogs.Clear();
      }

      void Init()
      {
         try
         {
            // Checking if we are connected to remote or local vpx.
            LocalizationManager lm =
               _service.ServiceInstanceContent.LocalizationManager;
            // The presence of a LocalizationManager on the service content is the only test for
            // remote versus local.
            _cacheSource = (lm != null) ? CacheSource.Remote : CacheSource.Local;

            _locale = _service.ConnectionInfo.Locale;
            string url = _service.ConnectionInfo.Url.ToString();
            // For a URL ending in "/sdk", the base is everything before that final slash. With no
            // slash at all, the whole URL is used.
            int last = url.LastIndexOf("/");
            if (last != -1)
            {
               _baseUrl = url.Substring(0, last);
            }
            else
            {
               _baseUrl = url;
            }

            AboutInfo about = _service.ServiceInstanceContent.About;
            _catalogFolderPath = Path.Combine(APP_DATA, CATALOG_FOLDER);
            // The final folder is APP_DATA\EvteTo\vpx\catalog\{ApiType}\{Version}, so servers with
            // different API types or versions keep separate cached files.
            _catalogFolderPath = Path.Combine(_catalogFolderPath,
               string.Format(@"catalog\{0}\{1}", about.ApiType, about.Version));

            ResetInternalCache();

            MessageCatalogArray messageCatalogArray = null;

            if (_cacheSource == CacheSource.Remote)
            {
               // Nothing is processed here. Catalogs arrive later through OnUpdate, and readiness
               // is signaled by Process or by a failure inside CreateCatalogFilter.
               CreateCatalogFilter();
            }
            else if (_cacheSource == CacheSource.Local)
            {
               LocalLocalizationManager llm = new LocalLocalizationManager();
               // The local scan is synchronous. An empty array still goes through Process, which
               // signals ready because nothing needs loading.
               messageCatalogArray = llm.GetCatalog();
            }

            if (messageCatalogArray != null)
            {
               Process(messageCatalogArray);
            }
         }
         catch (Exception e)
         {
            Log.Trace(e);
            // Any failure during Init opens the gate so WaitForLoad callers are not left blocked.
            SignalReady();
         }
      }

      private void SignalReady()
      {
         // Exchange hands the event to exactly one caller, which sets it. Every later call sees
         // null and does nothing, and later Process runs no longer block waiters.
         ManualResetEvent managerReady = Interlocked.Exchange(ref _managerReady, null);
         if (managerReady != null)
            managerReady.Set();
      }
      
      /// <returns> true if catalogs were found </returns>
      bool Process(MessageCatalogArray catalogs)
      {
         // A null array asserts and returns without signaling readiness.
         if (catalogs == null)
         {
            _service.VIDebug.Assert(false, "Catalogs are null.");
            return false;
         }

         Profiler p = new Profiler("CatalogManger");
         p.StartTiming();

         Log.Trace(string.Format("MessageCatalogs found: {0}", catalogs.Count));

         var catalogsToLoad =
            new List<KeyValuePair<MessageCatalog, string>>();

         try
         {
            // BLOCK1: Start of block1
            string locale = DEFAULT_LOCALE;
            // Uses the client's own locale only if at least one catalog matches it, and otherwise
            // falls back to "en". For example, client "en-IE" with catalogs "en" and "de": "en"
            // matches through the parent culture, so locale becomes "en-IE", and the next loop
            // selects the "en" catalogs.
            foreach (MessageCatalog catalog in catalogs)
            {
               if (HasSameLocale(_locale, catalog.Locale))
               {
                  locale = _locale;
                  break;
               }
            }

            if (_messageCatalogList == null)
            {
               _messageCatalogList = new MessageCatalogArray();
            }
            // End of block1

            // BLOCK2: Start of block2
            string localCatalog;
            foreach (MessageCatalog catalog in catalogs)
            {
               if (HasSameLocale(locale, catalog.Locale))
               {
                  // Catalogs with no usable hash or date, or whose path would leave the cache
                  // folder, map to null and are skipped.
                  if (null != (localCatalog = LocalCatalogFor(catalog)))
                  {
                     lock (_updateLock)
                     {
                        // This checks files already merged, not files already queued, so
                        // overlapping Process calls can queue the same file twice. LoadCatalog
                        // checks the set again under the same lock.
                        if (!_loadedCatalogs.Contains(localCatalog))
                        {
                           catalogsToLoad.Add(new KeyValuePair<MessageCatalog, string>(catalog, localCatalog));
                           _messageCatalogList.Append(catalog);
                        }
                     }
                  }
               }
            }
            // End of block2
         }
         catch (Exception e) 
         {
            Log.Trace(e);
         }

         // Also reached when every matching catalog is already loaded. Readiness is signaled
         // immediately in that case.
         if (catalogsToLoad.Count == 0)
         {
            // Done
            SignalReady();
         
            return false;
         }

         // Loading runs off the caller's thread. An exception stops the remaining catalogs in this
         // batch, but readiness is still signaled afterwards.
         ThreadPool.QueueUserWorkItem((obj) =>
         {
            try
            {
               // Load all localized catalogs here
               foreach (var pair in catalogsToLoad)
               {
                  LoadCatalog(pair.Key, pair.Value);
               }
               p.StopTiming("CatalogManager " + _service);
            }
            catch (Exception e)
            {
               Log.Trace(e);
            }

            // Done
            SignalReady();
         }, null);

         // True means loads were queued, not that they finished; use WaitForLoad for completion.
         return true;
      }


      void LoadCatalog(MessageCatalog catalog, string fileName)
      {
         // The whole load, including any download and parse, runs under _updateLock, so loads from
         // separate workers run one after another.
         lock (_updateLock)
         {
            Log.Trace(string.Format("Loading catalog '{0}' from {1}",
               catalog.CatalogUri, fileName));

            if(_loadedCatalogs.Contains(fileName))
            {
               _service.Log.Trace(Log.TraceType.Internal, "CatMgr",
                  "Catalog already loaded, skipping: {0}", fileName);
               return;
            }

            // File was not cached
            bool fileExists = File.Exists(fileName);
            if (!fileExists)
            {
               DownloadCatalog(catalog, fileName);
               fileExists = File.Exists(fileName);
            }

            // Load the catalog into the cache                                          
            if (fileExists)
            {
               Map<string, CatalogEntry> loadedCatalog
                  = CatalogFileParser.LoadFile(fileName);

               // Marked loaded even when parsing returns null, so the same file is not retried
               // until ResetInternalCache runs.
               _loadedCatalogs.Add(fileName);

               if (_messageResolver != null && loadedCatalog != null)
               {
                  _messageResolver.MergeCatalog(loadedCatalog);
               }
               else
               {
                  Log.Trace("Error adding new catalogs for file " + fileName);
               }
            }
         }
      }


      void CreateCatalogFilter()
      {
         LocalizationManager lm =
             _service.ServiceInstanceContent.LocalizationManager;

         // Local mode or a missing manager registers nothing, and readiness is then left to other
         // paths.
         if (_cacheSource == CacheSource.Local || lm == null)
             return;

         FilterSpec filterSpec = FilterSpec.NewInstance();
         ObjectSpec os = ObjectSpec.NewInstance();
         os.Obj = lm;
         filterSpec.ObjectSet.Append(os);
         // Watches only the catalog property of the LocalizationManager object.
         filterSpec.PropSet = PropertyCollectorOps.ToPropSpecs(
            VmomiSupport.MetaTypes.Vmomi.LocalizationManager.PropertyPath.Catalog);

         try
         {
            // Changes to the property are delivered to OnUpdate. If registration fails, the gate
            // is opened so waiters are released.
            _service.UpdatesManager.CreateFilter(null, filterSpec, false, OnUpdate);
         }
         catch (Exception e)
         {
            Log.Trace(e);
            SignalReady();
         }
      }

      void OnUpdate(FilterUpdateArray fUpdates)
      {
         foreach (FilterUpdate fu in fUpdates)
         {
            ObjectUpdateArray ous = fu.ObjectSet;
            foreach (ObjectUpdate ou in ous)
            {
               // Leave updates, where the object drops out of the filter, carry nothing to load.
               // All other kinds pass their change sets on.
               if (ou.Kind_ != ObjectUpdate.Kind.Leave)
                  ProcessChanges(ou.ChangeSet);
            }
         }
      }

      void ProcessChanges(ChangeArray changeSet)
      {
         foreach (Change change in changeSet)
         {
            // Only non-null values of the catalog property reach Process. Updates can add catalogs
            // but never remove entries already merged.
            if(change.Val == null)
               continue;

            if(change.Name != VmomiSupport.MetaTypes.Vmomi.LocalizationManager.PropertyPath.Catalog)
               continue;

            var catalog = change.Val as MessageCatalogArray;
            if(catalog != null)
               Process(catalog);
         }
      }

      // compare locale from client (en-ie) and catalog(en)
      // see http://msdn.microsoft.com/msdnmag/issues/05/10/CultureInfo
      bool HasSameLocale(string clientLocale, string catalogLocale)
      {
         // Empty or null on either side never matches.
         if (string.IsNullOrEmpty(clientLocale) || string.IsNullOrEmpty(catalogLocale))
            return false;

         // Compare this.Locale to locale (compare lower case)
         string epicLocale = clientLocale.Replace('-', '_');

         // Simplest test
         if (epicLocale.Equals(catalogLocale, StringComparison.OrdinalIgnoreCase))
            return true;

         try 
         {
            // For "en-IE" the parent culture is "en", whose two-letter name equals catalog "en". A
            // neutral client such as "en" has the invariant culture as parent, which is excluded.
            CultureInfo ci = new CultureInfo(clientLocale.Replace('_', '-'));
            CultureInfo parent = ci.Parent;

            // Discard the invariant culture, as it will never match, I am sure here       
            if (parent != null &&
               !parent.Equals(CultureInfo.InvariantCulture) &&
               parent.TwoLetterISOLanguageName.Equals(catalogLocale,
               StringComparison.OrdinalIgnoreCase))
            {
               return true;
            }
         } catch(Exception e)
         {
            Log.Trace("Error loading client locale, ignoring", e);
            // This exception solves an obscure exception thrown
            // while trying to initialize the CultureInfo class,
            // may come from CLI's CompareStringW function
            int pos = clientLocale.IndexOf('_');
            if(pos != -1)
            {
               string language = clientLocale.Substring(0, pos);

               if (language.Equals(catalogLocale, StringComparison.OrdinalIgnoreCase))
                  return true;
            }
         }
         return false;
      }

      void DownloadCatalog(MessageCatalog catalog, string fileName)
      {
         if (catalog == null || fileName == null)
            return;

         // The interned, lower-cased path serves as a process-wide lock object, so all downloads
         // of the same path, in any letter case, share one monitor.
         string lockKey = string.Intern(fileName.ToLowerInvariant());
         lock (lockKey)
         {
            try
            {
               // An existing file is deleted and fetched again. Otherwise the parent folders are
               // created first.
               if (File.Exists(fileName))
                  File.Delete(fileName);
               else
                  MakeDirs(fileName);

               _service.VIDebug.Assert(_cacheSource == CacheSource.Remote);
               // Remote catalog URIs are relative to the server, so the base URL is prepended.
               String uri = _baseUrl + catalog.CatalogUri;
               
               // We may be here because deleted the file above.
               if (!File.Exists(fileName))
               {
                  WebQuery.DownloadFile(uri, fileName, null, null);
               }
            }
            catch (Exception e)
            {
               // Removes any partial file, so LoadCatalog's existence check fails and nothing
               // truncated gets parsed.
               _service.Log.Trace(e);
               if (File.Exists(fileName))
                  File.Delete(fileName);
            }
         }
      }

      #region Caching

      string LocalCatalogFor(MessageCatalog catalog)
      {
         if(_cacheSource == CacheSource.Remote)
         {
            string locale = catalog.Locale;
            string md5 = catalog.Md5sum;
            DateTime? modDate = catalog.LastModified;
            string catalogName = catalog.CatalogName;
            string moduleName = catalog.ModuleName;

            if (string.IsNullOrEmpty(md5))
            {
               if (modDate == null)
               {
                  string catalogUri = _baseUrl + catalog.CatalogUri;
                  VirtualInfrastructure.Utils.Diagnostics.Unknown.Assert(false,
                     string.Format("No LastModified or Md5sum for '{0}'", catalogUri));
                  return null;
               }
               // Without an md5, a tag is built from the LastModified ticks in hex. For example,
               // ticks 255 give "SUDOHASH_FF". A new timestamp therefore means a new file name.
               md5 = "SUDOHASH_" + ((DateTime)modDate).Ticks.ToString("X");
            }
            if (string.IsNullOrEmpty(moduleName))
            {
               moduleName = "vim";
            }

            // Cache layout is locale\module\name_hash.vmsg, relative to the per-version folder.
            string relativeFilePath 
               = locale + @"\" + moduleName + @"\" + catalogName + "_" + md5 + ".vmsg";

            string filePath = Path.Combine(_catalogFolderPath, relativeFilePath);
            // Path.Combine and GetFullPath resolve rooted parts and ".." in the locale, module or
            // name values. Both checks keep the result inside the per-version folder, and that
            // folder inside the app-data catalog root.
            if (!IsUnderFolder(_catalogFolderPath, Path.Combine(APP_DATA, CATALOG_FOLDER)) ||
                !IsUnderFolder(filePath, _catalogFolderPath))
            {
               Log.Trace(string.Format("Catalog path '{0}' is outside the catalog folder, skipping",
                  filePath));
               return null;
            }

            return filePath;
         }
         else
         {
            // In local mode, CatalogUri already holds the full file path set by
            // LocalLocalizationManager.
            return catalog.CatalogUri;
         }
      }
      #endregion


      static bool IsUnderFolder(string path, string folder)
      {
         // The trailing separator stops sibling prefixes from matching: folder "...\catalog" does
         // not contain "...\catalog2\x".
         string fullFolder = Path.GetFullPath(folder).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
         string fullPath = Path.GetFullPath(path);
         return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
      }

      static bool MakeDirs(string sPath)
      {
         if (sPath.EndsWith(@"\"))
         {
            sPath = sPath + @"\";
         }

         try
         {
            String subpath;
            // Creates each prefix ending just before a backslash, so the last segment, the file
            // name, is never created as a folder. For "C:\a\b\f.vmsg" the prefixes checked are
            // "C:", "C:\a" and "C:\a\b".
            for (int i = sPath.IndexOf(@"\"); i > 0; i = sPath.IndexOf(@"\", i + 1))
            {
               subpath = sPath.Substring(0, i);
               if (!Directory.Exists(subpath))
               {
                  Directory.CreateDirectory(subpath);
               }
            }
         }
         catch (Exception)
         {
            // Any failure is reported only through the return value.
            return false;
         }
         return true;
      }

   }
}
