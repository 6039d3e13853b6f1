// Stands in for the generated server-API bindings: the faults of login, sessions and object access (Vmomi.Fault). Written from the callers in src/.
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi.Fault
{
   /// <summary>
   /// This fault derives straight from MethodFault, while the server API's InvalidLogin derives
   /// from VimFault, so a handler for VimFault does not catch it in this stub.
   /// </summary>
   public class InvalidLogin : MethodFault
   {
      public InvalidLogin() { }
      public InvalidLogin(string message) : base(message) { }
   }

   public class InvalidLoginArray : ArrayObject<InvalidLogin>
   {
      public InvalidLoginArray() { }
      public InvalidLoginArray(int capacity) : base(capacity) { }
   }

   public class InvalidTicket : MethodFault
   {
      public InvalidTicket() { }
      public InvalidTicket(string message) : base(message) { }
   }

   public class InvalidTicketArray : ArrayObject<InvalidTicket>
   {
      public InvalidTicketArray() { }
      public InvalidTicketArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// The server wants another round of the SSPI handshake; Base64Token is its token.
   /// </summary>
   public class SSPIChallenge : MethodFault
   {
      public SSPIChallenge() { }
      public SSPIChallenge(string message) : base(message) { }
      [FilteredAs("base64Token")] public string Base64Token { get; set; }
   }

   public class SSPIChallengeArray : ArrayObject<SSPIChallenge>
   {
      public SSPIChallengeArray() { }
      public SSPIChallengeArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// This fault derives from RuntimeFault, while the server API's NoPermission derives from
   /// SecurityError.
   /// </summary>
   public class NoPermission : RuntimeFault
   {
      public NoPermission() { }
      public NoPermission(string message) : base(message) { }
      [FilteredAs("object")] public ManagedObject Object { get; set; }
      [FilteredAs("privilegeId")] public string PrivilegeId { get; set; }
   }

   public class NoPermissionArray : ArrayObject<NoPermission>
   {
      public NoPermissionArray() { }
      public NoPermissionArray(int capacity) : base(capacity) { }
   }

   public class NotAuthenticated : NoPermission
   {
      public NotAuthenticated() { }
      public NotAuthenticated(string message) : base(message) { }
   }

   public class NotAuthenticatedArray : ArrayObject<NotAuthenticated>
   {
      public NotAuthenticatedArray() { }
      public NotAuthenticatedArray(int capacity) : base(capacity) { }
   }

   public class RequestCanceled : RuntimeFault
   {
      public RequestCanceled() { }
      public RequestCanceled(string message) : base(message) { }
   }

   public class RequestCanceledArray : ArrayObject<RequestCanceled>
   {
      public RequestCanceledArray() { }
      public RequestCanceledArray(int capacity) : base(capacity) { }
   }

   public class HostCommunication : RuntimeFault
   {
      public HostCommunication() { }
      public HostCommunication(string message) : base(message) { }
   }

   public class HostCommunicationArray : ArrayObject<HostCommunication>
   {
      public HostCommunicationArray() { }
      public HostCommunicationArray(int capacity) : base(capacity) { }
   }

   public class SystemError : RuntimeFault
   {
      public SystemError() { }
      public SystemError(string message) : base(message) { }
      [FilteredAs("reason")] public string Reason { get; set; }
   }

   public class SystemErrorArray : ArrayObject<SystemError>
   {
      public SystemErrorArray() { }
      public SystemErrorArray(int capacity) : base(capacity) { }
   }

   public class NotSupported : RuntimeFault
   {
      public NotSupported() { }
      public NotSupported(string message) : base(message) { }
   }

   public class NotSupportedArray : ArrayObject<NotSupported>
   {
      public NotSupportedArray() { }
      public NotSupportedArray(int capacity) : base(capacity) { }
   }

   public class ManagedObjectNotFound : RuntimeFault
   {
      public ManagedObjectNotFound() { }
      public ManagedObjectNotFound(string message) : base(message) { }
      [FilteredAs("obj")] public ManagedObject Obj { get; set; }
   }

   public class ManagedObjectNotFoundArray : ArrayObject<ManagedObjectNotFound>
   {
      public ManagedObjectNotFoundArray() { }
      public ManagedObjectNotFoundArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// This fault derives from RuntimeFault, while the server API's InvalidType derives from
   /// InvalidRequest.
   /// </summary>
   public class InvalidType : RuntimeFault
   {
      public InvalidType() { }
      public InvalidType(string message) : base(message) { }
      [FilteredAs("argument"), Optional] public string Argument { get; set; }
   }

   public class InvalidTypeArray : ArrayObject<InvalidType>
   {
      public InvalidTypeArray() { }
      public InvalidTypeArray(int capacity) : base(capacity) { }
   }
}

namespace VmomiSupport.NamemapSetters
{
   public static class LoginFaultTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.Fault.InvalidLogin"] = "InvalidLogin";
         types["Vmomi.Fault.InvalidTicket"] = "InvalidTicket";
         types["Vmomi.Fault.SSPIChallenge"] = "SSPIChallenge";
         types["Vmomi.Fault.NoPermission"] = "NoPermission";
         types["Vmomi.Fault.NotAuthenticated"] = "NotAuthenticated";
         types["Vmomi.Fault.RequestCanceled"] = "RequestCanceled";
         types["Vmomi.Fault.HostCommunication"] = "HostCommunication";
         types["Vmomi.Fault.SystemError"] = "SystemError";
         types["Vmomi.Fault.NotSupported"] = "NotSupported";
         types["Vmomi.Fault.ManagedObjectNotFound"] = "ManagedObjectNotFound";
         types["Vmomi.Fault.InvalidType"] = "InvalidType";
      }
   }
}
