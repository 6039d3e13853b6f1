using System;
using System.Collections.Generic;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// The options of a program's command line. An option starts with "-" or "--"; its values
   /// follow it as "-name:value", "-name=value" or as the next arguments that do not start with
   /// "-". Names are compared without regard to case. The default constructor reads the
   /// current program's arguments.
   /// </summary>
   public class CommandLine
   {
      private readonly Dictionary<string, List<string>> _options =
         new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

      public CommandLine()
         : this(SkipProgram(Environment.GetCommandLineArgs()))
      {
      }

      public CommandLine(string[] args)
      {
         List<string> current = null;
         foreach (string arg in args ?? new string[0])
         {
            if (string.IsNullOrEmpty(arg))
               continue;
            if (arg.Length > 1 && arg[0] == '-')
            {
               string name = arg.TrimStart('-');
               string value = null;
               int sep = name.IndexOfAny(new char[] { ':', '=' });
               if (sep >= 0)
               {
                  value = name.Substring(sep + 1);
                  name = name.Substring(0, sep);
               }
               if (!_options.TryGetValue(name, out current))
               {
                  current = new List<string>();
                  _options[name] = current;
               }
               if (value != null)
                  current.Add(value);
            }
            else if (current != null)
            {
               current.Add(arg);
            }
         }
      }

      private static string[] SkipProgram(string[] args)
      {
         if (args == null || args.Length == 0)
            return new string[0];
         string[] rest = new string[args.Length - 1];
         Array.Copy(args, 1, rest, 0, rest.Length);
         return rest;
      }

      /// <summary>True when the option is on the command line.</summary>
      public bool IsSpecified(string name)
      {
         return _options.ContainsKey(name);
      }

      /// <summary>
      /// The option's values, or null when it is not on the command line.
      /// </summary>
      public string[] GetValues(string name)
      {
         List<string> values;
         return _options.TryGetValue(name, out values) ? values.ToArray() : null;
      }

      /// <summary>
      /// The option's first value, or null when it is missing or has no value.
      /// </summary>
      public string GetFirstValue(string name)
      {
         List<string> values;
         if (!_options.TryGetValue(name, out values) || values.Count == 0)
            return null;
         return values[0];
      }

      /// <summary>
      /// Null when the option is missing; true when it has no value; else its first value read
      /// as true/false, yes/no, on/off or 1/0 (null when it is none of these).
      /// </summary>
      public bool? GetBool(string name)
      {
         List<string> values;
         if (!_options.TryGetValue(name, out values))
            return null;
         if (values.Count == 0)
            return true;
         switch (values[0].Trim().ToLowerInvariant())
         {
            case "true": case "yes": case "on": case "1":
               return true;
            case "false": case "no": case "off": case "0":
               return false;
            default:
               return null;
         }
      }
   }
}
