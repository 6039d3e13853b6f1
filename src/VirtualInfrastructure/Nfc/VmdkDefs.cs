using System;
using System.Runtime.Serialization;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// Arithmetic helpers for the sparse extent layout.
   /// </summary>
   public static class VmdkDefs
   {
      /// <summary>
      /// Rounds value up to the next multiple of alignment; example: align(513, 512) is 1024.
      /// </summary>
      public static ulong align(ulong value, uint alignment)
      {
         return divideAndRoundUp(value, alignment) * alignment;
      }

      /// <summary>
      /// Example: divideAndRoundUp(200704, 65536) is 4.
      /// </summary>
      public static ulong divideAndRoundUp(ulong value, ulong divisor)
      {
         return (value + divisor - 1) / divisor;
      }
   }

   [Serializable()]
   public class VmdkFormatException : System.Exception
   {
      public VmdkFormatException(string msg)
         : base(msg)
      {
      }
      protected VmdkFormatException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }
   }
}
