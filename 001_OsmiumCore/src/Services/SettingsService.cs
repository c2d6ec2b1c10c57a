using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Osmium.Core.Models;

namespace Osmium.Core.Services;

/// <summary>
/// Loads and saves the settings (<c>osmium_settings.json</c>) and the device identity
/// (<c>osmium_identity.json</c>) as JSON in the data directory. The service host keeps its own
/// identity file, <c>osmium_identity.svc.json</c>, which the desktop process stages through
/// StageServiceIdentityForElevation.
/// </summary>
public sealed class SettingsService
{
    internal const string SettingsFileName = "osmium_settings.json";
    private const string IdentityFileName = "osmium_identity.json";
    internal const string ServiceIdentityFileName = "osmium_identity.svc.json";
    private const int MaxRecentSessions = 20;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _saveLock = new();

    public SettingsService(string? dataDirectory, bool isServiceHostMode)
    {
        IsServiceHostMode = isServiceHostMode;
        DataDirectory = string.IsNullOrWhiteSpace(dataDirectory)
            ? GetDefaultDataDirectory()
            : dataDirectory;
        Directory.CreateDirectory(DataDirectory);

        Settings = Load<OsmiumSettings>(SettingsPath) ?? new OsmiumSettings();
        Identity = Load<DeviceIdentity>(IdentityPath) ?? new DeviceIdentity();

        // EnsureValid only keeps 9-character IDs, but a server may assign any ID of 6 to 12
        // characters, so such an ID is put back afterwards.
        var storedId = DeviceIdentity.NormalizeDeviceId(Identity.DeviceId);
        Identity.EnsureValid();
        if (storedId.Length is >= 6 and <= 12)
        {
            Identity.DeviceId = storedId;
        }

        if (Identity.RefreshPolicy == AccessCodeRefreshPolicy.OnAppStartup)
        {
            Identity.TemporaryAccessCode = DeviceIdentity.GenerateAccessCode();
        }

        SaveIdentity();
    }

    /// <summary>Raised with the new device ID after it changed.</summary>
    public event Action<string>? DeviceIdChanged;

    /// <summary>Raised with the new code after the temporary access code was regenerated.</summary>
    public event Action<string>? TemporaryAccessCodeChanged;

    public string DataDirectory { get; }

    public bool IsServiceHostMode { get; }

    public OsmiumSettings Settings { get; }

    public DeviceIdentity Identity { get; }

    private string SettingsPath => Path.Combine(DataDirectory, SettingsFileName);

    private string IdentityPath => Path.Combine(
        DataDirectory,
        IsServiceHostMode ? ServiceIdentityFileName : IdentityFileName);

    public void SaveSettings()
    {
        Write(SettingsPath, Settings);
    }

    public void SaveIdentity()
    {
        Write(IdentityPath, Identity);
    }

    /// <summary>
    /// Writes this identity where the service host reads its own, so the boot-time service
    /// registers as the same device.
    /// </summary>
    public void StageServiceIdentityForElevation()
    {
        if (IsServiceHostMode)
            return;
        Write(Path.Combine(DataDirectory, ServiceIdentityFileName), Identity);
    }

    /// <summary>
    /// Takes a device ID assigned by the server (and the secret, when one was rotated). IDs that
    /// normalize outside 6 to 12 characters are ignored.
    /// </summary>
    public void AdoptAssignedDeviceId(string deviceId, string? deviceSecret = null)
    {
        var normalized = DeviceIdentity.NormalizeDeviceId(deviceId);
        if (normalized.Length is < 6 or > 12)
            return;

        bool changed = !string.Equals(Identity.DeviceId, normalized, StringComparison.Ordinal);
        Identity.DeviceId = normalized;
        if (!string.IsNullOrWhiteSpace(deviceSecret))
            Identity.DeviceSecret = deviceSecret.Trim();
        SaveIdentity();
        if (changed)
            DeviceIdChanged?.Invoke(normalized);
    }

