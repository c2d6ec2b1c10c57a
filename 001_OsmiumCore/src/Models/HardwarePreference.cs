namespace Osmium.Core.Models;

/// <summary>Decoder HW policy.</summary>
public enum HardwarePreference
{
    /// <summary>
    /// Auto is zero and the default; the Force members override it.
    /// </summary>
    Auto,
    ForceHardware,
    ForceSoftware,
}
