/*
 * SoapTransport turns a service's SOAP client settings into the transport that carries method
 * calls and property reads, and converts between types and XML. The constructor checks that
 * SoapServiceInfo is present, records the service and its name map, builds the managed object map,
 * and then calls Initialize. Initialize calls BeginInit on the SoapServiceInfo and creates a new
 * SoapServiceWrapper. EstablishConnection calls the matching EndInit before connecting, so
 * connecting is expected only after construction or Reinitialize. Calls get a per-method timeout
 * from the service and are passed to the wrapper. Property reads go through PropertyRetriever with
 * the collector set from outside.
 */
using System;
using System.Net;
using Vmomi.Core;
using VirtualInfrastructure;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Utils;
using VmomiSupport;
using VmomiSupport.Services;

namespace VirtualInfrastructure.Soap
{
    // SOAP over http/s for accessing esx/vc
    internal class SoapTransport : TransportInternal, TypeDomainConverter
    {
        /// <summary>
        /// Copied from SoapServiceId on each Initialize, so it follows any change to ClientSpec
        /// after Reinitialize.
        /// </summary>
        string _serviceName;
        /// <summary>
        /// Replaced by each Initialize; the members below always work on whichever wrapper is
        /// current.
        /// </summary>
        SoapServiceWrapper _soapService;
        /// <summary>
        /// Stays null until a caller sets it through TransportInternal.PropertyCollector; property
        /// reads pass it on unchecked.
        /// </summary>
        PropertyCollector _propertyCollector;
        ServiceInternal _vmomiService;
        readonly ManagedObjectMap _moMap;
        /// <summary>
        /// Set only in the constructor through "as", so it is null if the info is another type, and
        /// Reinitialize does not refresh it as it does _client.
        /// </summary>
        SoapServiceInfo _ssi;
        ClientSpec _client;

        public SoapTransport(ServiceInternal service)
        {
            // This check runs before any field is assigned, so a spec without SOAP info leaves no
            // partly built transport.
            if (service.ClientSpec.SoapServiceInfo == null)
            {
                throw new ArgumentNullException("client.SoapServiceInfo");
            }
            _vmomiService = service;
            _ssi = _vmomiService.ClientSpec.SoapServiceInfo as SoapServiceInfo;
            // Built once, before Initialize, and kept when Reinitialize replaces the wrapper.
            _moMap = new ManagedObjectMap(this);
            Initialize();
        }

        public Diagnostics VIDebug
        {
            get { return Service.VIDebug; }
        }

        public Logger Log
        {
            get { return Service.Log; }
        }

        public ServiceInternal Service
        {
            get { return _vmomiService; }
        }

        Service Transport.Service
        {
            get { return _vmomiService; }
        }

        public string ServiceName
        {
            get { return _serviceName; }
        }

        public Cookie SessionCookie
        {
            get { return _soapService.SessionCookie; }
        }

        public ManagedObjectMap ManagedObjectMap
        {
            get { return _moMap; }
        }

        public bool ConnectionExists
        {
            get { return _soapService.ConnectionState == SoapServiceWrapper.ConnectState.Connected; }
        }

        void TransportInternal.EstablishConnection(ConnectionSpec cnxSpec)
        {
            // Closes the BeginInit that Initialize started, before the wrapper uses the info to
            // connect.
            _client.SoapServiceInfo.EndInit();
            _soapService.EstablishConnection(cnxSpec);
        }

        void TransportInternal.TerminateConnection()
        {
            _soapService.TerminateConnection();
        }


        void TransportInternal.StartSessionKeepalive()
        {
            // Keepalive also starts the physical ping; StartPhysicalPing alone starts only the
            // ping.
            _soapService.StartSessionKeepalive();
            _soapService.StartPhysicalPing();
        }

        void TransportInternal.StartPhysicalPing()
        {
            _soapService.StartPhysicalPing();
        }

        void TransportInternal.Reinitialize()
        {
            if (_vmomiService.ClientSpec.SoapServiceInfo == null)
            {
                throw new ArgumentNullException("ClientSpec.SoapServiceInfo");
            }

            // The old wrapper is disposed before Initialize builds a new one, so two wrappers
            // never exist for this transport at once.
            if (_soapService != null)
            {
                _soapService.Dispose();
                _soapService = null;
            }

            Initialize();
        }

