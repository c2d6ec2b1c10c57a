using System.Text.Json.Serialization;

namespace Osmium.Core.Models;

public sealed class TwoFaRequiredData
{
    [JsonPropertyName("two_fa_token")]
    public string TwoFaToken { get; set; } = string.Empty;
}

/// <summary>
/// Reply of GET /api/account/status and of the lock/unlock confirmations; the session replies
/// below carry the same fields. HasEmail and HasPassword default to true, as in
/// AccountPasswordSetData.
/// </summary>
public class AccountStatusData
{
    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("recovery_email")]
    public string RecoveryEmail { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("avatar_data")]
    public string? AvatarData { get; set; }

    [JsonPropertyName("has_email")]
    public bool HasEmail { get; set; } = true;

    [JsonPropertyName("has_recovery_email")]
    public bool HasRecoveryEmail { get; set; }

    [JsonPropertyName("has_password")]
    public bool HasPassword { get; set; } = true;

    [JsonPropertyName("two_fa_enabled")]
    public bool TwoFaEnabled { get; set; }

    [JsonPropertyName("account_status")]
    public string AccountStatus { get; set; } = string.Empty;

    [JsonPropertyName("locked")]
    public bool Locked { get; set; }

    [JsonPropertyName("locked_at")]
    public string? LockedAt { get; set; }
}

/// <summary>
/// Reply of login, registration, recovery login, 2FA verification and login-key sign-in.
/// </summary>
public sealed class AccountLoginSessionData : AccountStatusData
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("stoken")]
    public string Stoken { get; set; } = string.Empty;

    [JsonPropertyName("stoken_expires_in")]
    public long StokenExpiresIn { get; set; }

    [JsonPropertyName("ltoken")]
    public string Ltoken { get; set; } = string.Empty;

    [JsonPropertyName("ltoken_expires_in")]
    public long LtokenExpiresIn { get; set; }
}

/// <summary>
/// Reply of POST /api/auth/ltoken (X-SToken): the session state without the Stoken.
/// </summary>
public sealed class AccountLtokenIssueData : AccountStatusData
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("ltoken")]
    public string Ltoken { get; set; } = string.Empty;

    /// <summary>Ltoken lifetime in seconds; 0 or less means no local expiry.</summary>
    [JsonPropertyName("expires_in")]
    public long ExpiresIn { get; set; }
}

public sealed class AccountProfileUpdateData
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("avatar_data")]
    public string? AvatarData { get; set; }
}

public sealed class AccountEmailUpdateData
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("has_email")]
    public bool HasEmail { get; set; } = true;

    [JsonPropertyName("has_password")]
    public bool HasPassword { get; set; } = true;
}

public sealed class AccountRegistrationConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Defaults to true, like the app when no config comes back: a code is required.
    /// </summary>
    [JsonPropertyName("verify_email")]
    public bool VerifyEmail { get; set; } = true;
}

/// <summary>
/// State is one of pending, scanned, awaiting_confirm, confirmed or cancelled; Session is set
/// once confirmed.
/// </summary>
public sealed class QrLoginStatusData
{
    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("avatar_data")]
    public string? AvatarData { get; set; }

    [JsonPropertyName("session")]
    public AccountLoginSessionData? Session { get; set; }
}

public sealed class OAuthStartData
{
    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("authorize_url")]
    public string AuthorizeUrl { get; set; } = string.Empty;

    [JsonPropertyName("poll_url")]
    public string PollUrl { get; set; } = string.Empty;

    [JsonPropertyName("poll_secret")]
    public string PollSecret { get; set; } = string.Empty;

    [JsonPropertyName("poll_interval_ms")]
    public int PollIntervalMs { get; set; }
}

/// <summary>
/// State is pending, two_fa_required (with TwoFaToken) or completed (with Session for a login,
/// Bound for a binding).
/// </summary>
public sealed class OAuthStatusData
{
    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("two_fa_token")]
    public string? TwoFaToken { get; set; }

    [JsonPropertyName("session")]
    public AccountLoginSessionData? Session { get; set; }

    [JsonPropertyName("bound")]
    public bool Bound { get; set; }
}

/// <summary>
/// The plain login key is returned only once, on creation.
/// </summary>
public sealed class LoginKeyCreateData
{
    [JsonPropertyName("login_key")]
    public string LoginKey { get; set; } = string.Empty;
}

public sealed class LoginKeyItemDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("key_prefix")]
    public string KeyPrefix { get; set; } = string.Empty;

    /// <summary>Unix milliseconds, as AccountDeviceDto.LastActiveAt.</summary>
    [JsonPropertyName("created_at")]
    public long CreatedAt { get; set; }

    /// <summary>Unix milliseconds; 0 or less means never used.</summary>
    [JsonPropertyName("last_used_at")]
    public long LastUsedAt { get; set; }

    [JsonIgnore]
    public string CreatedAtText => FormatUnixMs(CreatedAt);

    [JsonIgnore]
    public string LastUsedAtText => FormatUnixMs(LastUsedAt);

    private static string FormatUnixMs(long value)
        => value <= 0 ? "-" : DateTimeOffset.FromUnixTimeMilliseconds(value).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}

public sealed class AccountLoginHistoryRecordDto
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("os_version")]
    public string OsVersion { get; set; } = string.Empty;

    [JsonPropertyName("ip")]
    public string Ip { get; set; } = string.Empty;

    /// <summary>For example qr_login, qr_login_external or oauth_google; other values get no tag.</summary>
    [JsonPropertyName("event_type")]
    public string EventType { get; set; } = string.Empty;

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;

    [JsonIgnore]
    public string FormattedDeviceId => DeviceIdentity.FormatDeviceId(DeviceId);

    [JsonIgnore]
    public string LocalTimeText
    {
        get
        {
            // Same fallback as the blacklist item: text that does not parse is shown as received.
            if (!DateTimeOffset.TryParse(CreatedAt, out var parsed))
            {
                return CreatedAt;
            }

            return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}

public sealed class QuickLaunchAppDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("exe_path")]
    public string ExePath { get; set; } = string.Empty;

    [JsonPropertyName("icon_data")]
    public string? IconData { get; set; }

    /// <summary>
    /// True when the server still holds the host's last reported state; the Device* and Allow*
    /// flags below are that cached state.
    /// </summary>
    [JsonPropertyName("device_cached")]
    public bool DeviceCached { get; set; }

    [JsonPropertyName("device_online")]
    public bool DeviceOnline { get; set; }

    [JsonPropertyName("allow_quick_launch")]
    public bool AllowQuickLaunch { get; set; }

    [JsonPropertyName("allow_remote")]
    public bool AllowRemote { get; set; }
}

/// <summary>
/// Delivered by GET /api/announcements/active and the signaling announcement_push message.
/// </summary>
public sealed class ServerAnnouncement
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("important")]
    public bool Important { get; set; }

    /// <summary>Seconds before an important announcement can be closed.</summary>
    [JsonPropertyName("close_delay_sec")]
    public int CloseDelaySec { get; set; }
}
