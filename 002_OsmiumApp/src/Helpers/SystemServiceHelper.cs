using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Osmium.Core.Interop;

namespace Osmium.App.Helpers;

/// <summary>
/// The Windows system service the native engine installs (Osmium_InstallSystemService): its state,
/// and installing or removing it, elevated through "--install-service"/"--uninstall-service" when
/// this process is not.
/// </summary>
internal static class SystemServiceHelper
{
    /// <summary>The service name the native engine registers with the SCM.</summary>
    private const string ServiceName = "OsmiumService";

    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceRunning = 0x00000004;

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenServiceW(IntPtr scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>Raised after an install or uninstall, or when a caller reports a change.</summary>
    public static event Action? StatusChanged;

    public static void NotifyStatusChanged() => StatusChanged?.Invoke();

    public static bool IsCurrentProcessElevated()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>True when the system service is installed and running.</summary>
    public static bool IsServiceReady()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        IntPtr scm = OpenSCManagerW(null, null, ScManagerConnect);
        if (scm == IntPtr.Zero)
            return false;
        try
        {
            IntPtr service = OpenServiceW(scm, ServiceName, ServiceQueryStatus);
            if (service == IntPtr.Zero)
                return false;
            try
            {
                return QueryServiceStatus(service, out var status) && status.CurrentState == ServiceRunning;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    public static Task<bool> InstallAsync() =>
        RunServiceOpAsync(() => NativeMethods.Osmium_InstallSystemService(), "--install-service");

    public static Task<bool> UninstallAsync() =>
        RunServiceOpAsync(() => NativeMethods.Osmium_UninstallSystemService(), "--uninstall-service");

    /// <summary>
    /// Elevated: calls the native function (non-zero is success) on a worker thread. Otherwise it
    /// relaunches this executable with the switch through "runas" and takes exit code 0 as
    /// success; a declined prompt is a failure.
    /// </summary>
    internal static async Task<bool> RunServiceOpAsync(Func<int> nativeOp, string argument)
    {
        bool ok = false;
        try
        {
            if (IsCurrentProcessElevated())
            {
                ok = await Task.Run(nativeOp) != 0;
            }
            else if (!string.IsNullOrEmpty(Environment.ProcessPath))
            {
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = Environment.ProcessPath,
                    Arguments = argument,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                if (proc != null)
                {
                    await proc.WaitForExitAsync();
                    ok = proc.ExitCode == 0;
                }
            }
        }
        catch (Exception)
        {
            ok = false;
        }
        NotifyStatusChanged();
        return ok;
    }
}
