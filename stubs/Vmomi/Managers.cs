// Stands in for the generated server-API bindings: the managers the login and the services read (task, performance, custom fields, options, switches, localization) and their data objects. Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   public class ElementDescription : DataObject, Identifiable
   {
      [FilteredAs("label")] public string Label { get; set; }
      [FilteredAs("key")] public string Key { get; set; }
   }

   public class ElementDescriptionArray : ArrayObject<ElementDescription>
   {
      public ElementDescriptionArray() { }
      public ElementDescriptionArray(int capacity) : base(capacity) { }
   }

   public class KeyAnyValue : DataObject, Identifiable
   {
      [FilteredAs("key")] public string Key { get; set; }
      [FilteredAs("value")] public object Value { get; set; }
   }

   public class KeyAnyValueArray : ArrayObject<KeyAnyValue>
   {
      public KeyAnyValueArray() { }
      public KeyAnyValueArray(int capacity) : base(capacity) { }
   }

   public class TaskDescription : DataObject
   {
      [FilteredAs("methodInfo")] public ElementDescriptionArray MethodInfo { get; set; } = new ElementDescriptionArray();
   }

   public class TaskDescriptionArray : ArrayObject<TaskDescription>
   {
      public TaskDescriptionArray() { }
      public TaskDescriptionArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// Only the description reader exists here, while the server API's task manager also exposes
   /// recentTask and maxCollector and has a method to create task collectors.
   /// </summary>
   public class TaskManager : ManagedObject
   {
      [PropertyAccessor("description")]
      public TaskDescription GetDescription()
      {
         return (TaskDescription)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.TaskManager.PropertyPath.Description);
      }
   }

   public class TaskManagerArray : ArrayObject<TaskManager>
   {
      public TaskManagerArray() { }
      public TaskManagerArray(int capacity) : base(capacity) { }
   }

   public class PerformanceManager : ManagedObject
   {
      [PropertyAccessor("perfCounter")]
      public CounterInfoArray GetPerfCounter()
      {
         return (CounterInfoArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.PerformanceManager.PropertyPath.PerfCounter);
      }

      [PropertyAccessor("perfCounter"), Async]
      public PropertyInvocation GetPerfCounter(PropertyInvocationReturnHandler h)
      {
         return InvokePropertyGet(h, VmomiSupport.MetaTypes.Vmomi.PerformanceManager.PropertyPath.PerfCounter);
      }

      /// <summary>
      /// A counter here holds only its key, while the server API's counter info also carries
      /// nameInfo, groupInfo, unitInfo, rollupType, statsType and level.
      /// </summary>
      public class CounterInfo : DataObject
      {
         [FilteredAs("key")] public int Key { get; set; }
      }

      public class CounterInfoArray : ArrayObject<CounterInfo>
      {
         public CounterInfoArray() { }
         public CounterInfoArray(int capacity) : base(capacity) { }
      }
   }

   public class PerformanceManagerArray : ArrayObject<PerformanceManager>
   {
      public PerformanceManagerArray() { }
      public PerformanceManagerArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// This manager only reads field definitions, while the server API's custom fields manager also
   /// has methods to add, rename and remove field definitions and to set values.
   /// </summary>
   public class CustomFieldsManager : ManagedObject
   {
      [PropertyAccessor("field")]
      public FieldDefArray GetField()
      {
         return (FieldDefArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.CustomFieldsManager.PropertyPath.Field);
      }

      public class FieldDef : DataObject
      {
         [FilteredAs("key")] public int Key { get; set; }
         [FilteredAs("name")] public string Name { get; set; }
      }

      public class FieldDefArray : ArrayObject<FieldDef>
      {
         public FieldDefArray() { }
         public FieldDefArray(int capacity) : base(capacity) { }
      }

      public class Value : DataObject
      {
         [FilteredAs("key")] public int Key { get; set; }
      }

      public class ValueArray : ArrayObject<Value>
      {
         public ValueArray() { }
         public ValueArray(int capacity) : base(capacity) { }
      }

      public class StringValue : Value
      {
         [FilteredAs("value")] public string Value { get; set; }
      }

      public class StringValueArray : ArrayObject<StringValue>
      {
         public StringValueArray() { }
         public StringValueArray(int capacity) : base(capacity) { }
      }
   }

   public class CustomFieldsManagerArray : ArrayObject<CustomFieldsManager>
   {
      public CustomFieldsManagerArray() { }
      public CustomFieldsManagerArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// This stub declares no reader of the catalog property, although a path to it is defined below.
   /// </summary>
   public class LocalizationManager : ManagedObject
   {
      public class MessageCatalog : DataObject
      {
         [FilteredAs("moduleName")] public string ModuleName { get; set; }
         [FilteredAs("catalogName")] public string CatalogName { get; set; }
         [FilteredAs("locale")] public string Locale { get; set; }
         [FilteredAs("catalogUri")] public string CatalogUri { get; set; }
         [FilteredAs("lastModified"), Optional] public DateTime? LastModified { get; set; }
         [FilteredAs("md5sum"), Optional] public string Md5sum { get; set; }

         public static MessageCatalog NewInstance()
         {
            return new MessageCatalog();
         }
      }

      public class MessageCatalogArray : ArrayObject<MessageCatalog>
      {
         public MessageCatalogArray() { }
         public MessageCatalogArray(int capacity) : base(capacity) { }
      }
   }

   public class LocalizationManagerArray : ArrayObject<LocalizationManager>
   {
      public LocalizationManagerArray() { }
      public LocalizationManagerArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// A registered extension (plug-in) of the server.
   /// </summary>
   public class Extension : DataObject, Identifiable
   {
      [FilteredAs("key")] public string Key { get; set; }
      [FilteredAs("company"), Optional] public string Company { get; set; }
      [FilteredAs("version"), Optional] public string Version { get; set; }
   }

   public class ExtensionArray : ArrayObject<Extension>
   {
      public ExtensionArray() { }
      public ExtensionArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// No readers or methods are declared here, while the server API's extension manager exposes
   /// extensionList and has methods to find, register and unregister extensions.
   /// </summary>
   public class ExtensionManager : ManagedObject
   {
   }

   public class ExtensionManagerArray : ArrayObject<ExtensionManager>
   {
      public ExtensionManagerArray() { }
      public ExtensionManagerArray(int capacity) : base(capacity) { }
   }
}

namespace Vmomi.Option
{
   public class OptionValue : DataObject, Identifiable
   {
      [FilteredAs("key")] public string Key { get; set; }
      [FilteredAs("value"), Optional] public object Value { get; set; }

      public static OptionValue NewInstance()
      {
         return new OptionValue();
      }
   }

   public class OptionValueArray : ArrayObject<OptionValue>
   {
      public OptionValueArray() { }
      public OptionValueArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// No readers or methods are declared here, while the server API's option manager exposes
   /// setting and supportedOption and has methods to query and update options.
   /// </summary>
   public class OptionManager : ManagedObject
   {
   }

   public class OptionManagerArray : ArrayObject<OptionManager>
   {
      public OptionManagerArray() { }
      public OptionManagerArray(int capacity) : base(capacity) { }
   }
}

namespace Vmomi.Dvs
{
   public class ProductSpec : DataObject
   {
      [FilteredAs("name"), Optional] public string Name { get; set; }
      [FilteredAs("vendor"), Optional] public string Vendor { get; set; }
      [FilteredAs("version"), Optional] public string Version { get; set; }
      [FilteredAs("build"), Optional] public string Build { get; set; }
   }

   public class ProductSpecArray : ArrayObject<ProductSpec>
   {
      public ProductSpecArray() { }
      public ProductSpecArray(int capacity) : base(capacity) { }
   }

   public class HostProductSpec : DataObject
   {
      [FilteredAs("productLineId"), Optional] public string ProductLineId { get; set; }
      [FilteredAs("version"), Optional] public string Version { get; set; }
   }

   public class HostProductSpecArray : ArrayObject<HostProductSpec>
   {
      public HostProductSpecArray() { }
      public HostProductSpecArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// Two query methods are declared here, while the server API's switch manager has more, such as
   /// the query of a switch's config target.
   /// </summary>
   public class DistributedVirtualSwitchManager : ManagedObject
   {
      public ProductSpecArray QuerySupportedSwitchSpec()
      {
         return (ProductSpecArray)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.Dvs.DistributedVirtualSwitchManager.QuerySupportedSwitchSpec);
      }

      public HostProductSpecArray QueryCompatibleHostSpec(ProductSpec switchProductSpec)
      {
         return (HostProductSpecArray)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.Dvs.DistributedVirtualSwitchManager.QueryCompatibleHostSpec, switchProductSpec);
      }
   }

   public class DistributedVirtualSwitchManagerArray : ArrayObject<DistributedVirtualSwitchManager>
   {
      public DistributedVirtualSwitchManagerArray() { }
      public DistributedVirtualSwitchManagerArray(int capacity) : base(capacity) { }
   }
}

namespace VmomiSupport.MetaTypes.Vmomi
{
   public class TaskManager
   {
      public class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath Description =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.TaskManager), "description");
      }
   }

   public class PerformanceManager
   {
      public class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath PerfCounter =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.PerformanceManager), "perfCounter");
      }
   }

   public class CustomFieldsManager
   {
      public class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath Field =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.CustomFieldsManager), "field");
      }
   }

   public class ExtensionManager
   {
      public class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath ExtensionList =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.ExtensionManager), "extensionList");
      }
   }

   public class LocalizationManager
   {
      public class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath Catalog =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.LocalizationManager), "catalog");
      }
   }
}

