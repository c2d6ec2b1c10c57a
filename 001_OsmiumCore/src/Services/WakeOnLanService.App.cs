/*
 * Saves each wake-capable adapter's magic-packet keyword and wake-armed state to a JSON backup,
 * then sets the keyword to "1" and arms adapters powercfg does not already list. Restore reverses
 * this from that backup. GetWakeAdapters chooses the adapters, and RunPowerCfg reads and changes
 * wake arming through powercfg.exe. The backup file is the only state configure and restore share.
 * Restore deletes it, so the next configure records a fresh backup. Both operations catch every
 * exception and report failure through Success.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Win32;

namespace Osmium.Core.Services;

/// <summary>
/// Success is false on non-Windows, when no adapter is found or configured, and on any exception.
/// </summary>
public sealed class WakeOnLanConfigResult
{
    public bool Success { get; init; }
}

/// <summary>
/// Configuring and restoring this PC's Wake-on-LAN (run elevated, from the settings page or
/// "--configure-wol"/"--restore-wol"). Configuring sets each adapter's "*WakeOnMagicPacket"
/// driver keyword and lets the adapter wake the PC (powercfg), after saving what was there
/// before; restoring puts the saved state back.
/// </summary>
public static partial class WakeOnLanService
{
    private const string MagicPacketKeyword = "*WakeOnMagicPacket";

    /// <summary>
    /// One adapter's state before configuring, stored in a list in the backup file. InterfaceId
    /// reopens its key, and Description is the device name powercfg takes.
    /// </summary>
    private sealed class WolBackupEntry
    {
        public string InterfaceId { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>The keyword's value before configuring; null when it was not set.</summary>
        public string? MagicPacketValue { get; set; }
        public bool WakeArmed { get; set; }
    }

    /// <summary>%ProgramData%\Osmium\wol-backup.json, written by the first configure.</summary>
    private static string WolBackupPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Osmium",
        "wol-backup.json");

    /// <summary>
    /// Also decides whether configure writes a backup and whether restore has one to read.
    /// </summary>
    public static bool HasWolBackup() => File.Exists(WolBackupPath);

    public static WakeOnLanConfigResult ConfigureLocalWindowsWol()
    {
        if (!OperatingSystem.IsWindows())
            return new WakeOnLanConfigResult { Success = false };
        try
        {
            // With no qualifying adapter it fails before the backup file is touched.
            var adapters = GetWakeAdapters();
            if (adapters.Count == 0)
                return new WakeOnLanConfigResult { Success = false };

            // Queried once, before any change, so the backup holds the arming as it was and the
            // loop below skips adapters that are already armed.
            var armed = QueryWakeArmedDevices();
            // Only the first configure records the original state; a later one would record
            // Osmium's own settings.
            if (!HasWolBackup())
            {
                var backup = new List<WolBackupEntry>();
                foreach (var nic in adapters)
                {
                    using var key = OpenAdapterKey(nic.Id, writable: false);
                    if (key is null)
                        continue;
                    // Arming is matched by adapter description against powercfg's device names,
                    // ignoring case.
                    backup.Add(new WolBackupEntry
                    {
                        InterfaceId = nic.Id,
                        Description = nic.Description,
                        MagicPacketValue = key.GetValue(MagicPacketKeyword)?.ToString(),
                        WakeArmed = armed.Contains(nic.Description),
                    });
                }
                // CreateDirectory does nothing when the folder exists, so this only matters on a
                // first write.
                Directory.CreateDirectory(Path.GetDirectoryName(WolBackupPath)!);
                File.WriteAllText(WolBackupPath, JsonSerializer.Serialize(backup));
            }

            int configured = 0;
            foreach (var nic in adapters)
            {
                using var key = OpenAdapterKey(nic.Id, writable: true);
                if (key is null)
                    continue;
                key.SetValue(MagicPacketKeyword, "1", RegistryValueKind.String);
                // powercfg's result is not checked, so an adapter still counts as configured when
                // arming fails.
                if (!armed.Contains(nic.Description))
                    RunPowerCfg("/deviceenablewake", nic.Description);
                configured++;
            }
            // Example: two adapters, one without a key, gives configured = 1 and Success = true.
            return new WakeOnLanConfigResult { Success = configured > 0 };
        }
        catch (Exception)
        {
            return new WakeOnLanConfigResult { Success = false };
        }
    }

    /// <summary>
    /// Puts back the state saved by ConfigureLocalWindowsWol and removes the backup. Without a
    /// backup it fails, unless restoreDefaultsWhenUnknown: then each adapter gets its driver's
    /// default keyword value and may no longer wake the PC.
    /// </summary>
    public static WakeOnLanConfigResult RestoreLocalWindowsWol(bool restoreDefaultsWhenUnknown)
    {
        if (!OperatingSystem.IsWindows())
            return new WakeOnLanConfigResult { Success = false };
        try
        {
            // A file holding JSON null counts as no backup. Malformed JSON throws, and the catch
            // below turns that into failure.
            List<WolBackupEntry>? backup = HasWolBackup()
                ? JsonSerializer.Deserialize<List<WolBackupEntry>>(File.ReadAllText(WolBackupPath))
                : null;

            if (backup is null)
            {
                if (!restoreDefaultsWhenUnknown)
                    return new WakeOnLanConfigResult { Success = false };
                // Without a backup the original arming is unknown, so every adapter is disarmed.
                int reset = 0;
                foreach (var nic in GetWakeAdapters())
                {
                    using var key = OpenAdapterKey(nic.Id, writable: true);
                    if (key is null)
                        continue;
                    // The driver's default comes from the "default" value under
                    // Ndi\Params\*WakeOnMagicPacket. Without one, the keyword is removed.
                    using var param = key.OpenSubKey(@"Ndi\Params\" + MagicPacketKeyword, writable: false);
                    if (param?.GetValue("default") is { } driverDefault)
                        key.SetValue(MagicPacketKeyword, driverDefault.ToString()!, RegistryValueKind.String);
                    else
                        key.DeleteValue(MagicPacketKeyword, throwOnMissingValue: false);
                    RunPowerCfg("/devicedisablewake", nic.Description);
                    reset++;
                }
                return new WakeOnLanConfigResult { Success = reset > 0 };
            }

            // GetWakeAdapters is not called here, so entries are applied whether or not the
            // adapter is up. Adapters that appeared after configuring are left alone.
            foreach (var entry in backup)
            {
                using var key = OpenAdapterKey(entry.InterfaceId, writable: true);
                if (key is null)
                    continue;
                if (entry.MagicPacketValue is null)
                    key.DeleteValue(MagicPacketKeyword, throwOnMissingValue: false);
                else
                    key.SetValue(MagicPacketKeyword, entry.MagicPacketValue, RegistryValueKind.String);
                RunPowerCfg(entry.WakeArmed ? "/deviceenablewake" : "/devicedisablewake", entry.Description);
            }
            // Reached only after every entry is applied. An earlier exception keeps the file, so a
            // later restore can retry.
            File.Delete(WolBackupPath);
            // Reports success even when every entry was skipped for lack of a key.
            return new WakeOnLanConfigResult { Success = true };
        }
        catch (Exception)
        {
            return new WakeOnLanConfigResult { Success = false };
        }
    }

    /// <summary>The Ethernet and Wi-Fi adapters that are up and have a hardware address.</summary>
    private static List<NetworkInterface> GetWakeAdapters()
    {
        var result = new List<NetworkInterface>();
        NetworkInterface[] nics;
        try
        {
            nics = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            // An empty list makes configure and the no-backup restore report failure.
            nics = Array.Empty<NetworkInterface>();
        }

        foreach (var nic in nics)
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.GigabitEthernet
                or NetworkInterfaceType.FastEthernetT
                or NetworkInterfaceType.FastEthernetFx
                or NetworkInterfaceType.Ethernet3Megabit
                or NetworkInterfaceType.Wireless80211))
                continue;
            byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
            // Requires six bytes that are not all zero. For example, 00-00-00-00-00-00 is
            // rejected.
            if (mac.Length == 6 && mac.Any(b => b != 0))
                result.Add(nic);
        }
        return result;
    }

    /// <summary>Device names that may currently wake the PC ("powercfg /devicequery wake_armed").</summary>
    private static HashSet<string> QueryWakeArmedDevices()
    {
        // If powercfg fails the output is empty and so is the set. Configure then tries to arm
        // every adapter.
        string output = RunPowerCfg("/devicequery", "wake_armed");
        return output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Runs powercfg.exe and returns its standard output (empty on failure).</summary>
    private static string RunPowerCfg(params string[] args)
    {
        var psi = new ProcessStartInfo("powercfg.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        // ArgumentList quotes each element, so a description with spaces reaches powercfg as one
        // argument.
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        try
        {
            using var proc = Process.Start(psi);
            if (proc is null)
                return string.Empty;
            // Output is read to the end before waiting, so the child cannot block on a full pipe.
            // The result of the 10-second wait is ignored, and the output is returned either way.
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(10_000);
            return output;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
