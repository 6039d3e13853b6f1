/*
 * Exposes a service's SOAP wrapper to tests. ToTestInterface returns an adapter that forwards
 * response parsing to the wrapper and writes objects as XML with the SOAP visitor.
 */
using System;
using System.Text;
using VirtualInfrastructure.Soap;
using VirtualInfrastructure.Soap.Conversion;
using VirtualInfrastructure.Utils;
using System.Xml;
using System.IO;
using VmomiSupport;
using VmomiSupport.Services;

namespace VirtualInfrastructure.Soap
{
   public static class SoapTestHarness
   {
      public static ISoapServiceTestApi ToTestInterface(VmomiSupport.Service s)
      {
         return new SoapServiceTestApiImpl(s);
      }

      private class SoapServiceTestApiImpl : ISoapServiceTestApi
      {
         private ServiceInternal _s;
         private SoapServiceWrapper _w;

         public SoapServiceTestApiImpl(VmomiSupport.Service s)
         {
            // A service that is not a ServiceInternal, or a null one, is reported as
            // ArgumentNullException.
            _s = s as ServiceInternal;
            if (_s == null)
               throw new ArgumentNullException("s");

            // A transport that is not a SoapTransport throws InvalidCastException here, at
            // construction.
            _w = ((SoapTransport)_s.Transport).SSW;
         }

         #region ISoapServiceTestApi Members
         /// <summary>
         /// Copies the parse result and folds conversion errors into AssertText. Assert text "X"
         /// becomes "X, Has Conversion Errors", and no assert text becomes just "Has Conversion
         /// Errors".
         /// </summary>
         public ParseSoapResponseResult TestParseResponse(string soapResponse, Type returnType)
         {
            ParseSoapResponseResult ret = new ParseSoapResponseResult();
            SoapServiceWrapper.ParseResponseResult r = _w.TestParseResponse(soapResponse, returnType);
            ret.AssertText = r.AssertText;
            ret.Error = r.Error;
            ret.ReturnValue = r.ReturnValue;
            if (r.HasConversionErrors)
            {
               string ce = "Has Conversion Errors";
               if (ret.AssertText != null)
                  ret.AssertText = string.Format("{0}, {1}", ret.AssertText, ce);
               else
                  ret.AssertText = ce;
            }
            return ret;
         }

         /// <summary>
         /// Writes obj as a root element named "root" in rootNs, using the wrapper's XML settings.
         /// The writer is disposed before the text is read, so all output is flushed.
         /// </summary>
         public string TestToXml(object obj, string rootNs)
         {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, SoapServiceWrapper.XML_DOC_SETTINGS))
            {
               ToSoapVisitor.Args args = new ToSoapVisitor.Args("root", obj, null, null);
               args.SoapNamespace = rootNs;
               args.IsRoot = true;
               ToSoapVisitor.ToSoap(new ConvertContext(_s.Transport, null), writer, args);
            }
            return sb.ToString();
         }

         #endregion
      }
   }
}
