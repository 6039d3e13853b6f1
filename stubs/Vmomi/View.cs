// Stands in for the generated server-API bindings: the view managed objects (Vmomi.View). Written from the callers in src/.
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi.View
{
   /// <summary>
   /// In the vSphere API, ViewManager also has CreateListViewFromView and a viewList property. This
   /// stub defines only the three create methods shown, with async overloads for two of them.
   /// </summary>
   public class ViewManager : ManagedObject
   {
      public ContainerView CreateContainerView(ManagedEntity container, TypeArray type, bool recursive)
      {
         return (ContainerView)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.View.ViewManager.CreateContainerView, container, type, recursive);
      }

      public MethodInvocation CreateContainerView(ManagedEntity container, TypeArray type, bool recursive, MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.View.ViewManager.CreateContainerView, container, type, recursive);
      }

      public InventoryView CreateInventoryView()
      {
         return (InventoryView)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.View.ViewManager.CreateInventoryView);
      }

      public ListView CreateListView(ManagedObjectArray obj)
      {
         return (ListView)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.View.ViewManager.CreateListView, obj);
      }

      public MethodInvocation CreateListView(ManagedObjectArray obj, MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.View.ViewManager.CreateListView, obj);
      }
   }

   public class ViewManagerArray : ArrayObject<ViewManager>
   {
      public ViewManagerArray() { }
      public ViewManagerArray(int capacity) : base(capacity) { }
   }

   public class View : ManagedObject
   {
      public void Destroy()
      {
         InvokeMethod(VmomiSupport.MetaTypes.Vmomi.View.View.Destroy);
      }

      public MethodInvocation Destroy(MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.View.View.Destroy);
      }
   }

   public class ViewArray : ArrayObject<View>
   {
      public ViewArray() { }
      public ViewArray(int capacity) : base(capacity) { }
   }

   public class ManagedObjectView : View
   {
      [PropertyAccessor("view")]
      public ManagedObjectArray GetView()
      {
         return (ManagedObjectArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.View.ManagedObjectView.PropertyPath.View);
      }
   }

   public class ManagedObjectViewArray : ArrayObject<ManagedObjectView>
   {
      public ManagedObjectViewArray() { }
      public ManagedObjectViewArray(int capacity) : base(capacity) { }
   }

   public class ContainerView : ManagedObjectView
   {
   }

   public class ContainerViewArray : ArrayObject<ContainerView>
   {
      public ContainerViewArray() { }
      public ContainerViewArray(int capacity) : base(capacity) { }
   }

   public class InventoryView : ManagedObjectView
   {
      public ManagedEntityArray OpenFolder(ManagedEntityArray entity)
      {
         return (ManagedEntityArray)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.View.InventoryView.OpenFolder, entity);
      }

      public MethodInvocation OpenFolder(ManagedEntityArray entity, MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.View.InventoryView.OpenFolder, entity);
      }

      public ManagedEntityArray CloseFolder(ManagedEntityArray entity)
      {
         return (ManagedEntityArray)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.View.InventoryView.CloseFolder, entity);
      }

      public MethodInvocation CloseFolder(ManagedEntityArray entity, MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.View.InventoryView.CloseFolder, entity);
      }
   }

   public class InventoryViewArray : ArrayObject<InventoryView>
   {
      public InventoryViewArray() { }
      public InventoryViewArray(int capacity) : base(capacity) { }
   }

   /// <summary>
   /// In the vSphere API, ListView also offers ResetListView and ResetListViewFromView. This stub
   /// has only Modify, which goes on the wire as ModifyListView.
   /// </summary>
   public class ListView : ManagedObjectView
   {
      public ManagedObjectArray Modify(ManagedObjectArray add, ManagedObjectArray remove)
      {
         return (ManagedObjectArray)InvokeMethod(VmomiSupport.MetaTypes.Vmomi.View.ListView.Modify, add, remove);
      }

      public MethodInvocation Modify(ManagedObjectArray add, ManagedObjectArray remove, MethodInvocationReturnHandler h)
      {
         return InvokeMethod(h, VmomiSupport.MetaTypes.Vmomi.View.ListView.Modify, add, remove);
      }
   }

   public class ListViewArray : ArrayObject<ListView>
   {
      public ListViewArray() { }
      public ListViewArray(int capacity) : base(capacity) { }
   }
}

namespace VmomiSupport.MetaTypes.Vmomi.View
{
   public class ViewManager
   {
      public static readonly MethodName CreateContainerView = new MethodName(typeof(global::Vmomi.View.ViewManager), "CreateContainerView", "CreateContainerView");
      public static readonly MethodName CreateInventoryView = new MethodName(typeof(global::Vmomi.View.ViewManager), "CreateInventoryView", "CreateInventoryView");
      public static readonly MethodName CreateListView = new MethodName(typeof(global::Vmomi.View.ViewManager), "CreateListView", "CreateListView");
   }

   public class View
   {
      public static readonly MethodName Destroy = new MethodName(typeof(global::Vmomi.View.View), "Destroy", "DestroyView");
   }

   public class ManagedObjectView : View
   {
      public class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath View =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.View.ManagedObjectView), "view");
      }
   }

   public class ContainerView : ManagedObjectView
   {
      public new class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath View =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.View.ContainerView), "view");
      }
   }

   public class InventoryView : ManagedObjectView
   {
      public static readonly MethodName OpenFolder = new MethodName(typeof(global::Vmomi.View.InventoryView), "OpenFolder", "OpenInventoryViewFolder");
      public static readonly MethodName CloseFolder = new MethodName(typeof(global::Vmomi.View.InventoryView), "CloseFolder", "CloseInventoryViewFolder");

      public new class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath View =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.View.InventoryView), "view");
      }
   }

   public class ListView : ManagedObjectView
   {
      public static readonly MethodName Modify = new MethodName(typeof(global::Vmomi.View.ListView), "Modify", "ModifyListView");

      public new class PropertyPath
      {
         public static readonly global::VirtualInfrastructure.PropertyPath View =
            new global::VirtualInfrastructure.PropertyPath(typeof(global::Vmomi.View.ListView), "view");
      }
   }
}

namespace VmomiSupport.NamemapSetters
{
   using VirtualInfrastructure.Utils;

   public static class ViewTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.View.ViewManager"] = "ViewManager";
         types["Vmomi.View.View"] = "View";
         types["Vmomi.View.ManagedObjectView"] = "ManagedObjectView";
         types["Vmomi.View.ContainerView"] = "ContainerView";
         types["Vmomi.View.InventoryView"] = "InventoryView";
         types["Vmomi.View.ListView"] = "ListView";
      }
   }
}
