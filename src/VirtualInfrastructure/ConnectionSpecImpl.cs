/*
 * Holds the proxy, URL and cookie for a connection as a serializable set of properties; the copy
 * constructor takes those three values from any ConnectionSpec, sharing the same object
 * references.
 */
using System;
using System.Net;

using VirtualInfrastructure.Utils;
using VpxClient.SSPI;


namespace VirtualInfrastructure
{
  [Serializable]
  internal class ConnectionSpecImpl : ConnectionSpec
  {
    public ConnectionSpecImpl()
    {
    }

    public ConnectionSpecImpl(ConnectionSpec cnxSpec)
    {
      _proxy = cnxSpec.Proxy;
      _url = cnxSpec.Url;
      _cookie = cnxSpec.Cookie;
    }

    private IWebProxy _proxy;

    public IWebProxy Proxy
    {
      get { return _proxy; }
      set { _proxy = value; }
    }

    private Uri _url;

    public Uri Url
    {
      get { return _url; }
      set { _url = value; }
    }

    private Cookie _cookie;
    public Cookie Cookie
    {
      get { return _cookie; }
      set { _cookie = value; }
    }
  }
}
