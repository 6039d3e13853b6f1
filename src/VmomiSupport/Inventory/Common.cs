/*
 * Builds the property-collector requests that load inventory entities, and turns what the
 * collector returns into typed inventory tree nodes. InventoryObjectProperties decides which
 * properties to fetch for each managed type. The filter-spec and object-spec builders pair that
 * list with the objects, or the traversal paths, to query. FetchObjects sends one filter through
 * the service's property collector, and CreateNodesFrom makes a node per returned object with
 * NewNode. Each returned property is then passed through ApplyPropertyDataToNode, which later
 * change updates also call with an add, remove or assign operation. Parent and child links between
 * fetched nodes are left for callers to set.
 */
using System;
using System.Collections.Generic;

using static Vmomi.Core.PropertyCollector;
using Vmomi;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

using VmomiSupport;
using VmomiSupport.Services;

namespace VmomiSupport.Inventory
{
   /// <summary>
   /// Has only static members and no fields. Any state these helpers read or change lives in the
   /// service, inventory and node objects passed in.
   /// </summary>
   internal class Common
   {
      /// <summary>
      /// Its paths are merged into every spec list built by InventoryObjectProperties, after the
      /// per-type specs and any extra requested properties.
      /// </summary>
      internal static PropertyPathSet InventoryRetrievalProperties
      {
         get {
            // A new set is made on every read, so callers never share or change one instance.
            PropertyPathSet pps = new PropertyPathSet(0);
            return pps;
         }
      }

      /// <summary>
      /// Builds the per-type property specs that the property collector should return for inventory
      /// entities. Most blocks are kept only when types is null or contains their type. The
      /// ManagedEntity base spec and the closing VirtualApp summary spec ignore types.
      /// includeLengthProperties adds only the Length of child arrays, which gives child counts
      /// without fetching the children. isSingleHost drops the StoragePod and VirtualApp specs.
      /// options adds HostSystem datastore and network references. Each path requested here needs a
      /// branch in ApplyPropertyDataToNode, or that method returns false for it.
      /// </summary>
      internal static PropertySpecArray InventoryObjectProperties(
                                  IList<PropertySpec> extraPropertiesRequested,
                                  bool includeLengthProperties,
                                  InventoryRetrievingOptions options,
                                  VirtualInfrastructure.TypeArray types,
                                  bool isSingleHost)
      {
         // Collects the specs in the order they are built below. Extra requested properties and
         // InventoryRetrievalProperties are merged in only at the end.
         PropertySpecArray allPropSpecs = new PropertySpecArray();
            
         //Vmomi.ManagedEntity
         PropertySpec propSpec = PropertySpec.NewInstance();
         // Added whatever types holds. Name, parent and status apply to every entity, and
         // ApplyPropertyDataToNode uses Parent to place each node in the tree.
         propSpec.Type = typeof(Vmomi.ManagedEntity);
         propSpec.PathSet.Append(MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name);
         propSpec.PathSet.Append(MetaTypes.Vmomi.ManagedEntity.PropertyPath.Parent);
         propSpec.PathSet.Append(MetaTypes.Vmomi.ManagedEntity.PropertyPath.OverallStatus);
         allPropSpecs.Append(propSpec);  

         //Vmomi.Folder
         if (types == null || types.Contains(typeof(Vmomi.Folder))) {
            // ChildType is what ApplyPropertyDataToNode uses to set FolderNode.FolderType from the
            // first non-Folder child type.
            propSpec = PropertySpec.NewInstance();
            propSpec.Type = typeof(Vmomi.Folder);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Folder.PropertyPath.ChildType);
            // ChildEntity.Length becomes node.ChildCount, which HasNodesForAllDescendants compares
            // with the number of child nodes actually loaded.
            if (includeLengthProperties)
               propSpec.PathSet.Append(MetaTypes.Vmomi.Folder.PropertyPath.ChildEntity.Length);
            allPropSpecs.Append(propSpec);
         }  

         //Vmomi.ComputeResource, Vmomi.HostSystem
         if (types == null || types.Contains(typeof(Vmomi.ComputeResource))) {
            // Without length properties no ComputeResource spec is added at all. When it is added,
            // Host.Length is applied only to cluster nodes, as NumHosts.
            if (includeLengthProperties) {
               propSpec = PropertyCollectorOps.ToPropertySpec(
                     MetaTypes.Vmomi.ComputeResource.PropertyPath.Host.Length);
               allPropSpecs.Append(propSpec);
            }
         }  

         //Vmomi.StoragePod
         if (types == null || types.Contains(typeof(Vmomi.StoragePod))     ) {
            // For a single host the StoragePod spec is skipped entirely, so storage pod nodes get
            // no capacity, free-space or DRS values from this list.
            if (!isSingleHost)
            {
               //other properties available from the object
               //summary: capacity/freespace/name - another roundtrip needed

               propSpec = PropertyCollectorOps.ToPropertySpec(
                                          MetaTypes.Vmomi.StoragePod.PropertyPath.Summary_.Capacity,
                                          MetaTypes.Vmomi.StoragePod.PropertyPath.Summary_.FreeSpace,
                                          MetaTypes.Vmomi.StoragePod.PropertyPath.PodStorageDrsEntry.StorageDrsConfig.PodConfig.Enabled);
               allPropSpecs.Append(propSpec);
            }
         }

         //Vmomi.VirtualApp
         if (!isSingleHost) {
            // vApp specs exist only for multi-host inventories. Summary_ here is requested again
            // by the unconditional block further down.
            if (types == null || types.Contains(typeof(Vmomi.VirtualApp)))  {
               propSpec = PropertyCollectorOps.ToPropertySpec(
                                          MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentFolder,
                                          MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentVApp,
                                          MetaTypes.Vmomi.VirtualApp.PropertyPath.Summary_,
                                          MetaTypes.Vmomi.VirtualApp.PropertyPath.VAppConfig.ManagedBy);
               allPropSpecs.Append(propSpec);
            }
         }
                  
         //Vmomi.ResourcePool
         if (types == null || 
             types.Contains(typeof(Vmomi.ResourcePool)) ||
             types.Contains(typeof(Vmomi.VirtualApp)))  {            
            // The block is also entered when only VirtualApp is requested. A vApp is handled as a
            // resource pool, and its pool and VM counts land on a ResourcePoolNode.
            if (includeLengthProperties) {
               propSpec = PropertyCollectorOps.ToPropertySpec(
                                          MetaTypes.Vmomi.ResourcePool.PropertyPath.ResourcePool_.Length,
                                          MetaTypes.Vmomi.ResourcePool.PropertyPath.Vm.Length);
               allPropSpecs.Append(propSpec);
            }
         }
         
         //Vmomi.DVS
         if (types == null || types.Contains(typeof(Vmomi.DistributedVirtualSwitch)))  {
            //Capability is deprecated - Vim.DVS.Capability used instead at the Host level
            //Bug 1250710: Ensure VC server reconstructs complete DVS configs in 
            //             the case of upgrades from 4.0 to 4.1. 
            //These properties are for VIC 5.1 backward compatibility
            propSpec = PropertyCollectorOps.ToPropertySpec(
                           MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Config.Uuid,
                           MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Capability_,
                           MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Config.UplinkPortgroup, 
                           MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Config.NumPorts);
            // Uuid, Capability_, UplinkPortgroup and NumPorts map onto DVSNode fields. NumPorts is
            // applied only when the node is a DVSNodeImpl.
            allPropSpecs.Append(propSpec);
         }
         
