/*
 * Round-trips objects through the service's TypeDomainConverter XML. From the
 * ServiceInstanceContent of a logged-in session, data values come back equal and managed object
 * references come back as the same instances. An array type is read back with an explicit target
 * type, and a null object is written as the empty string.
 */
using System;
using Vmomi;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   public class SerializerTests
   {
      [Fact]
      public void BindingObjectIsWrittenToXmlAndReadBack()
      {
         using (var session = new Session()) {
            TypeDomainConverter converter = session.Service.TypeDomainConverter;
            ServiceInstanceContent content = session.Service.ServiceInstanceContent;

            string xml = converter.FromObjectToXml(content);
            Assert.StartsWith("<", xml);
            bool errors;
            // No target type is passed here, yet a ServiceInstanceContent comes back, so the XML
            // itself carries the type.
            var back = (ServiceInstanceContent)converter.FromXmlToObject(xml, null, out errors);

            Assert.False(errors);
            Assert.Equal(content.About.InstanceUuid, back.About.InstanceUuid);
            // References resolve to the objects the service already holds, not to new copies.
            Assert.Same(content.RootFolder, back.RootFolder);
            Assert.Same(content.SessionManager, back.SessionManager);
            Assert.Equal(string.Empty, converter.FromObjectToXml(null));

            // An array is written with its type and its elements wrapped.
            var endpoints = new ServiceDirectory.ServiceEndpointArray();
            endpoints.Append(new ServiceDirectory.ServiceEndpoint { Key = "a", Url = "http://127.0.0.1:1/sdk" });
            endpoints.Append(new ServiceDirectory.ServiceEndpoint { Key = "b" });
            var list = (ServiceDirectory.ServiceEndpointArray)converter.FromXmlToObject(
               converter.FromObjectToXml(endpoints), typeof(ServiceDirectory.ServiceEndpointArray), out errors);
            Assert.False(errors);
            Assert.Equal(new[] { "a", "b" }, Array.ConvertAll(list.ToArray(), e => e.Key));
            Assert.Equal("http://127.0.0.1:1/sdk", list[0].Url);
         }
      }
   }
}
