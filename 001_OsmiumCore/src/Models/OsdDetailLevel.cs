namespace Osmium.Core.Models;

/// <summary>Detail slider in OSD layouts.</summary>
public enum OsdDetailLevel
{
    /// <summary>
    /// Ordered smallest to largest; Compact, being zero, is the default.
    /// </summary>
    Compact,
    Standard,
    Detailed,
}
