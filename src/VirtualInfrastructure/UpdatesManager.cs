using System;
using System.Collections.Generic;
using Vmomi.Core;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Creates property filters on the server and hands each filter's updates to the handler that
   /// asked for it, in priority order (read off Updates.ManagerImpl).
   /// </summary>
   public interface UpdatesManager
   {
      PropertyCollector PropertyCollector { get; set; }

      void ReserveUpdateNotificationPriority(UpdatesHandler handler);

      FilterTicket CreateFilter(PropertyCollector.FilterSpec spec, bool partialUpdates, UpdatesHandler uHandler);

      FilterTicket CreateFilter(FilterCreationHandler fcHandler, PropertyCollector.FilterSpec spec,
         bool partialUpdates, UpdatesHandler uHandler);

      FilterCreationHandler DefaultActionBeforeCreateFilter { get; set; }

      FilterCreationHandler DefaultActionAfterCreateFilter { get; set; }

      ErrorHandler OnUpdateRetrievalError { get; set; }

      bool Enabled { get; set; }

      void RemoveAssociatedFilters(UpdatesHandler h);

      void Remove(PropertyCollector.Filter f);
   }

   /// <summary>
   /// An updates manager whose longest single wait for updates can be set.
   /// </summary>
   public interface UpdatesManager2 : UpdatesManager
   {
      int MaxWaitForUpdatesSecs { get; set; }
   }

   /// <summary>
   /// What a filter creation was asked for and, once done, what it gave.
   /// </summary>
   public interface CreateFilterArgs
   {
      PropertyCollector.FilterSpec Spec { get; }

      bool PartialUpdates { get; }

      UpdatesHandler UpdatesHandler { get; }

      FilterTicket Ticket { get; }

      PropertyCollector.Filter Filter { get; }

      Exception Error { get; }
   }

   /// <summary>
   /// Stands for a filter being created; disposing it removes the filter, even one still pending.
   /// </summary>
   public interface FilterTicket : IDisposable
   {
      FilterTicketState State { get; }

      PropertyCollector.Filter Filter { get; }

      Exception Error { get; }
   }

   public enum FilterTicketState
   {
      PENDING,
      SUCCEEDED,
      FAILED,
      DONE,
   }

   /// <summary>
   /// A source of raw property-collector updates that listeners can widen with extra properties.
   /// </summary>
   public interface RawUpdatesProvider
   {
      IList<PropertyCollector.PropertySpec> ExtraPropertiesRequested { get; }

      UpdatesHandler RawUpdatesListeners { get; set; }
   }
}
