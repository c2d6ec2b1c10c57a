namespace Osmium.Core.Network;

/// <summary>
/// Route ids as the native transport reports them (Osmium_GetRouteId, Osmium_ConnectPeerP2P):
/// 1 and 2 are direct paths, 3 is WebRTC and 4 is the cloud relay.
/// </summary>
public static class TransportRoutes
{
    public const int Direct = 1;
    public const int CloudRelay = 4;
}
