using System.Text.Json.Serialization;

namespace Osmium.Core.Network;

/// <summary>
/// One host display in HostSessionStatusDto.Displays; wire names are camelCase like its parent.
/// </summary>
public sealed class HostStatusDisplayDto
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("refreshRate")]
    public int RefreshRate { get; set; }

    [JsonPropertyName("isPrimary")]
    public bool IsPrimary { get; set; }
}
