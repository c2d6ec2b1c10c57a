/*
 * Immutable record with value equality describing one aux transfer's progress: direction, kind,
 * item count, byte counts and state.
 */
using System.Net.Sockets;
using System.Net.Http;
using System.Buffers.Binary;
using Osmium.Core;

namespace Osmium.Core.Network
{
    /// <summary>
    /// The last three parameters are optional, defaulting to no reject reason, a null error message
    /// and false.
    /// </summary>
    public sealed record AuxTransferProgress(
        bool IsOutgoing,
        AuxTransferType TransferType,
        string SummaryName,
        int ItemCount,
        long TransferredBytes,
        long TotalBytes,
        AuxTransferState State,
        AuxTransferRejectReason RejectReason = AuxTransferRejectReason.None,
        string? ErrorMessage = null,
        bool PasteReplayed = false);
}
