namespace Osmium.Core.Network;

// Built copy of AuxTransferState: AuxTransferTypes.cs is out of the build because its
// AuxTransferType and AuxTransferRejectReason repeat those in AuxTransferChannel.cs.
public enum AuxTransferState
{
    Started,
    Progress,
    Completed,
    Failed,
    Cancelled,
    Rejected,
}
