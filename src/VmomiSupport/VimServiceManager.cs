using System.Collections.Generic;

namespace VmomiSupport
{
   /// <summary>
   /// The services that logged in, unless made private (ServiceManager.NewPrivateVcService).
   /// </summary>
   public static class VimServiceManager
   {
      public static readonly List<Service> Services = new List<Service>();
   }
}
