using System.Text.Json;
using System.Text.Json.Serialization;

namespace Osmium.Core.Models;

/// <summary>
/// Outcome of one account API call, as built by AccountService.ParseEnvelope or its local error
/// results (-1 network, -2/-4 non-JSON body, -3 parse error, 2001 not signed in).
/// </summary>
public sealed class AccountApiResult<T>
{
    public bool Ok { get; set; }

    public int Code { get; set; }

    public int HttpStatusCode { get; set; }

    public TimeSpan? RetryAfter { get; set; }

    public T? Data { get; set; }

    /// <summary>Set for HTTP 202 with code 100.</summary>
    public AccountChallengeInfo? Challenge { get; set; }

    /// <summary>Set for code 102.</summary>
    public TwoFaRequiredData? TwoFaChallenge { get; set; }

    public bool RequiresCaptcha => Code == OsmiumErrorCode.CaptchaRequired;

    public bool IsPending => Code == OsmiumErrorCode.ChallengePending;

    public bool RequiresTwoFa => Code == OsmiumErrorCode.TwoFaRequired;
}

/// <summary>
/// Every reply body: {"ok":bool,"code":int,"data":{...}}.
/// </summary>
public sealed class AccountApiEnvelope
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("data")]
    public JsonElement? Data { get; set; }
}
