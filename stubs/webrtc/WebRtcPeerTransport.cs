// Stand-in for the project's WebRtcPeerTransport, which carries a session's video and audio
// transports over WebRTC data channels built with SIPSorcery (SIPSorcery.Net). SIPSorcery is not
// served here, so this class has no WebRTC stack: it holds the members P2PCoordinator calls and
// every negotiation step reports failure, so the host rejects a WebRTC-only controller with
// TRANSPORT_ERROR and classic controllers take the direct or relay routes.
using Osmium.Core.Services;

namespace Osmium.Core.Network;

public sealed class WebRtcPeerTransport : IDisposable
{
    private readonly string _sessionId;
    private readonly LoggingService _log;

    public WebRtcPeerTransport(IntPtr transport, IntPtr audioTransport, SignalingClient signaling, string sessionId, LoggingService log)
    {
        _sessionId = sessionId;
        _log = log;
    }

    public string EndpointLabel => "WebRTC (unavailable)";

    public bool InitializePeerConnection(string stunHost, ushort stunPort, byte[] sessionToken, byte[] audioSessionToken)
    {
        _log.Warn($"WebRTC is not available in this build (session {_sessionId}, stun {stunHost}:{stunPort})");
        return false;
    }

    public void AddRemoteIceCandidate(string candidate, string? sdpMid, int sdpMLineIndex) { }

    public Task<string?> HandleRemoteOfferAndCreateAnswerAsync(string offerSdp) => Task.FromResult<string?>(null);

    public Task<bool> WaitForChannelsReadyAsync(int timeoutMs, CancellationToken ct) => Task.FromResult(false);

    public void Dispose() { }
}
