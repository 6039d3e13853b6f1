/*
 * Extends UpdatesManager2 with notifications that the connection was dropped and later restored.
 */
namespace VirtualInfrastructure
{
    internal interface UpdatesManagerInternal : UpdatesManager2
    {
        void ConnectionDropped();

        void ConnectionRestored();
    }
}
