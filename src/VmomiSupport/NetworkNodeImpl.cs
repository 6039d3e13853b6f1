namespace VmomiSupport {


using VirtualInfrastructure;

using VmomiSupport.MetaTypes;

//---------------------------------------------------------------------------
// Class for Networks
//
internal class NetworkNodeImpl : InventoryTreeNodeImpl, NetworkNode
{
}

}
