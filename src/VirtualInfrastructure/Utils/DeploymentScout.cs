using System;
using System.Security.Policy;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Globalization;

namespace VirtualInfrastructure.Utils {
   /// <summary>
   /// The DeploymentScout class provides help locating VIC assemblies and sharable assemblies.
   /// It does so by walking the folder structure and inspecting assemblies mannifests via temporary 
   /// application domain. Data from the inspection is cached in the windows registry. 
   /// </summary>
   public static class DeploymentScout {
      /// <summary>
      /// Check mode
      /// </summary>
      public enum InitMode {
         /// <summary>
         /// Check cache and scan unmatching file system entries
         /// </summary>
         Normal,
         /// <summary>
         /// Read and assume cache is valid
         /// </summary>
         NoRecheck,
         /// <summary>
         /// Ignore cache and recheck contents
         /// </summary>
         Recreate,
      }
      private const string VicDeploymentKey = @"Software\EvteTo\Virtual Infrastructure Client\Deployment";

      private const string CLIENT_VERSION_ATTRIBUTE = "ServerSpecificClientVersion";
      private const string PATCH_VERSION_ATTRIBUTE = "ServerSpecificPatchVersion";
      private const string VIM_VERSION_ATTRIBUTE = "VimAssemblyVersionAttribute";

      private const string PLUGINS_DIR = "Plugins";
      private const string CLIENT_NAME = "VIClient.dll";
      private const string VI_NAME = "VI.dll";
      private const string SHARED_NAME = "VI.Utils.dll";
      private static readonly string[] VERSIONED_UNITS = new string[] {
          "VIClient.DLL",
          "VI.DLL"
      };
      private static readonly string[] SHARED_UNITS = new string[] {
         "VI.Utils.dll",
         "VimVmomi.dll",
         "VimUiFramework.dll",
         "VIPlugins2.dll"
      };

      /// <summary>
      /// Assigned only from the thread-pool work item in InitInternal and read by callers after
      /// _initDone is signalled; volatile makes the new list visible across threads.
      /// </summary>
      private static volatile List<UnitMetadata> _units;

      /// <summary>
      /// Initialize metadata cache. Reads and if necessary rebuilds it.
      /// All members rely on initalized state and may block until the significant amount
      /// of inspection is done.
      /// </summary>
      /// <param name="mode">how the cache should be treated: checked for validity, read as is or recreated.</param>
      public static void Init(InitMode mode) {
         // Waits for any running initialization to finish, then resets the event so EnsureInited
         // and other callers block until the new background pass calls Set.
         _initDone.WaitOne();
         _initDone.Reset();
         // Cleared before the rebuild so nothing reads the old list while the pool work item runs.
         _units = null;
         InitInternal(mode);
      }

      public static string BaseDeploymentDir {
         get {
            return Path.GetDirectoryName(Application.StartupPath);
         }
      }

      public static string GetClientAssemblyPath(ClientsXml clientInfo) {
         if (clientInfo == null) {
            return string.Empty;
         }
         var version = ToVersionSafe(clientInfo.ExpectedClientVersion);
         var patchVersion = ToVersionSafe(clientInfo.ClientPatchVersion);

         // the first unit matching the clientInfo version and at least the last known patch level
         EnsureInited();
         foreach (var unit in _units) {
            // Only front-end entries with both versions count. The client version must be equal,
            // and the patch version only has to be at least the expected one; the first entry in
            // registry order that fits wins.
            if (unit.ClientVersion != null && unit.PatchVersion != null && 
                string.Equals(Path.GetFileName(unit.RelativePath), CLIENT_NAME, StringComparison.OrdinalIgnoreCase) &&
                unit.ClientVersion == version) {
               // A missing or unreadable expected patch version accepts any patch level.
               if (patchVersion == null || unit.PatchVersion >= patchVersion) {
                  return Path.Combine(BaseDeploymentDir, unit.RelativePath);
               }
            }
         }
         return string.Empty;
      }



