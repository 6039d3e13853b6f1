/*
 * Declares the lookup of display text: Initialize receives a service, and the other members turn
 * task method names, events, category keys or values and privilege names into localized labels or
 * summaries.
 */
using Vmomi.Event;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Localized labels of tasks, events, event categories and privileges.
   /// </summary>
   public interface VimDescriptions
   {
      void Initialize(VmomiSupport.Service service);
      string GetTaskMetaDataLabel(string taskMethodName);
      EventDescription.EventDetail GetEventDescription(Event e);
      string GetLocalizedEventCategoryLabel(string catKey);
      string GetLocalizedEventCategoryLabel(EventDescription.EventCategory eventCategory);
      EventDescription.EventCategory? GetEventCategory(string eventCategoryLabel);
      string GetPrivLabel(string privName);
      string GetPrivSummary(string privName);
   }
}
