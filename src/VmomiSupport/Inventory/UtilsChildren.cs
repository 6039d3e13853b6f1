using System.Collections.Generic;
using Vmomi;

namespace VmomiSupport.Inventory {
   public static partial class Utils {
      /// <summary>
      /// The direct children of the entity that are of type T (or derive from it), in topology
      /// order. A null entity gives an empty list.
      /// </summary>
      public static IList<T> ChildrenOfType<T>(ManagedEntity entity) where T : ManagedEntity {
         List<T> ret = new List<T>();
         if (null == entity) {
            return ret;
         }
         Topology topology = entity.Service.Inventory.Topology;
         foreach (ManagedEntity child in topology.ChildrenOf(entity)) {
            if (child is T) {
               ret.Add((T)child);
            }
         }
         return ret;
      }
   }
}
