using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Soap;
using VmomiSupport;
using Xunit;
using PC = Vmomi.Core.PropertyCollector;

namespace VirtualInfrastructure.Tests
{
   /// <summary>Job 2: server methods and properties on binding proxies, faults, timeouts, the wire.</summary>
   public class CallTests
   {
      /// <summary>
      /// The start delegate gets a callback that stores the completion object and signals the
      /// event. The wait is capped at 20 seconds and fails the test with "no completion" if the
      /// callback never runs. The stored value is read only after WaitOne returns true, so it is
      /// the one the callback set, which may itself be null.
      /// </summary>
      static T Async<T>(Action<Action<T>> start) where T : class
      {
         T got = null;
         var done = new ManualResetEvent(false);
         start(x => { got = x; done.Set(); });
         Assert.True(done.WaitOne(20000), "no completion");
         return got;
      }

      [Fact]
      public void MethodsAndPropertiesSyncAndAsync()
      {
         using (var session = new Session()) {
            Vmomi.ServiceInstance si = session.Service.ServiceInstance;
            // The server clock may differ from local UTC by up to a minute either way. A reading
            // 45 s ahead passes; one 90 s behind fails.
            Assert.InRange((si.CurrentTime().ToUniversalTime() - DateTime.UtcNow).TotalSeconds, -60, 60);
            // The async overload reports through a MethodInvocation. On success Error is null and
            // ReturnValue holds the boxed DateTime.
            MethodInvocation mi = Async<MethodInvocation>(h => si.CurrentTime(x => h(x)));
            Assert.Null(mi.Error);
            Assert.IsType<DateTime>(mi.ReturnValue);

            // The Session logs in as admin, so the current session's user name must match.
            Assert.Equal("admin", session.Service.ServiceInstanceContent.SessionManager.GetCurrentSession().UserName);
            // A property read done asynchronously completes with a PropertyInvocation rather than
            // a MethodInvocation, but it has the same Error and ReturnValue pair.
            PropertyInvocation pi = Async<PropertyInvocation>(h => si.GetCapability(x => h(x)));
            Assert.Null(pi.Error);
            Assert.IsType<Vmomi.Capability>(pi.ReturnValue);
         }
      }

      [Fact]
      public void ServerFaultsArriveAsTheirExceptionTypes()
      {
         using (var session = new Session()) {
            // A wrong password must surface as the InvalidLogin fault type. It must not come back
            // as a generic error, and its message must keep the server's text.
            var login = Assert.Throws<Vmomi.Fault.InvalidLogin>(
               () => session.Service.ServiceInstanceContent.SessionManager.Login("admin", "wrong", null));
            Assert.Contains("incorrect user name or password", login.Message);

            // The proxy is built for an id the server does not know. The fault only appears when
            // CurrentTime is called on it, and the fault's Obj names that same id.
            var gone = session.Service.ManagedObjects.GetObject<Vmomi.ServiceInstance>("no-such-object");
            var notFound = Assert.Throws<Vmomi.Fault.ManagedObjectNotFound>(() => gone.CurrentTime());
            Assert.Equal("no-such-object", notFound.Obj.Id);
            // The async form does not throw. The fault is put in Error, and ReturnValue stays
            // null.
            MethodInvocation mi = Async<MethodInvocation>(h => gone.CurrentTime(x => h(x)));
            Assert.IsType<Vmomi.Fault.ManagedObjectNotFound>(mi.Error);
            Assert.Null(mi.ReturnValue);

            // a fault is an answer of the server: the session goes on
            Assert.True(session.Service.Connected);
            // The server still answers after the faults, so a fault must not drop the connection.
            session.Service.ServiceInstance.CurrentTime();
         }
      }

