/*
 * Declares the internal contract for a dispatcher bound to a settable Vmomi property collector.
 * Callers create filters through it, remove them one at a time or all at once for an updates
 * handler, and reserve notification priority for a handler. It can be switched on and off, told
 * when the connection drops and is restored, and given both an update retrieval error handler and
 * a maximum wait in seconds.
 */
namespace VirtualInfrastructure.Updates
{
    using Vmomi.Core;

    internal interface PollerDispatcher
    {
        Vmomi.Core.PropertyCollector PropertyCollector
        {
            get;
            set;
        }

        /// <summary>
        /// The handler that will be invoked whenever the process of polling
        /// for updates fails.
        /// </summary>
        ErrorHandler OnUpdateRetrievalError { get; set; }

        bool Enabled { get; set; }

        void ConnectionDropped();

        void ConnectionRestored();

        void ReserveUpdateNotificationPriority(UpdatesHandler handler);

        void CreateFilter(FilterCreationHandler fcHandler,
                          CreateFilterArgsInternal args);

        void RemoveAssociatedFilters(UpdatesHandler h);

        bool Remove(PropertyCollector.Filter f);

        int MaxWaitForUpdatesSecs
        {
            get;
            set;
        }
    }
}