namespace VmomiSupport.MetaTypes.Vmomi.Option
{
   public class OptionValue
   {
      /// <summary>
      /// Path of one option value, e.g. setting["client.timeout.normal"].
      /// </summary>
      public class Path : global::VirtualInfrastructure.PropertyPath
      {
         public Path(Type provider, string path) : base(provider, path) { }

         public new global::VirtualInfrastructure.PropertyPath Value
         {
            get { return new global::VirtualInfrastructure.PropertyPath(Provider, base.Value + ".value"); }
         }
      }
   }

   public class OptionManager
   {
      public static readonly MethodName UpdateValues =
         new MethodName(typeof(global::Vmomi.Option.OptionManager), "UpdateValues", "UpdateOptions");

      /// <summary>
      /// The settings, indexed by an option value carrying the key.
      /// </summary>
      public class SettingPath : global::VirtualInfrastructure.PropertyPath
      {
         public SettingPath(Type provider, string path) : base(provider, path) { }

         public OptionValue.Path this[global::Vmomi.Option.OptionValue option]
         {
            get { return new OptionValue.Path(Provider, Value + "[\"" + option.Key + "\"]"); }
         }
      }

      public class PropertyPath
      {
         public static readonly SettingPath Setting = new SettingPath(typeof(global::Vmomi.Option.OptionManager), "setting");
      }
   }
}

