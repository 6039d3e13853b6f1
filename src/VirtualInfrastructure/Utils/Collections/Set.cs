using System;
using System.Collections;
using System.Collections.Generic;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// A read-only view of a set.
   /// </summary>
   public interface ReadOnlySet<T> : IReadOnlyCollection<T>
   {
      bool Contains(T item);
   }

   /// <summary>
   /// A read-only view of a list.
   /// </summary>
   public interface ReadOnlyList<T> : IReadOnlyList<T>
   {
      bool Contains(T item);
      void CopyTo(T[] array, int index);
   }

   /// <summary>
   /// A set of distinct items.
   /// </summary>
   public class Set<T> : HashSet<T>, ReadOnlySet<T>
   {
      public Set()
      {
      }

      public Set(int capacity) : base(capacity)
      {
      }

      public Set(IEnumerable<T> items) : base(items ?? new T[0])
      {
      }

      /// <summary>
      /// A copy of the set that cannot be changed.
      /// </summary>
      public ImmutableSet<T> ToImmutable()
      {
         return new ImmutableSet<T>(this);
      }
   }

   /// <summary>
   /// A set that cannot be changed, keeping the order in which its items were first given.
   /// A null source gives an empty set.
   /// </summary>
   public class ImmutableSet<T> : ReadOnlySet<T>, ICollection<T>
   {
      private readonly List<T> _items;
      private readonly HashSet<T> _lookup;

      public ImmutableSet(IEnumerable<T> items)
      {
         _items = new List<T>();
         _lookup = new HashSet<T>();
         if (items != null)
         {
            foreach (T item in items)
            {
               if (_lookup.Add(item))
                  _items.Add(item);
            }
         }
      }

      public int Count
      {
         get { return _items.Count; }
      }

      public bool Contains(T item)
      {
         return _lookup.Contains(item);
      }

      public bool IsReadOnly
      {
         get { return true; }
      }

      public void CopyTo(T[] array, int index)
      {
         _items.CopyTo(array, index);
      }

      void ICollection<T>.Add(T item)
      {
         throw new NotSupportedException("The set cannot be changed");
      }

      bool ICollection<T>.Remove(T item)
      {
         throw new NotSupportedException("The set cannot be changed");
      }

      void ICollection<T>.Clear()
      {
         throw new NotSupportedException("The set cannot be changed");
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

   /// <summary>
   /// A set that may be used from several threads. Each member takes <see cref="Lock"/>; a caller
   /// may hold Lock itself over several calls. Enumeration gives a snapshot.
   /// </summary>
   public class SyncSet<T> : ICollection<T>, ReadOnlySet<T>
   {
      private readonly HashSet<T> _set;
      private readonly RWLock _lock = new RWLock();

      public SyncSet()
      {
         _set = new HashSet<T>();
      }

      public SyncSet(int capacity)
      {
         _set = new HashSet<T>(capacity);
      }

      public RWLock Lock
      {
         get { return _lock; }
      }

      public int Count
      {
         get { using (_lock.ReaderLock) return _set.Count; }
      }

      public bool IsReadOnly
      {
         get { return false; }
      }

      public void Add(T item)
      {
         using (_lock.WriterLock) _set.Add(item);
      }

      public bool Remove(T item)
      {
         using (_lock.WriterLock) return _set.Remove(item);
      }

      public bool Contains(T item)
      {
         using (_lock.ReaderLock) return _set.Contains(item);
      }

      public void Clear()
      {
         using (_lock.WriterLock) _set.Clear();
      }

      public void CopyTo(T[] array, int index)
      {
         using (_lock.ReaderLock) _set.CopyTo(array, index);
      }

      public IEnumerator<T> GetEnumerator()
      {
         using (_lock.ReaderLock) return new List<T>(_set).GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }
   }

   /// <summary>
   /// An untyped set. Made with synchronized = true, each change takes SyncRoot.
   /// </summary>
   public class Set : ICollection
   {
      private readonly Hashtable _table;
      private readonly bool _synchronized;

      public Set()
      {
         _table = new Hashtable();
      }

      public Set(int capacity)
      {
         _table = new Hashtable(capacity);
      }

      public Set(bool synchronized)
      {
         _table = new Hashtable();
         _synchronized = synchronized;
      }

      public object SyncRoot
      {
         get { return _table.SyncRoot; }
      }

      public bool IsSynchronized
      {
         get { return _synchronized; }
      }

      public int Count
      {
         get { return _table.Count; }
      }

      /// <summary>The items (the set's keys).</summary>
      public ICollection Keys
      {
         get { return _table.Keys; }
      }

      public void Add(object item)
      {
         if (_synchronized)
            lock (SyncRoot) _table[item] = item;
         else
            _table[item] = item;
      }

      public bool Contains(object item)
      {
         return item != null && _table.ContainsKey(item);
      }

      public void Remove(object item)
      {
         if (_synchronized)
            lock (SyncRoot) _table.Remove(item);
         else
            _table.Remove(item);
      }

      public virtual void Clear()
      {
         if (_synchronized)
            lock (SyncRoot) _table.Clear();
         else
            _table.Clear();
      }

      /// <summary>
      /// The items in an array of the given element type.
      /// </summary>
      public Array ToArray(Type elementType)
      {
         lock (SyncRoot)
         {
            Array a = Array.CreateInstance(elementType, _table.Count);
            _table.Keys.CopyTo(a, 0);
            return a;
         }
      }

      public void CopyTo(Array array, int index)
      {
         _table.Keys.CopyTo(array, index);
      }

      public virtual IEnumerator GetEnumerator()
      {
         return _table.Keys.GetEnumerator();
      }
   }
}
