/*
 * Chooses and builds object set providers for a container. NewPartialUpdatesObjectSetProvider
 * picks topology, container view or relational from the container's type and whether the listed
 * type is a virtual machine. GetPartialUpdatesObjectSetProvider then creates the chosen class.
 * NewLiveDeltaObjectSetProviderAsync does the same, except that for a folder whose inventory
 * topology is not yet built it first asks the folder for its child types and reports the provider
 * or the error through a callback. The remaining factories pick a filter-order provider or pass
 * their arguments straight to one.
 */
using System;
using Vmomi;

using VirtualInfrastructure.Utils;

using VirtualInfrastructure.Providers;

namespace VirtualInfrastructure.ObjectSetProvider
{
   /// <summary>
   /// Result handed to the asynchronous factory callback. It holds either a provider with a null
   /// error, or a null provider with the error that stopped its creation.
   /// </summary>
   public class LiveObjecSetProviderReturnHandlerArgs<T>
   {
      private readonly PartialUpdatesObjectSetProvider<T> _provider;
      private readonly Exception _error;

      public PartialUpdatesObjectSetProvider<T> Provider
      {
         get { return _provider; }
      }

      public Exception Error
      {
         get { return _error; }
      }

      public LiveObjecSetProviderReturnHandlerArgs(PartialUpdatesObjectSetProvider<T> provider, Exception error)
      {
         _provider = provider;
         _error = error;
      }
   }

   public class Factory
   {
      private enum LiveProviderType
      {
         Topology,
         ContainerView,
         Relational,
      }
      
      public static PartialUpdatesObjectSetProvider<T> NewPartialUpdatesObjectSetProvider<T> (ManagedEntity container, System.Type[] type) where T : ManagedEntity
      {
         // Only the first listed type is checked. A null or empty list counts as not a virtual
         // machine.
         bool typeIsAVM = ((type!=null) &&
                           (type.Length > 0) &&
                           (typeof(VirtualMachine).IsAssignableFrom(type[0])));
         
         // Relational is used for any container that none of the branches below matches.
         LiveProviderType providerType=LiveProviderType.Relational;
         
         //live partial evented osp factory method, choose between the three implementations ..
         if (container is Datacenter || container is ResourcePool)
         {
            //datacenter/rootRP/childRP, use topology
            providerType=LiveProviderType.Topology;
         }
         else if (container is HostSystem)
         {
            //host, use container view
            providerType=LiveProviderType.ContainerView;
         }
         else if (container is ComputeResource)
         {
            //cluster listing VMs uses container view, else topology
            if ((container is ClusterComputeResource) && typeIsAVM)
            {
               // Reached only for a cluster listing virtual machines. A cluster listing hosts, or
               // any non-cluster compute resource, falls through to topology.
               providerType=LiveProviderType.ContainerView;
            }
            else
            {
               providerType=LiveProviderType.Topology;
            }
         }
         else if (container is Folder)
         {
            //compute resource folder listing VMs uses container view, else topology
            bool isComputeResourceFolder = 
               VmomiSupport.Inventory.Utils.IsComputeResourceFolder(container as Folder);

            // A container view is used only for a compute resource folder listing virtual
            // machines; every other folder uses topology.
            providerType = (isComputeResourceFolder && typeIsAVM) ?
                                LiveProviderType.ContainerView :
                                    LiveProviderType.Topology;
         }

         return GetPartialUpdatesObjectSetProvider<T>(providerType, container, type);
      }

      public static void NewLiveDeltaObjectSetProviderAsync<T>(ManagedEntity container, System.Type[] type, NotifyHandler<LiveObjecSetProviderReturnHandlerArgs<T>> callback) where T : ManagedEntity
      {
         Folder folder = container as Folder;
         // When the topology is built, the folder's kind is read from it. Otherwise the folder's
         // child types are fetched from the server first.
         if(folder != null && !VmomiSupport.Inventory.Utils.IsTopologyConstructed(container.Service.Inventory.Topology))
         {
            CreateLiveProviderForFolder(folder, type, callback);
         }
         else
         {
            PartialUpdatesObjectSetProvider<T> osProvider = NewPartialUpdatesObjectSetProvider<T>(container, type);
            // On this path the callback runs synchronously on the caller's thread, with a null
            // error.
            DoCallback(callback, osProvider, null);
         }
      }

