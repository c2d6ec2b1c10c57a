using System.Net.Sockets;
using Osmium.Core.Services;

namespace Osmium.Core.Network;

/// <summary>
/// The host's UDP relay fallback: the UDP socket the native transport is handed once the relay is
/// bound. No relay UDP endpoint is ever set (OsmiumClientConfig.HostRelayUdpHost stays empty) and
/// no relay protocol for it is known here, so binding reports failure and the host goes on with
/// its other routes.
/// </summary>
public sealed class InternetRelay : IDisposable
{
    public InternetRelay(LoggingService log)
    {
    }

    public Socket UdpSocket { get; } = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    public string TargetUdpAddr { get; } = string.Empty;
    public ushort TargetUdpPort { get; }

    public Task<bool> BindPeerAndReadyAsync(string host, ushort port, string sessionId, string peerDeviceId) =>
        Task.FromResult(false);

    public void Dispose() => UdpSocket.Dispose();
}
