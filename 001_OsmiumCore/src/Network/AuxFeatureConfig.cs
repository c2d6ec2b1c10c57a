using Osmium.Core.Models;

namespace Osmium.Core.Network;

/// <summary>
/// The clipboard and file-transfer switches and limits one side announces over the aux channel.
/// A record, so an unchanged config compares equal.
/// </summary>
public sealed record AuxFeatureConfig(
    bool SharedClipboardEnabled,
    bool FileTransferEnabled,
    FileTransferDirection FileTransferDirection,
    int MaxFileTransferMb,
    int MaxClipboardMb);
