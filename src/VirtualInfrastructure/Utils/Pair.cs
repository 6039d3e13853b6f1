/*
 * An immutable pair whose equality and hash come from both values, using the default comparers.
 */
using System;
using System.Collections.Generic;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Two values; pairs with equal values are equal.
   /// </summary>
   [Serializable]
   public class Pair<A, B> : IEquatable<Pair<A, B>>
   {
      private readonly A _first;
      private readonly B _second;

      public Pair(A first, B second)
      {
         _first = first;
         _second = second;
      }

      public A First
      {
         get { return _first; }
      }

      public B Second
      {
         get { return _second; }
      }

      public bool Equals(Pair<A, B> other)
      {
         // The cast makes this a plain reference check for null.
         if ((object)other == null)
            return false;
         return EqualityComparer<A>.Default.Equals(_first, other._first)
            && EqualityComparer<B>.Default.Equals(_second, other._second);
      }

      public override bool Equals(object obj)
      {
         // A non-pair or a differently typed pair becomes null here, so the result is false.
         return Equals(obj as Pair<A, B>);
      }

      public override int GetHashCode()
      {
         int h1 = _first == null ? 0 : EqualityComparer<A>.Default.GetHashCode(_first);
         int h2 = _second == null ? 0 : EqualityComparer<B>.Default.GetHashCode(_second);
         // Multiplying the first hash keeps swapped pairs apart: hashes 1 and 2 give 397 ^ 2 =
         // 399, while 2 and 1 give 794 ^ 1 = 795.
         return (h1 * 397) ^ h2;
      }

      public override string ToString()
      {
         return string.Format("({0}, {1})", _first, _second);
      }
   }
}
