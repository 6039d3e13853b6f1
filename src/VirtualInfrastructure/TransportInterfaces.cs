using System;

namespace VirtualInfrastructure
{
   /// <summary>
   /// What a managed object proxy calls: server methods and property reads, blocking or with a
   /// completion handler. Implemented by Soap.SoapTransport.
   /// </summary>
   public interface Transport
   {
      VmomiSupport.Service Service { get; }
      object InvokeMethod(ManagedObject mo, MethodName methodName, object[] pars);
      MethodInvocation InvokeMethod(MethodInvocationReturnHandler h, ManagedObject mo, MethodName methodName, object[] pars);
      object InvokePropertyGet(ManagedObject mo, PropertyPath pp);
      PropertyInvocation InvokePropertyGet(PropertyInvocationReturnHandler h, ManagedObject mo, PropertyPath pp);
   }

   /// <summary>
   /// Conversions between binding types and their server-side names and XML (read off
   /// Soap.SoapTransport).
   /// </summary>
   public interface TypeDomainConverter
   {
      string ToVmodlTypeName(Type csType);
      string ToWsdlTypeName(Type csType);
      Type FromVmodlNameToType(string vmodlTypeName);
      string ToVmodlEnum(object enumValue);
      Type FromWsdlNameToType(string wsdlTypeName);
      string FromObjectToXml(object src);
      Object FromXmlToObject(string xml, Type rootType, out bool errorsOccurred);
   }

   /// <summary>
   /// The managed objects of one service, one proxy per object (read off ManagedObjectMap).
   /// </summary>
   public interface ManagedObjectLookup
   {
      T GetObject<T>(string id) where T : ManagedObject;
      ManagedObject this[Type type, string id] { get; }
      ManagedObject this[string serverUuid, Type type, string id] { get; }
      ManagedObject this[string guid] { get; }
   }
}
