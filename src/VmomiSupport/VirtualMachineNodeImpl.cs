/*
 * Caches a virtual machine's state for an inventory tree node and keeps its datastore, network and
 * extra-config lists current through property-collector filters that are created only when someone
 * listens. Adding the first listener to one of the three events builds a filter with the
 * UpdatesManager and announces that data clients exist. Removing the last listener clears the
 * cached list, removes the filter and announces the change again. Each filter callback applies the
 * incoming changes and then calls the listeners with the cached list. The node also links itself
 * to its resource pool node, adjusting that pool's running-VM count as the power state changes,
 * and resolves its parent vApp node on demand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using VirtualInfrastructure.Utils;
using Diagnostics = VirtualInfrastructure.Utils.Diagnostics;

using VirtualInfrastructure;

using VmomiSupport.Inventory;

namespace VmomiSupport
{
   class VirtualMachineNodeImpl : InventoryTreeNodeImpl, VirtualMachineNode3
   {
      /// <summary>
      /// The pool reference and its inventory node are held separately: the node is resolved lazily
      /// from the reference and is reset whenever the reference changes.
      /// </summary>
      Vmomi.ResourcePool mResourcePool = null;
      ResourcePoolNode mRPNode = null;
      Vmomi.VirtualMachine.ConnectionState mConnectionState;
      Vmomi.VirtualMachine.PowerState mPowerState;
      Vmomi.HostSystem mHost = null;
      Vmomi.DatastoreArray mDatastores = null;
      Vmomi.NetworkArray mNetworks = null;
      Vmomi.Option.OptionValueArray mExtraConfig = null;
      bool mIsTemplate = false;
      Vmomi.Vm.QuestionInfo mQuestion = null;
      bool mMultipleSnapshotsSupported = false;
      /// <summary>
      /// Each listener delegate also records whether its filter should exist: null means no
      /// subscribers and no filter.
      /// </summary>
      VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, Vmomi.DatastoreArray>
         mDatastoresChangeListeners = null;
      VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, Vmomi.NetworkArray>
         mNetworksChangeListeners = null;
      VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, Vmomi.Option.OptionValueArray>
         mExtraConfigChangeListeners = null;
     
      Vmomi.VirtualMachine.FaultToleranceState mFaultToleranceState;
      FaultToleranceInfo  mFaultToleranceInfo = null;
      bool mRecordReplaySupported = false;
      VirtualAppNode2 mParentVAppNode = null;
      Vmomi.VirtualApp mParentVApp = null;
      Vmomi.Ext.ManagedByInfo mManagedBy = null;
      
      internal VirtualMachineNodeImpl()
      {
      }
	  
      /// <summary>
      /// True while any of the three property events has a subscriber, or while the base node
      /// reports clients of its own.
      /// </summary>
      public override bool HasDataClients
	  {
	     get
		 {
	        return mDatastoresChangeListeners != null ||
		           mNetworksChangeListeners != null ||
			       mExtraConfigChangeListeners != null ||
				   base.HasDataClients;
		 }
      }
	  
      #region Datastores Access
      public event VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, Vmomi.DatastoreArray>
         DatastoresChangeListeners
      {
	     add
	     {   
	        // True here means the list was empty before this add, so this subscriber is the first
	        // one.
	        bool hadDataClients = (mDatastoresChangeListeners == null);
            mDatastoresChangeListeners = (VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, 
			                                 Vmomi.DatastoreArray>)
                                          Delegate.Combine(mDatastoresChangeListeners, value);
            // A first subscriber starts the datastore filter and receives data later through
            // OnDatastoreUpdates. A later subscriber gets the cached list at once if one has
            // arrived. Adding null changes nothing.
            if (hadDataClients && value != null)
		    {
               CreateDatastoreFilter();
			   FireDataClientsExistenceChangeEvent();
            }
		    // We might have some results if this is a strain new client.
		    else if (value != null && mDatastores != null)
		    {
               value(this, mDatastores);
            }
	     }
	     remove
	     {
            // Here the flag has its plain meaning: whether any listener existed before the
            // removal.
            bool hadDataClients = (mDatastoresChangeListeners != null);
            mDatastoresChangeListeners = (VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, 
			                                 Vmomi.DatastoreArray>)
                                          Delegate.Remove(mDatastoresChangeListeners, value);
            // Only the removal of the last listener clears the cache and drops the filter, so a
            // later first subscriber starts with a new filter rather than a stale list.
            if (hadDataClients && mDatastoresChangeListeners == null)
            {
               mDatastores = null;
               VirtualInfrastructure.UpdatesManager updateManager = Owner.Service.UpdatesManager;
               updateManager.RemoveAssociatedFilters(OnDatastoreUpdates);
			   FireDataClientsExistenceChangeEvent();
            }
	     }
      }

      void CreateDatastoreFilter()
      {
         // The filter watches one object, this node's managed object, and only its datastore
         // property.
         Vmomi.Core.PropertyCollector.ObjectSpec objectSpec = Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
         objectSpec.Obj = ManagedObject;
         Vmomi.Core.PropertyCollector.FilterSpec filterSpec = Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();
         filterSpec.ObjectSet.Append(objectSpec);
         filterSpec.PropSet = PropertyCollectorOps.ToPropSpecs(
            MetaTypes.Vmomi.VirtualMachine.PropertyPath.Datastore);
         
         VirtualInfrastructure.UpdatesManager updateManager = Owner.Service.UpdatesManager;
         // OnDatastoreUpdates is the callback, and the same method is later passed to
         // RemoveAssociatedFilters to drop this filter.
         updateManager.CreateFilter(null, filterSpec, true, OnDatastoreUpdates);
      }
	  
      void OnDatastoreUpdates(Vmomi.Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         // One filter update is expected because the filter covers one object. Any other count is
         // logged and ignored, leaving the cache untouched and the listeners uncalled.
         if (fUpdates == null || fUpdates.Count != 1)
         {
         Diagnostics.Log.Trace( "Unexpected update count");
            return;
         }
        
         foreach (Vmomi.Core.PropertyCollector.ObjectUpdate objUpdate in fUpdates[0].ObjectSet)
         {
            foreach (Vmomi.Core.PropertyCollector.Change change in objUpdate.ChangeSet)
            {
               // A change on the whole property replaces the cached array; a change whose parent
               // path is the property edits one element of it.
               if (change.Name == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Datastore)
               {
                  mDatastores = (Vmomi.DatastoreArray)change.Val;
               }
               else if (change.Name.Super == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Datastore)
               {
                  if (change.Op_ == Vmomi.Core.PropertyCollector.Change.Op.add)
                  {
                     // An element add appends the reported datastore to the cached array.
                     mDatastores.Append((Vmomi.Datastore)change.Val);
                  }
                  else if (change.Op_ == Vmomi.Core.PropertyCollector.Change.Op.indirectRemove ||
                           change.Op_ == Vmomi.Core.PropertyCollector.Change.Op.remove)
                  {
                     // A removal does not use the change value: the element key taken from the
                     // path is looked up in the service's managed-object table to get the
                     // datastore reference to remove.
                     string key = change.Name.ArrayKey;
                     VirtualInfrastructure.ManagedObject path = Owner.Service.ManagedObjects[
                                                    typeof(Vmomi.Datastore), key];
                     mDatastores.Remove((Vmomi.Datastore)path);
                  }
               }
            }
         }
		   
         // Listeners are called once per callback, after the whole batch is applied, and receive
         // the cached array itself. This happens even when no change touched the property.
         if (mDatastoresChangeListeners != null)
         {
            mDatastoresChangeListeners(this, mDatastores);
         }
      }
      #endregion

      #region Networks Access
      public event VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, Vmomi.NetworkArray>
         NetworksChangeListeners 
      {
	     add
	     {   
	        // As with datastores, true means this add brings the first subscriber.
	        bool hadDataClients = (mNetworksChangeListeners == null);
            mNetworksChangeListeners = (VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, 
			                                      Vmomi.NetworkArray>)
                                          Delegate.Combine(mNetworksChangeListeners, value);
            // A first subscriber starts the network filter; a later one gets the cached networks
            // at once if any have arrived.
            if (hadDataClients && value != null)
		    {
               CreateNetworkFilter();
			   FireDataClientsExistenceChangeEvent();               
            }
		    // We might have some results if this is a strain new client.
		    else if (value != null && mNetworks != null)
		    {
               value(this, mNetworks);
            }
	     }
	     remove
	     {
            bool hadDataClients = (mNetworksChangeListeners != null);
            mNetworksChangeListeners = (VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, 
			                                      Vmomi.NetworkArray>)
                                          Delegate.Remove(mNetworksChangeListeners, value);
            // The cache is cleared and the filter removed only when the last network listener
            // goes.
            if (hadDataClients && mNetworksChangeListeners == null)
            {
               mNetworks = null;
               VirtualInfrastructure.UpdatesManager updateManager = Owner.Service.UpdatesManager;
               updateManager.RemoveAssociatedFilters(OnNetworkUpdates);
			   FireDataClientsExistenceChangeEvent();
            }
	     }
      }
	  
      void CreateNetworkFilter()
      {
         Vmomi.Core.PropertyCollector.ObjectSpec objectSpec = Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
         objectSpec.Obj = ManagedObject;

         // Unlike the datastore filter, this property spec is built by hand, typed to
         // VirtualMachine, with the network path in its path set.
         Vmomi.Core.PropertyCollector.PropertySpec propSpec = Vmomi.Core.PropertyCollector.PropertySpec.NewInstance();
         propSpec.Type = typeof(Vmomi.VirtualMachine);
         propSpec.PathSet.Append(MetaTypes.Vmomi.VirtualMachine.PropertyPath.Network);

         Vmomi.Core.PropertyCollector.FilterSpec filterSpec = Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();
         filterSpec.ObjectSet.Append(objectSpec);
         filterSpec.PropSet.Append(propSpec);
         
         VirtualInfrastructure.UpdatesManager updateManager = Owner.Service.UpdatesManager;
         // OnNetworkUpdates serves as both the callback and the handle that
         // RemoveAssociatedFilters uses later.
         updateManager.CreateFilter(null, filterSpec, true, OnNetworkUpdates);
      }
	  
      void OnNetworkUpdates(Vmomi.Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         // An update count other than one is logged and skipped, just as for datastores.
         if (fUpdates == null || fUpdates.Count != 1)
         {
         Diagnostics.Log.Trace( "Unexpected update count");
            return;
         }
        
         foreach (Vmomi.Core.PropertyCollector.ObjectUpdate objUpdate in fUpdates[0].ObjectSet)
         {
            foreach (Vmomi.Core.PropertyCollector.Change change in objUpdate.ChangeSet)
            {
               // A whole-property change replaces the cached networks; element changes under the
               // path add or remove single entries.
               if (change.Name == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Network)
               {
                  mNetworks = (Vmomi.NetworkArray)change.Val;
               }
               else if (change.Name.Super == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Network)
               {
                  if (change.Op_ == Vmomi.Core.PropertyCollector.Change.Op.add)
                  {
                     mNetworks.Append((Vmomi.Network)change.Val);
                  }
                  else if (change.Op_ == Vmomi.Core.PropertyCollector.Change.Op.indirectRemove ||
                           change.Op_ == Vmomi.Core.PropertyCollector.Change.Op.remove)
                  {
                     // A removed element is found by resolving its array key through the service's
                     // managed-object table.
                     string key = change.Name.ArrayKey;
                     VirtualInfrastructure.ManagedObject path = Owner.Service.ManagedObjects[
                                                    typeof(Vmomi.Network), key];
                     mNetworks.Remove(path);
                  }
               }
            }
         }
		   
         // Listeners receive the cached network array after every processed batch.
         if (mNetworksChangeListeners != null)
         {
            mNetworksChangeListeners(this, mNetworks);
         }
      }
      #endregion

      #region ExtraConfig Access
      public event VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, Vmomi.Option.OptionValueArray>
         ExtraConfigChangeListeners
      {
	     add
	     {   		    
	        bool hadDataClients;
		    // Swapping in the listener and testing for a first subscriber happen under the node's
		    // lock. Creating the filter and calling the new subscriber happen after the lock is
		    // released.
		    lock(this)
		    {
	           hadDataClients = (mExtraConfigChangeListeners == null);
               mExtraConfigChangeListeners = (VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, 
			                                     Vmomi.Option.OptionValueArray>)
                                             Delegate.Combine(mExtraConfigChangeListeners, value);
            }
			// The first subscriber creates the extra-config filter; later ones get any cached
			// value right away.
			if (hadDataClients && value != null)
            {
               CreateExtraConfigFilter();
			   FireDataClientsExistenceChangeEvent();
            }
			// We might have some results if this is a strain new client.
			else if (value != null && mExtraConfig != null)
			{
               value(this, mExtraConfig);
            }
	     }
	     remove
	     {
		    VirtualInfrastructure.UpdatesManager updateManager = null;
		    bool lastClientRemoved;
		    lock(this)
            {
               bool hadDataClients = (mExtraConfigChangeListeners != null);
               mExtraConfigChangeListeners = (VirtualInfrastructure.PropertyChangeListener<VirtualMachineNode, 
			                                       Vmomi.Option.OptionValueArray>)
                                          Delegate.Remove(mExtraConfigChangeListeners, value);
               // Whether this removal emptied the list is decided under the lock; clearing the
               // cache and removing the filter follow outside it.
               lastClientRemoved = hadDataClients && mExtraConfigChangeListeners == null;
            }
            if (lastClientRemoved)
            {
               mExtraConfig = null;
               updateManager = Owner.Service.UpdatesManager;
               updateManager.RemoveAssociatedFilters(OnExtraConfigUpdates);
			   FireDataClientsExistenceChangeEvent();
            }
	     }
      }

      void CreateExtraConfigFilter()
      {
         Vmomi.Core.PropertyCollector.ObjectSpec objectSpec = Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
         objectSpec.Obj = ManagedObject;
         Vmomi.Core.PropertyCollector.FilterSpec filterSpec = Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();
         filterSpec.ObjectSet.Append(objectSpec);
         filterSpec.PropSet = PropertyCollectorOps.ToPropSpecs(
            MetaTypes.Vmomi.VirtualMachine.PropertyPath.Config.ExtraConfig);
         
         VirtualInfrastructure.UpdatesManager updateManager = Owner.Service.UpdatesManager;
         // Unlike the datastore and network filters, this one passes false as the third argument
         // to CreateFilter.
         updateManager.CreateFilter(null, filterSpec, false, OnExtraConfigUpdates);
      }
	  
      void OnExtraConfigUpdates(Vmomi.Core.PropertyCollector.FilterUpdateArray fUpdates)
      {
         if (fUpdates == null || fUpdates.Count != 1)
         {
         Diagnostics.Log.Trace( "Unexpected update count");
            return;
         }
        
         foreach (Vmomi.Core.PropertyCollector.ObjectUpdate objUpdate in fUpdates[0].ObjectSet)
         {
            foreach (Vmomi.Core.PropertyCollector.Change change in objUpdate.ChangeSet)
            {
               // Only a change that names the extra-config path itself replaces the cache. Changes
               // on other paths leave the cache as it was, though the listeners are still called
               // below.
               if (change.Name == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Config.ExtraConfig)
               {
                  mExtraConfig = (Vmomi.Option.OptionValueArray)change.Val;
               }
            }
         }
		   
         if (mExtraConfigChangeListeners != null)
         {
            mExtraConfigChangeListeners(this, mExtraConfig);
         }
      }
      #endregion

      public Vmomi.VirtualMachine.ConnectionState ConnectionState
      {
         get
         {   return mConnectionState;      }
         set
         {   mConnectionState = value;     }
      }

      public bool IsTemplate
      {
         get
         {   return mIsTemplate;      }
         set
         {   mIsTemplate = value;     }
      }

      public Vmomi.VirtualMachine.PowerState PowerState 
      {
         get
         {   return mPowerState;      }
         set
         {   
            // Setting the current state again returns early, so the pool's running count is not
            // adjusted twice.
            if (mPowerState == value)
            {    return;    }
            
            // The running-VM count is adjusted only when a pool node is linked and the owner
            // directly owns this node. Leaving poweredOn passes false and entering poweredOn
            // passes true: for example, poweredOff to poweredOn increments the count, and
            // poweredOn to suspended decrements it.
            if (mRPNode != null && Owner.DirectlyOwns(this))
            {
                if (mPowerState == Vmomi.VirtualMachine.PowerState.poweredOn)
                {
                    mRPNode.IncreaseDecreaseNumRunningVms(false);
                }
                else if (value == Vmomi.VirtualMachine.PowerState.poweredOn)
                {
                    mRPNode.IncreaseDecreaseNumRunningVms(true);
                }
            }
             
            // The state is stored after the adjustment because the branch above compares against
            // the old value.
            mPowerState = value;     
         }
      }

      public Vmomi.Vm.QuestionInfo Question
      {
         get
         {   return mQuestion;      }
         set
         {   mQuestion = value;     }
      }

      public Vmomi.ResourcePool ResourcePool
      {
         get
         {   return mResourcePool;  }
         set
         {   
            // Setting the same pool resets nothing but still tries to link the pool node if the
            // owner already has it.
            if (mResourcePool == value)
            { 
               RecomputeResourcePoolNodeIfNeeded(Inventory.NodeLookupType.IfAvailable);
               return; 
            }
            
            // Moving to another pool first detaches this VM from the old pool node. The new node
            // is linked here only if the owner already contains the pool.
            if (mRPNode != null) 
            {
                mRPNode.RemoveVM(this);
            }
            
            mResourcePool = value;     
            mRPNode = null;       
            RecomputeResourcePoolNodeIfNeeded(Inventory.NodeLookupType.IfAvailable);    
         }
      }
      
      public ResourcePoolNode    ResourcePoolNode
      {
         get
         {
            // RetrieveIfNotLocal skips the owner's Contains check and calls GetNode directly.
            // Unlike the setters, this read therefore asks the owner for the node even when it is
            // not yet known locally.
            RecomputeResourcePoolNodeIfNeeded(Inventory.NodeLookupType.RetrieveIfNotLocal);
            return mRPNode;
         }
         
         set
         {
            // If we already have this value set or if 
            // this already there in the children list.
            if (value == mRPNode || value.childNodes.Contains(this))
            {    
               return;     
            }
            
            // The given node is expected to belong to the pool reference already set; this setter
            // does not change mResourcePool.
            Diagnostics.Assert(value.ManagedObject == mResourcePool, 
                                       "RP node does not match the RP");
            mRPNode = value;
            mRPNode.AddVM(this);
         }
      }
      
      /// <summary>
      /// Shared by both pool properties, where the lookup type decides whether an unknown pool is
      /// fetched. A linked node that no longer lists this VM as a child is looked up again, and
      /// AddVM is called on the result.
      /// </summary>
      private void RecomputeResourcePoolNodeIfNeeded(Inventory.NodeLookupType lookupType)
      {
         // If there is no resource pool, do nothing.
         if (mResourcePool == null)
         {     return;     }
         
         // Do nothing if we already have a node for this RP.
         if (mRPNode != null && mRPNode.childNodes.Contains(this))
         {     return;     }
         
         // Nothing to look up without an owner.
         if (Owner == null)
         {     return;     }
         
         // Don't compute the value if one is not available and do is demanded.
         InventoryDataInternal inv = Owner;
         if (lookupType == Inventory.NodeLookupType.IfAvailable && 
             !inv.Contains(mResourcePool))
         {     return;        }
         
         // The cast expects the owner's node for a pool reference to be a ResourcePoolNode. A null
         // result leaves mRPNode null, so the next call tries again.
         mRPNode = (ResourcePoolNode)Owner.GetNode(mResourcePool);
         if (mRPNode != null)
         {   mRPNode.AddVM(this);   }
      }
	 
	  public Vmomi.HostSystem Host
      {
         get
         {   return mHost;            }
         set
         {   mHost = value;           }
      }

      public Vmomi.DatastoreArray Datastores 
      {
         get
         {   return mDatastores;      }
         // Setting Datastores directly replaces the same cache that the datastore filter writes,
         // but it does not notify listeners.
         set
         {   mDatastores = value;     }
      }

      public bool MultipleSnapshotsSupported
      {
         get
         {   return mMultipleSnapshotsSupported;      }
         set
         {   mMultipleSnapshotsSupported = value;     }
      }
      
     public Vmomi.VirtualMachine.FaultToleranceState   FaultToleranceState
     {
         get  
         {   return mFaultToleranceState;     }
         set 
         {   mFaultToleranceState = value;    }
     }

     public FaultToleranceInfo   FaultToleranceInfo
     {
         get  
         {   return mFaultToleranceInfo;      }
         set 
         {   mFaultToleranceInfo = value;     }
     }
     
     public bool RecordReplaySupported
     {
         get  
         {   return mRecordReplaySupported;      }
         set 
         {   mRecordReplaySupported = value;     }
     }
     
     /// <summary>
     /// Removes all three property filters by their callbacks whether or not listeners exist, then
     /// lets the base class remove its own. The cached lists and listener delegates are left as
     /// they are.
     /// </summary>
     public override void DestroyFilters( )
     {
         if (Owner != null)
         {
            Owner.Service.UpdatesManager.RemoveAssociatedFilters(OnDatastoreUpdates);
            Owner.Service.UpdatesManager.RemoveAssociatedFilters(OnNetworkUpdates);
            Owner.Service.UpdatesManager.RemoveAssociatedFilters(OnExtraConfigUpdates);
         }
         
		 base.DestroyFilters();
     }
     
     #region Parent vApp Access
      public VirtualAppNode2  ParentVAppNode
      {
         get
         {
            // The parent node is recomputed from mParentVApp on every read rather than served from
            // a cache.
            RecomputeParentVAppNodeIfNeeded();
            return mParentVAppNode;
         }
      }
      
      //  No getter to internal method.
      public Vmomi.VirtualApp  ParentVApp
      {
         // Only the reference is stored; the matching node is resolved on the next ParentVAppNode
         // read.
         set
         {   mParentVApp = value;      }
      }
      
      /// <summary>
      /// When there is no parent vApp and a node is still held, the node is dropped. Otherwise,
      /// given an owner, the node is fetched again on each call; without an owner the previous node
      /// stays.
      /// </summary>
      private void RecomputeParentVAppNodeIfNeeded()
      {
         // If there is no parent vApp, drop the node.
         if (mParentVApp == null && mParentVAppNode != null)
         {     
            mParentVAppNode = null;
            return;     
         }
         
         if (Owner != null)
         {
            mParentVAppNode = (VirtualAppNode2)Owner.GetNode(mParentVApp);
         }
      }
     #endregion

      #region ManagedBy Access
      public Vmomi.Ext.ManagedByInfo    ManagedBy
      {
         get
         {   return mManagedBy;      }
         set
         {   mManagedBy = value;     }
      }
      #endregion
   }
   // class VirtualMachineNodeImpl
}
