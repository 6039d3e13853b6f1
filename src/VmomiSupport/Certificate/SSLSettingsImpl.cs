using VmomiSupport;
using VmomiSupport.Certificate;

namespace VmomiSupport.Certificate
{
   public class SSLSettingsImpl : SSLSettings
   {
      VcService _service;

      public SSLSettingsImpl(VcService service)
      {
         _service = service;
      }
      public bool IgnoreCertificates 
      {
         get
         {
            if (_service.Inventory.IsSingleHost)
               return true;
            return false; 
         }
         set {}
      }
   }
}
