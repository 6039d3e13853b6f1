using System;
using System.Collections.Generic;
using VirtualInfrastructure;

namespace VmomiSupport
{
   /// <summary>
   /// One wire field of a binding type as the reflection definitions describe it: its wire name
   /// and how to read and write it.
   /// </summary>
   public class ReflectorFieldInfo
   {
      private readonly Func<object, object> mGetter;
      private readonly ReflectorFieldSetter mSetter;

      public ReflectorFieldInfo(string name, Func<object, object> getter, ReflectorFieldSetter setter)
      {
         Name = name;
         mGetter = getter;
         mSetter = setter;
      }

      public string Name { get; }

      public object GetValue(object obj)
      {
         return mGetter(obj);
      }

      public void SetValue(object obj, object value)
      {
         mSetter(obj, value);
      }
   }
}

namespace VmomiSupport.Reflection
{
   public delegate object ReflectorConstructor();
   public delegate object ReflectorArrayConstructor(int capacity);

   /// <summary>
   /// What a definition set registers into (implemented by Reflector).
   /// </summary>
   public interface IReflector
   {
      void AddFields(Type type, List<ReflectorFieldInfo> info);
      void AddFieldArray(Type type, ReflectorFieldInfo[] info);
      void AddConstructor(Type type, ReflectorConstructor constructor);
      void AddArrayConstructor(Type type, ReflectorArrayConstructor constructor);
   }

   /// <summary>
   /// A set of reflection definitions; classes in namespace VmomiSupport.Reflection expose one as
   /// a static field "Instance".
   /// </summary>
   public interface IReflectorDefinition
   {
      void Define(IReflector reflector);
   }
}
