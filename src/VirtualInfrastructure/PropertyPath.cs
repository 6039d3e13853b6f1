using System;
using System.Collections.Generic;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure
{
   /// <summary>
   /// A path to a property of a managed object or data object, as the property collector uses it:
   /// wire property names joined by '.', an array element selected by key as name["key"]
   /// (e.g. setting["client.timeout.normal"].value). Provider is the type the path starts at (null
   /// when read from the wire). Paths are equal when their text is.
   /// </summary>
   public class PropertyPath : IVmodlVisitable
   {
      private const string LENGTH = "length";

      private readonly Type mProvider;
      private readonly string mValue;
      private List<string> mParts;

      public PropertyPath(Type provider, string path)
      {
         mProvider = provider;
         mValue = path ?? "";
      }

      public Type Provider
      {
         get { return mProvider; }
      }

      public string Value
      {
         get { return mValue; }
      }

      /// <summary>
      /// The path text, for path classes whose sub-property named Value hides Value.
      /// </summary>
      public string _Path
      {
         get { return mValue; }
      }

      public string ToPathString()
      {
         return mValue;
      }

      /// <summary>
      /// The steps of the path; a '.' inside a key does not split.
      /// </summary>
      private List<string> Parts
      {
         get
         {
            if (mParts == null) {
               List<string> parts = new List<string>();
               int start = 0;
               bool inKey = false;
               bool inQuote = false;
               for (int i = 0; i < mValue.Length; i++) {
                  char c = mValue[i];
                  if (inQuote) {
                     if (c == '\\') i++;
                     else if (c == '"') inQuote = false;
                  } else if (c == '"' && inKey) {
                     inQuote = true;
                  } else if (c == '[') {
                     inKey = true;
                  } else if (c == ']') {
                     inKey = false;
                  } else if (c == '.' && !inKey) {
                     parts.Add(mValue.Substring(start, i - start));
                     start = i + 1;
                  }
               }
               parts.Add(mValue.Substring(start));
               mParts = parts;
            }
            return mParts;
         }
      }

      private static int KeyStart(string part)
      {
         return part.EndsWith("]") ? part.IndexOf('[') : -1;
      }

      /// <summary>
      /// The key of the array element the path ends at, without quotes; null when the last step
      /// selects no element.
      /// </summary>
      public string ArrayKey
      {
         get
         {
            string last = Parts[Parts.Count - 1];
            int open = KeyStart(last);
            if (open < 0) return null;
            string key = last.Substring(open + 1, last.Length - open - 2);
            if (key.Length >= 2 && key[0] == '"' && key[key.Length - 1] == '"') {
               key = key.Substring(1, key.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            return key;
         }
      }

      /// <summary>
      /// The first step of the path (this path when it has one step).
      /// </summary>
      public PropertyPath Top
      {
         get { return Parts.Count == 1 ? this : new PropertyPath(mProvider, Parts[0]); }
      }

      /// <summary>
      /// The path below the first step, starting at the type of the first step (this path when it
      /// has one step).
      /// </summary>
      public PropertyPath NestedProperty
      {
         get
         {
            if (Parts.Count == 1) return this;
            Type topType = mProvider == null ? null : StepType(mProvider, Parts[0]);
            return new PropertyPath(topType, string.Join(".", Parts.GetRange(1, Parts.Count - 1)));
         }
      }

      /// <summary>
      /// One level up: an element path gives its array (datastore["ds-1"] gives datastore),
      /// another path drops its last step; a one-step path without key gives itself.
      /// </summary>
      public PropertyPath Super
      {
         get
         {
            string last = Parts[Parts.Count - 1];
            int open = KeyStart(last);
            if (open >= 0) {
               return new PropertyPath(mProvider, mValue.Substring(0, mValue.Length - last.Length + open));
            }
            if (Parts.Count == 1) return this;
            return new PropertyPath(mProvider, mValue.Substring(0, mValue.Length - last.Length - 1));
         }
      }

      /// <summary>
      /// True for this path and any path below it.
      /// </summary>
      public bool IsSubPropertyOf(PropertyPath other)
      {
         if ((object)other == null) return false;
         string o = other.mValue;
         return mValue == o
            || (mValue.Length > o.Length && mValue.StartsWith(o, StringComparison.Ordinal)
                && (mValue[o.Length] == '.' || mValue[o.Length] == '['));
      }

      /// <summary>
      /// The type of the property the path ends at; null when the provider is not known.
      /// </summary>
      public Type PropertyType
      {
         get
         {
            Type t = mProvider;
            foreach (string part in Parts) {
               if (t == null) return null;
               t = StepType(t, part);
            }
            return t;
         }
      }

      private static Type StepType(Type owner, string part)
      {
         if (Nullable.GetUnderlyingType(owner) != null) owner = Nullable.GetUnderlyingType(owner);
         if (part == LENGTH && typeof(ArrayObject).IsAssignableFrom(owner)) return typeof(int);
         int open = KeyStart(part);
         if (open >= 0) {
            Type arrayType = StepType(owner, part.Substring(0, open));
            return arrayType == null ? null : ArrayObject.GetElementType(arrayType);
         }
         return TypeTransform.CsPropertyType(part, owner);
      }

      public void Visit(IVmodlVisitor visitor)
      {
         visitor.Accept(this);
      }

      public override bool Equals(object obj)
      {
         PropertyPath other = obj as PropertyPath;
         return (object)other != null && other.mValue == mValue;
      }

      public override int GetHashCode()
      {
         return mValue.GetHashCode();
      }

      public static bool operator ==(PropertyPath a, PropertyPath b)
      {
         if ((object)a == null) return (object)b == null;
         return a.Equals(b);
      }

      public static bool operator !=(PropertyPath a, PropertyPath b)
      {
         return !(a == b);
      }

      public override string ToString()
      {
         return mValue;
      }
   }

   /// <summary>
   /// A set of property paths (equal by text).
   /// </summary>
   public class PropertyPathSet : Set<PropertyPath>
   {
      public PropertyPathSet() {}
      public PropertyPathSet(int capacity) : base(capacity) {}
   }
}
