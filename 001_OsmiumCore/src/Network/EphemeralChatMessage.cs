using System;

namespace Osmium.Core.Network;

/// <summary>
/// A single message displayed in the in-call ephemeral chat window. Text messages keep their
/// content in memory only; received file messages may keep a temporary file path.
/// </summary>
public sealed class EphemeralChatMessage
{
    // Correlation id shared by every frame of one transfer, used to track inbound progress.
    public required Guid Id { get; init; }

    // Display name of the message author.
    public string SenderName { get; init; } = string.Empty;

    public required bool IsOutgoing { get; init; }

    public required ChatMessageKind Kind { get; init; }

    // Text content. Empty for file messages.
    public string Text { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public string MimeType { get; set; } = string.Empty;

    /// <summary>
    /// Zero or negative means unknown size. ProgressFraction then reports 1 only when Completed or
    /// Delivered, else 0. Otherwise, 300 of 1,200 bytes gives 0.25, and an overshoot clamps to 1.
    /// </summary>
    public long TotalBytes { get; set; }

    /// <summary>
    /// Timestamp captured <b>when the message arrived locally</b> (inbound) or was enqueued
    /// (outbound). Drives the "HH:mm" bubble label + relative-time tooltip in the chat UI.
    /// </summary>
    public required DateTimeOffset TimestampUtc { get; init; }

    /// <summary>
    /// Bytes received so far for an in-flight inbound file transfer.
    /// </summary>
    public long TransferredBytes { get; set; }

    /// <summary>
    /// Playback length in milliseconds for an inbound voice note; zero otherwise.
    /// </summary>
    public int DurationMs { get; set; }

    // Populated for inbound text messages and for file messages the complementary policy admits to
    // memory. Scrubbed when the message is discarded.
    public byte[]? MemoryData { get; set; }

    // Populated for file messages the complementary policy stages to disk. Cleared when the
    // message is scrubbed.
    public string? EphemeralFilePath { get; set; }

    public ChatMessageTransferState State { get; set; }

    public string? ErrorText { get; set; }

    /// <summary>
    /// Completion fraction in [0, 1]. Messages without a byte count report complete once they are
    /// completed or delivered.
    /// </summary>
    public double ProgressFraction => this.TotalBytes <= 0
        ? (this.State is ChatMessageTransferState.Completed or ChatMessageTransferState.Delivered ? 1d : 0d)
        : Math.Clamp(this.TransferredBytes / (double)this.TotalBytes, 0d, 1d);

    /// <summary>
    /// Safe to call repeatedly. State, FileName, MimeType and the byte counters are left untouched.
    /// </summary>
    public void ScrubMemory()
    {
        if (this.MemoryData != null)
        {
            // Zeroing in place before dropping the reference clears the bytes for every holder of
            // this same array.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(this.MemoryData);
            this.MemoryData = null;
        }

        this.Text = string.Empty;
        // Only the path is forgotten here. The file at that path is not deleted by this method.
        this.EphemeralFilePath = null;
    }
}
