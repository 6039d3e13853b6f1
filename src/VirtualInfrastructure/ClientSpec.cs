/*
 * Extends the read-only client spec with settable logger, command-line options, product, version,
 * informal server name and SOAP service info.
 */
using VirtualInfrastructure.Soap;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure
{
    public interface ClientSpec : ReadonlyClientSpec
    {
	    Logger Log {get; set;}
	    CommandLine CommandLineOptions {get; set;}
	    string ProductName {get; set;}
	    string VersionNumber {get; set;}
	    string InformalServerName {get; set;}
		ISoapServiceInfo SoapServiceInfo {get; set;}		
    }
}
