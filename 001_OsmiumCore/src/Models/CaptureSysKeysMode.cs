namespace Osmium.Core.Models;

/// <summary>When system key combinations are captured for the remote side.</summary>
public enum CaptureSysKeysMode
{
    /// <summary>
    /// Off is zero and therefore the default of an unset field.
    /// </summary>
    Off,
    FullscreenOnly,
    Always,
}
