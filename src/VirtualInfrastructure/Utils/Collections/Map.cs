/*
 * Provides dictionary-style maps that read a missing or null key as the default value instead of
 * throwing. Map<K,V> wraps a private Dictionary, and its members that build on others call its
 * virtual members, so SyncMap<K,V> can wrap each virtual member in one lock and hand out list
 * copies for keys, values and enumeration. ImmutableMap copies entries once into a Map and offers
 * only reads. WeakMap holds values through weak references and drops an entry when a read finds
 * its value collected. The untyped Map over Hashtable can lock SyncRoot on writes, and the small
 * typed subclasses fix Map<K,V> to particular key and value types.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// A read-only view of a map.
   /// </summary>
   public interface ReadOnlyMap<K, V> : IEnumerable<KeyValuePair<K, V>>
   {
      /// <summary>The value of a key, or the default value when the key is missing.</summary>
      V this[K key] { get; }
      int Count { get; }
      ICollection<K> Keys { get; }
      ICollection<V> Values { get; }
      bool ContainsKey(K key);
      /// <summary>
      /// Lets a caller tell a missing key from one stored with the default value, which the indexer
      /// cannot do.
      /// </summary>
      bool TryGetValue(K key, out V value);
   }

   /// <summary>
   /// A dictionary whose indexer gives the default value (null) for a missing key instead of
   /// throwing; setting through the indexer adds or replaces.
   /// </summary>
   public class Map<K, V> : IDictionary<K, V>, ReadOnlyMap<K, V>
   {
      /// <summary>
      /// SyncMap reads this directly inside its own lock to build its snapshots.
      /// </summary>
      protected readonly Dictionary<K, V> _dict;

      public Map()
      {
         _dict = new Dictionary<K, V>();
      }

      public Map(int capacity)
      {
         _dict = new Dictionary<K, V>(capacity);
      }

      /// <summary>
      /// Copies the given dictionary; when it is a Dictionary its key comparer is kept too.
      /// </summary>
      public Map(IDictionary<K, V> dict)
      {
         // d is null when the source is some other IDictionary, and the copy then gets a null
         // comparer, which means the default one for K. For example, a Dictionary<string, V> built
         // with a case-insensitive comparer keeps "A" and "a" as one key in the copy.
         Dictionary<K, V> d = dict as Dictionary<K, V>;
         _dict = dict == null ? new Dictionary<K, V>()
            : new Dictionary<K, V>(dict, d == null ? null : d.Comparer);
      }

      public virtual V this[K key]
      {
         get
         {
            V value;
            // The null check comes first because Dictionary.TryGetValue throws on a null key. A
            // Map<string, string> read with null, or with an absent key, gives null.
            if (key == null || !_dict.TryGetValue(key, out value))
               return default(V);
            return value;
         }
         // Adds or replaces. Unlike the getter, a null key still throws here, from Dictionary.
         set { _dict[key] = value; }
      }

      public virtual int Count
      {
         get { return _dict.Count; }
      }

      public virtual ICollection<K> Keys
      {
         get { return _dict.Keys; }
      }

      public virtual ICollection<V> Values
      {
         get { return _dict.Values; }
      }

      public bool IsReadOnly
      {
         get { return false; }
      }

      /// <summary>
      /// Throws when the key is already present, where the indexer setter would replace the value.
      /// </summary>
      public virtual void Add(K key, V value)
      {
         _dict.Add(key, value);
      }

      public virtual bool Remove(K key)
      {
         return _dict.Remove(key);
      }

      public virtual bool ContainsKey(K key)
      {
         // Short-circuits so that a null key gives false instead of an exception from Dictionary.
         return key != null && _dict.ContainsKey(key);
      }

      /// <summary>Same as ContainsKey.</summary>
      public bool Contains(K key)
      {
         // Goes through the virtual ContainsKey, so an override's locking applies here too.
         return ContainsKey(key);
      }

      public virtual bool TryGetValue(K key, out V value)
      {
         if (key == null)
         {
            value = default(V);
            return false;
         }
         return _dict.TryGetValue(key, out value);
      }

      public virtual void Clear()
      {
         _dict.Clear();
      }

      public virtual IEnumerator<KeyValuePair<K, V>> GetEnumerator()
      {
         return _dict.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }

      public void Add(KeyValuePair<K, V> item)
      {
         // Goes through the virtual Add, so a duplicate key throws and SyncMap's lock is taken.
         Add(item.Key, item.Value);
      }

      bool ICollection<KeyValuePair<K, V>>.Contains(KeyValuePair<K, V> item)
      {
         V value;
         // A pair counts as present only when its key is found and the stored value equals the
         // given one under V's default comparer. With "a"→1 stored, ("a",1) is contained and
         // ("a",2) is not.
         return TryGetValue(item.Key, out value) && EqualityComparer<V>.Default.Equals(value, item.Value);
      }

      void ICollection<KeyValuePair<K, V>>.CopyTo(KeyValuePair<K, V>[] array, int index)
      {
         // Writes entries in enumeration order starting at index, so the array needs room for
         // Count entries from there.
         foreach (KeyValuePair<K, V> kv in this)
            array[index++] = kv;
      }

      bool ICollection<KeyValuePair<K, V>>.Remove(KeyValuePair<K, V> item)
      {
         // Removes the key only when its value matches, so removing ("a",2) leaves "a"→1 in place.
         return ((ICollection<KeyValuePair<K, V>>)this).Contains(item) && Remove(item.Key);
      }
   }

   /// <summary>
   /// A map that may be used from several threads: every member takes the map's lock, and
   /// Keys, Values and enumeration give snapshots.
   /// </summary>
   public class SyncMap<K, V> : Map<K, V>
   {
      /// <summary>
      /// Every member of this map locks this object, and SyncRoot hands out the same object.
      /// </summary>
      private readonly object _sync = new object();

      public SyncMap()
      {
      }

      public SyncMap(int capacity) : base(capacity)
      {
      }

      /// <summary>
      /// A caller holding this lock keeps every other member of the map out, so a check followed by
      /// an add can be made as one step.
      /// </summary>
      public object SyncRoot
      {
         get { return _sync; }
      }

      public override V this[K key]
      {
         get { lock (_sync) return base[key]; }
         set { lock (_sync) base[key] = value; }
      }

      public override int Count
      {
         get { lock (_sync) return base.Count; }
      }

      public override ICollection<K> Keys
      {
         // Copies the keys under the lock, so the caller can iterate the list while other threads
         // change the map.
         get { lock (_sync) return new List<K>(_dict.Keys); }
      }

      public override ICollection<V> Values
      {
         get { lock (_sync) return new List<V>(_dict.Values); }
      }

      public override void Add(K key, V value)
      {
         lock (_sync) base.Add(key, value);
      }

      public override bool Remove(K key)
      {
         lock (_sync) return base.Remove(key);
      }

      public override bool ContainsKey(K key)
      {
         lock (_sync) return base.ContainsKey(key);
      }

      public override bool TryGetValue(K key, out V value)
      {
         lock (_sync) return base.TryGetValue(key, out value);
      }

      public override void Clear()
      {
         lock (_sync) base.Clear();
      }

      public override IEnumerator<KeyValuePair<K, V>> GetEnumerator()
      {
         // Enumerates a copy taken under the lock, so an enumerator already handed out does not
         // see later changes.
         lock (_sync) return new List<KeyValuePair<K, V>>(_dict).GetEnumerator();
      }
   }

   /// <summary>
   /// A copy of a map that cannot be changed.
   /// </summary>
   public class ImmutableMap<K, V> : ReadOnlyMap<K, V>
   {
      private readonly Map<K, V> _map;

      public ImmutableMap(IEnumerable<KeyValuePair<K, V>> map)
      {
         _map = new Map<K, V>();
         // A null source gives an empty map. Entries go in through the indexer, so a repeated key
         // keeps its last value and a null key throws.
         if (map != null)
         {
            foreach (KeyValuePair<K, V> kv in map)
               _map[kv.Key] = kv.Value;
         }
      }

      public V this[K key]
      {
         get { return _map[key]; }
      }

      public int Count
      {
         get { return _map.Count; }
      }

      public ICollection<K> Keys
      {
         // Each call copies the keys into a new read-only list, so callers cannot reach the
         // private map through it.
         get { return new List<K>(_map.Keys).AsReadOnly(); }
      }

      public ICollection<V> Values
      {
         get { return new List<V>(_map.Values).AsReadOnly(); }
      }

      public bool ContainsKey(K key)
      {
         return _map.ContainsKey(key);
      }

      public bool TryGetValue(K key, out V value)
      {
         return _map.TryGetValue(key, out value);
      }

      public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
      {
         // The private map is never changed after construction, so this enumerator stays valid.
         return _map.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }
   }

   /// <summary>
   /// A map that holds its values weakly: a value that is no longer used elsewhere may be
   /// collected, and then its key reads as missing (default). Enumeration gives the live entries.
   /// </summary>
   public class WeakMap<K, V> : IEnumerable<KeyValuePair<K, V>> where V : class
   {
      /// <summary>
      /// Values are held only by WeakReference, so the map itself does not keep them alive.
      /// </summary>
      private readonly Dictionary<K, WeakReference> _dict = new Dictionary<K, WeakReference>();

      public V this[K key]
      {
         get
         {
            WeakReference r;
            if (key == null || !_dict.TryGetValue(key, out r))
               return null;
            // A collected target reads back as null, and the getter then drops the dead entry, so
            // even a read can lower Count.
            V value = r.Target as V;
            if (value == null)
               _dict.Remove(key);
            return value;
         }
         set
         {
            // Storing null deletes the key, because on a read a null value could not be told apart
            // from a collected one.
            if (value == null)
               _dict.Remove(key);
            else
               _dict[key] = new WeakReference(value);
         }
      }

      /// <summary>The number of entries, counting those whose value may have been collected.</summary>
      public int Count
      {
         get { return _dict.Count; }
      }

      public bool Remove(K key)
      {
         return _dict.Remove(key);
      }

      public void Clear()
      {
         _dict.Clear();
      }

      public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
      {
         // Each target is read once into the list, and the list keeps it alive until the
         // enumeration ends. Dead entries are skipped here but left in the dictionary.
         List<KeyValuePair<K, V>> live = new List<KeyValuePair<K, V>>(_dict.Count);
         foreach (KeyValuePair<K, WeakReference> kv in _dict)
         {
            V value = kv.Value.Target as V;
            if (value != null)
               live.Add(new KeyValuePair<K, V>(kv.Key, value));
         }
         return live.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }
   }

   /// <summary>
   /// An untyped map: the indexer gives null for a missing key. Made with synchronized = true,
   /// each change takes SyncRoot.
   /// </summary>
   public class Map : Hashtable
   {
      /// <summary>
      /// Only the constructor sets this. When it is false, no member takes a lock.
      /// </summary>
      private readonly bool _synchronized;

      public Map()
      {
      }

      public Map(int capacity) : base(capacity)
      {
      }

      public Map(bool synchronized)
      {
         _synchronized = synchronized;
      }

      public override object this[object key]
      {
         // Reads never take the lock. A missing key gives null from Hashtable.
         get { return base[key]; }
         set
         {
            // Locking SyncRoot makes writers wait for one another. Hashtable allows readers to run
            // alongside a single writer.
            if (_synchronized)
               lock (SyncRoot) base[key] = value;
            else
               base[key] = value;
         }
      }

      public override void Add(object key, object value)
      {
         if (_synchronized)
            lock (SyncRoot) base.Add(key, value);
         else
            base.Add(key, value);
      }

      public override void Remove(object key)
      {
         if (_synchronized)
            lock (SyncRoot) base.Remove(key);
         else
            base.Remove(key);
      }

      public override void Clear()
      {
         if (_synchronized)
            lock (SyncRoot) base.Clear();
         else
            base.Clear();
      }
   }

   // Typed maps used by the type name tables.
   public class Type2String : Map<Type, string>
   {
      public Type2String() { }
      public Type2String(int capacity) : base(capacity) { }
   }

   public class String2String : Map<string, string>
   {
   }

   public class String2StringArray : Map<string, string[]>
   {
   }

   public class Object2String : Map<object, string>
   {
   }

   public class String2Object : Map<string, object>
   {
   }

   public class String2MethodName : Map<string, MethodName>
   {
   }

   public class MethodName2String : Map<MethodName, string>
   {
   }
}
