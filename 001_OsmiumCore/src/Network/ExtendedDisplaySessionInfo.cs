/*
 * Holds one display session's snapshot: session and client ids, client name, slot, display index,
 * device name, resolution, refresh rate, transport route and UTC start; properties are set only at
 * initialization, and the three id and name strings are required.
 */
using System;

namespace Osmium.Core.Network;

/// <summary>
/// Diagnostic snapshot of an active WFP Extended Display session.
/// </summary>
public sealed class ExtendedDisplaySessionInfo
{
    public required string SessionId { get; init; }
    public required string ClientDeviceId { get; init; }
    public required string ClientDeviceName { get; init; }
    public uint SlotId { get; init; }
    public int DisplayIndex { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    public int RefreshRate { get; init; }
    public int TransportRoute { get; init; }
    public DateTime StartedAtUtc { get; init; }
}
