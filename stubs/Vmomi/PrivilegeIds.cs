// Stands in for the generated server-API bindings: the privilege id constants (Vmomi.PrivilegeIds). Written from the callers in src/.
namespace Vmomi
{
   /// <summary>
   /// This stub carries only the privilege ids listed here. The server defines many more, so any
   /// other id has no constant in this class.
   /// </summary>
   public static class PrivilegeIds
   {
      public static class VirtualMachine
      {
         public static class Interact
         {
            public const string DeviceConnection = "VirtualMachine.Interact.DeviceConnection";
            public const string SetCDMedia = "VirtualMachine.Interact.SetCDMedia";
            public const string SetFloppyMedia = "VirtualMachine.Interact.SetFloppyMedia";
         }

         public static class Config
         {
            public const string Rename = "VirtualMachine.Config.Rename";
            public const string AddExistingDisk = "VirtualMachine.Config.AddExistingDisk";
            public const string AddNewDisk = "VirtualMachine.Config.AddNewDisk";
            public const string RemoveDisk = "VirtualMachine.Config.RemoveDisk";
            public const string Memory = "VirtualMachine.Config.Memory";
            public const string AddRemoveDevice = "VirtualMachine.Config.AddRemoveDevice";
            public const string EditDevice = "VirtualMachine.Config.EditDevice";
            public const string Settings = "VirtualMachine.Config.Settings";
            public const string Resource = "VirtualMachine.Config.Resource";
            public const string AdvancedConfig = "VirtualMachine.Config.AdvancedConfig";
            public const string RawDevice = "VirtualMachine.Config.RawDevice";
         }

         public static class Provisioning
         {
            public const string Clone = "VirtualMachine.Provisioning.Clone";
            public const string CreateTemplateFromVM = "VirtualMachine.Provisioning.CreateTemplateFromVM";
            public const string DeployTemplate = "VirtualMachine.Provisioning.DeployTemplate";
            public const string CloneTemplate = "VirtualMachine.Provisioning.CloneTemplate";
         }

         public static class State
         {
            public const string CreateSnapshot = "VirtualMachine.State.CreateSnapshot";
            public const string RevertToSnapshot = "VirtualMachine.State.RevertToSnapshot";
            public const string RemoveSnapshot = "VirtualMachine.State.RemoveSnapshot";
            public const string RenameSnapshot = "VirtualMachine.State.RenameSnapshot";
         }
      }
   }
}
