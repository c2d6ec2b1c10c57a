/*
 * Chat availability states; Idle is the default zero value.
 */
namespace Osmium.Core.Network;

/// <summary>Peer chat availability.</summary>
public enum RemoteChatConnectionState
{
    Idle,
    Connecting,
    Connected,
    Failed,
    PeerDisabled,
    Unsupported,
}