      /// <summary>
      /// Picks the client info with the highest expected client version and, among equal versions,
      /// the highest patch version. Missing or invalid versions count as 0.0.0.0.
      /// </summary>
      /// <param name="clientInfos">client info structures to choose from</param>
      /// <returns><code>null</code>, if the sequence is empty; otherwise the newest client info.</returns>
      public static ClientsXml GetNewestClient(IEnumerable<ClientsXml> clientInfos) {
         ClientsXml best = null;
         Version bestVer = null, bestPatchVer = null;
         foreach (var clientInfo in clientInfos) {
            var version = ToVersionSafe(clientInfo.ExpectedClientVersion) ?? new Version(0, 0, 0, 0);
            var patchVersion = ToVersionSafe(clientInfo.ClientPatchVersion) ?? new Version(0, 0, 0, 0);
            // The first element is always taken. After that a later element replaces it only when
            // strictly newer, so the earliest of equal entries is kept. For example, 5.0 patch 2
            // beats 5.0 patch 1, and 5.1 patch 0 beats both.
            if (best == null || version > bestVer || (version == bestVer && patchVersion > bestPatchVer)) {
               best = clientInfo;
               bestVer = version;
               bestPatchVer = patchVersion;
            }
         }
         return best;
      }

      /// <summary>
      /// Find VI assembly. The correspondent VIC front-end is located first and then its
      /// directory is checked for VI.dll.
      /// </summary>
      /// <param name="clientInfo">client info structure, indicating both expected version and current path</param>
      /// <returns><code>null</code>, if no correspondent VIC front-end found or no VI assembly; otherwise path to the VI assembly.</returns>
      public static string GetVIAssemblyPath(ClientsXml clientInfo) {
         // An empty string means no matching front-end was found. Otherwise VI.dll must sit in the
         // same folder.
         var path = GetClientAssemblyPath(clientInfo);//implies Init()
         if (path.Length == 0) {
            return null;
         }
         var toReturn = Path.Combine(Path.GetDirectoryName(path), VI_NAME);
         if (!File.Exists(toReturn)) {
            return null;
         }
         return toReturn;
      }

      /// <summary>
      /// Find shared assemblies folder.
      /// </summary>
      /// <param name="clientInfo">client info structure, indicating the expected version</param>
      /// <returns><code>null</code>, if not found; otherwise full path to the shared assemblies folder</returns>
      public static string GetSharedAssemblyPath(ClientsXml clientInfo) {
         if (clientInfo == null) {
            return null;
         }

         // find all shared folders for the given VIM major version and sort those, preferring those that
         // are not under Plugins and pick the first one
         EnsureInited();
         var version = ToVersionSafe(clientInfo.ExpectedClientVersion);
         if (version == null) {
            return null;
         }
         List<UnitMetadata> matchedUnits = new List<UnitMetadata>();
         foreach (var unit in _units) {
            // Only the major version has to match. For example, an expected 4.1 accepts shared
            // folders stamped 4.0 or 4.1.
            if (unit.VimVersion != null && unit.VimVersion.Major == version.Major &&
                String.Equals(Path.GetFileName(unit.RelativePath), SHARED_NAME, StringComparison.OrdinalIgnoreCase)) {
               matchedUnits.Add(unit);
            }
         }
         if (matchedUnits.Count > 0) {
            // Sorts highest VIM version first. On equal versions, false sorts before true, so
            // folders outside Plugins come before folders under Plugins.
            matchedUnits.Sort((x, y) => {
               if (x.VimVersion == y.VimVersion) {
                  bool xInPlugins = x.RelativePath.StartsWith(PLUGINS_DIR, StringComparison.OrdinalIgnoreCase);
                  bool yInPlugins = y.RelativePath.StartsWith(PLUGINS_DIR, StringComparison.OrdinalIgnoreCase);
                  return xInPlugins.CompareTo(yInPlugins);
               } else {
                  return -x.VimVersion.CompareTo(y.VimVersion);
               }
            });
            return Path.GetDirectoryName(Path.Combine(BaseDeploymentDir, matchedUnits[0].RelativePath));
         }
         return null;
      }


      /// <summary>
      /// Starts signalled so the first WaitOne in Init or EnsureInited does not block. It is reset
      /// while a scan runs and set when _units has been assigned.
      /// </summary>
      private static ManualResetEvent _initDone = new ManualResetEvent(true);

