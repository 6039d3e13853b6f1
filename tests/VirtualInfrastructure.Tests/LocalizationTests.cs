/*
 * Tests the exception localizer and the catalog parser without a server: a host name attached to a
 * WebException, a status whose login message leaves the host out, and parsing of quoted values.
 */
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
         // Attaches the host name to the exception, so that later messages built from it can
         // include the host.
         ExceptionLocalizer.AddHostNameToException(web, "vc01.lab");
         // The WebException is wrapped in a ConnectionError, and ToLoginError must still reach it
         // for its host and text.
         LoginError error = LoginError.ToLoginError(new ConnectionError("wrapped", web));

         Assert.Contains("vc01.lab", error.Message);
         // The message ends with the WebException's own text.
         Assert.EndsWith("The operation has timed out", error.Message);
      }

      [Fact]
      public void StatusesThatNeverNameTheHostLeaveItOut()
      {
         var web = new WebException("refused", WebExceptionStatus.ConnectFailure);
         ExceptionLocalizer.AddHostNameToException(web, "vc01.lab");

         string message = ExceptionLocalizer.ToLoginFailedString(web);
         Assert.DoesNotContain("vc01.lab", message);
         // For the same exception, the login-failed text differs from the request-failed text.
         Assert.NotEqual(ExceptionLocalizer.ToRequestFailedString(web), message);
      }

      [Fact]
      public void CatalogFileLoadsPastAValueOfOneQuote()
      {
         string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".vmsg");
         // The value of "quote" is a lone double quote; "padded" keeps the spaces inside its
         // quotes.
         System.IO.File.WriteAllLines(file, new[] { "signature = sIgNaTuRe", "quote = \"", "padded = \" a \"" });
         try {
            var catalog = CatalogFileParser.LoadFile(file);
            Assert.Equal("\"", catalog["quote"].Value);
            Assert.Equal(" a ", catalog["padded"].Value);
         } finally {
            // The temporary file is deleted in finally, even when an assertion fails.
            System.IO.File.Delete(file);
         }
      }
   }
}
