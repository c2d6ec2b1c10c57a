namespace Osmium.Core.Models;

/// <summary>When pairing secrets roll.</summary>
public enum AccessCodeRefreshPolicy
{
    /// <summary>
    /// ManualOnly is member zero, so it is the default of an unset field.
    /// </summary>
    ManualOnly,
    AfterEachSession,
    OnAppStartup,
}
