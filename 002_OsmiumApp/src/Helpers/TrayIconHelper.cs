/*
 * Puts one icon (uID 1) in the Windows notification area and turns the shell's events for it into
 * calls to actions supplied by the host. The icon is driven through a hidden top-level window
 * whose procedure receives the icon's callback messages. SetVisible, UpdateTooltip and
 * ShowNotification each build a NotifyIconData from CreateBaseNotifyIconData and send it through
 * Shell_NotifyIconW. _iconAdded records whether the shell holds the icon, so the first send is
 * NIM_ADD and later sends are NIM_MODIFY. The context menu is rebuilt from a fresh
 * TrayMenuSnapshot each time it opens, and Dispose releases the icon, window, class and icon
 * handles in that order.
 */
using System.Runtime.InteropServices;

namespace Osmium.App.Helpers;

/// <summary>
/// Win32 notification area icon using a hidden classic window (no WinForms/WPF dependency).
/// </summary>
internal sealed class TrayIconHelper : IDisposable
{
    /// <summary>
    /// NIM_* values pick the Shell_NotifyIconW operation, NIF_* flags mark which NotifyIconData
    /// fields the shell should read, and NIIF_* values choose the balloon's icon.
    /// </summary>
    private const uint NimAdd = 0x0000_0000;
    private const uint NimModify = 0x0000_0001;
    private const uint NimDelete = 0x0000_0002;
    private const uint NifMessage = 0x0000_0001;
    private const uint NifIcon = 0x0000_0002;
    private const uint NifTip = 0x0000_0004;
    private const uint NifInfo = 0x0000_0010;
    private const uint NiifInfo = 0x0000_0001;
    private const uint NiifUser = 0x0000_0004;
    /// <summary>Use for info balloons so the custom tray icon appears in the notification bubble.</summary>
    private const uint NiifLargeIcon = 0x0000_0020;
    /// <summary>
    /// Balloon-click code, delivered in the low word of lParam together with the tray callback
    /// message.
    /// </summary>
    private const uint NinBalloonUserClick = 0x0000_0400 + 5; // 1029

    private const uint WmNull = 0x0000;
    /// <summary>WM_QUERYENDSESSION — return TRUE so the session manager can proceed to log off.</summary>
    private const uint WmQueryEndSession = 0x0011;
    private const uint WmEndSession = 0x0016;
    private const uint WmContextMenu = 0x007B;
    private const uint WmLButtonUp = 0x0202;
    private const uint WmLButtonDblClk = 0x0203;
    private const uint WmRButtonUp = 0x0205;
    /// <summary>
    /// Private message in the WM_APP range that the shell sends to the hidden window for mouse
    /// events on the icon; TrayWndProc matches it first.
    /// </summary>
    private const uint WmTrayCallback = 0x8000 + 0x002A;
    private const uint WsPopup = 0x8000_0000;
    private const uint WsExToolWindow = 0x0000_0080;
    private const uint ImageIcon = 0x0000_0001;
    private const uint LrLoadFromFile = 0x0000_0010;
    /// <summary>
    /// SM_CXSMICON and SM_CYSMICON, the small-icon size that the tray expects.
    /// </summary>
    private const int SmCxSmIcon = 49;
    private const int SmCySmIcon = 50;
    private const int IdiApplication = 0x7F00;
    private const uint MfString = 0x0000_0000;
    private const uint MfSeparator = 0x0000_0800;
    private const uint MfChecked = 0x0000_0008;
    private const uint MfUnchecked = 0x0000_0000;
    /// <summary>
    /// TPM_RETURNCMD makes TrackPopupMenuEx return the chosen item id instead of posting
    /// WM_COMMAND, and TPM_NONOTIFY suppresses menu notifications, so the switch in ShowContextMenu
    /// is where every choice is dispatched.
    /// </summary>
    private const uint TpmRightButton = 0x0002;
    private const uint TpmReturnCmd = 0x0100;
    private const uint TpmNoNotify = 0x0080;

