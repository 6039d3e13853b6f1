/*
 * Loads version definitions from XML and answers two questions: whether a version type id is
 * supported by the server's VMODL version, and which SOAP namespace URN a version type uses.
 * AddVersionDef merges parsed definitions into a lookup keyed by type id and marks the state
 * dirty. IsSupported recomputes the unsupported set from that lookup and the server version
 * through Init. GetSoapNamespace caches results per id, and changing the default namespace, the
 * legacy flag or the internal-API flag clears that cache.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.VmodlSupport.Version
{
   public class VersionDef {
      private static readonly TypedXmlSerializer<VersionTypes> Serializer = new TypedXmlSerializer<VersionTypes>();
      private VersionDef() {}

      public static string Serialize(VersionTypes root) {
        return Serializer.Serialize(root);
      }

      public static VersionTypes Deserialize(string xml) {
        return Serializer.Deserialize(xml);
      }

      /// <summary>
      /// The root element version-types holds a list of version-type elements, each mapped to a
      /// VersionType.
      /// </summary>
      [XmlRoot("version-types")]
      public class VersionTypes
      {
         [XmlElement("version-type")]
         public VersionType[] TypeList;
      }

      /// <summary>
      /// The name attribute maps to ServiceId; each compatible-version-id child names another type
      /// id that this version also supports.
      /// </summary>
      public class VersionType {
         [XmlAttribute("type-id")]
         public string TypeId;

         [XmlAttribute("name")]
         public string ServiceId;

         [XmlAttribute("service-namespace")]
         public string ServiceNamespace;

         [XmlAttribute("version-id")]
         public string VersionId;

         [XmlElement("compatible-version-id")]
         public String[] CompatableTypeId;
      }
   }

   public class VersionUtil {
      private string         _defaultSoapNamespace;
      private string         _vmodlVersion;
      private bool           _legacyNS;
      private bool           _usingInternalApi;
      
      // Version def info
      private Map<string, VersionDef.VersionType> _lookup = new Map<string, VersionDef.VersionType>();
      /// <summary>
      /// Set by the VmodlVersion setter and by AddVersionDef; while it is set, Init recomputes the
      /// unsupported set on every IsSupported call.
      /// </summary>
      private bool                                _dirty  = true;

      // computed
      private Set<string>                         _unSupportedTypeIds = new Set<string>();
      private Map<string, string>                 _nsMap              = new Map<string, string>();

      internal VersionUtil() {}

      internal string VmodlVersion {
         get {
            return _vmodlVersion; 
         }
         set { 
            _vmodlVersion = value;
            _dirty = true;
         }
      }

      internal string DefaultSoapNamespace {
         get {
            return _defaultSoapNamespace; 
         }
         set { 
            _defaultSoapNamespace = value;
            ResetNamespaceMap();
         }
      }

      internal bool UseLegacyNamespaceResolution {
         get {
            return _legacyNS; 
         }
         set { 
            _legacyNS = value;
            ResetNamespaceMap();
         }
      }

      public bool UsingInternalApi {
         get {
            return _usingInternalApi; 
         }
         set { 
            _usingInternalApi = value;
            ResetNamespaceMap();
         }
      }

      /// <summary>
      /// Empty, unparsable or entry-less XML triggers an assertion and leaves the lookup unchanged;
      /// otherwise entries merge into the existing lookup, and a later definition replaces an
      /// earlier one with the same type id.
      /// </summary>
      public void AddVersionDef(string xml) {
         if (string.IsNullOrEmpty(xml)) {
            Diagnostics.Unknown.Assert(false, "Version type xml is empty");
            return;
         }

         VersionDef.VersionTypes types = null;
         try {
            types = VersionDef.Deserialize(xml);
         }
         catch (Exception e) {
            Log.Trace(e);
            Diagnostics.Unknown.Assert(false, "Error deserializing version xml, see log for details.");
            return;
         }

         if (types == null || types.TypeList == null || types.TypeList.Length == 0) {
            Diagnostics.Unknown.Assert(false, "Version type xml is empty");
            return;
         }

         Map<string, VersionDef.VersionType> lookup = new Map<string, VersionDef.VersionType>();
         foreach (VersionDef.VersionType vt in types.TypeList) {
            _lookup[vt.TypeId] = vt;
         }

         _dirty = true;
      }


      private void ResetNamespaceMap() {
         _nsMap.Clear();
      }

      private void Init() {
         if (!_dirty) {
            return;
         }

         // With no server version, or one absent from the lookup, the unsupported set keeps its
         // previous contents, which stay empty until a computation succeeds, so every id counts as
         // supported.
         if (string.IsNullOrEmpty(VmodlVersion)) {
            Logger.Unknown.Trace("VersionUtil -- Server Vmodl Version is empty", Log.TraceType.Log);
            return;
         }
            
         if (!_lookup.Contains(VmodlVersion)) {
            Logger.Unknown.Trace("VersionUtil -- Server Vmodl Version is unknown: " + VmodlVersion, Log.TraceType.Log);
            return;
         }

         InitUnSupportedVersions();
      }

      private void InitUnSupportedVersions() {
         // Is a BFS over the subversion tree and the set difference of supported / pivot versions is the list of unsupported.
         Map<String, VersionDef.VersionType> all = new Map<string, VersionDef.VersionType>(_lookup.Count);
         foreach (KeyValuePair<string, VersionDef.VersionType> pair in _lookup) {
            all.Add(pair);
         }

         // Works on a copy, so _lookup stays intact. Example: server v3 lists v2, v2 lists v1, and
         // the lookup also holds v4; the walk removes v3, v2 and v1, which leaves v4 as the only
         // unsupported id.
         Queue<String> q = new Queue<string>();
         q.Enqueue(VmodlVersion);
         while (q.Count > 0) {
            String child = q.Dequeue();

            // Remove every child from the map
            // Add every child of the child to the queue.
            VersionDef.VersionType childType = all[child];
            // Ids not in the map, including ones already removed, are skipped, so cycles among
            // compatible ids still end.
            if (childType != null) {
               all.Remove(child);

               if (childType.CompatableTypeId != null) {
                  foreach (String type in childType.CompatableTypeId) {
                     q.Enqueue(type);
                  }
               }
            }
         }
         
         // What is left in the dictionary is the unsupported items.
         _unSupportedTypeIds = new Set<string>(all.Keys);
      }

      /// <summary>
      /// Ids never defined in any loaded XML are not in the unsupported set, so they report as
      /// supported.
      /// </summary>
      public bool IsSupported(string versionTypeId) {
         Init();
         return !_unSupportedTypeIds.Contains(versionTypeId);
      }

      public string GetSoapNamespace(string versionTypeId) {
         // Legacy resolution and a null or empty id always return the default namespace without
         // caching.
         if (_legacyNS || string.IsNullOrEmpty(versionTypeId)) {
            return DefaultSoapNamespace;
         }

         string ns = _nsMap[versionTypeId];
         if (ns == null) {
            VersionDef.VersionType vertype = _lookup[versionTypeId];
            // Unknown ids and ids without a service-namespace fall back to the default namespace,
            // and that fallback is cached too.
            if (vertype == null || string.IsNullOrEmpty(vertype.ServiceNamespace)) {
               ns = DefaultSoapNamespace;
            }
            else {
               ns = ToUrnFromNamespace(vertype.ServiceNamespace, _usingInternalApi);
            }
            _nsMap[versionTypeId] = ns;
         }
         return ns;
      }

      /// <summary>
      /// Example: ns1 with useInternal gives urn:internalns1; internalns1 with useInternal stays
      /// urn:internalns1 rather than gaining a second prefix; without useInternal both just get
      /// urn: prepended.
      /// </summary>
      internal static string ToUrnFromNamespace(string nameSpace, bool useInternal) {
         string format = "urn:{0}";
         if (useInternal && !nameSpace.StartsWith("internal")) {
            format = "urn:internal{0}";
         }
         return string.Format(format, nameSpace);
      }

      /// <summary>
      /// Linear search over all definitions; returns the type id of the first entry whose service
      /// id and version id both match, or null.
      /// </summary>
      public string GetVersionName(string serviceId, string versionId) {
         foreach (VersionDef.VersionType vt in _lookup.Values) {
            if (vt.ServiceId == serviceId && vt.VersionId == versionId) {
               return vt.TypeId;
            }
         }
         return null;
      }
   }
}
