using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Turns objects of one type into XML text and back, with XmlSerializer.
   /// </summary>
   public class TypedXmlSerializer<T>
   {
      private readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));

      /// <summary>The object as XML text (without an XML declaration); null for null.</summary>
      public string Serialize(T value)
      {
         if (value == null)
            return null;
         XmlWriterSettings settings = new XmlWriterSettings {
            OmitXmlDeclaration = true,
            Indent = true,
            Encoding = new UTF8Encoding(false)
         };
         StringBuilder sb = new StringBuilder();
         using (XmlWriter writer = XmlWriter.Create(sb, settings))
         {
            _serializer.Serialize(writer, value);
         }
         return sb.ToString();
      }

      /// <summary>The object read from XML text; the default value for null or empty text.</summary>
      public T Deserialize(string xml)
      {
         if (string.IsNullOrEmpty(xml))
            return default(T);
         XmlReaderSettings settings = new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
         };
         using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
         {
            return (T)_serializer.Deserialize(reader);
         }
      }
   }
}
