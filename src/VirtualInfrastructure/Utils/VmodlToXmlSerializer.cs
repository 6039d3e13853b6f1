/*
 * Turns a VMOMI stub object into an XML string and back, using the soap conversion classes and a
 * convert context built from the service's transport. Serialize writes the value as a root element
 * through ToSoapVisitor into an in-memory stream and then trims the result to start at the first
 * tag. Deserialize parses the string and hands its root node to ToVmodlConvertor. Both return null
 * when the service does not implement ServiceInternal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using VirtualInfrastructure.Soap;

using VirtualInfrastructure;
using VirtualInfrastructure.Soap.Conversion;
using VmomiSupport;

namespace VirtualInfrastructure.Utils
{
   

   //This class is used by value-serializers when linking object allows us to serialize any VMomi stub to 
   //and from xml... 
   class VmodlToXmlSerializer
   {
      public static string Serialize(Service service, object value)
      {
         ConvertContext context = GetConvertContext(service);
         if(context == null)
            return null;

         string soapXml = ToSoapXml(context, value);
         // ToSoapXml returns null only for a null value, so a null value serializes to an empty
         // string, while null here means no context could be built.
         if(soapXml == null)
            return string.Empty;

         return soapXml;
      }

      public static object Deserialize(Service service, string xmlString, System.Type rootType, out bool errorsOccurred)
      {
         ConvertContext context = GetConvertContext(service);
         errorsOccurred = false;
         if(context == null)
            return null;

         XmlDocument xml = new XmlDocument();
         // With no resolver, loading the document does not fetch external DTDs or entities.
         xml.XmlResolver = null;
         xml.LoadXml(xmlString);
         XmlNode root = xml.DocumentElement;

         // Mirrors Serialize, which names the root element after the soap type name, so the
         // element name maps back to the type.
         if(rootType == null)
            rootType = context.NameMap.ToVmodlType(root.Name);

          XmlNode refNode;
          object result = ToVmodlConvertor.Convert(context, root, rootType, out errorsOccurred,out refNode);
          // The converted result is still returned when errors occurred; the whole input XML is
          // logged with the error.
          if(errorsOccurred == true)
             context.Log.Trace("An error occurred during conversion from soap objects to C# stub objects, details have been logged." + 
                                     Environment.NewLine +  "Xml:" + Environment.NewLine + xmlString, Log.TraceType.Error);
    
          return result;
      }


      static ConvertContext GetConvertContext(Service service)
      {
        VmomiSupport.Services.ServiceInternal serviceInternal = service as VmomiSupport.Services.ServiceInternal;
        if(serviceInternal == null)
        {
            service.VIDebug.Assert(false, "all Service objects must implement ServiceInternal");
            return null;
        }

        ConvertContext context = new ConvertContext(serviceInternal.Transport, null);
        return context;
      }

      static string ToSoapXml(ConvertContext context, object value)
      {
         if (value == null)
         {
            return null;
         }

         byte[] bytes = null;
         using (MemoryStream stream = new MemoryStream(1024))
         {
            stream.Seek(0, SeekOrigin.Begin);
            using (XmlWriter writer = XmlWriter.Create(stream, SoapServiceWrapper.XML_DOC_SETTINGS))
            {
               string soapTypeName = context.NameMap.ToSoapTypeName(value.GetType());
               ToSoapVisitor.Args args = new ToSoapVisitor.Args(soapTypeName, value);
               args.IsRoot = true;
               // An explicit namespace makes the root element use it in both legacy and versioned
               // namespace resolution.
               args.SoapNamespace = "uri:vim";
               // A non-array root gets its own type as the expected type, so no xsi:type attribute
               // is written for it; arrays and lists keep one and their items become child
               // elements named after the element type.
               if(value is ArrayObject || value is System.Collections.IList)
                  args.ExpectedType = null;
               else
                  args.ExpectedType = value.GetType();

               ToSoapVisitor.ToSoap(context, writer, args);
               
               // Flush so the stream holds all output before its length is read.
               writer.Flush();
            }

            bytes = new byte[stream.Length];
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(bytes, 0, bytes.Length);
         }

         // Skips the 3-byte UTF-8 byte order mark that the writer settings put at the start.
         string xmlString = Encoding.UTF8.GetString(bytes, 3, bytes.Length-3);

         //skip the standard xml preable and any spacess until the first xml tag for convenience..
         int firstAngle = xmlString.IndexOf("<");
         if(firstAngle >= 0)
            xmlString = xmlString.Substring(firstAngle);

        return xmlString;
      }
   }
}