    public void RefreshTemporaryAccessCode()
    {
        var code = DeviceIdentity.GenerateAccessCode();
        Identity.TemporaryAccessCode = code;
        SaveIdentity();
        TemporaryAccessCodeChanged?.Invoke(code);
    }

    public RemoteSessionProfile? GetSessionProfile(string deviceId)
    {
        return Settings.SessionProfiles.GetValueOrDefault(DeviceIdentity.NormalizeDeviceId(deviceId));
    }

    public void SaveSessionProfile(string deviceId, RemoteSessionProfile profile)
    {
        lock (_saveLock)
        {
            Settings.SessionProfiles[DeviceIdentity.NormalizeDeviceId(deviceId)] = profile;
        }

        SaveSettings();
    }

    public RemoteSessionWindowSize? GetSessionWindowSize(string deviceId)
    {
        return Settings.SessionWindowSizes.GetValueOrDefault(DeviceIdentity.NormalizeDeviceId(deviceId));
    }

    public void SaveSessionWindowSize(string deviceId, RemoteSessionWindowSize size)
    {
        lock (_saveLock)
        {
            Settings.SessionWindowSizes[DeviceIdentity.NormalizeDeviceId(deviceId)] = size;
        }

        SaveSettings();
    }

    /// <summary>
    /// Moves the device to the top of the recent list under the given name, keeping its remark.
    /// The list keeps the newest 20.
    /// </summary>
    public void RecordRecentSession(string deviceId, string name)
    {
        var normalized = DeviceIdentity.NormalizeDeviceId(deviceId);
        if (normalized.Length == 0)
            return;

        lock (_saveLock)
        {
            var recent = Settings.RecentSessions;
            var existing = recent.FirstOrDefault(r => IsSameDevice(r, normalized));
            recent.RemoveAll(r => IsSameDevice(r, normalized));
            recent.Insert(0, new RecentSessionRecord
            {
                DeviceId = normalized,
                Alias = name ?? string.Empty,
                Remark = existing?.Remark,
                LastConnectedAt = DateTimeOffset.UtcNow
            });
            if (recent.Count > MaxRecentSessions)
                recent.RemoveRange(MaxRecentSessions, recent.Count - MaxRecentSessions);
        }

        SaveSettings();
    }

    /// <summary>Sets or, with null, clears the local remark of a recent session.</summary>
    public void SetRecentSessionRemark(string deviceId, string? remark)
    {
        var normalized = DeviceIdentity.NormalizeDeviceId(deviceId);
        var record = Settings.RecentSessions.FirstOrDefault(r => IsSameDevice(r, normalized));
        if (record is null)
            return;

        record.Remark = remark;
        SaveSettings();
    }

    public void RemoveRecentSession(string deviceId)
    {
        var normalized = DeviceIdentity.NormalizeDeviceId(deviceId);
        lock (_saveLock)
        {
            Settings.RecentSessions.RemoveAll(r => IsSameDevice(r, normalized));
        }

        SaveSettings();
    }

    public void ClearRecentSessions()
    {
        lock (_saveLock)
        {
            Settings.RecentSessions.Clear();
        }

        SaveSettings();
    }

    private static bool IsSameDevice(RecentSessionRecord record, string normalizedId)
    {
        return string.Equals(
            DeviceIdentity.NormalizeDeviceId(record.DeviceId),
            normalizedId,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Next to the executable (OsmiumData) when portable.dat is there, otherwise
    /// LocalApplicationData\Osmium; the same rule Program uses for its crash log.
    /// </summary>
    private static string GetDefaultDataDirectory()
    {
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.dat")))
            return Path.Combine(AppContext.BaseDirectory, "OsmiumData");
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Osmium");
    }

    /// <summary>A missing file, or one that isn't valid JSON, gives null.</summary>
    private static T? Load<T>(string path) where T : class
    {
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Write<T>(string path, T value)
    {
        lock (_saveLock)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));
        }
    }
}
