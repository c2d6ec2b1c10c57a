namespace Osmium.Core.Services;

/// <summary>
/// What this PC advertises for remote power: whether it accepts power commands, and the MAC and
/// IPv4 broadcast addresses another PC on its LAN needs to wake it.
/// </summary>
public sealed class LocalPowerProfile
{
    public bool AllowRemotePower { get; init; }
    /// <summary>Wake-capable adapters, formatted AA:BB:CC:DD:EE:FF; the first is the primary one.</summary>
    public List<string> MacAddresses { get; init; } = new();
    public List<string> BroadcastAddresses { get; init; } = new();
    /// <summary>True when the primary adapter has wake on magic packet turned on.</summary>
    public bool WolReady { get; init; }
    public string PrimaryMac => MacAddresses.Count > 0 ? MacAddresses[0] : string.Empty;
    /// <summary>The adapters found, as "Description (MAC)" joined by "; ".</summary>
    public string AdapterSummary { get; init; } = string.Empty;
}
