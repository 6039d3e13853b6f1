/*
 * Holds one read-write switch telling whether server certificates are ignored.
 */
namespace VmomiSupport.Certificate
{
   public interface SSLSettings
   {
      bool IgnoreCertificates { get; set; }
   }
}
