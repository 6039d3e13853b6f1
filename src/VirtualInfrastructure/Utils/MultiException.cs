using System;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// One error standing for several: its message sums them up, OriginalErrors holds them.
   /// </summary>
   [Serializable]
   public class MultiException : Exception
   {
      public MultiException(string message) : base(message)
      {
      }

      public Exception[] OriginalErrors { get; set; }
   }
}
