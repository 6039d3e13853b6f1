/*
 * An internal error that carries a conversion error and a description. Its message names the
 * error's type and id, and the description stays out of the message.
 */
using System;
using VirtualInfrastructure.Exceptions;
using System.Runtime.Serialization;

namespace VirtualInfrastructure.Soap.Conversion
{
   [Serializable]
   class ConversionException : InternalError
   {
      public readonly ConversionError Error;
      public readonly string Description;
      public ConversionException(ConversionError error, string description, Exception exp)
         : base(string.Format("ConversionError {0} for {1}", error.First, error.Second), exp)
      {
         Error = error;
         Description = description;
      }

      /// <summary>
      /// Restores only base data, so Error and Description are null after deserialization.
      /// </summary>
      protected ConversionException(SerializationInfo info, StreamingContext context) : base (info, context) { }
   }
}