namespace VmomiSupport.MetaTypes.Vmomi.Dvs
{
   public class DistributedVirtualSwitchManager
   {
      public static readonly MethodName QuerySupportedSwitchSpec =
         new MethodName(typeof(global::Vmomi.Dvs.DistributedVirtualSwitchManager), "QuerySupportedSwitchSpec", "QueryAvailableDvsSpec");
      public static readonly MethodName QueryCompatibleHostSpec =
         new MethodName(typeof(global::Vmomi.Dvs.DistributedVirtualSwitchManager), "QueryCompatibleHostSpec", "QueryDvsCompatibleHostSpec");
   }
}

namespace VmomiSupport.NamemapSetters
{
   public static class ManagerTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.ElementDescription"] = "ElementDescription";
         types["Vmomi.KeyAnyValue"] = "KeyAnyValue";
         types["Vmomi.TaskDescription"] = "TaskDescription";
         types["Vmomi.TaskManager"] = "TaskManager";
         types["Vmomi.PerformanceManager"] = "PerformanceManager";
         types["Vmomi.PerformanceManager+CounterInfo"] = "PerfCounterInfo";
         types["Vmomi.CustomFieldsManager"] = "CustomFieldsManager";
         types["Vmomi.CustomFieldsManager+FieldDef"] = "CustomFieldDef";
         types["Vmomi.CustomFieldsManager+Value"] = "CustomFieldValue";
         types["Vmomi.CustomFieldsManager+StringValue"] = "CustomFieldStringValue";
         types["Vmomi.Extension"] = "Extension";
         types["Vmomi.ExtensionManager"] = "ExtensionManager";
         types["Vmomi.LocalizationManager"] = "LocalizationManager";
         types["Vmomi.LocalizationManager+MessageCatalog"] = "LocalizationManagerMessageCatalog";
         types["Vmomi.Option.OptionValue"] = "OptionValue";
         types["Vmomi.Option.OptionManager"] = "OptionManager";
         types["Vmomi.Dvs.ProductSpec"] = "DistributedVirtualSwitchProductSpec";
         types["Vmomi.Dvs.HostProductSpec"] = "DistributedVirtualSwitchHostProductSpec";
         types["Vmomi.Dvs.DistributedVirtualSwitchManager"] = "DistributedVirtualSwitchManager";
      }
   }
}