      //not throwing exceptions - only returns null if not valid
      private static Version ToVersionSafe(string verString) {
         if (string.IsNullOrEmpty(verString)) {
            return null;
         }
         // For example, "4" becomes "4.0", because Version needs at least two parts.
         if (verString.IndexOf('.') < 0) {//System.Version requires at least Major.Minor
            verString += ".0";
         }
        
         Version toReturn = null;
         try {
            toReturn = new Version(verString);
            //Version.Build and Revision are -1 by default
            var build = toReturn.Build != -1 ? toReturn.Build : 0;
            var revision = toReturn.Revision != -1 ? toReturn.Revision : 0;
            toReturn = new Version(toReturn.Major, toReturn.Minor, build, revision);
         } catch {
         }
         return toReturn;
      }

      #region inner ugly Init internals
      //handle missing init gracefully
      private static void EnsureInited() {
         // Blocks while a scan is running. If no scan ever ran, _units is null and a Normal scan
         // is started here, then waited for, so every public lookup sees a filled list.
         _initDone.WaitOne();
         if (_units == null) {
            _initDone.Reset();
            InitInternal(InitMode.Normal);
            _initDone.WaitOne();
         }
         Debug.Assert(_units != null);
      }

      /// <summary>
      /// Returns right away and does its work on a pool thread. Callers synchronize through
      /// _initDone, which is set only after _units is assigned.
      /// </summary>
      private static void InitInternal(InitMode mode) {
         ThreadPool.QueueUserWorkItem(delegate {
            if (mode == InitMode.Recreate) {
               // Recreate empties the cache first, so the Sync below sees no cached entries and
               // every file found is inspected again.
               UnitMetadata.Repository.DeleteAll();
            }
            // the cache machinery was found to be expensive so it was replaced by full registry
            // enumeration, having Reg cache will make the app unnaturally slow, so InitMode.NoRecheck
            // means read registry as is without recheck
            if (mode == InitMode.NoRecheck) {
               _units = UnitMetadata.Repository.ReadFromRegistry();
            } else {
               var dc = new DiscoveryCache();
               // Only the first name in each array is tracked. That is VIClient.DLL for the
               // front-end folders and VI.Utils.dll for the shared folders.
               dc.Sync(GetVICAssembliesFolders(), VERSIONED_UNITS[0]);
               dc.Sync(GetSharedAssembliesFolders(), SHARED_UNITS[0]);
               _units = dc.EndSync();
            }
            _initDone.Set();
         });
      }

      private static List<string> GetSharedAssembliesFolders() {
         var dirs = new List<string>();
         //all Bin and Plugins dirs are included, even when the shared assemblies
         //are under Plugins, they are still for the application only, never directly for
         //third party plugins, since GetClientAssemblyPath requires precise version match
         //so the versioned assemblies are never under Plugins.
         var sharedFiles = Directory.GetFiles(BaseDeploymentDir, SHARED_UNITS[0], SearchOption.AllDirectories);
         // A folder counts only when every SHARED_UNITS file is present, so partial copies are
         // skipped.
         foreach (var file in sharedFiles) {
            var dir = Path.GetDirectoryName(file);
            bool foundAll = true;
            foreach (var shareDLL in SHARED_UNITS) {
               if (!File.Exists(Path.Combine(dir, shareDLL))) {
                  foundAll = false;
                  break;
               }
            }
            if (foundAll) {
               dirs.Add(dir);
            }
         }
         return dirs;
      }

      private static List<string> GetVICAssembliesFolders() {
         List<string> dirs = new List<string>();
         foreach (var dir in Directory.GetDirectories(BaseDeploymentDir)) {
            // Only direct child folders of the base directory are taken, and the Plugins folder is
            // left out.
            if (!dir.EndsWith(PLUGINS_DIR, StringComparison.OrdinalIgnoreCase)) {
               dirs.Add(dir);
            }
         }
         return dirs;
      }

      //will compare metadata to registry and intelligently apply transactions to make them in sync.  Exposed as a class to implify cleanup
      class DiscoveryCache {
         private Dictionary<string, UnitMetadata> _lookUp;
         private readonly List<UnitMetadata> _upToDate;
         private readonly List<UnitMetadata> _toDelete = new List<UnitMetadata>();
         private readonly List<FileInfo> _toAdd = new List<FileInfo>();

