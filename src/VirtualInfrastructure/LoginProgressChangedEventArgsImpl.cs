/*
 * Carries the text shown for one login progress step, kept in a plain read-write field.
 */
namespace VirtualInfrastructure
{
   public class LoginProgressChangedEventArgsImpl :
      LoginProgressChangedEventArgs
   {
      string _progressText;
      
      public LoginProgressChangedEventArgsImpl()
      {
      }
      
      public string ProgressText
      {
         get { return _progressText; }
         set { _progressText = value; }
      }
   }
   
}
