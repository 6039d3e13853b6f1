/*
 * Builds the localized text shown when a web request fails, starting from a WebException.
 * ToLoginFailedString and ToRequestFailedString share one shape: the exception's Status selects a
 * resource string from the login or the request family. Most statuses then choose between a plain
 * variant and a host-name variant, depending on whether a host name was stored on the exception,
 * and the exception's own message is appended. A host name only appears if AddHostNameToException
 * was called on that exception before it reaches these methods. An optional UI culture, once set,
 * is applied to the calling thread at the start of each conversion.
 */
#region

using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VirtualInfrastructure.Utils;

#endregion

#pragma warning disable 1591
namespace VirtualInfrastructure.Localization
{
    public static class ExceptionLocalizer
    {
        /// <summary>
        /// Key under which the host name is kept in Exception.Data; AddHostNameToException writes
        /// it and GetHostNameFromException reads it.
        /// </summary>
        private static readonly String EXCEPTION_HOST_KEY = "HOST_KEY";

        /// <summary>
        /// Shared by all threads; while null, the conversions leave the thread's UI culture alone.
        /// </summary>
        private static CultureInfo _uiCultureInfo = null;
        /// <summary>
        /// Write-only; setting null turns off the culture override for later calls.
        /// </summary>
        public static CultureInfo UiCultureInfo
        {
            set { _uiCultureInfo = value; }
        }