      private static PartialUpdatesObjectSetProvider<T> GetPartialUpdatesObjectSetProvider<T> (LiveProviderType providerType, ManagedEntity container, System.Type[] type) where T : ManagedEntity
      {
         switch (providerType)
         {
            case LiveProviderType.ContainerView:
               return new ContainerViewObjectSetProviderImpl<T>(container, type);
            
            case LiveProviderType.Topology:
           
               return new TopologyObjectSetProviderImpl<T>(container, type);
            
            case LiveProviderType.Relational:
               return new RelationalLiveObjectSetProviderImpl<T>(container, type);
            
            default:
               // Reached only for a value outside the three cases, and then yields a null
               // provider.
               return null;
         }
      }
      
      private static void CreateLiveProviderForFolder<T>(Folder folder, System.Type[] type, NotifyHandler<LiveObjecSetProviderReturnHandlerArgs<T>> callback) where T : ManagedEntity
      {
         // Runs asynchronously: the delegate fires when the child type property arrives.
         folder.GetChildType(delegate(PropertyInvocation method)
         {
            bool isComputeResourceFolder = false;
            PartialUpdatesObjectSetProvider<T> osProvider = null;
            if(method.Error == null)
            {
               TypeArray arrayOfTypes = method.ReturnValue as TypeArray;
               if(arrayOfTypes != null)
               {
                  foreach(System.Type innerType in arrayOfTypes)
                  {
                     // A child type counts when ComputeResource is that type or derives from it.
                     // Unlike the synchronous path, the listed type is not checked, so any compute
                     // resource folder gets a container view provider.
                     if(innerType.IsAssignableFrom(typeof(ComputeResource)))
                     {
                        isComputeResourceFolder = true;
                        break;
                     }
                  }
               }
               LiveProviderType providerType = isComputeResourceFolder ?
                                                       LiveProviderType.ContainerView :
                                                          LiveProviderType.Topology;
               osProvider = GetPartialUpdatesObjectSetProvider<T>(providerType, folder, type);
            }
            // On error no provider is built, and the error is passed on with a null provider.
            DoCallback(callback, osProvider, method.Error);
            return;
         });
      }

      private static void DoCallback<T>(NotifyHandler<LiveObjecSetProviderReturnHandlerArgs<T>> callback, PartialUpdatesObjectSetProvider<T> provider, System.Exception error)
      {
         LiveObjecSetProviderReturnHandlerArgs<T> args = new LiveObjecSetProviderReturnHandlerArgs<T>(provider, error);
         callback(args);
      }

      public static FullUpdatesObjectSetProvider<T> NewFullUpdatesObjectSetProvider<T>(ManagedEntity container, System.Type type) where T : ManagedEntity
      {
         // Container view based when Utils.CanCreateContainerViewFor allows it, otherwise
         // relational.
         if(Utils.CanCreateContainerViewFor(container))
         {
            return new ContainerViewBasedFilterOrderObjectSetProviderImpl<T>(container, type);
         }
         return new RelationalFilterOrderObjectSetProviderImpl<T>(container, type);
      }

      public static LiveFilterOrderObjectSetProvider<T> NewLiveFilterOrderObjectSetProvider<T>(VmomiSupport.Service service, bool useQsvcAsSource,
         ManagedEntity container, System.Type listedType, int automaticRetrieveInterval) where T : ManagedEntity
      {
         // No selection happens here; every argument is handed through unchanged.
         return new LiveFilterOrderObjectSetProviderImpl<T>(service, useQsvcAsSource,
            container, listedType, automaticRetrieveInterval);
      }
   }
}
