/*
 * Client for a remote account service that covers sign-in, registration, recovery, QR and OAuth
 * sign-in, and authenticated profile, device, 2FA, login-key and history calls, and that keeps the
 * signed-in account's state in fields. A long-lived Stoken is saved to disk encrypted with Windows
 * DPAPI. It is exchanged through RotateLtokenAsync for a short-lived Ltoken that lives only in
 * memory and is sent on authenticated calls, which go through SendAuthenticatedJsonAsync; that
 * method rotates once and retries on a 403. Every HTTP exchange runs through
 * SendWithTransientRetryAsync and is turned into an AccountApiResult by ParseEnvelope. Successful
 * calls copy server data into the fields, call SavePersistedSession and raise SessionChanged,
 * while ClearSessionState resets everything on logout, revocation or rejection.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Osmium.Core.Models;
using Osmium.Core.Network;

namespace Osmium.Core.Services;

/// <summary>
/// Desktop Osmium account service client.
/// Uses independent Stoken/Ltoken tokens with silent rotation.
/// </summary>
public sealed class AccountService : IDisposable
{
    /// <summary>
    /// Case-insensitive matching lets server JSON bind to the model properties. No naming policy is
    /// set, so anonymous request objects serialize with their member names exactly as written, such
    /// as device_id.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The length of this array sets the retry count: a retrying request makes at most three
    /// attempts, waiting 350 ms after the first failure and 900 ms after the second.
    /// </summary>
    private static readonly TimeSpan[] TransientRetryDelays =
    {
        TimeSpan.FromMilliseconds(350),
        TimeSpan.FromMilliseconds(900)
    };

    /// <summary>
    /// Used only outside service host mode; the constructor picks the ".svc.dat" name for the
    /// service host process.
    /// </summary>
    private const string SessionFileName = "osmium_account_session.dat";
    /// <summary>
    /// DPAPI entropy for the user-scope session blob. Protect and unprotect must use the same
    /// bytes, so changing this value makes every existing session file undecryptable and the user
    /// starts signed out.
    /// </summary>
    private static readonly byte[] EntropyBytes = Encoding.UTF8.GetBytes("Osmium.Account.Session.v1");
    /// <summary>
    /// Separate entropy for the machine-scope blob that the service host reads. A blob made with
    /// one entropy cannot be unprotected with the other.
    /// </summary>
    private static readonly byte[] ServiceEntropyBytes = Encoding.UTF8.GetBytes("Osmium.Account.ServiceSession.v1");

    private readonly SettingsService _settings;
    private readonly LoggingService _log;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Serializes Ltoken exchanges and is held across the HTTP call in RotateLtokenInternalAsync,
    /// so two rotations never write the token fields at the same time.
    /// </summary>
    private readonly SemaphoreSlim _authLock = new(1, 1);
    /// <summary>
    /// Rotation task shared by RotateLtokenAsync callers, so concurrent callers await one exchange
    /// instead of starting several. Read and written only under _rotateInFlightLock.
    /// </summary>
    private Task<AccountApiResult<AccountLtokenIssueData>>? _rotateInFlight;
    private readonly object _rotateInFlightLock = new();
    /// <summary>
    /// Fixed at construction; switching host mode later does not move the file this instance reads
    /// and writes.
    /// </summary>
    private readonly string _sessionFilePath;

    /// <summary>
    /// The following fields mirror the server's view of the account. All of them are reset by
    /// ClearSessionState, and only some are saved by SavePersistedSession.
    /// </summary>
    private string _userId = string.Empty;
    private string _email = string.Empty;
    private string _recoveryEmail = string.Empty;
    private string _username = string.Empty;
    private string? _avatarData;
    /// <summary>
    /// Long-lived token that is persisted to disk and exchanged for an Ltoken. An empty value means
    /// signed out.
    /// </summary>
    private string _stoken = string.Empty;
    /// <summary>
    /// Short-lived token sent as X-LToken. It is never persisted, so after a restart it stays empty
    /// until the first rotation.
    /// </summary>
    private string _ltoken = string.Empty;
    /// <summary>
    /// Absolute Unix-seconds expiries. A value of 0 means no known expiry, and the local expiry
    /// checks then never treat the token as expired.
    /// </summary>
    private long _stokenExpiresAtUnix;
    private long _ltokenExpiresAtUnix;
    private string _boundDeviceId = string.Empty;
    /// <summary>
    /// Stays "unknown" until a login, rotation or status response sets it; ClearSessionState
    /// restores it.
    /// </summary>
    private string _accountStatus = "unknown";
    private bool _isLocked;
    private string? _lockedAt;
    /// <summary>
    /// Defaults to true, as ClearSessionState restores, so IsProfileComplete reads true until a
    /// server response says otherwise.
    /// </summary>
    private bool _hasEmail = true;
    private bool _hasRecoveryEmail;
    private bool _hasPassword = true;
    private bool _twoFaEnabled;

    private readonly object _devicesLock = new();
    /// <summary>
    /// The list is swapped out whole, never mutated in place, and readers copy it under
    /// _devicesLock.
    /// </summary>
    private List<AccountDeviceDto> _sameAccountDevices = new();

    /// <summary>
    /// Receives a resource key and format arguments. A null or empty return, or one equal to the
    /// key, makes FormatFriendlyError and FormatLocalized use their built-in English text.
    /// </summary>
    public Func<string, object?[], string?>? Localizer { get; set; }

    /// <summary>
    /// Raised after a successful login (stoken acquired) so UI can pull remote settings.
    /// </summary>
    public event Action? LoginSessionApplied;

    /// <summary>
    /// Raised when account session tokens/state are updated or cleared.
    /// </summary>
    public event Action? SessionChanged;

    /// <summary>
    /// Raised when the server delivers the same-account devices list (push or HTTP response).
    /// </summary>
    public event Action<IReadOnlyList<AccountDeviceDto>>? SameAccountDevicesChanged;

    /// <summary>
    /// Raised with the normalized ID after a successful removal. Exceptions from handlers are
    /// swallowed in RemoveDeviceAsync.
    /// </summary>
    public event Action<string>? DeviceRemoved;

    public AccountService(SettingsService settings, LoggingService log)
    {
        _settings = settings;
        _log = log;
        // Service host mode gets its own file name, paired with machine-scope encryption and the
        // service entropy in LoadPersistedSession and SavePersistedSession.
        _sessionFilePath = Path.Combine(settings.DataDirectory,
            settings.IsServiceHostMode ? "osmium_account_session.svc.dat" : SessionFileName);

        // Responses are decompressed transparently and requests go through LocalProxyPolicy.
        // Redirects are not followed, so a 3xx reaches ParseEnvelope as is.
        var handler = new HttpClientHandler
        {
            Proxy = LocalProxyPolicy.Instance,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            // 307/308 redirects may drop cookies and headers (e.g. key authentication).
            AllowAutoRedirect = false
        };

        // A timeout surfaces as TaskCanceledException, which is not an HttpRequestException, so
        // SendWithTransientRetryAsync stops at once and reports a network error with no retry.
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"Osmium-AccountSecurity/{AppVersionInfo.Current}");
        _httpClient.DefaultRequestHeaders.Add("X-Client-Version", AppVersionInfo.Current);
        // Runs in the constructor so IsLoggedIn reflects a saved Stoken immediately; HasLtoken
        // stays false until a rotation.
        LoadPersistedSession();
    }

    /// <summary>
    /// Signed in means a Stoken is present and not within 30 seconds of its recorded expiry.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(_stoken) && !IsStokenExpiredLocally();
    public bool HasLtoken => !string.IsNullOrWhiteSpace(_ltoken) && !IsLtokenExpiredLocally();
    /// <summary>
    /// True when no usable Ltoken exists, or within 180 seconds of expiry. For example, expiry 1000
    /// and now 820 gives 820 &gt;= 820, so true. A token with no known expiry (0) is never "soon".
    /// </summary>
    public bool IsLtokenExpiringSoon => !HasLtoken || (_ltokenExpiresAtUnix > 0 &&
        DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= _ltokenExpiresAtUnix - 180);
    public string BoundDeviceId => _boundDeviceId;
    public string CurrentUserId => _userId;
    public string CurrentEmail => _email;
    public string CurrentRecoveryEmail => _recoveryEmail;
    public string CurrentUsername => _username;
    public string? CurrentAvatarData => _avatarData;
    /// <summary>
    /// Returns empty once the token is locally expired, so callers never receive a token the expiry
    /// checks already consider dead.
    /// </summary>
    public string CurrentLtoken => HasLtoken ? _ltoken : string.Empty;
    public string AccountStatus => _accountStatus;
    public bool IsLocked => _isLocked;
    public string? LockedAt => _lockedAt;
    public bool HasEmail => _hasEmail;
    public bool HasRecoveryEmail => _hasRecoveryEmail;
    public bool HasPassword => _hasPassword;
    public bool TwoFaEnabled => _twoFaEnabled;
    /// <summary>
    /// Both flags must be true; each defaults to true while signed out.
    /// </summary>
    public bool IsProfileComplete => _hasEmail && _hasPassword;

    /// <summary>
    /// Returns a copy taken under the lock, so callers may enumerate it while pushes replace the
    /// list.
    /// </summary>
    public IReadOnlyList<AccountDeviceDto> SameAccountDevices
    {
        get
        {
            lock (_devicesLock)
                return _sameAccountDevices.ToList();
        }
    }

    /// <summary>
    /// Builds a name from a fixed prefix plus six characters. The 32-symbol alphabet omits I, O, 0
    /// and 1, and since 256 is a multiple of 32, each random byte mod 32 picks every symbol with
    /// equal chance.
    /// </summary>
    public static string GenerateRandomUsername()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        Span<byte> bytes = stackalloc byte[6];
        RandomNumberGenerator.Fill(bytes);
        // Capacity 13 is the prefix's seven characters plus the six random ones.
        var sb = new StringBuilder("Osmium-", 13);
        for (var i = 0; i < 6; i++)
            sb.Append(alphabet[bytes[i] % alphabet.Length]);
        return sb.ToString();
    }

    public Uri GetServiceBaseUri()
    {
        var signalingUrl = SignalingClient.NormalizeServerUrl(_settings.Settings.SignalingServerUrl);
        // A signaling URL that does not parse as absolute falls back to this fixed default base.
        if (!Uri.TryCreate(signalingUrl, UriKind.Absolute, out var wsUri))
            return new Uri("https://api.remote-service.example/", UriKind.Absolute);

        var scheme = string.Equals(wsUri.Scheme, "ws", StringComparison.OrdinalIgnoreCase) ? "http" : "https";
        var builder = new UriBuilder(wsUri) { Scheme = scheme, Path = "/", Query = string.Empty, Fragment = string.Empty };
        // Port -1 makes UriBuilder omit the port when it is the scheme's default.
        if ((scheme == "https" && wsUri.Port == 443) || (scheme == "http" && wsUri.Port == 80))
            builder.Port = -1;
        return builder.Uri;
    }

    /// <summary>
    /// Resolves a server path or URL against GetServiceBaseUri. Absolute URLs on another scheme,
    /// host or port keep only their path and query and are rebased, so requests built from
    /// server-supplied poll URLs, with their secret headers, always go to the service origin.
    /// </summary>
    public Uri ResolveServiceUri(string relativeOrAbsoluteUrl)
    {
        var serviceBase = GetServiceBaseUri();
        // A path from the root is relative here; on Linux Uri would read it as a file path and
        // escape its query.
        if (!relativeOrAbsoluteUrl.StartsWith('/') && Uri.TryCreate(relativeOrAbsoluteUrl, UriKind.Absolute, out var absolute))
        {
            // Same scheme, host and port: the URL already points at the service and is used
            // unchanged.
            if (string.Equals(absolute.Scheme, serviceBase.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(absolute.Host, serviceBase.Host, StringComparison.OrdinalIgnoreCase) &&
                absolute.Port == serviceBase.Port)
            {
                return absolute;
            }

            return new Uri(serviceBase, absolute.PathAndQuery.TrimStart('/'));
        }

        // Relative paths like "/api/auth/login" are resolved against the base the same way.
        return new Uri(serviceBase, relativeOrAbsoluteUrl.TrimStart('/'));
    }

    /// <summary>
    /// Runs only with a saved, unexpired Stoken. It rotates to get an Ltoken and, on success,
    /// starts a device refresh without awaiting it; exceptions are logged, not rethrown.
    /// </summary>
    public async Task InitializeOnStartupAsync()
    {
        if (!IsLoggedIn)
            return;

        try
        {
            var rotate = await RotateLtokenAsync();
            if (rotate.Ok)
                _ = RefreshDevicesAsync();
        }
        catch (Exception ex)
        {
            _log.Warn("AccountService startup token rotation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true when a valid Ltoken exists, performing a silent Stoken &rarr; Ltoken
    /// rotation if necessary.
    /// </summary>
    public async Task<bool> EnsureAuthenticatedAsync()
    {
        // A purely local check: an Ltoken the server has revoked still passes here and is handled
        // by the 403 retry in SendAuthenticatedJsonAsync.
        if (HasLtoken)
            return true;
        if (!IsLoggedIn)
            return false;

        // Uses the shared rotation, so parallel callers needing a token trigger one exchange
        // between them.
        var rotate = await RotateLtokenAsync();
        return rotate.Ok && HasLtoken;
    }

    /// <summary>
    /// Drops entries with blank IDs and orders the rest: this device first, then online devices,
    /// then most recent activity. For example, [B offline recent, A this device, C online] becomes
    /// A, C, B. The new list is published under the lock and the event fires outside it.
    /// </summary>
    public void UpdateSameAccountDevicesFromPush(IReadOnlyList<AccountDeviceDto> devices)
    {
        var myId = _settings.Identity.DeviceId;
        var ordered = devices
            .Where(d => !string.IsNullOrWhiteSpace(d.DeviceId))
            .OrderByDescending(d => d.DeviceId == myId)
            .ThenByDescending(d => d.IsOnline)
            .ThenByDescending(d => d.LastActiveAt)
            .ToList();

        lock (_devicesLock)
            _sameAccountDevices = ordered;

        SameAccountDevicesChanged?.Invoke(ordered);
    }

    /// <summary>
    /// The input is normalized so differently formatted IDs match; stored IDs are compared
    /// ordinally as the server sent them.
    /// </summary>
    public AccountDeviceDto? FindPeerDevice(string deviceId)
    {
        var norm = DeviceIdentity.NormalizeDeviceId(deviceId);
        lock (_devicesLock)
            return _sameAccountDevices.FirstOrDefault(d => d.DeviceId == norm);
    }

    /// <summary>
    /// Current device name for this machine as stored on the signed-in account.
    /// Falls back to the locally configured device name when not yet registered.
    /// </summary>
    public string GetEffectiveLocalDeviceName()
    {
        // The server's name is used only while signed in and the device list holds a non-blank
        // name for this device.
        if (IsLoggedIn)
        {
            var server = FindPeerDevice(_settings.Identity.DeviceId);
            if (server is not null && !string.IsNullOrWhiteSpace(server.DeviceName))
                return server.DeviceName;
        }

        // Falls back to the configured local name, then to the machine name when that is blank.
        return string.IsNullOrWhiteSpace(_settings.Identity.DeviceName)
            ? Environment.MachineName
            : _settings.Identity.DeviceName;
    }

    /// <summary>
    /// Prefer server account device list for peers also signed into the same account; otherwise use fallback.
    /// </summary>
    public string ResolveAccountDeviceName(string? deviceId, string? fallback)
    {
        // Returns the server name, else the caller's fallback, else the formatted ID. A blank ID
        // with no fallback gives an empty string.
        if (IsLoggedIn && !string.IsNullOrWhiteSpace(deviceId))
        {
            var server = FindPeerDevice(deviceId);
            if (server is not null && !string.IsNullOrWhiteSpace(server.DeviceName))
                return server.DeviceName;
        }

        if (!string.IsNullOrWhiteSpace(fallback))
            return fallback;
        return string.IsNullOrWhiteSpace(deviceId) ? string.Empty : DeviceIdentity.FormatDeviceId(deviceId);
    }

    /// <summary>
    /// Returns the login result without applying it; unlike ConfirmRegisterAsync, this method never
    /// calls ApplyLoginSession. The email is trimmed and the password is sent as typed, with
    /// transient retry enabled even though it is a POST.
    /// </summary>
    public Task<AccountApiResult<AccountLoginSessionData>> StartLoginAsync(string email, string password)
        => SendAnonymousJsonAsync<AccountLoginSessionData>(HttpMethod.Post, "/api/auth/login",
            new
            {
                email = email.Trim(),
                password,
                device_id = _settings.Identity.DeviceId,
                device_name = _settings.Identity.DeviceName,
                os_version = Environment.OSVersion.VersionString,
                device_secret = _settings.Identity.DeviceSecret
            },
            retryOnTransient: true);

    /// <summary>
    /// A POST with no retry flag, so the default (retry only GETs) sends it at most once.
    /// </summary>
    public Task<AccountApiResult<AccountOtpSentData>> StartRegisterSendCodeAsync(string email)
        => SendAnonymousJsonAsync<AccountOtpSentData>(HttpMethod.Post, "/api/auth/register/send-code",
            new { email = email.Trim() });

    public Task<AccountApiResult<AccountRegistrationConfig>> GetRegistrationConfigAsync()
        => SendAnonymousJsonAsync<AccountRegistrationConfig>(HttpMethod.Get, "/api/auth/registration-config");

    public async Task<AccountApiResult<AccountLoginSessionData>> ConfirmRegisterAsync(
        string email,
        string username,
        string password,
        string code)
    {
        var trimmedEmail = email.Trim();
        var trimmedUsername = username.Trim();
        var trimmedPassword = password.Trim();
        // Rejected locally before any request when the trimmed password equals the email or the
        // username, ignoring case. The result mimics a server 400 with PasswordMatchesAccount,
        // which FormatFriendlyError turns into its message.
        if (trimmedPassword.Length > 0 &&
            (string.Equals(trimmedPassword, trimmedEmail, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(trimmedPassword, trimmedUsername, StringComparison.OrdinalIgnoreCase)))
        {
            return new AccountApiResult<AccountLoginSessionData>
            {
                Code = OsmiumErrorCode.PasswordMatchesAccount,
                HttpStatusCode = (int)HttpStatusCode.BadRequest,
            };
        }

        var result = await SendAnonymousJsonAsync<AccountLoginSessionData>(HttpMethod.Post, "/api/auth/register/confirm",
            new
            {
                email = trimmedEmail,
                username = trimmedUsername,
                password,
                code = code.Trim(),
                device_id = _settings.Identity.DeviceId,
                device_name = _settings.Identity.DeviceName,
                os_version = Environment.OSVersion.VersionString,
                device_secret = _settings.Identity.DeviceSecret
            });
        // A session is applied only when a Stoken came back. Other outcomes, such as a captcha
        // challenge, are simply returned to the caller.
        if (result.Ok && result.Data is not null && !string.IsNullOrWhiteSpace(result.Data.Stoken))
            ApplyLoginSession(trimmedEmail, result.Data);
        return result;
    }

    // -------------------------------------------------------------------
    // Recovery (forgot password / recovery-email login)
    // -------------------------------------------------------------------

    public Task<AccountApiResult<RecoveryLookupData>> LookupAccountRecoveryAsync(string email)
        => SendAnonymousJsonAsync<RecoveryLookupData>(HttpMethod.Post, "/api/auth/recovery/lookup",
            new { email = email.Trim() });

    /// <summary>
    /// The channel is trimmed and lowercased so the server receives one spelling regardless of
    /// input.
    /// </summary>
    public Task<AccountApiResult<AccountChallengeInfo>> StartResetPasswordSendCodeAsync(
        string recoveryToken,
        string channel,
        string confirmEmail)
        => SendAnonymousJsonAsync<AccountChallengeInfo>(HttpMethod.Post,
            "/api/auth/reset-password/send-code",
            new
            {
                recovery_token = recoveryToken.Trim(),
                channel = channel.Trim().ToLowerInvariant(),
                confirm_email = confirmEmail.Trim(),
            });

    public Task<AccountApiResult<object>> ConfirmResetPasswordAsync(
        string recoveryToken,
        string channel,
        string confirmEmail,
        string code,
        string newPassword)
        => SendAnonymousJsonAsync<object>(HttpMethod.Post,
            "/api/auth/reset-password/confirm",
            new
            {
                recovery_token = recoveryToken.Trim(),
                channel = channel.Trim().ToLowerInvariant(),
                confirm_email = confirmEmail.Trim(),
                code = code.Trim(),
                new_password = newPassword,
            });

    public Task<AccountApiResult<AccountChallengeInfo>> StartRecoveryLoginSendCodeAsync(
        string recoveryToken,
        string confirmEmail)
        => SendAnonymousJsonAsync<AccountChallengeInfo>(HttpMethod.Post,
            "/api/auth/recovery-login/send-code",
            new
            {
                recovery_token = recoveryToken.Trim(),
                confirm_email = confirmEmail.Trim(),
            });

    /// <summary>
    /// Recovery login applies the session itself when the response carries a Stoken. Retry is off,
    /// so the one-time code is submitted once.
    /// </summary>
    public async Task<AccountApiResult<AccountLoginSessionData>> ConfirmRecoveryLoginAsync(
        string recoveryToken,
        string confirmEmail,
        string code)
    {
        var result = await SendAnonymousJsonAsync<AccountLoginSessionData>(HttpMethod.Post,
            "/api/auth/recovery-login/confirm",
            new
            {
                recovery_token = recoveryToken.Trim(),
                confirm_email = confirmEmail.Trim(),
                code = code.Trim(),
                device_id = _settings.Identity.DeviceId,
                device_name = _settings.Identity.DeviceName,
                os_version = Environment.OSVersion.VersionString,
                device_secret = _settings.Identity.DeviceSecret,
            },
            retryOnTransient: false);

        if (result.Ok && result.Data is not null && !string.IsNullOrWhiteSpace(result.Data.Stoken))
            ApplyLoginSession(string.Empty, result.Data);
        return result;
    }

    /// <summary>
    /// Sends a GET with the challenge secret in a header and no transient retry, since callers poll
    /// repeatedly anyway. The URL may be server-supplied and is resolved through ResolveServiceUri.
    /// </summary>
    public async Task<AccountApiResult<T>> PollChallengeAsync<T>(string pollUrl, string challengeSecret)
    {
        var raw = await SendWithTransientRetryAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ResolveServiceUri(pollUrl));
            request.Headers.Add("X-Challenge-Secret", challengeSecret);
            return request;
        }, retryOnTransientFailure: false);
        return raw.IsNetworkError
            ? NetworkErrorResult<T>()
            : ParseEnvelope<T>(raw.StatusCode, raw.Body, raw.RetryAfter);
    }

    // -------------------------------------------------------------------
    // QR login
    // -------------------------------------------------------------------

    public Task<AccountApiResult<QrLoginCreateData>> CreateQrLoginAsync()
        => SendAnonymousJsonAsync<QrLoginCreateData>(HttpMethod.Post, "/api/auth/qr/create",
            new
            {
                device_id = _settings.Identity.DeviceId,
                device_name = _settings.Identity.DeviceName,
                os_version = Environment.OSVersion.VersionString,
                device_secret = _settings.Identity.DeviceSecret,
            },
            retryOnTransient: true);

    /// <summary>
    /// Same polling pattern as PollChallengeAsync, using the QR poll secret header.
    /// </summary>
    public async Task<AccountApiResult<QrLoginStatusData>> PollQrLoginStatusAsync(string pollUrl, string pollSecret)
    {
        var raw = await SendWithTransientRetryAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ResolveServiceUri(pollUrl));
            request.Headers.Add("X-QR-Poll-Secret", pollSecret);
            return request;
        }, retryOnTransientFailure: false);
        return raw.IsNetworkError
            ? NetworkErrorResult<QrLoginStatusData>()
            : ParseEnvelope<QrLoginStatusData>(raw.StatusCode, raw.Body, raw.RetryAfter);
    }

    public async Task<AccountApiResult<object>> CancelQrLoginAsync(string qrId, string pollSecret)
    {
        // Serialized once outside the factory; the factory builds a fresh HttpRequestMessage on
        // every attempt because a message cannot be sent twice.
        var jsonPayload = JsonSerializer.Serialize(new { qr_id = qrId }, JsonOptions);
        var raw = await SendWithTransientRetryAsync(() =>
        {
            var request = CreateJsonRequest(HttpMethod.Post, "/api/auth/qr/cancel", jsonPayload);
            request.Headers.Add("X-QR-Poll-Secret", pollSecret);
            return request;
        }, retryOnTransientFailure: false);
        return raw.IsNetworkError
            ? NetworkErrorResult<object>()
            : ParseEnvelope<object>(raw.StatusCode, raw.Body, raw.RetryAfter);
    }

    // -------------------------------------------------------------------
    // OAuth login (desktop browser flow)
    // -------------------------------------------------------------------

    public Task<AccountApiResult<OAuthProvidersData>> GetOAuthProvidersAsync()
        => SendAnonymousJsonAsync<OAuthProvidersData>(HttpMethod.Get,
            "/api/auth/oauth/providers?platform=windows");

    /// <summary>
    /// The provider name is trimmed and lowercased, the platform is fixed, and this device's
    /// identity is attached, with transient retry enabled.
    /// </summary>
    public Task<AccountApiResult<OAuthStartData>> StartOAuthLoginAsync(string provider)
        => SendAnonymousJsonAsync<OAuthStartData>(HttpMethod.Post, "/api/auth/oauth/start",
            new
            {
                provider = provider.Trim().ToLowerInvariant(),
                platform = "windows",
                device_id = _settings.Identity.DeviceId,
                device_name = _settings.Identity.DeviceName,
                os_version = Environment.OSVersion.VersionString,
                device_secret = _settings.Identity.DeviceSecret,
            },
            retryOnTransient: true);

    /// <summary>
    /// Same polling pattern as PollChallengeAsync, using the OAuth secret header.
    /// </summary>
    public async Task<AccountApiResult<OAuthStatusData>> PollOAuthStatusAsync(string pollUrl, string pollSecret)
    {
        var raw = await SendWithTransientRetryAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ResolveServiceUri(pollUrl));
            request.Headers.Add("X-OAuth-Secret", pollSecret);
            return request;
        }, retryOnTransientFailure: false);
        return raw.IsNetworkError
            ? NetworkErrorResult<OAuthStatusData>()
            : ParseEnvelope<OAuthStatusData>(raw.StatusCode, raw.Body, raw.RetryAfter);
    }

    /// <summary>
    /// The state value serializes under the JSON key "state", taken from the variable name.
    /// </summary>
    public async Task<AccountApiResult<object>> CancelOAuthLoginAsync(string state, string pollSecret)
    {
        var jsonPayload = JsonSerializer.Serialize(new { state }, JsonOptions);
        var raw = await SendWithTransientRetryAsync(() =>
        {
            var request = CreateJsonRequest(HttpMethod.Post, "/api/auth/oauth/cancel", jsonPayload);
            request.Headers.Add("X-OAuth-Secret", pollSecret);
            return request;
        }, retryOnTransientFailure: false);
        return raw.IsNetworkError
            ? NetworkErrorResult<object>()
            : ParseEnvelope<object>(raw.StatusCode, raw.Body, raw.RetryAfter);
    }

    // -------------------------------------------------------------------
    // OAuth account binding
    // -------------------------------------------------------------------

    public Task<AccountApiResult<OAuthBindingsData>> GetOAuthBindingsAsync()
        => SendAuthenticatedJsonAsync<OAuthBindingsData>(HttpMethod.Get,
            "/api/account/oauth/bindings?platform=windows");

    /// <summary>
    /// Authenticated binding start; it needs a usable or rotatable Ltoken, otherwise it returns the
    /// local 403 result.
    /// </summary>
    public Task<AccountApiResult<OAuthStartData>> StartOAuthBindAsync(string provider)
        => SendAuthenticatedJsonAsync<OAuthStartData>(HttpMethod.Post, "/api/account/oauth/bind/start",
            new
            {
                provider = provider.Trim().ToLowerInvariant(),
                platform = "windows",
            },
            retryOnTransient: true);

    /// <summary>
    /// No retry, so the unbind request is sent at most once per call.
    /// </summary>
    public Task<AccountApiResult<object>> UnbindOAuthProviderAsync(string provider)
        => SendAuthenticatedJsonAsync<object>(HttpMethod.Post, "/api/account/oauth/unbind",
            new { provider = provider.Trim().ToLowerInvariant() },
            retryOnTransient: false);

    /// <summary>
    /// Copies a login response into the fields, saves the session, raises LoginSessionApplied,
    /// adopts a server-assigned device ID if one differs, raises SessionChanged and starts a device
    /// refresh. Every login path that receives a Stoken ends here.
    /// </summary>
    public void ApplyLoginSession(string email, AccountLoginSessionData loginData)
    {
        // The server's device ID is normalized before the length checks below; a blank ID becomes
        // empty and fails them.
        var authenticatedDeviceId = string.IsNullOrWhiteSpace(loginData.DeviceId)
            ? string.Empty
            : DeviceIdentity.NormalizeDeviceId(loginData.DeviceId);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _userId = loginData.UserId;
        _hasEmail = loginData.HasEmail;
        _hasRecoveryEmail = loginData.HasRecoveryEmail;
        _hasPassword = loginData.HasPassword;
        _twoFaEnabled = loginData.TwoFaEnabled;
        // The email is kept only when the account reports having one, otherwise it is blanked; the
        // recovery email below follows the same rule.
        _email = _hasEmail ? loginData.Email ?? string.Empty : string.Empty;
        _recoveryEmail = _hasRecoveryEmail ? loginData.RecoveryEmail ?? string.Empty : string.Empty;
        // A blank username from the server keeps the current value instead of erasing it.
        if (!string.IsNullOrWhiteSpace(loginData.Username))
            _username = loginData.Username;
        _avatarData = loginData.AvatarData;
        _stoken = loginData.Stoken;
        // Relative seconds become absolute Unix time. For example, now 1,700,000,000 plus
        // 2,592,000 gives 1,702,592,000. Zero or negative means no known expiry.
        _stokenExpiresAtUnix = loginData.StokenExpiresIn > 0 ? now + loginData.StokenExpiresIn : 0;
        _ltoken = loginData.Ltoken;
        _ltokenExpiresAtUnix = loginData.LtokenExpiresIn > 0 ? now + loginData.LtokenExpiresIn : 0;
        // The server's device ID is used only if it is 6 to 12 characters after normalization;
        // otherwise the local settings ID is recorded.
        _boundDeviceId = authenticatedDeviceId.Length >= 6 &&
            authenticatedDeviceId.Length <= 12
            ? authenticatedDeviceId
            : _settings.Identity.DeviceId;
        // A blank status is derived from the Locked flag; an explicit "locked" status also sets
        // _isLocked below, whatever the flag says.
        _accountStatus = string.IsNullOrWhiteSpace(loginData.AccountStatus)
            ? loginData.Locked ? "locked" : "active"
            : loginData.AccountStatus;
        _isLocked = loginData.Locked || string.Equals(_accountStatus, "locked", StringComparison.OrdinalIgnoreCase);
        _lockedAt = loginData.LockedAt;
        // Saved before the events fire, so handlers that read the file or the properties see the
        // new session.
        SavePersistedSession();
        LoginSessionApplied?.Invoke();
        // Settings adopt the server-assigned ID only when it is valid and differs from the local
        // one, after LoginSessionApplied has fired.
        if (authenticatedDeviceId.Length >= 6 &&
            authenticatedDeviceId.Length <= 12 &&
            !string.Equals(authenticatedDeviceId, _settings.Identity.DeviceId, StringComparison.Ordinal))
        {
            _settings.AdoptAssignedDeviceId(authenticatedDeviceId);
        }

        SessionChanged?.Invoke();
        // The device refresh is not awaited; its result updates the list through
        // UpdateSameAccountDevicesFromPush.
        _ = RefreshDevicesAsync();
    }

    /// <summary>
    /// Public entry for rotation. A still-running task is returned to every caller; a finished one
    /// is replaced by a new exchange.
    /// </summary>
    public Task<AccountApiResult<AccountLtokenIssueData>> RotateLtokenAsync()
    {
        lock (_rotateInFlightLock)
        {
            if (_rotateInFlight is { IsCompleted: false } inflight)
                return inflight;
            var task = RotateLtokenInternalAsync();
            _rotateInFlight = task;
            return task;
        }
    }

    /// <summary>
    /// Exchanges the Stoken for a new Ltoken under _authLock. The staleLtoken argument is passed
    /// only by the 403 retry path to describe the token the server just rejected.
    /// </summary>
    private async Task<AccountApiResult<AccountLtokenIssueData>> RotateLtokenInternalAsync(string? staleLtoken = null)
    {
        var sessionUpdated = false;
        var clearSessionOnForbidden = false;
        AccountApiResult<AccountLtokenIssueData> parsed;
        await _authLock.WaitAsync();
        try
        {
            // If a different, unexpired Ltoken is already held, another caller rotated while this
            // one waited for the lock, so current state is returned as a success without
            // contacting the server.
            if (!string.IsNullOrEmpty(staleLtoken)
                && !string.IsNullOrEmpty(_ltoken)
                && !string.Equals(_ltoken, staleLtoken, StringComparison.Ordinal)
                && !IsLtokenExpiredLocally())
            {
                return new AccountApiResult<AccountLtokenIssueData>
                {
                    Ok = true,
                    HttpStatusCode = (int)HttpStatusCode.OK,
                    Code = OsmiumErrorCode.Ok,
                    Data = new AccountLtokenIssueData
                    {
                        UserId = _userId,
                        Email = _email,
                        RecoveryEmail = _recoveryEmail,
                        HasRecoveryEmail = _hasRecoveryEmail,
                        Username = _username,
                        AvatarData = _avatarData,
                        Ltoken = _ltoken,
                        AccountStatus = _accountStatus,
                        Locked = _isLocked,
                        LockedAt = _lockedAt,
                        HasEmail = _hasEmail,
                        HasPassword = _hasPassword,
                        TwoFaEnabled = _twoFaEnabled,
                        DeviceId = _boundDeviceId
                    }
                };
            }

            // The Stoken is captured so that a logout or new login during the request can be
            // detected afterwards.
            var usedStoken = _stoken;
            if (string.IsNullOrWhiteSpace(usedStoken) || IsStokenExpiredLocally())
            {
                // A missing or expired Stoken clears the session (keeping email and profile) while
                // the lock is held and returns the local 403 result.
                ClearSessionState(clearEmail: false);
                return UnauthorizedResult<AccountLtokenIssueData>();
            }

            // The Stoken goes in the X-SToken header with an empty JSON object body, and transient
            // retry is enabled.
            var raw = await SendWithTransientRetryAsync(() =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, ResolveServiceUri("/api/auth/ltoken"));
                request.Headers.Add("X-SToken", usedStoken);
                request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                return request;
            }, retryOnTransientFailure: true);

            if (raw.IsNetworkError)
                return NetworkErrorResult<AccountLtokenIssueData>();

            parsed = ParseEnvelope<AccountLtokenIssueData>(raw.StatusCode, raw.Body, raw.RetryAfter);
            // If the Stoken changed during the request, the response belongs to an older session
            // and is discarded as unauthorized rather than overwriting newer state.
            if (!string.Equals(_stoken, usedStoken, StringComparison.Ordinal))
                return UnauthorizedResult<AccountLtokenIssueData>();

            if (parsed.Ok && parsed.Data is not null && !string.IsNullOrWhiteSpace(parsed.Data.Ltoken))
            {
                // A valid-length bound device ID other than "000000" that differs from this
                // machine's ID means the session is tied to another device. The session is cleared
                // and the call reports unauthorized.
                var normalizedId = DeviceIdentity.NormalizeDeviceId(parsed.Data.DeviceId);
                if (normalizedId.Length >= 6 &&
                    normalizedId.Length <= 12 &&
                    normalizedId != "000000" &&
                    !string.Equals(normalizedId, _settings.Identity.DeviceId, StringComparison.Ordinal))
                {
                    _log.Warn("Account session no longer matches this device. Sign in again to restore the session.");
                    ClearSessionState(clearEmail: false);
                    return UnauthorizedResult<AccountLtokenIssueData>();
                }

                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Blank user IDs and usernames in the response keep the current values; the email
                // keeps its old value when the account has one but the response omits it.
                if (!string.IsNullOrWhiteSpace(parsed.Data.UserId))
                    _userId = parsed.Data.UserId;
                _hasEmail = parsed.Data.HasEmail;
                _hasRecoveryEmail = parsed.Data.HasRecoveryEmail;
                _hasPassword = parsed.Data.HasPassword;
                _twoFaEnabled = parsed.Data.TwoFaEnabled;
                _email = _hasEmail
                    ? !string.IsNullOrWhiteSpace(parsed.Data.Email) ? parsed.Data.Email : _email
                    : string.Empty;
                _recoveryEmail = _hasRecoveryEmail ? parsed.Data.RecoveryEmail ?? string.Empty : string.Empty;
                if (!string.IsNullOrWhiteSpace(parsed.Data.Username))
                    _username = parsed.Data.Username;
                _avatarData = parsed.Data.AvatarData;
                _ltoken = parsed.Data.Ltoken;
                // Only the Ltoken expiry changes here; the Stoken and its expiry stay untouched by
                // rotation.
                _ltokenExpiresAtUnix = parsed.Data.ExpiresIn > 0 ? now + parsed.Data.ExpiresIn : 0;
                _accountStatus = string.IsNullOrWhiteSpace(parsed.Data.AccountStatus)
                    ? parsed.Data.Locked ? "locked" : "active"
                    : parsed.Data.AccountStatus;
                _isLocked = parsed.Data.Locked ||
                    string.Equals(_accountStatus, "locked", StringComparison.OrdinalIgnoreCase);
                _lockedAt = parsed.Data.LockedAt;
                // The bound device ID is replaced only by a server value of valid length.
                if (normalizedId.Length >= 6 &&
                    normalizedId.Length <= 12)
                    _boundDeviceId = normalizedId;
                // This save writes the refreshed profile fields; the Ltoken itself is never part
                // of the saved data.
                SavePersistedSession();
                sessionUpdated = true;
            }
            else if (raw.StatusCode == (int)HttpStatusCode.Forbidden)
            {
                // A 403 with no new token means the Stoken was rejected. The session is cleared
                // after the lock is released below.
                clearSessionOnForbidden = true;
            }
        }
        finally
        {
            _authLock.Release();
        }

        // Events are raised outside the lock, so a handler that starts another rotation does not
        // wait on this one.
        if (clearSessionOnForbidden)
            ClearSessionState(clearEmail: false);
        else if (sessionUpdated)
            SessionChanged?.Invoke();

        return parsed;
    }

    /// <summary>
    /// Logs out on the server only when a locally valid Ltoken exists, forwarding revokeAll. Local
    /// state is cleared whatever the server answers, and without an Ltoken a synthetic success is
    /// returned.
    /// </summary>
    public async Task<AccountApiResult<object>> LogoutAsync(bool revokeAll = false)
    {
        AccountApiResult<object> result;
        if (HasLtoken)
        {
            result = await SendAuthenticatedJsonAsync<object>(HttpMethod.Post, "/api/auth/logout",
                new
                {
                    revoke_all = revokeAll,
                    device_id = _settings.Identity.DeviceId,
                });
        }
        else
        {
            result = new AccountApiResult<object> { Ok = true, HttpStatusCode = (int)HttpStatusCode.OK, Code = OsmiumErrorCode.Ok };
        }

        ClearSessionState(clearEmail: false);
        return result;
    }

    /// <summary>
    /// Clears local state only, keeping email and profile; no request is sent.
    /// </summary>
    public void HandleRemoteRevoked()
        => ClearSessionState(clearEmail: false);

    /// <summary>
    /// Applies the same field rules as rotation, except tokens, and saves and notifies only on
    /// success with data.
    /// </summary>
    public async Task<AccountApiResult<AccountStatusData>> GetAccountStatusAsync()
    {
        var result = await SendAuthenticatedJsonAsync<AccountStatusData>(HttpMethod.Get, "/api/account/status");
        if (result.Ok && result.Data is not null)
        {
            if (!string.IsNullOrWhiteSpace(result.Data.UserId))
                _userId = result.Data.UserId;
            _hasEmail = result.Data.HasEmail;
            _hasRecoveryEmail = result.Data.HasRecoveryEmail;
            _hasPassword = result.Data.HasPassword;
            _twoFaEnabled = result.Data.TwoFaEnabled;
            _email = _hasEmail
                ? !string.IsNullOrWhiteSpace(result.Data.Email) ? result.Data.Email : _email
                : string.Empty;
            _recoveryEmail = _hasRecoveryEmail ? result.Data.RecoveryEmail ?? string.Empty : string.Empty;
            if (!string.IsNullOrWhiteSpace(result.Data.Username))
                _username = result.Data.Username;
            _avatarData = result.Data.AvatarData;
            _accountStatus = string.IsNullOrWhiteSpace(result.Data.AccountStatus)
                ? result.Data.Locked ? "locked" : "active"
                : result.Data.AccountStatus;
            _isLocked = result.Data.Locked || string.Equals(_accountStatus, "locked", StringComparison.OrdinalIgnoreCase);
            _lockedAt = result.Data.LockedAt;
            SavePersistedSession();
            SessionChanged?.Invoke();
        }
        return result;
    }

    /// <summary>
    /// Null arguments are serialized as JSON nulls. On success the avatar is taken from the
    /// response even when null, while a blank returned username keeps the current one.
    /// </summary>
    public async Task<AccountApiResult<AccountProfileUpdateData>> UpdateProfileAsync(
        string? username,
        string? avatarData)
    {
        var result = await SendAuthenticatedJsonAsync<AccountProfileUpdateData>(
            HttpMethod.Post, "/api/account/profile",
            new
            {
                username,
                avatar_data = avatarData,
            });
        if (result.Ok && result.Data is not null)
        {
            if (!string.IsNullOrWhiteSpace(result.Data.Username))
                _username = result.Data.Username;
            _avatarData = result.Data.AvatarData;
            SavePersistedSession();
            SessionChanged?.Invoke();
        }
        return result;
    }

    public Task<AccountApiResult<AccountChallengeInfo>> StartChangeEmailSendCodeAsync(
        string? currentPassword,
        string? currentEmail,
        string newEmail)
    {
        // A dictionary is used so optional keys are left out entirely instead of being sent as
        // null.
        var payload = new Dictionary<string, object?>
        {
            ["new_email"] = newEmail.Trim(),
        };
        if (!string.IsNullOrEmpty(currentPassword))
            payload["password"] = currentPassword;
        if (!string.IsNullOrWhiteSpace(currentEmail))
            payload["current_email"] = currentEmail.Trim();

        return SendAuthenticatedJsonAsync<AccountChallengeInfo>(
            HttpMethod.Post, "/api/account/email/send-code", payload);
    }

    public async Task<AccountApiResult<AccountEmailUpdateData>> ConfirmChangeEmailAsync(
        string? currentPassword,
        string newEmail,
        string code)
    {
        var payload = new Dictionary<string, object?>
        {
            ["new_email"] = newEmail.Trim(),
            ["code"] = code.Trim(),
        };
        if (!string.IsNullOrEmpty(currentPassword))
            payload["password"] = currentPassword;

        var result = await SendAuthenticatedJsonAsync<AccountEmailUpdateData>(
            HttpMethod.Post, "/api/account/email/confirm", payload);
        // Local state changes only when the response carries a non-blank email.
        if (result.Ok && result.Data is not null && !string.IsNullOrWhiteSpace(result.Data.Email))
        {
            _email = result.Data.Email;
            _hasEmail = result.Data.HasEmail;
            _hasPassword = result.Data.HasPassword;
            SavePersistedSession();
            SessionChanged?.Invoke();
        }
        return result;
    }

    // -------------------------------------------------------------------
    // Recovery email
    // -------------------------------------------------------------------

    public Task<AccountApiResult<AccountChallengeInfo>> StartBindRecoveryEmailSendCodeAsync(
        string password,
        string currentEmail,
        string recoveryEmail)
        => SendAuthenticatedJsonAsync<AccountChallengeInfo>(
            HttpMethod.Post, "/api/account/recovery-email/send-code",
            new
            {
                password,
                current_email = currentEmail.Trim(),
                recovery_email = recoveryEmail.Trim(),
            });

    /// <summary>
    /// On success the recovery email is replaced by the response value, and a missing value becomes
    /// empty.
    /// </summary>
    public async Task<AccountApiResult<AccountRecoveryEmailUpdateData>> ConfirmBindRecoveryEmailAsync(string password, string recoveryEmail, string code)
    {
        var result = await SendAuthenticatedJsonAsync<AccountRecoveryEmailUpdateData>(
            HttpMethod.Post, "/api/account/recovery-email/confirm",
            new
            {
                password,
                recovery_email = recoveryEmail.Trim(),
                code = code.Trim(),
            });
        if (result.Ok && result.Data is not null)
        {
            _hasRecoveryEmail = result.Data.HasRecoveryEmail;
            _recoveryEmail = result.Data.RecoveryEmail ?? string.Empty;
            SavePersistedSession();
            SessionChanged?.Invoke();
        }
        return result;
    }

    public Task<AccountApiResult<AccountChallengeInfo>> StartRemoveRecoveryEmailSendCodeAsync(
        string password,
        string confirmEmail)
        => SendAuthenticatedJsonAsync<AccountChallengeInfo>(
            HttpMethod.Post, "/api/account/recovery-email/remove/send-code",
            new
            {
                password,
                confirm_email = confirmEmail.Trim(),
            });

    /// <summary>
    /// Same update as binding: the response flags decide whether a recovery email remains.
    /// </summary>
    public async Task<AccountApiResult<AccountRecoveryEmailUpdateData>> ConfirmRemoveRecoveryEmailAsync(
        string password,
        string code)
    {
        var result = await SendAuthenticatedJsonAsync<AccountRecoveryEmailUpdateData>(
            HttpMethod.Post, "/api/account/recovery-email/remove/confirm",
            new
            {
                password,
                code = code.Trim(),
            });
        if (result.Ok && result.Data is not null)
        {
            _hasRecoveryEmail = result.Data.HasRecoveryEmail;
            _recoveryEmail = result.Data.RecoveryEmail ?? string.Empty;
            SavePersistedSession();
            SessionChanged?.Invoke();
        }
        return result;
    }

    public Task<AccountApiResult<AccountChallengeInfo>> StartSetPasswordSendCodeAsync(string confirmEmail)
        => SendAuthenticatedJsonAsync<AccountChallengeInfo>(HttpMethod.Post, "/api/account/password/send-code",
            new { confirm_email = confirmEmail.Trim() });

    /// <summary>
    /// Setting a password updates the profile flags, saves, notifies and starts a device refresh
    /// without awaiting it.
    /// </summary>
    public async Task<AccountApiResult<AccountPasswordSetData>> ConfirmSetPasswordAsync(string code, string newPassword)
    {
        var result = await SendAuthenticatedJsonAsync<AccountPasswordSetData>(HttpMethod.Post, "/api/account/password/confirm",
            new
            {
                code = code.Trim(),
                new_password = newPassword
            });
        if (result.Ok && result.Data is not null)
        {
            _hasEmail = result.Data.HasEmail;
            _hasPassword = result.Data.HasPassword;
            SavePersistedSession();
            SessionChanged?.Invoke();
            _ = RefreshDevicesAsync();
        }
        return result;
    }

    public Task<AccountApiResult<AccountChallengeInfo>> SendLockCodeAsync(string confirmEmail)
        => SendAuthenticatedJsonAsync<AccountChallengeInfo>(HttpMethod.Post, "/api/account/lock/send-code",
            new { confirm_email = confirmEmail.Trim() });

    /// <summary>
    /// On success the account is marked locked with the server's lock time. Account status is not
    /// part of the saved session, so nothing is written to disk.
    /// </summary>
    public async Task<AccountApiResult<AccountStatusData>> ConfirmLockAsync(string code)
    {
        var result = await SendAuthenticatedJsonAsync<AccountStatusData>(HttpMethod.Post, "/api/account/lock/confirm",
            new { code = code.Trim() });
        if (result.Ok && result.Data is not null)
        {
            _accountStatus = "locked";
            _isLocked = true;
            _lockedAt = result.Data.LockedAt;
            SessionChanged?.Invoke();
        }
        return result;
    }

    public Task<AccountApiResult<AccountChallengeInfo>> SendUnlockCodeAsync(string confirmEmail, string channel = "primary")
        => SendAuthenticatedJsonAsync<AccountChallengeInfo>(HttpMethod.Post, "/api/account/unlock/send-code",
            new { confirm_email = confirmEmail.Trim(), channel = channel.Trim().ToLowerInvariant() });

    /// <summary>
    /// On success the account is marked active and the lock time is cleared; like locking, this
    /// changes memory only.
    /// </summary>
    public async Task<AccountApiResult<AccountStatusData>> ConfirmUnlockAsync(string code, string channel = "primary")
    {
        var result = await SendAuthenticatedJsonAsync<AccountStatusData>(HttpMethod.Post, "/api/account/unlock/confirm",
            new { code = code.Trim(), channel = channel.Trim().ToLowerInvariant() });
        if (result.Ok && result.Data is not null)
        {
            _accountStatus = "active";
            _isLocked = false;
            _lockedAt = null;
            SessionChanged?.Invoke();
        }
        return result;
    }

    /// <summary>
    /// A successful delete clears every field including email and username, so SavePersistedSession
    /// then deletes the session file.
    /// </summary>
    public async Task<AccountApiResult<object>> DeleteAccountAsync(string password)
    {
        var result = await SendAuthenticatedJsonAsync<object>(HttpMethod.Post, "/api/account/delete",
            new
            {
                password,
                confirm = true
            });
        if (result.Ok)
            ClearSessionState(clearEmail: true);
        return result;
    }

    /// <summary>
    /// Fetches the device list and publishes it through the same ordering and event path as a
    /// server push.
    /// </summary>
    public async Task<AccountApiResult<AccountDevicesListData>> RefreshDevicesAsync()
    {
        var result = await SendAuthenticatedJsonAsync<AccountDevicesListData>(HttpMethod.Get, "/api/account/devices");
        if (result.Ok && result.Data is not null)
            UpdateSameAccountDevicesFromPush(result.Data.Devices);
        return result;
    }

    /// <summary>
    /// The returned list replaces the cached one. If the removed ID is this machine's, the local
    /// session is cleared as well.
    /// </summary>
    public async Task<AccountApiResult<AccountDevicesListData>> RemoveDeviceAsync(string deviceId)
    {
        var result = await SendAuthenticatedJsonAsync<AccountDevicesListData>(HttpMethod.Post, "/api/account/devices/remove",
            new { device_id = deviceId });
        if (result.Ok && result.Data is not null)
        {
            var normalized = DeviceIdentity.NormalizeDeviceId(deviceId);
            UpdateSameAccountDevicesFromPush(result.Data.Devices);
            if (normalized == _settings.Identity.DeviceId)
                ClearSessionState(clearEmail: false);
            if (!string.IsNullOrEmpty(normalized))
            {
                // Exceptions from DeviceRemoved handlers are swallowed so the HTTP result still
                // reaches the caller.
                try { DeviceRemoved?.Invoke(normalized); }
                catch { /* subscribers must not break the HTTP flow */ }
            }
        }
        return result;
    }

    /// <summary>
    /// The ID is normalized and a null name is sent as an empty string.
    /// </summary>
    public async Task<AccountApiResult<AccountDevicesListData>> RenameDeviceAsync(string deviceId, string? customName)
    {
        var result = await SendAuthenticatedJsonAsync<AccountDevicesListData>(
            HttpMethod.Post, "/api/account/devices/rename",
            new { device_id = DeviceIdentity.NormalizeDeviceId(deviceId), custom_name = customName?.Trim() ?? string.Empty });
        if (result.Ok && result.Data is not null)
            UpdateSameAccountDevicesFromPush(result.Data.Devices);
        return result;
    }

    /// <summary>
    /// Retry is off, so a gateway error never causes the power command to be sent a second time.
    /// </summary>
    public Task<AccountApiResult<AccountDevicePowerResultData>> SendDevicePowerCommandAsync(string deviceId, string action)
        => SendAuthenticatedJsonAsync<AccountDevicePowerResultData>(HttpMethod.Post, "/api/account/devices/power",
            new
            {
                device_id = DeviceIdentity.NormalizeDeviceId(deviceId),
                action = action.Trim().ToLowerInvariant()
            }, retryOnTransient: false);

    public Task<AccountApiResult<AccountLoginHistoryData>> GetLoginHistoryAsync()
        => SendAuthenticatedJsonAsync<AccountLoginHistoryData>(HttpMethod.Get, "/api/account/login-history");

    public Task<AccountApiResult<AccountRemoteHistoryData>> GetRemoteHistoryAsync()
        => SendAuthenticatedJsonAsync<AccountRemoteHistoryData>(HttpMethod.Get, "/api/account/remote-history");

    public Task<AccountApiResult<QuickLaunchAppsListData>> GetQuickLaunchAppsAsync()
        => SendAuthenticatedJsonAsync<QuickLaunchAppsListData>(HttpMethod.Get, "/api/account/quick-launch/apps");

    /// <summary>
    /// A blank icon is sent as null; the other fields are trimmed and the device ID normalized.
    /// </summary>
    public Task<AccountApiResult<QuickLaunchAddResultData>> AddQuickLaunchAppAsync(
        string deviceId,
        string name,
        string exePath,
        string? iconData)
        => SendAuthenticatedJsonAsync<QuickLaunchAddResultData>(HttpMethod.Post, "/api/account/quick-launch/apps",
            new
            {
                device_id = DeviceIdentity.NormalizeDeviceId(deviceId),
                name = name.Trim(),
                exe_path = exePath.Trim(),
                icon_data = string.IsNullOrWhiteSpace(iconData) ? null : iconData.Trim(),
            }, retryOnTransient: false);

    public Task<AccountApiResult<object>> DeleteQuickLaunchAppAsync(string appId)
        => SendAuthenticatedJsonAsync<object>(HttpMethod.Post, "/api/account/quick-launch/apps/delete",
            new { app_id = appId.Trim() }, retryOnTransient: false);

    public Task<AccountApiResult<AccountBlacklistData>> GetBlacklistAsync()
        => SendAuthenticatedJsonAsync<AccountBlacklistData>(HttpMethod.Get, "/api/account/blacklist");

    public Task<AccountApiResult<object>> RemoveBlacklistUserAsync(string blockedUserId)
        => SendAuthenticatedJsonAsync<object>(HttpMethod.Post, "/api/account/blacklist/remove",
            new { blocked_user_id = blockedUserId });

    // -------------------------------------------------------------------
    // 2FA & Login Keys
    // -------------------------------------------------------------------

    public Task<AccountApiResult<AccountLoginSessionData>> VerifyTwoFaLoginAsync(string twoFaToken, string code)
        => SendAnonymousJsonAsync<AccountLoginSessionData>(HttpMethod.Post, "/api/auth/login/2fa/verify",
            new { two_fa_token = twoFaToken.Trim(), code = code.Trim() },
            retryOnTransient: false);

    /// <summary>
    /// The session is applied only when a Stoken comes back. Retry is off, so the key is submitted
    /// once per call.
    /// </summary>
    public async Task<AccountApiResult<AccountLoginSessionData>> LoginWithKeyAsync(string loginKey)
    {
        var result = await SendAnonymousJsonAsync<AccountLoginSessionData>(HttpMethod.Post, "/api/auth/login/key",
            new
            {
                login_key = loginKey.Trim(),
                device_id = _settings.Identity.DeviceId,
                device_name = _settings.Identity.DeviceName,
                os_version = Environment.OSVersion.VersionString,
                device_secret = _settings.Identity.DeviceSecret,
            },
            retryOnTransient: false);

        if (result.Ok && result.Data is not null && !string.IsNullOrWhiteSpace(result.Data.Stoken))
            ApplyLoginSession(result.Data.Email, result.Data);
        return result;
    }

    public Task<AccountApiResult<TwoFaSetupStartData>> StartTwoFaSetupAsync(string password)
        => SendAuthenticatedJsonAsync<TwoFaSetupStartData>(HttpMethod.Post, "/api/account/2fa/setup/start",
            new { password }, retryOnTransient: false);

    /// <summary>
    /// The 2FA flag is set from Ok alone, whether or not the response carries data; it is then
    /// saved and announced.
    /// </summary>
    public async Task<AccountApiResult<TwoFaToggleResultData>> ConfirmTwoFaSetupAsync(string setupToken, string code)
    {
        var result = await SendAuthenticatedJsonAsync<TwoFaToggleResultData>(HttpMethod.Post, "/api/account/2fa/setup/confirm",
            new { setup_token = setupToken.Trim(), code = code.Trim() }, retryOnTransient: false);
        if (result.Ok)
        {
            _twoFaEnabled = true;
            SavePersistedSession();
            SessionChanged?.Invoke();
        }
        return result;
    }

    /// <summary>
    /// Mirrors setup: Ok alone clears the flag, which is then saved and announced.
    /// </summary>
    public async Task<AccountApiResult<TwoFaToggleResultData>> RemoveTwoFaAsync(string password)
    {
        var result = await SendAuthenticatedJsonAsync<TwoFaToggleResultData>(HttpMethod.Post, "/api/account/2fa/remove",
            new { password }, retryOnTransient: false);
        if (result.Ok)
        {
            _twoFaEnabled = false;
            SavePersistedSession();
            SessionChanged?.Invoke();
        }
        return result;
    }

    public Task<AccountApiResult<LoginKeysListData>> GetLoginKeysAsync()
        => SendAuthenticatedJsonAsync<LoginKeysListData>(HttpMethod.Get, "/api/account/login-keys");

    public Task<AccountApiResult<AccountChallengeInfo>> StartCreateLoginKeySendCodeAsync(string confirmEmail)
        => SendAuthenticatedJsonAsync<AccountChallengeInfo>(HttpMethod.Post, "/api/account/login-keys/send-code",
            new { confirm_email = confirmEmail.Trim() });

    public Task<AccountApiResult<LoginKeyCreateData>> CreateLoginKeyAsync(string code, string name)
        => SendAuthenticatedJsonAsync<LoginKeyCreateData>(HttpMethod.Post, "/api/account/login-keys/create",
            new { code = code.Trim(), name = name.Trim() }, retryOnTransient: false);

    public Task<AccountApiResult<object>> DeleteLoginKeyAsync(string id)
        => SendAuthenticatedJsonAsync<object>(HttpMethod.Post, "/api/account/login-keys/delete",
            new { id = id.Trim() }, retryOnTransient: false);

    /// <summary>
    /// Maps a result code to user text through the localizer, falling back to English. Cooldown
    /// codes include the wait time when one is known, and unknown codes fall back on the HTTP
    /// status and then on a generic message.
    /// </summary>
    public string FormatFriendlyError(int code, int statusCode = 0, TimeSpan? retryAfter = null)
    {
        // A localized string is accepted only if it is non-empty and not an echo of the key.
        string? Tr(string key, string fallback)
        {
            if (Localizer is { } loc)
            {
                var localized = loc(key, Array.Empty<object?>());
                if (!string.IsNullOrEmpty(localized) && localized != key)
                    return localized;
            }
            return fallback;
        }

        // The wait is rounded up to whole seconds and shown in its largest units only. For
        // example, 3725.2 s becomes 3726, shown as "1h 2m"; 90 becomes "1m"; 45 becomes "45s".
        // Null or non-positive waits give empty text.
        string FormatWaitDuration(TimeSpan? wait)
        {
            if (wait is null)
                return string.Empty;

            var totalSeconds = (long)Math.Ceiling(wait.Value.TotalSeconds);
            if (totalSeconds <= 0)
                return string.Empty;

            var hours = totalSeconds / 3600;
            var minutes = (totalSeconds % 3600) / 60;
            var seconds = totalSeconds % 60;
            if (hours > 0 && minutes > 0)
                return FormatLocalized("Acc_WaitHoursMinsFmt", "{0}h {1}m", hours, minutes);
            if (hours > 0)
                return FormatLocalized("Acc_WaitHoursFmt", "{0}h", hours);
            if (minutes > 0)
                return FormatLocalized("Acc_WaitMinsFmt", "{0}m", minutes);
            return FormatLocalized("Acc_WaitSecsFmt", "{0}s", seconds);
        }

        // Computed once; an empty result makes the cooldown cases below use their wording with no
        // duration.
        var waitText = FormatWaitDuration(retryAfter);
        return code switch
        {
            OsmiumErrorCode.AccountLocked or OsmiumErrorCode.AccountAlreadyLocked => Tr("Acc_ErrLocked", "Account is currently locked"),
            OsmiumErrorCode.AccountNotLocked => Tr("Acc_StatusNormal", "Account is not locked"),
            OsmiumErrorCode.InvalidCredentials => Tr("Acc_ErrInvalidCredentials", "Incorrect email or password"),
            OsmiumErrorCode.EmailAlreadyRegistered => Tr("Acc_ErrEmailRegistered", "Email is already registered"),
            OsmiumErrorCode.EmailMismatch => Tr("Acc_ErrEmailMismatch", "Entered email does not match the bound email"),
            OsmiumErrorCode.InvalidEmail or OsmiumErrorCode.InvalidEmailHeader => Tr("Acc_ErrInvalidEmail", "Invalid email address"),
            OsmiumErrorCode.RecoveryEmailNotSet => Tr("Acc_ErrRecoveryEmailNotSet", "No recovery email is set for this account"),
            OsmiumErrorCode.RecoveryEmailAlreadyUsed => Tr("Acc_ErrRecoveryEmailUsed", "This email is already used by another account"),
            OsmiumErrorCode.RecoveryEmailSameAsPrimary => Tr("Acc_ErrRecoveryEmailSameAsPrimary", "Recovery email cannot be the same as the primary email"),
            OsmiumErrorCode.InvalidPassword => Tr("Acc_ErrPasswordLength", "Password must be 8-128 characters"),
            OsmiumErrorCode.PasswordMatchesAccount => Tr("Acc_ErrPasswordMatchesAccount", "Password cannot match your username or email address"),
            OsmiumErrorCode.AccountNotFound => Tr("Acc_ErrAccountNotFound", "Account not found"),
            OsmiumErrorCode.InvalidOtpFormat or OsmiumErrorCode.OtpInvalid => Tr("Acc_ErrOtpInvalid", "Incorrect verification code"),
            OsmiumErrorCode.DeviceLimitExceeded => Tr("Acc_ErrDeviceLimit", "Maximum of 1000 logged-in devices reached; please remove an unused device first"),
            OsmiumErrorCode.PayloadTooLarge or OsmiumErrorCode.InvalidAvatar => Tr("Acc_ErrInvalidAvatar", "Invalid avatar image or file size too large"),
            OsmiumErrorCode.InvalidUsername => Tr("Acc_ErrInvalidUsername", "Please enter a valid username"),
            OsmiumErrorCode.Forbidden or OsmiumErrorCode.AccountAuthRequired => Tr("Acc_ErrAuthRequired", "Please sign in first"),
            OsmiumErrorCode.AccountProfileIncomplete => Tr("Acc_ErrProfileIncomplete", "Please link an email address and set a login password first"),
            OsmiumErrorCode.AccountEmailRequired => Tr("Acc_ErrEmailRequired", "Please link an email address first"),
            OsmiumErrorCode.PasswordAlreadySet => Tr("Acc_ErrPasswordAlreadySet", "A login password is already set for this account"),
            OsmiumErrorCode.OAuthAlreadyBound => Tr("Acc_ErrOAuthAlreadyBound", "This account is already linked to another Osmium account"),
            OsmiumErrorCode.OAuthProviderAlreadyBound => Tr("Acc_ErrOAuthProviderAlreadyBound", "This sign-in method is already linked to your account"),
            OsmiumErrorCode.OAuthProviderInvalid => Tr("Acc_ErrOAuthInvalidProvider", "Unsupported sign-in method"),
            OsmiumErrorCode.TwoFaAlreadyEnabled => Tr("Acc_ErrTwoFaAlreadyEnabled", "Two-factor authentication is already enabled"),
            OsmiumErrorCode.TwoFaNotEnabled => Tr("Acc_ErrTwoFaNotEnabled", "Two-factor authentication is not enabled"),
            OsmiumErrorCode.LoginKeyInvalid => Tr("Acc_ErrLoginKeyInvalid", "Invalid or revoked login key"),
            OsmiumErrorCode.NetworkError => Tr("Acc_ErrNetwork", "Network connection failed; please check your connection"),
            OsmiumErrorCode.ChallengeExpired or OsmiumErrorCode.ChallengeNotFound or OsmiumErrorCode.CsrfInvalid
                or OsmiumErrorCode.CaptchaFailed or OsmiumErrorCode.CaptchaUpstreamError or OsmiumErrorCode.TicketExpired
                => Tr("Acc_ErrCaptchaFailed", "Security verification failed or expired"),
            OsmiumErrorCode.QrExpired => Tr("Acc_ErrQrExpired", "QR code has expired; please refresh"),
            OsmiumErrorCode.QrNotFound or OsmiumErrorCode.QrInvalidSignature or OsmiumErrorCode.QrStateInvalid
                => Tr("Acc_ErrQrInvalid", "QR login session is invalid; please refresh"),
            OsmiumErrorCode.QrConfirmCooldown => Tr("Acc_ErrQrCooldown", "Please wait a moment before confirming"),
            OsmiumErrorCode.QrCancelled => Tr("Acc_ErrQrCancelled", "QR login was cancelled"),
            OsmiumErrorCode.OAuthExpired => Tr("Acc_ErrOAuthExpired", "Authorization timed out; please try again"),
            OsmiumErrorCode.OAuthFailed => Tr("Acc_ErrOAuthFailed", "Sign-in was not completed; please try again"),
            OsmiumErrorCode.GeetestNotConfigured => Tr("Acc_ErrGeetestNotConfigured", "Security verification is temporarily unavailable; please try again later"),
            OsmiumErrorCode.SmtpNotConfigured => Tr("Acc_ErrSmtpNotConfigured", "Email verification service is temporarily unavailable; please try again later"),
            OsmiumErrorCode.SmtpSendFailed or OsmiumErrorCode.SmtpTimeout
                => Tr("Acc_ErrSmtpSendFailed", "Failed to send verification email; please try again later"),
            OsmiumErrorCode.OAuthNotConfigured => Tr("Acc_ErrOAuthNotConfigured", "This sign-in method is currently unavailable; please try again later or sign in with email"),
            OsmiumErrorCode.TwoFaInvalid => Tr("Acc_ErrTwoFaInvalid", "Incorrect 2FA verification code"),
            OsmiumErrorCode.TwoFaExpired => Tr("Acc_ErrTwoFaExpired", "2FA session has expired; please sign in again"),
            OsmiumErrorCode.LoginKeyLimitExceeded => Tr("Acc_ErrLoginKeyLimit", "Maximum number of login keys reached"),
            OsmiumErrorCode.VersionUnsupported => Tr("Acc_ErrVersionUnsupported", "This client version is no longer supported; please update Osmium"),
            OsmiumErrorCode.DeviceIdConflict => Tr("Acc_ErrDeviceIdConflict", "Device ID conflict detected; please try again"),
            OsmiumErrorCode.RateLimited or OsmiumErrorCode.UserDailyOpsExceeded or OsmiumErrorCode.ConcurrentOperation
                => Tr("Acc_ErrRateLimited", "Too many requests; please try again shortly"),
            OsmiumErrorCode.RegistrationDailyLimit => Tr("Acc_ErrRegistrationDailyLimit", "Today's registration limit has been reached"),
            OsmiumErrorCode.RecoverySessionExpired => Tr("Acc_ErrRecoverySessionExpired", "Recovery session has expired; please start over"),
            OsmiumErrorCode.EmailConfirmTooManyAttempts => Tr("Acc_ErrEmailConfirmAttempts", "Too many incorrect email verification attempts; please try again later"),
            OsmiumErrorCode.OtpExpired => Tr("Acc_ErrOtpExpired", "Verification code has expired"),
            OsmiumErrorCode.OtpTooManyAttempts => Tr("Acc_ErrOtpAttempts", "Too many verification code attempts"),
            OsmiumErrorCode.OtpCooldown => Tr("Acc_ErrOtpCooldown", "Verification code requested too frequently"),
            OsmiumErrorCode.DeviceOffline => Tr("Power_ErrDeviceOffline", "Target computer is currently offline"),
            OsmiumErrorCode.SelfConnect => Tr("Power_ErrSelfTarget", "Cannot execute remote power command on the current device"),
            OsmiumErrorCode.PowerDisabled => Tr("Power_ErrDisabled", "Remote power control is not enabled in the target computer's settings"),
            OsmiumErrorCode.PowerUnsupported => Tr("Power_ErrUnsupported", "Target device does not support this power operation or has no recorded NIC MAC address"),
            OsmiumErrorCode.PowerCooldown => Tr("Power_ErrCooldown", "Power command sent too frequently; please wait a few seconds"),
            OsmiumErrorCode.UsernameChangeCooldown => string.IsNullOrEmpty(waitText)
                ? Tr("Acc_ErrUsernameCooldown", "Username can only be changed once per hour; please try again later")
                : FormatLocalized("Acc_ErrUsernameCooldownFmt", "Username can only be changed once per hour; please try again in {0}", waitText),
            OsmiumErrorCode.AvatarChangeCooldown => string.IsNullOrEmpty(waitText)
                ? Tr("Acc_ErrAvatarCooldown", "Avatar can only be changed once per hour; please try again later")
                : FormatLocalized("Acc_ErrAvatarCooldownFmt", "Avatar can only be changed once per hour; please try again in {0}", waitText),
            OsmiumErrorCode.EmailChangeCooldown => string.IsNullOrEmpty(waitText)
                ? Tr("Acc_ErrEmailCooldown", "Email can only be changed once every 24 hours; please try again later")
                : FormatLocalized("Acc_ErrEmailCooldownFmt", "Email can only be changed once every 24 hours; please try again in {0}", waitText),
            OsmiumErrorCode.RecoveryEmailChangeCooldown => string.IsNullOrEmpty(waitText)
                ? Tr("Acc_ErrRecoveryEmailCooldown", "Recovery email can only be changed once every 24 hours; please try again later")
                : FormatLocalized("Acc_ErrRecoveryEmailCooldownFmt", "Recovery email can only be changed once every 24 hours; please try again in {0}", waitText),
            OsmiumErrorCode.PasswordResetCooldown => string.IsNullOrEmpty(waitText)
                ? Tr("Acc_ErrPasswordResetCooldown", "Password can only be reset once every 24 hours; please try again later")
                : FormatLocalized("Acc_ErrPasswordResetCooldownFmt", "Password can only be reset once every 24 hours; please try again in {0}", waitText),
            OsmiumErrorCode.ServiceQuotaExceeded or OsmiumErrorCode.InternalError or OsmiumErrorCode.ServerMisconfigured
                => Tr("Acc_ErrServiceBusy", "Service is temporarily unavailable; please try again later"),
            _ => statusCode == (int)HttpStatusCode.Locked
                ? Tr("Acc_ErrLocked", "Account is currently locked")
                : statusCode == (int)HttpStatusCode.TooManyRequests
                    ? Tr("Acc_ErrRateLimited", "Too many requests; please try again shortly")
                    : code > 0
                        ? $"{Tr("Acc_ErrGeneric", "Request failed; please try again")} - {code}"
                        : Tr("Acc_ErrGeneric", "Request failed; please try again")
        };
    }

    /// <summary>
    /// Localized account string with composite-format placeholders (e.g. {0}, {1}).
    /// Placeholders are filled with the active UI culture via <see cref="string.Format(System.IFormatProvider?, string, object?[])"/>.
    /// </summary>
    private string FormatLocalized(string key, string fallbackFmt, params object[] args)
    {
        // The localizer receives the arguments so it can fill its own format; otherwise the
        // English pattern is formatted with the current UI culture.
        if (Localizer is { } loc)
        {
            var localized = loc(key, args);
            if (!string.IsNullOrEmpty(localized) && localized != key)
                return localized;
        }

        return string.Format(CultureInfo.CurrentUICulture, fallbackFmt, args);
    }

    // -------------------------------------------------------------------
    // Networking internals
    // -------------------------------------------------------------------

    private async Task<AccountApiResult<T>> SendAnonymousJsonAsync<T>(
        HttpMethod method,
        string path,
        object? payload = null,
        bool? retryOnTransient = null)
    {
        // Serialized once so every retry sends identical JSON. Without an explicit flag, only GET
        // requests retry on transient failures.
        var jsonPayload = payload is null ? null : JsonSerializer.Serialize(payload, JsonOptions);
        var shouldRetry = retryOnTransient ?? method == HttpMethod.Get;
        var raw = await SendWithTransientRetryAsync(() => CreateJsonRequest(method, path, jsonPayload),
            retryOnTransientFailure: shouldRetry);
        return raw.IsNetworkError
            ? NetworkErrorResult<T>()
            : ParseEnvelope<T>(raw.StatusCode, raw.Body, raw.RetryAfter);
    }

    private async Task<AccountApiResult<T>> SendAuthenticatedJsonAsync<T>(
        HttpMethod method,
        string path,
        object? payload = null,
        bool? retryOnTransient = null)
    {
        // Same defaults as the anonymous path; the payload is serialized before authentication so
        // a rotation does not change it.
        var jsonPayload = payload is null ? null : JsonSerializer.Serialize(payload, JsonOptions);
        var shouldRetry = retryOnTransient ?? method == HttpMethod.Get;
        // If no Ltoken exists and none can be rotated from the Stoken, the call fails locally with
        // a 403 result and nothing is sent.
        if (!await EnsureAuthenticatedAsync())
            return UnauthorizedResult<T>();

        // At most two sends: the original, and one more after a successful rotation following a
        // 403.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The token is captured per attempt so the rotation can tell whether someone else
            // already replaced it.
            var usedLtoken = _ltoken;
            var raw = await SendWithTransientRetryAsync(() =>
            {
                var request = CreateJsonRequest(method, path, jsonPayload);
                request.Headers.Add("X-LToken", usedLtoken);
                return request;
            }, shouldRetry);

            if (raw.IsNetworkError)
                return NetworkErrorResult<T>();

            // Any result other than a 403 on the first attempt with a live Stoken is final; the
            // second attempt always returns here.
            if (raw.StatusCode != (int)HttpStatusCode.Forbidden || attempt != 0 || !IsLoggedIn)
                return ParseEnvelope<T>(raw.StatusCode, raw.Body, raw.RetryAfter);

            // Calls the internal rotation directly with the rejected token, so _authLock plus the
            // stale-token check skip a redundant exchange when another caller already rotated.
            var rotate = await RotateLtokenInternalAsync(usedLtoken);
            // If rotation fails, the caller gets the original 403 response, not the rotation's
            // result.
            if (!rotate.Ok)
                return ParseEnvelope<T>(raw.StatusCode, raw.Body, raw.RetryAfter);
        }

        return UnauthorizedResult<T>();
    }

    /// <summary>
    /// A null payload sends no body, which is the case for the GET calls.
    /// </summary>
    private HttpRequestMessage CreateJsonRequest(HttpMethod method, string path, string? jsonPayload)
    {
        var request = new HttpRequestMessage(method, ResolveServiceUri(path));
        if (jsonPayload is not null)
            request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>
    /// Carries either a real response (status, body, Retry-After) or IsNetworkError when no
    /// response was obtained.
    /// </summary>
    private sealed class RawHttpResponse
    {
        public int StatusCode { get; init; }
        public string Body { get; init; } = string.Empty;
        public TimeSpan? RetryAfter { get; init; }
        public bool IsNetworkError { get; init; }
    }

    /// <summary>
    /// Sends requests built by the factory, retrying only when allowed. Only 502, 503 and 504
    /// responses with a non-JSON body, and HttpRequestException, are retried. For example: a 503
    /// HTML page waits 350 ms, a connection failure waits 900 ms, and a third 503 is returned with
    /// status 503.
    /// </summary>
    private async Task<RawHttpResponse> SendWithTransientRetryAsync(
        Func<HttpRequestMessage> requestFactory,
        bool retryOnTransientFailure)
    {
        // Zero retries means a single attempt; otherwise the attempt count is the delay count plus
        // one.
        var maxRetries = retryOnTransientFailure ? TransientRetryDelays.Length : 0;
        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            try
            {
                using var request = requestFactory();
                using var response = await _httpClient.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                // A JSON-object body is treated as an application answer, so it is returned even
                // with a gateway status instead of being retried.
                var looksLikeEnvelope = !string.IsNullOrWhiteSpace(body) &&
                    body.TrimStart().StartsWith('{');

                // On the last attempt a gateway error is returned as is, and ParseEnvelope maps a
                // non-JSON body with status 500 or above to UpstreamError.
                if (attempt < maxRetries &&
                    !looksLikeEnvelope &&
                    response.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or
                        HttpStatusCode.GatewayTimeout)
                {
                    await Task.Delay(TransientRetryDelays[attempt]);
                    continue;
                }

                return new RawHttpResponse
                {
                    StatusCode = (int)response.StatusCode,
                    Body = body,
                    RetryAfter = GetRetryAfter(response.Headers)
                };
            }
            catch (HttpRequestException) when (attempt < maxRetries)
            {
                // Only HttpRequestException on a non-final attempt reaches this wait. On the final
                // attempt the filter fails and the bare catch below ends the loop.
                await Task.Delay(TransientRetryDelays[attempt]);
            }
            catch
            {
                // Timeouts, cancellations and every other exception stop at once and are reported
                // as a network error.
                break;
            }
        }

        return new RawHttpResponse { IsNetworkError = true };
    }

    private static TimeSpan? GetRetryAfter(System.Net.Http.Headers.HttpResponseHeaders headers)
    {
        // A relative Retry-After is used directly; an absolute date is turned into time remaining,
        // which can be negative if the date has passed.
        if (headers.RetryAfter?.Delta is { } delta)
            return delta;
        if (headers.RetryAfter?.Date is { } date)
            return date - DateTimeOffset.UtcNow;
        return null;
    }

    /// <summary>
    /// Status 0 marks results where no HTTP response was received.
    /// </summary>
    private static AccountApiResult<T> NetworkErrorResult<T>() => new()
    {
        Ok = false,
        HttpStatusCode = 0,
        Code = OsmiumErrorCode.NetworkError,
    };

    /// <summary>
    /// Mimics a server 403 so callers handle missing sessions like server rejections;
    /// FormatFriendlyError shows it as a sign-in prompt.
    /// </summary>
    private static AccountApiResult<T> UnauthorizedResult<T>() => new()
    {
        Ok = false,
        HttpStatusCode = (int)HttpStatusCode.Forbidden,
        Code = OsmiumErrorCode.Forbidden,
    };

    /// <summary>
    /// Turns a status and body into AccountApiResult. Ok comes from the envelope, not from the HTTP
    /// status, and typed data is deserialized only for successful, non-challenge responses.
    /// </summary>
    private static AccountApiResult<T> ParseEnvelope<T>(int statusCode, string rawBody, TimeSpan? retryAfter = null)
    {
        // A body that is not a JSON object becomes UpstreamError for 5xx statuses and
        // InvalidResponse otherwise.
        if (string.IsNullOrWhiteSpace(rawBody) || !rawBody.TrimStart().StartsWith('{'))
        {
            return new AccountApiResult<T>
            {
                Ok = false,
                HttpStatusCode = statusCode,
                RetryAfter = retryAfter,
                Code = statusCode >= 500 ? OsmiumErrorCode.UpstreamError : OsmiumErrorCode.InvalidResponse
            };
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<AccountApiEnvelope>(rawBody, JsonOptions);
            if (envelope is null)
            {
                return new AccountApiResult<T>
                {
                    Ok = false,
                    HttpStatusCode = statusCode,
                    RetryAfter = retryAfter,
                    Code = OsmiumErrorCode.InvalidResponse
                };
            }

            T? data = default;
            AccountChallengeInfo? challenge = null;
            TwoFaRequiredData? twoFaChallenge = null;
            // The data member is inspected only when it is a JSON object; arrays, scalars or an
            // absent member leave Data null.
            if (envelope.Data.HasValue && envelope.Data.Value.ValueKind == JsonValueKind.Object)
            {
                // A body-level retry_after is used only when no header value exists and it is a
                // positive integer number of seconds.
                if (retryAfter is null &&
                    envelope.Data.Value.TryGetProperty("retry_after", out var retryProp) &&
                    retryProp.ValueKind == JsonValueKind.Number &&
                    retryProp.TryGetInt64(out var retrySeconds) &&
                    retrySeconds > 0)
                {
                    retryAfter = TimeSpan.FromSeconds(retrySeconds);
                }

                // A captcha challenge is recognized only on HTTP 202. It always fills Challenge,
                // and fills Data only when the caller asked for AccountChallengeInfo.
                if (statusCode == (int)HttpStatusCode.Accepted &&
                    envelope.Code == OsmiumErrorCode.CaptchaRequired)
                {
                    challenge = JsonSerializer.Deserialize<AccountChallengeInfo>(envelope.Data.Value, JsonOptions);
                    if (typeof(T) == typeof(AccountChallengeInfo))
                        data = (T?)(object?)challenge;
                }
                else if (envelope.Code == OsmiumErrorCode.TwoFaRequired)
                {
                    // A 2FA requirement fills TwoFaChallenge, and fills Data only when T is
                    // TwoFaRequiredData, so login callers see Ok from the envelope with a null
                    // Data.
                    twoFaChallenge = JsonSerializer.Deserialize<TwoFaRequiredData>(envelope.Data.Value, JsonOptions);
                    if (typeof(T) == typeof(TwoFaRequiredData))
                        data = (T?)(object?)twoFaChallenge;
                }
                else if (envelope.Ok && envelope.Code != OsmiumErrorCode.ChallengePending)
                {
                    // A successful envelope carrying ChallengePending leaves Data null, so callers
                    // must check Code as well as Ok.
                    data = JsonSerializer.Deserialize<T>(envelope.Data.Value, JsonOptions);
                }
            }

            return new AccountApiResult<T>
            {
                Ok = envelope.Ok,
                HttpStatusCode = statusCode,
                RetryAfter = retryAfter,
                Code = envelope.Code,
                Data = data,
                Challenge = challenge,
                TwoFaChallenge = twoFaChallenge
            };
        }
        catch
        {
            // Any exception while deserializing the envelope or its data becomes ParseError,
            // keeping the status and retry hint.
            return new AccountApiResult<T>
            {
                Ok = false,
                HttpStatusCode = statusCode,
                RetryAfter = retryAfter,
                Code = OsmiumErrorCode.ParseError
            };
        }
    }

    /// <summary>
    /// The 30-second margin treats a token as expired shortly before the recorded time. For
    /// example, expiry 1000 and now 970 gives 970 &gt;= 970, so expired. An expiry of 0 never
    /// expires.
    /// </summary>
    private bool IsStokenExpiredLocally()
        => _stokenExpiresAtUnix > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= _stokenExpiresAtUnix - 30;

    private bool IsLtokenExpiredLocally()
        => _ltokenExpiresAtUnix > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= _ltokenExpiresAtUnix - 30;

    /// <summary>
    /// Resets tokens, flags and the device list. Email, recovery email, username and avatar are
    /// kept unless clearEmail is true, and the result is saved and both change events are raised.
    /// </summary>
    private void ClearSessionState(bool clearEmail)
    {
        _userId = string.Empty;
        if (clearEmail)
        {
            _email = string.Empty;
            _recoveryEmail = string.Empty;
            _username = string.Empty;
            _avatarData = null;
        }
        _stoken = string.Empty;
        _stokenExpiresAtUnix = 0;
        _ltoken = string.Empty;
        _ltokenExpiresAtUnix = 0;
        _boundDeviceId = string.Empty;
        _accountStatus = "unknown";
        _isLocked = false;
        _lockedAt = null;
        // Flags return to the same defaults the field declarations use.
        _hasEmail = true;
        _hasRecoveryEmail = false;
        _hasPassword = true;
        _twoFaEnabled = false;
        lock (_devicesLock)
            _sameAccountDevices = new List<AccountDeviceDto>();
        // With a kept email the file is rewritten without a Stoken; with both empty it is deleted,
        // along with the service copy in desktop mode.
        SavePersistedSession();
        SessionChanged?.Invoke();
        // Listeners receive an empty list, matching the cleared cache.
        SameAccountDevicesChanged?.Invoke(Array.Empty<AccountDeviceDto>());
    }

    /// <summary>
    /// Restores the saved session at construction. Any missing, empty or undecryptable file leaves
    /// the fresh defaults, so the app starts signed out, and exceptions are logged.
    /// </summary>
    private void LoadPersistedSession()
    {
        try
        {
            if (!File.Exists(_sessionFilePath))
                return;
            var cipher = File.ReadAllBytes(_sessionFilePath);
            if (cipher.Length == 0)
                return;
            // The entropy must match the host mode that wrote the file; DPAPI reads the scope from
            // the blob itself, so no scope flag is needed here.
            var plain = _settings.IsServiceHostMode
                ? UnprotectBytes(cipher, ServiceEntropyBytes)
                : UnprotectBytes(cipher, EntropyBytes);
            // Null means DPAPI refused the blob, for example because of different entropy or
            // another user's data; this is treated as no session.
            if (plain is null || plain.Length == 0)
                return;
            string json;
            try
            {
                json = Encoding.UTF8.GetString(plain);
            }
            finally
            {
                // The decrypted bytes are wiped once decoded; the JSON string itself remains in
                // managed memory.
                CryptographicOperations.ZeroMemory(plain);
            }
            var persisted = JsonSerializer.Deserialize<AccountPersistedSession>(json, JsonOptions);
            if (persisted is null)
                return;
            _userId = persisted.UserId ?? string.Empty;
            // Older or partial files without these flags get the same defaults ClearSessionState
            // uses.
            _hasEmail = persisted.HasEmail ?? true;
            _hasRecoveryEmail = persisted.HasRecoveryEmail ?? false;
            _hasPassword = persisted.HasPassword ?? true;
            _twoFaEnabled = persisted.TwoFaEnabled ?? false;
            _email = _hasEmail ? persisted.Email ?? string.Empty : string.Empty;
            _recoveryEmail = _hasRecoveryEmail ? persisted.RecoveryEmail ?? string.Empty : string.Empty;
            _username = persisted.Username ?? string.Empty;
            _avatarData = persisted.AvatarData;
            _stoken = persisted.Stoken ?? string.Empty;
            _stokenExpiresAtUnix = persisted.StokenExpiresAtUnix;
            if (IsStokenExpiredLocally())
            {
                // Stoken may have expired while the app was closed. Keep the email
                // for UX continuity, but treat the long-lived session as expired.
                _stoken = string.Empty;
                _stokenExpiresAtUnix = 0;
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Failed to load persisted account session: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the current session encrypted, or deletes the file when there is neither an email nor
    /// a Stoken. Failures are logged and never thrown, so the in-memory state stays authoritative.
    /// </summary>
    private void SavePersistedSession()
    {
        try
        {
            Directory.CreateDirectory(_settings.DataDirectory);
            // Nothing worth keeping: the file is removed, and desktop mode also removes the
            // service host's copy.
            if (string.IsNullOrWhiteSpace(_email) && string.IsNullOrWhiteSpace(_stoken))
            {
                if (File.Exists(_sessionFilePath))
                    File.Delete(_sessionFilePath);
                if (!_settings.IsServiceHostMode)
                    ServiceAutoStartHelper.RemoveServiceSessionFile();
                return;
            }

            // The Ltoken, its expiry, the account status and the bound device ID are not saved;
            // they are rebuilt by rotation after a restart.
            var persisted = new AccountPersistedSession
            {
                UserId = _userId,
                Email = _email,
                RecoveryEmail = _recoveryEmail,
                HasRecoveryEmail = _hasRecoveryEmail,
                Username = _username,
                AvatarData = _avatarData,
                Stoken = _stoken,
                StokenExpiresAtUnix = _stokenExpiresAtUnix,
                HasEmail = _hasEmail,
                HasPassword = _hasPassword,
                TwoFaEnabled = _twoFaEnabled
            };
            var json = JsonSerializer.Serialize(persisted, JsonOptions);
            var plain = Encoding.UTF8.GetBytes(json);
            try
            {
                if (_settings.IsServiceHostMode)
                {
                    // The service host writes machine-scope data with the service entropy,
                    // matching what its LoadPersistedSession expects.
                    var serviceCipher = ProtectBytes(plain, ServiceEntropyBytes, localMachineScope: true);
                    if (serviceCipher is not null)
                        File.WriteAllBytes(_sessionFilePath, serviceCipher);
                }
                else
                {
                    // Desktop mode encrypts for the current user only.
                    var cipher = ProtectBytes(plain, EntropyBytes, localMachineScope: false);
                    if (cipher is not null)
                        File.WriteAllBytes(_sessionFilePath, cipher);

                    // With service auto-start enabled, the desktop also mirrors a machine-scope
                    // copy for the service while a Stoken exists, and removes that copy once the
                    // Stoken is gone.
                    if (ServiceAutoStartHelper.IsServiceAutoStartEnabled())
                    {
                        if (!string.IsNullOrWhiteSpace(_stoken))
                        {
                            var serviceCipher = ProtectBytes(plain, ServiceEntropyBytes, localMachineScope: true);
                            if (serviceCipher is not null)
                                ServiceAutoStartHelper.WriteServiceSessionBytes(serviceCipher);
                        }
                        else
                        {
                            ServiceAutoStartHelper.RemoveServiceSessionFile();
                        }
                    }
                }
            }
            finally
            {
                // The plaintext JSON bytes are wiped whether or not encryption and writing
                // succeeded.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Failed to save persisted account session: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the LocalMachine-DPAPI session blob for the background service host.
    /// </summary>
    public void StageServiceSessionForElevation()
    {
        // Does nothing in service host mode. Otherwise it writes the machine-scope service blob
        // straight to the ".svc.dat" path, whatever the auto-start setting.
        if (_settings.IsServiceHostMode)
            return;
        var serviceSessionPath = Path.Combine(_settings.DataDirectory, "osmium_account_session.svc.dat");

        // Without a Stoken the service file is deleted, ignoring errors, and nothing is written.
        if (string.IsNullOrWhiteSpace(_stoken))
        {
            try
            {
                if (File.Exists(serviceSessionPath))
                    File.Delete(serviceSessionPath);
            }
            catch { }
            return;
        }

        var persisted = new AccountPersistedSession
        {
            UserId = _userId,
            Email = _email,
            RecoveryEmail = _recoveryEmail,
            HasRecoveryEmail = _hasRecoveryEmail,
            Username = _username,
            AvatarData = _avatarData,
            Stoken = _stoken,
            StokenExpiresAtUnix = _stokenExpiresAtUnix,
            HasEmail = _hasEmail,
            HasPassword = _hasPassword,
            TwoFaEnabled = _twoFaEnabled
        };
        var json = JsonSerializer.Serialize(persisted, JsonOptions);
        var plain = Encoding.UTF8.GetBytes(json);
        // Unlike SavePersistedSession there is no catch here, so encryption or file errors
        // propagate to the caller; the plaintext is still wiped.
        try
        {
            var serviceCipher = ProtectBytes(plain, ServiceEntropyBytes, localMachineScope: true);
            if (serviceCipher is not null)
            {
                Directory.CreateDirectory(_settings.DataDirectory);
                File.WriteAllBytes(serviceSessionPath, serviceCipher);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Encrypts with Windows DPAPI. Empty input returns an empty array without calling the API, and
    /// failure returns null so callers skip writing.
    /// </summary>
    private static byte[]? ProtectBytes(byte[] plain, byte[] entropy, bool localMachineScope)
    {
        if (plain.Length == 0)
            return Array.Empty<byte>();
        // UI is forbidden because no prompt can be shown here. Machine scope lets any account on
        // the computer decrypt the blob instead of only the current user.
        uint flags = CryptProtectUiForbidden;
        if (localMachineScope)
            flags |= CryptProtectLocalMachine;
        unsafe
        {
            // The arrays are pinned so their addresses stay valid for the native call.
            fixed (byte* plainPtr = plain)
            fixed (byte* entropyPtr = entropy)
            {
                var dataIn = new DataBlob { Size = plain.Length, Data = (nint)plainPtr };
                var entropyIn = new DataBlob { Size = entropy.Length, Data = (nint)entropyPtr };
                // The description string is stored inside the blob.
                if (!CryptProtectData(in dataIn, "OsmiumAccountSession", in entropyIn, nint.Zero, nint.Zero, flags, out var output))
                    return null;
                try
                {
                    // The native output is copied to a managed array before its buffer is
                    // released.
                    var outArr = new byte[output.Size];
                    System.Runtime.InteropServices.Marshal.Copy(output.Data, outArr, 0, output.Size);
                    return outArr;
                }
                finally
                {
                    // DPAPI allocates the output buffer, and LocalFree is the required way to
                    // release it.
                    if (output.Data != nint.Zero)
                        LocalFree(output.Data);
                }
            }
        }
    }

    /// <summary>
    /// Decrypts a DPAPI blob with the given entropy. It returns null when the blob is for another
    /// user or machine, the entropy differs, or the data is corrupt.
    /// </summary>
    private static byte[]? UnprotectBytes(byte[] cipher, byte[] entropy)
    {
        if (cipher.Length == 0)
            return Array.Empty<byte>();
        // The description output is not requested (zero pointer), and UI is forbidden as when
        // protecting.
        const uint flags = CryptProtectUiForbidden;
        unsafe
        {
            fixed (byte* cipherPtr = cipher)
            fixed (byte* entropyPtr = entropy)
            {
                var dataIn = new DataBlob { Size = cipher.Length, Data = (nint)cipherPtr };
                var entropyIn = new DataBlob { Size = entropy.Length, Data = (nint)entropyPtr };
                if (!CryptUnprotectData(in dataIn, nint.Zero, in entropyIn, nint.Zero, nint.Zero, flags, out var output))
                    return null;
                try
                {
                    // The native output is copied to a managed array before its buffer is
                    // released.
                    var outArr = new byte[output.Size];
                    System.Runtime.InteropServices.Marshal.Copy(output.Data, outArr, 0, output.Size);
                    return outArr;
                }
                finally
                {
                    // The native buffer is released with LocalFree, as on the protect path.
                    if (output.Data != nint.Zero)
                        LocalFree(output.Data);
                }
            }
        }
    }

    /// <summary>
    /// The standard DPAPI flag values: UI forbidden and local machine scope.
    /// </summary>
    private const uint CryptProtectUiForbidden = 0x1;
    private const uint CryptProtectLocalMachine = 0x4;

    /// <summary>
    /// SetLastError keeps the Win32 error available after a false return, though the callers here
    /// only check the boolean.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptProtectData(
        in DataBlob dataIn,
        string? dataDescr,
        in DataBlob optionalEntropy,
        nint reserved,
        nint promptStruct,
        uint flags,
        out DataBlob dataOut);

    /// <summary>
    /// The description output is passed as a zero pointer, so the API returns no description to
    /// free.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        in DataBlob dataIn,
        nint dataDescr,
        in DataBlob optionalEntropy,
        nint reserved,
        nint promptStruct,
        uint flags,
        out DataBlob dataOut);

    /// <summary>
    /// Releases memory that DPAPI allocated for output blobs.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// Mirrors the native blob layout, a 32-bit size followed by a pointer. The field order must
    /// not change, because the struct is passed by reference to the native calls.
    /// </summary>
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    /// <summary>
    /// Releases the HTTP client and the rotation lock; no further requests or rotations can run on
    /// this instance afterwards.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
        _authLock.Dispose();
    }
}
