// Stands in for the generated server-API bindings: alarms (Vmomi.Alarm). Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi.Alarm
{
   public class Alarm : ManagedObject { }

   public class AlarmArray : ArrayObject<Alarm> { public AlarmArray() { } public AlarmArray(int capacity) : base(capacity) { } }

   /// <summary>
   /// The definition of an alarm and where it is set.
   /// </summary>
   public class AlarmInfo : DataObject
   {
      /// <summary>
      /// Only part of the vSphere API's AlarmInfo is declared here. The API's type also inherits
      /// systemName, expression, action, actionFrequency and setting from AlarmSpec, which this
      /// stub leaves out.
      /// </summary>
      [FilteredAs("name")] public string Name { get; set; }
      [FilteredAs("description")] public string Description { get; set; }
      [FilteredAs("enabled")] public bool Enabled { get; set; }
      [FilteredAs("key")] public string Key { get; set; }
      [FilteredAs("alarm")] public Alarm Alarm { get; set; }
      [FilteredAs("entity")] public ManagedEntity Entity { get; set; }
      [FilteredAs("lastModifiedTime")] public DateTime LastModifiedTime { get; set; }
      [FilteredAs("lastModifiedUser")] public string LastModifiedUser { get; set; }
      [FilteredAs("creationEventId")] public int CreationEventId { get; set; }
   }

   public class AlarmInfoArray : ArrayObject<AlarmInfo> { public AlarmInfoArray() { } public AlarmInfoArray(int capacity) : base(capacity) { } }
}

namespace VmomiSupport.MetaTypes.Vmomi.Alarm
{
   using PP = global::VirtualInfrastructure.PropertyPath;

   public class Alarm
   {
      public class PropertyPath
      {
         public static readonly PP Info = new PP(typeof(global::Vmomi.Alarm.Alarm), "info");
      }
   }
}

namespace VmomiSupport.NamemapSetters
{
   using VirtualInfrastructure.Utils;

   public static class AlarmTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.Alarm.Alarm"] = "Alarm";
         types["Vmomi.Alarm.AlarmInfo"] = "AlarmInfo";
      }
   }
}
