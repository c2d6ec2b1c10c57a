/*
 * Defines the immutable payloads (init-only properties) that the network layer raises as events.
 * They cover the connect handshake (incoming connect, challenge, auth, verification, rejection),
 * WebRTC SDP and ICE exchange, bridge setup with candidate lists and relay fallback, chat
 * signalling, quick-launch requests, extended-display invites and power or wake-on-LAN commands.
 * Members marked required must be set in the object initializer or the code does not compile;
 * every other member keeps the default shown when it is omitted. The types share no state. Two
 * small types are embedded in others: ExtendedDisplaySpec in the connect and invite-reply
 * payloads, and RelayNodeInfo in the relay fallback payload.
 */
using System;
using System.Collections.Generic;

namespace Osmium.Core.Network;

/// <summary>
/// Five members are required: SessionId, ClientDeviceId, ClientName, ClientPublicKeyBase64 and
/// CandidatesJson. The remaining strings have mixed defaults.
/// </summary>
public sealed class IncomingConnectEventArgs : EventArgs
{
    public bool EncryptionRequired { get; init; }
    public bool RelayOnly { get; init; }
    public required string SessionId { get; init; }
    public required string ClientDeviceId { get; init; }
    public required string ClientName { get; init; }
    /// <summary>
    /// The controller and host name strings and SameAccountAuthSecret have no initializer, so they
    /// stay null when omitted, even though they are typed as non-nullable.
    /// </summary>
    public string ControllerUserId { get; init; }
    public string ControllerUserName { get; init; }
    public string ControllerDeviceName { get; init; }
    public string HostDisplayName { get; init; }
    public required string ClientPublicKeyBase64 { get; init; }
    public bool SameAccountVerified { get; init; }
    public string SameAccountAuthSecret { get; init; }
    public bool ViewOnlyRequested { get; init; }
    public bool WebRtcRequested { get; init; }
    /// <summary>
    /// ObservedClientIp defaults to an empty string rather than null.
    /// </summary>
    public string ObservedClientIp { get; init; } = string.Empty;
    public bool ExtendedDisplay { get; init; }
    /// <summary>
    /// This spec is null unless it is set. It is independent of the ExtendedDisplay flag above, and
    /// nothing here keeps the two consistent.
    /// </summary>
    public ExtendedDisplaySpec? ExtendedDisplaySpec { get; init; }
    public required string CandidatesJson { get; init; }
    public ushort StunPort { get; init; }
    /// <summary>
    /// Because this defaults to true, an initializer that never mentions it leaves encryption
    /// enabled. EncryptionRequired, by contrast, defaults to false.
    /// </summary>
    public bool EnableEncryption { get; init; } = true;
    public string StunHost { get; init; } = string.Empty;
}

/// <summary>Client → host desktop preferences for the auto-created Osmium virtual display.</summary>
public sealed class ExtendedDisplaySpec
{
    /// <summary>
    /// An omitted size yields 1920x1080 at the 60 Hz default refresh rate.
    /// </summary>
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    /// <summary>Requested refresh rate in Hz.</summary>
    public int RefreshRate { get; init; } = 60;
    /// <summary>
    /// Physical dimensions default to 0 when the client does not supply them.
    /// </summary>
    public int PhysicalWidthMm { get; init; }
    public int PhysicalHeightMm { get; init; }
    public string InviteId { get; init; } = string.Empty;
}