        public static String ToLoginFailedString(WebException we)
        {
            // Runs before any resource string is read in the switch below.
            SetUICultureInfo();

            String errorMsg = "";
            switch (we.Status)
            {
                // ConnectFailure, SecureChannelFailure, RequestProhibitedByProxy and
                // RequestCanceled use a single string with no host variant; the other named
                // statuses go through InsertAnyHostNameIntoMessage.
                case WebExceptionStatus.ConnectFailure:
                    errorMsg = Strings.NetError_ConnectionError_ConnectFailure;
                    break;
                // KeepAliveFailure falls through and shares the ConnectionClosed text.
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_ConnectionError_ConnectionClosed,
                                                     Strings.NetError_ConnectionError_ConnectionClosed_Host);
                    break;
                case WebExceptionStatus.NameResolutionFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_ConnectionError_NameResolutionFailure,
                                                     Strings.NetError_ConnectionError_NameResolutionFailure_Host);
                    break;
                case WebExceptionStatus.ProtocolError:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_ConnectionError_ProtocolError,
                                                     Strings.NetError_ConnectionError_ProtocolError_Host);
                    break;
                case WebExceptionStatus.ReceiveFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_ConnectionError_ReceiveFailure,
                                                     Strings.NetError_ConnectionError_ReceiveFailure_Host);
                    break;
                case WebExceptionStatus.SendFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_ConnectionError_SendFailure,
                                                     Strings.NetError_ConnectionError_SendFailure_Host);
                    break;
                case WebExceptionStatus.ServerProtocolViolation:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_ConnectionError_ServerProtocolViolation,
                                                     Strings.NetError_ConnectionError_ServerProtocolViolation_Host);
                    break;
                case WebExceptionStatus.Timeout:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_ConnectionError_Timeout,
                                                     Strings.NetError_ConnectionError_Timeout_Host);
                    break;
                case WebExceptionStatus.SecureChannelFailure:
                    errorMsg = Strings.NetError_ConnectionError_SecureChannelFailure;
                    break;
                case WebExceptionStatus.TrustFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_ConnectionError_TrustFailure,
                                                     Strings.NetError_ConnectionError_TrustFailure_Host);
                    break;
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_ConnectionError_ProxyNameResolutionFailure,
                                                     Strings.NetError_ConnectionError_ProxyNameResolutionFailure_Host);
                    break;
                case WebExceptionStatus.RequestProhibitedByProxy:
                    errorMsg = Strings.NetError_ConnectionError_RequestProhibitedByProxy;
                    break;
                case WebExceptionStatus.RequestCanceled:
                    errorMsg = Strings.NetError_ConnectionError_RequestCanceled;
                    break;
                // Any status not listed, including Success, gets the generic default text.
                default:
                    errorMsg = Strings.NetError_ConnectionError_Default;
                    break;
            }

            // For example, a Timeout with host "hostA" stored and a non-blank Message becomes the
            // Timeout host text naming hostA, combined with that Message through
            // Error_Message_Format.
            return AddAnyExceptionMessage(errorMsg, we);
        }

        /// <summary>
        /// Same status mapping as ToLoginFailedString, but drawing on the RequestError strings;
        /// ConnectionError.ToConnectionError uses this one.
        /// </summary>
        public static String ToRequestFailedString(WebException we)
        {
            SetUICultureInfo();

            String errorMsg = "";
            switch (we.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                    errorMsg = Strings.NetError_RequestError_ConnectFailure;
                    break;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_RequestError_ConnectionClosed,
                                                     Strings.NetError_RequestError_ConnectionClosed_Host);
                    break;
                case WebExceptionStatus.NameResolutionFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_RequestError_NameResolutionFailure,
                                                     Strings.NetError_RequestError_NameResolutionFailure_Host);
                    break;
                case WebExceptionStatus.ProtocolError:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_RequestError_ProtocolError,
                                                     Strings.NetError_RequestError_ProtocolError_Host);
                    break;
                case WebExceptionStatus.ReceiveFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_RequestError_ReceiveFailure,
                                                     Strings.NetError_RequestError_ReceiveFailure_Host);
                    break;
                case WebExceptionStatus.SendFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_RequestError_SendFailure,
                                                     Strings.NetError_RequestError_SendFailure_Host);
                    break;
                case WebExceptionStatus.ServerProtocolViolation:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_RequestError_ServerProtocolViolation,
                                                     Strings.NetError_RequestError_ServerProtocolViolation_Host);
                    break;
                case WebExceptionStatus.Timeout:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_RequestError_Timeout,
                                                     Strings.NetError_RequestError_Timeout_Host);
                    break;
                case WebExceptionStatus.SecureChannelFailure:
                    errorMsg = Strings.NetError_RequestError_SecureChannelFailure;
                    break;
                case WebExceptionStatus.TrustFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_RequestError_TrustFailure,
                                                     Strings.NetError_RequestError_TrustFailure_Host);
                    break;
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    errorMsg = InsertAnyHostNameIntoMessage(we, Strings.NetError_RequestError_ProxyNameResolutionFailure,
                                                     Strings.NetError_RequestError_ProxyNameResolutionFailure_Host);
                    break;
                case WebExceptionStatus.RequestProhibitedByProxy:
                    errorMsg = Strings.NetError_RequestError_RequestProhibitedByProxy;
                    break;
                case WebExceptionStatus.RequestCanceled:
                    errorMsg = Strings.NetError_RequestError_RequestCanceled;
                    break;
                default:
                    errorMsg = Strings.NetError_RequestError_Default;
                    break;
            }

            return AddAnyExceptionMessage(errorMsg, we);
        }

        private static void SetUICultureInfo()
        {
            if (_uiCultureInfo != null)
            {
                // The assignment stays on the thread after the method returns, so it also affects
                // whatever that thread formats later.
                Thread.CurrentThread.CurrentUICulture = _uiCultureInfo;
            }
        }

        /// <summary>
        /// Combines the status text with we.Message: whichever side is null, empty or whitespace is
        /// dropped, and only when both remain is Error_Message_Format applied, with msg as {0} and
        /// the exception message as {1}.
        /// </summary>
        private static String AddAnyExceptionMessage(String msg, WebException we)
        {
            String otherMsg = String.Empty;
            if (we != null && !String.IsNullOrEmpty(we.Message) && we.Message.Trim().Length > 0)
            {
                otherMsg = we.Message;
            }
            // Normalizes a blank status text to empty so the checks below see one form.
            if (msg == null || msg.Trim().Length == 0)
            {
                msg = String.Empty;
            }

            // If both are blank, the result is String.Empty.
            if (String.IsNullOrEmpty(otherMsg))
            {
                return msg;
            }
            if (String.IsNullOrEmpty(msg))
            {
                return otherMsg;
            }
            return String.Format(Strings.Error_Message_Format, msg, otherMsg);
        }

        /// <summary>
        /// Looks the host up in we.Data, then defers to the three-string overload.
        /// </summary>
        private static String InsertAnyHostNameIntoMessage(Exception we, String noHostMsg, String hostMsg)
        {
            String hostName = GetHostNameFromException(we);
            return InsertAnyHostNameIntoMessage(hostName, noHostMsg, hostMsg);
        }

        /// <summary>
        /// With a non-empty host, hostMsg is formatted with it as {0}; otherwise noHostMsg is
        /// returned as is, unformatted. Host "hostA" turns a host string containing {0} into one
        /// naming hostA, while a null or empty host keeps the plain text.
        /// </summary>
        internal static String InsertAnyHostNameIntoMessage(String hostName, String noHostMsg, String hostMsg)
        {
            String msg = noHostMsg;
            // IsNullOrEmpty covers both the null from a missing Data entry and an explicitly empty
            // name.
            if (!String.IsNullOrEmpty(hostName))
            {
                msg = String.Format(hostMsg, hostName);
            }
            return msg;
        }

        /// <summary>
        /// Variant taking an error text: noHostMsg gets error as {0}, and hostMsg gets the host as
        /// {0} and error as {1}.
        /// </summary>
        internal static String InsertAnyHostNameIntoMessage(String hostName, String noHostMsg, String hostMsg, String error)
        {
	        try
	        {
		        // Chooses the format by whether a host is present; here noHostMsg is always
		        // formatted, unlike in the three-argument overload.
		        if (String.IsNullOrEmpty(hostName))
		        {
			        return String.Format(noHostMsg, error);
		        }
		        else
		        {
			        return String.Format(hostMsg, hostName, error);
		        }
	        }
	        catch (Exception e)
	        {
				// A format failure, such as a string whose placeholder goes beyond the arguments
				// given, is traced, and the method falls through to String.Empty.
				Log.Trace(e);
	        }

        	return String.Empty;
        }

        /// <summary>
        /// Returns null, not empty, when the Data entry is missing or is not a string; String.Empty
        /// comes back only for a null exception. Callers test with String.IsNullOrEmpty, which
        /// covers both.
        /// </summary>
        internal static String GetHostNameFromException(Exception ex)
        {
            if (ex != null)
            {
                return ex.Data[EXCEPTION_HOST_KEY] as String;
            }
            return String.Empty;
        }

        /// <summary>
        /// Null exceptions and null or empty names are ignored, so an existing entry is never
        /// cleared; a second call with a new name overwrites the first.
        /// </summary>
        internal static void AddHostNameToException(Exception ex, String hostName)
        {
            if (ex == null)
            {
                return;
            }
            if (String.IsNullOrEmpty(hostName))
            {
                return;
            }
            ex.Data[EXCEPTION_HOST_KEY] = hostName;
        }
    }
}
#pragma warning restore 1591
