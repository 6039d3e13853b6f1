using System.Collections.Generic;

namespace VirtualInfrastructure.MetaData
{
   /// <summary>
   /// The server's descriptions of its task methods.
   /// </summary>
   public interface Task
   {
      Dictionary<string, Vmomi.ElementDescription> Descriptions { get; }
      void CreateTaskDescription();
      Vmomi.ElementDescription GetTaskMetaData(string taskMethodName);
      string GetTaskMetaDataLabel(string taskMethodName);
   }
}
