/*
 * Declares an internal callback that is passed the SoapWebRequest it concerns.
 */
namespace VirtualInfrastructure.Soap
{
    internal delegate void AsyncRequestCompleted(SoapWebRequest request);
}
