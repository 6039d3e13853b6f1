using VirtualInfrastructure.Soap;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure
{
   /// <summary>
   /// The client's settings as services see them.
   /// </summary>
   public interface ReadonlyClientSpec
   {
      Logger Log { get; }
      CommandLine CommandLineOptions { get; }
      string ProductName { get; }
      string VersionNumber { get; }
      string InformalServerName { get; }
      ISoapServiceInfo SoapServiceInfo { get; }
   }
}