         public DiscoveryCache() {
            var all = UnitMetadata.Repository.ReadFromRegistry();
            // Paths are compared without regard to case, because Windows paths ignore case. Two
            // registry keys that differ only in case would make Add throw.
            _lookUp = new Dictionary<string, UnitMetadata>(all.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var unit in all) {
               _lookUp.Add(unit.RelativePath, unit);
            }
            _upToDate = new List<UnitMetadata>(_lookUp.Count);
         }


         public void Sync(IEnumerable<string> dirsToLookIn, params string[] filesToLookFor) {
            // EndSync sets _lookUp to null, so a Sync after it does nothing.
            if (_lookUp == null) {
               return;
            }
            var basedir = BaseDeploymentDir;
            foreach (var dir in dirsToLookIn) {
               bool anyFileMissing = false;
               foreach (var fileToLookFor in filesToLookFor) {
                  var fullPath = Path.Combine(dir, fileToLookFor);
                  var fileInfo = new FileInfo(fullPath);
                  // Requires dir to lie under BaseDeploymentDir. The +1 drops the path separator,
                  // so the key matches UnitMetadata.RelativePath.
                  var relPath = fullPath.Substring(basedir.Length + 1);
                  UnitMetadata existing;
                  if (_lookUp.TryGetValue(relPath, out existing)) {
                     // Removed even when the file is missing, so that what is left in _lookUp at
                     // EndSync are only paths no folder named.
                     _lookUp.Remove(relPath);
                  }
                  //does not exist on disk
                  if (anyFileMissing || !fileInfo.Exists) {
                     if (existing != null) { 
                        //only remove if it does exist, no point in deleting thousands of nonexisting things every time
                        _toDelete.Add(existing);
                     }
                  } else {
                     //exists on disk
                     if (existing == null) {
                        //need to inspect
                        _toAdd.Add(fileInfo);
                     } else {
                        //problem if existing was not invalid, cache should not have save invalid entries
                        // The file found on disk is inspected again: the cached name can differ in
                        // case (Mono's registry keeps key names in lower case).
                        if (!existing.FileInfoMatches(fileInfo)) {
                           //need to recreate
                           _toAdd.Add(fileInfo);
                        } else if (!existing.IsValid) {
                           //this one is not an assembly or has no attributes
                           _toAdd.Add(fileInfo);
                        } else {
                           //no changes needed to this one
                           _upToDate.Add(existing);
                        }
                     }
                  }
               }
            }
         }

         public List<UnitMetadata> EndSync() {
            if (_lookUp != null) {
               List<UnitMetadata> newList = InspectNewAndModifiedEntries();
               //add new ones to Reg
               UnitMetadata.Repository.SaveToRegistry(newList);

               //remove deleted ones from registry
               _toDelete.AddRange(_lookUp.Values);
               UnitMetadata.Repository.DeleteFromRegistry(_toDelete);

               _lookUp = null;
            }
            return _upToDate;
         }

         private List<UnitMetadata> InspectNewAndModifiedEntries() {
            var toReturn = new List<UnitMetadata>();
            if (_toAdd.Count != 0) {
               // Assemblies are loaded in a separate domain so they can be unloaded afterwards;
               // loaded assemblies cannot be removed from the main domain.
               var agentDomain = AppDomain.CreateDomain("DeploymentScout");
               try {
                  var agent = (DiscoveryAgent)agentDomain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, typeof(DiscoveryAgent).FullName,
                     false, BindingFlags.Default, null, new object[] { BaseDeploymentDir }, null, null, (Evidence)null);
                  foreach (var fi in _toAdd) {
                     // One file that is not a loadable assembly makes LoadFile throw. That file
                     // is then recorded without versions and the inspection goes on; the domain
                     // is still unloaded by the finally block.
                     try {
                        toReturn.Add(agent.GetUnitMetadata(fi));
                     } catch (Exception e) when (e is BadImageFormatException || e is IOException) {
                        toReturn.Add(UnitMetadata.Create(BaseDeploymentDir, fi, null, null, null));
                     }
                  }
               } finally {
                  AppDomain.Unload(agentDomain);
               }
               _toAdd.Clear();
               _upToDate.AddRange(toReturn);
            }
            return toReturn;
         }

