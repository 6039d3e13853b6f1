// Stands in for the generated server-API bindings: the property collector, its filter and the
// spec, content and update data objects nested in it, and DynamicProperty (Vmomi.Core, Vmomi).
// Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   public class DynamicProperty : DataObject
   {
      public static DynamicProperty NewInstance() { return new DynamicProperty(); }
      [FilteredAs("name")] public PropertyPath Name { get; set; }
      [FilteredAs("val"), Optional] public object Val { get; set; }
   }

   public class DynamicPropertyArray : ArrayObject<DynamicProperty>
   {
      public DynamicPropertyArray() {} public DynamicPropertyArray(int capacity) : base(capacity) {}
   }
}

namespace Vmomi.Core
{
   /// <summary>
   /// In this stub the collector has only the calls below and no property getters. The server's
   /// PropertyCollector also has CheckForUpdates and a filter property that lists its filters, and
   /// neither can be reached through this class.
   /// </summary>
   public class PropertyCollector : ManagedObject
   {
      public ObjectContentArray RetrieveContents(FilterSpecArray specSet)
      {
         return (ObjectContentArray)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.RetrieveContents, specSet);
      }

      public MethodInvocation RetrieveContents(FilterSpecArray specSet, MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.RetrieveContents, specSet);
      }

      public Filter CreateFilter(FilterSpec spec, bool partialUpdates)
      {
         return (Filter)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.CreateFilter, spec, partialUpdates);
      }

      public UpdateSet WaitForUpdates(string version)
      {
         return (UpdateSet)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.WaitForUpdates, version);
      }

      public void CancelWaitForUpdates()
      {
         InvokeMethod(VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.CancelWaitForUpdates);
      }

      public MethodInvocation CancelWaitForUpdates(MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.CancelWaitForUpdates);
      }

      public PropertyCollector CreatePropertyCollector()
      {
         return (PropertyCollector)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.CreatePropertyCollector);
      }

      public MethodInvocation CreatePropertyCollector(MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.CreatePropertyCollector);
      }

      public void Destroy()
      {
         InvokeMethod(VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.Destroy);
      }

      public MethodInvocation Destroy(MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.Destroy);
      }

      /// <summary>
      /// A filter created on the collector; its updates come through WaitForUpdates.
      /// </summary>
      public class Filter : ManagedObject
      {
         public void Destroy()
         {
            InvokeMethod(VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.Filter.Destroy);
         }

         public MethodInvocation Destroy(MethodInvocationReturnHandler h)
         {
            return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.Core.PropertyCollector.Filter.Destroy);
         }
      }

      public class FilterArray : ArrayObject<Filter>
      {
         public FilterArray() {} public FilterArray(int capacity) : base(capacity) {}
      }

      public class FilterSpec : DataObject
      {
         public static FilterSpec NewInstance() { return new FilterSpec(); }
         [FilteredAs("propSet")] public PropertySpecArray PropSet { get; set; } = new PropertySpecArray();
         [FilteredAs("objectSet")] public ObjectSpecArray ObjectSet { get; set; } = new ObjectSpecArray();
      }

      public class FilterSpecArray : ArrayObject<FilterSpec>
      {
         public FilterSpecArray() {} public FilterSpecArray(int capacity) : base(capacity) {}
         public FilterSpecArray(FilterSpec[] items) : base(items) {}
         public static explicit operator FilterSpecArray(FilterSpec[] items) { return new FilterSpecArray(items); }
      }

      public class PropertySpec : DataObject
      {
         public static PropertySpec NewInstance() { return new PropertySpec(); }
         [FilteredAs("type")] public Type Type { get; set; }
         [FilteredAs("all"), Optional] public bool? All { get; set; }
         [FilteredAs("pathSet"), Optional] public PropertyPathArray PathSet { get; set; } = new PropertyPathArray();
      }

      public class PropertySpecArray : ArrayObject<PropertySpec>
      {
         public PropertySpecArray() {} public PropertySpecArray(int capacity) : base(capacity) {}
         public PropertySpecArray(PropertySpec[] items) : base(items) {}
         public static explicit operator PropertySpecArray(PropertySpec[] items) { return new PropertySpecArray(items); }
      }

      public class ObjectSpec : DataObject
      {
         public static ObjectSpec NewInstance() { return new ObjectSpec(); }
         [FilteredAs("obj")] public ManagedObject Obj { get; set; }
         [FilteredAs("skip"), Optional] public bool? Skip { get; set; }
         [FilteredAs("selectSet"), Optional] public SelectionSpecArray SelectSet { get; set; } = new SelectionSpecArray();
      }

      public class ObjectSpecArray : ArrayObject<ObjectSpec>
      {
         public ObjectSpecArray() {} public ObjectSpecArray(int capacity) : base(capacity) {}
         public ObjectSpecArray(ObjectSpec[] items) : base(items) {}
         public static explicit operator ObjectSpecArray(ObjectSpec[] items) { return new ObjectSpecArray(items); }
      }

      public class SelectionSpec : DataObject
      {
         public static SelectionSpec NewInstance() { return new SelectionSpec(); }
         [FilteredAs("name"), Optional] public string Name { get; set; }
      }

      public class SelectionSpecArray : ArrayObject<SelectionSpec>
      {
         public SelectionSpecArray() {} public SelectionSpecArray(int capacity) : base(capacity) {}
         public SelectionSpecArray(SelectionSpec[] items) : base(items) {}
         public static explicit operator SelectionSpecArray(SelectionSpec[] items) { return new SelectionSpecArray(items); }
      }

      public class TraversalSpec : SelectionSpec
      {
         public static new TraversalSpec NewInstance() { return new TraversalSpec(); }
         [FilteredAs("type")] public Type Type { get; set; }
         [FilteredAs("path")] public PropertyPath Path { get; set; }
         [FilteredAs("skip"), Optional] public bool? Skip { get; set; }
         [FilteredAs("selectSet"), Optional] public SelectionSpecArray SelectSet { get; set; } = new SelectionSpecArray();
      }

      public class TraversalSpecArray : ArrayObject<TraversalSpec>
      {
         public TraversalSpecArray() {} public TraversalSpecArray(int capacity) : base(capacity) {}
      }

      public class ObjectContent : DataObject
      {
         [FilteredAs("obj")] public ManagedObject Obj { get; set; }
         [FilteredAs("propSet"), Optional] public DynamicPropertyArray PropSet { get; set; } = new DynamicPropertyArray();
         [FilteredAs("missingSet"), Optional] public MissingPropertyArray MissingSet { get; set; } = new MissingPropertyArray();
      }

      public class ObjectContentArray : ArrayObject<ObjectContent>
      {
         public ObjectContentArray() {} public ObjectContentArray(int capacity) : base(capacity) {}
      }

      public class MissingProperty : DataObject
      {
         [FilteredAs("path")] public PropertyPath Path { get; set; }
         [FilteredAs("fault")] public MethodFault Fault { get; set; }
      }

      public class MissingPropertyArray : ArrayObject<MissingProperty>
      {
         public MissingPropertyArray() {} public MissingPropertyArray(int capacity) : base(capacity) {}
      }

      public class UpdateSet : DataObject
      {
         [FilteredAs("version")] public string Version { get; set; }
         [FilteredAs("filterSet"), Optional] public FilterUpdateArray FilterSet { get; set; } = new FilterUpdateArray();
      }

      public class UpdateSetArray : ArrayObject<UpdateSet>
      {
         public UpdateSetArray() {} public UpdateSetArray(int capacity) : base(capacity) {}
      }

      public class FilterUpdate : DataObject
      {
         [FilteredAs("filter")] public Filter Filter { get; set; }
         [FilteredAs("objectSet"), Optional] public ObjectUpdateArray ObjectSet { get; set; } = new ObjectUpdateArray();
      }

      public class FilterUpdateArray : ArrayObject<FilterUpdate>
      {
         public FilterUpdateArray() {} public FilterUpdateArray(int capacity) : base(capacity) {}
      }

      public class ObjectUpdate : DataObject
      {
         public enum Kind { Enter, Leave, Modify }

         public static ObjectUpdate NewInstance() { return new ObjectUpdate(); }
         [FilteredAs("kind")] public Kind Kind_ { get; set; }
         [FilteredAs("obj")] public ManagedObject Obj { get; set; }
         [FilteredAs("changeSet"), Optional] public ChangeArray ChangeSet { get; set; } = new ChangeArray();
         [FilteredAs("missingSet"), Optional] public MissingPropertyArray MissingSet { get; set; } = new MissingPropertyArray();

         public class KindArray : ArrayObject<Kind>
         {
            public KindArray() {} public KindArray(int capacity) : base(capacity) {}
         }
      }

      public class ObjectUpdateArray : ArrayObject<ObjectUpdate>
      {
         public ObjectUpdateArray() {} public ObjectUpdateArray(int capacity) : base(capacity) {}
      }

      public class Change : DataObject
      {
         public enum Op { add, remove, assign, indirectRemove }

         public static Change NewInstance() { return new Change(); }
         [FilteredAs("name")] public PropertyPath Name { get; set; }
         [FilteredAs("op")] public Op Op_ { get; set; }
         [FilteredAs("val"), Optional] public object Val { get; set; }

         public class OpArray : ArrayObject<Op>
         {
            public OpArray() {} public OpArray(int capacity) : base(capacity) {}
         }
      }

      public class ChangeArray : ArrayObject<Change>
      {
         public ChangeArray() {} public ChangeArray(int capacity) : base(capacity) {}
      }
   }

   public class PropertyCollectorArray : ArrayObject<PropertyCollector>
   {
      public PropertyCollectorArray() {} public PropertyCollectorArray(int capacity) : base(capacity) {}
   }
}

