using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Osmium.Core.Services;

namespace Osmium.Core.Network;

/// <summary>
/// The host's UDP relay fallback for a wireless extended display: a UDP socket bound to the relay
/// endpoint for one session and peer, handed to the native transport once the relay answers.
/// </summary>
public sealed class InternetRelay : IDisposable
{
    private readonly LoggingService _log;

    public InternetRelay(LoggingService log) => _log = log;

    public Socket UdpSocket { get; } = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    public string TargetUdpAddr { get; private set; } = string.Empty;
    public ushort TargetUdpPort { get; private set; }

    /// <summary>
    /// Sends a bind request naming the session and peer to the relay and waits up to 5 s for its
    /// answer. False when no relay endpoint is configured, it cannot be resolved or it does not
    /// answer.
    /// </summary>
    public async Task<bool> BindPeerAndReadyAsync(string host, ushort port, string sessionId, string peerDeviceId)
    {
        if (string.IsNullOrWhiteSpace(host) || port == 0)
            return false;
        try
        {
            var address = (await Dns.GetHostAddressesAsync(host)).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            var target = new IPEndPoint(address, port);
            UdpSocket.Bind(new IPEndPoint(IPAddress.Any, 0));
            var bind = JsonSerializer.SerializeToUtf8Bytes(new { type = "relay_bind", sessionId, peerDeviceId });
            await UdpSocket.SendToAsync(bind, SocketFlags.None, target);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var reply = await UdpSocket.ReceiveFromAsync(new byte[1500], SocketFlags.None, target, timeout.Token);
            TargetUdpAddr = address.ToString();
            TargetUdpPort = port;
            return reply.ReceivedBytes > 0;
        }
        catch (Exception ex)
        {
            _log.Warn($"InternetRelay bind to {host}:{port} failed: {ex.Message}");
            return false;
        }
    }

    public void Dispose() => UdpSocket.Dispose();
}
