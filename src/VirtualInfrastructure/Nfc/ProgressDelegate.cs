/*
 * Declares a progress callback that takes current and total counts as longs and returns a bool.
 */
namespace VirtualInfrastructure.Nfc
{
    public delegate bool ProgressDelegate(long now, long total);
}
