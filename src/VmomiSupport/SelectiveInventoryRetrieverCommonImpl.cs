using System;
using System.Collections.Generic;

using Vmomi;
using static Vmomi.Core.PropertyCollector;
using Vmomi.View;

using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

using VirtualInfrastructure.Utils.Collections;



namespace VmomiSupport {        
    internal abstract class SelectiveInventoryRetrieverCommonImpl: SelectiveInventoryRetriever, IDisposable {
        private ViewManager                                    _viewManager;
        private Services.ServiceInternal                       _service;
        private ErrorHandler                                  _errorListeners;
        // This method is called before any use of this object.
        //
        public abstract void Initialize(UpdatesHandler callback);
        public abstract void Dispose();

        // Starts container(s) population.
        // 
        // based on invocType, methods will retrieve data either synchronously or 
        // asynchronously. The returned result is not important, since we need to subscribe
        // to inventory udpates. Only thing matters is if application should block until it receives
        // updates. (Async will not block).
        public abstract void OpenContainers(List<InventoryTreeNode> nodes, InvocationType invocType);
        
        // This only matter if in background retrieval, it closes the container. Also,
        // It will not remove nodes that are already in the inventory. It it does not know
        // about the container, this will NOT result in an error.
        //
        public abstract void CloseContainers(List<InventoryTreeNode> nodes);


        public abstract void OpenContainers(List<ManagedEntity> entities, InvocationType invocType);
        public abstract void CloseContainers(List<ManagedEntity> entities);



        public abstract void EnsureAncestrallyAvailable(ManagedObject entity,
                                                        PropertyPath parentPathToUse,
                                                        InvocationType invocType);


        protected VirtualInfrastructure.Utils.Logger Log {
            get {
                        // Until Service is assigned, a placeholder logger is returned instead of
                        // null.
                        if (_service == null) {
                return VirtualInfrastructure.Utils.Logger.Unknown;
            } else {
                return _service.Log;
            }
        }
    }

     protected VirtualInfrastructure.Utils.Diagnostics VIDebug {
        get {
            // Until Service is assigned, a placeholder diagnostics object is returned instead of
            // null.
            if (_service == null) {
                return VirtualInfrastructure.Utils.Diagnostics.Unknown;
            } else {
                return _service.VIDebug;
            }
        }
   }     

     protected InventoryDataInternal Inventory {
        get {
            // Null until Service is assigned. Subclasses such as ContainerViewManager dereference
            // it without checking.
            return _service == null ? null : _service.Inventory;
        }
     }


       public ViewManager ViewManager {
             get {
                         return _viewManager;
             }
             set {
                         // Reassigning the same view manager is a no-op. A second, different
                         // assignment trips the assert but is still stored.
                         if (_viewManager == value) {
                                        return;
                         }
                         VIDebug.Assert(_viewManager == null, "can only set it once");
                         _viewManager = value;
             }
       }


       public Services.ServiceInternal Service {
             get {
                         return _service; 
             }
             set {
                         if (_service == value) {
                                        return;
                         }
                         // Switching directly between two different services trips the assert.
                         // Setting to null and back is allowed.
                         VIDebug.Assert(_service == null || value == null, "can only set it once");
                         _service = value;
             }
       }
       public ErrorHandler ErrorListeners {
             get {
                         return _errorListeners;
             }
             set {
                         _errorListeners = value;
             }
       }

    }

}
