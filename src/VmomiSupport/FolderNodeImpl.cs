/*
 * Folder tree node that records which managed type its folder holds and adds or removes virtual
 * app children, firing a change event only when the child set really changed.
 */
namespace VmomiSupport {

using System;

using VirtualInfrastructure;


//---------------------------------------------------------------------------
// This class represents Folder Node.
//
internal class FolderNodeImpl : InventoryTreeNodeImpl, FolderNode
{
   private Type mType;

   //------------------------------------------------------------------------
   public Type FolderType
   {
      get {
         return mType;
      }
      set {
         mType = value;
      }
   }

   //------------------------------------------------------------------------
   internal void AddVApp(VirtualAppNode node)
   {
      // AddChild returns false for a null, differently owned or already present node, so listeners
      // hear nothing then.
      if (!AddChild(node)) {
         return;
      }
      FireChangeEvent();
   }

   //------------------------------------------------------------------------
   internal void RemoveVApp(VirtualAppNode node)
   {
      // RemoveChild reports false when the node was absent.
      if (!RemoveChild(node)) {
         return;
      }
      FireChangeEvent();
   }
}

}
