using System.Text.Json.Serialization;

namespace Osmium.App.Services;

/// <summary>The release GET /api/update reports in its data object.</summary>
public sealed class UpdateRelease
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = string.Empty;

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = string.Empty;
}
