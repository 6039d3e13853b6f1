/*
 * Holds the outcome of a login: a completion status and an optional exception, both kept in plain
 * read-write fields.
 */
using System;

namespace VirtualInfrastructure
{
   public class LoginCompletedEventArgsImpl : LoginCompletedEventArgs
   {
      private LoginCompletionStatus _status;
      private Exception _error;

      public LoginCompletedEventArgsImpl()
      {
      }
      
      public LoginCompletionStatus CompletionStatus
      {
         get { return _status; }
         set { _status = value; }
      }
      
      public Exception Error
      {
         get { return _error; }
         set { _error = value; }
      }
   }
}
