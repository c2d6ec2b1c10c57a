/*
 * Holds two data shapes for a hosted remote session: a status record whose properties map to fixed
 * JSON names, and a fixed description of the active session and its peer. The status type uses
 * public setters so a JSON deserializer can fill it, and it adds one computed flag that is not
 * serialized.
 */
using System.Text.Json.Serialization;

namespace Osmium.Core.Network;

/// <summary>
/// Each property's JSON name is set by attribute, so renaming a C# property does not change the
/// wire format. Fields missing from the payload keep their initial values.
/// </summary>
public sealed class HostSessionStatusDto
{
    [JsonPropertyName("transportRoute")]
    public int TransportRoute { get; set; }

    [JsonPropertyName("activeDisplayIndex")]
    public int ActiveDisplayIndex { get; set; }

    [JsonPropertyName("nativeWidth")]
    public int NativeWidth { get; set; }

    [JsonPropertyName("nativeHeight")]
    public int NativeHeight { get; set; }

    [JsonPropertyName("streamWidth")]
    public int StreamWidth { get; set; }

    [JsonPropertyName("streamHeight")]
    public int StreamHeight { get; set; }

    [JsonPropertyName("fps")]
    public int Fps { get; set; }

    [JsonPropertyName("bitrateKbps")]
    public int BitrateKbps { get; set; }

    [JsonPropertyName("hostHdrEnabled")]
    public bool HostHdrEnabled { get; set; }

    [JsonPropertyName("hdr")]
    public bool Hdr { get; set; }

    [JsonPropertyName("yuv444")]
    public bool Yuv444 { get; set; }

    [JsonPropertyName("mouseMode")]
    public int MouseMode { get; set; }

    [JsonPropertyName("virtualMouseEngaged")]
    public bool VirtualMouseEngaged { get; set; }

    [JsonPropertyName("virtualMouseHardware")]
    public bool VirtualMouseHardware { get; set; }

    [JsonPropertyName("smartFullscreenEngaged")]
    public bool SmartFullscreenEngaged { get; set; }

    [JsonPropertyName("virtualSpeakerActive")]
    public bool VirtualSpeakerActive { get; set; }

    [JsonPropertyName("virtualMicActive")]
    public bool VirtualMicActive { get; set; }

    [JsonPropertyName("screenLocked")]
    public bool ScreenLocked { get; set; }

    [JsonPropertyName("secureDesktopActive")]
    public bool SecureDesktopActive { get; set; }

    /// <summary>True when the screen is locked or a secure desktop is active.</summary>
    [JsonIgnore]
    public bool RequiresSecureDesktopInput => ScreenLocked || SecureDesktopActive;

    [JsonPropertyName("allowPrivacyScreen")]
    public bool AllowPrivacyScreen { get; set; }

    [JsonPropertyName("privacyScreenActive")]
    public bool PrivacyScreenActive { get; set; }

    [JsonPropertyName("hasUsbIpDriver")]
    public bool HasUsbIpDriver { get; set; }

    /// <summary>
    /// This flag starts true, unlike the other flags, so a payload that omits it deserializes as
    /// allowed.
    /// </summary>
    [JsonPropertyName("allowRemoteDriverMgmt")]
    public bool AllowRemoteDriverMgmt { get; set; } = true;

    [JsonPropertyName("lastActionSeq")]
    public uint LastActionSeq { get; set; }

    [JsonPropertyName("lastAction")]
    public string LastAction { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so a payload without displays gives an empty collection rather than
    /// null.
    /// </summary>
    [JsonPropertyName("displays")]
    public List<HostStatusDisplayDto> Displays { get; set; } = new();
}

/// <summary>
/// Members marked required must be set in the object initializer. Every member is init-only, so a
/// built instance cannot change.
/// </summary>
public sealed class HostSessionActiveInfo
{
    public required string SessionId { get; init; }
    public required string PeerDeviceId { get; init; }
    public required string PeerName { get; init; }
    public string ControllerDeviceName { get; init; } = string.Empty;
    public string ControllerDisplayName { get; init; } = string.Empty;
    public string HostDisplayName { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the other optional names, which default to an empty string, this one stays null when
    /// not set.
    /// </summary>
    public string? ControllerUserId { get; init; }
    public bool IsSameAccount { get; init; }
    public required string ActiveEndpoint { get; init; }
    public required int TransportRoute { get; init; }
    public bool ChatSupported { get; init; }
}
