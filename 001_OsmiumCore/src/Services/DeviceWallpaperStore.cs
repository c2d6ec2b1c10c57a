/*
 * Stores per-device wallpaper images on disk and maps each device's normalized key to the path of
 * its current file. The map is filled lazily: the first lookup, save or removal with a usable key
 * runs EnsureLoaded. EnsureLoaded scans the folder once, deletes temp leftovers and superseded
 * files, and records the newest file per device. SaveWallpaper checks and sniffs the bytes, writes
 * a temp file, moves it into place and deletes the device's other files. RemoveWallpaper drops the
 * entry and the device's files; file work and the scan share one lock, and WallpaperChanged is
 * raised after it is released.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Osmium.Core.Models;

namespace Osmium.Core.Services;

/// <summary>
/// On-device cache of per-device remote-desktop wallpapers. Each image lives in
/// <c>device_wallpapers/{deviceKey}_{timestamp}.{ext}</c> under the data directory.
/// </summary>
public sealed class DeviceWallpaperStore
{
    /// <summary>
    /// Upper bound for saved images, 4 × 1024 × 1024 = 4,194,304 bytes; EnsureLoaded also ignores
    /// cached files that are empty or larger than this.
    /// </summary>
    public const int MaxWallpaperBytes = 4 * 1024 * 1024;
    private const string FolderName = "device_wallpapers";

    private readonly string _directory;
    /// <summary>
    /// Serializes the one-time scan, saves and removals so the folder contents and _paths change
    /// together.
    /// </summary>
    private readonly object _ioLock = new();
    /// <summary>
    /// Maps a normalized device key to the full path of that device's current file; keys compare
    /// case-insensitively, like the prefix and extension checks on file names.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _paths =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly LoggingService? _log;
    /// <summary>
    /// Volatile so the unlocked first check in EnsureLoaded sees a scan completed on another
    /// thread.
    /// </summary>
    private volatile bool _loaded;

    /// <summary>
    /// Fired once a device's wallpaper changes (saved or removed) so UI bound to the store
    /// can re-evaluate. Payload is the normalized device key.
    /// </summary>
    public event Action<string>? WallpaperChanged;

    public DeviceWallpaperStore(string dataDirectory, LoggingService? log = null)
    {
        _directory = Path.Combine(dataDirectory, FolderName);
        _log = log;
    }

    public string DirectoryPath => _directory;

    /// <summary>
    /// Returns the cached path, or null when the key normalizes to empty, no entry exists, or the
    /// recorded file no longer exists.
    /// </summary>
    public string? GetWallpaperPath(string deviceId)
    {
        string key = NormalizeKey(deviceId);
        if (string.IsNullOrEmpty(key))
            return null;

        EnsureLoaded();
        if (_paths.TryGetValue(key, out string? path))
        {
            if (File.Exists(path))
                return path;
            // The file disappeared outside the store, so the stale entry is dropped and later
            // calls return null without touching disk.
            _paths.TryRemove(key, out _);
        }

        return null;
    }

    /// <summary>
    /// Returns the new file's full path, or null when the key is empty, the bytes are null, empty
    /// or over MaxWallpaperBytes, the format is not recognized, or a file operation throws.
    /// </summary>
    public string? SaveWallpaper(string deviceId, byte[] imageBytes)
    {
        string key = NormalizeKey(deviceId);
        if (string.IsNullOrEmpty(key))
            return null;
        if (imageBytes is null || imageBytes.Length == 0 || imageBytes.Length > MaxWallpaperBytes)
            return null;

        // The extension comes from the content, not from the caller, so the file name reflects the
        // sniffed format.
        string? ext = DetectImageExtension(imageBytes);
        if (ext is null)
            return null;

        // The one-time scan runs before the save, so it cannot run later and rewrite this device's
        // entry.
        EnsureLoaded();
        string newPath;
        lock (_ioLock)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // Millisecond Unix time keeps names from successive saves apart; two saves in the
                // same millisecond get the same name, which the overwriting move accepts.
                long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                string fileName = $"{key}_{ts}.{ext}";
                newPath = Path.Combine(_directory, fileName);

                // Write to a unique temp file then swap it in, so a failed write
                // never destroys the previously cached wallpaper.
                string tempPath = newPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(tempPath, imageBytes);
                // The temp name ends in .tmp, so a leftover from a write interrupted before this
                // move is deleted by the next scan.
                File.Move(tempPath, newPath, overwrite: true);

                // Runs after the move, so older files are removed only once the new file is in
                // place; newPath itself is skipped.
                DeleteOtherDeviceFilesLocked(key, newPath);
                _paths[key] = newPath;
            }
            catch (Exception ex)
            {
                // _paths is assigned last in the try block, so any failure leaves the previous
                // entry in place and the caller gets null.
                _log?.Warn($"Failed to save remote desktop wallpaper for {key}: {ex.Message}");
                return null;
            }
        }

        try
        {
            // Raised outside the lock; handler exceptions are swallowed so the caller still
            // receives newPath.
            WallpaperChanged?.Invoke(key);
        }
        catch
        {
            // Subscriber errors must not break the store.
        }

        return newPath;
    }

    /// <summary>
    /// Removes the map entry and every file named with the key plus an underscore. The event fires
    /// only when an entry or a file was actually removed, so repeated calls raise nothing.
    /// </summary>
    public void RemoveWallpaper(string deviceId)
    {
        string key = NormalizeKey(deviceId);
        if (string.IsNullOrEmpty(key))
            return;

        EnsureLoaded();
        bool removed;
        lock (_ioLock)
        {
            removed = _paths.TryRemove(key, out _);
            // The non-short-circuit |= deletes files even when the map had no entry, such as files
            // skipped by the scan's size check.
            removed |= DeleteOtherDeviceFilesLocked(key, keepPath: null);
        }

        if (removed)
        {
            try
            {
                WallpaperChanged?.Invoke(key);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Double-checked scan, run once per instance. Example: ab12_5.png and ab12_9.png with equal
    /// write times keep ab12_9.png (ordinally greater) and delete ab12_5.png. The tie-break is not
    /// numeric, so ab12_10.png would lose to ab12_9.png.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_loaded)
            return;

        lock (_ioLock)
        {
            if (_loaded)
                return;

            try
            {
                // A missing folder leaves the map empty; the folder is created by the first save.
                if (Directory.Exists(_directory))
                {
                    var newestByDevice = new System.Collections.Generic.Dictionary<string, (string Path, DateTime Time)>(
                        StringComparer.OrdinalIgnoreCase);

                    foreach (string file in Directory.EnumerateFiles(_directory))
                    {
                        string name = Path.GetFileName(file);

                        // Clean up leftovers from interrupted writes.
                        if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        {
                            TryDeleteFile(file);
                            continue;
                        }

                        string? key = ExtractDeviceKeyFromFileName(name);
                        // Names without a usable key before the first underscore, or with other
                        // extensions, are ignored and left on disk.
                        if (string.IsNullOrEmpty(key) || !IsSupportedExtension(Path.GetExtension(name)))
                            continue;

                        FileInfo info;
                        DateTime time;
                        try
                        {
                            info = new FileInfo(file);
                            // Empty or oversized files are skipped here, not deleted;
                            // RemoveWallpaper can still delete them by prefix.
                            if (!info.Exists || info.Length <= 0 || info.Length > MaxWallpaperBytes)
                                continue;
                            time = info.LastWriteTimeUtc;
                        }
                        catch
                        {
                            continue;
                        }

                        if (!newestByDevice.TryGetValue(key, out var current))
                        {
                            newestByDevice[key] = (file, time);
                        }
                        else if (time > current.Time ||
                                 (time == current.Time && string.CompareOrdinal(name, Path.GetFileName(current.Path)) > 0))
                        {
                            // Superseded wallpaper file left behind — a device keeps only its newest file.
                            TryDeleteFile(current.Path);
                            newestByDevice[key] = (file, time);
                        }
                        else
                        {
                            // The older file, or the tied file with the ordinally smaller name, is
                            // deleted.
                            TryDeleteFile(file);
                        }
                    }

                    foreach (var kv in newestByDevice)
                        _paths[kv.Key] = kv.Value.Path;
                }
            }
            catch (Exception ex)
            {
                _log?.Warn($"Failed to scan cached device wallpapers: {ex.Message}");
            }
            finally
            {
                // Set even when the scan throws, so a failed scan is not retried; entries added
                // before the failure remain.
                _loaded = true;
            }
        }
    }

    /// <summary>
    /// Caller must hold _ioLock. Because keys contain only letters and digits, the prefix ab12_
    /// never matches files of key ab123.
    /// </summary>
    private bool DeleteOtherDeviceFilesLocked(string normalizedDeviceId, string? keepPath)
    {
        bool any = false;
        if (!Directory.Exists(_directory))
            return false;

        string prefix = normalizedDeviceId + "_";
        try
        {
            foreach (string file in Directory.EnumerateFiles(_directory))
            {
                if (!string.IsNullOrEmpty(keepPath) &&
                    string.Equals(file, keepPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!Path.GetFileName(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (TryDeleteFile(file))
                    any = true;
            }
        }
        catch
        {
            // ignore
        }

        // Enumeration failures end the pass silently; the result still reflects files deleted
        // before the failure.
        return any;
    }

    /// <summary>
    /// True only when the file existed and Delete did not throw.
    /// </summary>
    private static bool TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                return true;
            }
        }
        catch
        {
            // ignore
        }

        return false;
    }

    /// <summary>
    /// Keeps only letters and digits from DeviceIdentity.NormalizeDeviceId's output, so underscores
    /// and path separators never reach file names. For example, 'ab-12' becomes 'ab12'. A
    /// whitespace-only or fully stripped result gives an empty string, which every caller treats as
    /// invalid.
    /// </summary>
    private static string NormalizeKey(string? deviceId)
    {
        string baseKey = DeviceIdentity.NormalizeDeviceId(deviceId);
        if (string.IsNullOrWhiteSpace(baseKey))
            return string.Empty;

        var sb = new System.Text.StringBuilder(baseKey.Length);
        foreach (char ch in baseKey)
        {
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Normalizes the text before the first underscore; 'ab12_123.png' gives 'ab12'. Returns null
    /// with no underscore, a leading underscore, or nothing left after normalization.
    /// </summary>
    private static string? ExtractDeviceKeyFromFileName(string fileName)
    {
        int sep = fileName.IndexOf('_');
        if (sep <= 0)
            return null;

        string candidate = NormalizeKey(fileName[..sep]);
        return candidate.Length > 0 ? candidate : null;
    }

    /// <summary>
    /// Also accepts .jpeg, though saves only produce jpg, png or webp names.
    /// </summary>
    private static bool IsSupportedExtension(string? ext) =>
        string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ext, ".webp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the extension from leading bytes: the first three for jpg, the first eight for png,
    /// and bytes 0–3 plus 8–11 for webp, with 4–7 unchecked. Each branch checks the length first;
    /// anything else gives null.
    /// </summary>
    private static string? DetectImageExtension(byte[] bytes)
    {
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            return "jpg";
        if (bytes.Length >= 8 &&
            bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 &&
            bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
            return "png";
        if (bytes.Length >= 12 &&
            bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
            bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
            return "webp";

        return null;
    }
}
