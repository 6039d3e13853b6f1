using System;
using System.Net;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Localization;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   public class LocalizationTests
   {
      [Fact]
      public void LoginErrorFromWebExceptionNamesTheHost()
      {
         var web = new WebException("The operation has timed out", WebExceptionStatus.Timeout);
         ExceptionLocalizer.AddHostNameToException(web, "vc01.lab");
         LoginError error = LoginError.ToLoginError(new ConnectionError("wrapped", web));

         Assert.Contains("vc01.lab", error.Message);
         Assert.EndsWith("The operation has timed out", error.Message);
      }

      [Fact]
      public void StatusesThatNeverNameTheHostLeaveItOut()
      {
         var web = new WebException("refused", WebExceptionStatus.ConnectFailure);
         ExceptionLocalizer.AddHostNameToException(web, "vc01.lab");

         string message = ExceptionLocalizer.ToLoginFailedString(web);
         Assert.DoesNotContain("vc01.lab", message);
         Assert.NotEqual(ExceptionLocalizer.ToRequestFailedString(web), message);
      }
   }
}
