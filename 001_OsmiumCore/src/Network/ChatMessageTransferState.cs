namespace Osmium.Core.Network;

/// <summary>Lifecycle for file-backed chat rows (send and receive).</summary>
public enum ChatMessageTransferState
{
    /// <summary>
    /// Sending is zero and therefore the default of an unset field.
    /// </summary>
    Sending,
    Receiving,
    Completed,
    Delivered,
    Failed,
    Canceled,
}
