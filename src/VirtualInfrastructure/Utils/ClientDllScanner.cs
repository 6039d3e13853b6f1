using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace VirtualInfrastructure.Utils
{
    public class ClientDllScanner
    {
        public const string CLIENT_VERSION_25 = "3";
        public const string API_VERSION_25 = "2.5";
        
        // The attribute that we need to look for in the attributes of VIClient.dll
        // when searching matching versions of the VIClient.dll
        private const string CLIENT_VERSION_ATTRIBUTE = "ServerSpecificClientVersion";

        private const string PATCH_VERSION_ATTRIBUTE = "ServerSpecificPatchVersion";
        
        // needed becuase we call this method repeatedly.
        // note that every access to this dictionary is synchronized by locking on
        // the dictionary itself.
        private static Dictionary<string, string> _clientDllPathMap;
        private const string CLIENT_NAME = "VIClient.dll";

        #region Constructors

        static ClientDllScanner()
        {
            _clientDllPathMap = new Dictionary<String, String>();
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// This function will go through all the possible paths that need to be searched
        /// it will then find the path most closely resembling clientXml.
        /// </summary>
        public static string FindStartUpDll(ClientsXml clientXml) {
            if (clientXml == null) {
                // With no client.xml there is nothing to match, so the result is an empty string,
                // which is never cached.
                return String.Empty;
            }

            string expectedClientVersion = clientXml.ExpectedClientVersion + clientXml.ExpectedClientPatchVersion;
            // The cache key joins the client version string and the patch version's text, so each
            // version pair is scanned only once per process.
            lock (_clientDllPathMap) {
                if (_clientDllPathMap.ContainsKey(expectedClientVersion)) {
                    return _clientDllPathMap[expectedClientVersion];
                }
            }

            string clientName = CLIENT_NAME;
            string curDir = Application.StartupPath;
			// The client's own folder sits inside a shared parent folder, and its sibling folders
			// hold the clients for other server versions.
			string parentDir = curDir.Substring(0, curDir.LastIndexOf(Path.DirectorySeparatorChar));
			string matchFilePath = String.Empty;
		
			//Loop through all folders except Current folder.
			foreach (string path in Directory.GetDirectories(parentDir)) {
				// The running client's own folder is skipped, so only sibling installs are
				// considered.
				if (path != curDir)	{
					DirectoryInfo dInfo = new DirectoryInfo(path);
					FileInfo[] fInfo = dInfo.GetFiles();
					string filePath = String.Empty;

					foreach (FileInfo file in fInfo) {
						// Only a file whose name matches the client dll exactly (ignoring case) is
						// checked, and only the first such file in each folder.
						if (file.Name.Equals(clientName,StringComparison.OrdinalIgnoreCase)) {
							filePath = file.FullName;
							break;
						}
					}
					if (!String.IsNullOrEmpty(filePath) && CheckVersion(filePath, clientXml)) {
                        matchFilePath = filePath;
                        // The first folder that passes the version check wins. Order follows
                        // Directory.GetDirectories, which is not sorted.
                        break;
					}
				}
			}

            // Only cache results, never for empty strings so the next time the startup dll
            // can be newly acquired.
            if (!String.IsNullOrEmpty(matchFilePath))
                lock (_clientDllPathMap) _clientDllPathMap[expectedClientVersion] = matchFilePath;
            return matchFilePath;
        }

        /// <summary>
        /// This function will go through all the possible paths that need to be searched
        /// it will then find the path most closely resembling the Host you are connectign to.
        /// </summary>
        public static string FindStartUpDll(string serviceUrl) {
            ClientsXml clientXml = ClientsXml.FetchIfClientsXmlExists(serviceUrl);
			return FindStartUpDll(clientXml);
        }

		public static string FindStartUpDll(List<ClientsXml> listClientXml) {
            ClientsXml unusedClientXml;
            return FindStartUpDll(listClientXml, out unusedClientXml);
        }

        /// <summary>
        /// First go through the list of client.xml passed in, finding the highest version.
        /// Then try to find the startupDll for this highest version.
        /// If this fails, go through the list of client.xml again, finding all the
        /// client.xml that have matching startupDlls. Find among these the highest
        /// version client.xml and return its startupDll.
        ///
        /// </summary>
        /// <param name="finalClientXml">client.xml object with the highest expected version.</param>
        public static string FindStartUpDll(List<ClientsXml> listClientXml, out ClientsXml finalClientXml) {
            if (listClientXml == null || listClientXml.Count == 0) {
                finalClientXml = null;
                return String.Empty;
            }
            // Ties keep the earlier entry, because only a strictly greater comparison replaces the
            // best.
            ClientsXml bestClientXml = listClientXml[0];
            foreach (ClientsXml clientXml in listClientXml) {
                if (clientXml == bestClientXml)
                    continue;
                if (CompareClientXml(clientXml, bestClientXml) > 0)
                    bestClientXml = clientXml;
            }
            finalClientXml = bestClientXml;
            string dll = FindStartUpDll(bestClientXml);
            // we prefer the highest versioned but we need to try for lower versions.
            if (String.IsNullOrEmpty(dll)) {
                // This call does not change finalClientXml, so the caller still receives the
                // highest-version entry even when a lower one supplied the dll.
                return FindBestAvailableStartUpDll(listClientXml);
            } else {
                return dll;
            }
        }


        private static string FindBestAvailableStartUpDll(List<ClientsXml> listClientXml) {
            List<ClientsXml> filteredListClientsXml = new List<ClientsXml>();
            foreach (ClientsXml clientXml in listClientXml) {
                // This also fills the cache for every version that has a match, so the recursive
                // call that follows reads those paths from the cache.
                string dllPath = FindStartUpDll(clientXml);
                if (!String.IsNullOrEmpty(dllPath)) {
                    filteredListClientsXml.Add(clientXml);
                }
            }

            // Every entry left in the filtered list has a folder match, so this recursion always
            // resolves on its first pick. An empty list returns an empty string.
            return FindStartUpDll(filteredListClientsXml);
        }

        public static int CompareClientXml(ClientsXml clientXml1, ClientsXml clientXml2) {
            if (clientXml1 != null && clientXml2 != null)
            {
                if (clientXml1.ExpectedClientVersion.CompareTo(clientXml2.ExpectedClientVersion) == 0 &&
                    (clientXml1.ExpectedClientVersion.Equals(clientXml2.ExpectedClientVersion)
                    && Comparer.Default.Compare(clientXml1.ExpectedClientPatchVersion, clientXml2.ExpectedClientPatchVersion) == 0)) {

                    return 0;
                }
                if (clientXml1.ExpectedClientVersion.CompareTo(clientXml2.ExpectedClientVersion) > 0 ||
                    (clientXml1.ExpectedClientVersion.Equals(clientXml2.ExpectedClientVersion)
                    && Comparer.Default.Compare(clientXml1.ExpectedClientPatchVersion, clientXml2.ExpectedClientPatchVersion) > 0))
                {

                    return 1;
                }
            }
            // Returns -1 whenever either side is null, so a null entry never replaces the current
            // best.
            return -1;
        }

        public static int CompareService(string service1, string service2)
        {
            // If either service has no client.xml, the null entry makes the comparison return -1.
            ClientsXml clientXml1 = ClientsXml.FetchIfClientsXmlExists(service1);
            ClientsXml clientXml2 = ClientsXml.FetchIfClientsXmlExists(service2);

            return ClientDllScanner.CompareClientXml(clientXml1, clientXml2);
        }

        #endregion Public Methods

        #region Helper Methods

        /// <summary>
        /// Takes the path to VIClient.dll and verifies that the ServerSpecificClientVersion/
        /// ServerSpecificPatchVersion is what we need to use.
        /// </summary>
        private static bool CheckVersion(string filePath, ClientsXml clientXml) {
            string clientVersion = null;
            Version patchVersion = null;
            try {
                // Reflection-only loading reads the assembly's attributes without running any of
                // its code. A file that cannot be loaded throws, is traced, and counts as no
                // match.
                Assembly asm = Assembly.ReflectionOnlyLoadFrom(filePath);
                clientVersion = GetAssemblyAttributeValue(asm, CLIENT_VERSION_ATTRIBUTE);
                // An empty or malformed patch attribute makes the Version constructor throw. That
                // is caught below, and patchVersion stays null, so the check fails.
                patchVersion = new Version(GetAssemblyAttributeValue(asm, PATCH_VERSION_ATTRIBUTE));
            } catch (Exception e) {
                Log.Trace(e);
            }
            if (String.IsNullOrEmpty(clientVersion) || patchVersion == null)
                return false;
            // The client version must match exactly, while the patch version is only a minimum.
            // For example, a patch 1.2 dll satisfies an expected patch of 1.0, and any patch
            // satisfies a null expectation.
            return clientVersion.Equals(clientXml.ExpectedClientVersion) &&
                (clientXml.ExpectedClientPatchVersion == null || patchVersion >= clientXml.ExpectedClientPatchVersion);
        }

        /// <summary>
        /// Utilies function to gets the value of an attribute for a given assembly
        /// </summary>
        private static string GetAssemblyAttributeValue(Assembly asm,
                                                        string attributeName ) {
            IList<CustomAttributeData> attributes = CustomAttributeData.GetCustomAttributes(asm);
            string attributeValue = string.Empty;
            foreach (CustomAttributeData attr in attributes) {
                // The attribute is matched by its simple type name only, so it is found whatever
                // namespace declares it.
                if (attr.Constructor.DeclaringType.Name == attributeName) {
                    // A first constructor argument that is not a string yields null, which
                    // CheckVersion treats as missing.
                    attributeValue = attr.ConstructorArguments[0].Value as String;
                    break;
                }
            }
            return attributeValue;
        }

        #endregion Helper Methods
    }
}
