using System.IO;

namespace VirtualInfrastructure
{
   /// <summary>
   /// A callback that takes nothing and returns nothing.
   /// </summary>
   public delegate void SimpleDelegate();

   /// <summary>
   /// A listener that is told about one value.
   /// </summary>
   public delegate void NotifyHandler<T>(T arg);
}

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Writes some text; used to build log messages only when they are needed.
   /// </summary>
   public delegate void WriteTextDelegate(TextWriter writer);
}
