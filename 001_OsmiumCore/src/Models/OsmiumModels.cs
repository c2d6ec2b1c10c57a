/*
 * Defines the JSON payloads exchanged for two-factor setup, login keys and account recovery, plus
 * the local models for device identity, recent sessions and remote-session settings.
 * AppVersionInfo computes the client version, branch and commit once, from assembly attributes,
 * when the class is first used. It also compares version strings against a fixed minimum through
 * ParseFourPart. DeviceIdentity generates random device ids, secrets and access codes, and
 * EnsureValid uses those generators to repair any field that is missing or malformed.
 * RecentSessionRecord reuses DeviceIdentity.FormatDeviceId to build the label it displays.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Osmium.Core.Models;

public sealed class TwoFaSetupStartData
{
    [JsonPropertyName("setup_token")]
    public string SetupToken { get; set; } = string.Empty;

    [JsonPropertyName("secret")]
    public string Secret { get; set; } = string.Empty;

    [JsonPropertyName("otpauth_uri")]
    public string OtpAuthUri { get; set; } = string.Empty;

    /// <summary>
    /// System.Text.Json only assigns properties that appear in the payload, so 600 stays in place
    /// whenever the response omits expires_in.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; } = 600;
}

public sealed class TwoFaToggleResultData
{
    [JsonPropertyName("two_fa_enabled")]
    public bool TwoFaEnabled { get; set; }
}

public sealed class LoginKeysListData
{
    [JsonPropertyName("keys")]
    public List<LoginKeyItemDto> Keys { get; set; } = new();

    /// <summary>
    /// Like the other initializers here, this default of 10 survives only when max_keys is absent
    /// from the JSON.
    /// </summary>
    [JsonPropertyName("max_keys")]
    public int MaxKeys { get; set; } = 10;
}

public sealed class RecoveryChannelDto
{
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonPropertyName("masked")]
    public string Masked { get; set; } = string.Empty;
}

public sealed class RecoveryLookupData
{
    [JsonPropertyName("recovery_token")]
    public string RecoveryToken { get; set; } = string.Empty;

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; } = 600;

    [JsonPropertyName("channels")]
    public List<RecoveryChannelDto> Channels { get; set; } = new();
}

public sealed class AccountRecoveryEmailUpdateData
{
    [JsonPropertyName("has_recovery_email")]
    public bool HasRecoveryEmail { get; set; }

    [JsonPropertyName("recovery_email")]
    public string RecoveryEmail { get; set; } = string.Empty;
}

public static class AppVersionInfo
{
    public const string MinimumSupported = "1.3.0.0";

    /// <summary>
    /// Current desktop client build number from assembly informational version.
    /// </summary>
    public static string Current { get; } = ResolveVersion();

    /// <summary>
    /// Current git branch name (injected at build time).
    /// </summary>
    public static string GitBranch { get; } = ResolveAssemblyMetadata("GitBranch") ?? "unknown";

    /// <summary>
    /// Current git commit hash (injected at build time).
    /// </summary>
    public static string GitCommitHash { get; } = ResolveAssemblyMetadata("GitCommitHash") ?? "unknown";

    /// <summary>
    /// A value that is blank or equals "unknown" in any letter case counts as missing. For example,
    /// branch "main" with commit "abc123" gives "main@abc123", and a known commit alone gives just
    /// "abc123".
    /// </summary>
    public static string BuildIdentifier
    {
        get
        {
            var branchKnown = !string.IsNullOrWhiteSpace(GitBranch) && !string.Equals(GitBranch, "unknown", StringComparison.OrdinalIgnoreCase);
            var commitKnown = !string.IsNullOrWhiteSpace(GitCommitHash) && !string.Equals(GitCommitHash, "unknown", StringComparison.OrdinalIgnoreCase);

            if (branchKnown && commitKnown)
            {
                return $"{GitBranch}@{GitCommitHash}";
            }

            if (branchKnown)
            {
                return GitBranch;
            }

            if (commitKnown)
            {
                return GitCommitHash;
            }

            return "unknown";
        }
    }

    /// <summary>
    /// This must hold the same value as the MinimumSupported string, because ResolveVersion falls
    /// back to that string while IsVersionSupported compares against this object.
    /// </summary>
    private static readonly Version MinimumSupportedVersion = new(1, 3, 0, 0);

    public static Version? ParseFourPart(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var normalized = raw.Trim().TrimStart('v', 'V');
        var firstToken = normalized.Split(['+', '-'])[0].Trim();
        if (!Version.TryParse(firstToken, out var parsed))
        {
            return null;
        }

        return new Version(
            parsed.Major,
            Math.Max(0, parsed.Minor),
            Math.Max(0, parsed.Build),
            Math.Max(0, parsed.Revision));
    }

    public static bool IsVersionSupported(string? raw)
    {
        var parsed = ParseFourPart(raw);
        return parsed != null && parsed >= MinimumSupportedVersion;
    }

    private static string ResolveVersion()
    {
        // GetEntryAssembly can return null, for instance under some hosts, so the library's own
        // assembly is used instead.
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(AppVersionInfo).Assembly;
        var info = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var parsed = ParseFourPart(info);
        if (parsed != null)
        {
            return $"{parsed.Major}.{parsed.Minor}.{parsed.Build}.{parsed.Revision}";
        }

        // The assembly version is tried when the informational version is absent or cannot be
        // parsed; its undefined parts are -1 and print as 0.
        var assemblyVersion = assembly.GetName().Version;
        if (assemblyVersion != null)
        {
            return $"{assemblyVersion.Major}." +
                   $"{Math.Max(0, assemblyVersion.Minor)}." +
                   $"{Math.Max(0, assemblyVersion.Build)}." +
                   $"{Math.Max(0, assemblyVersion.Revision)}";
        }

        // When no version can be read at all, the client reports exactly the minimum, so
        // IsVersionSupported(Current) still passes.
        return MinimumSupported;
    }

    /// <summary>
    /// Returns the trimmed value of the first entry whose key matches exactly and whose value is
    /// not blank, searching the entry assembly before this one; otherwise it returns null.
    /// </summary>
    private static string? ResolveAssemblyMetadata(string key)
    {
        // AssemblyMetadata is surfaced through assembly.GetCustomAttributes<AssemblyMetadataAttribute>().
        // Check both entry assembly and this assembly, scan all attributes for the key.
        var candidates = new[]
        {
            System.Reflection.Assembly.GetEntryAssembly(),
            typeof(AppVersionInfo).Assembly
        };

        foreach (var assembly in candidates)
        {
            if (assembly == null)
            {
                continue;
            }

            foreach (var meta in assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>())
            {
                if (string.Equals(meta.Key, key, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(meta.Value))
                {
                    return meta.Value.Trim();
                }
            }
        }

        return null;
    }
}


public sealed partial class DeviceIdentity
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceSecret { get; set; } = string.Empty;
    public string DeviceName { get; set; } = Environment.MachineName;
    public string TemporaryAccessCode { get; set; } = string.Empty;
    public string FixedAccessCode { get; set; } = string.Empty;
    public bool UseFixedAccessCode { get; set; }
    public AccessCodeRefreshPolicy RefreshPolicy { get; set; } = AccessCodeRefreshPolicy.AfterEachSession;

    public string FormattedDeviceId => FormatDeviceId(DeviceId);

    /// <summary>
    /// Only a normalized id of nine characters is grouped three by three, so "123456789" becomes
    /// "123 456 789"; any other length is returned normalized but ungrouped.
    /// </summary>
    public static string FormatDeviceId(string raw)
    {
        var normalized = NormalizeDeviceId(raw);
        if (normalized.Length == 9)
        {
            return $"{normalized[..3]} {normalized.Substring(3, 3)} {normalized.Substring(6, 3)}";
        }

        return normalized;
    }

    public static string GenerateDeviceId()
    {
        // The upper bound is exclusive, so the result always has exactly nine digits with no
        // leading zero, which satisfies the length check in EnsureValid.
        var value = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000);
        return value.ToString();
    }

    public static string GenerateDeviceSecret()
    {
        // 32 bytes encode to 44 Base64 characters including one '='. After trimming and the
        // URL-safe character swaps, 43 characters remain, well above the 16-character floor in
        // EnsureValid.
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static string GenerateAccessCode(int length = 6)
    {
        const string alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        // A length of 0 yields an empty string, and a negative length throws.
        Span<char> chars = stackalloc char[length];
        for (var i = 0; i < length; i++)
        {
            chars[i] = alphabet[RandomNumberGenerator.GetInt32(0, alphabet.Length)];
        }

        return new string(chars);
    }

    /// <summary>
    /// Repairs the instance in place and never clears a valid value. An id that is not nine
    /// characters after normalization is replaced outright, a secret shorter than 16 characters is
    /// regenerated, and a blank name or temporary code is refilled.
    /// </summary>
    public void EnsureValid()
    {
        DeviceId = NormalizeDeviceId(DeviceId);
        if (DeviceId.Length != 9)
        {
            DeviceId = GenerateDeviceId();
        }

        if (string.IsNullOrWhiteSpace(DeviceSecret) || DeviceSecret.Length < 16)
        {
            DeviceSecret = GenerateDeviceSecret();
        }

        if (string.IsNullOrWhiteSpace(DeviceName))
        {
            DeviceName = Environment.MachineName;
        }

        if (string.IsNullOrWhiteSpace(TemporaryAccessCode))
        {
            TemporaryAccessCode = GenerateAccessCode();
        }
    }
}

public sealed class RecentSessionRecord
{
    public string DeviceId { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public string? Remark { get; set; }
    public DateTimeOffset LastConnectedAt { get; set; } = DateTimeOffset.UtcNow;

    public string FormattedId => DeviceIdentity.FormatDeviceId(DeviceId);
    /// <summary>
    /// Remark takes precedence, then Alias, then the formatted id, and each is skipped when it is
    /// null or whitespace.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Remark)
        ? (string.IsNullOrWhiteSpace(Alias) ? FormattedId : Alias)
        : Remark!;
}

public sealed class RemoteSessionProfile
{
    public int ScalePercent { get; set; } = 100;
    public int TargetWidth { get; set; }
    public int TargetHeight { get; set; }
    public int Fps { get; set; }
    public bool AutoAdjustBitrate { get; set; }
    public int BitrateKbps { get; set; }
    public bool EnableHdr { get; set; }
    public bool EnableYuv444 { get; set; }
    public bool EnableVsync { get; set; }
    public RemoteMouseMode MouseMode { get; set; }
    public bool VirtualSpeaker { get; set; }
    public bool VirtualMic { get; set; }
    public string LocalMicDeviceId { get; set; } = string.Empty;
    public bool SharedClipboard { get; set; }
    public bool FileTransfer { get; set; }
    public bool PrivacyScreen { get; set; }

    /// <summary>Target display index.</summary>
    public int DisplayIndex { get; set; } = -1;
}

public sealed record RemoteSessionWindowSize(int Width, int Height)
{
    /// <summary>
    /// Because this is an init property outside the positional parameters, it stays true unless it
    /// is set explicitly in an object initializer or a with-expression.
    /// </summary>
    public bool IsMaximized { get; init; } = true;
}
