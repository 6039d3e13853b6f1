/*
 * Static helpers over a client-side inventory: they walk the parent/child topology of managed
 * entities, read cached property values from inventory tree nodes, and build property-collector
 * traversal specs that reach HostSystems or every managed entity from a folder. Most topology
 * helpers fetch the Topology from the entity's own service, so entities from several services can
 * be mixed across calls. A virtual machine may have no folder parent, so several walks fall back
 * to its resource pool. RetrieveHosts answers from the inventory when it can and otherwise builds
 * traversal specs through HostSystemsRetriever and the traversal properties. A waiter calls back
 * once every given service's Topology2 reports Constructed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using VmomiSupport;
using Vmomi;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using VmomiSupport.Services;
using static Vmomi.Core.PropertyCollector;


namespace VmomiSupport.Inventory {
   public static partial class Utils {
      #region INV

      /// <summary>
      /// Callback with no arguments that WaitForTopologyConstruction runs once all watched
      /// topologies are constructed.
      /// </summary>
      public delegate void TopologyConstructionDelegate();

      /**
       * Returns the (first found) child folder of an entity for a given folder type.
       */
      public static Folder ChildFolderOfType<T>(ManagedEntity entity)
         where T: ManagedEntity {

         // A null entity yields null rather than throwing, like the other helpers here.
         if (null == entity) {
            return null;
         }
         Topology topology = entity.Service.Inventory.Topology;
         // Scans the direct children in topology order and returns the first folder whose declared
         // child type equals typeof(T) exactly; a folder typed for a subclass or base class of T
         // does not match.
         IList<ManagedEntity> folders = topology.ChildrenOf(entity);
         foreach (ManagedEntity child in folders) {
            if (child is Folder) {
               Folder folder = (Folder)child;
               Type childType = topology.ChildTypeOf(folder);
               if (childType == typeof(T)) {
                  return folder;
               }
            }
         }
         // The fallback runs only when no matching folder child was found, the entity is a
         // Datacenter, and its topology is a Topology2 that is not yet constructed. It then asks
         // the datacenter directly for its folder.
         if (entity is Datacenter && topology is Topology2) {
            Topology2 topo2 = (Topology2)topology;
            if (topo2.Constructed == false) {
               //*** Special case (only) to work in Mocked universe before real datacenter folders are there.
               Datacenter dc = (Datacenter)entity;
               // Only these four type arguments have a fallback; any other T still ends with null.
               if (typeof(T) == typeof(ComputeResource)) {
                  return dc.GetHostFolder();
               } else if (typeof(T) == typeof(Network)) {
                  return dc.GetNetworkFolder();
               } else if (typeof(T) == typeof(VirtualMachine)) {
                  return dc.GetVmFolder();
               } else if (typeof(T) == typeof(Datastore)) {
                  return dc.GetDatastoreFolder();
               }
            }
         }
         
         return null;
      }
      public static void SetChildrenDataSubscription(InventoryTreeNode[] nodes, 
            object subscriber, bool isSubscribing, InvocationType invocType) {
         // Nothing is sent when the subscriber or the node array is missing or empty.
         if (subscriber == null || nodes == null || nodes.Length == 0) {
            return;
         }

         // One change set gathers the changes of every node, so the inventory gets at most one
         // ChildrenDataRequired call per invocation.
         List<InventoryTreeNode> changeSet = new List<InventoryTreeNode>(nodes.Length);
         InventoryData owner = null;
         foreach (InventoryTreeNode node in nodes) {
            InventoryTreeNode curNode = node;
            // Null entries are skipped; the owner ends up as the owner of the last non-null node,
            // so all nodes are expected to share one inventory.
            if (curNode == null) {
               continue;
            }
            owner = curNode.Owner;
            owner.Service.VIDebug.Assert(owner == curNode.Owner, 
                  "don't mix nodes from different inventories");
            curNode.ComputeSubscriptionChangeSet(subscriber, isSubscribing, 
                  changeSet);
         }
         // No request is made when every node was null or when no node added anything to the
         // change set.
         if (owner != null && changeSet.Count > 0) {
            owner.ChildrenDataRequired(changeSet, isSubscribing, invocType);
         }
      }

      public static T NearestAncestorOfType<T>(ManagedEntity entity) where T : ManagedEntity {

         // Returns null for a null entity. The entity itself is never returned; the search starts
         // at its parent.
         if (null == entity)
             return default(T);
         Topology topology = entity.Service.Inventory.Topology;
         //special case for VM
         if (entity is VirtualMachine && typeof(T) == typeof(ResourcePool)) {
            return (T)(ManagedEntity)topology.ResourcePoolOf((VirtualMachine)entity);
         }

         ManagedEntity ret = entity;
         ManagedEntity parent;
         // Climbs ParentOf until it meets a T or runs out of parents. For example, host → compute
         // resource → host folder → datacenter stops at the datacenter when T is Datacenter.
         do {
             parent = topology.ParentOf(ret);
             ret = parent;
         } while (null != parent && !(ret is T));
         
         // A virtual machine whose folder chain has no T, for instance one without a folder
         // parent, gets a second search that starts from its resource pool and climbs that pool's
         // parents.
         if (null == ret && entity is VirtualMachine) {
             ManagedEntity resourcePool = topology.ResourcePoolOf((VirtualMachine)entity);
             ret = NearestAncestorOfType<T>(resourcePool);
         }

          return (T)ret;
      }

      /// <summary>
      /// Gives the topology parent, or for a virtual machine without one, its resource pool; null
      /// in, null out.
      /// </summary>
      private static ManagedEntity TryGetNonNullParentOf(ManagedEntity entity) {
         if (null == entity)
            return null;
         Topology topology = entity.Service.Inventory.Topology;
         ManagedEntity parent = topology.ParentOf(entity);
         if (parent == null && entity is VirtualMachine) {
            parent = topology.ResourcePoolOf((VirtualMachine)entity);
         }
         return parent;
      }

      /// <summary>
      /// Collects the ParentOf chain nearest first, so the root ends up last. The entity itself is
      /// not included, there is no resource-pool fallback for virtual machines, and a null entity
      /// yields an empty list.
      /// </summary>
      public static List<ManagedEntity> AncestorsOf(ManagedEntity entity) {
         List<ManagedEntity> ret =
             new List<ManagedEntity>();
         if (null == entity)
             return ret;
         Topology topology = entity.Service.Inventory.Topology;
         ManagedEntity child = entity;
         ManagedEntity parent;
         while (null != (parent = topology.ParentOf(child))) {
             ret.Add(parent);
             child = parent;
         }
         return ret;
      }

      public static int ChildCountOfType<T>(ManagedEntity entity, ContainmentType containment) 
         where T : ManagedEntity {

         // The count comes from the topology, and a null entity counts as zero.
         if (null == entity)
            return 0;
         Topology topology = entity.Service.Inventory.Topology;
         return topology.ChildCountOfType<T>(entity, containment);
      }

      public static T AnyChildOfType<T>(ManagedEntity entity) where T : ManagedEntity {
         // Returns whichever child of type T the topology supplies, or null for a null entity.
         if (null == entity)
            return null;
         Topology topology = entity.Service.Inventory.Topology;
         return topology.AnyChildOfType<T>(entity);
      }

      public static ICollection<T> AllDescendentsOfType<T>(ManagedEntity entity) where T : ManagedEntity {
         // A null entity yields an empty Set, so callers can iterate the result without a null
         // check.
         if (null == entity)
            return new Set<T>();
         Topology topology = entity.Service.Inventory.Topology;
         return topology.AllDescendentsOfType<T>(entity);
      }
      public static ICollection<T> AllEntitiesOfType<T>(Service service) where T : ManagedEntity {
         // A missing service or ServiceInstanceContent yields an empty list. Otherwise the search
         // starts at the root folder and so covers the whole inventory of that service.
         if (null == service || null == service.ServiceInstanceContent)
            return new List<T>();
         Folder rootFolder = service.ServiceInstanceContent.RootFolder;
         return AllDescendentsOfType<T>(rootFolder);
      }
      /// <summary>
      /// True when candidate is entity itself or lies on one of its upward paths: the plain
      /// ParentOf chain, a virtual machine's resource-pool chain, or a VirtualApp's parent-folder
      /// chain.
      /// </summary>
      public static bool IsAncestorOf(ManagedEntity entity, ManagedEntity candidate) {
         if (null == entity || null == candidate)
             return false;
         //special case for VM
         if (entity is VirtualMachine) {
            Topology topology = entity.Service.Inventory.Topology;
            ManagedEntity rp = topology.ResourcePoolOf((VirtualMachine) entity);
             if(rp == candidate || IsParentalAncestorOf(rp, candidate)) {
                 return true;
             }
         }
         // A VirtualApp also has a parent folder next to its topology parent, so candidates on
         // that path count as ancestors too.
         if (entity is VirtualApp) {
            Topology topology = entity.Service.Inventory.Topology;
             ManagedEntity vsp = topology.ParentFolderOf((VirtualApp)entity);
             if(vsp == candidate || IsParentalAncestorOf(vsp, candidate)) {
                 return true;
             }
         }
         return IsParentalAncestorOf(entity, candidate);
      }
      /// <summary>
      /// Recursive walk that returns true as soon as the chain reaches candidate; a null entity,
      /// meaning the top of a chain, ends that branch with false.
      /// </summary>
      private static bool IsParentalAncestorOf(ManagedEntity entity, ManagedEntity candidate) {
         if (null == entity || null == candidate)
            return false;
         if (entity == candidate)
            return true; //candidate is the same object as entity meaning that entity and candidate have the same ancestor.
         Topology topology = entity.Service.Inventory.Topology;
         ManagedEntity parent = topology.ParentOf(entity);         
         // The parent chain is tried first, and at each VirtualApp along the way the walk also
         // branches into its parent folder.
         if (IsParentalAncestorOf(parent, candidate))
             return true;

         if (entity is VirtualApp) {
            ManagedEntity vapp = topology.ParentFolderOf((VirtualApp) entity);
            if (IsParentalAncestorOf(vapp, candidate))
               return true;
         }
         return false;
      }
      /// <summary>
      /// Matches any child whose runtime type is the given type or derives from it, and stops at
      /// the first hit.
      /// </summary>
      public static bool HasChildrenOfType(ManagedEntity entity, Type type) {
         if (entity == null)
            return false;
         Topology topology = entity.Service.Inventory.Topology;
         IList<ManagedEntity> children = topology.ChildrenOf(entity);
         foreach (ManagedEntity child in children) {
            if (type.IsAssignableFrom(child.GetType()))
               return true;
         }
         return false;
      }
      /// <summary>
      /// The compute resource's root pool comes from the inventory map. Having nested pools means
      /// that root pool has at least one child ResourcePool.
      /// </summary>
      public static bool HasNestedPools(ComputeResource cr) {
         if (cr == null)
            return false;
         InventoryData inventory = cr.Service.Inventory;
         ResourcePool rootPool = inventory.ResourcePoolFor[cr];
         ResourcePool pool = Utils.AnyChildOfType<ResourcePool>(rootPool);
         return pool != null;
      }

      /// <summary>
      /// Climbs while the parent is still a ResourcePool and returns the topmost pool. A pool whose
      /// parent is not a pool is returned as is.
      /// </summary>
      public static ResourcePool RootResourcePoolOf(ResourcePool rp) {
         if (rp == null)
            return null;
         Topology topology = rp.Service.Inventory.Topology;
         ResourcePool curRp = rp;
         ManagedEntity parent;
         while ((parent = topology.ParentOf(curRp)) is ResourcePool) {
            curRp = (ResourcePool)parent;
         }
         return curRp;
      }

      /**
       * Return a list of the networks contained in the specified datacenter.
       */
      public static IList<Network> NetworksForDatacenter(Datacenter datacenter) {
         // A null datacenter gives an empty list. Otherwise the networks are taken from the
         // children of the datacenter's network folder.
         if (datacenter == null) {
            return new List<Network>();
         }
         Folder networkFolder = ChildFolderOfType<Network>(datacenter);
         IList<Network> networks = ChildrenOfType<Network>(networkFolder);
         return networks;
      }
      /// <summary>
      /// Every non-null entity except datastores, networks and distributed virtual switches counts
      /// as a container.
      /// </summary>
      public static bool IsContainer(ManagedEntity entity) {
         return (entity != null) && !(entity is Datastore) 
               && !(entity is Network) && !(entity is DistributedVirtualSwitch);
      }
      #endregion


      #region HOST

      /// <summary>
      /// The guid has to parse, and the group has to be the internal multi-service type. Its
      /// ServerUuid then picks the owning service, and that service's managed-object table is
      /// looked up with the full guid.
      /// </summary>
      public static ManagedObject EntityByGuid(string guid, MultiServiceGroup serviceGroup) {
         GuidInfo gi;

         if (!GuidInfo.Parse(guid, out gi) || !(serviceGroup is Services.MultiServiceGroupInternal)) {
            return null;
         }

         string uuid = gi.ServerUuid;
         if (uuid == null) {
            return null;
         }

         Services.ServiceInternal service = 
            ((Services.MultiServiceGroupInternal)serviceGroup).ServicesByUuid[uuid];
         if (service == null) {
            return null;
         }

         return service.ManagedObjects[guid];      
      }

      /// <summary>
      /// Maps a property path to the value cached on the inventory node. Unknown paths return null.
      /// Each branch casts the node to the node class that holds the property, so a path paired
      /// with a node of another kind throws instead of returning null.
      /// </summary>
      public static Object GetPropertyValue(InventoryTreeNode node, string propName) {

         // Name is read through TopologyNode; this path is not tied to one entity kind.
         if (propName == MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name.Value) {
            return ((TopologyNode)node).Name;
         }
         if (propName == MetaTypes.Vmomi.ManagedEntity.PropertyPath.OverallStatus.Value) {
            return node.OverallStatus;
         }
         if (propName == MetaTypes.Vmomi.ManagedEntity.PropertyPath.Value._Path) {
            return node.CustomValue;
         }
         if (propName == MetaTypes.Vmomi.ManagedEntity.PropertyPath.Parent._Path) {
            return node.Parent;
         }
         if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.ResourcePool._Path) {
            VirtualMachineNode vmNode = (VirtualMachineNode)node;
            return vmNode.ResourcePool;
         }
         if (propName == MetaTypes.Vmomi.Folder.PropertyPath.ChildType.Value) {
            FolderNode folderNode = (FolderNode)node;

            return folderNode.FolderType;
         }
         if (propName == MetaTypes.Vmomi.Datacenter.PropertyPath.Datastore._Path) {
            DatacenterNode dcNode = (DatacenterNode)node;

            return dcNode.Datastores;
         }
         if (propName == MetaTypes.Vmomi.Datacenter.PropertyPath.Network._Path) {
            DatacenterNode dcNode = (DatacenterNode)node;

            return dcNode.Networks;
         }
         // The host and virtual machine connection-state and power-state paths are different
         // strings, so each goes to its own node class.
         if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Runtime.ConnectionState.Value) {
            HostSystemNode hsNode = (HostSystemNode)node;
            return hsNode.ConnectionState;
         }
         if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Runtime.PowerState.Value) {
            HostSystemNode hsNode = (HostSystemNode)node;
            return hsNode.PowerState;
         }
         if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime.ConnectionState.Value) {
            VirtualMachineNode vmNode = (VirtualMachineNode)node;
            return vmNode.ConnectionState;
         }
         if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime.PowerState.Value) {
            VirtualMachineNode vmNode = (VirtualMachineNode)node;
            return vmNode.PowerState;
         }
         if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime.Host._Path) {
            VirtualMachineNode vmNode = (VirtualMachineNode)node;
            return vmNode.Host;
         }
         if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Summary.Config.Template.Value) {
            VirtualMachineNode vmNode = (VirtualMachineNode)node;
            return vmNode.IsTemplate;
         }
         if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Runtime.Question._Path) {
            VirtualMachineNode vmNode = (VirtualMachineNode)node;
            return vmNode.Question;
         }
         if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Capability.MultipleSnapshotsSupported.Value) {
            VirtualMachineNode vmNode = (VirtualMachineNode)node;
            return vmNode.MultipleSnapshotsSupported;
         }
         // The ParentVApp value comes from the extended VirtualMachineNode2 node.
         if (propName == MetaTypes.Vmomi.VirtualMachine.PropertyPath.ParentVApp._Path) {
            VirtualMachineNode2 vmNode = (VirtualMachineNode2) node;
            return (((VirtualMachineNode2)node).ParentVAppNode);
         }
         if (propName == MetaTypes.Vmomi.Datastore.PropertyPath.Summary_.Accessible.Value) {
            DatastoreNode dsNode = (DatastoreNode)node;

            return dsNode.Accessible;
         }
         if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Config.VmotionEnabled.Value) {
            HostSystemNode hsNode = (HostSystemNode)node;

            return hsNode.VMotionEnabled;
         }
         if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.ConfigIssue._Path) {
            HostSystemNode hsNode = (HostSystemNode)node;

            return hsNode.ConfigIssues;
         }
         if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Runtime.InMaintenanceMode.Value) {
            HostSystemNode hsNode = (HostSystemNode)node;
            return hsNode.InMaintenanceMode;
         }
         if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Summary.Config.Product._Path) {
            HostSystemNode hsNode = (HostSystemNode)node;
            return hsNode.AboutInfo;
         }
         if (propName == MetaTypes.Vmomi.HostSystem.PropertyPath.Capability._Path) {
            HostSystemNode hsNode = (HostSystemNode)node;
            return hsNode.Capability;
         }
         //DRS config
         if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DrsConfig._Path) {
            ClusterNode clusterNode = (ClusterNode)node;
            return clusterNode.DrsConfig;
         }
         if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DrsConfig.DefaultVmBehavior.Value) {
            ClusterNode clusterNode = (ClusterNode)node;
            return clusterNode.DrsConfig.DefaultVmBehavior;
         }
         if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DrsConfig.Enabled.Value) {
            ClusterNode clusterNode = (ClusterNode)node;
            return clusterNode.DrsConfig.Enabled;
         }
         if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DrsConfig.VmotionRate.Value) {
            ClusterNode clusterNode = (ClusterNode)node;
            return clusterNode.DrsConfig.VmotionRate;
         }

         //DAS config
         if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DasConfig._Path) {
            ClusterNode clusterNode = (ClusterNode)node;
            return clusterNode.DasConfig;
         }
         if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DasConfig.AdmissionControlEnabled.Value) {
            ClusterNode clusterNode = (ClusterNode)node;
            return clusterNode.DasConfig.AdmissionControlEnabled;
         }
         if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DasConfig.Enabled.Value) {
            ClusterNode clusterNode = (ClusterNode)node;
            return clusterNode.DasConfig.Enabled;
         }
         if (propName == MetaTypes.Vmomi.ClusterComputeResource.PropertyPath.Configuration.DasConfig.FailoverLevel.Value) {
            ClusterNode clusterNode = (ClusterNode)node;
            return clusterNode.DasConfig.FailoverLevel;
         }

         //MO2 custom properties support. (Classes that get explicitly constructed also need to support this in their Get() function's last statement)
         if (propName == MetaTypes.Vmomi.Folder.PropertyPath.ChildEntity.Length.Value) {
            return node.ChildCount;
         }
         // Only a ClusterNode answers the host count. For any other node this branch falls through
         // to the later checks and ends with null.
         if (propName == MetaTypes.Vmomi.ComputeResource.PropertyPath.Host.Length.Value) {
            if(node is ClusterNode) { //ComputeResourceNode isn't a folder.
               return ((ClusterNode)node).NumHosts;
            }
         }
         // The pool and virtual machine counts use an as cast, so a node of another kind gives a
         // null reference here, not a cast error.
         if (propName == MetaTypes.Vmomi.ResourcePool.PropertyPath.ResourcePool_.Length.Value) {
            return (node as ResourcePoolNode).NumRPs;
         }
         if (propName == MetaTypes.Vmomi.ResourcePool.PropertyPath.Vm.Length.Value) {
            return (node as ResourcePoolNode).NumVMs;
         }
         // VirtualApp parent folder, summary and parent vApp are read from VirtualAppNode and
         // VirtualAppNode2.
         if (propName == MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentFolder._Path) {
             return (node as VirtualAppNode).ParentFolder;
         }
         if (propName == MetaTypes.Vmomi.VirtualApp.PropertyPath.Summary_._Path) {
             return (node as VirtualAppNode).vAppSummary;
         }
         if (propName == MetaTypes.Vmomi.VirtualApp.PropertyPath.ParentVApp._Path) {
             return (node as VirtualAppNode2).ParentVAppNode;
         }
         return null;
      }

      #endregion


      #region Mixed Inventory functionality

      /**
       * Builds a recursive property collector for ManagedEntity.Name properties.
       */
      public static ObjectSpec CreateManagedEntityRetriever(Folder rootFolder) {
         // Returns only an ObjectSpec rooted at the given folder. The caller supplies the property
         // specs. The SelectSet graph below lets one collector call reach every entity under the
         // folder.
         ObjectSpec retriever = ObjectSpec.NewInstance();
         retriever.Obj = rootFolder;

         // "folder-node" walks Folder.childEntity. The SelectionSpec with the same name is added
         // to its own SelectSet, so the traversal repeats into nested folders.
         TraversalSpec tSpec = TraversalSpec.NewInstance();
         retriever.SelectSet.Append(tSpec);
         tSpec.Type = typeof(Folder);
         tSpec.Path = MetaTypes.Vmomi.Folder.PropertyPath.ChildEntity;
         tSpec.Name = "folder-node";
         SelectionSpec sSpec = SelectionSpec.NewInstance();
         sSpec.Name = tSpec.Name;
         tSpec.SelectSet.Append(sSpec);

         // Each of the four datacenter traversals follows one datacenter folder and then points
         // back to "folder-node". This lets the walk go on from folders into datacenters and
         // through their folders again.
         TraversalSpec tSpec2 = TraversalSpec.NewInstance();
         tSpec2.Type = typeof(Datacenter);
         tSpec2.Path = MetaTypes.Vmomi.Datacenter.PropertyPath.VmFolder;
         tSpec2.SelectSet.Append(sSpec);
         tSpec.SelectSet.Append(tSpec2);

         tSpec2 = TraversalSpec.NewInstance();
         tSpec2.Type = typeof(Datacenter);
         tSpec2.Path = MetaTypes.Vmomi.Datacenter.PropertyPath.HostFolder;
         tSpec2.SelectSet.Append(sSpec);
         tSpec.SelectSet.Append(tSpec2);

         tSpec2 = TraversalSpec.NewInstance();
         tSpec2.Type = typeof(Datacenter);
         tSpec2.Path = MetaTypes.Vmomi.Datacenter.PropertyPath.DatastoreFolder;
         tSpec2.SelectSet.Append(sSpec);
         tSpec.SelectSet.Append(tSpec2);

         tSpec2 = TraversalSpec.NewInstance();
         tSpec2.Type = typeof(Datacenter);
         tSpec2.Path = MetaTypes.Vmomi.Datacenter.PropertyPath.NetworkFolder;
         tSpec2.SelectSet.Append(sSpec);
         tSpec.SelectSet.Append(tSpec2);

         // The compute resource host hop carries no SelectSet, so the walk stops at the hosts.
         tSpec2 = TraversalSpec.NewInstance();
         tSpec2.Type = typeof(ComputeResource);
         tSpec2.Path = MetaTypes.Vmomi.ComputeResource.PropertyPath.Host;
         tSpec.SelectSet.Append(tSpec2);

         // tSpec2 keeps this resourcePool traversal; the pool specs built below are attached to
         // it.
         tSpec2 = TraversalSpec.NewInstance();
         tSpec2.Type = typeof(ComputeResource);
         tSpec2.Path = MetaTypes.Vmomi.ComputeResource.PropertyPath.ResourcePool;
         tSpec.SelectSet.Append(tSpec2);

         // "resourcepool-node" recurses through child pools the same way "folder-node" recurses
         // through folders.
         TraversalSpec tSpec3 = TraversalSpec.NewInstance();
         tSpec3.Type = typeof(ResourcePool);
         tSpec3.Path = MetaTypes.Vmomi.ResourcePool.PropertyPath.ResourcePool_;
         tSpec3.Name = "resourcepool-node";
         SelectionSpec sSpec3 = SelectionSpec.NewInstance();
         sSpec3.Name = tSpec3.Name;
         tSpec3.SelectSet.Append(sSpec3);

         tSpec2.SelectSet.Append(tSpec3);

         // The Vm hop is added both to the compute resource's root-pool traversal and to the
         // nested-pool traversal, so virtual machines in pools at any depth are reached.
         TraversalSpec tSpec4 = TraversalSpec.NewInstance();
         tSpec4.Type = typeof(ResourcePool);
         tSpec4.Path = MetaTypes.Vmomi.ResourcePool.PropertyPath.Vm;
         tSpec2.SelectSet.Append(tSpec4);
         tSpec3.SelectSet.Append(tSpec4);
         
         return retriever;
         
      }
      #endregion

      #region Host Retriever

      /**
       * Retrieves HostSystems among the given entities, which can be a mix of
       * Datacenters, Folders, ComputeResources, and HostSystems. 
       * @return an array of HostSystems
       */
      public static HostSystemArray RetrieveHosts(InventoryData inventory, params ManagedEntity[] entities) {
         // The result can hold duplicates: a host passed directly and also reached through a
         // container passed in the same call is added twice.
         HostSystemArray ret = new HostSystemArray();

         //OPTIMIZATION - don't use the property collector if all entities are hosts or 
         //non-clusters that already exist in the inventory (find their hosts in the inventory).
         List<ManagedEntity> unrecognizedEntities = new List<ManagedEntity>(entities.Length);
         // Three cases. A HostSystem is taken as is. A non-cluster compute resource already in the
         // inventory gives its one host through its node. A cluster, a datacenter, a folder, or a
         // compute resource not in the inventory is left for the property collector. An entity of
         // any other kind is dropped.
         foreach (ManagedEntity entity in entities) {
            if (entity is HostSystem) {
               ret.Append((HostSystem)entity);
            } else if (entity is ComputeResource && !(entity is ClusterComputeResource)
                  && inventory.Contains(entity)) {
               ComputeResourceNode node =
                    (ComputeResourceNode)inventory.GetNode(entity);
               ret.Append((HostSystem)node.HostSystemNode.ManagedObject);
            } else if (entity is ComputeResource 
                   || entity is Datacenter || entity is Folder) {
               unrecognizedEntities.Add(entity);
            }
         }
         // When every entity was resolved from the inventory, the method returns without a server
         // round trip.
         if (unrecognizedEntities.Count == 0) {
            return ret;
         }


         // One filter asks only for HostSystem.name over the traversal specs of the remaining
         // containers, in a single blocking RetrieveContents call.
         FilterSpec spec = new FilterSpec();
         spec.ObjectSet = HostSystemsRetriever(unrecognizedEntities.ToArray());
         spec.PropSet = VirtualInfrastructure.Utils.PropertyCollectorOps.ToPropSpecs(
               MetaTypes.Vmomi.HostSystem.PropertyPath.Name);
         FilterSpecArray filters = new FilterSpecArray();
         filters.Append(spec);
         Vmomi.Core.PropertyCollector collector = inventory.Service.ServiceInstanceContent.PropertyCollector;
         ObjectContentArray oca = collector.RetrieveContents(filters);
         // The traversal also returns the folders, datacenters and compute resources it passes
         // through, so only HostSystem objects are kept.
         foreach (Vmomi.Core.PropertyCollector.ObjectContent oc in oca) {
            if (oc.Obj is HostSystem) {
               ret.Append((HostSystem)oc.Obj);
            }
         }
         return ret;
      }


      /**
       * For each of the containers (rootFolder OR datacenter OR computeResource),
       * returns an ObjectSpec which can be used in a PropMapper to retrieve the recursive
       * hook HostSystems of a given folder. The HostSystems will have their Name property as well
       * as their ObjectSpec's SelectionSpecName property set.
       */
      public static ObjectSpecArray 
      HostSystemsRetriever(params ManagedEntity[] containers) {
         // Builds one ObjectSpec per container, in input order. A subtype of ComputeResource
         // matches the first branch. An entity of any other kind gets a spec with no traversal, so
         // only the entity itself is selected.
         ObjectSpecArray ret = new ObjectSpecArray();

         foreach (ManagedEntity entity in containers) {
            ObjectSpec spec = ObjectSpec.NewInstance();
            spec.Obj = entity;
            if (entity is ComputeResource) {
               spec.SelectSet.Append(ComputeResourceTraversalForHosts);
            } else if (entity is Datacenter) {
               spec.SelectSet.Append(DatacenterTraversalForHosts);
            } else if (entity is Folder) {
               spec.SelectSet.Append(FolderTraversalForHosts);
            }
            ret.Append(spec);
         }
         return ret;
      }

      /**
       * For a given Folder, returns an ObjectSpec which can be used in a PropMapper
       * to retrieve the recursive hook HostSystems of a given rootFolder. 
       * The hookHostSystems will have their Name property as well
       * as their ObjectSpec's SelectionSpecName property set.
       */
      public static ObjectSpec HostSystemsRetriever(Folder rootFolder) {
         // Single-folder form: one ObjectSpec that starts the recursive folder-to-host walk at
         // rootFolder.
         ObjectSpec ret = ObjectSpec.NewInstance();
         ret.Obj = rootFolder;
         ret.SelectSet.Append(FolderTraversalForHosts);
         return ret;
      }

      /**
       * Returns a TraversalSpec for recursively retrieving the HostSystems
       * contained by a folder.
       */
      public static TraversalSpec FolderTraversalForHosts {
         // Each read builds a new, uniquely named folder traversal and adds the hops into
         // datacenters and compute resources to it, so the walk can go from nested folders into
         // datacenters and down to hosts.
         get {
            TraversalSpec ret = FolderTraversal;
            ret.SelectSet.Append(DatacenterTraversalForHosts);
            ret.SelectSet.Append(ComputeResourceTraversalForHosts);
            return ret;
         }
      }

      /// <summary>
      /// Each read raises the static counter, so traversal names stay distinct when several such
      /// specs share one filter. For example, the first read is named "folderTrav-0" and the next
      /// "folderTrav-1". The self-referencing SelectionSpec makes the traversal follow nested
      /// folders.
      /// </summary>
      public static TraversalSpec FolderTraversal {
         get {
            TraversalSpec tspec = TraversalSpec.NewInstance();
            tspec.Type = typeof(Folder);
            tspec.Path = MetaTypes.Vmomi.Folder.PropertyPath.ChildEntity;
            tspec.Name = "folderTrav-" + sUniquifyingId++;
            SelectionSpec spec1 = SelectionSpec.NewInstance();
            spec1.Name = tspec.Name;
            tspec.SelectSet.Append(spec1);
            return tspec;
         }
      }

      /**
       * Returns a TraversalSpec for recursively retrieving the HostSystems
       * contained by a datacenter's folder.
       */
      public static TraversalSpec DatacenterTraversalForHosts {
         // Follows datacenter → host folder → nested folders → compute resource → host. This
         // folder traversal gets only the compute resource hop and no datacenter hop.
         get {
            TraversalSpec ret = TraversalSpec.NewInstance();
            ret.Type = typeof(Datacenter);
            ret.Path = MetaTypes.Vmomi.Datacenter.PropertyPath.HostFolder;
            TraversalSpec folderTraversal = FolderTraversal;
            ret.SelectSet.Append(folderTraversal);
            folderTraversal.SelectSet.Append(ComputeResourceTraversalForHosts);
            return ret;
         }
      }

      /**
       * Returns a TraversalSpec for recursively retrieving the HostSystems
       * contained by a compute resource.
       */
      public static TraversalSpec ComputeResourceTraversalForHosts {
         // Final hop from a compute resource to its hosts. It has no SelectSet, so nothing beyond
         // the hosts is visited.
         get {
            TraversalSpec ret = TraversalSpec.NewInstance();
            ret.Type = typeof(ComputeResource);
            ret.Path = MetaTypes.Vmomi.ComputeResource.PropertyPath.Host;
            return ret;
         }
      }

      #endregion

      #region Alarms

      /// <summary>
      /// Registers an update filter on one managed object. The property spec takes the object's
      /// runtime type and lists every given path, and all updates go to the given handler.
      /// </summary>
      public static void CreateFilter(UpdatesManager updatesMgr, UpdatesHandler handler, ManagedObject mo,
            bool partialUpdates, params PropertyPath[] pps) {
         FilterSpec filter = FilterSpec.NewInstance();
         ObjectSpec objSpec = ObjectSpec.NewInstance();
         objSpec.Obj = mo;
         filter.ObjectSet.Append(objSpec);
         PropertySpec propSpec = PropertySpec.NewInstance();
         propSpec.Type = mo.GetType();
         foreach (PropertyPath pp in pps) {
            propSpec.PathSet.Append(pp);
         }
         filter.PropSet.Append(propSpec);
         updatesMgr.CreateFilter(null, filter, partialUpdates, handler);
      }

      #endregion

      #region Logging

      public static void LogBlockingTopologyCall(Service service) {
         // Traces under the VmomiSupport category through the service's own log.
         VirtualInfrastructure.Utils.Log.TraceType trace = VirtualInfrastructure.Utils.Log.TraceType.VmomiSupport;
         service.Log.Trace("Blocking server call due to incomplete topology", trace);
      }

      #endregion
   
      #region TopologyConstructionWaiter
      /// <summary>
      /// Single-service form: wraps the service in a list and uses the multi-service waiter.
      /// </summary>
      public static void WaitForTopologyConstruction(Service service, TopologyConstructionDelegate callback) {
         IList<VmomiSupport.Service> services = new List<VmomiSupport.Service>();
         services.Add(service);
         WaitForTopologyConstruction(services, callback);
      }

      /// <summary>
      /// The listener is not stored anywhere. While it waits, the topology event subscriptions keep
      /// it referenced, and it may run the callback before this call returns.
      /// </summary>
      public static void WaitForTopologyConstruction(IEnumerable<VmomiSupport.Service> services, TopologyConstructionDelegate callback) {
         new TopologyConstructionListener(services, callback);
      }  

      /// <summary>
      /// Counts the topologies that are still being constructed and runs the callback once that
      /// count drops to zero.
      /// </summary>
      private class TopologyConstructionListener {
         private readonly TopologyConstructionDelegate mCallback;

         /// <summary>
         /// Number of Topology2 instances still waiting for their Constructed event.
         /// </summary>
         private int mPendingServices;

         public TopologyConstructionListener(IEnumerable<VmomiSupport.Service> services, 
               TopologyConstructionDelegate callback) {
            mCallback = callback;
            mPendingServices = 0;
            // Only Topology2 instances that are not constructed are watched. Other topology types
            // count as ready. For example, with three services of which one is already
            // constructed, the count starts at 2.
            foreach (VmomiSupport.Service service in services) {
               Topology2 topology = service.Inventory.Topology as Topology2;
               if (topology != null && !topology.Constructed) {
                  mPendingServices++;
                  topology.TopologyEvent += OnTopologyEvent;
               }
            }
            // When nothing is pending, the callback runs right away, on the caller's thread.
            if (0 == mPendingServices) {
               mCallback();
            }
         }

         /// <summary>
         /// Events other than Constructed are ignored. The handler unsubscribes before the count
         /// drops, so each topology lowers the count only once.
         /// </summary>
         private void OnTopologyEvent(Topology topology, TopologyEventArgs args) {
            if (TopologyEventType.Constructed != args.EventType) {
               return;
            }

            ((Topology2)topology).TopologyEvent -= OnTopologyEvent;
            mPendingServices--;
            // The last Constructed event runs the callback; in the example above, the second event
            // does.
            if (0 == mPendingServices) {
               mCallback();
            }
         }
      }
      #endregion

      /*
       * Returns true iff all of the services in its multi-service group have
       * complete topologies (which always includes single-service topologies).
       */
      public static bool IsMultiServiceGroupTopologyConstructed(Service service) {      
         // Checks every service taking part in this service's group and stops at the first one
         // whose topology is not constructed. An empty participant list gives true.
         MultiServiceGroup msg = ServiceManager.MultiServiceGroupFor(service);
         foreach (Service s in msg.ParticipatingServices) {
            if (!IsTopologyConstructed(s.Inventory.Topology)) {
               return false;
            }
         }
         return true;
      }

      public static bool IsTopologyConstructed(Topology topology) {
         Topology2 topo2 = topology as Topology2;

         // A topology that is not a Topology2, including null, counts as constructed.
         return null == topo2 || topo2.Constructed;
      }

      public static bool IsComputeResourceFolder(Folder folder) {
         if (folder == null) 
            return false;
         // True when ComputeResource is assignable to the folder's declared child type, meaning
         // that type is ComputeResource or one of its base types.
         Type childType = folder.Service.Inventory.Topology.ChildTypeOf(folder);
         if(childType.IsAssignableFrom(typeof(ComputeResource))) {
            return true;
         }
         return false;
      }

      #region STATIC
      /// <summary>
      /// Counter that FolderTraversal reads to make traversal names unique; it only ever increases.
      /// </summary>
      private static uint sUniquifyingId = 0;
      #endregion
   }
}
