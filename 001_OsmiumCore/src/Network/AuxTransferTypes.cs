/*
 * Byte-sized codes for auxiliary transfer kinds and reject reasons, plus an int-backed lifecycle
 * state.
 */
namespace Osmium.Core.Network;

/// <summary>Auxiliary DataChannel payload taxonomy.</summary>
public enum AuxTransferType : byte
{
    /// <summary>
    /// Numbering starts at 1, so zero names no kind.
    /// </summary>
    ClipboardText = 1,
    ClipboardImage = 2,
    FileBatch = 3,
    DesktopWallpaper = 4,
    FileClipboard = 5,
}

public enum AuxTransferState
{
    Started,
    Progress,
    Completed,
    Failed,
    Cancelled,
    Rejected,
}

public enum AuxTransferRejectReason : byte
{
    None,
    Disabled,
    TooLarge,
    DirectionNotAllowed,
    IoError,
    Cancelled,
}
