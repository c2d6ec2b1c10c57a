using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Osmium.Core.Interop;

namespace Osmium.Core.Services;

/// <summary>
/// The app's side of the boot-time service host: the named events and the desktop-UI mutex it
/// shares with the desktop process, and turning auto-start on or off (elevated).
/// </summary>
public static partial class ServiceAutoStartHelper
{
    private const string StopEventName = "Global\\OsmiumServiceHostStop";
    private const string YieldEventName = "Global\\OsmiumServiceHostYield";
    private const string ForceYieldEventName = "Global\\OsmiumServiceHostForceYield";
    private const string StreamingEventName = "Global\\OsmiumServiceHostStreaming";
    private const string DesktopUiActiveMutexName = "Global\\OsmiumDesktopUiActive";

    /// <summary>
    /// SYSTEM and administrators get full access, signed-in users may wait on and set the events,
    /// so the service host (SYSTEM) and the desktop process (the user) share them.
    /// </summary>
    private const string SharedEventSddl = "D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x1F0003;;;AU)";

    /// <summary>Files the desktop process stages in its data directory for the service profile.</summary>
    private static readonly string[] StagedProfileFiles =
    {
        ServiceSessionFileName,
        SettingsService.ServiceIdentityFileName,
        SettingsService.SettingsFileName,
        "privacy-wallpaper.jpg",
    };

