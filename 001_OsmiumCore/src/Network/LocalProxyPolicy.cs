using System.Net;
using System.Net.Http;

namespace Osmium.Core.Network;

/// <summary>Delegates to the system proxy; while Bypass is true every destination is treated as bypassed.</summary>
public sealed class LocalProxyPolicy : IWebProxy
{
    public static readonly LocalProxyPolicy Instance = new();

    /// <summary>
    /// Starts true, so all traffic goes direct until cleared. Being static, a change applies to
    /// every user of Instance.
    /// </summary>
    public static volatile bool Bypass = true;

    public ICredentials? Credentials
    {
        get => HttpClient.DefaultProxy.Credentials;
        set => HttpClient.DefaultProxy.Credentials = value;
    }

    public Uri? GetProxy(Uri destination) => HttpClient.DefaultProxy.GetProxy(destination);

    /// <summary>
    /// While Bypass is true the system proxy is never consulted. GetProxy ignores the flag.
    /// </summary>
    public bool IsBypassed(Uri host) => Bypass || HttpClient.DefaultProxy.IsBypassed(host);
}
