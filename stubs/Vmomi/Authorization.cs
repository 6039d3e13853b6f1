// Stands in for the generated server-API bindings: the authorization manager and its roles (Vmomi.AuthorizationManager). Written from the callers in src/.
using System;
using VirtualInfrastructure;
using VirtualInfrastructure.Utils;

namespace Vmomi
{
   public class AuthorizationManager : ManagedObject
   {
      /// <summary>
      /// A named set of privileges that permissions grant on entities.
      /// </summary>
      public class Role : DataObject
      {
         [FilteredAs("roleId")] public int RoleId { get; set; }
         [FilteredAs("system")] public bool System { get; set; }
         [FilteredAs("name")] public string Name { get; set; }
         [FilteredAs("info")] public Description Info { get; set; }
         [FilteredAs("privilege"), Optional] public StringArray Privilege { get; set; } = new StringArray();
      }

      public class RoleArray : ArrayObject<Role> { public RoleArray() { } public RoleArray(int capacity) : base(capacity) { } }

      /// <summary>
      /// Only roleList is exposed; the server API's manager also carries the privilege list and the
      /// role and permission methods.
      /// </summary>
      [PropertyAccessor("roleList")]
      public RoleArray GetRoleList()
      {
         return (RoleArray)InvokePropertyGet(VmomiSupport.MetaTypes.Vmomi.AuthorizationManager.PropertyPath.RoleList);
      }
   }

   public class AuthorizationManagerArray : ArrayObject<AuthorizationManager> { public AuthorizationManagerArray() { } public AuthorizationManagerArray(int capacity) : base(capacity) { } }
}

namespace VmomiSupport.MetaTypes.Vmomi
{
   public class AuthorizationManager
   {
      public class PropertyPath
      {
         public static readonly ArrayPath RoleList = new ArrayPath(typeof(global::Vmomi.AuthorizationManager), "roleList");
      }
   }
}

namespace VmomiSupport.NamemapSetters
{
   using VirtualInfrastructure.Utils;

   public static class AuthorizationTypes
   {
      public static void PopulateCsToVmodlMaps(String2String types, String2String methods, String2StringArray enums)
      {
         types["Vmomi.AuthorizationManager"] = "AuthorizationManager";
         types["Vmomi.AuthorizationManager+Role"] = "AuthorizationRole";
      }
   }
}
