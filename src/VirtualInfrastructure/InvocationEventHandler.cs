/*
 * Declares a callback delegate that receives one Vmomi.View Invocation and returns nothing.
 */
namespace VirtualInfrastructure
{
    using Vmomi.View;

    public delegate void InvocationEventHandler(Invocation inovocation);
}