      [Fact]
      public void PerMethodTimeouts()
      {
         using (var session = new Session()) {
            // A new collector has no filters, so WaitForUpdates has nothing to report and blocks
            // until the client's timeout fires.
            PC idle = session.Service.ServiceInstanceContent.PropertyCollector.CreatePropertyCollector();
            var sw = Stopwatch.StartNew();
            session.Service.NextCallTimeout = 1;   // this call only: no filter, so nothing to wait for
            Assert.Throws<RequestTimedOut>(() => idle.WaitForUpdates(""));
            // The lower bound of 900 ms leaves slack under the one second. The upper bound of 20 s
            // is far below the default, which shows that the one-second override was used.
            Assert.InRange(sw.ElapsedMilliseconds, 900, 20000);   // the default is 30 s
            // NextCallTimeout is cleared once it has been used, so later calls go back to the
            // service's timeout.
            Assert.Null(session.Service.NextCallTimeout);

            // a method's own timeout raises the service's one, never lowers it
            session.Service.TimeoutSecs = 1;
            // MethodTimeouts is keyed by the MethodName metadata of a call. With a service timeout
            // of 1 and a WaitForUpdates entry of 2, the wait lasts about 2 s. With a CurrentTime
            // entry of 0, that call still gets the service's 1 s.
            session.Service.MethodTimeouts[VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.WaitForUpdates] = 2;
            session.Service.MethodTimeouts[VmomiSupport.MetaTypes.Vmomi.ServiceInstance.CurrentTime] = 0;
            sw.Restart();
            Assert.Throws<RequestTimedOut>(() => idle.WaitForUpdates(""));
            // The check uses 1900 ms rather than 2000 to allow for timer granularity.
            Assert.True(sw.ElapsedMilliseconds >= 1900);
            // CurrentTime must still complete even though its own entry is 0.
            session.Service.ServiceInstance.CurrentTime();
         }
      }

      [Fact]
      public void RequestOnTheWire()
      {
         using (var session = new Session()) {
            var login = session.Server.LastRequest("Login");
            Assert.Equal("text/xml; charset=\"utf-8\"", login.Headers["Content-Type"]);
            Assert.Equal("\"urn:vim25\"", login.Headers["SOAPAction"]);
            // The body starts with the UTF-8 byte order mark, EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, login.Body.Take(3));
            XmlElement op = Body(login);
            Assert.Equal("urn:vim25", op.NamespaceURI);
            // The _this element names the target's managed object type in a type attribute, with
            // the id as text.
            Assert.Equal("SessionManager", op["_this", "urn:vim25"].GetAttribute("type"));
            // parameters by name, the null locale left out
            Assert.Equal(new[] { "_this", "userName", "password" }, op.ChildNodes.Cast<XmlElement>().Select(e => e.LocalName));

            // The spec asks for the root folder's name and childEntity, so the wire checks below
            // can look at an object reference, a type name and two paths.
            Vmomi.ServiceInstanceContent content = session.Service.ServiceInstanceContent;
            var spec = PC.FilterSpec.NewInstance();
            var os = PC.ObjectSpec.NewInstance();
            os.Obj = content.RootFolder;
            spec.ObjectSet.Append(os);
            var ps = PC.PropertySpec.NewInstance();
            ps.Type = typeof(Vmomi.Folder);
            ps.PathSet.Append(VmomiSupport.MetaTypes.Vmomi.ManagedEntity.PropertyPath.Name);
            ps.PathSet.Append(new PropertyPath(typeof(Vmomi.Folder), "childEntity"));
            spec.PropSet.Append(ps);
            var specs = new PC.FilterSpecArray();
            specs.Append(spec);
            PC.ObjectContentArray result = content.PropertyCollector.RetrieveContents(specs);
            Assert.Equal(content.RootFolder.Id, result[0].Obj.Id);

            // RetrieveContents goes on the wire as a RetrieveProperties request, so the request is
            // looked up under that name.
            op = Body(session.Server.LastRequest("RetrieveProperties"));
            XmlElement specEl = op["specSet", "urn:vim25"];
            // specSet carries no xsi:type, because the value's type is the parameter's declared
            // type.
            Assert.False(specEl.HasAttribute("type", "http://www.w3.org/2001/XMLSchema-instance"));
            XmlElement obj = specEl["objectSet", "urn:vim25"]["obj", "urn:vim25"];
            // A managed object reference is written as its VMODL type in the type attribute, with
            // the id as element text.
            Assert.Equal("Folder", obj.GetAttribute("type"));
            Assert.Equal(content.RootFolder.Id, obj.InnerText);
            XmlElement propSet = specEl["propSet", "urn:vim25"];
            // ps.Type was set to typeof(Vmomi.Folder), but it is sent as the VMODL type name
            // Folder, not the C# name.
            Assert.Equal("Folder", propSet["type", "urn:vim25"].InnerText);
            Assert.Equal(new[] { "name", "childEntity" },
               propSet.GetElementsByTagName("pathSet", "urn:vim25").Cast<XmlElement>().Select(e => e.InnerText));
            // skip was never set on the ObjectSpec, so no skip element is written.
            Assert.Null(specEl["objectSet", "urn:vim25"]["skip", "urn:vim25"]);
         }
      }

      /// <summary>
      /// Returns the first element child of the SOAP 1.1 Body, which is the operation element.
      /// First() throws if the Body holds no element.
      /// </summary>
      static XmlElement Body(StandInServer.Request r)
      {
         var body = (XmlElement)r.Envelope.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0];
         return body.ChildNodes.OfType<XmlElement>().First();
      }

