/*
 * Tree node for a compute resource that expects two children and remembers which accepted child is
 * the host node and which is the root resource pool, exposing each through a read-only property.
 */
namespace VmomiSupport {


using VirtualInfrastructure;


//---------------------------------------------------------------------------
internal class ComputeResourceNodeImpl : InventoryTreeNodeImpl, ComputeResourceNode
{
   /// <summary>
   /// Assigned to ChildCount so the base HasChildrenPopulated reports true only once two children
   /// are present.
   /// </summary>
   private const int CHILD_COUNT = 2;
   private HostSystemNode mHostSystemNode;
   private ResourcePoolNode mRootResourcePoolNode;

   public ComputeResourceNodeImpl()
   {
      ChildCount = CHILD_COUNT;
   }

   public override bool AddChild(InventoryTreeNode childNode)
   {
      // Only a child the base accepted (non-null, same owner, not already present) is recorded, so
      // a rejected node leaves both references as they were.
      if (!base.AddChild(childNode)) {
         return false;
      }
      // For a CR we need this childNode tracked as well as
      // over-ridden in case it has been removed/added.
      if (childNode is HostSystemNode) {
         // A later host child replaces the one stored before; the resource pool reference works
         // the same way.
         mHostSystemNode = (HostSystemNode)childNode;
      } else if (childNode is ResourcePoolNode) {
         mRootResourcePoolNode = (ResourcePoolNode)childNode;
      }
      return true;
   }

   public HostSystemNode HostSystemNode
   {
      get {
         return mHostSystemNode;
      }
   }

   public ResourcePoolNode RootResourcePool
   {
      get {
         return mRootResourcePoolNode;
      }
   }
}
}
