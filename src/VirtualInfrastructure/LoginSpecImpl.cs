/*
 * Extends a connection spec with login data: user name, locale, a synchronization context, a
 * ticket source and SSPI settings, with the password held only in a read-only SecureString.
 * Setting Password, or passing a SecureString, disposes the previous secure copy and replaces it.
 * Reading Password converts it back to a plain string through an unmanaged BSTR that is zeroed
 * afterwards. The password and the sync context are marked NonSerialized, so a deserialized copy
 * has neither. Turning passthrough authentication on or off also sets or clears the SSPI package
 * and SPN.
 */
using System;
using System.Runtime.InteropServices;

using System.Security;
using VirtualInfrastructure.Utils;
using VmomiSupport.Services;
using VpxClient.SSPI;


namespace VirtualInfrastructure
{
  [Serializable]
  internal class LoginSpecImpl : ConnectionSpecImpl,
                                 LoginSpecInternal2
  {
    public LoginSpecImpl()
    {
    }

    public LoginSpecImpl(ConnectionSpec cnxSpec)
      : base(cnxSpec)
    {
    }

    public LoginSpecImpl(LoginSpec loginSpec)
      : base(loginSpec)
    {
      this._userName = loginSpec.UserName;
      // Goes through EncryptPassword, so this spec owns its own SecureString built from the
      // source's plain password.
      EncryptPassword(loginSpec.Password);
      this._locale = loginSpec.Locale;
      this._syncContext = loginSpec.SyncContext;
    }

    public LoginSpecImpl(LoginSpecInternal2 loginSpec)
      : this((LoginSpec)loginSpec)
    {
      this._authenticationTicketSource =
         loginSpec.AuthenticationTicketSource;
      this._sspiCredentialType = loginSpec.SspiCredentialType;
      this._sspiKerberosSPN = loginSpec.SspiKerberosSPN;
    }

    private String _userName;

    public String UserName
    {
      get { return _userName; }
      set { _userName = value; }
    }

    public String Password
    {
      // Each read builds a new managed string from the secure copy; null when no password is set.
      get { return DecryptPassword(); }
      set { EncryptPassword(value); }
    }

    [NonSerialized]
    private SecureString _securePassword;

    /// <summary>
    /// This is an extension over the regular loginSpec. Can be used
    /// to replace the password with a SecureString object.
    /// </summary>
    /// <param name="password"></param>
    public void SetPasswordSecure(SecureString password)
    {
      ReplacePassword(password);
    }

    private String _locale;

    public String Locale
    {
      get { return _locale; }
      set { _locale = value; }
    }

    private bool _usePassthroughAuth;

    public bool UsePassthroughAuth
    {
      get { return _usePassthroughAuth; }
      set
      {
        // Reassigning the same value is a no-op, so setting true again keeps any explicit SSPI
        // package and SPN.
        if (_usePassthroughAuth == value)
          return;

        _usePassthroughAuth = value;
        // Enabling picks Kerberos with no SPN only if no package was set; disabling always clears
        // both, so re-enabling later falls back to Kerberos.
        if (_usePassthroughAuth)
        {
          // if NO credential inforamtion was provided,
          // use Kerberos
          if (_sspiCredentialType == null)
          {
            _sspiCredentialType = Credential.Package.Kerberos;
            _sspiKerberosSPN = null;
          }
        }
        else
        {
          // Not use passthru auth
          // if Credential information is not provided
          // it'll be clear
          _sspiCredentialType = null;
          _sspiKerberosSPN = null;
        }
      }
    }

    [NonSerialized]
    private System.Threading.SynchronizationContext _syncContext;

    [Optional]
    public System.Threading.SynchronizationContext SyncContext
    {
      get { return _syncContext; }
      set { _syncContext = value; }
    }

    private SimpleDataSource<String> _authenticationTicketSource;

    [Optional]
    public SimpleDataSource<String> AuthenticationTicketSource
    {
      get { return _authenticationTicketSource; }
      set { _authenticationTicketSource = value; }
    }

    private Credential.Package? _sspiCredentialType;

    [Optional]
    public Credential.Package? SspiCredentialType
    {
      get { return _sspiCredentialType; }
      set { _sspiCredentialType = value; }
    }

    private String _sspiKerberosSPN;

    [Optional]
    public String SspiKerberosSPN
    {
      get { return _sspiKerberosSPN; }
      set { _sspiKerberosSPN = value; }
    }

    private void ReplacePassword(SecureString password)
    {
      if (this._securePassword != null)
      {
        _securePassword.Dispose();
        _securePassword = null;
      }

      if (password != null)
      {
        // Stores a read-only copy, so later changes to or disposal of the caller's SecureString do
        // not affect this spec; a null argument just clears the password.
        this._securePassword = password.Copy();
        _securePassword.MakeReadOnly();
      }
    }

    private void EncryptPassword(String password)
    {
      if (this._securePassword != null)
      {
        _securePassword.Dispose();
        _securePassword = null;
      }

      if (password == null)
        return;

      // Builds the secure copy one character at a time and then locks it with MakeReadOnly; an
      // empty string gives an empty, non-null SecureString.
      _securePassword = new SecureString();
      for (int i = 0; i < password.Length; i++)
      {
        this._securePassword.AppendChar(password[i]);
      }
      this._securePassword.MakeReadOnly();
    }

    private String DecryptPassword()
    {
      if (_securePassword == null)
        return null;

      // The BSTR holds the plain text in unmanaged memory; the finally block zeroes and frees it
      // even when conversion fails, and in that case an empty string is returned after logging.
      IntPtr bstr =
         Marshal.SecureStringToBSTR(this._securePassword);

      try
      {
        return Marshal.PtrToStringBSTR(bstr);
      }
      catch (Exception e)
      {
        Log.Trace(e);
        return String.Empty;
      }
      finally
      {
        Marshal.ZeroFreeBSTR(bstr);
      }
   }
  }
}
