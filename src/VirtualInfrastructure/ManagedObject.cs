using System;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Base of the managed-object proxies of the bindings: a reference to one object on the server
   /// (wire type and id) and the transport its calls go through. The transport creates proxies
   /// (see ManagedObjectMap), one per object and service.
   /// </summary>
   public class ManagedObject : IVmodlVisitable
   {
      private Transport mTransport;
      private string mWsdlTypeName;
      private string mId;
      private string mServerUuid;

      /// <summary>
      /// Binds a newly made proxy to its transport and server object.
      /// </summary>
      internal void Attach(Transport transport, GuidInfo gi)
      {
         mTransport = transport;
         mWsdlTypeName = gi.WsdlTypeName;
         mId = gi.Id;
         mServerUuid = gi.ServerUuid;
      }

      /// <summary>
      /// Makes the proxy for a guid: its class comes from the wire type name. Null for a guid or
      /// type that is not known.
      /// </summary>
      internal static ManagedObject Construct(Transport transport, TypeDomainConverter converter, string guid)
      {
         GuidInfo gi;
         if (!GuidInfo.Parse(guid, out gi)) return null;
         Type type = converter.FromWsdlNameToType(gi.WsdlTypeName);
         if (type == null || !typeof(ManagedObject).IsAssignableFrom(type)) return null;
         ManagedObject mo = (ManagedObject)TypeInfo.NewObject(type);
         mo.Attach(transport, gi);
         return mo;
      }

      public VmomiSupport.Service Service
      {
         get { return mTransport == null ? null : mTransport.Service; }
      }

      public string Id
      {
         get { return mId; }
      }

      /// <summary>
      /// The server's instance uuid; objects met before it was known take the service's.
      /// </summary>
      public string ServerUuid
      {
         get
         {
            if (!string.IsNullOrEmpty(mServerUuid)) return mServerUuid;
            VmomiSupport.Service s = Service;
            return s == null ? null : s.ServerUuid;
         }
      }

      /// <summary>
      /// Unique among the objects of one service: wire type and id.
      /// </summary>
      public string Suid
      {
         get { return ToGuid(null, mWsdlTypeName, mId); }
      }

      /// <summary>
      /// Unique among all servers: server uuid, wire type and id.
      /// </summary>
      public string Guid
      {
         get { return ToGuid(ServerUuid, mWsdlTypeName, mId); }
      }

      public static string ToGuid(string instanceUuid, string wsdlTypeName, string id)
      {
         string suid = wsdlTypeName + GuidInfo.TYPE_SEPARATOR + id;
         return string.IsNullOrEmpty(instanceUuid)
            ? suid
            : GuidInfo.UUID_START + instanceUuid + GuidInfo.UUID_END + suid;
      }

      protected object InvokeMethod(MethodName methodName, params object[] args)
      {
         return mTransport.InvokeMethod(this, methodName, args);
      }

      protected MethodInvocation InvokeMethod(MethodInvocationReturnHandler h, MethodName methodName, params object[] args)
      {
         return mTransport.InvokeMethod(h, this, methodName, args);
      }

      protected object InvokePropertyGet(PropertyPath pp)
      {
         return mTransport.InvokePropertyGet(this, pp);
      }

      protected PropertyInvocation InvokePropertyGet(PropertyInvocationReturnHandler h, PropertyPath pp)
      {
         return mTransport.InvokePropertyGet(h, this, pp);
      }

      public void Visit(IVmodlVisitor visitor)
      {
         visitor.Accept(this);
      }

      public override string ToString()
      {
         return Suid;
      }
   }

   /// <summary>
   /// Names of a managed-object reference on the wire.
   /// </summary>
   public static class ManagedObjectReference
   {
      public const string NAME = "ManagedObjectReference";
      public const string XML_ARRAY_NAME = "ArrayOfManagedObjectReference";
   }

   /// <summary>
   /// Makes binding objects (data objects, faults, arrays, proxies) of a given type.
   /// </summary>
   public static class VIObject
   {
      public static object ConstructObject(Type type)
      {
         return Activator.CreateInstance(type, true);
      }

      /// <summary>
      /// A copy that shares nothing mutable: data objects, faults and arrays are copied, other
      /// values (managed objects, strings, primitives) are kept.
      /// </summary>
      internal static object CloneValue(object value)
      {
         if (value is DataObject) return ((DataObject)value).ValueClone();
         if (value is ArrayObject) return ((ArrayObject)value).ValueClone();
         if (value is FaultObject) return CloneFields(value);
         return value;
      }

      internal static object CloneFields(object src)
      {
         Type type = src.GetType();
         object copy = TypeInfo.NewObject(type);
         foreach (TypeInfo.PropertyInfoEx field in TypeInfo.GetFields(type)) {
            field.SetValue(copy, CloneValue(field.GetValue(src)));
         }
         if (src is FaultObject) ((FaultObject)copy).SetMessage(((FaultObject)src).Message);
         return copy;
      }

      /// <summary>
      /// Equal values: data objects and faults field by field, arrays element by element.
      /// </summary>
      internal static bool AreEquivalent(object a, object b)
      {
         if (ReferenceEquals(a, b)) return true;
         if (a == null || b == null || a.GetType() != b.GetType()) return false;
         if (a is ArrayObject) return ((ArrayObject)a).IsEquivalent(b);
         if (a is DataObject || a is FaultObject) {
            foreach (TypeInfo.PropertyInfoEx field in TypeInfo.GetFields(a.GetType())) {
               if (!AreEquivalent(field.GetValue(a), field.GetValue(b))) return false;
            }
            return true;
         }
         return a.Equals(b);
      }
   }

   /// <summary>
   /// The parts of a managed object's guid: "[serverUuid]WireType:id", or "WireType:id" while the
   /// server uuid is not known.
   /// </summary>
   public class GuidInfo
   {
      internal const string UUID_START = "[";
      internal const string UUID_END = "]";
      internal const string TYPE_SEPARATOR = ":";

      public string ServerUuid { get; private set; }
      public string WsdlTypeName { get; private set; }
      public string Id { get; private set; }

      public static bool FromStubType(TypeDomainConverter converter, string serverUuid, Type type, string id, out GuidInfo gi)
      {
         gi = null;
         string wsdlTypeName = converter.ToWsdlTypeName(type);
         if (string.IsNullOrEmpty(wsdlTypeName) || string.IsNullOrEmpty(id)) return false;
         gi = new GuidInfo { ServerUuid = string.IsNullOrEmpty(serverUuid) ? null : serverUuid,
                             WsdlTypeName = wsdlTypeName, Id = id };
         return true;
      }

      public static bool HasUuid(string guid)
      {
         return guid != null && guid.StartsWith(UUID_START, StringComparison.Ordinal)
            && guid.IndexOf(UUID_END, StringComparison.Ordinal) > UUID_START.Length;
      }

      public static bool Parse(string guid, out GuidInfo gi)
      {
         gi = null;
         if (string.IsNullOrEmpty(guid)) return false;
         string uuid = null;
         string rest = guid;
         if (guid.StartsWith(UUID_START, StringComparison.Ordinal)) {
            int end = guid.IndexOf(UUID_END, StringComparison.Ordinal);
            if (end <= UUID_START.Length) return false;
            uuid = guid.Substring(UUID_START.Length, end - UUID_START.Length);
            rest = guid.Substring(end + UUID_END.Length);
         }
         int sep = rest.IndexOf(TYPE_SEPARATOR, StringComparison.Ordinal);
         if (sep <= 0 || sep == rest.Length - 1) return false;
         gi = new GuidInfo { ServerUuid = uuid, WsdlTypeName = rest.Substring(0, sep),
                             Id = rest.Substring(sep + TYPE_SEPARATOR.Length) };
         return true;
      }

      public override string ToString()
      {
         return ManagedObject.ToGuid(ServerUuid, WsdlTypeName, Id);
      }
   }
}
