namespace Osmium.Core.Models;

/// <summary>How host/controller UI resolves palette (Light / Dark / follow OS).</summary>
public enum AppThemePreference
{
    /// <summary>
    /// Light is zero and the default; inserting a member shifts later numeric values.
    /// </summary>
    Light,
    Dark,
    System,
}