/// <summary>
/// Only InviteId and TargetDeviceId are required. Code, Reason and the device name fall back to
/// empty strings, and DisplaySpec falls back to null.
/// </summary>
public sealed class ExtendedDisplayInviteReplyEventArgs : EventArgs
{
    public required string InviteId { get; init; }
    public required string TargetDeviceId { get; init; }
    public string TargetDeviceName { get; init; } = string.Empty;
    public bool Accepted { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public ExtendedDisplaySpec? DisplaySpec { get; init; }
}

/// <summary>
/// Here StunPort is required, whereas the incoming-connect payload lets it default to 0. As there,
/// EnableEncryption defaults to true.
/// </summary>
public sealed class ConnectChallengeEventArgs : EventArgs
{
    public bool EncryptionRequired { get; init; }
    public bool RelayOnly { get; init; }
    public required string SessionId { get; init; }
    public required string HostDeviceId { get; init; }
    public required string HostName { get; init; }
    public string ControllerUserName { get; init; }
    public required string HostPublicKeyBase64 { get; init; }
    public required string HostChallengeNonceBase64 { get; init; }
    public string SameAccountAuthSecret { get; init; }
    /// <summary>
    /// ushort limits the port to the range 0 to 65535.
    /// </summary>
    public required ushort StunPort { get; init; }
    public bool EnableEncryption { get; init; } = true;
    public string StunHost { get; init; } = string.Empty;
}

/// <summary>
/// All three members are required strings, so a payload cannot be built without a session, device
/// and auth tag.
/// </summary>
public sealed class ConnectAuthEventArgs : EventArgs
{
    public required string SessionId { get; init; }
    public required string ClientDeviceId { get; init; }
    public required string AuthTagBase64 { get; init; }
}

public sealed class ConnectAuthVerifiedEventArgs : EventArgs
{
    public required string SessionId { get; init; }
    public required string HostDeviceId { get; init; }
    public bool WebRtc { get; init; }
    public ushort StunPort { get; init; }
    public string StunHost { get; init; } = string.Empty;
}

public sealed class WebRtcSdpEventArgs : EventArgs
{
    public required string SessionId { get; init; }
    public string FromDeviceId { get; init; } = string.Empty;
    public required string Sdp { get; init; }
}

/// <summary>
/// SdpMid is the only nullable string here. SdpMLineIndex defaults to 0 when not given.
/// </summary>
public sealed class WebRtcIceEventArgs : EventArgs
{
    public required string SessionId { get; init; }
    public string FromDeviceId { get; init; } = string.Empty;
    public required string Candidate { get; init; }
    public string? SdpMid { get; init; }
    public int SdpMLineIndex { get; init; }
}

/// <summary>
/// SessionId, PeerDeviceId, CandidatesJson and StunPort are required. The audio and relay fields
/// fall back to the defaults below.
/// </summary>
public sealed class BridgeReadyEventArgs : EventArgs
{
    public required string SessionId { get; init; }
    public required string PeerDeviceId { get; init; }
    public required string CandidatesJson { get; init; }
    /// <summary>
    /// Defaults to "[]", an empty JSON array, so parsing an omitted value gives an empty list
    /// instead of failing on an empty string.
    /// </summary>
    public string AudioCandidatesJson { get; init; } = "[]";
    public required ushort StunPort { get; init; }
    public string StunHost { get; init; } = string.Empty;
    public bool KcpEnabled { get; init; }
    public string RelayToken { get; init; } = string.Empty;
    /// <summary>
    /// The relay paths default to "/relay" for video and "/relay-audio" for audio, while their
    /// tokens default to empty.
    /// </summary>
    public string RelayPath { get; init; } = "/relay";
    public string AudioRelayToken { get; init; } = string.Empty;
    public string AudioRelayPath { get; init; } = "/relay-audio";
    public bool SamePublicNetwork { get; init; }
    public bool ChatSupported { get; init; }
    /// <summary>
    /// A value of 0 is used when no punch delay is supplied.
    /// </summary>
    public int PunchDelayMs { get; init; }
    /// <summary>The controller's round-trip time as the server measured it; 0 when not reported.</summary>
    public int ViewerRttMs { get; init; }
}

/// <summary>
/// Only SessionId and Action are required. CandidatesJson uses the same "[]" default as the bridge
/// payload.
/// </summary>
public sealed class ChatSignalEventArgs : EventArgs
{
    public required string SessionId { get; init; }
    public required string Action { get; init; }
    public string FromDeviceId { get; init; } = string.Empty;
    public string FromRole { get; init; } = string.Empty;
    public string CandidatesJson { get; init; } = "[]";
    public ushort StunPort { get; init; }
    public string StunHost { get; init; } = string.Empty;
    public bool SamePublicNetwork { get; init; }
    public int PunchDelayMs { get; init; }
    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// None of the quick-launch payloads have required members, and every string defaults to empty. The
/// browse and validate payloads have identical shapes.
/// </summary>
public sealed class QuickLaunchBrowseRequestEventArgs : EventArgs
{
    public string RequestId { get; init; } = string.Empty;
    public string RequesterDeviceId { get; init; } = string.Empty;
    public string RequesterUserId { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
}

public sealed class QuickLaunchValidateRequestEventArgs : EventArgs
{
    public string RequestId { get; init; } = string.Empty;
    public string RequesterDeviceId { get; init; } = string.Empty;
    public string RequesterUserId { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
}

/// <summary>
/// Instead of a Path, the start request carries an AppId, ExePath and AppName.
/// </summary>
public sealed class QuickLaunchStartRequestEventArgs : EventArgs
{
    public string RequestId { get; init; } = string.Empty;
    public string RequesterDeviceId { get; init; } = string.Empty;
    public string RequesterUserId { get; init; } = string.Empty;
    public string AppId { get; init; } = string.Empty;
    public string ExePath { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
}

/// <summary>
/// A positional record, so two instances compare equal when all four values match. Being internal,
/// it is not visible outside the assembly.
/// </summary>
internal sealed record RelayQueueStatus(string SessionId, string Channel, int Position, int Total);

/// <summary>
/// Also an internal positional record with value equality. It holds three descriptive strings for a
/// relay node.
/// </summary>
internal sealed record RelayNodeInfo(string Label, string Location, string Isp);

public sealed class RelayFallbackEventArgs : EventArgs
{
    /// <summary>
    /// True when the relay path is no longer available.
    /// </summary>
    public bool Unavailable { get; init; }
    public required string SessionId { get; init; }
    public string RouteId { get; init; } = string.Empty;
    /// <summary>
    /// Channel defaults to "video" when omitted. The relay path and token defaults match those in
    /// the bridge payload.
    /// </summary>
    public string Channel { get; init; } = "video";
    public string RelayToken { get; init; } = string.Empty;
    public string RelayPath { get; init; } = "/relay";
    public string AudioRelayToken { get; init; } = string.Empty;
    public string AudioRelayPath { get; init; } = "/relay-audio";
    public string FromDeviceId { get; init; } = string.Empty;
    /// <summary>
    /// Node is internal, so only code in this assembly can read or set it. It is null when not
    /// provided.
    /// </summary>
    internal RelayNodeInfo? Node { get; init; }
}

/// <summary>
/// Raised once the transport has completed its peer-level handshake.
/// </summary>
public sealed class SessionEstablishedEventArgs : EventArgs
{
    /// <summary>
    /// The only required member is SessionId. Both device ids default to empty, and StartedAtUnixMs
    /// defaults to 0.
    /// </summary>
    public required string SessionId { get; init; }