    /// <summary>
    /// Menu item ids; TrackPopupMenuEx returns 0 when the menu is dismissed, so none of these may
    /// be 0.
    /// </summary>
    private const uint CmdOpen = 1001;
    private const uint CmdAutoStart = 1002;
    private const uint CmdDisconnect = 1003;
    private const uint CmdExit = 1004;
    private const uint CmdOpenChat = 1005;

    /// <summary>
    /// Kept in a field so the delegate stays reachable, and its function pointer stays valid, for
    /// as long as the window can call it.
    /// </summary>
    private readonly WndProcDelegate _wndProcDel;
    private readonly nint _hInstance;
    /// <summary>
    /// Includes the process id and a new GUID, so every instance registers a class name no other
    /// instance or process uses.
    /// </summary>
    private readonly string _className;
    /// <summary>
    /// Id of the TaskbarCreated broadcast; 0 if registration failed, a case TrayWndProc checks
    /// before comparing.
    /// </summary>
    private readonly uint _taskbarCreatedMsg;
    private readonly nint _hIcon;
    /// <summary>
    /// True only when _hIcon came from LoadImage and must be freed with DestroyIcon; the stock
    /// IDI_APPLICATION icon is shared and is never destroyed.
    /// </summary>
    private readonly bool _ownsIcon;
    private readonly nint _hBalloonIcon;
    private readonly bool _ownsBalloonIcon;
    private readonly Action _onRestore;
    private readonly Action _onToggleAutoStart;
    private readonly Action _onDisconnectHost;
    private readonly Action _onExit;
    private readonly Action _onSystemShutdown;
    private readonly Action? _onOpenChat;
    /// <summary>
    /// Called whenever a menu or a default tooltip is needed, so labels, visibility and the
    /// checkmark reflect current state.
    /// </summary>
    private readonly Func<TrayMenuSnapshot> _getSnapshot;

    private nint _hwnd;
    /// <summary>
    /// Whether the shell currently holds the icon; it selects add or modify and is cleared when
    /// Explorer restarts.
    /// </summary>
    private bool _iconAdded;
    /// <summary>
    /// Visibility the caller asked for, kept apart from _iconAdded so the icon can be restored
    /// after TaskbarCreated.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// TrackPopupMenuEx runs a modal loop in which another right-click callback can arrive; this
    /// flag makes that nested call return at once.
    /// </summary>
    private bool _menuOpen;
    private bool _disposed;

    public TrayIconHelper(
        string? iconFilePath,
        Action onRestore,
        Action onToggleAutoStart,
        Action onDisconnectHost,
        Action onExit,
        Action onSystemShutdown,
        Func<TrayMenuSnapshot> getSnapshot,
        Action? onOpenChat = null)
    {
        _onRestore = onRestore;
        _onToggleAutoStart = onToggleAutoStart;
        _onDisconnectHost = onDisconnectHost;
        _onExit = onExit;
        _onSystemShutdown = onSystemShutdown;
        _getSnapshot = getSnapshot;
        _onOpenChat = onOpenChat;
        _hInstance = GetModuleHandle(null);
        _className = $"OsmiumTrayHost_{Environment.ProcessId}_{Guid.NewGuid():N}";
        _taskbarCreatedMsg = RegisterWindowMessage("TaskbarCreated");

        _wndProcDel = TrayWndProc;
        // GetSystemMetrics returns 0 on failure, so Math.Max keeps the request at least 16×16
        // pixels.
        var iconWidth = Math.Max(16, GetSystemMetrics(SmCxSmIcon));
        var iconHeight = Math.Max(16, GetSystemMetrics(SmCySmIcon));

        if (!string.IsNullOrEmpty(iconFilePath) && File.Exists(iconFilePath))
        {
            _hIcon = LoadImage(nint.Zero, iconFilePath, ImageIcon, iconWidth, iconHeight, LrLoadFromFile);
            _ownsIcon = _hIcon != nint.Zero;

            // A separate 32×32 copy is loaded for the notification bubble, used together with
            // NIIF_LARGE_ICON in ShowNotification.
            _hBalloonIcon = LoadImage(nint.Zero, iconFilePath, ImageIcon, 32, 32, LrLoadFromFile);
            _ownsBalloonIcon = _hBalloonIcon != nint.Zero;
        }

        // Covers no path, a missing file, or a failed load; the balloon icon can still be zero
        // here, which makes ShowNotification fall back to NIIF_INFO.
        if (_hIcon == nint.Zero)
        {
            _hIcon = LoadIcon(nint.Zero, IdiApplication);
            _ownsIcon = false;
        }

        var wc = new WndClassEx
        {
            cbSize = (uint)Marshal.SizeOf<WndClassEx>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProcDel),
            hInstance = _hInstance,
            lpszClassName = _className,
        };
        RegisterClassEx(ref wc);

