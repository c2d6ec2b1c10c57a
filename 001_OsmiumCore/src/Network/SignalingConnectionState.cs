/*
 * Signaling socket states; Disconnected is the default zero value.
 */
namespace Osmium.Core.Network;

/// <summary>Signaling socket state.</summary>
public enum SignalingConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Error,
}
