/*
 * Decides whether certificate errors are ignored: the stored flag, true by default, applies only
 * when the service inventory is a single host, and otherwise the answer is false whatever was set.
 */
using VmomiSupport;
using VmomiSupport.Certificate;

namespace VmomiSupport.Certificate
{
   public class SSLSettingsImpl : SSLSettings
   {
      VcService _service;
      bool _ignoreCertificates = true;

      public SSLSettingsImpl(VcService service)
      {
         _service = service;
      }
      public bool IgnoreCertificates 
      {
         get
         {
            if (_service.Inventory.IsSingleHost)
               return _ignoreCertificates;
            return false; 
         }
         set { _ignoreCertificates = value; }
      }
   }
}
