using System;
using System.Reflection;
using System.Threading;
using VirtualInfrastructure.Utils;
using Vmomi;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Static class to allow apps to orchestrate auto population of the cache 
   /// at a very early point in the launch of the app.   The functional behavior 
   /// doesn't depend on it being called, merely at the end of initialization if auto 
   /// population is enabled it will check to see that the assemblies are populated.
   /// </summary>
   public static class AssemblyReflectionCache
   {
      public static readonly Assembly DefaultAssembly = typeof(Vmomi.ServiceInstance).Assembly;

      /// <summary>
      /// The default assembly starts loading on first use of this class, so WaitTillReady blocks
      /// until at least that load is done.
      /// </summary>
      static AssemblyReflectionCache()
      {
         Populate(null);
      }

      private static readonly Utils.SyncSet<Assembly> _cachedAssemblies = new SyncSet<Assembly>();
      private static readonly object _cacheInitializingLock = new object();

      private static readonly ManualResetEvent _assemblyReflectionCacheReady = new ManualResetEvent(false);
      private static volatile int _initCount = 0;
      private static readonly object _initCountLock = new object();

      internal static void WaitTillReady()
      {
         _assemblyReflectionCacheReady.WaitOne();
      }

      public static void PopulateCache(Assembly assembly)
      {
         if (assembly == null || assembly == DefaultAssembly)
         {
            return;
         }
         Populate(assembly);
      }

      /// <summary>
      /// A null assembly and DefaultAssembly both mean the default, which is recorded as
      /// DefaultAssembly and passed to the loader as null.
      /// </summary>
      private static void Populate(Assembly assembly)
      {
         Assembly reflectedAssembly = assembly;

         if (assembly == DefaultAssembly)
         {
            // Set to null so all cached types are available.
            assembly = null;
         }

         // The null is paired with the DefaultAssembly in the list when
         // we are populating DefaultAssembly.
         if (assembly == null)
         {
            reflectedAssembly = DefaultAssembly;
         }

         using (_cachedAssemblies.Lock.WriterLock)
         {
            if (_cachedAssemblies.Contains(reflectedAssembly))
            {
               return;
            }
            _cachedAssemblies.Add(reflectedAssembly);
         }

         // The pending count is raised and the ready event reset before the thread starts, so
         // waiters cannot pass until this load ends. The count and reset share a lock with the
         // decrement and Set.
         lock (_initCountLock)
         {
            _initCount++;
            _assemblyReflectionCacheReady.Reset();
         }

         Thread th = new Thread(new ParameterizedThreadStart(PopulateCacheImpl));
         th.Name = "ARC_Populate";
         th.IsBackground = true;
         th.Start(assembly);
      }

      static void PopulateCacheImpl(object arg)
      {
         Assembly assembly = arg as Assembly;
         try
         {
            Profiler prof;
            // Loads run one at a time under this lock; the last one to finish, the count hitting
            // zero, releases WaitTillReady.
            lock (_cacheInitializingLock)
            {
               prof = new Profiler("ARC(Default)");
               prof.StartTiming();
               TypeTransform.LoadTypespace(assembly);
               prof.StopAndStart("TypeTransform.LoadTypespace");
               Reflector.AddDefinition(assembly);
               prof.StopTiming("Reflector.AddDefaultDefinition");
            }
         }
         catch (ThreadAbortException)
         {
            throw;
         }
         catch (Exception ex)
         {
            Log.Trace(ex);
            Diagnostics.Unknown.Assert(false, "Error in AssemblyReflectionCache.PopulateDefaultAssembly("
               + DefaultAssembly.FullName + ") see log");
         }
         finally
         {
            lock (_initCountLock)
            {
               --_initCount;
               if (_initCount == 0)
               {
                  _assemblyReflectionCacheReady.Set();
               }
            }
         }
      }
   }
}
