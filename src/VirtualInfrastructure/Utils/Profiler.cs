using System.Diagnostics;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Times the steps of a task and logs each step's time as a Performance message.
   /// </summary>
   public class Profiler
   {
      private readonly string _name;
      private readonly Stopwatch _watch = new Stopwatch();

      public Profiler(string name)
      {
         _name = name;
      }

      public void StartTiming()
      {
         _watch.Reset();
         _watch.Start();
      }

      /// <summary>
      /// Logs the time since the last start under the step's label and starts timing anew.
      /// </summary>
      public void StopAndStart(string label)
      {
         StopTiming(label);
         StartTiming();
      }

      /// <summary>
      /// Stops timing and logs the time under the step's label.
      /// </summary>
      public void StopTiming(string label)
      {
         _watch.Stop();
         Log.Trace(string.Format("{0}: {1} took {2} ms", _name, label, _watch.ElapsedMilliseconds),
                   "Profiler", Log.TraceType.Performance);
      }
   }
}
