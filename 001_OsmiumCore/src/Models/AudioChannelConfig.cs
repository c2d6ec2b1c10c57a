namespace Osmium.Core.Models;

/// <summary>Remote audio layout.</summary>
public enum AudioChannelConfig
{
    /// <summary>
    /// Stereo is zero, so an unset field means a stereo layout.
    /// </summary>
    Stereo,
    Surround51,
    Surround71,
}
