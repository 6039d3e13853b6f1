using System;
using System.Reflection;
using VirtualInfrastructure.Soap.Interfaces;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure.VmodlSupport.Version;

namespace VirtualInfrastructure.Soap
{
   /// <summary>
   /// The SOAP description of the service: wire type and method names, namespaces and versions,
   /// read from the generated soap tables of the bindings assembly. One instance may be shared by
   /// several transports; the tables are read by the first BeginInit only.
   /// </summary>
   public class SoapServiceInfo : ISoapServiceInfo
   {
      /// <param name="vmodlAssembly">The assembly holding the bindings; null (or anything that is
      /// not an Assembly) means the bindings compiled into this library.</param>
      public SoapServiceInfo(object vmodlAssembly)
      {
         _vmodlAssembly = vmodlAssembly as Assembly ?? typeof(SoapServiceInfo).Assembly;
      }

      internal SoapNameMap NameMap
      {
         get { return _nameMap; }
      }

      internal SoapMethodMap MethodMap
      {
         get { return _methodMap; }
      }

      internal VersionUtil VersionInfo
      {
         get { return _versionInfo; }
      }

      public string SoapServiceId
      {
         get { return SERVICE_ID; }
      }

      public string SoapNamespace
      {
         get { return VersionUtil.ToUrnFromNamespace(SERVICE_ID, false); }
      }

      public string SoapAction
      {
         get { return SoapNamespace; }
      }

      public void BeginInit(Diagnostics viDebug)
      {
         lock (_lock)
         {
            if (_initialized)
               return;

            _nameMap.PreInit(viDebug);
            _methodMap.VmodlAssembly = _vmodlAssembly;
            _methodMap.PreInit();
            _versionInfo.DefaultSoapNamespace = SoapNamespace;

            object[] args = new object[] { _nameMap, _methodMap };
            foreach (Type table in TypeOps.TypesInNamespace(TABLES_NAMESPACE, _vmodlAssembly))
            {
               MethodInfo populate = table.GetMethod(POPULATE_METHOD, BindingFlags.Public | BindingFlags.Static,
                  null, new Type[] { typeof(ISoapNameMap), typeof(ISoapMethodMap) }, null);
               if (populate != null)
                  populate.Invoke(null, args);

               FieldInfo versions = table.GetField(VERSIONS_FIELD, BindingFlags.Public | BindingFlags.Static);
               if (versions != null)
                  _versionInfo.AddVersionDef(versions.GetValue(null) as string);
            }
            _initialized = true;
         }
      }

      public void EndInit()
      {
         lock (_lock)
         {
            if (_postProcessed)
               return;
            _nameMap.PostProcess();
            _postProcessed = true;
         }
      }

      private const string SERVICE_ID = "vim25";
      private const string TABLES_NAMESPACE = "VmomiSupport.SoapMaps";
      private const string POPULATE_METHOD = "Populate";
      private const string VERSIONS_FIELD = "VersionTypesXml";

      private readonly object _lock = new object();
      private readonly Assembly _vmodlAssembly;
      private readonly SoapNameMap _nameMap = new SoapNameMap();
      private readonly SoapMethodMap _methodMap = new SoapMethodMap();
      private readonly VersionUtil _versionInfo = new VersionUtil();
      private bool _initialized;
      private bool _postProcessed;
   }
}
