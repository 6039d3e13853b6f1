/*
 * Holds the settings that describe a client. It can be filled through setters or copied from
 * another ClientSpec, and it is exposed through both the writable and the read-only interface. Two
 * getters never return null: Log falls back to Logger.Unknown, and CommandLineOptions creates an
 * empty CommandLine on first read.
 */
using VirtualInfrastructure.Soap;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure
{
   internal class ClientSpecImpl : ClientSpec, ReadonlyClientSpec
   {
      #region Private Fields And Properties

      private string _informalServerName;
      private string _productName;
      private string _versionNumber;
      private ISoapServiceInfo _soapServiceInfo;
      private CommandLine _commandLineOptions;
      private Logger _log;

      #endregion


      public ClientSpecImpl()
      {
      }

      /// <summary>
      /// Copies field by field through the source's getters, so the source's fallbacks are copied
      /// too: a source with no log gives this instance Logger.Unknown, and its CommandLineOptions
      /// getter may create a CommandLine for the source that both specs then share.
      /// </summary>
      public ClientSpecImpl(ClientSpec spec)
      {
         _productName = spec.ProductName;
         _versionNumber = spec.VersionNumber;
         _soapServiceInfo = spec.SoapServiceInfo;
         _commandLineOptions = spec.CommandLineOptions;
         _informalServerName = spec.InformalServerName;
         _log = spec.Log;
      }

      #region ClientSpec Members

      public Logger Log 
      {
         // The null field is kept, and the fallback is returned on every read, so clearing Log
         // with null brings back Logger.Unknown.
         get { return _log == null ? Logger.Unknown : _log; }
         set { _log = value; }
      }

      public string ProductName
      {
         get { return _productName; }
         set { _productName = value; }
      }

      public string VersionNumber
      {
         get { return _versionNumber; }
         set { _versionNumber = value; }
      }

      public string InformalServerName
      {
         get { return _informalServerName; }
         set { _informalServerName = value; }
      }

      public ISoapServiceInfo SoapServiceInfo
      {
         get { return _soapServiceInfo; }
         set { _soapServiceInfo = value; }
      }

      public CommandLine CommandLineOptions
      {
         get 
         {
            // Lazily creates and stores an empty CommandLine, so later reads return the same
            // instance. Assigning null resets it, and the next read creates a new one.
            if(_commandLineOptions == null)
               _commandLineOptions = new CommandLine();
            return _commandLineOptions;
         }
         set { _commandLineOptions = value; }
      }

      #endregion
   }
}