      /// <summary>
      /// This is a format string: {0} takes the Body content. It declares the xsd and xsi prefixes
      /// that the canned responses use in their xsi:type attributes.
      /// </summary>
      const string Envelope = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
         "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soapenv:Body>{0}</soapenv:Body></soapenv:Envelope>";

      [Fact]
      public void ResponsesAndFaultsReadBackIntoBindings()
      {
         using (var session = new Session()) {
            // The test interface passes envelope text and the expected return type to the
            // service's response parser, with no network involved.
            ISoapServiceTestApi api = SoapTestHarness.ToTestInterface(session.Service);
            // The response holds two ObjectContent entries. The first is a Folder with a string
            // name and an array of two references. The second is the ServiceInstance with an
            // AboutInfo data object under content.about.
            ParseSoapResponseResult r = api.TestParseResponse(string.Format(Envelope,
               "<RetrievePropertiesResponse xmlns=\"urn:vim25\">" +
               "<returnval><obj type=\"Folder\">group-d1</obj>" +
               "<propSet><name>name</name><val xsi:type=\"xsd:string\">Datacenters</val></propSet>" +
               "<propSet><name>childEntity</name><val xsi:type=\"ArrayOfManagedObjectReference\">" +
               "<ManagedObjectReference type=\"Datacenter\">datacenter-2</ManagedObjectReference>" +
               "<ManagedObjectReference type=\"Folder\">group-x</ManagedObjectReference></val></propSet></returnval>" +
               "<returnval><obj type=\"ServiceInstance\">ServiceInstance</obj>" +
               "<propSet><name>content.about</name><val xsi:type=\"AboutInfo\"><version>1.0</version><osType>linux</osType>" +
               "<productLineId>x</productLineId><apiType>VirtualCenter</apiType></val></propSet></returnval>" +
               "</RetrievePropertiesResponse>"), typeof(PC.ObjectContentArray));
            Assert.Null(r.Error);
            Assert.Null(r.AssertText);
            var contents = (PC.ObjectContentArray)r.ReturnValue;
            Assert.Equal(2, contents.Count);
            // The type attribute of obj picks the proxy class, and the element text gives its id.
            Assert.IsType<Vmomi.Folder>(contents[0].Obj);
            Assert.Equal("group-d1", contents[0].Obj.Id);
            Assert.Equal("Datacenters", contents[0].PropSet[0].Val);
            // The ArrayOfManagedObjectReference value is read into an ArrayObject. Each reference
            // becomes a proxy of its own type attribute: first a Datacenter, then a Folder.
            var children = ((ArrayObject)contents[0].PropSet[1].Val).List.Cast<ManagedObject>().ToList();
            Assert.IsType<Vmomi.Datacenter>(children[0]);
            Assert.Equal(new[] { "datacenter-2", "group-x" }, children.Select(c => c.Id));
            // xsi:type AboutInfo picks the data object class, and its child elements fill
            // properties such as OsType.
            Assert.Equal("linux", ((Vmomi.AboutInfo)contents[1].PropSet[0].Val).OsType);

            // a fault named by its detail element only (no xsi:type), with a reference in it
            r = api.TestParseResponse(string.Format(Envelope,
               "<soapenv:Fault><faultcode>ServerFaultCode</faultcode><faultstring>It is gone</faultstring><detail>" +
               "<ManagedObjectNotFoundFault xmlns=\"urn:vim25\"><obj type=\"Folder\">group-x</obj></ManagedObjectNotFoundFault>" +
               "</detail></soapenv:Fault>"), typeof(DateTime));
            // The detail element ManagedObjectNotFoundFault maps to the ManagedObjectNotFound
            // exception type. faultstring becomes the message, and the obj reference inside
            // becomes a Folder proxy.
            var notFound = Assert.IsType<Vmomi.Fault.ManagedObjectNotFound>(r.Error);
            Assert.Equal("It is gone", notFound.Message);
            Assert.IsType<Vmomi.Folder>(notFound.Obj);
            Assert.Equal("group-x", notFound.Obj.Id);

            // a fault without detail is a connection error with the fault's text
            r = api.TestParseResponse(string.Format(Envelope,
               "<soapenv:Fault><faultcode>ServerFaultCode</faultcode><faultstring>Broken</faultstring></soapenv:Fault>"), typeof(DateTime));
            // A detail-less fault becomes a ConnectionError whose message is the faultstring, here
            // "Broken".
            Assert.IsType<ConnectionError>(r.Error);
            Assert.Equal("Broken", r.Error.Message);
         }
      }
   }
}
