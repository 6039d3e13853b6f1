namespace VirtualInfrastructure.Soap
{
    /// <summary>
    /// Common constants related to the SOAP XML messages.
    /// </summary>
    public static class XmlConstants
    {
        /// <summary>
        /// Commonly used XML attributes.
        /// </summary>
        public static class Attributes
        {
            /// <summary>
            /// The xmlns attribute.
            /// </summary>
            public const string Xmlns = "xmlns";

            /// <summary>
            /// The type attribute.
            /// </summary>
            public const string XsiType = "type";
        }

        /// <summary>
        /// Commonly used XML elements.
        /// </summary>
        public static class Elements
        {
            /// <summary>
            /// The Envelope element.
            /// </summary>
            public const string SoapEnvelope = "Envelope";

            /// <summary>
            /// The Body element.
            /// </summary>
            public const string SoapBody = "Body";

            /// <summary>
            /// The returnval element.
            /// </summary>
            public const string ReturnVal = "returnval";

            /// <summary>
            /// The _this element.
            /// </summary>
            public const string This = "_this";
        }

        /// <summary>
        /// Commonly used XML namespace prefixes and URLs.
        /// </summary>
        public static class Ns
        {
            #region Namespace prefixes (also used in XPath expressions)
            /// <summary>
            /// These prefixes double as XPath prefixes, so changing one means changing every
            /// expression that uses it.
            /// </summary>
            public const string XmlNs = "xmlns";
            public const string SoapEnc = "soapenc";
            public const string SoapEnv = "soapenv";
            public const string Xsd = "xsd";
            public const string Xsi = "xsi";
            #endregion

            #region Namespace URLs
            /// <summary>
            /// Each URL pairs with the prefix of the same name above; prefix and URL must be
            /// changed together.
            /// </summary>
            public const string SoapEncUrl =
                "http://schemas.xmlsoap.org/soap/encoding/";
            public const string SoapEnvUrl =
                "http://schemas.xmlsoap.org/soap/envelope/";
            /// <summary>
            /// Standard XML Schema namespace, used for the types referenced by xsi:type.
            /// </summary>
            public const string XsdUrl = "http://www.w3.org/2001/XMLSchema";
            public const string XsiUrl =
                "http://www.w3.org/2001/XMLSchema-instance";
            #endregion
        }
    }
}
