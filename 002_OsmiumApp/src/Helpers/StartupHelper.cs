/*
 * Switches two kinds of autostart on and off: a per-user Run registry value holding the quoted
 * current executable path plus --startup, and a boot-time service managed through
 * ServiceAutoStartHelper. Service changes run directly when the process is already elevated.
 * Otherwise the same executable is relaunched with the runas verb and command-line switches, then
 * awaited and judged by its exit code. Each service change rechecks the service state afterwards
 * and notifies SystemServiceHelper. Apart from IsServiceAutoStartEnabled, the public methods catch
 * exceptions and return false or do nothing.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;
using Osmium.Core.Services;

namespace Osmium.App.Helpers;

/// <summary>
/// Manages per-user autostart via HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
/// No elevation is required because HKCU is writable by the current user.
/// </summary>
internal static class StartupHelper
{
    private const string RunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Osmium";

    public static bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath, writable: false);
            var value = key?.GetValue(ValueName) as string;
            // A missing key, a missing value, a non-string value, a blank string or any exception
            // all count as disabled.
            return value is not null && !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsServiceAutoStartEnabled() => ServiceAutoStartHelper.IsServiceAutoStartEnabled();

    /// <summary>Registers the boot-time service.</summary>
    public static async Task<bool> EnableServiceAutoStartAsync(AccountService account, SettingsService settings)
    {
        try
        {
            var dataDir = settings.DataDirectory;

            // Staging happens before the elevation check, so it runs on both paths, ahead of the
            // elevated work.
            account.StageServiceSessionForElevation();
            settings.StageServiceIdentityForElevation();

            var ownerSid = ServiceAutoStartHelper.GetCurrentUserSidString();
            bool exitOk;
            if (SystemServiceHelper.IsCurrentProcessElevated())
            {
                exitOk = await Task.Run(() => ServiceAutoStartHelper.EnableServiceAutoStartElevated(dataDir, ownerSid));
            }
            else
            {
                var executablePath = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    return false;
                }

                // The owner SID switch is left out entirely when the SID is blank.
                var sidArgument = string.IsNullOrWhiteSpace(ownerSid)
                    ? string.Empty
                    : $" --owner-sid \"{ownerSid}\"";
                var info = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = $"--enable-boot-service --data-dir \"{dataDir}\"{sidArgument}",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The runas verb needs UseShellExecute and raises the elevation prompt; if the
                // user declines, Process.Start throws and the catch returns false.
                using var proc = Process.Start(info);
                if (proc is null)
                {
                    return false;
                }
                await proc.WaitForExitAsync();
                exitOk = proc.ExitCode == 0;
            }

            SystemServiceHelper.NotifyStatusChanged();
            // Success needs a zero exit code and the service reported as enabled when checked
            // afterwards; NotifyStatusChanged runs whichever way the exit code went.
            return exitOk && ServiceAutoStartHelper.IsServiceAutoStartEnabled();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Removes the boot-time service.</summary>
    public static async Task<bool> DisableServiceAutoStartAsync()
    {
        try
        {
            bool exitOk;
            if (SystemServiceHelper.IsCurrentProcessElevated())
            {
                exitOk = await Task.Run(ServiceAutoStartHelper.DisableServiceAutoStartElevated);
            }
            else
            {
                var executablePath = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    return false;
                }

                var info = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = "--disable-boot-service",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var proc = Process.Start(info);
                if (proc is null)
                {
                    return false;
                }
                await proc.WaitForExitAsync();
                exitOk = proc.ExitCode == 0;
            }

            SystemServiceHelper.NotifyStatusChanged();
            // Mirrors enabling: the removal must succeed and the service must no longer be
            // reported as enabled.
            return exitOk && !ServiceAutoStartHelper.IsServiceAutoStartEnabled();
        }
        catch
        {
            return false;
        }
    }

    public static bool SetAutoStartEnabled(bool enable)
    {
        try
        {
            if (enable)
            {
                // An empty command means the executable path is unknown; enabling then fails
                // without touching the registry.
                var command = BuildRunCommand();
                if (string.IsNullOrEmpty(command))
                {
                    return false;
                }

                // CreateSubKey opens the Run key, creating it if absent.
                using var key = Registry.CurrentUser.CreateSubKey(RunRegistryPath, writable: true);
                key!.SetValue(ValueName, command, RegistryValueKind.String);
                return true;
            }

            // Disabling returns true even when the key or the value does not exist.
            using (var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath, writable: true))
            {
                key?.DeleteValue(ValueName, throwOnMissingValue: false);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Rewrites the Run command to the current executable path when autostart is already on.</summary>
    public static void SyncExecutablePathIfEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath, writable: true);
            // Nothing is written unless a non-blank Run value already exists, so this never turns
            // autostart on.
            if (key?.GetValue(ValueName) is not string existing || string.IsNullOrWhiteSpace(existing))
            {
                return;
            }

            var desired = BuildRunCommand();
            // The comparison ignores case, so a path differing only in letter case is not
            // rewritten; an unknown executable path leaves the entry unchanged.
            if (!string.IsNullOrEmpty(desired) && !string.Equals(existing, desired, StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue(ValueName, desired, RegistryValueKind.String);
            }
        }
        catch
        {
        }
    }

    private static string BuildRunCommand()
    {
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return string.Empty;
        }

        // The path is quoted so spaces in it survive, with --startup after it.
        return $"\"{executablePath}\" --startup";
    }
}
