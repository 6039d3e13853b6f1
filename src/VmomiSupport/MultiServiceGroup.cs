using System;
using VirtualInfrastructure;

namespace VmomiSupport
{
   /// <summary>
   /// The servers logged in together from one startup service. Implemented by MultiServiceGroupImpl.
   /// </summary>
   public interface MultiServiceGroup
   {
      ReadonlyClientSpec ClientSpec { get; }
      Service[] ParticipatingServices { get; }
      Service[] ConnectedServices { get; }
      Service[] DisconnectedServices { get; }
      Service[] DisconnectedServicesDuringLogin { get; }
      int? TimeoutSecs { get; set; }
      Vmomi.ServiceDirectory.ServiceEndpointArray VimServiceEndpoints { get; set; }
      EvteTo.VimServices.SearchService SearchService { get; }

      /// <summary>
      /// A new listener is told at once about every current participant.
      /// </summary>
      event MultiServiceGroupListener ServiceAddRemoveListeners;
   }

   public interface MultiServiceGroup2 : MultiServiceGroup
   {
      EvteTo.VimServices.SearchService SearchServiceFor(Service service);
      Vmomi.ServiceDirectory.ServiceEndpointArray RefreshServiceEndpoints(
         NotifyHandler<Vmomi.ServiceDirectory.ServiceEndpointArray> callback);
   }

   public delegate void MultiServiceGroupListener(ServiceAddRemoveEventArgs args);

   public class ServiceAddRemoveEventArgs : EventArgs
   {
      public MultiServiceGroup Federation { get; set; }
      public Service[] Services { get; set; }
      public bool AreServicesAdded { get; set; }
   }
}
