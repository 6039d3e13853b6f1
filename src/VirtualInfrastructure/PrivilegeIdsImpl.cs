using System;
using System.Collections;

namespace VirtualInfrastructure
{

   /// <summary>
   /// Privilege Id Class for the sample.  This class is the implementation
   /// of a class provided by a EvteTo internal library used for managing
   /// VirtualMachine, vApp, and host snapshots.  For the purposes of this
   /// sample, the impact of the privileges on the server is unimportant.
   /// </summary>
   public class PrivilegeIdsImpl : PrivilegeIds
   {
      /// <summary>
      /// The lists are created before InitializePrivIds fills them, and are filled only once per
      /// instance.
      /// </summary>
      public PrivilegeIdsImpl()
      {
         mVmConfigPrivIds = new ArrayList();
         mVmClonePrivIds = new ArrayList();
         mSnapshotPrivIds = new ArrayList();
         InitializePrivIds();
      }

      /// <summary>
      /// List of privilege Ids associated with modifying device
      /// configuration information
      /// </summary>
      public ArrayList VmConfigPrivIds
      {
         // The live list is returned, so callers that add or remove entries change it for every
         // later reader.
         get { return mVmConfigPrivIds; }
      }

      /// <summary>
      /// List of priviledge Ids associated with cloning a Virtual Machine
      /// </summary>
      public ArrayList VmClonePrivIds
      {
         get { return mVmClonePrivIds; }
      }

      /// <summary>
      /// List of priviledge Ids associated with snapshot operations
      /// </summary>
      public ArrayList SnapshotPrivIds
      {
         get { return mSnapshotPrivIds; }
      }

      private void InitializePrivIds()
      {
         // Privileges for device interaction and configuration changes, grouped so callers can
         // test them as one set.
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Interact.DeviceConnection);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Interact.SetCDMedia);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Interact.SetFloppyMedia);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.Rename);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.AddExistingDisk);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.AddNewDisk);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.RemoveDisk);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.Memory);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.AddRemoveDevice);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.EditDevice);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.Settings);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.Resource);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.AdvancedConfig);
         mVmConfigPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Config.RawDevice);

         // Privileges for cloning and template operations.
         mVmClonePrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Provisioning.Clone);
         mVmClonePrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Provisioning.CreateTemplateFromVM);
         mVmClonePrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Provisioning.DeployTemplate);
         mVmClonePrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.Provisioning.CloneTemplate);

         // Privileges for creating, reverting, removing and renaming snapshots.
         mSnapshotPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.State.CreateSnapshot);
         mSnapshotPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.State.RevertToSnapshot);
         mSnapshotPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.State.RemoveSnapshot);
         mSnapshotPrivIds.Add(Vmomi.PrivilegeIds.VirtualMachine.State.RenameSnapshot);
      }

      private ArrayList mVmConfigPrivIds;
      private ArrayList mVmClonePrivIds;
      private ArrayList mSnapshotPrivIds;
   }
}
