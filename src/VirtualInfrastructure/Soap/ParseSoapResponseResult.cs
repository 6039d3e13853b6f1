/*
 * Carries the result of parsing a response: an exception, a returned value and assertion text.
 */
namespace VirtualInfrastructure.Soap
{
    using System;

    public struct ParseSoapResponseResult
    {
        public Exception Error;
        public object ReturnValue;
        public string AssertText;
    }
}
