using System.Collections.Generic;
using System.Xml;

namespace VmomiSupport
{
   /// <summary>
   /// SOAP headers by name, with helpers for headers that are only text.
   /// </summary>
   public interface IHeaderDictionary : IDictionary<string, XmlNode>
   {
      void AddText(string name, string value);
      string GetText(string name);
      void SetText(string name, string value);
   }
}
