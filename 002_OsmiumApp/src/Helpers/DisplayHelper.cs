/*
 * Maps Windows GDI display device names such as \\.\DISPLAY1 to monitor friendly names, and uses
 * that map to label displays. GetFriendlyMonitorNamesByGdiDevice sizes and queries the active
 * display paths through user32. For each path it asks for the source's GDI name and the target's
 * friendly name, keeping pairs where both are present. FormatDisplayOption extracts a GDI name
 * from a display's Name, looks it up in that map, and builds either a named or a numbered
 * localized label. The private structs are sequential layouts handed to the native calls by
 * reference or as arrays, so their field order and sizes must match what those calls read and
 * write.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Osmium.App.Services;
using Osmium.Core.Interop;

namespace Osmium.App.Helpers;

/// <summary>
/// Utilities for eliminating the mismatch between the rendering indices (1, 2, 3) 
/// and the operating system's native display names ("\\.\DISPLAY1").
/// </summary>
public static partial class DisplayHelper
{
    /// <summary>
    /// Flag limiting GetDisplayConfigBufferSizes and QueryDisplayConfig to active paths; the two
    /// name constants are request kinds written into the header Type field.
    /// </summary>
    private const uint QdcOnlyActivePaths = 0x00000002;
    private const int DisplayConfigDeviceInfoGetSourceName = 1;
    private const int DisplayConfigDeviceInfoGetTargetName = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigDeviceInfoHeader
    {
        public int Type;
        /// <summary>
        /// Must hold the byte size of the whole request packet, not just the header; the calls
        /// below fill it with Marshal.SizeOf of the enclosing struct.
        /// </summary>
        public uint Size;
        public Luid AdapterId;
        public uint Id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayConfigSourceDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;
        /// <summary>
        /// Inline buffer of 32 UTF-16 characters that the marshaller turns into a string, which is
        /// trimmed before use.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string ViewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayConfigTargetDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;
        public uint Flags;
        public uint OutputTechnology;
        public ushort EdidManufactureId;
        public ushort EdidProductCodeId;
        public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string MonitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string MonitorDevicePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathSourceInfo
    {
        public Luid AdapterId;
        public uint Id;
        public uint ModeInfoIdx;
        public uint StatusFlags;
    }

    /// <summary>
    /// Pack = 4 lets the 8-byte RefreshRate sit at offset 28 with no padding, giving 48 bytes: 8
    /// for AdapterId, plus 5 × 4, plus 8, plus 3 × 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct DisplayConfigPathTargetInfo
    {
        public Luid AdapterId;
        public uint Id;
        public uint ModeInfoIdx;
        public uint OutputTechnology;
        public uint Rotation;
        public uint Scaling;
        public ulong RefreshRate;
        public uint ScanLineOrdering;
        public int TargetAvailable;
        public uint StatusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathInfo
    {
        public DisplayConfigPathSourceInfo SourceInfo;
        public DisplayConfigPathTargetInfo TargetInfo;
        public uint Flags;
    }

    /// <summary>
    /// Mode entries are never read; each element only reserves 64 bytes, with the long field giving
    /// 8-byte alignment, so the array can receive what QueryDisplayConfig writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct DisplayConfigModeInfoRaw
    {
        private long _alignment;
    }

    [DllImport("user32.dll", EntryPoint = "GetDisplayConfigBufferSizes")]
    private static extern int GetDisplayConfigBufferSizes(
        uint flags,
        out uint numPathArrayElements,
        out uint numModeInfoArrayElements);

    [DllImport("user32.dll", EntryPoint = "QueryDisplayConfig")]
    private static extern int QueryDisplayConfig(
        uint flags,
        ref uint numPathArrayElements,
        [Out] DisplayConfigPathInfo[] pathArray,
        ref uint numModeInfoArrayElements,
        [Out] DisplayConfigModeInfoRaw[] modeInfoArray,
        IntPtr currentTopologyId);

    [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo")]
    private static extern int DisplayConfigGetDeviceInfo(
        ref DisplayConfigSourceDeviceName requestPacket);

    [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo")]
    private static extern int DisplayConfigGetDeviceInfo(
        ref DisplayConfigTargetDeviceName requestPacket);

    /// <summary>
    /// Captures a path like \\.\DISPLAY12 anywhere in a string, ignoring case; \d+ takes every
    /// trailing digit.
    /// </summary>
    [GeneratedRegex(@"(\\\\\.\\DISPLAY\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex GdiDeviceRegex();

    /// <summary>
    /// Builds a dictionary mapping each GDI device to the monitor's friendly name 
    /// (for example, "PL72RC" or "DELL S2422HG").
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetFriendlyMonitorNamesByGdiDevice()
    {
        // Keys compare case-insensitively, so DISPLAY1 and display1 find the same entry.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A nonzero return is a Win32 error code; an error, or a zero count of paths or modes,
            // yields an empty map.
            if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out uint pathCount, out uint modeCount) != 0 ||
                pathCount == 0 || modeCount == 0)
            {
                return map;
            }

            var paths = new DisplayConfigPathInfo[pathCount];
            var modes = new DisplayConfigModeInfoRaw[modeCount];
            // QueryDisplayConfig rewrites both counts with the number of entries it actually
            // filled, so the loop uses the updated pathCount rather than the array length.
            if (QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0)
            {
                return map;
            }

            for (int i = 0; i < (int)pathCount; i++)
            {
                var path = paths[i];

                var source = new DisplayConfigSourceDeviceName
                {
                    Header = new DisplayConfigDeviceInfoHeader
                    {
                        Type = DisplayConfigDeviceInfoGetSourceName,
                        Size = (uint)Marshal.SizeOf<DisplayConfigSourceDeviceName>(),
                        AdapterId = path.SourceInfo.AdapterId,
                        Id = path.SourceInfo.Id,
                    },
                };
                // Paths without a GDI source name are skipped, since that name is the map key.
                if (DisplayConfigGetDeviceInfo(ref source) != 0 ||
                    string.IsNullOrWhiteSpace(source.ViewGdiDeviceName))
                {
                    continue;
                }

                var target = new DisplayConfigTargetDeviceName
                {
                    Header = new DisplayConfigDeviceInfoHeader
                    {
                        Type = DisplayConfigDeviceInfoGetTargetName,
                        Size = (uint)Marshal.SizeOf<DisplayConfigTargetDeviceName>(),
                        AdapterId = path.TargetInfo.AdapterId,
                        Id = path.TargetInfo.Id,
                    },
                };
                if (DisplayConfigGetDeviceInfo(ref target) != 0 ||
                    string.IsNullOrWhiteSpace(target.MonitorFriendlyDeviceName))
                {
                    continue;
                }

                var friendly = target.MonitorFriendlyDeviceName.Trim();
                // Friendly names containing Generic in any case are dropped, so those displays
                // fall back to the numbered label.
                if (friendly.Contains("Generic", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // When two paths share a GDI source, the later path's name overwrites the earlier
                // one.
                map[source.ViewGdiDeviceName.Trim()] = friendly;
            }
        }
        catch
        {
        }

        // Any exception is swallowed, so the caller gets whatever entries were added before it,
        // possibly none.
        return map;
    }

    /// <summary>
    /// Builds the display label, preferring the monitor's friendly name.
    /// Falls back to a numbered label when no friendly name is available.
    /// </summary>
    public static string FormatDisplayOption(
        OsmiumDisplayInfo display,
        IReadOnlyDictionary<string, string> friendlyMap)
    {
        string? monitorName = null;
        // An empty or whitespace Name leaves monitorName null and goes straight to the numbered
        // label.
        if (!string.IsNullOrWhiteSpace(display.Name))
        {
            // The name may be the full GDI path (\\.\DISPLAY1) or a bare device name.
            var match = GdiDeviceRegex().Match(display.Name);
            if (match.Success)
            {
                // A regex match is looked up only by the extracted path; if that path is missing
                // from the map, the trimmed-name lookup is not tried.
                friendlyMap.TryGetValue(match.Groups[1].Value, out monitorName);
            }
            else if (friendlyMap.TryGetValue(display.Name.Trim(), out var direct))
            {
                monitorName = direct;
            }
        }

        // Any nonzero IsPrimary adds the localized primary tag; otherwise an empty string fills
        // that format slot.
        var primaryTag = display.IsPrimary != 0
            ? LocalizationService.GetString("Host_PrimaryTag")
            : string.Empty;

        // Index is zero-based, so Index 0 is shown as display 1.
        int displayNumber = display.Index + 1;
        if (!string.IsNullOrWhiteSpace(monitorName))
        {
            // Both formats take the same number, size, refresh rate and tag; the named one also
            // inserts the monitor name after the number.
            return LocalizationService.Format(
                "Host_DisplayItemNamedFmt",
                displayNumber, monitorName, display.Width, display.Height, display.RefreshRate, primaryTag);
        }

        return LocalizationService.Format(
            "Host_DisplayItemSimpleFmt",
            displayNumber, display.Width, display.Height, display.RefreshRate, primaryTag);
    }
}
