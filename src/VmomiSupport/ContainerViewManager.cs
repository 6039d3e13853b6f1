using System.Collections.Generic;

using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using Vmomi;
using Vmomi.View;
using static Vmomi.Core.PropertyCollector;

namespace VmomiSupport {        
   //-------------------------------------------------------------------------

   internal class ContainerViewManager : SelectiveInventoryRetrieverCommonImpl
   {
      private ContainerView mContainerView;

      public ContainerViewManager() {}
      public override void Initialize(UpdatesHandler callback)
      {
         // The trailing true asks for a recursive view over the container, limited to the
         // inventory's types of interest.
         mContainerView = ViewManager.CreateContainerView(Inventory.Container,
                                                        Inventory.TypesOfInterest,
                                                        true);

         VIDebug.Assert(mContainerView != null);
         // Only snapshot mode is supported. Contents are retrieved once through the property
         // collector and pushed to the inventory as if they were updates.
         if (Inventory.Snapshot) {
            // snapshot was requested - just compute the filter and retrieve contents using PC directly
            FilterSpec fSpec = SetupFilter(callback);
            FilterSpecArray array = new FilterSpecArray();
            array.Append(fSpec);
            ObjectContentArray contents = Service.UpdatesManager.PropertyCollector.RetrieveContents(array);
            // Retrieved contents are converted into update form so the inventory handles a
            // snapshot through the same path as live updates.
            ObjectUpdateArray updates = PropertyCollectorOps.ToObjectUpdates(contents);
            Inventory.OnUpdates(updates);
         } else {
            // to support updates, we need filter spec union support
            VIDebug.Assert(false, "updates not currently supported for Container View Manager");
         }
      }
      
      public override void Dispose()
      {
         // The view is destroyed only while the connection is up.
         if (mContainerView != null && mContainerView.Service.Connected) {
            mContainerView.Destroy();
         }
      }

      //--------------------------------------------------------
      public override void OpenContainers(List<InventoryTreeNode> nodes, InvocationType invocType)
      { }

      //--------------------------------------------------------
      public override void CloseContainers(List<InventoryTreeNode> nodes)
      { }

      //--------------------------------------------------------
      public override void OpenContainers(List<ManagedEntity> entities, InvocationType invocType)
      { }

      //--------------------------------------------------------
      public override void CloseContainers(List<ManagedEntity> entities)
      { }

      //--------------------------------------------------------
      public override void EnsureAncestrallyAvailable(ManagedObject entity, PropertyPath parentPathToUse,
                                                      InvocationType invocType)
      { }

      //-----------------------------------------------------
      private FilterSpec SetupFilter(UpdatesHandler callback)
      {
         // setup a filter spec based off the container view created earlier
         // this wil be used to RetrieveProperties to get inventory objects
         FilterSpec fSpec = FilterSpec.NewInstance();
         // The traversal starts from the container view, so it reaches every object the view
         // holds.
         ObjectSpec oSpec = VmomiSupport.Inventory.Common.InventoryTraversalSpec(mContainerView);

         // traversal spec returns specs for all types of ME we are interested in
         fSpec.ObjectSet.Append(oSpec);
         // The view holds only the container's descendants, so the container is added itself.
         fSpec.ObjectSet.Append(Inventory.Container.ToObjectSpec());

         // set prop set
         fSpec.PropSet = VmomiSupport.Inventory.Common.InventoryObjectProperties(Inventory.ExtraPropertiesRequested,
                                                                    !Inventory.RetrievesEntireInventory,
                                                                    Inventory.Options,
                                                                    Inventory.TypesOfInterest,
                                                                    Inventory.IsSingleHost);
         return fSpec;
      }

   }
}
