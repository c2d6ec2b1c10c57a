using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Osmium.App.Views;

// The nested types RemoteSessionWindow uses; the stray copy under Belvitia/ (not built) holds them,
// and SystemActionKind names the system action RestoreSavedSessionState sends.
public sealed partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Holds the window weakly so a subclass entry does not keep a closed window alive; PrevWndProc
    /// is the procedure replaced by the subclass.
    /// </summary>
    private sealed class SubclassedWindowEntry
    {
        public required WeakReference<RemoteSessionWindow> Window { get; init; }
        public required nint PrevWndProc { get; init; }
    }

    private sealed class DisplayTabVisual
    {
        public int DisplayIndex { get; init; }
        public Grid RootGrid { get; init; } = null!;
        public Microsoft.UI.Xaml.Shapes.Path FillPath { get; init; } = null!;
        public Microsoft.UI.Xaml.Shapes.Path StrokePath { get; init; } = null!;
        public Button SwitchButton { get; init; } = null!;
        public FontIcon Icon { get; init; } = null!;
        public TextBlock TitleBlock { get; init; } = null!;
        public bool IsHovered { get; set; }
    }

    private sealed record ScaleOption(string Label, int Percent, int TargetW, int TargetH);

    /// <summary>System actions for Osmium_ClientSendSystemAction.</summary>
    private enum SystemActionKind
    {
        PrivacyScreenEnable = 6,
    }

    /// <summary>
    /// Field order and types must match the native layout, because instances are read from
    /// unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        public uint Type;
        public uint Size;
        public nint Device;
        public nuint WParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawMouse
    {
        public ushort Flags;
        public ushort Padding;
        public ushort ButtonFlags;
        public ushort ButtonData;
        public uint RawButtons;
        public int LastX;
        public int LastY;
        public uint ExtraInformation;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputMousePacket
    {
        public RawInputHeader Header;
        public RawMouse Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);
}
