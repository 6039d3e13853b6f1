using System;
using VmomiSupport.Inventory;
using VirtualInfrastructure;
using VirtualInfrastructure.Events;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Utils;
using Vmomi;
using VmomiSupport.MetaTypes;

namespace VmomiSupport.Services
{
   /// <summary>
   /// Creates tickets on-demand. Used when this is not a clone based SecureSession
   /// and we need to build a new tickets for each  binding/negotiation with 
   /// SecureSessionManager
   /// </summary>
   internal class AuthenticationTicketSource : SimpleDataSource<string>
   {
      /// <summary>
      /// A timed-out ticket request is retried up to three times; the third timeout is thrown to
      /// the caller.
      /// </summary>
      private static readonly int NUMBER_OF_RETRIES = 3;

      private SessionManager _sessionManager;
      /// <summary>
      /// When asking for multiple tickets, this is necessary
      /// </summary>
      private String _serviceKey;

      internal AuthenticationTicketSource(SessionManager sessionMgr, String serviceKey)
      {
         _sessionManager = sessionMgr;
         _serviceKey = serviceKey;
      }

      public SessionManager SessionManager
      {
         get { return _sessionManager; }
      }

      public String ServiceKey
      {
         get { return _serviceKey; }
      }

      #region DataSource<string> Members

      public String Next()
      {
         String nextTicket = null;
         for (int i = 0; i < NUMBER_OF_RETRIES; i++)
         {
            try
            {
               // Only RequestTimedOut is retried; any other exception goes straight to the caller.
               nextTicket = SessionManager.AcquireSessionTicket(_serviceKey);
            }
            catch (RequestTimedOut)
            {
               if (i == NUMBER_OF_RETRIES - 1)
                  throw;

               continue;
            }

            // Leaves the loop after the first ticket is obtained.
            break;
         }
         return nextTicket;
      }
      #endregion
   }

   /// <summary>
   /// Hands out one given ticket once; every later Next returns null.
   /// </summary>
   public class CloneAuthenticationTicketSource : SimpleDataSource<String>
   {
      private String _sessionTicket;

      /// <param name="sessionTicket">all tickets after the first are nulled</param>
      public CloneAuthenticationTicketSource(String sessionTicket)
      {
         _sessionTicket = sessionTicket;
      }

      public String Next()
      {
         String ticket = _sessionTicket;
         // Cleared so the ticket can never be handed out twice.
         _sessionTicket = null;
         return ticket;
      }
   }
}
