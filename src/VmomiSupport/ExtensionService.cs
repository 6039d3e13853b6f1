using VirtualInfrastructure;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Soap;
using VirtualInfrastructure.Utils;
using VmomiSupport.Services;
using System.Security.Cryptography.X509Certificates;
using Vmomi;

namespace VmomiSupport
{
   /// <summary>
   /// A service object that supports a single connection to a VI server.
   /// </summary>
   internal sealed class ExtensionService
       : BaseService,
       ExtensionServiceAuxData
   {
      /// <summary>
      /// Create a service object for the specified client spec.
      /// </summary>
      /// <param name="client">The client spec for this object.</param>
      /// 
      /// <param name="userData">User provided data to be always associated with this
      /// extension service object.</param>
      public ExtensionService(ClientSpec client, object userData)
         : base(client)
      {
         _auxUserData = userData;
      }

      /// <summary>
      /// Leaves the auxiliary user data null, so the AuxData property returns null for services
      /// built with this overload.
      /// </summary>
      public ExtensionService(ClientSpec client)
         : base(client)
      {
      }

      #region A class private members

      // See the AuxData property below.
      readonly object _auxUserData;
      #endregion

      #region ExtensionServiceAuxData members

      /// <summary>
      /// Additional user provided data associated with this object.
      /// </summary>
      object ExtensionServiceAuxData.AuxData { get { return _auxUserData; } }
      #endregion
   }

   /// <summary>
   /// AlarmData class represents "Alarm" object in client.
   /// </summary>
   internal class AlarmDataImpl : AlarmDataInternal
   {
      private Vmomi.Alarm.Alarm _alarm;
      private SyncNotifier<AlarmData> _listeners;
      private Vmomi.Alarm.AlarmInfo _alarmInfo;

      /// <summary>
      /// Construct a client view of an Alarm object.
      /// </summary>
      internal AlarmDataImpl(Vmomi.Alarm.Alarm alarm)
      {
         _alarm = alarm;
      }

      Vmomi.Alarm.AlarmInfo AlarmData.AlarmInfo { get { return AlarmInfo; } }

      /// <summary>
      /// Notification of alarm Info changes.
      /// Event listners are triggered after alarmInfo is setv
      /// </summary>
      public Vmomi.Alarm.AlarmInfo AlarmInfo
      {
         get { return _alarmInfo; }
         set
         {
            _alarmInfo = value;
            // Listeners fire only when both a listener is attached and the new value is non-null;
            // setting AlarmInfo to null clears it without any notification.
            if (_listeners != null && _alarmInfo != null)
               _listeners.Notify(this);
         }
      }

      /// <summary>
      /// Add alarm-data event listener
      /// </summary>
      public void AddListener(NotifyHandler<AlarmData> handler)
      {
         // The notifier starts out null, so this relies on the notifier type's += to create or
         // combine from a null left side.
         _listeners += handler;
      }

      /// <summary>
      /// Remove alarm-data event listener
      /// </summary>
      public void RemoveListener(NotifyHandler<AlarmData> handler)
      {
         _listeners -= handler;
      }

      /// <summary>
      /// Query whether any listeners enlisted
      /// </summary>
      public bool HasListeners
      {
         // A notifier that was created and then emptied by RemoveListener stays non-null, so
         // IsEmpty is checked as well as null.
         get { return _listeners != null && !_listeners.IsEmpty; }
      }
   }
}
