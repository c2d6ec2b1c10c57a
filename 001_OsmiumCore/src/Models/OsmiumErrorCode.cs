/*
 * Integer result codes shared with a server, grouped in numeric bands: negative values, zero for
 * success, a 100 range, then blocks starting at 1001, 2001, 3001, 4001 and 5001. Because these are
 * const fields, callers compile the literal numbers into their own assemblies, so a changed value
 * only takes effect in code rebuilt against it. They are plain ints rather than an enum, so any
 * integer can sit where these are expected, and no two constants share a value.
 */
namespace Osmium.Core.Models;

/// <summary>Session/control codes mirrored on the server.</summary>
public static class OsmiumErrorCode
{
    /// <summary>
    /// Negative codes sit below Ok and are named for failures around the request itself, such as
    /// network, response shape, parsing and upstream, rather than the positive server bands.
    /// </summary>
    public const int NetworkError = -1;

    public const int InvalidResponse = -2;

    public const int ParseError = -3;

    public const int UpstreamError = -4;

    /// <summary>
    /// Zero is the single success value, and every other constant here is nonzero.
    /// </summary>
    public const int Ok = 0;

    /// <summary>
    /// The 100–102 range lies between success and the 1001 band, and its names point to a further
    /// required step (captcha, challenge, two-factor) rather than a failure.
    /// </summary>
    public const int CaptchaRequired = 100;

    public const int ChallengePending = 101;

    public const int TwoFaRequired = 102;

    /// <summary>
    /// 1001–1015 hold fifteen consecutive codes named for rejected input, ending well below the
    /// 2001 band.
    /// </summary>
    public const int InvalidInput = 1001;

    public const int UnsupportedMediaType = 1002;

    public const int PayloadTooLarge = 1003;

    public const int InvalidEmail = 1004;

    public const int InvalidPassword = 1005;

    public const int InvalidOtpFormat = 1006;

    public const int InvalidUsername = 1007;

    public const int InvalidAvatar = 1008;

    public const int InvalidDeviceId = 1009;

    public const int InvalidIdentifier = 1010;

    public const int AccountDeleteNotConfirmed = 1011;

    public const int InvalidEmailHeader = 1012;

    public const int NotFound = 1013;

    public const int OAuthProviderInvalid = 1014;

    public const int PasswordMatchesAccount = 1015;

    /// <summary>
    /// 2001–2022 are consecutive with no gaps and are named for account, credential and permission
    /// states.
    /// </summary>
    public const int Forbidden = 2001;

    public const int InvalidCredentials = 2002;

    public const int EmailAlreadyRegistered = 2003;

    public const int AccountNotFound = 2004;

    public const int AccountLocked = 2005;

    public const int AccountAlreadyLocked = 2006;

    public const int AccountNotLocked = 2007;

    public const int EmailMismatch = 2008;

    public const int DeviceLimitExceeded = 2009;

    public const int AccountAuthRequired = 2010;

    public const int BlacklistedByHost = 2011;

    public const int AccountProfileIncomplete = 2012;

    public const int AccountEmailRequired = 2013;

    public const int PasswordAlreadySet = 2014;

    public const int OAuthAlreadyBound = 2015;

    public const int OAuthProviderAlreadyBound = 2016;

    public const int TwoFaAlreadyEnabled = 2017;

    public const int TwoFaNotEnabled = 2018;

    public const int LoginKeyInvalid = 2019;

    public const int RecoveryEmailNotSet = 2020;

    public const int RecoveryEmailAlreadyUsed = 2021;

    public const int RecoveryEmailSameAsPrimary = 2022;

    /// <summary>
    /// 3001–3022 are consecutive and are named for expired, invalid or exhausted challenges,
    /// one-time codes, QR and OAuth steps.
    /// </summary>
    public const int ChallengeExpired = 3001;

    public const int ChallengeNotFound = 3002;

    public const int CsrfInvalid = 3003;

    public const int CaptchaFailed = 3004;

    public const int CaptchaUpstreamError = 3005;

    public const int TicketExpired = 3006;

    public const int OtpExpired = 3007;

    public const int OtpInvalid = 3008;

    public const int OtpTooManyAttempts = 3009;

    public const int OtpCooldown = 3010;

    public const int QrExpired = 3011;

    public const int QrNotFound = 3012;

    public const int QrInvalidSignature = 3013;

    public const int QrStateInvalid = 3014;

    public const int QrConfirmCooldown = 3015;

    public const int QrCancelled = 3016;

    public const int OAuthExpired = 3017;

    public const int OAuthFailed = 3018;

    public const int TwoFaInvalid = 3019;

    public const int TwoFaExpired = 3020;

    public const int RecoverySessionExpired = 3021;

    public const int EmailConfirmTooManyAttempts = 3022;

    /// <summary>
    /// 4001–4026 are consecutive and are named for rate limits, cooldowns, quotas and the
    /// availability of the target device or feature.
    /// </summary>
    public const int RateLimited = 4001;

    public const int UserDailyOpsExceeded = 4002;

    public const int ConcurrentOperation = 4003;

    public const int ServiceQuotaExceeded = 4004;

    public const int ConnectCooldown = 4005;

    public const int DeviceOffline = 4006;

    public const int RemoteDisabled = 4007;

    public const int SelfConnect = 4008;

    public const int DuplicateSession = 4009;

    public const int SignalingProtocolError = 4010;

    public const int PowerDisabled = 4011;

    public const int PowerUnsupported = 4012;

    public const int PowerCooldown = 4013;

    public const int UsernameChangeCooldown = 4014;

    public const int AvatarChangeCooldown = 4015;

    public const int EmailChangeCooldown = 4016;

    public const int PasswordResetCooldown = 4017;

    public const int QuickLaunchDisabled = 4018;

    public const int QuickLaunchNotFound = 4019;

    public const int QuickLaunchLimitExceeded = 4020;

    public const int QuickLaunchUnsupported = 4021;

    public const int LoginKeyLimitExceeded = 4022;

    public const int VersionUnsupported = 4023;

    public const int DeviceIdConflict = 4024;

    public const int RecoveryEmailChangeCooldown = 4025;

    public const int RegistrationDailyLimit = 4026;

    /// <summary>
    /// 5001–5007 form the last band and are named for server-side faults and missing service
    /// configuration.
    /// </summary>
    public const int InternalError = 5001;

    public const int ServerMisconfigured = 5002;

    public const int GeetestNotConfigured = 5003;

    public const int SmtpNotConfigured = 5004;

    public const int SmtpSendFailed = 5005;

    public const int SmtpTimeout = 5006;

    public const int OAuthNotConfigured = 5007;
}