namespace VmomiSupport.MetaTypes.Vmomi.Core
{
   public class PropertyCollector
   {
      public static readonly MethodName RetrieveContents = new MethodName(typeof(global::Vmomi.Core.PropertyCollector), "RetrieveContents", "RetrieveProperties");
      public static readonly MethodName CreateFilter = new MethodName(typeof(global::Vmomi.Core.PropertyCollector), "CreateFilter", "CreateFilter");
      public static readonly MethodName WaitForUpdates = new MethodName(typeof(global::Vmomi.Core.PropertyCollector), "WaitForUpdates", "WaitForUpdates");
      public static readonly MethodName CancelWaitForUpdates = new MethodName(typeof(global::Vmomi.Core.PropertyCollector), "CancelWaitForUpdates", "CancelWaitForUpdates");
      public static readonly MethodName CreatePropertyCollector = new MethodName(typeof(global::Vmomi.Core.PropertyCollector), "CreatePropertyCollector", "CreatePropertyCollector");
      public static readonly MethodName Destroy = new MethodName(typeof(global::Vmomi.Core.PropertyCollector), "Destroy", "DestroyPropertyCollector");

      public class Filter
      {
         public static readonly MethodName Destroy = new MethodName(typeof(global::Vmomi.Core.PropertyCollector.Filter), "Destroy", "DestroyPropertyFilter");
      }
   }
}