    private const uint Synchronize = 0x00100000;
    private const uint WaitObject0 = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Length;
        public IntPtr SecurityDescriptor;
        public int InheritHandle;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateEventW(ref SecurityAttributes attributes, bool manualReset, bool initialState, string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenEventW(uint desiredAccess, bool inheritHandle, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetEvent(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ResetEvent(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
        string sddl, uint revision, out IntPtr securityDescriptor, IntPtr size);

    /// <summary>Creates or opens a named event; IntPtr.Zero when that fails.</summary>
    public static IntPtr CreateSharedEvent(string name, bool manualReset, bool initialState)
    {
        if (!OperatingSystem.IsWindows())
            return IntPtr.Zero;
        if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(SharedEventSddl, 1, out IntPtr sd, IntPtr.Zero))
            sd = IntPtr.Zero;
        try
        {
            var attributes = new SecurityAttributes
            {
                Length = Marshal.SizeOf<SecurityAttributes>(),
                SecurityDescriptor = sd,
            };
            return CreateEventW(ref attributes, manualReset, initialState, name);
        }
        finally
        {
            if (sd != IntPtr.Zero)
                LocalFree(sd);
        }
    }

    public static void SetNativeEventState(IntPtr handle, bool signaled)
    {
        if (handle == IntPtr.Zero)
            return;
        if (signaled)
            SetEvent(handle);
        else
            ResetEvent(handle);
    }

    public static bool IsNativeEventSignaled(IntPtr handle) =>
        handle != IntPtr.Zero && WaitForSingleObject(handle, 0) == WaitObject0;

    public static void CloseNativeHandle(IntPtr handle)
    {
        if (handle != IntPtr.Zero)
            CloseHandle(handle);
    }

    /// <summary>True while a service host publishes a streaming host session.</summary>
    public static bool IsServiceHostStreaming()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        IntPtr handle = OpenEventW(Synchronize, false, StreamingEventName);
        try
        {
            return IsNativeEventSignaled(handle);
        }
        finally
        {
            CloseNativeHandle(handle);
        }
    }

    /// <summary>
    /// Asks the service host to end: a plain yield waits until no session is streaming, a forced
    /// one ends it at once.
    /// </summary>
    public static void SignalServiceHostYield(bool force)
    {
        IntPtr handle = CreateSharedEvent(force ? ForceYieldEventName : YieldEventName, true, false);
        SetNativeEventState(handle, true);
        CloseNativeHandle(handle);
    }

    /// <summary>Clears the stop and yield requests before the supervisor starts a new host.</summary>
    public static void ResetServiceHostSignals()
    {
        foreach (string name in new[] { StopEventName, YieldEventName, ForceYieldEventName })
        {
            IntPtr handle = CreateSharedEvent(name, true, false);
            SetNativeEventState(handle, false);
            CloseNativeHandle(handle);
        }
    }

    /// <summary>Tells a running service host to end at once.</summary>
    public static void SignalServiceHostStop()
    {
        IntPtr handle = CreateSharedEvent(StopEventName, true, false);
        SetNativeEventState(handle, true);
        CloseNativeHandle(handle);
    }

    /// <summary>
    /// Takes the mutex that marks a desktop UI process as running. Null when another process
    /// holds it. The caller keeps it for its lifetime.
    /// </summary>
    public static Mutex? AcquireDesktopUiActiveMutex()
    {
        Mutex mutex;
        try
        {
            mutex = new Mutex(true, DesktopUiActiveMutexName, out bool createdNew);
            if (createdNew)
                return mutex;
        }
        catch (UnauthorizedAccessException)
        {
            // Another user's desktop process created it.
            return null;
        }

        try
        {
            if (mutex.WaitOne(0))
                return mutex;
        }
        catch (AbandonedMutexException)
        {
            // The previous holder exited without releasing it; this process now owns it.
            return mutex;
        }
        mutex.Dispose();
        return null;
    }

    /// <summary>True while some desktop UI process holds the desktop-UI mutex.</summary>
    public static bool IsDesktopUiActive()
    {
        try
        {
            if (!Mutex.TryOpenExisting(DesktopUiActiveMutexName, out var mutex))
                return false;
            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    public static string? GetCurrentUserSidString()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value;
    }

    /// <summary>
    /// Runs elevated. Prepares the service profile directory (writable by the owner, so the
    /// desktop process can keep its files current), copies the files staged in dataDir into it,
    /// installs the system service and sets the machine-wide auto-start flag.
    /// </summary>
    public static bool EnableServiceAutoStartElevated(string? dataDir, string? ownerSid)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            string profileDir = GetServiceProfileDirectory();
            var dirInfo = Directory.CreateDirectory(profileDir);
            if (!string.IsNullOrWhiteSpace(ownerSid))
            {
                var security = dirInfo.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(ownerSid),
                    FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                dirInfo.SetAccessControl(security);
            }

            if (!string.IsNullOrWhiteSpace(dataDir)
                && !string.Equals(Path.GetFullPath(dataDir), Path.GetFullPath(profileDir), StringComparison.OrdinalIgnoreCase))
            {
                foreach (string fileName in StagedProfileFiles)
                {
                    string source = Path.Combine(dataDir, fileName);
                    if (File.Exists(source))
                        File.Copy(source, Path.Combine(profileDir, fileName), overwrite: true);
                }
            }

            if (NativeMethods.Osmium_InstallSystemService() == 0)
                return false;

            using var key = Registry.LocalMachine.CreateSubKey(ServiceRegistryKey, writable: true);
            key.SetValue(AutoStartValueName, 1, RegistryValueKind.DWord);
            return IsServiceAutoStartEnabled();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs elevated. Clears the auto-start flag and removes the service host's session copy; a
    /// running host sees the flag gone and ends once it is not streaming.
    /// </summary>
    public static bool DisableServiceAutoStartElevated()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServiceRegistryKey, writable: true))
            {
                key?.DeleteValue(AutoStartValueName, throwOnMissingValue: false);
            }
            RemoveServiceSessionFile();
            return !IsServiceAutoStartEnabled();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies a file the desktop process just wrote into the service profile directory, so the
    /// boot-time host uses the same one. Does nothing while auto-start is off; a copy that fails
    /// leaves the desktop file in place.
    /// </summary>
    public static void SyncProfileFileToService(string sourcePath, string fileName)
    {
        if (!IsServiceAutoStartEnabled() || !File.Exists(sourcePath))
            return;
        try
        {
            string profileDir = GetServiceProfileDirectory();
            Directory.CreateDirectory(profileDir);
            File.Copy(sourcePath, Path.Combine(profileDir, fileName), overwrite: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
