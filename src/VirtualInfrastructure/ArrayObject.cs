/*
 * Keeps the elements of a binding array in a List<T> held by ArrayObject<T> and also exposes them
 * untyped through the IList that the base class works on, so code that only has a Type can still
 * read, change, copy and compare the array. The element type is found by reflection: the public
 * "Item" indexer of the runtime type gives T. ValueClone and IsEquivalent pass each element to the
 * VIObject helpers, so nested data objects, faults and arrays are copied or compared in depth. The
 * concrete classes add only constructors and explicit casts from plain arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Base of the typed arrays of the bindings (FooArray). The element type is the type of the
   /// typed indexer "Item" that ArrayObject&lt;T&gt; declares.
   /// </summary>
   public abstract class ArrayObject : IEnumerable, IVmodlVisitable
   {
      /// <summary>
      /// The elements, as a list that may be changed in place.
      /// </summary>
      public abstract IList List { get; }

      /// <summary>
      /// Read through List on every call, so the count follows in-place changes made to the list.
      /// </summary>
      public int Count
      {
         get { return List.Count; }
      }

      public Type ElementType
      {
         // Uses the runtime type, so an IntArray gives int. Reflection runs again on each call.
         get { return GetElementType(GetType()); }
      }

      public object GetElement(int index)
      {
         return List[index];
      }

      public void SetElement(int index, object value)
      {
         // The IList setter of List<T> checks the value: a wrong type throws ArgumentException,
         // and null throws ArgumentNullException when T is a value type.
         List[index] = value;
      }

      public void Insert(int index, object value)
      {
         List.Insert(index, value);
      }

      public void RemoveAt(int index)
      {
         List.RemoveAt(index);
      }

      public void Remove(object value)
      {
         // List<T> ignores a value of the wrong type here and removes nothing. Otherwise only the
         // first equal element is removed.
         List.Remove(value);
      }

      /// <summary>
      /// A new array of the same type whose data-object elements are copied.
      /// </summary>
      public ArrayObject ValueClone()
      {
         // The copy is built for this runtime type with Count passed along, and it starts empty.
         // Add then fills it in source order, so it ends with the same length.
         ArrayObject copy = (ArrayObject)TypeInfo.NewArrayObject(GetType(), Count);
         foreach (object o in List) {
            // CloneValue copies data objects, arrays and faults and keeps every other value as is,
            // so a StringArray copy shares its strings.
            copy.List.Add(VIObject.CloneValue(o));
         }
         return copy;
      }

      /// <summary>
      /// Same type, same length and equivalent elements in the same order.
      /// </summary>
      public bool IsEquivalent(object other)
      {
         ArrayObject that = other as ArrayObject;
         // The types must match exactly, so an IntArray and a LongArray holding the same numbers
         // are never equivalent.
         if (that == null || that.GetType() != GetType() || that.Count != Count) return false;
         for (int i = 0; i < Count; i++) {
            // Elements are compared pairwise by position: {1,2} against {1,2} is true and {1,2}
            // against {2,1} is false. Two nulls count as equal.
            if (!VIObject.AreEquivalent(List[i], that.List[i])) return false;
         }
         return true;
      }

      public IEnumerator GetEnumerator()
      {
         // This enumerator throws InvalidOperationException if the list changes while it is being
         // enumerated.
         return List.GetEnumerator();
      }

      public void Visit(IVmodlVisitor visitor)
      {
         visitor.Accept(this);
      }

      public static PropertyInfo IndexerIn(Type arrayType)
      {
         // A null type gives null. If a type has more than one public "Item" property, GetProperty
         // throws AmbiguousMatchException.
         return arrayType == null ? null : arrayType.GetProperty("Item");
      }

      public static Type GetElementType(Type arrayType)
      {
         PropertyInfo indexer = IndexerIn(arrayType);
         // Null when there is no public indexer, for example for the abstract ArrayObject type
         // itself.
         return indexer == null ? null : indexer.PropertyType;
      }

      public static ArrayObject ConstructArray(Type arrayType, int capacity)
      {
         // The type needs a public constructor that takes an int. A missing one throws
         // MissingMethodException.
         return (ArrayObject)Activator.CreateInstance(arrayType, capacity);
      }
   }

   /// <summary>
   /// The typed array every FooArray derives from.
   /// </summary>
   public class ArrayObject<T> : ArrayObject, IEnumerable<T>
   {
      /// <summary>
      /// The only storage. List and the indexer hand it out directly, so callers change this array
      /// in place.
      /// </summary>
      private readonly List<T> mItems;

      public ArrayObject()
      {
         mItems = new List<T>();
      }

      public ArrayObject(int capacity)
      {
         // A negative capacity is clamped to 0, because List<T>(int) throws
         // ArgumentOutOfRangeException on negative values. For example, -5 gives an empty list.
         mItems = new List<T>(Math.Max(capacity, 0));
      }

      public ArrayObject(T[] items)
      {
         // The elements are copied into a new list, so later changes to the source array are not
         // seen. A null array gives an empty one.
         mItems = items == null ? new List<T>() : new List<T>(items);
      }

      public override IList List
      {
         get { return mItems; }
      }

      public T this[int index]
      {
         get { return mItems[index]; }
         set { mItems[index] = value; }
      }

      public void Append(T item)
      {
         mItems.Add(item);
      }

      public bool Contains(T item)
      {
         return mItems.Contains(item);
      }

      public bool Remove(T item)
      {
         // Unlike the untyped Remove, this reports whether an element was found. It uses the
         // default equality of T.
         return mItems.Remove(item);
      }

      public T[] ToArray()
      {
         return mItems.ToArray();
      }

      public new IEnumerator<T> GetEnumerator()
      {
         // Hides the base enumerator: foreach on a typed reference yields T, and through an
         // ArrayObject reference it yields object. Both walk the same list.
         return mItems.GetEnumerator();
      }
   }

   public class IntArray : ArrayObject<int>
   {
      /// <summary>
      /// The three constructors match those of ArrayObject&lt;T&gt;, so ConstructArray can build
      /// this type from a capacity.
      /// </summary>
      public IntArray() {} public IntArray(int capacity) : base(capacity) {} public IntArray(int[] items) : base(items) {}
      /// <summary>
      /// Casting a null int[] gives an empty IntArray, not null, because the constructor turns null
      /// into an empty list.
      /// </summary>
      public static explicit operator IntArray(int[] items) { return new IntArray(items); }
   }

   public class LongArray : ArrayObject<long>
   {
      public LongArray() {} public LongArray(int capacity) : base(capacity) {} public LongArray(long[] items) : base(items) {}
      public static explicit operator LongArray(long[] items) { return new LongArray(items); }
   }

   public class BoolArray : ArrayObject<bool>
   {
      public BoolArray() {} public BoolArray(int capacity) : base(capacity) {} public BoolArray(bool[] items) : base(items) {}
      public static explicit operator BoolArray(bool[] items) { return new BoolArray(items); }
   }

   public class StringArray : ArrayObject<string>
   {
      public StringArray() {} public StringArray(int capacity) : base(capacity) {} public StringArray(string[] items) : base(items) {}
      public static explicit operator StringArray(string[] items) { return new StringArray(items); }
   }

   public class FloatArray : ArrayObject<float>
   {
      public FloatArray() {} public FloatArray(int capacity) : base(capacity) {} public FloatArray(float[] items) : base(items) {}
      public static explicit operator FloatArray(float[] items) { return new FloatArray(items); }
   }

   public class DoubleArray : ArrayObject<double>
   {
      public DoubleArray() {} public DoubleArray(int capacity) : base(capacity) {} public DoubleArray(double[] items) : base(items) {}
      public static explicit operator DoubleArray(double[] items) { return new DoubleArray(items); }
   }

   public class SbyteArray : ArrayObject<sbyte>
   {
      public SbyteArray() {} public SbyteArray(int capacity) : base(capacity) {} public SbyteArray(sbyte[] items) : base(items) {}
      public static explicit operator SbyteArray(sbyte[] items) { return new SbyteArray(items); }
   }

   public class ShortArray : ArrayObject<short>
   {
      public ShortArray() {} public ShortArray(int capacity) : base(capacity) {} public ShortArray(short[] items) : base(items) {}
      public static explicit operator ShortArray(short[] items) { return new ShortArray(items); }
   }

   public class DateTimeArray : ArrayObject<DateTime>
   {
      public DateTimeArray() {} public DateTimeArray(int capacity) : base(capacity) {} public DateTimeArray(DateTime[] items) : base(items) {}
      public static explicit operator DateTimeArray(DateTime[] items) { return new DateTimeArray(items); }
   }

   public class UriArray : ArrayObject<Uri>
   {
      public UriArray() {} public UriArray(int capacity) : base(capacity) {} public UriArray(Uri[] items) : base(items) {}
      public static explicit operator UriArray(Uri[] items) { return new UriArray(items); }
   }

   public class BinaryArray : ArrayObject<Binary>
   {
      public BinaryArray() {} public BinaryArray(int capacity) : base(capacity) {} public BinaryArray(Binary[] items) : base(items) {}
      public static explicit operator BinaryArray(Binary[] items) { return new BinaryArray(items); }
   }

   public class ObjectArray : ArrayObject<object>
   {
      public ObjectArray() {} public ObjectArray(int capacity) : base(capacity) {} public ObjectArray(object[] items) : base(items) {}
      public static explicit operator ObjectArray(object[] items) { return new ObjectArray(items); }
   }

   public class TypeArray : ArrayObject<Type>
   {
      public TypeArray() {} public TypeArray(int capacity) : base(capacity) {} public TypeArray(Type[] items) : base(items) {}
      public static explicit operator TypeArray(Type[] items) { return new TypeArray(items); }
   }

   public class ManagedObjectArray : ArrayObject<ManagedObject>
   {
      public ManagedObjectArray() {} public ManagedObjectArray(int capacity) : base(capacity) {} public ManagedObjectArray(ManagedObject[] items) : base(items) {}
      public static explicit operator ManagedObjectArray(ManagedObject[] items) { return new ManagedObjectArray(items); }
   }

   public class MethodFaultArray : ArrayObject<MethodFault>
   {
      public MethodFaultArray() {} public MethodFaultArray(int capacity) : base(capacity) {} public MethodFaultArray(MethodFault[] items) : base(items) {}
      public static explicit operator MethodFaultArray(MethodFault[] items) { return new MethodFaultArray(items); }
   }

   public class RuntimeFaultArray : ArrayObject<RuntimeFault>
   {
      public RuntimeFaultArray() {} public RuntimeFaultArray(int capacity) : base(capacity) {} public RuntimeFaultArray(RuntimeFault[] items) : base(items) {}
      public static explicit operator RuntimeFaultArray(RuntimeFault[] items) { return new RuntimeFaultArray(items); }
   }

   public class LocalizedMethodFaultArray : ArrayObject<LocalizedMethodFault>
   {
      /// <summary>
      /// Has only the parameterless and capacity constructors, with no array constructor and no
      /// cast from LocalizedMethodFault[].
      /// </summary>
      public LocalizedMethodFaultArray() {} public LocalizedMethodFaultArray(int capacity) : base(capacity) {}
   }

   public class MethodNameArray : ArrayObject<MethodName>
   {
      public MethodNameArray() {} public MethodNameArray(int capacity) : base(capacity) {} public MethodNameArray(MethodName[] items) : base(items) {}
      public static explicit operator MethodNameArray(MethodName[] items) { return new MethodNameArray(items); }
   }

   public class PropertyPathArray : ArrayObject<PropertyPath>
   {
      public PropertyPathArray() {} public PropertyPathArray(int capacity) : base(capacity) {} public PropertyPathArray(PropertyPath[] items) : base(items) {}
      public static explicit operator PropertyPathArray(PropertyPath[] items) { return new PropertyPathArray(items); }
   }
}