         private class DiscoveryAgent : MarshalByRefObject {
            private readonly string _baseDir;
            public DiscoveryAgent(string baseDir) {
               _baseDir = baseDir;
            }

            public UnitMetadata GetUnitMetadata(FileInfo fi) {
               var assembly = Assembly.LoadFile(fi.FullName);
               Version clientVersion = null, patchVersion = null, vimVersion = null;
               // CustomAttributeData reads the attribute's data without creating the attribute, so
               // the attribute types need not be resolved. Matching is by simple type name only.
               IList<CustomAttributeData> attrs = CustomAttributeData.GetCustomAttributes(assembly);
               foreach (var attr in attrs) {
                  switch (attr.Constructor.DeclaringType.Name) {
                     case CLIENT_VERSION_ATTRIBUTE:
                        clientVersion = ReadVersionSafe(attr);
                        break;
                     case PATCH_VERSION_ATTRIBUTE:
                        patchVersion = ReadVersionSafe(attr);
                        break;
                     case VIM_VERSION_ATTRIBUTE:
                        vimVersion = ReadVersionSafe(attr);
                        break;
                  }
               }
               return UnitMetadata.Create(_baseDir, fi, clientVersion, patchVersion, vimVersion);
            }

            private static Version ReadVersionSafe(CustomAttributeData attr) {
               if (attr.ConstructorArguments.Count == 1 && attr.ConstructorArguments[0].ArgumentType == typeof(string)) {
                  return ToVersionSafe((string)attr.ConstructorArguments[0].Value);
               }
               return null;
            }

            /// <summary>
            /// Returning null keeps the remote proxy alive for as long as the domain exists, so a
            /// long inspection cannot lose its lease.
            /// </summary>
            public override object InitializeLifetimeService() {
               return null;
            }
         }
      }
      #endregion
      #region UnitMetadata for inner use
      [Serializable]
      class UnitMetadata {
         public readonly string RelativePath;
         public readonly long Size;
         public readonly DateTime WriteTimeUTC;
         public readonly Version ClientVersion;
         public readonly Version PatchVersion;
         public readonly Version VimVersion;

         public bool FileInfoMatches(FileInfo fi) {
            // Size and last write time act as the change check; the file contents are not hashed.
            return fi.Length == Size && fi.LastWriteTimeUtc == WriteTimeUTC;
         }

         public static UnitMetadata Create(string baseDir, FileInfo fi, Version clientVer, Version patchVer, Version vimVersion) {
            return new UnitMetadata(fi.FullName.Substring(baseDir.Length + 1), fi.Length, fi.LastWriteTimeUtc, clientVer, patchVer, vimVersion);
         }

         public bool IsValid {
            get {
               // Entries with no version at all are still saved, so that files which are not
               // assemblies are not treated as new on each scan, but they are inspected again.
               return ClientVersion != null || PatchVersion != null || VimVersion != null;
            }
         }

         string RegKeyName {
            get {
               // The directory separator (a backslash on Windows) is replaced because it would
               // create nested keys in a registry subkey name. FromRegistryKey reverses this.
               return RelativePath.Replace(Path.DirectorySeparatorChar, '|');
            }
         }

         private UnitMetadata(string relativePath, long size, DateTime writeUTC, Version clientVer, Version patchVer, Version vimVersion) {
            RelativePath = relativePath;
            Size = size;
            WriteTimeUTC = writeUTC;
            ClientVersion = clientVer;
            PatchVersion = patchVer;
            VimVersion = vimVersion;
         }

         private static UnitMetadata FromRegistryKey(RegistryKey baseKey, string subKeyName) {
            using (var key = baseKey.OpenSubKey(subKeyName)) {
               if (key == null) {
                  return null;
               }
               return new UnitMetadata(subKeyName.Replace('|', Path.DirectorySeparatorChar), ReadRegLongSafe(key, "Size"), DateTime.FromBinary(ReadRegLongSafe(key, "WriteTimeUTC")), ReadRegVersionSafe(key, CLIENT_VERSION_ATTRIBUTE), ReadRegVersionSafe(key, PATCH_VERSION_ATTRIBUTE), ReadRegVersionSafe(key, VIM_VERSION_ATTRIBUTE));
            }
         }

