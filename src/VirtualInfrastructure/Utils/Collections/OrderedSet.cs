using System.Collections;
using System.Collections.Generic;

namespace VirtualInfrastructure.Utils.Collections
{
   /// <summary>
   /// A set that keeps its items in the order they were added.
   /// </summary>
   public class OrderedSet<T> : ICollection<T>, ReadOnlyList<T>
   {
      private readonly List<T> _items;
      private readonly HashSet<T> _lookup;

      public OrderedSet()
      {
         _items = new List<T>();
         _lookup = new HashSet<T>();
      }

      public OrderedSet(int capacity)
      {
         _items = new List<T>(capacity);
         _lookup = new HashSet<T>(capacity);
      }

      public T this[int index]
      {
         get { return _items[index]; }
      }

      public int Count
      {
         get { return _items.Count; }
      }

      public bool IsReadOnly
      {
         get { return false; }
      }

      /// <summary>Adds the item at the end unless it is there already.</summary>
      public void Add(T item)
      {
         if (_lookup.Add(item))
            _items.Add(item);
      }

      public bool Remove(T item)
      {
         if (!_lookup.Remove(item))
            return false;
         _items.Remove(item);
         return true;
      }

      public bool Contains(T item)
      {
         return _lookup.Contains(item);
      }

      public void Clear()
      {
         _items.Clear();
         _lookup.Clear();
      }

      public void CopyTo(T[] array, int index)
      {
         _items.CopyTo(array, index);
      }

      public IEnumerator<T> GetEnumerator()
      {
         return _items.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }
   }

   public static class CollectionUtils
   {
      /// <summary>Adds every item of the source to the target.</summary>
      public static void Copy<T>(IEnumerable<T> source, ICollection<T> target)
      {
         if (source == null)
            return;
         foreach (T item in source)
            target.Add(item);
      }

      /// <summary>Removes from the target every item of the given items.</summary>
      public static void Remove<T>(ICollection<T> target, IEnumerable<T> items)
      {
         if (items == null)
            return;
         foreach (T item in items)
            target.Remove(item);
      }

      /// <summary>The distinct items of both, the first's before the second's.</summary>
      public static ICollection<T> Combine<T>(IEnumerable<T> first, IEnumerable<T> second)
      {
         OrderedSet<T> result = new OrderedSet<T>();
         Copy(first, result);
         Copy(second, result);
         return result;
      }

      /// <summary>True when both hold the same items (in any order), or both are null.</summary>
      public static bool AreEqual<T>(ReadOnlySet<T> a, ReadOnlySet<T> b)
      {
         if (ReferenceEquals(a, b))
            return true;
         if (a == null || b == null || a.Count != b.Count)
            return false;
         foreach (T item in a)
         {
            if (!b.Contains(item))
               return false;
         }
         return true;
      }
   }
}
