/*
 * Defines the abstract base for these exceptions, which requires a display Title, and a helper
 * that re-wraps any exception. Encase uses reflection to build a new exception of the same runtime
 * type that carries the original, or an InternalError when the type has no suitable public
 * constructor. ServerNotFoundError is one concrete subtype whose title comes from localized
 * strings.
 */
using System;
using VirtualInfrastructure.Localization;

namespace VirtualInfrastructure.Exceptions
{
   [Serializable]
   public abstract class VIException : Exception
   {
      protected VIException() { }

      public abstract string Title { get; }
      public VIException(string msg) : base(msg) { }
      public VIException(string msg, Exception exp) : base (msg, exp) {}
      protected VIException(
         System.Runtime.Serialization.SerializationInfo info,
         System.Runtime.Serialization.StreamingContext context)
         : base(info, context) { }

      /// <summary>
      /// Looks for a public (Exception) constructor first, then a public (string, Exception) one.
      /// For example, a ServerNotFoundError matches the first, and its (Exception) constructor
      /// yields a new ServerNotFoundError with the same message and the original as inner
      /// exception. A null argument gives InternalError(null, null).
      /// </summary>
      public static Exception Encase(Exception ex)
      {
         Exception wrapper = null;
         if (ex != null)
         {
            Type exType = ex.GetType();
            // First, search for a constructor with the signature of (Exception)
            System.Reflection.ConstructorInfo exCtor =
               exType.GetConstructor(new Type[] { typeof (Exception) });
            if (exCtor != null)
            {
               wrapper = exCtor.Invoke(new object[] { ex }) as Exception;
            }
            else
            {
               // If not found, search for a constructor with the signature
               // of (string msg, Exception innerException)
               exCtor =
                  exType.GetConstructor(new Type[] { typeof(string), typeof(Exception) });

               if (exCtor != null)
               {
                  wrapper = exCtor.Invoke(
                     new object[] { ex.Message, ex }) as Exception;
               }
            }
         }

         // If not found, return internal error exception
         if (wrapper == null)
         {
            // Reached when ex is null, when neither constructor exists, or when the invoked
            // constructor's result does not cast to Exception.
            wrapper = new InternalError(ex != null ? ex.Message : null, ex);
         }
         return wrapper;
      }
    }

   [Serializable]
   public class ServerNotFoundError : VIException
   {
      public override string Title 
      { 
         get { return Strings.Exceptions_ServerNotFound_Title;}
      }
      public ServerNotFoundError(string msg) : base(msg) { }
      public ServerNotFoundError(string msg, Exception exp) : base(msg, exp) { }
      /// <summary>
      /// exp must be non-null, because its Message is read before the base constructor runs.
      /// </summary>
      public ServerNotFoundError(System.Exception exp) : base(exp.Message, exp) { }
      protected ServerNotFoundError(System.Runtime.Serialization.SerializationInfo info,
         System.Runtime.Serialization.StreamingContext context)
         : base(info, context) { }
   }
}
