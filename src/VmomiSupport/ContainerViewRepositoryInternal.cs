namespace VmomiSupport
{
    /// <summary>
    /// Exposes internal operations on the ContainerViewRepository.
    /// </summary>
    internal interface ContainerViewRepositoryInternal : ContainerViewRepository
    {
        /// <summary>
        /// Gets or sets enabled state of the container view repository.
        /// </summary>
        bool Enabled
        {
            get;
            set;
        }
    }
}
