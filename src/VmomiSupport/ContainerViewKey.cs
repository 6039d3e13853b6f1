/*
 * Identifies a container view request by its root entity, type list and recursion flag, so that
 * equal requests resolve to one entry in hashed collections.
 */
using VirtualInfrastructure;

namespace VmomiSupport
{
   internal class ContainerViewKey
   {
      private Vmomi.ManagedEntity _entity;
      public Vmomi.ManagedEntity Entity
      {
         get
         {
            return _entity;
         }
      }

      private TypeArray _typeArray;
      public TypeArray Types
      {
         get
         {
            return _typeArray;
         }
      }

      private bool _recursive;
      public bool Recursive
      {
         get
         {
            return _recursive;
         }
      }

      /// <summary>
      /// Rejecting a null entity or type array lets Equals and GetHashCode use the fields without
      /// further checks.
      /// </summary>
      public ContainerViewKey(Vmomi.ManagedEntity entity, TypeArray typeArray, bool recursive)
      {
         if (entity == null)
         {
            throw (new System.ArgumentNullException("entity"));
         }

         if (typeArray == null)
         {
            throw (new System.ArgumentNullException("typeArray"));
         }

         _entity = entity;
         _typeArray = typeArray;
         _recursive = recursive;
      }

      public override bool Equals(object obj)
      {
         ContainerViewKey cvKey= obj as ContainerViewKey;

         if ((cvKey != null) && 
            (_entity.Equals(cvKey.Entity)) && 
            (_typeArray.IsEquivalent(cvKey.Types)) && 
            _recursive.Equals(cvKey.Recursive))
         {
            return true;
         }

         return false;
      }

      public override int GetHashCode()
      {
         // Sums the three parts. Keys that are equal under Equals must produce the same sum, which
         // is why the type part has to match IsEquivalent.
         return (_entity.GetHashCode() + GetTypesHashCode() + _recursive.GetHashCode());
      }

      private int GetTypesHashCode()
      {
         // Starts at 1 and adds each type's hash, with null entries counting as 0, so an empty
         // array hashes to 1.
         int hash = 1;

         foreach (System.Type t in _typeArray)
         {
            // Order-independent: types [A,B] and [B,A] hash the same, so arrays that are
            // equivalent regardless of order land in the same bucket.
            hash = unchecked(hash + ((t == null) ? 0 : t.GetHashCode()));
         }
         return hash;
      }
   }
}
