/*
 * Looks up localized text for tasks, events, event categories and privileges by building catalog
 * keys and asking the bound service's CatalogManager, with no message arguments. Initialize binds
 * the service and must run before any lookup, since CatalogManager reads through mService.
 * Initialize also starts a thread-pool job that maps each localized event-category label back to
 * its enum value; until that job publishes its map, GetEventCategory finds nothing. The map field
 * is always replaced whole, never edited in place, and the replacements after construction happen
 * under mLabelMapLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Vmomi;
using Vmomi.Core;
using static Vmomi.Core.PropertyCollector;
using Vmomi.Event;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure {
   public class VimDescriptionsImpl : VimDescriptions {
      private VmomiSupport.Service mService = null;

      private CatalogManager CatalogManager {
         get { return this.mService.CatalogManager; }
      }

      /// <summary>
      /// Every EventCategory enum value, cached once by the constructor; its length also sets the
      /// capacity of each reverse map.
      /// </summary>
      private readonly Array mEventCategories = null;

      // Maps each label from EventDescription.EventCategory enum to its
      // corresponding EventDescription.EventCategory value.
      private volatile IDictionary<string, EventDescription.EventCategory>
               mLocalizedLabelToEventCategory = null;

      private readonly object mLabelMapLock = new object ();

      public VimDescriptionsImpl() {
         this.mEventCategories = System.Enum.GetValues(typeof(Vmomi.Event.EventDescription.EventCategory));
         this.mLocalizedLabelToEventCategory =
            new Dictionary<string, EventDescription.EventCategory> (this.mEventCategories.Length);
      }

      /// <summary>
      /// Binding a different service swaps in an empty map at once, so the old service's labels
      /// stop resolving before the new fill starts. Calling again with the same service does
      /// nothing and queues no work.
      /// </summary>
      public void Initialize(VmomiSupport.Service service) {
         lock (this.mLabelMapLock) {
            // Don't allow re-initialize for the same service.
            if (this.mService == service) {
               return;
            }
            this.mService = service;
            this.mLocalizedLabelToEventCategory =
               new Dictionary<string, EventDescription.EventCategory> (this.mEventCategories.Length);
         }

         // Queued outside the lock; the background fill decides for itself whether its result is
         // still wanted.
         ThreadPool.QueueUserWorkItem ((object dummy) =>
         {
            this.FillReverseDictionary ();
         });
      }

      /// <summary>
      /// Builds the map off the caller's thread. The service is captured first, and the result is
      /// published only if that service is still bound, so a slow fill for a replaced service
      /// cannot overwrite the newer map. On an exception, such as Dictionary.Add rejecting a
      /// duplicate or null label, the error is logged and the labels added so far are still
      /// published.
      /// </summary>
      private void FillReverseDictionary () {
         var service = this.mService;
         var map = new Dictionary<string, EventDescription.EventCategory> (this.mEventCategories.Length);
         try {
            foreach (EventDescription.EventCategory enumValue in this.mEventCategories) {
               var enumName = TypeOps.ServerGivenEnumName (enumValue);
               var label = this.GetLocalizedEventCategoryLabel (enumName);
               map.Add (label, enumValue);
            }
         } catch (Exception e) {
            Log.Trace(e);
         }
         lock (this.mLabelMapLock) {
            if (this.mService == service) {
               this.mLocalizedLabelToEventCategory = map;
            }
         }
      }

      public string GetTaskMetaDataLabel(string taskMethodName) {
         if (taskMethodName == null) {
            return "** INVALID METHOD NAME";
         }

         // The key is the method name followed by .label.
         string catalogKey = String.Format("{0}.label", taskMethodName);
         KeyAnyValueArray messageArgs = new KeyAnyValueArray(); /* Empty Array */

         return this.CatalogManager.LocalizedMessageFor(catalogKey, messageArgs);
      }

      /// <summary>
      /// ExtendedEvent and EventEx, matched by exact type, carry their own type id; any other event
      /// uses its type's full name, with the Vmomi.Event. prefix then trimmed. Example: an event of
      /// type Vmomi.Event.X yields the keys X.category, X.description and so on. Key keeps the Type
      /// itself, not the trimmed id.
      /// </summary>
      public EventDescription.EventDetail GetEventDescription(Event e) {
         Type eventType = e.GetType();
         string eventTypeId = null;
         if (eventType == typeof(Vmomi.Event.ExtendedEvent)) {
            ExtendedEvent ee = (ExtendedEvent)e;
            eventTypeId = ee.EventTypeId;
         } else if (eventType == typeof(EventEx)) {
            EventEx ex = (EventEx)e;
            eventTypeId = ex.EventTypeId;
         } else if (eventType != null) {
            eventTypeId = eventType.ToString();
         }
         if (eventTypeId == null) {
            return null;
         }
         var eventDesc = EventDescription.EventDetail.NewInstance();

         const string prefixToTrim = "Vmomi.Event.";
         if (eventTypeId.StartsWith(prefixToTrim)) {
            eventTypeId = eventTypeId.Substring(prefixToTrim.Length);
         }

         eventDesc.Category = this.LocalizedMessage(
            String.Format("{0}.category", eventTypeId));
         eventDesc.Description = this.LocalizedMessage(
            String.Format("{0}.description", eventTypeId));
         eventDesc.FormatOnComputeResource = this.LocalizedMessage(
            String.Format("{0}.formatOnComputeResource", eventTypeId));
         eventDesc.FormatOnDatacenter = this.LocalizedMessage(
            String.Format("{0}.formatOnDatacenter", eventTypeId));
         eventDesc.FormatOnHost = this.LocalizedMessage(
            String.Format("{0}.formatOnHost", eventTypeId));
         eventDesc.FormatOnVm = this.LocalizedMessage(
            String.Format("{0}.formatOnVm", eventTypeId));
         eventDesc.FullFormat = this.LocalizedMessage(
            String.Format("{0}.fullFormat", eventTypeId));
         eventDesc.Key = eventType;
         
         return eventDesc;
      }

      private string LocalizedMessage(string catalogKey) {
         var messageArgs = new KeyAnyValueArray(); /* Empty Array */

         return this.CatalogManager.LocalizedMessageFor(catalogKey, messageArgs);
      }

      // Properties for EventTaskMetaData.
      public string GetLocalizedEventCategoryLabel(string catKey) {
         string catalogKey = String.Format(
            "event.EventDescription.EventCategory.{0}.label", catKey);
         KeyAnyValueArray messageArgs = new KeyAnyValueArray(); /* Empty Array */

         return CatalogManager.LocalizedMessageFor(catalogKey, messageArgs);
      }

      // Properties for EventTaskMetaData.
      public string GetLocalizedEventCategoryLabel(
         EventDescription.EventCategory eventCategory) {
         string enumName =
            TypeOps.ServerGivenEnumName(eventCategory);
         return this.GetLocalizedEventCategoryLabel(enumName);
      }

      // Properties for EventTaskMetaData.
      public EventDescription.EventCategory? GetEventCategory (string eventCategoryLabel) {
         EventDescription.EventCategory val;
         // Reads the current map once; a label not in it yields null, as does any label looked up
         // before the background fill publishes.
         var found = this.mLocalizedLabelToEventCategory.TryGetValue (
            eventCategoryLabel, out val);
         return found ? val : (EventDescription.EventCategory?)null;
      }

      public string GetPrivLabel(string privName) {
         if (privName == null) {
            return "** INVALID PRIVILEGE NAME";
         }
         // The label and summary lookups differ only in the key suffix.
         string catalogKey = String.Format("privilege.{0}.label", privName);
         KeyAnyValueArray messageArgs = new KeyAnyValueArray(); /* Empty Array */

         return this.CatalogManager.LocalizedMessageFor(catalogKey, messageArgs);
      }

      public string GetPrivSummary(string privName) {
         if (privName == null) {
            return "** INVALID PRIVILEGE NAME";
         }
         string catalogKey = String.Format("privilege.{0}.summary", privName);
         KeyAnyValueArray messageArgs = new KeyAnyValueArray(); /* Empty Array */

         return this.CatalogManager.LocalizedMessageFor(catalogKey, messageArgs);
      }
   }
}