         //Vmomi.Dvs.DistributedVirtualPortGroup
         if (types == null || types.Contains(typeof(Vmomi.Dvs.DistributedVirtualPortgroup))) {
            // A port group's switch, key and port count are fetched through its Config. The port
            // count is stored only on DVPortgroupNodeImpl nodes.
            propSpec = PropertySpec.NewInstance();
            propSpec.Type = typeof(Vmomi.Dvs.DistributedVirtualPortgroup);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Dvs.DistributedVirtualPortgroup.PropertyPath.Config.DistributedVirtualSwitch);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Dvs.DistributedVirtualPortgroup.PropertyPath.Config.Key);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Dvs.DistributedVirtualPortgroup.PropertyPath.Config.NumPorts);
            allPropSpecs.Append(propSpec);  
         }  

         //Vmomi.HostSystem
         if (types == null || types.Contains(typeof(Vmomi.HostSystem)))  {
            //Summary.Runtime.InMaintenanceMode is sufficient, so not retrieving
            //MaintenanceCapable here.
            propSpec = PropertyCollectorOps.ToPropertySpec(
                           MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Runtime.ConnectionState,
                           MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Runtime.PowerState,
                           MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Config.VmotionEnabled,
                           MetaTypes.Vmomi.HostSystem.PropertyPath.Capability,
                           MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Runtime.InMaintenanceMode,
                           MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Config.Product,
                           MetaTypes.Vmomi.HostSystem.PropertyPath.ConfigIssue); 
                           
            // Capability is fetched whole here. Later changes to paths below it are written into
            // the stored Capability object rather than replacing it.
            allPropSpecs.Append(propSpec);

            //vc 4.0 : performance optimization : 
            //Retrieve HostSystem's child network and datastore references 
            //at the same time when host system objects are retrieved (in the
            //initial retrieve properties call)
            if (options != InventoryRetrievingOptions.None ) {
               // Masking the flags enum and converting the result gives true when that bit is set.
               // For example, options = Datastore | Network adds both specs, and options = Network
               // adds only the second one.
               if (Convert.ToBoolean(options & InventoryRetrievingOptions.Datastore)) {
                  propSpec = PropertyCollectorOps.ToPropertySpec(
                                 MetaTypes.Vmomi.HostSystem.PropertyPath.Datastore);
                  allPropSpecs.Append(propSpec);
               }
               // Host network references are applied through the same Network branches that handle
               // datacenter networks.
               if (Convert.ToBoolean(options & InventoryRetrievingOptions.Network)) {
                  propSpec = PropertyCollectorOps.ToPropertySpec(
                                 MetaTypes.Vmomi.HostSystem.PropertyPath.Network);
                  allPropSpecs.Append(propSpec);
               }
            }
         }

         //Vmomi.VirtualMachine
         if (types == null || types.Contains(typeof(Vmomi.VirtualMachine)))  {
            //1024 : fetch the properties used to create additional nodes on the
            //inventory client side.
            propSpec = PropertyCollectorOps.ToPropertySpec(
                           MetaTypes.Vmomi.VirtualMachine.PropertyPath.ResourcePool,
                           MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime,
                           MetaTypes.Vmomi.VirtualMachine.PropertyPath.Summary.Config.Template,
                           MetaTypes.Vmomi.VirtualMachine.PropertyPath.Capability.MultipleSnapshotsSupported,
                           MetaTypes.Vmomi.VirtualMachine.PropertyPath.Config.FtInfo,
                           MetaTypes.Vmomi.VirtualMachine.PropertyPath.ParentVApp,
                           MetaTypes.Vmomi.VirtualMachine.PropertyPath.Capability.RecordReplaySupported,
                           MetaTypes.Vmomi.VirtualMachine.PropertyPath.Config.ManagedBy);

            // Runtime is fetched as one data object, so connection state, power state, host,
            // question and FT state arrive together in a single property.
            allPropSpecs.Append(propSpec);
         }

         //Vmomi.VirtualMachine,
         //Vmomi.VirtualApp
         if (!isSingleHost) {
            // Added whenever the inventory is not single-host, whatever types holds. This is the
            // same path as the VirtualApp block above, so it may be a duplicate.
            propSpec = PropertyCollectorOps.ToPropertySpec(
                        MetaTypes.Vmomi.VirtualApp.PropertyPath.Summary_);
            allPropSpecs.Append(propSpec);
         }
         
         //Vmomi.Datastore
         if (types == null || types.Contains(typeof(Vmomi.Datastore))) {
            // Summary_.MaintenanceMode arrives as a value that ApplyPropertyDataToNode maps to the
            // enum by name. A null value leaves the node's state as it was.
            propSpec = Vmomi.Core.PropertyCollector.PropertySpec.NewInstance();
            propSpec.Type = typeof(Vmomi.Datastore);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.Accessible);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.Type);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.MaintenanceMode);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.Capacity);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.FreeSpace);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.Uncommitted);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.MultipleHostAccess);
            // PerFileThinProvisioningSupported is cast straight to bool, so the server must return
            // a value for it.
            propSpec.PathSet.Append(MetaTypes.Vmomi.Datastore.PropertyPath.Capability_.PerFileThinProvisioningSupported);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Datastore.PropertyPath.Host);
            propSpec.PathSet.Append(MetaTypes.Vmomi.Datastore.PropertyPath.Info_);
            allPropSpecs.Append(propSpec);
         }

         //Vmomi.ClusterComputeResource
         if (types == null || types.Contains(typeof(Vmomi.ClusterComputeResource))) {
            // The whole DRS and DAS config objects are fetched. Later changes to single fields
            // under them are written into these stored objects, so those objects must already be
            // set.
            propSpec = PropertySpec.NewInstance();
            propSpec.Type = typeof(Vmomi.ClusterComputeResource);
            propSpec.PathSet.Append(MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DrsConfig);
            propSpec.PathSet.Append(MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DasConfig);
            allPropSpecs.Append(propSpec);  
         }

         //Retrieve the requested properties on each type...
         if (extraPropertiesRequested != null && extraPropertiesRequested.Count >0) {
            //We may have duplicate specifications in the array. 
            //The PropertyCollector takes care of duplicates, and also, 
            //PropertyContainer has a override for == and != operators;
            //equal PropertyPaths will therefore match. 

            PropertyCollectorOps.Merge2ndInto1st(allPropSpecs, extraPropertiesRequested);
         }

         // Merged last, so these paths are present even when no extra properties were requested.
         PropertyCollectorOps.Merge2ndInto1st(allPropSpecs, InventoryRetrievalProperties);
         return allPropSpecs;
      }

      /// <summary>
      /// Requests no host datastore or network references, and passes null types so that specs for
      /// every type are built.
      /// </summary>
      internal static PropertySpecArray InventoryObjectProperties(
                                  IList<PropertySpec> extraPropertiesRequested,
                                  bool includeLengthProperties,
                                  bool isSingleHost)
      {
         // do not get all the network references anymore (performance optimized)
         // This was a workaround for a Number of ports bug, with a fix introduced for that bug now.
         // pass in null for TypeArray as we want the properties for all types anyway.
         return InventoryObjectProperties(extraPropertiesRequested,
               includeLengthProperties,
               InventoryRetrievingOptions.None,
               null,
               isSingleHost);
      }

      /// <summary>
      /// Copies one property value, named by its full path, onto the matching field of an inventory
      /// node, both on first retrieval and on later changes. Paths are tested in a fixed order and
      /// the first match wins. The casts assume the node has the type that owns the property, so a
      /// node of another type throws. Whole Datastore or Network arrays are replaced on an exact
      /// path match. Element paths, whose Super is the array path, use changeOp to add or remove
      /// one item.
      /// </summary>
      internal static bool ApplyPropertyDataToNode(PropertyPath propName, object propVal,
                                                   InventoryTreeNodeInternal node, 
                                                   Change.Op changeOp)
      {
         // Name and status apply to every node type, so they are checked first with no type test.
         if (propName == MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name) {
            node.Name = (string)propVal;
            return true;
         }
         if (propName == MetaTypes.Vmomi.ManagedEntity.PropertyPath.OverallStatus) {
            node.OverallStatus = (Vmomi.ManagedEntity.Status)propVal;
            return true;
         }
         // A VM node gets special handling because a VM inside a vApp may report a null Parent
         // while its ResourcePool is the vApp.
         if (propName == MetaTypes.Vmomi.ManagedEntity.PropertyPath.Parent) {
            if (node is VirtualMachineNode) {
               VirtualMachineNode vmNode = node as VirtualMachineNode;
               // This works only if ResourcePool was already applied. For example, a VM whose pool
               // is a vApp and whose Parent arrives as null keeps the vApp as its parent. If the
               // pool is unknown, Parent becomes null.
               if (propVal == null && vmNode.ResourcePool is VirtualApp) {
                  //VM can have vApp as a parent just like a resource pool, 
                  //so vm's recorded parent will be a resource pool.
                  //vApp information is obtained through a separate property in this function.
                  node.Parent = vmNode.ResourcePool;
               }
               else {
                  node.Parent = (ManagedObject)propVal;
               }
            }
            else {
               node.Parent = (ManagedObject)propVal;
            }
            return true;
         }
         // Assumes a VM node, since the `as` cast yields null for any other node type.
         if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.ResourcePool)
         {
            VirtualMachineNode vmNode = node as VirtualMachineNode;

            // VirtualApp derives from ResourcePool here, so a vApp is stored in the same field as
            // an ordinary pool.
            vmNode.ResourcePool = (Vmomi.ResourcePool)propVal;
            // When the pool is a vApp, the vApp becomes the tree parent whichever order the Parent
            // and ResourcePool properties arrive in, as long as Parent is null.
            if (vmNode.ResourcePool is Vmomi.VirtualApp)
            {
               node.Parent = vmNode.ResourcePool;
            }

            return true;
         }
         // Non-folder nodes and a null value leave FolderType unchanged, but the path still counts
         // as recognized.
         if (propName == MetaTypes.Vmomi.Folder.PropertyPath.ChildType) {
            if (node is FolderNode && propVal != null)
            {
               System.Type type;
               // Scans from index 0 and skips Folder entries. For example, [Folder,
               // VirtualMachine, VirtualApp] gives VirtualMachine as the folder type.
               int i = 0;
               do {
                  type = ((VirtualInfrastructure.TypeArray)propVal)[i++];
               } while (type == typeof(Vmomi.Folder));

               // A folder whose first non-Folder child type is VirtualApp is typed as a VM folder.
               // For example, [Folder, VirtualApp] gives VirtualMachine.
               if (type == typeof(Vmomi.VirtualApp))
               {
                  type = typeof(Vmomi.VirtualMachine);
               }

               ((FolderNode)node).FolderType = type;
            }
            return true;
         }

         // An exact match on the array path replaces the whole array. Any other node type is
         // ignored and the path still returns true.
         if (propName == MetaTypes.Vmomi.Datacenter.PropertyPath.Datastore ||
             propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Datastore)
         {
            if (node is DatacenterNode) {
               ((DatacenterNode)node).Datastores = (Vmomi.DatastoreArray)propVal;
            }
            else if (node is HostSystemNode){
               ((HostSystemNode)node).Datastores = (Vmomi.DatastoreArray)propVal;
            }
            return true;
         }

         // Super matches when propName addresses one element of a datastore array, so only that
         // element is added or removed, according to changeOp.
         if (propName.Super == MetaTypes.Vmomi.Datacenter.PropertyPath.Datastore ||
             propName.Super == MetaTypes.Vmomi.HostSystem.PropertyPath.Datastore)
         {
            // On add, the existing array must already be set, since the value is appended to it.
            if (changeOp == Change.Op.add)
            {
               if (node is DatacenterNode) {
                  ((DatacenterNode)node).Datastores.Append((Datastore)propVal);
               }
               else if (node is HostSystemNode) {
                  ((HostSystemNode)node).Datastores.Append((Datastore)propVal);
               }
            }
            else if (changeOp == Change.Op.remove ||
                     changeOp == Change.Op.indirectRemove)
            {
               // Removal needs the owning inventory's service to turn the element key back into a
               // Datastore object. Without an owner, nothing is removed.
               if (node.Owner != null) //bug 957878
               { 
                  // ArrayKey is the element's key in the path. The datastore object is found by
                  // that key in the service's ManagedObjects, then removed by reference.
                  string arrayKey = propName.ArrayKey;
                  Datastore datastore = (Datastore)node.Owner.Service
                                             .ManagedObjects[typeof(Datastore), arrayKey];
                  
                  if (node is DatacenterNode) {
                     ((DatacenterNode)node).Datastores.Remove(datastore);
                  }
                  else if (node is HostSystemNode) {
                     ((HostSystemNode)node).Datastores.Remove(datastore);
                  }
               }
            }
            return true;
         }
         
         // VMs and vApps both store the parent vApp on their Impl node types. Any other node type
         // ignores the value but the path still returns true.
         if ( propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.ParentVApp ||
              propName == MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentVApp      ) {
            
            if (node is VirtualMachineNodeImpl) {
               ((VirtualMachineNodeImpl)node).ParentVApp = (VirtualApp)propVal;
            }
            else if (node is VirtualAppNodeImpl) {
               ((VirtualAppNodeImpl)node).ParentVApp = (VirtualApp)propVal;
            }  
            return true;
         }
         
         // From here on the branches form one else-if chain that falls through to the shared
         // return true at the end. Only the final else returns false.
         if (propName == MetaTypes.Vmomi.Datacenter.PropertyPath.Network ||
             propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Network)
         {
            if (node is DatacenterNode)
               ((DatacenterNode)node).Networks = (Vmomi.NetworkArray)propVal; 
            else if (node is HostSystemNode)
               ((HostSystemNode)node).Networks = (Vmomi.NetworkArray)propVal; 
         }
         else if (propName.Super == MetaTypes.Vmomi.Datacenter.PropertyPath.Network ||
                  propName.Super == MetaTypes.Vmomi.HostSystem.PropertyPath.Network)
         {
            // The network element handling mirrors the datastore case. Add appends to the existing
            // array, and remove or indirectRemove resolves the element key through the owner's
            // service.
            if (changeOp == Change.Op.add)
            {
               if (node is DatacenterNode)
                  ((DatacenterNode)node).Networks.Append((Vmomi.Network)propVal);
               else if (node is HostSystemNode)
                  ((HostSystemNode)node).Networks.Append((Vmomi.Network)propVal);
            }
            else if (changeOp == Change.Op.remove ||
                     changeOp == Change.Op.indirectRemove)  //bug 798874
            {
               // With no owning inventory the key cannot be resolved, so a network removal is
               // skipped.
               if (node.Owner != null) //bug 957878
               {
                  // The element key taken from the path names the Network object in the service's
                  // ManagedObjects table. That object is then removed from the node's array by
                  // reference.
                  string arrayKey = propName.ArrayKey; 
                  Network network = (Network)node.Owner.Service
                                          .ManagedObjects[typeof(Network), arrayKey];
                  
                  if (node is DatacenterNode)
                     ((DatacenterNode)node).Networks.Remove(network);
                  else if (node is HostSystemNode)
                     ((HostSystemNode)node).Networks.Remove(network);
               }
            }
         }
         else if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Runtime.ConnectionState) {
            ((HostSystemNode)node).ConnectionState = (Vmomi.HostSystem.ConnectionState)propVal;
         }
         else if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Runtime.PowerState) {
            ((HostSystemNode)node).PowerState = (Vmomi.HostSystem.PowerState)propVal;
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime)  {
            //1024: single data object instead of two properties
            Vmomi.Vm.RuntimeInfo runtime = (Vmomi.Vm.RuntimeInfo)propVal;

            ((VirtualMachineNode)node).ConnectionState = runtime.ConnectionState;
            ((VirtualMachineNode)node).PowerState      = runtime.PowerState;
            ((VirtualMachineNode)node).Host            = runtime.Host;
            ((VirtualMachineNode)node).Question        = runtime.Question;
            ((VirtualMachineNodeImpl)node).FaultToleranceState = runtime.FaultToleranceState;
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime.ConnectionState) {
            //At or after VC3.5 FT, (property sets without Runtime.ConnectionState or 
            //Runtime.PowerState)
            //are not used because the changeset will never contain an actual change
            //in that list without a change in the Runtime property itself.  
            ((VirtualMachineNode)node).ConnectionState = (Vmomi.VirtualMachine.ConnectionState)propVal;
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime.FaultToleranceState) {
            ((VirtualMachineNode)node).FaultToleranceState = 
                           (Vmomi.VirtualMachine.FaultToleranceState)propVal;
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime.PowerState) {
            ((VirtualMachineNode)node).PowerState = (Vmomi.VirtualMachine.PowerState)propVal;
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime.Host) {
            ((VirtualMachineNode)node).Host = (Vmomi.HostSystem)propVal;
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Summary.Config.Template) {
            // A null template flag is stored as false, so the node always holds a definite value.
            if (propVal != null)
               ((VirtualMachineNode)node).IsTemplate  = (bool)propVal;  
            else //bug 1053300: from 2.8 to 3.0, there is no longer any template property
               ((VirtualMachineNode)node).IsTemplate = false; 
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime.Question) {
            ((VirtualMachineNode)node).Question = (Vmomi.Vm.QuestionInfo)propVal;
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Capability.MultipleSnapshotsSupported){
            //bug 631433 : ESX 2.5 hosts may have vms w/o the multiple snapshot
            //servicecontentbase.supportsMultipleSnapshots prop retrieval fails, so this prop will be not existing
            if (propVal == null) return true;
            ((VirtualMachineNode)node).MultipleSnapshotsSupported = (bool)propVal;
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Config.FtInfo) {
            // A null FtInfo clears any fault-tolerance info stored earlier, so a VM whose FT
            // configuration goes away loses its FT details.
            if (propVal == null) {
               ((VirtualMachineNode)node).FaultToleranceInfo = null;
               return true;
            }
            
            // Role is always copied. A primary also gets its secondary VMs and a secondary gets
            // its primary VM, while any other config type carries the role only.
            FaultToleranceInfo info = null;
            Vmomi.Vm.FaultToleranceConfigInfo configInfo = 
                                          (Vmomi.Vm.FaultToleranceConfigInfo)propVal;
            if (configInfo != null) {
               info = new FaultToleranceInfo();
               info.Role = configInfo.Role;
               // The primary and secondary cases are tested in turn, so at most one of
               // SecondaryVMs and PrimaryVM is set on the new info.
               if (configInfo is Vmomi.Vm.FaultTolerancePrimaryConfigInfo) {
                  info.SecondaryVMs = ((Vmomi.Vm.FaultTolerancePrimaryConfigInfo)configInfo).Secondaries;
               }
               else if (propVal is Vmomi.Vm.FaultToleranceSecondaryConfigInfo)
               {
                  info.PrimaryVM = ((Vmomi.Vm.FaultToleranceSecondaryConfigInfo)propVal).PrimaryVM;
               }
            }

            ((VirtualMachineNode)node).FaultToleranceInfo = info;
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Capability.RecordReplaySupported){
            // A null value leaves the previous RecordReplaySupported value in place, and the path
            // is still reported as recognized.
            if (propVal == null) return true;
            ((VirtualMachineNode)node).RecordReplaySupported = (bool)propVal;
         }
         else if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Config.ManagedBy) {
            ((VirtualMachineNodeImpl)node).ManagedBy = (Vmomi.Ext.ManagedByInfo)propVal;
         }
         else if (propName == MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.Accessible) {
            ((DatastoreNode)node).Accessible = (bool)propVal;
         }
         else if (propName == MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.Type) {
            ((DatastoreNode)node).DatastoreType = (string)propVal;
         }
         else if (propName == MetaTypes.Vmomi.Datastore.PropertyPath.Capability_.PerFileThinProvisioningSupported) {
            ((DatastoreNode)node).PerFileThinProvisioningSupported = (bool)propVal;
         }
         else if (propName == MetaTypes.Vmomi.Datastore.PropertyPath.Host) {
            ((DatastoreNode)node).Hosts    = (Vmomi.Datastore.HostMountArray)propVal;
         }
         else if (propName == MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.MaintenanceMode) {
            //bug 1074255
            if (propVal != null) {
               ((DatastoreNodeImpl)node).MaintenanceModeState =  
                  (Vmomi.Datastore.Summary.MaintenanceModeState) VirtualInfrastructure.Utils
                  .TypeOps.ValueForServiceGivenEnumName(
                     typeof(Vmomi.Datastore.Summary.MaintenanceModeState), 
                                                                   propVal.ToString());
            }
         }
         else if (node is DatastoreNode && propName == MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.Capacity) {
            ((DatastoreNodeImpl)node).Capacity    = (long)propVal;
         }
         else if (node is DatastoreNode && propName == MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.FreeSpace) {
            ((DatastoreNodeImpl)node).FreeSpace   = (long)propVal;
         }
         else if (node is DatastoreNode && propName == MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.Uncommitted) {
            // A null Uncommitted value leaves the earlier value unchanged rather than clearing it.
            if (propVal != null) {
               ((DatastoreNodeImpl)node).Uncommitted = (long)propVal;
            }
         }
         else if (node is DatastoreNode && propName == MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.MultipleHostAccess) {
            // MultipleHostAccess is likewise kept as it was when the value is null.
            if (propVal != null) {
               ((DatastoreNodeImpl)node).MultipleHostAccess = (bool)propVal;
            }
         }
         else if (propName == MetaTypes.Vmomi.Datastore.PropertyPath.Info_) {
            ((DatastoreNode)node).Info = (Vmomi.Datastore.Info)propVal;
         }
         else if (propName == MetaTypes.Vmomi.StoragePod.PropertyPath.Summary_.Capacity) {
            ((StoragePodNode)node).Capacity = (long)propVal;
         }
         else if (propName == MetaTypes.Vmomi.StoragePod.PropertyPath.Summary_.FreeSpace) {
            ((StoragePodNode)node).FreeSpace = (long)propVal;
         }
         else if (propName == MetaTypes.Vmomi.StoragePod.PropertyPath.PodStorageDrsEntry.StorageDrsConfig.PodConfig.Enabled) {
            ((StoragePodNode)node).DrsEnabled = (bool)propVal;
         }
         else if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Config.VmotionEnabled) {
            ((HostSystemNode)node).VMotionEnabled = (bool)propVal;
         }
         else if(propName == MetaTypes.Vmomi.HostSystem.PropertyPath.ConfigIssue) {
            //bug 1063224 : configssues are not just in HostSystem.Summary.ConfigIssues
            //but also in HostSystem.ConfigIssues.
            //configissues are managed by this hostsystemnode object itself; the upper 
            //layer does not know about the deep config issues.
            //so here we just assign the deep ones always
            ((HostSystemNode)node).ConfigIssues = (Vmomi.Event.EventArray) propVal; 
         }
         else if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Runtime.InMaintenanceMode) {
            ((HostSystemNode)node).InMaintenanceMode = (bool)propVal;
         }
         else if(propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Config.Product) {
            ((HostSystemNode)node).AboutInfo = propVal as Vmomi.AboutInfo;
         }
         else if (node is HostSystemNode && propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Capability) {
            ((HostSystemNode)node).Capability = (Vmomi.Host.Capability)propVal;
         }
         else if (node is HostSystemNode && propName.Top == MetaTypes.Vmomi.HostSystem.PropertyPath.Capability) {
            //handling fine grained datapathsets
            PropertyCollectorOps.ApplyChangeToDataObject(propName.NestedProperty, propVal, 
                                                      ((HostSystemNode)node).Capability);
         }
         else if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DrsConfig) {
            ((ClusterNode)node).DrsConfig = (Vmomi.Cluster.DrsConfigInfo)propVal;
         }
         else if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DrsConfig.DefaultVmBehavior) {
            ((ClusterNode)node).DrsConfig.DefaultVmBehavior = (Vmomi.Cluster.DrsConfigInfo.DrsBehavior)propVal;
         }
         else if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DrsConfig.Enabled) {
            ((ClusterNode)node).DrsConfig.Enabled = (bool)propVal;
         }
         else if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DrsConfig.VmotionRate) {
            ((ClusterNode)node).DrsConfig.VmotionRate = (int)propVal;
         }
         else if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DasConfig) {
            ((ClusterNode)node).DasConfig = (Vmomi.Cluster.DasConfigInfo)propVal;
         }
         else if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DasConfig.AdmissionControlEnabled) {
            ((ClusterNode)node).DasConfig.AdmissionControlEnabled = (Boolean)propVal;
         }
         else if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DasConfig.Enabled) {
            ((ClusterNode)node).DasConfig.Enabled = (Boolean)propVal;
         }
         else if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DasConfig.FailoverLevel) {
            ((ClusterNode)node).DasConfig.FailoverLevel = (int)propVal;
         }
         else if (propName == MetaTypes.Vmomi.Folder.PropertyPath.ChildEntity.Length)   
         {
            //1024 performance
            node.ChildCount = (int)propVal;
         }
         else if (propName == MetaTypes.Vmomi.ComputeResource.PropertyPath.Host.Length)   
         {
            //1024 performance
            if (node is ClusterNode)
               (node as ClusterNode).NumHosts = (int)propVal;
         }
         else if (propName == MetaTypes.Vmomi.ResourcePool.PropertyPath.ResourcePool_.Length)   {
            //1024 performance
            (node as ResourcePoolNode).NumRPs = (int)propVal;
         }
         else if (propName == MetaTypes.Vmomi.ResourcePool.PropertyPath.Vm.Length)   { 
            //1024 performance
            (node as ResourcePoolNode).NumVMs = (int)propVal;
         }
         else if (propName == MetaTypes.Vmomi.VirtualApp.PropertyPath.Summary_) {
            (node as VirtualAppNode).vAppSummary = (Vmomi.VirtualApp.Summary)propVal;
         }
         else if (propName == MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentFolder) {
            (node as VirtualAppNode).ParentFolder = (Vmomi.Folder)propVal; //added before VIC4.0
         }
         else if (propName == MetaTypes.Vmomi.VirtualApp.PropertyPath.VAppConfig.ManagedBy) {
            (node as VirtualAppNodeImpl).ManagedBy = (Vmomi.Ext.ManagedByInfo)propVal;
         }
         else if (propName == MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Config.Uuid) {
            (node as DVSNode).Uuid = (string)propVal;
         }
         else if (node is DVSNode && propName == MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Capability_) {
            (node as DVSNode).Capability = (Vmomi.DistributedVirtualSwitch.Capability)propVal;
         }
         else if (propName == MetaTypes.Vmomi.Dvs.DistributedVirtualPortgroup.PropertyPath.Config.DistributedVirtualSwitch) {
            (node as DVPortgroupNode).Dvs = (Vmomi.DistributedVirtualSwitch)propVal;
         }
         else if (propName == MetaTypes.Vmomi.Dvs.DistributedVirtualPortgroup.PropertyPath.Config.Key) {
            (node as DVPortgroupNode).Key = (string)propVal;
         }
         else if (node is DVPortgroupNodeImpl && propName == MetaTypes.Vmomi.Dvs.DistributedVirtualPortgroup.PropertyPath.Config.NumPorts){
            //bug 745081 (VC4.0)
            if (node is DVPortgroupNodeImpl) {
               ((DVPortgroupNodeImpl)node).NumPorts = (int)propVal;
            }
         }
         else if (propName == MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Config.UplinkPortgroup) {
            (node as DVSNode).UplinkPGs = (Vmomi.Dvs.DistributedVirtualPortgroupArray)propVal;
         }
         else if (propName == MetaTypes.Vmomi.DistributedVirtualSwitch.PropertyPath.Config.NumPorts) {
            //bug 745081 (VC4.0)
            if (node is DVSNodeImpl) {
               (node as DVSNodeImpl).NumPorts = (int)propVal;
            }
         }
         else {
            // Unrecognized path; the node is untouched. Several datastore, DVS, port group and
            // host-capability branches also test the node type. Such a path on a node of another
            // type skips its branch and, unless a later branch matches it, ends here.
            return false;
         }
         // Reached by every recognized branch that did not return earlier, including those that
         // ignore a null value. True therefore means the path was understood, not that a field
         // changed.
         return true;
      }
      
      /// <summary>
      /// Runs one filter through the service's property collector and merges the results into an
      /// existing inventory. Unknown objects get new nodes, and every returned property is applied
      /// as a plain assignment.
      /// </summary>
      internal static void ApplyFilterSpecToInventory(FilterSpec filterSpec, 
                                                    InventoryDataInternal inventory)
      {
         FilterSpecArray filterSpecArray = new FilterSpecArray();
         filterSpecArray.Append(filterSpec);
         
         // RetrieveContents is a single call that returns the current contents. No update filter
         // is kept on the server afterward.
         ObjectContentArray objContentArray = ((Service)inventory.Service)
                                                .UpdatesManager.PropertyCollector
                                                   .RetrieveContents(filterSpecArray);
      
         InventoryTreeNodeInternal node;
         foreach (ObjectContent oc in objContentArray)
         {
            ManagedObject mo = oc.Obj;
            // The node is added first so that GetNode below always finds one, whether the object
            // was new or already known.
            if (!inventory.Contains(mo)) {
               inventory.AddInventoryNode(mo);
            }
            node = inventory.GetNode(mo);
            foreach (DynamicProperty dynProp in oc.PropSet)
            {
               // Each property is applied with Change.Op.assign, so array-valued properties
               // replace the node's arrays rather than adding to them.
               ApplyPropertyDataToNode(dynProp.Name, dynProp.Val, node, Change.Op.assign);
            }
         }
      }

      /// <summary>
      /// Builds an object spec that walks up from entity through its Parent chain to the root. For
      /// each datacenter reached, it also takes in the datacenter's four top-level folders, and for
      /// a VM its resource pool. A null entity gives null.
      /// </summary>
      internal static ObjectSpec AncestryRetrievingObjectSpec(
                                                 Vmomi.ManagedEntity entity)
      {
         if (entity == null)
            return null; 
           
         ObjectSpec objSpec = ObjectSpec.NewInstance();
         objSpec.Obj = (ManagedObject)entity;
            
         // A TraversalSpec is followed only for objects of its Type. Typing this one as
         // ManagedEntity lets it apply to every ancestor.
         TraversalSpec ts = TraversalSpec.NewInstance();
         ts.Type = typeof(Vmomi.ManagedEntity);
         ts.Path = MetaTypes.Vmomi.ManagedEntity.PropertyPath.Parent;
         // The SelectionSpec below refers to this name, which makes the Parent walk repeat at each
         // ancestor until Parent is null.
         ts.Name = "parent-node";
         objSpec.SelectSet.Append(ts);
         
         SelectionSpec ss = SelectionSpec.NewInstance();
         ss.Name = ts.Name;
         ts.SelectSet.Append(ss);
         
         // This spec is added only at the top level, so the VM's resource pool is reached but
         // nothing beyond it is selected here.
         TraversalSpec nextTs = PropertyCollectorOps.ToTraversalSpec(
                     MetaTypes.Vmomi.VirtualMachine.PropertyPath.ResourcePool);
         objSpec.SelectSet.Append(nextTs);
            
         // Each datacenter folder traversal is added at the top level, for when entity is itself a
         // datacenter. It is also referenced by name from the parent traversal, for datacenters
         // met further up.
         nextTs = PropertyCollectorOps.ToTraversalSpec(
                     MetaTypes.Vmomi.Datacenter.PropertyPath.HostFolder);
         nextTs.Name = "hostFolder";
         objSpec.SelectSet.Append(nextTs);
         ss = SelectionSpec.NewInstance();
         ss.Name = nextTs.Name;
         ts.SelectSet.Append(ss);
            
         nextTs = PropertyCollectorOps.ToTraversalSpec(
                     MetaTypes.Vmomi.Datacenter.PropertyPath.VmFolder);
         nextTs.Name = "vmFolder";
         objSpec.SelectSet.Append(nextTs);
         ss = SelectionSpec.NewInstance();
         ss.Name = nextTs.Name;
         ts.SelectSet.Append(ss);
            
         nextTs = PropertyCollectorOps.ToTraversalSpec(
                     MetaTypes.Vmomi.Datacenter.PropertyPath.DatastoreFolder);
         nextTs.Name = "datastoreFolder";
         objSpec.SelectSet.Append(nextTs);
         ss = SelectionSpec.NewInstance();
         ss.Name = nextTs.Name;
         ts.SelectSet.Append(ss);
            
         nextTs = PropertyCollectorOps.ToTraversalSpec(
                     MetaTypes.Vmomi.Datacenter.PropertyPath.NetworkFolder);
         nextTs.Name = "networkFolder";
         objSpec.SelectSet.Append(nextTs);
         ss = SelectionSpec.NewInstance();
         ss.Name = nextTs.Name;
         ts.SelectSet.Append(ss);
            
         return objSpec;
      }
      
      /// <summary>
      /// Returns a filter for one entity, without traversal, using the inventory's extra properties
      /// and single-host flag. Length properties are requested only when the inventory does not
      /// retrieve everything.
      /// </summary>
      internal static FilterSpec EntityRetrievingFilterSpec(ManagedObject entity)
      {
         // The inventory is reached through the entity's own service, so the entity must already
         // belong to a service.
         InventoryData inventory = entity.Service.Inventory;
         
         FilterSpec filterSpec = FilterSpec.NewInstance();
         PropertySpec propSpec = PropertySpec.NewInstance();
           
         ObjectSpec objSpec = ObjectSpec.NewInstance();
         objSpec.Obj = entity;
         filterSpec.ObjectSet.Append(objSpec);
         
         //What props to fetch depends on the type of the object. So, do _not_ set 
         //the Type property on the PropertySpec objects.
         filterSpec.PropSet = 
            InventoryObjectProperties(
                  inventory.ExtraPropertiesRequested, 
                  !inventory.RetrievesEntireInventory,
                  inventory.IsSingleHost);
         
         return filterSpec;
      }
      
      internal static FilterSpec EntityRetrievingFilterSpec(
                                                      IList<ManagedObject> entities, 
                                                      InventoryData inventory) {
         // Same as the single-entity overload, but the inventory is passed in explicitly rather
         // than read from an entity.
         FilterSpec filterSpec = FilterSpec.NewInstance();
         PropertySpec propSpec = PropertySpec.NewInstance();
           
         ObjectSpec objSpec;
         // One ObjectSpec per entity, with no select set, so the collector returns exactly these
         // objects and nothing reached from them. An empty list gives an empty ObjectSet.
         foreach (ManagedObject entity in entities) {
            objSpec = ObjectSpec.NewInstance();
            objSpec.Obj = entity;
            filterSpec.ObjectSet.Append(objSpec);
         }
         
         filterSpec.PropSet = 
            InventoryObjectProperties(
                  inventory.ExtraPropertiesRequested, 
                  !inventory.RetrievesEntireInventory,
                  inventory.IsSingleHost);
         
         return filterSpec;
      }

      /// <summary>
      /// Builds an object spec that selects an entity's direct children. Which child paths are
      /// chosen depends on the runtime type. A null entity gives null.
      /// </summary>
      internal static ObjectSpec ChildrenRetrievingObjectSpec(Vmomi.ManagedEntity entity)
      {
         if (entity == null)
            return null;
            
         ObjectSpec objSpec = ObjectSpec.NewInstance();
         objSpec.Obj = (ManagedObject)entity;
            
         // Types matched by none of the branches below keep this original select set, so only the
         // entity itself is selected.
         SelectionSpecArray ssArray = objSpec.SelectSet;

         // Checked in this order. A VirtualApp, being a ResourcePool, takes the ResourcePool
         // branch and selects its VMs and child pools.
         if (entity is Vmomi.Folder) {
            ssArray = PropertyCollectorOps.ToSelectSpecs(MetaTypes.Vmomi.Folder.PropertyPath.ChildEntity);
         }
         else if (entity is Vmomi.ComputeResource) {
             ssArray = PropertyCollectorOps.ToSelectSpecs(
                                          MetaTypes.Vmomi.ComputeResource.PropertyPath.Host,
                                          MetaTypes.Vmomi.ComputeResource.PropertyPath.ResourcePool
                                          );
         }
         else if (entity is Vmomi.Datacenter) {
            ssArray =  PropertyCollectorOps.ToSelectSpecs(
                                          MetaTypes.Vmomi.Datacenter.PropertyPath.HostFolder,
                                          MetaTypes.Vmomi.Datacenter.PropertyPath.VmFolder,
                                          MetaTypes.Vmomi.Datacenter.PropertyPath.DatastoreFolder,
                                          MetaTypes.Vmomi.Datacenter.PropertyPath.NetworkFolder
                                          );
         }
         else if (entity is Vmomi.ResourcePool) 
         {
            ssArray =  PropertyCollectorOps.ToSelectSpecs(
                                          MetaTypes.Vmomi.ResourcePool.PropertyPath.Vm,
                                          MetaTypes.Vmomi.ResourcePool.PropertyPath.ResourcePool_
                                          );
         }
         //bug 1063179 : no support here for vmconfig in template and in vm/rp
         objSpec.SelectSet = ssArray;
         
         return objSpec;
      }
      
      /// <summary>
      /// Pairs the ancestry walk from AncestryRetrievingObjectSpec with the full inventory property
      /// list, so every ancestor comes back as a complete node.
      /// </summary>
      internal static FilterSpec AncestryRetrievingFilterSpec(
                                 ManagedObject entity, 
                                 InventoryData inventory)
      {
         // Only an assertion; a non-entity would still reach the cast below.
         inventory.Service.VIDebug.Assert(entity is Vmomi.ManagedEntity,
         "can only handle a ManagedEntity");
         
         FilterSpec filterSpec = FilterSpec.NewInstance();
         PropertySpec propSpec = PropertySpec.NewInstance();
           
         ObjectSpec objSpec = AncestryRetrievingObjectSpec((Vmomi.ManagedEntity)entity);
         filterSpec.ObjectSet.Append(objSpec);
         
         filterSpec.PropSet = 
            InventoryObjectProperties(
                  inventory.ExtraPropertiesRequested, 
                  !inventory.RetrievesEntireInventory,
                  inventory.IsSingleHost);

         return filterSpec;
      }
      
      /// <summary>
      /// Fetches just the Parent and VM ResourcePool paths along the ancestry walk. That is enough
      /// to rebuild the chain of parents without loading the rest of each ancestor's data.
      /// </summary>
      internal static FilterSpec SkeletalAncestryRetrievingFilterSpec(
                                                       ManagedObject entity)
      {
         VirtualInfrastructure.Utils.Diagnostics.Unknown.Assert (
                                 entity is Vmomi.ManagedEntity,
                                 "can only handle a ManagedEntity");
         
         FilterSpec filterSpec = FilterSpec.NewInstance();
           
         ObjectSpec objSpec = AncestryRetrievingObjectSpec((Vmomi.ManagedEntity)entity);
         filterSpec.ObjectSet.Append(objSpec);
         
         // ToPropSpecs builds the property specs from the paths alone, so no Type is set by hand
         // here.
         filterSpec.PropSet = PropertyCollectorOps.ToPropSpecs(
                                       MetaTypes.Vmomi.ManagedEntity.PropertyPath.Parent, 
                                       MetaTypes.Vmomi.VirtualMachine.PropertyPath.ResourcePool);
         return filterSpec;
      }
   
      /// <summary>
      /// True for folders, clusters and resource pools, and through inheritance for vApps.
      /// Datacenters and plain compute resources are not included.
      /// </summary>
      internal static bool IsExpandable(ManagedObject mo) {
         return mo is Vmomi.Folder || 
                mo is Vmomi.ClusterComputeResource || 
                mo is Vmomi.ResourcePool;
      }
   
      /// <summary>
      /// Matched with `is`, so subclasses of these types also count as leaves.
      /// HasNodesForAllDescendants does not recurse into them.
      /// </summary>
      internal static bool IsLeafEntity(ManagedObject entity)
      {
         return entity is Vmomi.VirtualMachine ||
                entity is Vmomi.HostSystem ||
                entity is Vmomi.Datastore ||
                entity is Vmomi.Network ||
                entity is Vmomi.DistributedVirtualSwitch;
      }
      
      /// <summary>
      /// Picks the parent to show for a node under a chosen parent path. For example, a VM with the
      /// ResourcePool path gets its pool, and a vApp with the ParentFolder path gets its folder if
      /// one is set. Every other case keeps node.Parent.
      /// </summary>
      internal static ManagedObject EffectiveParent(InventoryTreeNode node, 
                                                    PropertyPath parentPathToUse) 
      {
         ManagedObject mo = node.ManagedObject;
         ManagedObject parentMo = node.Parent;

         if (mo is Vmomi.VirtualMachine) {
            // For a VM, any other path keeps node.Parent, which may itself already be a vApp.
            if (parentPathToUse == MetaTypes.Vmomi.VirtualMachine.PropertyPath.ResourcePool) { 
               parentMo = ((VirtualMachineNode)node).ResourcePool;
            }
         }
         else if (mo is Vmomi.VirtualApp) {
            // Assumes a vApp's node is a VirtualAppNode, since the `as` cast yields null
            // otherwise.
            VirtualAppNode vAppNode = node as VirtualAppNode;
            if (parentPathToUse == MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentFolder &&
                vAppNode.ParentFolder != null) {
               parentMo = (ManagedObject) vAppNode.ParentFolder;
            }
         }

         return parentMo;
      }
      
      /// <summary>
      /// Entity-based counterpart that asks the service inventory's Topology instead of reading
      /// node fields.
      /// </summary>
      internal static Vmomi.ManagedEntity EffectiveParent(Vmomi.ManagedEntity entity,
                                                          PropertyPath parentPathToUse) 
      {
         if (entity == null)
            return null;
            
         // Needs entity.Service.Inventory, so the entity must belong to a service that holds an
         // inventory.
         Topology top = entity.Service.Inventory.Topology;
         if (entity is Vmomi.VirtualMachine) {
            if (parentPathToUse == MetaTypes.Vmomi.VirtualMachine.PropertyPath.ResourcePool) { 
               return top.ResourcePoolOf((Vmomi.VirtualMachine)entity);
            }
         }
         else if (entity is Vmomi.VirtualApp) {
            // Unlike the node overload, a null parent folder is returned as it is and does not
            // fall back to ParentOf.
            if (parentPathToUse == MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentFolder) {
               return top.ParentFolderOf((Vmomi.VirtualApp)entity);
            }
         }
               
         // Reached by every other entity type, and by a VM or vApp when a different parent path is
         // given.
         return top.ParentOf(entity);
      }
      
      internal static InventoryTreeNodeInternal NewNode(ManagedObject obj) {
         // Types are compared exactly, so a subclass of one of the listed types gets the generic
         // node. The one exception is DistributedVirtualSwitch, whose subclasses are also checked.
         System.Type type = obj.GetType();
         InventoryTreeNodeInternal node;
         
         if (type == typeof(Vmomi.Folder))
            node = new FolderNodeImpl();
         else if (type == typeof(Vmomi.Datacenter))
            node = new DatacenterNodeImpl();
         else if (type == typeof(Vmomi.ComputeResource))
            node = new ComputeResourceNodeImpl();
         else if (type == typeof(Vmomi.HostSystem))
            node = new HostSystemNodeImpl();
         else if (type == typeof(Vmomi.ResourcePool))
            node = new ResourcePoolNodeImpl();
         else if (type == typeof(Vmomi.VirtualApp))
            node = new VirtualAppNodeImpl();
         else if (type == typeof(Vmomi.VirtualMachine))
            node = new VirtualMachineNodeImpl();
         else if (type == typeof(Vmomi.ClusterComputeResource))
            node = new ClusterNodeImpl();
         else if (type == typeof(Vmomi.Datastore))
            node = new DatastoreNodeImpl();
         else if (type == typeof(Vmomi.StoragePod))
            node = new StoragePodNodeImpl();
         else if (type == typeof(Vmomi.DistributedVirtualSwitch) || 
                            type.IsSubclassOf(typeof(Vmomi.DistributedVirtualSwitch)))
            node = new DVSNodeImpl();
         else if (type == typeof(Vmomi.Dvs.DistributedVirtualPortgroup))
            node = new DVPortgroupNodeImpl();
         else if (type == typeof(Vmomi.Network))
            node = new NetworkNodeImpl();
         else {
            // The generic node has only the base fields. The typed casts in
            // ApplyPropertyDataToNode would fail on it.
            node = new InventoryTreeNodeImpl();
         }
         
         // Only the managed object is set here. Owner, Parent and children are left to the caller.
         node.ManagedObject = obj;
         return node;
      }
      
      /// <summary>
      /// Fetches one entity as a fresh, unlinked node. Returns null when the server no longer has
      /// the object, when it returns nothing, or when any other error occurs.
      /// </summary>
      internal static InventoryTreeNodeInternal FetchObjectFromServer(
                                       ManagedObject entity,
                                       ServiceInternal service) 
      {
         try {
            return FetchObject(entity, service);
         }
         catch (Vmomi.Fault.ManagedObjectNotFound mnfe) {
            // A missing object is only logged at debug level; the caller sees null.
            service.Log.Trace(mnfe.Message, Log.TraceType.Debug);
         }
         catch(Exception e) { 
            // Any other failure is reported to the client as an internal service event instead of
            // being rethrown.
            NotifyInternalError(service, e); 
         }

         return null;
      }
      
      /// <summary>
      /// Wraps the exception in an Internal service event and sends it through the service's client
      /// notification.
      /// </summary>
      internal static void NotifyInternalError(ServiceInternal service, Exception e) {
         ServiceEventArgsInternal args = 
            new Services.ServiceEventArgsImpl(ServiceEventType.Internal, e);
         service.NotifyClient(args);
      }
      
      /// <summary>
      /// Batch form of FetchObjectFromServer with the same error handling, except that failures
      /// give an empty list rather than null.
      /// </summary>
      internal static List<InventoryTreeNodeInternal> FetchObjectsFromServer(
                                                   IList<ManagedObject> entities, 
                                                   ServiceInternal service)
      {
         try {
            return FetchObjects(entities, service);
         }
         catch (Vmomi.Fault.ManagedObjectNotFound mnfe) {
            service.Log.Trace(mnfe.Message, Log.TraceType.Debug);
         }
         catch(Exception e) {
            NotifyInternalError(service, e);
         }
         
         //We return an empty List for both exceptions and normal return of an empty
         //list.
         return new List<InventoryTreeNodeInternal>(0);
      }
      
      /// <summary>
      /// Reuses the batch path with a one-element list and returns its first node, or null if the
      /// server returned none.
      /// </summary>
      static InventoryTreeNodeInternal FetchObject(ManagedObject entity, 
                                                   ServiceInternal service) 
      {
         List<InventoryTreeNodeInternal> fetchedNodesList = 
                                 FetchObjects(new List<ManagedObject> {entity}, service);
         if (fetchedNodesList.Count > 0)
            return fetchedNodesList[0];
         return null;
      }
      
      /// <summary>
      /// Uses one RetrieveContents round trip for all entities. A null or empty list returns at
      /// once, without a server call.
      /// </summary>
      static List<InventoryTreeNodeInternal> FetchObjects(IList<ManagedObject> entities, 
                                                          ServiceInternal service) 
      {
         //returns a list that doesn't include links to parent or children; 
         //these are set in the caller
         if (entities == null || entities.Count == 0)
            return new List<InventoryTreeNodeInternal>(0);
         
         // The inventory supplies the extra properties and flags that decide which properties are
         // requested.
         InventoryDataInternal inventory    = service.Inventory;
         
         //at inventory creation time all inventory props are added to the prop set.
         //runtime additions doesn't change the set.
         
         FilterSpec filterSpec = EntityRetrievingFilterSpec(entities, inventory);
         
         FilterSpecArray filterSpecArray = new FilterSpecArray();
         filterSpecArray.Append(filterSpec);
      
         // Synchronous call; a server fault here propagates to FetchObjectsFromServer's handlers.
         ObjectContentArray objContentArray = ((Service)service).UpdatesManager
                                                .PropertyCollector
                                                   .RetrieveContents(filterSpecArray);
         
         List<InventoryTreeNodeInternal> newNodesList = 
                                                      CreateNodesFrom(objContentArray, service);
         return newNodesList;
      }

      /// <summary>
      /// Creates one typed node per returned object and applies every returned property to it in
      /// the order the collector sent them.
      /// </summary>
      static List<InventoryTreeNodeInternal> CreateNodesFrom(ObjectContentArray ocArr, 
                                                             ServiceInternal service) 
      {
         //returns a list that doesn't include links to parent or children; these are set in
         // the caller
         List<InventoryTreeNodeInternal> nodesList = 
                                 new List<InventoryTreeNodeInternal>(ocArr.Count);
         InventoryTreeNodeInternal node;
         foreach (ObjectContent objContent in ocArr) {
            ManagedObject obj = objContent.Obj;
            // NewNode picks the node class from the object's exact runtime type.
            node = NewNode(obj);
            // Owner is set before properties are applied, so the node already belongs to the
            // service's inventory when ApplyPropertyDataToNode runs.
            node.Owner = service.Inventory;
            // All values are applied with assign, so array properties are stored whole.
            foreach (DynamicProperty dynProp in objContent.PropSet) {
               ApplyPropertyDataToNode(dynProp.Name, dynProp.Val, node, Change.Op.assign);
            }
            nodesList.Add(node);
         }
         
         return nodesList;
      }
      
      /// <summary>
      /// Selects every object in the container view by traversing its View property.
      /// </summary>
      internal static ObjectSpec InventoryTraversalSpec(Vmomi.View.ContainerView containerView)
      {
         ObjectSpec objSpec = ObjectSpec.NewInstance();
         objSpec.Obj = (ManagedObject) containerView;
         TraversalSpec ts = PropertyCollectorOps.ToTraversalSpec(
                     MetaTypes.Vmomi.View.ContainerView.PropertyPath.View);
         objSpec.SelectSet.Append(ts);

         return objSpec;
      }

      /// <summary>
      /// Asks the server for a managed entity's name. Returns null for a non-entity or when the
      /// call throws, and swallows every exception.
      /// </summary>
      internal static string GetNameFromServer(ManagedObject obj)
      {
         try {
            if (obj is Vmomi.ManagedEntity)
               return ((Vmomi.ManagedEntity)obj).GetName();
         } catch {
         }

         return null;
      }

      /// <summary>
      /// Counts loaded descendants of type T, not counting node itself. For example, a folder with
      /// two VM children and a subfolder holding one VM gives 3 for VM nodes. Only children already
      /// in childNodes are counted.
      /// </summary>
      internal static int AvailableDescendantNodesOfType<T>(InventoryTreeNode node)
      {
         int numNodes = 0;
         foreach (InventoryTreeNode childNode in node.childNodes) {
            if (childNode is T)
               ++numNodes;

            // Recurses depth first into each child that has loaded children of its own.
            if (childNode.childNodes.Count > 0)
               numNodes += AvailableDescendantNodesOfType<T>(childNode);
         }
         return numNodes;
      }

      /// <summary>
      /// Reports whether every non-leaf node below node has loaded as many children as its
      /// ChildCount says. A null node, a node without a managed object, or a leaf counts as
      /// complete.
      /// </summary>
      internal static bool HasNodesForAllDescendants(InventoryTreeNode node)
      {
         if (node == null || node.ManagedObject == null || IsLeafEntity(node.ManagedObject))
            return true;

         // For example, a folder whose ChildEntity.Length set ChildCount to 3 but which has only 2
         // child nodes loaded returns false.
         if (node.childNodes.Count != node.ChildCount)
            return false;

         // Leaf children are skipped; every other child must also be complete for the result to be
         // true.
         foreach (InventoryTreeNode childNode in node.childNodes) {
            if (!IsLeafEntity(childNode.ManagedObject))  {
               if (!HasNodesForAllDescendants(childNode))
                  return false;
            }
         }
         return true;
      }

      /// <summary>
      /// Builds an object spec that walks the whole inventory down from the root folder. It goes
      /// through folder children, datacenter folders, compute-resource hosts and pools, nested
      /// resource pools, and their VMs.
      /// </summary>
      internal static ObjectSpec InventoryTraversingObjectSpec(Vmomi.Folder rootFolder)
      {
         ObjectSpec objSpec = ObjectSpec.NewInstance();
         objSpec.Obj = (ManagedObject) rootFolder;
         TraversalSpec ts = TraversalSpec.NewInstance();
         ts.Type = typeof(Vmomi.Folder);
         ts.Path = MetaTypes.Vmomi.Folder.PropertyPath.ChildEntity;
         // The SelectionSpec below uses this name, so the Folder.childEntity traversal repeats at
         // every folder reached.
         ts.Name = "folder-node";
         // Reused for each typed traversal hung under the folder traversal. After the last
         // assignment it refers to the ComputeResource.ResourcePool step.
         TraversalSpec tsf = null;
         SelectionSpec ss = SelectionSpec.NewInstance();
         ss.Name = ts.Name;
         ts.SelectSet.Append(ss);
         
         // Only the folder traversal sits at the top level. The typed steps below are nested in
         // its select set, so they apply to objects reached as folder children.
         objSpec.SelectSet.Append(ts);
           
         tsf = TraversalSpec.NewInstance();
         tsf.Type = typeof(Vmomi.Datacenter);
         tsf.Path = MetaTypes.Vmomi.Datacenter.PropertyPath.VmFolder;
         // After a datacenter's folder is reached, the folder-node selection continues the
         // recursive walk inside it.
         tsf.SelectSet.Append(ss);
         ts.SelectSet.Append(tsf);
           
         tsf = TraversalSpec.NewInstance();
         tsf.Type = typeof(Vmomi.Datacenter);
         tsf.Path = MetaTypes.Vmomi.Datacenter.PropertyPath.HostFolder;
         tsf.SelectSet.Append(ss);
         ts.SelectSet.Append(tsf);
            
         tsf = TraversalSpec.NewInstance();
         tsf.Type = typeof(Vmomi.Datacenter);
         tsf.Path = MetaTypes.Vmomi.Datacenter.PropertyPath.DatastoreFolder;
         tsf.SelectSet.Append(ss);
         ts.SelectSet.Append(tsf);
            
         tsf = TraversalSpec.NewInstance();
         tsf.Type = typeof(Vmomi.Datacenter);
         tsf.Path = MetaTypes.Vmomi.Datacenter.PropertyPath.NetworkFolder;
         tsf.SelectSet.Append(ss);
         ts.SelectSet.Append(tsf);
             
         // Hosts are reached as a leaf step, with no further selections under them.
         tsf = TraversalSpec.NewInstance();
         tsf.Type = typeof(Vmomi.ComputeResource);
         tsf.Path = MetaTypes.Vmomi.ComputeResource.PropertyPath.Host;
         ts.SelectSet.Append(tsf);
             
         tsf = TraversalSpec.NewInstance();
         tsf.Type = typeof(Vmomi.ComputeResource);
         tsf.Path = MetaTypes.Vmomi.ComputeResource.PropertyPath.ResourcePool;
         ts.SelectSet.Append(tsf);

         // Named so that rss makes the child-pool traversal repeat at every level of nested pools.
         TraversalSpec rsf = TraversalSpec.NewInstance();
         rsf.Type = typeof(Vmomi.ResourcePool);
         rsf.Path = MetaTypes.Vmomi.ResourcePool.PropertyPath.ResourcePool_;
         rsf.Name = "resourcepool-node";
         SelectionSpec rss = SelectionSpec.NewInstance();
         rss.Name = rsf.Name;
         rsf.SelectSet.Append(rss);
         // tsf is now the ComputeResource.ResourcePool step, so the pool recursion starts at each
         // compute resource's root pool.
         tsf.SelectSet.Append(rsf);

         // The VM step is shared by both pool traversals, so the VMs of the root pool and of every
         // nested pool are selected.
         TraversalSpec rsv = TraversalSpec.NewInstance();
         rsv.Type = typeof(Vmomi.ResourcePool);
         rsv.Path = MetaTypes.Vmomi.ResourcePool.PropertyPath.Vm;
         tsf.SelectSet.Append(rsv);
         rsf.SelectSet.Append(rsv);

         return objSpec;
      }
   }//class Common
}//namespace VmomiSupport.Inventory
