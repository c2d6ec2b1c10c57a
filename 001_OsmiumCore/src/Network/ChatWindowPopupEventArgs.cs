using System;

namespace Osmium.Core.Network;

/// <summary>
/// Raised when the in-call ephemeral chat window wants to be brought to the foreground: a peer sent
/// a message while the window was closed, or the local host opened a chat with a specific client.
/// </summary>
public sealed class ChatWindowPopupEventArgs : EventArgs
{
    /// <summary>
    /// True when the popup was triggered by an incoming message from a remote peer. False when the
    /// local host opened the window manually (and may need to pull in a remote participant).
    /// </summary>
    public required bool TriggeredByPeer { get; init; }

    /// <summary>
    /// Display name of the peer involved (sender of the triggering message, or the client whose
    /// chat the host opened). Empty for a generic broadcast popup.
    /// </summary>
    public required string PeerName { get; init; }

    /// <summary>True when the local machine is the call's host.</summary>
    public required bool IsLocalHost { get; init; }
}
