using System;
using System.Diagnostics;
using System.Reflection;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Checks that should hold; a failed check is logged as an error, with the stack, to the
   /// diagnostics' logger. It does not stop the program.
   /// </summary>
   public class Diagnostics
   {
      private static readonly Diagnostics _unknown = new Diagnostics(Logger.Unknown);

      private readonly Logger _log;

      public Diagnostics(Logger log)
      {
         _log = log ?? Logger.Unknown;
      }

      public static Diagnostics Unknown
      {
         get { return _unknown; }
      }

      public Logger Log
      {
         get { return _log; }
      }

      public void Assert(bool condition)
      {
         if (!condition)
            Fail(null, null);
      }

      public void Assert(bool condition, string message)
      {
         if (!condition)
            Fail(message, null);
      }

      public void Assert(bool condition, string message, string detail)
      {
         if (!condition)
            Fail(message, detail);
      }

      private void Fail(string message, string detail)
      {
         string text = "Assertion failed";
         if (!string.IsNullOrEmpty(message))
            text += ": " + message;
         if (!string.IsNullOrEmpty(detail))
            text += " (" + detail + ")";
         VirtualInfrastructure.Utils.Log.Write(_log.ToString(), VirtualInfrastructure.Utils.Log.TraceType.Error, "Assert", text, null,
                                                new StackTrace(2, true));
      }

      /// <summary>
      /// Names the first frame, going from the caller outwards, that comes after the last frame
      /// of a method of the given type (or of a type derived from it): that is, who called into
      /// the type. Uses the current stack when none is given. Returns "Type.Method", or
      /// "(unknown)" when there is no such frame.
      /// </summary>
      public static string GetCallstackTop_SkippingPastType(Type type, StackTrace stackTrace = null)
      {
         if (stackTrace == null)
            stackTrace = new StackTrace(1, false);
         StackFrame[] frames = stackTrace.GetFrames() ?? new StackFrame[0];
         int last = -1;
         for (int i = 0; i < frames.Length; i++)
         {
            MethodBase m = frames[i].GetMethod();
            if (m != null && m.DeclaringType != null && type != null && type.IsAssignableFrom(m.DeclaringType))
               last = i;
         }
         for (int i = last + 1; i < frames.Length; i++)
         {
            MethodBase m = frames[i].GetMethod();
            if (m != null)
               return (m.DeclaringType == null ? "" : m.DeclaringType.FullName + ".") + m.Name;
         }
         return "(unknown)";
      }
   }
}
