/*
 * Groups compile-time string constants for the product's version, build numbers, names and build
 * option; being const, they are copied into each assembly that references them when that assembly
 * is compiled.
 */
using System;

namespace EvteTo
{
   public class Version
   {
      public const string VersionNumber = "5.5.0";

      public const string ProductBuildNumber = "13938";

      public const string GenericName = "EvteTo";
      public const string ProductName = "vSphere Client";

      public const string BuildNumber = "1396308";


      public const string AssemblyBuildNumber =
   "0";


      public const string CompilationOption = 
   "release";
   }
}
