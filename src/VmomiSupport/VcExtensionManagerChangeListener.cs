namespace VmomiSupport
{
    /// <summary>
    /// A callback which will be invoked when the underlying extension manager changes on the service.
    /// </summary>
    /// <param name="newExtManager">The new return object from the method. The old references must be
    /// discarded and the new references must be used instead.</param>
    public delegate void VcExtensionManagerChangeListener(VcExtensionManager newExtManager);
}