namespace VmomiSupport.NamemapSetters
{
   public static class PropertyCollectorTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.DynamicProperty"] = "DynamicProperty";
         types["Vmomi.Core.PropertyCollector"] = "PropertyCollector";
         types["Vmomi.Core.PropertyCollector+Filter"] = "PropertyFilter";
         types["Vmomi.Core.PropertyCollector+FilterSpec"] = "PropertyFilterSpec";
         types["Vmomi.Core.PropertyCollector+PropertySpec"] = "PropertySpec";
         types["Vmomi.Core.PropertyCollector+ObjectSpec"] = "ObjectSpec";
         types["Vmomi.Core.PropertyCollector+SelectionSpec"] = "SelectionSpec";
         types["Vmomi.Core.PropertyCollector+TraversalSpec"] = "TraversalSpec";
         types["Vmomi.Core.PropertyCollector+ObjectContent"] = "ObjectContent";
         types["Vmomi.Core.PropertyCollector+MissingProperty"] = "MissingProperty";
         types["Vmomi.Core.PropertyCollector+UpdateSet"] = "UpdateSet";
         types["Vmomi.Core.PropertyCollector+FilterUpdate"] = "PropertyFilterUpdate";
         types["Vmomi.Core.PropertyCollector+ObjectUpdate"] = "ObjectUpdate";
         types["Vmomi.Core.PropertyCollector+ObjectUpdate+Kind"] = "ObjectUpdateKind";
         types["Vmomi.Core.PropertyCollector+Change"] = "PropertyChange";
         types["Vmomi.Core.PropertyCollector+Change+Op"] = "PropertyChangeOp";
         enums["Vmomi.Core.PropertyCollector+ObjectUpdate+Kind"] = new[] { "enter", "leave", "modify" };
         enums["Vmomi.Core.PropertyCollector+Change+Op"] = new[] { "add", "remove", "assign", "indirectRemove" };
      }
   }
}
