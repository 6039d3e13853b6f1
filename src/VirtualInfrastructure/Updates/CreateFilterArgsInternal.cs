/*
 * Extends CreateFilterArgs with a completion callback that is passed the created property
 * collector filter and an exception.
 */
namespace VirtualInfrastructure.Updates
{
    using System;

    using PropertyCollector = Vmomi.Core.PropertyCollector;

    internal interface CreateFilterArgsInternal : CreateFilterArgs
    {
        void OnCreateCompleted(PropertyCollector.Filter filter, Exception error);
    }
}
