using System;
using System.Collections;
using System.Collections.Generic;

using Vmomi;
using VmomiPropertyCollector = Vmomi.Core.PropertyCollector;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using VmomiSupport.MetaTypes;

namespace VmomiSupport
{
  /// <summary>
  /// Tracks one request for a set of entities and reports completion once every entity still in the
  /// topology has a node.
  /// </summary>
  internal class PendingNodesRequest
  {
    private InventoryData _inventory;
    /// <summary>
    /// Allows you to know when all nodes have been retrieved
    /// </summary>
    private int _numPendingNodes;
    /// <summary>
    /// Tri-state: true or false is a cached answer; null means IsComplete must recheck the topology
    /// before answering.
    /// </summary>
    private bool? _isComplete;
    

    public SyncNotifier<InventoryTreeNode[]> Notifier;

    // Pre-population
    // We generate a mapping of which entity correspond to which node
    // we have, and which entity to which node-to-be-retrieved.
    // We generate that info based on two sets of infos:
    // 1) Available node list (current node available to navigate)
    // 2) The full list of entities we need to retrieve
    // So the initial state are:
    // NodesByEntity:
    //   - An entity that exists and needs to be retrieved has a null node
    //   - An entity that was recently deleted is left out
    //   - An entity that existed/exists is populated right away
    // _numPendingNodes: count of the number of null (nodes that we need to retrieve)
    public Dictionary<ManagedObject, InventoryTreeNode> NodesByEntity;

    public PendingNodesRequest(
      InventoryData inventory,
      IList<ManagedObject> entitiesToRetrieve,
      IList<InventoryTreeNodeInternal> availableNodes,
      SyncNotifier<InventoryTreeNode[]> notifier)
    {
      this._inventory = inventory;
      this.Notifier = notifier;
      // Only the entities still to retrieve are pending; each entity already gone from the
      // topology takes one off.
      _numPendingNodes = entitiesToRetrieve.Count;
      NodesByEntity = new Dictionary<ManagedObject, InventoryTreeNode>(_numPendingNodes + availableNodes.Count);
      // Available nodes are populated right away and are not pending.
      foreach (InventoryTreeNodeInternal node in availableNodes)
      {
        NodesByEntity[node.ManagedObject] = node;
      }

      foreach (ManagedObject entity in entitiesToRetrieve)
      {
        // Entities gone from the topology are never tracked, so they cannot hold the request open.
        if (entity is ManagedEntity && !_inventory.Topology.Exists((ManagedEntity)entity))
        {
          _numPendingNodes--;
        }
        else
        {
          // A null value marks an entity whose node has not arrived yet.
          NodesByEntity[entity] = null;
        }
      }
      // With no entities to retrieve this is true at once.
      _isComplete = _numPendingNodes <= 0;
    }

    public void MarkNodesAsAvailable(IList<InventoryTreeNodeInternal> nodes)
    {
      foreach (InventoryTreeNodeInternal node in nodes)
      {
        ManagedObject entity = node.ManagedObject;
        InventoryTreeNode trackedNode;
        // Is this entity one of the ones we are keeping track of?
        if (NodesByEntity.TryGetValue(entity, out trackedNode) && trackedNode == null)
        {
          NodesByEntity[entity] = node;
          _numPendingNodes--;
        }
      }
      if (_numPendingNodes <= 0)
      {
        _isComplete = true;
      }
      else
      {
        // A cached false becomes null so the next IsComplete call rechecks for entities that have
        // since been removed.
        if (!_isComplete.GetValueOrDefault() && _isComplete != null)
        {
          _isComplete = null;
        }
      }
    }

    public bool IsComplete
    {
      get
      {
        if (_isComplete != null)
          return _isComplete.Value;

        // The keys are copied first because entries are removed inside the loop, and removing
        // while enumerating the dictionary itself would throw.
        ManagedObject[] allKeys = new ManagedObject[NodesByEntity.Count];
        NodesByEntity.Keys.CopyTo(allKeys, 0);
        foreach (ManagedObject entity in allKeys)
        {
          InventoryTreeNode node;

          if (NodesByEntity.TryGetValue(entity, out node) &&
              entity is ManagedEntity && !_inventory.Topology.Exists((ManagedEntity)entity))
          {
            // this entity was removed from the inventory we were looking for
            NodesByEntity.Remove(entity);
            // Only an unfilled slot was still counted as pending; a removed entity that already
            // had a node does not change the count.
            if (node == null)
            {
              _numPendingNodes--;
            }
          }
        }

        // Caches the answer so later reads skip the scan until MarkNodesAsAvailable resets it.
        _isComplete = _numPendingNodes <= 0;
        return _isComplete.Value;
      }
    }

  }
}
