using VirtualInfrastructure;

namespace VmomiSupport
{
   /// <summary>
   /// Shares container views among their users: one view per entity, type set and recursion flag
   /// (read off ContainerViewRepositoryImpl).
   /// </summary>
   public interface ContainerViewRepository
   {
      /// <summary>
      /// The handler gets the view, or null when it could not be created.
      /// </summary>
      void GetContainerView(Vmomi.ManagedEntity entity, TypeArray typeArray, bool recursive, NotifyHandler<Vmomi.View.ContainerView> handler);

      /// <summary>
      /// Blocks until the view exists.
      /// </summary>
      Vmomi.View.ContainerView GetContainerView(Vmomi.ManagedEntity entity, TypeArray typeArray, bool recursive);
   }
}
