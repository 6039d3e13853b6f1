/*
 * Asks whether a given inventory tree node is in the cache.
 */
using System;
using VirtualInfrastructure.Utils;
using Vmod = Vmomi.Core.PropertyCollector;
using VirtualInfrastructure;

namespace VmomiSupport
{
	internal interface InventoryCacheInternal
	{
		Boolean Contains(InventoryTreeNode iTreeNode);
	}
}
