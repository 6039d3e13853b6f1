namespace VirtualInfrastructure.Soap
{
    using System;

    /// <summary>
    /// Interface of the testing methods of <see cref="SoapService"/> for unit
    /// testing of the service.
    /// </summary>
    public interface ISoapServiceTestApi
    {
        /// <summary>
        /// Parses the specified SOAP response for testing.
        /// </summary>
        /// <param name="soapResponse">The SOAP response to parse.</param>
        /// <param name="returnType">Return type of the method that the response
        /// corresponds to.</param>
        /// <returns>Result of the parsing.</returns>
        ParseSoapResponseResult TestParseResponse(string soapResponse,
                                                  Type returnType);

        /// <summary>
        /// Converts an object to its XML representation.
        /// </summary>
        /// <param name="obj">Object to convert.</param>
        /// <param name="rootNs">Namespace of the serializing root.</param>
        /// <returns>XML representation of the specified object.</returns>
        string TestToXml(object obj, string rootNs);
    }
}
