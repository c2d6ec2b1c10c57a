namespace Osmium.Core.Models;

/// <summary>Preferred remote video codec.</summary>
public enum VideoCodecPreference
{
    /// <summary>
    /// Auto is zero and the default; the others name one codec.
    /// </summary>
    Auto,
    H264,
    Hevc,
    Av1,
}
