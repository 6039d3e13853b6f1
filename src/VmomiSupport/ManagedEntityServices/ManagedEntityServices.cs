/*
 * Keeps a per-virtual-machine cache of fault tolerance configuration and state, fed by property
 * collector updates, and tells listeners which machines entered or changed. Once Service is set
 * and Enabled is true, Initialize has the inventory also fetch the FT properties and subscribes
 * OnEntityUpdates to its raw updates. It also drops machines that leave the topology and unhooks
 * everything when the service is disposed. Providers added through AddDataSource feed the same
 * handler. OnEntityUpdates runs each change through ProcessChange, which creates or patches a
 * cache entry, then reports the affected machines in one listener call. Disabling clears the cache
 * and detaches from every source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VmomiSupport.Inventory;
using Vmomi;
using VmomiPropertyCollector = Vmomi.Core.PropertyCollector;
using Vmomi.Vm;
using VmomiSupport.MetaTypes;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace VmomiSupport.ManagedEntityServices
{
   internal class VMFTConfigDataManagerImpl : VMFTConfigDataManagerInternal
   {
      private Service _service;
      /// <summary>
      /// Multicast delegate built with Delegate.Combine and Delegate.Remove in the ChangeListeners
      /// accessors; called as (sender, added machines, changed machines).
      /// </summary>
      private VMFTConfigDataChangeListener _changeListeners;

      private bool _enabled = true;

      #region private Data Members

      /// <summary>
      /// One entry for each VirtualMachine that is part of one or more FT pairs
      /// </summary>
      private readonly IDictionary<VirtualMachine, VMFTConfigData> _vmFTConfigData
         = new Dictionary<VirtualMachine, VMFTConfigData>();

      /// <summary>
      /// Extra providers registered through AddDataSource, kept so UnhookListeners can detach
      /// OnEntityUpdates from each of them.
      /// </summary>
      private List<RawUpdatesProvider> _providersList = new List<RawUpdatesProvider>();

      #endregion

      #region VMFTConfigDataManager Members

      /// <summary>
      /// Null for a machine with no cache entry, meaning its FT properties have not arrived or it
      /// was removed from the topology.
      /// </summary>
      public FaultToleranceConfigInfo FTConfigInfoFor(VirtualMachine vm)
      {
         if (_vmFTConfigData.ContainsKey(vm))
            return _vmFTConfigData[vm].FTConfigInfo;

         return null;
      }

      /// <summary>
      /// Null both for an unknown machine and for a cached one whose state has not arrived yet,
      /// since entries start with FTstate null.
      /// </summary>
      public VirtualMachine.FaultToleranceState? FTStateFor(VirtualMachine vm)
      {
         if (_vmFTConfigData.ContainsKey(vm))
            return _vmFTConfigData[vm].FTstate;

         return null;
      }

      public event VMFTConfigDataChangeListener ChangeListeners
      {
         add
         {
            if (value == null)
               return;

            _changeListeners = (VMFTConfigDataChangeListener)
                              Delegate.Combine(_changeListeners, value);
            // A new listener is at once told about every machine already cached, all passed as
            // added with an empty changed array, and other listeners are not called. Example: with
            // A and B cached, only the new listener gets added [A, B] and changed [].
            if (_vmFTConfigData.Count > 0)
            {
               var virtualMachines = new List<VirtualMachine>(_vmFTConfigData.Keys);
               value(this, virtualMachines.ToArray(),
                           new VirtualMachine[] { });
            }

         }
         remove
         {
            _changeListeners = (VMFTConfigDataChangeListener)
                              Delegate.Remove(_changeListeners, value);
         }
      }

      public void AddDataSource(RawUpdatesProvider dataSource)
      {
         // Asks the provider to also fetch config.ftInfo and summary.runtime.faultToleranceState,
         // so its updates carry the values that ProcessChange matches.
         dataSource.ExtraPropertiesRequested.Add(FTInfoPropertySpec);
         dataSource.RawUpdatesListeners +=
             new UpdatesHandler(OnEntityUpdates);

         if (_providersList == null)
         {
            _providersList = new List<RawUpdatesProvider>();
         }
         _providersList.Add(dataSource);
      }

      public void RemoveDataSource(RawUpdatesProvider dataSource)
      {
         // A fresh delegate for the same target and method compares equal, so this removes the
         // handler added in AddDataSource.
         dataSource.RawUpdatesListeners -=
             new UpdatesHandler(OnEntityUpdates);

         if (_providersList != null)
         {
            _providersList.Remove(dataSource);
         }
      }
      #endregion

      #region VMFTConfigDataManagerInternal Members

      public Service Service
      {
         get { return _service; }
         set
         {
            _service = value;
            // Starts listening straight away when enabled; if the new value is null, Initialize
            // returns without doing anything.
            Initialize();
         }
      }

      public bool Enabled
      {
         get
         {
            return _enabled;
         }
         set
         {
            _enabled = value;

            // Disabling drops all cached data and detaches from every source; enabling subscribes
            // again only if a service is set.
            if (_enabled)
            {
               Initialize();
            }
            else
            {
               Cleanup();
            }
         }
      }

      #endregion

      #region Private methods

      private VmomiPropertyCollector.PropertySpec FTInfoPropertySpec
      {
         get
         {
            return new PropertyPath[] { 
                    MetaTypes.Vmomi.VirtualMachine.PropertyPath.Config.FtInfo,
                    MetaTypes.Vmomi.VirtualMachine.PropertyPath.Summary.Runtime.FaultToleranceState
                } .ToPropertySpec();
         }
      }

      private void OnEntityUpdates(VmomiPropertyCollector.FilterUpdateArray filterUpdates)
      {
         var vmListToRunUpdatesOn = new List<VirtualMachine>();
         var vmListAdded = new List<VirtualMachine>();

         //Added sets and changed sets go to listeners separately;
         //leave sets are ignored
         foreach (VmomiPropertyCollector.FilterUpdate filterUpdate in filterUpdates)
         {
           foreach (VmomiPropertyCollector.ObjectUpdate updateSet in filterUpdate.ObjectSet)
           {
             // Non-machine objects and leave updates are skipped; machines are removed from the
             // cache through topology changes instead.
             var managedEntity = updateSet.Obj as VirtualMachine;

             if (managedEntity == null
                 || updateSet.Kind_ == VmomiPropertyCollector.ObjectUpdate.Kind.Leave)
               continue;

             var vm = (VirtualMachine)updateSet.Obj;

             bool changesFound = false;

             //changeset always follows the kind, sequentially
             foreach (VmomiPropertyCollector.Change change in updateSet.ChangeSet)
             {
               // Uses |= so every change in the set is still applied after one matches; the result
               // is true if any change was an FT property.
               changesFound |= ProcessChange(vm, change);
             }

             if (changesFound)
             {
               // Enter updates are reported as added and every other kind as changed. Example: A
               // enters with config.ftInfo and B is modified with
               // summary.runtime.faultToleranceState, so listeners get added [A] and changed [B];
               // a machine whose only change is its name appears in neither.
               if (updateSet.Kind_ == VmomiPropertyCollector.ObjectUpdate.Kind.Enter)
               {
                 vmListAdded.Add(vm);
               }
               else
               {
                 vmListToRunUpdatesOn.Add(vm);
               }
             }
           }
         }

         // notify listeners
         if (vmListToRunUpdatesOn.Count > 0 || vmListAdded.Count > 0)
         {
            // Listeners are called once per batch, and not at all if no FT property changed.
            if (_changeListeners != null)
            {
               _changeListeners(this, vmListAdded.ToArray(), vmListToRunUpdatesOn.ToArray());
            }
         }
      }


      /// <summary>
      /// Returns if the update was applied to cached state
      /// </summary>
      /// <param name="vm"></param>
      /// <param name="change"></param>
      /// <returns></returns>
      private bool ProcessChange(VirtualMachine vm, VmomiPropertyCollector.Change change)
      {

         // Changes to the whole value replace the cached info or state outright.
         if (change.Name == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Config.FtInfo)
         {
            VMFTConfigData vmFTConfigData = AddToCacheIfNecessary(vm);
            vmFTConfigData.FTConfigInfo = (FaultToleranceConfigInfo)change.Val;
            return true;
         }
         else if (change.Name == MetaTypes.Vmomi.VirtualMachine.PropertyPath.Summary.Runtime.FaultToleranceState)
         {
            VMFTConfigData vmFTConfigData = AddToCacheIfNecessary(vm);
            vmFTConfigData.FTstate = (VirtualMachine.FaultToleranceState)change.Val;
            return true;
         }
         else if (change.Name.IsSubPropertyOf(MetaTypes.Vmomi.VirtualMachine.PropertyPath.Config.FtInfo))
         {
            // A change below ftInfo patches the cached object in place; NestedProperty is taken
            // twice to step past the config and ftInfo segments, so config.ftInfo.x becomes x
            // relative to FaultToleranceConfigInfo.
            PropertyPath path = change.Name.NestedProperty.NestedProperty;
            VMFTConfigData vmFTConfigData = AddToCacheIfNecessary(vm);
            FaultToleranceConfigInfo cachedFTConfigInfo = vmFTConfigData.FTConfigInfo;

            // Need to update the cached data object
            PropertyCollectorOps.ApplyChangeToDataObject(path, change.Val, cachedFTConfigInfo);
            return true;
         }
         return false;
      }

      private VMFTConfigData AddToCacheIfNecessary(VirtualMachine vm)
      {
         // Creates an empty entry the first time a machine is seen, so FT info and FT state can
         // arrive in either order.
         if (!_vmFTConfigData.ContainsKey(vm))
            _vmFTConfigData[vm] = new VMFTConfigData();
         return _vmFTConfigData[vm];
      }

      private void OnInventoryTopologyUpdates(TopologyChangeEventArgs args)
      {
         foreach (ManagedEntity removedEntity in args.EntitiesRemoved)
         {
            // Only removed virtual machines matter; their entries are dropped without notifying
            // change listeners.
            if (removedEntity is VirtualMachine)
            {
               RemoveVM((VirtualMachine)removedEntity);
            }
         }
      }

      /// <summary>
      /// Removes all records corresponding to the virtual machine
      /// </summary>
      /// <param name="vm"></param>
      private void RemoveVM(VirtualMachine vm)
      {
         _vmFTConfigData.Remove(vm);
      }

      private void Initialize()
      {
         // Needs both a service and Enabled; both setters call it, so whichever is set last
         // triggers the subscription.
         if (!_enabled || _service == null)
            return;

         // Listen to inventory updates
         // Because we want the update events to be serialized, we will
         // add ourselves as an update listener to the inventory
         // In the event topology changes are made, we will still get the
         // updates as we would get for a raw update listener
          PropertyCollectorOps.Merge2ndInto1st(
             ((RawUpdatesProvider)_service.Inventory).ExtraPropertiesRequested,
              FTInfoPropertySpec);
         ((RawUpdatesProvider)_service.Inventory).RawUpdatesListeners +=
            new UpdatesHandler(OnEntityUpdates);

         // Topology removals keep the cache from holding machines that no longer exist.
         _service.Inventory.Topology.ChangeListeners +=
            new TopologyChangeListener(OnInventoryTopologyUpdates);


         // On service disposal the listeners are detached but the cache is kept; only Cleanup also
         // clears it.
         _service.Disposing += new SimpleDelegate(OnDispose);
      }

      private void Cleanup()
      {
         _vmFTConfigData.Clear();
         UnhookListeners();
      }

      private void UnhookListeners()
      {
         if (_service != null)
         {
            _service.Disposing -= new SimpleDelegate(OnDispose);
            if (_service.Inventory != null)
            {
               ((RawUpdatesProvider)_service.Inventory).RawUpdatesListeners -=
                   new UpdatesHandler(OnEntityUpdates);

               _service.Inventory.Topology.ChangeListeners -=
                  new TopologyChangeListener(OnInventoryTopologyUpdates);

            }
         }
         // Every extra provider is detached and the list emptied, so AddDataSource must be called
         // again after re-enabling.
         if (_providersList != null && _providersList.Count > 0)
         {
            foreach (RawUpdatesProvider p in _providersList)
            {
               p.RawUpdatesListeners -=
                  new UpdatesHandler(OnEntityUpdates);

            }
            _providersList.RemoveRange(0, _providersList.Count);
         }
      }

      private void OnDispose()
      {
         UnhookListeners();
      }

      #endregion
   }
   /// <summary>
   /// Cache entry for one machine; both fields start null and are filled independently by
   /// ProcessChange.
   /// </summary>
   internal class VMFTConfigData
   {
      public FaultToleranceConfigInfo FTConfigInfo;
      public VirtualMachine.FaultToleranceState? FTstate
         = null;
   }
}
