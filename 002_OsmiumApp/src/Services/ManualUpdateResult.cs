namespace Osmium.App.Services;

/// <summary>Outcome of App.CheckForUpdateManuallyAsync.</summary>
internal enum ManualUpdateResult
{
    /// <summary>
    /// As the first member, this is also the enum's default value.
    /// </summary>
    Failed,
    UpToDate,
    Available,
}
