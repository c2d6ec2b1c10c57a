namespace Osmium.Core.Models;

/// <summary>
/// One folder or executable in a quick-launch listing. Path is the full path on the host.
/// </summary>
public sealed class QuickLaunchBrowseEntry
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}

/// <summary>
/// Answer to quick_launch_browse_req. An empty CurrentPath is the list of drives; an empty
/// ParentPath means Up leads back to that list.
/// </summary>
public sealed class QuickLaunchBrowseResult
{
    public string RequestId { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public int Code { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string CurrentPath { get; set; } = string.Empty;
    public string ParentPath { get; set; } = string.Empty;
    public List<QuickLaunchBrowseEntry> Directories { get; set; } = new();
    public List<QuickLaunchBrowseEntry> Executables { get; set; } = new();
}

/// <summary>
/// Answer to quick_launch_validate_req. A folder holding several executables comes back with
/// NeedsExeSelection and the executables as Candidates.
/// </summary>
public sealed class QuickLaunchValidateResult
{
    public string RequestId { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public int Code { get; set; }
    public string Reason { get; set; } = string.Empty;
    public bool NeedsExeSelection { get; set; }
    public string DirectoryPath { get; set; } = string.Empty;
    public string ResolvedExePath { get; set; } = string.Empty;
    public string SuggestedName { get; set; } = string.Empty;
    /// <summary>A data:image/png;base64 URI, or empty when the host has no icon for the file.</summary>
    public string IconData { get; set; } = string.Empty;
    public List<QuickLaunchBrowseEntry> Candidates { get; set; } = new();
}

/// <summary>
/// Answer to quick_launch_start_req. The host first answers Status "launching", then "ready" once
/// the program shows a window, or "failed" with a Reason.
/// </summary>
public sealed class QuickLaunchStartResponse
{
    public string RequestId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public int Code { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int Pid { get; set; }
}