        void Initialize()
        {
            _client = _vmomiService.ClientSpec;
            _client.SoapServiceInfo.BeginInit(Service.VIDebug);

            _serviceName = _client.SoapServiceInfo.SoapServiceId;
            _soapService = new SoapServiceWrapper(this);
        }

        object Transport.InvokeMethod(ManagedObject mo, MethodName methodName, object[] pars)
        {
            // The false flag asks for the synchronous timeout; the asynchronous overload below
            // passes true for the same method name.
            var timeout = _vmomiService.GetTimeoutForMethod(methodName, false);
            return _soapService.DoInvoke(mo, methodName, pars, timeout);
        }

        MethodInvocation Transport.InvokeMethod(MethodInvocationReturnHandler h, ManagedObject mo, MethodName methodName, object[] pars)
        {
            var timeout = _vmomiService.GetTimeoutForMethod(methodName, true);
            return _soapService.DoBeginInvoke(mo, methodName, h, pars, timeout);
        }

        object Transport.InvokePropertyGet(ManagedObject mo, PropertyPath pp)
        {
            var retv = PropertyRetriever.InvokePropertyGet(_propertyCollector, mo, pp);
            return retv;
        }

        PropertyInvocation Transport.InvokePropertyGet(PropertyInvocationReturnHandler h, ManagedObject mo, PropertyPath pp)
        {
            var retv = PropertyRetriever.InvokePropertyGet(h, _propertyCollector, mo, pp);
            return retv;
        }

        PropertyCollector TransportInternal.PropertyCollector
        {
            get { return _propertyCollector; }
            set { _propertyCollector = value; }
        }

        /// <summary>
        /// Handlers attach to the current wrapper only, so handlers added before Reinitialize stay
        /// on the disposed wrapper and are not moved to the new one.
        /// </summary>
        public event InvocationListener MethodInvoked
        {
            add { _soapService.MethodInvoked += value; }
            remove { _soapService.MethodInvoked -= value; }
        }

        public TypeDomainConverter TypeDomainConverter
        {
            get { return this; }
        }

        public bool BlockInvokes
        {
            get { return _soapService.BlockInvokes; }
            set { _soapService.BlockInvokes = value; }
        }

        public void Dispose()
        {
            _soapService.Dispose();
        }

        public string ToVmodlTypeName(Type csType)
        {
            return TypeTransform.VmodlName2(csType);
        }

        public string ToWsdlTypeName(Type csType)
        {
            return _ssi.NameMap.ToSoapTypeName(csType);
        }

        public Type FromVmodlNameToType(string vmodlTypeName)
        {
            return TypeTransform.TryCsType(vmodlTypeName);
        }

        public string ToVmodlEnum(object enumValue)
        {
            return TypeTransform.VmodlEnumValue(enumValue);
        }

        public Type FromWsdlNameToType(string wsdlTypeName)
        {
            return _ssi.NameMap.TryToVmodlType(wsdlTypeName);
        }

        /// <summary>
        /// The serialized XML is traced as TransportData before it is returned to the caller.
        /// </summary>
        public string FromObjectToXml(object src)
        {
            string xml = VmodlToXmlSerializer.Serialize(_vmomiService, src);
            Log.Trace(xml, "ToXml", VirtualInfrastructure.Utils.Log.TraceType.TransportData);
            return xml;
        }

        public Object FromXmlToObject(string xml, Type rootType, out bool errorsOccurred)
        {
            // The raw XML is traced before parsing, so it is logged even when deserialization
            // reports errors.
            Log.Trace(xml, "FromXml", VirtualInfrastructure.Utils.Log.TraceType.TransportData);
            return VmodlToXmlSerializer.Deserialize(_vmomiService, xml, rootType, out errorsOccurred);
        }

        public ManagedObject ConstructMO(string guid)
        {
            // This instance is passed twice, serving as both the transport and the type converter
            // of the new managed object.
            return ManagedObject.Construct(this, this, guid);
        }

        /// <summary>
        /// Gives code in the same assembly the current wrapper; after Reinitialize it returns the
        /// new instance.
        /// </summary>
        internal SoapServiceWrapper SSW
        {
            get
            {
                return _soapService;
            }
        }
    }
}