         private void SaveToRegistry(RegistryKey baseKey) {
            using (var key = baseKey.CreateSubKey(RegKeyName)) {
               // Saved as unsigned decimal strings, because ToBinary can be negative and
               // ReadRegLongSafe parses with NumberStyles.None, which accepts no sign. The cast
               // back to long restores the value.
               key.SetValue("Size", ((ulong)Size).ToString(CultureInfo.InvariantCulture));
               key.SetValue("WriteTimeUTC", ((ulong)WriteTimeUTC.ToBinary()).ToString(CultureInfo.InvariantCulture));
               SaveVersionToReg(key, CLIENT_VERSION_ATTRIBUTE, ClientVersion);
               SaveVersionToReg(key, PATCH_VERSION_ATTRIBUTE, PatchVersion);
               SaveVersionToReg(key, VIM_VERSION_ATTRIBUTE, VimVersion);
            }
         }

         private void Delete(RegistryKey baseKey) {
            baseKey.DeleteSubKeyTree(RegKeyName);
         }

         private static Version ReadRegVersionSafe(RegistryKey key, string valueName) {
            try {
               string result = key.GetValue(valueName, null) as string;
               if (!String.IsNullOrEmpty(result)) {
                  return new Version(result);
               }
            } catch (Exception) {
            }
            return null;
         }

         private static long ReadRegLongSafe(RegistryKey key, string valueName) {
            try {
               var result = key.GetValue(valueName, null) as string;
               ulong resultParsed;
               if (!String.IsNullOrEmpty(result) && UInt64.TryParse(result, NumberStyles.None, CultureInfo.InvariantCulture, out resultParsed)) {
                  return (long)resultParsed;
               }
            } catch (Exception) {
            }
            // A missing or bad value reads as 0. The stored size then no longer matches the file,
            // which forces the file to be inspected again.
            return 0;
         }

         private static void SaveVersionToReg(RegistryKey key, string valueName, Version value) {
            if (value != null) {
               key.SetValue(valueName, value.ToString());
            } else {
               // Removing the value keeps a stale version from surviving when the entry is saved
               // again without it.
               key.DeleteValue(valueName, false);
            }
         }

         public static class Repository {
            public static List<UnitMetadata> ReadFromRegistry() {
               List<UnitMetadata> toReturn;
               using (var key = Registry.CurrentUser.OpenSubKey(DeploymentScout.VicDeploymentKey)) {
                  if (key == null) {
                     return new List<UnitMetadata>();
                  }
                  var subkeys = key.GetSubKeyNames();
                  toReturn = new List<UnitMetadata>(subkeys.Length);
                  foreach (var subkey in subkeys) {
                     UnitMetadata um = FromRegistryKey(key, subkey);
                     if (um != null) {
                        toReturn.Add(um);
                     }
                  }
               }
               return toReturn;
            }

            public static void DeleteFromRegistry(IEnumerable<UnitMetadata> units) {
               using (var key = Registry.CurrentUser.OpenSubKey(DeploymentScout.VicDeploymentKey, true)) {
                  if (key == null) {
                     return;
                  }
                  foreach (var entry in units) {
                     entry.Delete(key);
                  }
               }
            }

            public static void SaveToRegistry(IEnumerable<UnitMetadata> units) {
               using (var key = Registry.CurrentUser.CreateSubKey(DeploymentScout.VicDeploymentKey)) {
                  foreach (var entry in units) {
                     entry.SaveToRegistry(key);
                  }
               }
            }

            //significantly faster than one-by-one deleting
            public static void DeleteAll() {
               // Removes each entry's subkey but keeps the Deployment key itself.
               using (var key = Registry.CurrentUser.OpenSubKey(VicDeploymentKey, true)) {
                  if (key == null) {
                     return;
                  }
                  foreach (var subkey in key.GetSubKeyNames()) {
                     key.DeleteSubKeyTree(subkey);
                  }
               }
            }
         }
      }
      #endregion
   }
}
