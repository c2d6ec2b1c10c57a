/*
 * Plain data classes that System.Text.Json fills from account API replies: login challenges,
 * devices and their power results, login and remote history, blacklist, QR login, OAuth providers
 * and quick-launch apps. Each wire field is mapped by an explicit snake_case name. Properties
 * marked JsonIgnore are computed on read and turn raw fields into display values. Device ids go
 * through DeviceIdentity.FormatDeviceId, and timestamps become local "yyyy-MM-dd HH:mm:ss" text.
 * AccountPersistedSession has no JSON attributes and holds the session state kept between runs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Osmium.Core.Models;

using Osmium.Core.Helpers;


/// <summary>
/// ExpiresIn stays 0 when the reply omits it, and string fields stay empty rather than null.
/// </summary>
public sealed class AccountChallengeInfo
{
    [JsonPropertyName("challenge_id")]
    public string ChallengeId { get; set; } = string.Empty;

    [JsonPropertyName("challenge_secret")]
    public string ChallengeSecret { get; set; } = string.Empty;

    [JsonPropertyName("captcha_url")]
    public string CaptchaUrl { get; set; } = string.Empty;

    [JsonPropertyName("poll_url")]
    public string PollUrl { get; set; } = string.Empty;

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}

/// <summary>
/// The deserializer only sets properties found in the JSON, so each omitted flag keeps its default
/// of true.
/// </summary>
public sealed class AccountPasswordSetData
{
    [JsonPropertyName("has_email")]
    public bool HasEmail { get; set; } = true;

    [JsonPropertyName("has_password")]
    public bool HasPassword { get; set; } = true;

    [JsonPropertyName("profile_complete")]
    public bool ProfileComplete { get; set; } = true;
}

public sealed class AccountOtpSentData
{
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}

/// <summary>
/// A device as the server lists it. The JsonIgnore members below derive its category and its
/// display text from the raw fields.
/// </summary>
public sealed class AccountDeviceDto
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("raw_device_name")]
    public string? RawDeviceName { get; set; }

    [JsonPropertyName("custom_name")]
    public string? CustomName { get; set; }

    /// <summary>
    /// A missing os_version leaves "Windows", so IsComputerDevice and SupportsRemoteHost are both
    /// true for such a device.
    /// </summary>
    [JsonPropertyName("os_version")]
    public string OsVersion { get; set; } = "Windows";

    [JsonPropertyName("last_ip")]
    public string LastIp { get; set; } = string.Empty;

    [JsonPropertyName("is_online")]
    public bool IsOnline { get; set; }

    [JsonPropertyName("wol_macs")]
    public List<string> WolMacs { get; set; } = new();

    [JsonPropertyName("wol_broadcasts")]
    public List<String> WolBroadcasts { get; set; } = new();

    [JsonPropertyName("allow_remote")]
    public bool AllowRemote { get; set; }

    [JsonPropertyName("allow_remote_power")]
    public bool AllowRemotePower { get; set; }

    [JsonPropertyName("allow_quick_launch")]
    public bool AllowQuickLaunch { get; set; }

    [JsonPropertyName("wol_ready")]
    public bool WolReady { get; set; }

    [JsonPropertyName("is_being_controlled")]
    public bool IsBeingControlled { get; set; }

    [JsonPropertyName("active_session_id")]
    public string? ActiveSessionId { get; set; }

    [JsonPropertyName("controller_user_id")]
    public string? ControllerUserId { get; set; }

    [JsonPropertyName("controller_user_name")]
    public string? ControllerUserName { get; set; }

    [JsonPropertyName("controller_device_id")]
    public string? ControllerDeviceId { get; set; }

    [JsonPropertyName("controller_device_name")]
    public string? ControllerDeviceName { get; set; }

    [JsonPropertyName("host_display_name")]
    public string? HostDisplayName { get; set; }

    [JsonPropertyName("session_started_at")]
    public long SessionStartedAt { get; set; }

    [JsonPropertyName("last_active_at")]
    public long LastActiveAt { get; set; }

    /// <summary>
    /// A custom name made only of whitespace counts as no custom name.
    /// </summary>
    [JsonIgnore]
    public bool HasCustomName => !string.IsNullOrWhiteSpace(CustomName);

    /// <summary>
    /// A blank OsVersion counts as a computer. Otherwise any case-insensitive substring match
    /// excludes the device. For example, "Android 14" contains "android" and gives false, while
    /// "Windows 11" matches none of the markers and gives true.
    /// </summary>
    [JsonIgnore]
    public bool IsComputerDevice =>
        string.IsNullOrWhiteSpace(OsVersion) ||
        (
            !OsVersion.Contains("android", StringComparison.OrdinalIgnoreCase) &&
            !OsVersion.Contains("ios", StringComparison.OrdinalIgnoreCase) &&
            !OsVersion.Contains("iphone", StringComparison.OrdinalIgnoreCase) &&
            !OsVersion.Contains("ipad", StringComparison.OrdinalIgnoreCase) &&
            !OsVersion.Contains("harmonyos", StringComparison.OrdinalIgnoreCase)
        );

    /// <summary>
    /// "Web" is matched whole after trimming and ignoring case, so " web " is excluded but "Web
    /// Chrome" is not. For a null OsVersion the Trim yields null, which does not equal "Web", so
    /// the result rests on IsComputerDevice alone.
    /// </summary>
    [JsonIgnore]
    public bool SupportsRemoteHost => IsComputerDevice && !string.Equals(OsVersion?.Trim(), "Web", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Falls back to DeviceName when the raw name is null, empty or whitespace.
    /// </summary>
    [JsonIgnore]
    public string OriginalDeviceName =>
        string.IsNullOrWhiteSpace(RawDeviceName)
            ? DeviceName
            : RawDeviceName!;
    
    [JsonIgnore]
    public string FormattedDeviceId => DeviceIdentity.FormatDeviceId(DeviceId);

    [JsonIgnore]
    public string LastActiveText
    {
        get
        {
            // Zero or a negative value means there is no timestamp, and the text shows a dash.
            if (LastActiveAt <= 0)
            {
                return "-";
            }

            // The value is read as milliseconds since the Unix epoch. For example, 1000 is one
            // second past 1970-01-01 UTC, shifted to the local time zone. Values outside
            // DateTimeOffset's range make FromUnixTimeMilliseconds throw
            // ArgumentOutOfRangeException.
            var time = DateTimeOffset.FromUnixTimeMilliseconds(LastActiveAt).ToLocalTime();
            return time.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}

public sealed class AccountDevicesListData
{
    [JsonPropertyName("devices")]
    public List<AccountDeviceDto> Devices { get; set; } = new();

    /// <summary>
    /// The limit is 1000 when the reply leaves out max_devices.
    /// </summary>
    [JsonPropertyName("max_devices")]
    public int MaxDevices { get; set; } = 1000;
}

/// <summary>
/// Outcome of a power request for a device: what was delivered, whether the target was already
/// online, and the Wake-on-LAN addresses and relay counts involved.
/// </summary>
public sealed class AccountDevicePowerResultData
{
    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("delivered")]
    public bool Delivered { get; set; }

    [JsonPropertyName("already_online")]
    public bool AlreadyOnline { get; set; }

    [JsonPropertyName("target_online")]
    public bool TargetOnline { get; set; }

    [JsonPropertyName("delay_seconds")]
    public int DelaySeconds { get; set; }

    [JsonPropertyName("target_device_id")]
    public string TargetDeviceId { get; set; } = string.Empty;

    [JsonPropertyName("wol_macs")]
    public List<string> WolMacs { get; set; } = new();

    [JsonPropertyName("wol_broadcasts")]
    public List<string> WolBroadcasts { get; set; } = new();

    [JsonPropertyName("relayed_count")]
    public int RelayedCount { get; set; }

    [JsonPropertyName("same_subnet_relayed_count")]
    public int SameSubnetRelayedCount { get; set; }
}

public sealed class AccountLoginHistoryData
{
    [JsonPropertyName("records")]
    public List<AccountLoginHistoryRecordDto> Records { get; set; } = new();
}

public sealed class AccountRemoteHistoryRecordDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "controller" when the record has no role.
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; set; } = "controller";

    [JsonPropertyName("same_account")]
    public bool SameAccount { get; set; }

    [JsonPropertyName("local_device_id")]
    public string LocalDeviceId { get; set; } = string.Empty;

    [JsonPropertyName("local_device_name")]
    public string LocalDeviceName { get; set; } = string.Empty;

    [JsonPropertyName("peer_device_id")]
    public string PeerDeviceId { get; set; } = string.Empty;

    [JsonPropertyName("peer_device_name")]
    public string PeerDeviceName { get; set; } = string.Empty;

    [JsonPropertyName("peer_user_name")]
    public string PeerUserName { get; set; } = string.Empty;

    /// <summary>
    /// Kept as the raw string. LocalStartedTimeText parses it only for display.
    /// </summary>
    [JsonPropertyName("started_at")]
    public string StartedAt { get; set; } = string.Empty;

    [JsonPropertyName("ended_at")]
    public string? EndedAt { get; set; }

    [JsonPropertyName("duration_sec")]
    public long DurationSec { get; set; }

    [JsonPropertyName("view_only")]
    public bool ViewOnly { get; set; }

    [JsonPropertyName("in_progress")]
    public bool InProgress { get; set; }

    [JsonIgnore]
    public string FormattedLocalDeviceId => DeviceIdentity.FormatDeviceId(LocalDeviceId);
    
    [JsonIgnore]
    public string FormattedPeerDeviceId => DeviceIdentity.FormatDeviceId(PeerDeviceId);

    [JsonIgnore]
    public string LocalStartedTimeText
    {
        get
        {
            // TryParse uses the current culture. Text it cannot read, including an empty string,
            // is returned unchanged instead of throwing.
            if (!DateTimeOffset.TryParse(StartedAt, out var parsed))
            {
                return StartedAt;
            }

            // The parsed offset is converted to the machine's time zone. For example,
            // "2020-01-01T00:00:00Z" on a UTC+8 machine shows as "2020-01-01 08:00:00".
            return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}

public sealed class AccountRemoteHistoryData
{
    [JsonPropertyName("records")]
    public List<AccountRemoteHistoryRecordDto> Records { get; set; } = new();
}

public sealed class AccountBlacklistItemDto
{
    [JsonPropertyName("blocked_user_id")]
    public string BlockedUserId { get; set; } = string.Empty;

    [JsonPropertyName("blocked_username")]
    public string BlockedUsername { get; set; } = string.Empty;

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;

    [JsonIgnore]
    public string LocalTimeText
    {
        get
        {
            // Same fallback as the remote history: text that cannot be parsed is shown as stored.
            if (!DateTimeOffset.TryParse(CreatedAt, out var parsed))
            {
                return CreatedAt;
            }

            return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}

public sealed class AccountBlacklistData
{
    [JsonPropertyName("items")]
    public List<AccountBlacklistItemDto> Items { get; set; } = new();
}

/// <summary>
/// Without JsonPropertyName attributes, the stored names of these properties follow whatever
/// serializer options are used to save and load them. The nullable flags keep "not yet known"
/// (null) apart from a known false.
/// </summary>
public sealed class AccountPersistedSession
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string RecoveryEmail { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Stoken { get; set; } = string.Empty;
    public long StokenExpiresAtUnix { get; set; }
    public string? AvatarData { get; set; }
    public bool? HasRecoveryEmail { get; set; }
    public bool? HasEmail { get; set; }
    public bool? HasPassword { get; set; }
    public bool? TwoFaEnabled { get; set; }
}

public sealed class QrLoginCreateData
{
    [JsonPropertyName("qr_id")]
    public string QrId { get; set; } = string.Empty;

    [JsonPropertyName("poll_secret")]
    public string PollSecret { get; set; } = string.Empty;

    [JsonPropertyName("qr_url")]
    public string QrUrl { get; set; } = string.Empty;

    [JsonPropertyName("poll_url")]
    public string PollUrl { get; set; } = string.Empty;

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("expires_at")]
    public long ExpiresAt { get; set; }

    /// <summary>
    /// Polling falls back to 1500 ms between requests when the reply omits the interval.
    /// </summary>
    [JsonPropertyName("poll_interval_ms")]
    public int PollIntervalMs { get; set; } = 1500;
}

/// <summary>
/// The same shape serves both the providers on offer and the ones already bound. It carries one
/// flag per named provider plus a free list of provider names.
/// </summary>
public sealed class OAuthProvidersData
{
    [JsonPropertyName("google")]
    public bool Google { get; set; }

    [JsonPropertyName("qq")]
    public bool Qq { get; set; }
    
    [JsonPropertyName("wechat")]
    public bool Wechat { get; set; }

    [JsonPropertyName("providers")]
    public List<string> Providers { get; set; } = new();
}

/// <summary>
/// Both parts are created empty, so callers can read Available and Bound without null checks even
/// when the JSON omits them.
/// </summary>
public sealed class OAuthBindingsData
{
    [JsonPropertyName("available")]
    public OAuthProvidersData Available { get; set; } = new();

    [JsonPropertyName("bound")]
    public OAuthProvidersData Bound { get; set; } = new();
}

public sealed class QuickLaunchAppsListData
{
    [JsonPropertyName("apps")]
    public List<QuickLaunchAppDto> Apps { get; set; } = new();

    /// <summary>
    /// The limit is 100 when max_apps is absent.
    /// </summary>
    [JsonPropertyName("max_apps")]
    public int MaxApps { get; set; } = 100;
}

public sealed class QuickLaunchAddResultData
{
    /// <summary>
    /// Stays null when the reply carries no app object.
    /// </summary>
    [JsonPropertyName("app")]
    public QuickLaunchAppDto? App { get; set; }
}
