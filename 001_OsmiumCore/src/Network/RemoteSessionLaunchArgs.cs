/*
 * Gathers what opening a remote session window takes: a native transport handle, session and
 * target identifiers, route and endpoint, signaling server details, initial client config and
 * optional callbacks.
 */
using Osmium.Core.Interop;

namespace Osmium.Core.Network;

/// <summary>Parameters for opening a remote session window.</summary>
public sealed class RemoteSessionLaunchArgs
{
    public required nint Transport { get; init; }
    public required string SessionId { get; init; }
    public required string TargetDeviceId { get; init; }
    public string TargetDeviceName { get; init; } = string.Empty;
    public required string HostName { get; init; }
    public required int TransportRoute { get; init; }
    public required string ActiveEndpoint { get; init; }
    /// <summary>
    /// Relay details are passed as delegates, so they are read when the delegate is invoked, not
    /// when these arguments are built. Either delegate may be null.
    /// </summary>
    public Func<RelayConnectionInfo>? GetVideoRelayInfo { get; init; }
    public Func<RelayConnectionInfo>? GetAudioRelayInfo { get; init; }
    public required string SignalingServerUrl { get; init; }
    public required string SignalingServerHost { get; init; }
    public required string SignalingServerIp { get; init; }
    public required OsmiumClientConfig InitialConfig { get; init; }
    public bool KcpEnabled { get; init; }
    public bool ChatSupported { get; init; }
    /// <summary>
    /// Optional callback that receives a native handle. It may be null.
    /// </summary>
    public Action<nint>? OnClientHandleReady { get; init; }
}
