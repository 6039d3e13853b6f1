/*
 * Defines a serializable exception whose Title returns a localized title, read once into a static
 * field. Its constructors pass the message and inner exception straight to the base exception.
 */
using System;
using VirtualInfrastructure.Soap;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure.Localization;

namespace VirtualInfrastructure.Exceptions
{
   [Serializable()]
   public class InternalError : VIException
   {
      protected InternalError() : base() { }
      public InternalError(string msg)
         : base(msg)
      {
      }

      public InternalError(string msg, Exception exp)
         : base(msg, exp)
      {
      }

      /// <summary>
      /// Takes its own message from the inner exception, so exp must not be null.
      /// </summary>
      public InternalError(Exception exp)
         : base(exp.Message, exp)
      {
      }

      protected InternalError(System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
         : base(info, context) { }

      public override String Title
      {
         get { return TITLE; }
      }
      static readonly string TITLE = Strings.Exceptions_InternalError_Title;
   }
}
