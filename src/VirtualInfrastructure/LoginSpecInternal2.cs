using System.Security;

namespace VirtualInfrastructure
{
   internal interface LoginSpecInternal2 : LoginSpecInternal
   {
      /// <summary>
      /// Service class or full name of the server principal for a Negotiate login.
      /// </summary>
      [Optional] string SspiKerberosSPN { get; set; }

      /// <summary>
      /// Replaces the password with a copy of the given one.
      /// </summary>
      void SetPasswordSecure(SecureString password);
   }
}
