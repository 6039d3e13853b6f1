using System.Collections;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Privilege ids grouped by the operations that need them.
   /// </summary>
   public interface PrivilegeIds
   {
      ArrayList VmConfigPrivIds { get; }
      ArrayList VmClonePrivIds { get; }
      ArrayList SnapshotPrivIds { get; }
   }
}
