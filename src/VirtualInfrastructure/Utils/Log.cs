using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// The process-wide log. A message is written when its type shares a flag with
   /// <see cref="Enabled"/>; it goes to System.Diagnostics.Trace (add a TraceListener to see it).
   /// </summary>
   public static class Log
   {
      /// <summary>
      /// Kinds of log messages; a message may carry several of them.
      /// </summary>
      [Flags]
      public enum TraceType
      {
         None = 0,
         Log = 1 << 0,
         Error = 1 << 1,
         Warning = 1 << 2,
         Info = 1 << 3,
         Exception = 1 << 4,
         Write = 1 << 5,
         Result = 1 << 6,
         Verbose = 1 << 7,
         Noise = 1 << 8,
         Debug = 1 << 9,
         Detail = 1 << 10,
         BigText = 1 << 11,
         Performance = 1 << 12,
         Profile = 1 << 13,
         Reflection = 1 << 14,
         TransportData = 1 << 15,
         LogSoapServer = 1 << 16,
         LogSoapMessage = 1 << 17,
         HttpInOut = 1 << 18,
         Query = 1 << 19,
         BenignOddity = 1 << 20,
         EvteTo = 1 << 21,
         VmomiSupport = 1 << 22,
         init = 1 << 23,
         Internal = 1 << 24,
         Localization = 1 << 25,
         All = ~0
      }

      private const TraceType DEFAULT_ENABLED = TraceType.Log | TraceType.Error | TraceType.Warning
         | TraceType.Info | TraceType.Exception | TraceType.Write | TraceType.init;

      private static TraceType _enabled = DEFAULT_ENABLED;

      /// <summary>
      /// The message types that are written; the others are dropped.
      /// </summary>
      public static TraceType Enabled
      {
         get { return _enabled; }
         set { _enabled = value; }
      }

      public static void Trace(string message)
      {
         Write(null, TraceType.Log, null, message, null, null);
      }

      public static void Trace(Exception e)
      {
         Write(null, TraceType.Exception, null, null, e, null);
      }

      public static void Trace(string message, Exception e)
      {
         Write(null, TraceType.Exception, null, message, e, null);
      }

      public static void Trace(string message, string category)
      {
         Write(null, TraceType.Log, category, message, null, null);
      }

      public static void Trace(string message, TraceType type)
      {
         Write(null, type, null, message, null, null);
      }

      public static void Trace(string message, string category, TraceType type)
      {
         Write(null, type, category, message, null, null);
      }

      /// <summary>
      /// Writes the frames of a stack trace, one per line, each indented by a tab.
      /// </summary>
      public static void WriteStackTrace(TextWriter writer, StackTrace stackTrace, bool withFileInfo)
      {
         if (writer == null || stackTrace == null)
            return;
         foreach (StackFrame frame in stackTrace.GetFrames() ?? new StackFrame[0])
         {
            var method = frame.GetMethod();
            if (method == null)
               continue;
            writer.Write("\tat {0}.{1}", method.DeclaringType == null ? "?" : method.DeclaringType.FullName,
                         method.Name);
            string file = withFileInfo ? frame.GetFileName() : null;
            if (file != null)
               writer.Write(" in {0}:{1}", file, frame.GetFileLineNumber());
            writer.WriteLine();
         }
      }

      internal static bool IsEnabled(TraceType type)
      {
         return (_enabled & type) != 0;
      }

      /// <summary>
      /// Formats and writes one message: time, thread, source, category and type, then the text,
      /// the exception and the stack trace if given.
      /// </summary>
      internal static void Write(string source, TraceType type, string category, string message,
                                 Exception e, StackTrace stackTrace)
      {
         if (!IsEnabled(type))
            return;
         StringBuilder sb = new StringBuilder();
         sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
         sb.AppendFormat(" [{0}]", Thread.CurrentThread.ManagedThreadId);
         if (!string.IsNullOrEmpty(source))
            sb.AppendFormat(" [{0}]", source);
         if (!string.IsNullOrEmpty(category))
            sb.AppendFormat(" [{0}]", category);
         sb.AppendFormat(" {0}: ", type);
         if (message != null)
            sb.Append(message);
         if (e != null)
         {
            if (message != null)
               sb.AppendLine();
            sb.Append(e.ToString());
         }
         if (stackTrace != null)
         {
            StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
            WriteStackTrace(sw, stackTrace, true);
            sb.AppendLine();
            sb.Append(sw.ToString().TrimEnd());
         }
         System.Diagnostics.Trace.WriteLine(sb.ToString());
      }
   }
}
