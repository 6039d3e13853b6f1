/*
 * Declares a callback that receives the sending VcExtensionManager, the updated extensions, and
 * the removed extensions as strings.
 */
namespace VmomiSupport
{
    using System.Collections.Generic;

    using Vmomi;
    using Vmomi.Alarm;

    public delegate void VcExtensionChangeListener(VcExtensionManager sender, 
        IEnumerable<Vmomi.Extension> updatedExtensions, 
        IEnumerable<string> removedExtensions);
}
