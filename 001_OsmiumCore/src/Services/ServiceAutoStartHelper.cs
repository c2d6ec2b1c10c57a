using Microsoft.Win32;

namespace Osmium.Core.Services;

/// <summary>
/// The boot-time service host: whether it is enabled, and the profile directory it runs from,
/// where the desktop process keeps a LocalMachine-DPAPI copy of the account session.
/// </summary>
public static partial class ServiceAutoStartHelper
{
    /// <summary>HKLM key holding the machine-wide flag; only an elevated process can write it.</summary>
    private const string ServiceRegistryKey = @"SOFTWARE\Osmium";
    private const string AutoStartValueName = "ServiceAutoStart";
    /// <summary>The same name AccountService uses for the service host's own session file.</summary>
    private const string ServiceSessionFileName = "osmium_account_session.svc.dat";

    /// <summary>%ProgramData%\Osmium\ServiceProfile, the service host's data directory.</summary>
    public static string GetServiceProfileDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Osmium",
            "ServiceProfile");

    /// <summary>True when HKLM\SOFTWARE\Osmium ServiceAutoStart is a non-zero DWORD. Always false outside Windows.</summary>
    public static bool IsServiceAutoStartEnabled()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServiceRegistryKey, writable: false);
            return key?.GetValue(AutoStartValueName) is int value && value != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Writes the service host's session blob into the profile directory.</summary>
    public static void WriteServiceSessionBytes(byte[] cipher)
    {
        string dir = GetServiceProfileDirectory();
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, ServiceSessionFileName), cipher);
    }

    public static void RemoveServiceSessionFile()
    {
        string path = Path.Combine(GetServiceProfileDirectory(), ServiceSessionFileName);
        if (File.Exists(path))
            File.Delete(path);
    }
}
