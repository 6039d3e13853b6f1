/*
 * Logger gives the process-wide Log a source name: every overload forwards to Log.Write with the
 * logger's name as the source. Overloads taking an exception log as Exception type, and those
 * without one default to the Log type unless a type is given.
 */
using System;
using System.Diagnostics;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// A named log: each message goes to <see cref="Log"/> tagged with the logger's name.
   /// </summary>
   public class Logger
   {
      /// <summary>
      /// A single shared instance, also used by Diagnostics when it is given no logger.
      /// </summary>
      private static readonly Logger _unknown = new Logger("Unknown");

      private readonly string _name;

      public Logger(string name)
      {
         _name = name;
      }

      /// <summary>
      /// The logger used where no other was given.
      /// </summary>
      public static Logger Unknown
      {
         get { return _unknown; }
      }

      public void Trace(string message)
      {
         Log.Write(_name, Log.TraceType.Log, null, message, null, null);
      }

      public void Trace(Exception e)
      {
         Log.Write(_name, Log.TraceType.Exception, null, null, e, null);
      }

      public void Trace(string message, Exception e)
      {
         Log.Write(_name, Log.TraceType.Exception, null, message, e, null);
      }

      public void Trace(string message, string category)
      {
         Log.Write(_name, Log.TraceType.Log, category, message, null, null);
      }

      public void Trace(string message, Log.TraceType type)
      {
         Log.Write(_name, type, null, message, null, null);
      }

      public void Trace(string message, string category, Log.TraceType type)
      {
         Log.Write(_name, type, category, message, null, null);
      }

      public void Trace(Exception e, string category)
      {
         Log.Write(_name, Log.TraceType.Exception, category, null, e, null);
      }

      public void Trace(string message, Exception e, string category)
      {
         Log.Write(_name, Log.TraceType.Exception, category, message, e, null);
      }

      public void Trace(string message, StackTrace stackTrace, Exception e, string category)
      {
         Log.Write(_name, Log.TraceType.Exception, category, message, e, stackTrace);
      }

      /// <summary>
      /// Writes string.Format(format, args) under the given type and category.
      /// </summary>
      public void Trace(Log.TraceType type, string category, string format, params object[] args)
      {
         // The enabled check comes before formatting, so dropped messages cost no string.Format
         // work.
         if (!Log.IsEnabled(type))
            return;
         // With no arguments the format is used as is, so a message containing braces does not
         // throw FormatException. With arguments, "{0} of {1}" and 3, 5 give "3 of 5".
         string message = (args == null || args.Length == 0) ? format : string.Format(format, args);
         Log.Write(_name, type, category, message, null, null);
      }

      public override string ToString()
      {
         return _name;
      }
   }
}
