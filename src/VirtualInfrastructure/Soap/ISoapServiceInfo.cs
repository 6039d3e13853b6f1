using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Soap
{
   /// <summary>
   /// The SOAP description of a service that a client spec carries to its transports.
   /// </summary>
   public interface ISoapServiceInfo
   {
      string SoapServiceId { get; }
      void BeginInit(Diagnostics viDebug);
      void EndInit();
   }
}
