using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Osmium.App.Helpers;

/// <summary>
/// Sizing and placement of top-level windows through their AppWindow.
/// </summary>
internal static class WindowManagerHelper
{
    /// <summary>
    /// Resizes the window to the given size in effective pixels (96 DPI), scaled by the DPI of the
    /// monitor the window is on. For example, 500 x 400 at 144 DPI becomes 750 x 600 pixels.
    /// </summary>
    public static void ResizeWithDpi(AppWindow appWindow, Window window, int width, int height)
    {
        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(window));
        // A DPI of 0 means the handle was not valid; the size is then taken as pixels.
        var scale = dpi > 0 ? dpi / 96.0 : 1.0;
        appWindow.Resize(new Windows.Graphics.SizeInt32((int)Math.Round(width * scale), (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// Moves the window to the centre of the work area of the display it is on. The window's
    /// current outer size is used; the given size only stands in while the window reports none.
    /// </summary>
    public static void CenterWindowOnScreen(AppWindow appWindow, int width, int height)
    {
        var area = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest);
        if (area == null)
            return;

        var size = appWindow.Size;
        var w = size.Width > 0 ? size.Width : width;
        var h = size.Height > 0 ? size.Height : height;
        var work = area.WorkArea;
        // A window larger than the work area is pinned to its top-left corner rather than pushed
        // off screen.
        var x = work.X + Math.Max(0, (work.Width - w) / 2);
        var y = work.Y + Math.Max(0, (work.Height - h) / 2);
        appWindow.Move(new Windows.Graphics.PointInt32(x, y));
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