        // A zero-sized popup tool window that is never shown; it is a top-level window rather than
        // message-only, so it receives broadcasts such as TaskbarCreated and WM_QUERYENDSESSION.
        // If creation fails, _hwnd stays zero and the public methods do nothing.
        _hwnd = CreateWindowEx(WsExToolWindow, _className, "OsmiumTrayHost", WsPopup, 0, 0, 0, 0, nint.Zero, nint.Zero, _hInstance, nint.Zero);
    }

    /// <summary>
    /// Showing adds the icon or refreshes it, taking the snapshot tooltip when the argument is
    /// blank; hiding deletes it only if it was added.
    /// </summary>
    public void SetVisible(bool visible, string? tooltip = null)
    {
        if (_disposed || _hwnd == nint.Zero)
            return;

        _visible = visible;
        if (visible)
        {
            var tip = string.IsNullOrWhiteSpace(tooltip) ? _getSnapshot().Tooltip : tooltip;
            AddOrModifyIcon(tip);
        }
        else if (_iconAdded)
        {
            var nid = CreateBaseNotifyIconData();
            ShellNotifyIcon(NimDelete, ref nid);
            _iconAdded = false;
        }
    }

    /// <summary>
    /// Dropped unless the icon is currently shown; a later SetVisible(true) takes its tooltip from
    /// its own argument or the snapshot.
    /// </summary>
    public void UpdateTooltip(string tooltip)
    {
        if (_disposed || !_visible || !_iconAdded || _hwnd == nint.Zero)
            return;

        var nid = CreateBaseNotifyIconData();
        nid.uFlags = NifTip;
        nid.szTip = TruncateTip(tooltip);
        ShellNotifyIcon(NimModify, ref nid);
    }

    /// <summary>
    /// When hidden, this adds the icon without changing _visible. The icon then stays until
    /// SetVisible(false) or Dispose, and after an Explorer restart it is not re-added.
    /// </summary>
    public void ShowNotification(string title, string message)
    {
        if (_disposed || _hwnd == nint.Zero)
            return;

        // Shell_NotifyIconW with NIF_INFO requires an existing icon; callers often show before connect while hidden.
        if (!_iconAdded)
        {
            AddOrModifyIcon(_getSnapshot().Tooltip);
            if (!_iconAdded)
                return;
        }

        var nid = CreateBaseNotifyIconData();
        nid.uFlags = NifInfo;
        // Lengths leave one slot for the terminating null in the 64- and 256-character buffers; a
        // blank title becomes "Osmium" and a blank message stays empty.
        nid.szInfoTitle = TruncateString(title, 63, "Osmium");
        nid.szInfo = TruncateString(message, 255, string.Empty);
        // With a loaded balloon icon, NIIF_USER with NIIF_LARGE_ICON shows the custom image;
        // otherwise the standard information icon is used.
        nid.dwInfoFlags = _hBalloonIcon != nint.Zero ? NiifUser | NiifLargeIcon : NiifInfo;
        nid.hBalloonIcon = _hBalloonIcon;
        ShellNotifyIcon(NimModify, ref nid);
    }

    /// <summary>
    /// Returns the fallback for null or whitespace, else trims before cutting: "  Hi  " with maxLen
    /// 63 gives "Hi", and a 300-character message with maxLen 255 keeps its first 255.
    /// </summary>
    private static string TruncateString(string? text, int maxLen, string fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
            return fallback;
        var trimmed = text.Trim();
        return trimmed.Length <= maxLen ? trimmed : trimmed[..maxLen];
    }

    /// <summary>
    /// Sends the callback message, icon and tip together, because NIM_ADD needs all three.
    /// _iconAdded is set only from the NIM_ADD result, so a failed add leaves it false and the next
    /// call tries NIM_ADD again.
    /// </summary>
    private void AddOrModifyIcon(string tooltip)
    {
        var nid = CreateBaseNotifyIconData();
        nid.uFlags = NifMessage | NifIcon | NifTip;
        nid.uCallbackMessage = WmTrayCallback;
        nid.hIcon = _hIcon;
        nid.szTip = TruncateTip(tooltip);

        if (!_iconAdded)
        {
            _iconAdded = ShellNotifyIcon(NimAdd, ref nid);
        }
        else
        {
            ShellNotifyIcon(NimModify, ref nid);
        }
    }

    /// <summary>
    /// Every call names the icon by the same hWnd and uID 1. uFlags starts at zero, so each caller
    /// sets only the flags for the fields it fills.
    /// </summary>
    private NotifyIconData CreateBaseNotifyIconData() =>
        new()
        {
            cbSize = (uint)Marshal.SizeOf<NotifyIconData>(),
            hWnd = _hwnd,
            uID = 1,
            szTip = string.Empty,
            szInfo = string.Empty,
            szInfoTitle = string.Empty,
        };

    /// <summary>
    /// szTip holds 128 characters including the terminator, so at most 127 are kept, and a blank
    /// tip becomes "Osmium". Unlike TruncateString, no trimming is done.
    /// </summary>
    private static string TruncateTip(string? tip)
    {
        if (string.IsNullOrWhiteSpace(tip))
            return "Osmium";
        return tip.Length <= 127 ? tip : tip[..127];
    }

    /// <summary>
    /// After Dispose every message goes straight to DefWindowProc.
    /// </summary>
    private nint TrayWndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (!_disposed)
        {
            if (msg == WmTrayCallback)
            {
                // No NIM_SETVERSION is sent, so the shell uses the older callback format, where
                // the low word of lParam carries the mouse message or notification code.
                var code = (uint)(lParam.ToInt64() & 0xFFFF);
                if (code is WmLButtonUp or WmLButtonDblClk or NinBalloonUserClick)
                    _onRestore();
                else if (code is WmRButtonUp or WmContextMenu)
                    ShowContextMenu();
                return nint.Zero;
            }

            // After a restart Explorer has lost every tray icon, so _iconAdded is cleared and the
            // icon is added again only if the caller wants it visible.
            if (_taskbarCreatedMsg != 0 && msg == _taskbarCreatedMsg)
            {
                _iconAdded = false;
                if (_visible)
                    AddOrModifyIcon(_getSnapshot().Tooltip);
                return nint.Zero;
            }

            // Must acknowledge before session ends so Osmium can finish disconnect (host release) from WM_ENDSESSION.
            if (msg == WmQueryEndSession)
                return new nint(1);

            // A nonzero wParam means the session is really ending; zero means the end was
            // cancelled and nothing is done.
            if (msg == WmEndSession && wParam != nint.Zero)
            {
                _onSystemShutdown();
                return nint.Zero;
            }
        }

        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private void ShowContextMenu()
    {
        if (_menuOpen || _hwnd == nint.Zero || _disposed)
            return;

        // Set before anything else; the finally block clears it and destroys the menu even on the
        // early return or an exception.
        _menuOpen = true;
        nint hMenu = nint.Zero;
        try
        {
            var snap = _getSnapshot();
            hMenu = CreatePopupMenu();
            if (hMenu == nint.Zero)
                return;

            AppendMenu(hMenu, MfString, CmdOpen, snap.OpenLabel);
            SetMenuDefaultItem(hMenu, CmdOpen, false);
            AppendMenu(hMenu, MfSeparator, 0, null);
            // The checkmark follows the snapshot's AutoStartChecked on every opening.
            AppendMenu(hMenu, MfString | (snap.AutoStartChecked ? MfChecked : MfUnchecked), CmdAutoStart, snap.AutoStartLabel);
            // The chat item appears only when the snapshot enables it and gives it a non-blank
            // label.
            if (snap.ShowChat && !string.IsNullOrWhiteSpace(snap.ChatLabel))
                AppendMenu(hMenu, MfString, CmdOpenChat, snap.ChatLabel);
            if (snap.ShowDisconnect)
                AppendMenu(hMenu, MfString, CmdDisconnect, snap.DisconnectLabel);
            if (snap.ShowExit)
            {
                AppendMenu(hMenu, MfSeparator, 0, null);
                AppendMenu(hMenu, MfString, CmdExit, snap.ExitLabel);
            }

            GetCursorPos(out var pt);
            // Bringing the owner window to the foreground before tracking, then posting WM_NULL
            // after, is the usual Win32 pattern that lets the menu close when the user clicks
            // elsewhere.
            SetForegroundWindow(_hwnd);

            var cmd = TrackPopupMenuEx(hMenu, TpmRightButton | TpmReturnCmd | TpmNoNotify, pt.X, pt.Y, _hwnd, nint.Zero);
            PostMessage(_hwnd, WmNull, nint.Zero, nint.Zero);

            // A dismissed menu returns 0, which matches no case.
            switch (cmd)
            {
                case CmdOpen:
                    _onRestore();
                    break;
                case CmdAutoStart:
                    _onToggleAutoStart();
                    break;
                case CmdOpenChat:
                    // The chat action is optional, so the item does nothing when none was given.
                    _onOpenChat?.Invoke();
                    break;
                case CmdDisconnect:
                    _onDisconnectHost();
                    break;
                case CmdExit:
                    _onExit();
                    break;
            }
        }
        finally
        {
            if (hMenu != nint.Zero)
                DestroyMenu(hMenu);
            _menuOpen = false;
        }
    }

    /// <summary>
    /// Runs only once. The icon is deleted while _hwnd is still valid, because the delete names the
    /// icon by that window, and the window is destroyed before its class is unregistered.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        if (_iconAdded && _hwnd != nint.Zero)
        {
            var nid = CreateBaseNotifyIconData();
            ShellNotifyIcon(NimDelete, ref nid);
            _iconAdded = false;
        }

        if (_hwnd != nint.Zero)
        {
            DestroyWindow(_hwnd);
            _hwnd = nint.Zero;
        }

        UnregisterClass(_className, _hInstance);

        // Only icons loaded from file are destroyed; the shared stock icon is left alone.
        if (_ownsIcon && _hIcon != nint.Zero)
            DestroyIcon(_hIcon);
        if (_ownsBalloonIcon && _hBalloonIcon != nint.Zero)
            DestroyIcon(_hBalloonIcon);
    }

    #region Win32

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool ShellNotifyIcon(uint dwMessage, ref NotifyIconData lpData);

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(ref WndClassEx lpwcx);

    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClass(string lpClassName, nint hInstance);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName,
        uint dwStyle, int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hInst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern nint LoadIcon(nint hInstance, nint lpIconName);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(nint hIcon);

    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll", EntryPoint = "CreatePopupMenu")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "DestroyMenu")]
    private static extern bool DestroyMenu(nint hMenu);

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint hMenu, uint uFlags, nuint uIdNewItem, string? lpNewItem);

    [DllImport("user32.dll", EntryPoint = "SetMenuDefaultItem")]
    private static extern bool SetMenuDefaultItem(nint hMenu, uint uItem, bool fByPos);

    [DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")]
    private static extern uint TrackPopupMenuEx(nint hMenu, uint uFlags, int x, int y, nint hwnd, nint lptpm);

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out NativePoint lpPoint);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Mirrors NOTIFYICONDATAW up to hBalloonIcon. cbSize, taken from Marshal.SizeOf, tells the
    /// shell which layout it was given, and the ByValTStr sizes match the native buffers used by
    /// the truncation helpers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        /// <summary>Custom/balloon icon when <see cref="NiifLargeIcon"/> is set on the info flags.</summary>
        public nint hBalloonIcon;
    }

    /// <summary>
    /// Mirrors WNDCLASSEXW. Only cbSize, lpfnWndProc, hInstance and lpszClassName are set; the
    /// other fields stay zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    #endregion
}
