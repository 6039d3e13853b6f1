/*
 * Keeps a process-wide registry, keyed by Type, of field descriptors, object constructors and
 * array constructors, used to inspect and create data objects. The static constructor builds the
 * three maps and fills them from five built-in definition singletons in a fixed order, logging the
 * time each step takes. AddDefinition later adds definitions found in other assemblies.
 * Definitions write into the maps only through a ReflectorImpl handed to their Define method.
 * Every lookup and every later registration holds _lock.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Reflection;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure {

   using VmomiSupport;
   using VmomiSupport.Reflection;
   using ReflectorFieldInfo = VmomiSupport.ReflectorFieldInfo;

   internal static class Reflector {
      #region ReflectorImpl
      //
      // ReflectorImpl implements IReflector. It is used internally by
      // this class to pass information to _typeFields hash table
      //
      private class ReflectorImpl : IReflector {
         /// <summary>
         /// Holds no state of its own: every Add method writes straight into the outer class's
         /// static maps, so any instance registers into the same shared tables.
         /// </summary>
         public ReflectorImpl()
         {
         }

         /// <summary>
         /// List.ToArray copies the entries, so adding to the list afterwards does not change what
         /// GetFields returns.
         /// </summary>
         public void AddFields(
            Type type,
            List<ReflectorFieldInfo> info)
         {
            AddFieldArray(type, info.ToArray());
         }

         public void AddFieldArray(
            Type type,
            ReflectorFieldInfo[] info)
         {
            _typeFields[type] = info;
         }

         public void AddConstructor(
            Type type,
            ReflectorConstructor constructor)
         {
            _constructors.Add(type, constructor);
         }

         public void AddArrayConstructor(
            Type type,
            ReflectorArrayConstructor constructor)
         {
            _arrayConstructors.Add(type, constructor);
         }
      }
      #endregion

      /// <summary>
      /// Runs once, before Reflector is first used. The stopwatch is reset and restarted around
      /// each step, so each trace reports one step's time rather than a running total.
      /// </summary>
      static Reflector()
      {
         // init objects
         Stopwatch watch = new Stopwatch();
         watch.Start();
         _typeFields = new VirtualInfrastructure.Utils.Map<Type, ReflectorFieldInfo[]>();
         _constructors = new VirtualInfrastructure.Utils.Map<Type, ReflectorConstructor>();
         _arrayConstructors = new VirtualInfrastructure.Utils.Map<Type, ReflectorArrayConstructor>();
         VirtualInfrastructure.Utils.Log.Trace(
            "Reflector::Reflector - create " + watch.Elapsed,
            VirtualInfrastructure.Utils.Log.TraceType.Performance);
         watch.Reset();
         watch.Start();

         ReflectorImpl impl = new ReflectorImpl();
         VirtualInfrastructure.Utils.Log.Trace(
            "Reflector::Reflector - create ReflectorImpl " + watch.Elapsed,
            VirtualInfrastructure.Utils.Log.TraceType.Performance);
         watch.Reset();
         watch.Start();
         ReflectorDefs.Instance.Define(impl);
         VirtualInfrastructure.Utils.Log.Trace(
            "Reflector::Reflector - ReflectorDefs.Instance.Define " + watch.Elapsed,
            VirtualInfrastructure.Utils.Log.TraceType.Performance);
         watch.Reset();
         watch.Start();
         ReflectorMapCoreTypes.Instance.Define(impl);
         VirtualInfrastructure.Utils.Log.Trace(
            "Reflector::Reflector - ReflectorMapCoreTypes.Instance.Define " + watch.Elapsed,
            VirtualInfrastructure.Utils.Log.TraceType.Performance);
         watch.Reset();
         watch.Start();
         ReflectorMapServerObjects.Instance.Define(impl);
         watch.Stop();
         VirtualInfrastructure.Utils.Log.Trace(
            "Reflector::Reflector - ReflectorMapServerObjects.Instance.Define " + watch.Elapsed,
            VirtualInfrastructure.Utils.Log.TraceType.Performance);
         watch.Reset();
         watch.Start();
         ReflectorMapSmsObjects.Instance.Define(impl);
         watch.Stop();
         VirtualInfrastructure.Utils.Log.Trace(
            "Reflector::Reflector - ReflectorMapSmsObjects.Instance.Define " + watch.Elapsed,
            VirtualInfrastructure.Utils.Log.TraceType.Performance);
         watch.Reset();
         watch.Start();
         ReflectorMapSpsObjects.Instance.Define(impl);
         watch.Stop();
         VirtualInfrastructure.Utils.Log.Trace(
            "Reflector::Reflector - ReflectorMapSpsObjects.Instance.Define " + watch.Elapsed,
            VirtualInfrastructure.Utils.Log.TraceType.Performance);
      }

      /// <summary>
      /// Scans the assembly's types whose namespace starts with VmomiSupport.Reflection. For each
      /// type implementing IReflectorDefinition, it reads the public static Instance field and
      /// registers that object through the overload below. A null assembly is ignored.
      /// </summary>
      public static void AddDefinition(
         Assembly vmodlAssembly)
      {
         if (vmodlAssembly == null) {
            return;
         }
         // The nested AddDefinition call takes _lock again on the same thread, which C# lock
         // allows, so the whole scan is registered as one step.
         lock(_lock) {
            // Search for ReflectorDefs class within the Assembly.
            Type[] types = VirtualInfrastructure.Utils.TypeOps.TypesInNamespace(
               "VmomiSupport.Reflection", vmodlAssembly);
            foreach(Type type in types) {
               if (typeof(IReflectorDefinition).IsAssignableFrom(type)) {
                  IReflectorDefinition definition =
                     type.GetField(
                        "Instance").GetValue(null) as IReflectorDefinition;
                  if (definition != null) {
                     AddDefinition(definition);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Registers a given definition instance at most once. The set of added definitions is
      /// checked and updated under the lock before Define runs, so a repeat call with the same
      /// instance does nothing. A null definition is ignored.
      /// </summary>
      public static void AddDefinition(
         IReflectorDefinition definition)
      {
         if (definition == null) {
            return;
         }
         lock(_lock) {
            if (_defines.Contains(definition)) {
               // The definition has already been added.
               return;
            }

            // Add the definition
            _defines.Add(definition);
            ReflectorImpl impl = new ReflectorImpl();
            // Define fills the shared maps while _lock is still held, so lookups never see a
            // half-registered definition.
            definition.Define(impl);
         }
      }

      /// <summary>
      /// Returns the field array registered for exactly this type; the lock keeps the read from
      /// racing a registration.
      /// </summary>
      public static ReflectorFieldInfo[] GetFields(Type type)
      {
         ReflectorFieldInfo[] infos;
         lock(_lock) {
            infos = _typeFields[type];
         }
         return infos;
      }

      /// <summary>
      /// Uses the constructor delegate registered for the type, and falls back to
      /// VIObject.ConstructObject when the map yields null. The delegate runs inside the lock.
      /// </summary>
      public static object NewObject(Type type)
      {
         object obj;
         lock(_lock) {
            ReflectorConstructor constructor = _constructors[type];
            if (constructor != null) {
               obj = constructor();
            } else {
               obj = VIObject.ConstructObject(type);
            }
         }
         return obj;
      }

      /// <summary>
      /// Same lookup-or-fallback scheme as NewObject, passing capacity either to the registered
      /// delegate or to ArrayObject.ConstructArray.
      /// </summary>
      public static object NewArrayObject(Type type, int capacity)
      {
         object obj;
         lock(_lock) {
            ReflectorArrayConstructor constructor = _arrayConstructors[type];
            if (constructor != null) {
               obj = constructor(capacity);
            } else {
               obj = ArrayObject.ConstructArray(type, capacity);
            }
         }
         return obj;
      }

      static object _lock = new object();

      //
      // Map from type to fields
      //
      static VirtualInfrastructure.Utils.Map<Type, ReflectorFieldInfo[]> _typeFields;
      static VirtualInfrastructure.Utils.Map<Type, ReflectorConstructor> _constructors;
      static VirtualInfrastructure.Utils.Map<Type, ReflectorArrayConstructor> _arrayConstructors;
      /// <summary>
      /// Holds only definitions added through AddDefinition; the built-in ones applied by the
      /// static constructor are not recorded here.
      /// </summary>
      static VirtualInfrastructure.Utils.Set<IReflectorDefinition> _defines = new VirtualInfrastructure.Utils.Set<IReflectorDefinition>();
   }
}
