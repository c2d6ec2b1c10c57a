using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Osmium.Core.Models;
using Osmium.Core.Network;

namespace Osmium.App.Services;

/// <summary>
/// Fetches the server's active announcements. Which ones the user dismissed is kept by App in
/// the settings (DismissedAnnouncementIds).
/// </summary>
internal static class AnnouncementService
{
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, Proxy = LocalProxyPolicy.Instance })
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    /// <summary>
    /// GET endpoint (/api/announcements/active); returns data.announcements, or an empty list
    /// when the server reports not ok. HTTP and JSON errors throw.
    /// </summary>
    public static async Task<IReadOnlyList<ServerAnnouncement>> FetchActiveAsync(Uri endpoint, CancellationToken token)
    {
        using var response = await Client.GetAsync(endpoint, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<AnnouncementsResponse>(token).ConfigureAwait(false);
        return body?.Ok == true && body.Data?.Announcements is { } list
            ? list
            : Array.Empty<ServerAnnouncement>();
    }

    private sealed record AnnouncementsResponse(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("data")] AnnouncementsData? Data);

    private sealed record AnnouncementsData(
        [property: JsonPropertyName("announcements")] List<ServerAnnouncement>? Announcements);
}
