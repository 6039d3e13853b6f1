using System;

namespace VmomiSupport
{
   /// <summary>
   /// An event of a service, handed to its EventListeners.
   /// </summary>
   public interface ServiceEventArgs
   {
      Service Service { get; }
      ServiceEventType EventType { get; }
      [VirtualInfrastructure.Optional] string Message { get; }
      [VirtualInfrastructure.Optional] Exception Error { get; }
   }

   public enum ServiceEventType
   {
      /// <summary>The transport saw too many connection errors; an auto-relogin may follow.</summary>
      ConnectionBroken,
      /// <summary>The physical connection to the server was lost.</summary>
      ConnectionDropped,
      /// <summary>The physical connection is back, or a relogin followed a drop.</summary>
      ConnectionRestored,
      /// <summary>A relogin succeeded without an earlier drop.</summary>
      ConnectionReestablished,
      /// <summary>The server ended the session.</summary>
      LoggedOut,
      LoginFailed,
      /// <summary>The server changed the current session.</summary>
      LoginUpdate,
      InstanceNameChanged,
      /// <summary>An error inside the library, for example an empty inventory.</summary>
      Internal,
      Fault,
      AuthenticationFailure,
      InvalidSessionState,
      Warning,
      /// <summary>An asynchronous callback threw.</summary>
      Unhandled
   }
}
