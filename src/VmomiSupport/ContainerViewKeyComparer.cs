/*
 * Lets the repository's dictionaries compare ContainerViewKey values through the key's own Equals
 * and GetHashCode, with nulls handled explicitly.
 */
namespace VmomiSupport
{
	using System;
    using System.Collections.Generic;

   internal class ContainerViewKeyComparer : IEqualityComparer<ContainerViewKey>
   {
      public bool Equals(ContainerViewKey x, ContainerViewKey y)
      {
         // Any null argument compares unequal, even two nulls.
         if (x == null || y == null)
         {
            return false;
         }

         return (x.Equals(y));
      }

      public int GetHashCode(ContainerViewKey obj)
      {
         if ( obj == null)
         {
            return 0; 
         }

         return (obj.GetHashCode());
      }
   }
}
