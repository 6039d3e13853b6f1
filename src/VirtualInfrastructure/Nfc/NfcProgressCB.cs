/*
 * Declares a progress callback marshalled with the cdecl convention, taking an opaque native
 * pointer and an Int32 percentDone value and returning a bool.
 */
namespace VirtualInfrastructure.Nfc
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool NfcProgressCB(IntPtr cbData, Int32 percentDone);
}
