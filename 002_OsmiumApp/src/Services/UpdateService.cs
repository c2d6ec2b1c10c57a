/*
 * Asks an update endpoint for its latest release and returns it only when its four-part version is
 * strictly newer than the running one. All calls share one HttpClient with a short timeout and a
 * bounded response size.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Osmium.Core.Models;
using Osmium.Core.Network;

namespace Osmium.App.Services;

internal static class UpdateService
{
    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        // Redirects are off, the proxy comes from LocalProxyPolicy, and responses over 128 KB or
        // slower than 8 s fail.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, Proxy = LocalProxyPolicy.Instance };
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(8),
            MaxResponseContentBufferSize = 128 * 1024
        };
    }

    public static async Task<UpdateRelease?> CheckAsync(Uri endpoint, string currentVersion, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        if (!string.IsNullOrWhiteSpace(currentVersion))
            request.Headers.TryAddWithoutValidation("X-Client-Version", currentVersion.Trim());

        using var response = await Client.SendAsync(request, token).ConfigureAwait(false);
        // A non-success status throws, as do network errors, timeouts and cancellation. A false
        // ok, missing data, or an unparsable version on either side returns null.
        response.EnsureSuccessStatusCode();
        var data = await response.Content.ReadFromJsonAsync<UpdateResponse>(token).ConfigureAwait(false);
        var release = data?.Ok == true ? data.Data : null;
        var remote = AppVersionInfo.ParseFourPart(release?.Version);
        var local = AppVersionInfo.ParseFourPart(currentVersion);
        return release is not null
            && remote is not null
            && local is not null
            && remote > local
            ? release
            : null;
    }

    /// <summary>
    /// JSON envelope: ok flags success, and data carries the release.
    /// </summary>
    private sealed record UpdateResponse(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("data")] UpdateRelease? Data);
}