    /// <summary>The other party's device id, populated on the host side. Empty on client side.</summary>
    public string ClientDeviceId { get; init; } = string.Empty;

    /// <summary>The host's device id, populated on the client side. Empty on host side.</summary>
    public string HostDeviceId { get; init; } = string.Empty;

    /// <summary>Unix milliseconds at which the session finished its handshake.</summary>
    public long StartedAtUnixMs { get; init; }
}

/// <summary>
/// SessionId, Code and Reason are required. Challenge is null when not provided.
/// </summary>
public sealed class ConnectRejectEventArgs : EventArgs
{
    public required string SessionId { get; init; }
    public required string Code { get; init; }
    public required string Reason { get; init; }
    /// <summary>0 ⇒ no cooldown active.</summary>
    public int CooldownMs { get; init; }
    /// <summary>
    /// When present, the peer's ownership-claim state.
    /// </summary>
    public Osmium.Core.Models.AccountChallengeInfo? Challenge { get; init; }
}

/// <summary>
/// DelaySeconds defaults to 3 when omitted, and IssuedAtUnixMs defaults to 0.
/// </summary>
public sealed class PowerCommandEventArgs : EventArgs
{
    public string CommandId { get; init; } = string.Empty;
    public string Action { get; init; } = string.Empty;
    public string TargetDeviceId { get; init; } = string.Empty;
    public string RequesterUserId { get; init; } = string.Empty;
    public string RequesterDeviceId { get; init; } = string.Empty;
    public string RequesterDeviceName { get; init; } = string.Empty;
    public int DelaySeconds { get; init; } = 3;
    public long IssuedAtUnixMs { get; init; }
}

/// <summary>
/// Every reference member is nullable with no default. In particular, Macs, Broadcasts and Ports
/// are null rather than empty lists when omitted, so readers must check for null before
/// enumerating.
/// </summary>
public sealed class PowerWolRelayEventArgs : EventArgs
{
    public string? CommandId { get; init; }
    public string? TargetDeviceId { get; init; }
    public string? TargetDeviceName { get; init; }
    public string? RequesterUserId { get; init; }
    public string? RequesterDeviceId { get; init; }
    public List<string>? Macs { get; init; }
    public List<string>? Broadcasts { get; init; }
    public List<int>? Ports { get; init; }
    public long IssuedAtUnixMs { get; init; }
}
