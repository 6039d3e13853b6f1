// Stands in for the generated server-API bindings: the event types and their descriptions (Vmomi.Event). Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi.Event
{
   /// <summary>
   /// Event declares no fields in this stub, while an event in the server API carries fields such
   /// as key, chainId, createdTime, userName and fullFormattedMessage.
   /// </summary>
   public class Event : DataObject
   {
   }

   public class EventArray : ArrayObject<Event>
   {
      public EventArray() { }
      public EventArray(int capacity) : base(capacity) { }
   }

   public class ExtendedEvent : Event
   {
      [FilteredAs("eventTypeId")] public string EventTypeId { get; set; }
   }

   public class ExtendedEventArray : ArrayObject<ExtendedEvent>
   {
      public ExtendedEventArray() { }
      public ExtendedEventArray(int capacity) : base(capacity) { }
   }

   public class EventEx : Event
   {
      [FilteredAs("eventTypeId")] public string EventTypeId { get; set; }
   }

   public class EventExArray : ArrayObject<EventEx>
   {
      public EventExArray() { }
      public EventExArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// This description declares no properties of its own, while the server API's event description
   /// carries category, enumeratedTypes and eventInfo lists.
   /// </summary>
   public class EventDescription : DataObject
   {
      public enum EventCategory
      {
         info,
         warning,
         error,
         user
      }

      public class EventCategoryArray : ArrayObject<EventCategory>
      {
         public EventCategoryArray() { }
         public EventCategoryArray(int capacity) : base(capacity) { }
      }

      public class EventDetail : DataObject
      {
         [FilteredAs("key")] public Type Key { get; set; }
         [FilteredAs("description"), Optional] public string Description { get; set; }
         [FilteredAs("category")] public string Category { get; set; }
         [FilteredAs("formatOnDatacenter")] public string FormatOnDatacenter { get; set; }
         [FilteredAs("formatOnComputeResource")] public string FormatOnComputeResource { get; set; }
         [FilteredAs("formatOnHost")] public string FormatOnHost { get; set; }
         [FilteredAs("formatOnVm")] public string FormatOnVm { get; set; }
         [FilteredAs("fullFormat")] public string FullFormat { get; set; }

         public static EventDetail NewInstance()
         {
            return new EventDetail();
         }
      }

      public class EventDetailArray : ArrayObject<EventDetail>
      {
         public EventDetailArray() { }
         public EventDetailArray(int capacity) : base(capacity) { }
      }
   }

   public class EventDescriptionArray : ArrayObject<EventDescription>
   {
      public EventDescriptionArray() { }
      public EventDescriptionArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// Named by a method timeout only (VcServiceImpl.SetTimeouts).
   /// </summary>
   public class EventManager : ManagedObject
   {
   }

   public class EventManagerArray : ArrayObject<EventManager>
   {
      public EventManagerArray() { }
      public EventManagerArray(int capacity) : base(capacity) { }
   }
}

namespace VmomiSupport.MetaTypes.Vmomi.Event
{
   public class EventManager
   {
      public static readonly MethodName CreateCollector =
         new MethodName(typeof(global::Vmomi.Event.EventManager), "CreateCollector", "CreateCollectorForEvents");
   }
}

namespace VmomiSupport.NamemapSetters
{
   public static class EventTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.Event.Event"] = "Event";
         types["Vmomi.Event.ExtendedEvent"] = "ExtendedEvent";
         types["Vmomi.Event.EventEx"] = "EventEx";
         types["Vmomi.Event.EventDescription"] = "EventDescription";
         types["Vmomi.Event.EventDescription+EventDetail"] = "EventDescriptionEventDetail";
         types["Vmomi.Event.EventDescription+EventCategory"] = "EventCategory";
         enums["Vmomi.Event.EventDescription+EventCategory"] = new[] { "info", "warning", "error", "user" };
         types["Vmomi.Event.EventManager"] = "EventManager";
      }
   }
}
