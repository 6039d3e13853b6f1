/*
 * Declares an internal, disposable catalog manager contract built on CatalogManager2, adding a
 * settable VmomiSupport Service and a WaitForLoad method.
 */
namespace VirtualInfrastructure.Localization
{
    using System;
    using VirtualInfrastructure;
    using VmomiSupport;

    internal interface CatalogManagerInternal : CatalogManager2, IDisposable
    {
        VmomiSupport.Service Service
        {
            get;
            set;
        }

        void WaitForLoad();
    }
}//end namespace VirtualInfrastructure.Localization
