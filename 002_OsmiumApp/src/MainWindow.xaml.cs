using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.App.Views;
using Osmium.Core.Models;
using Osmium.Core.Network;
using WinRT.Interop;

namespace Osmium.App;

/// <summary>
/// The main window: the navigation sidebar and its pages, the tray icon, closing or minimising to
/// the tray, and the host-side prompts (approval of an incoming connection, notices on connect).
/// </summary>
public sealed partial class MainWindow : Window
{
    private const string PeerTagPrefix = "Peer:";
    private const string LocalDeviceTag = "LocalDevice";
    /// <summary>The settings tab that holds the host's access and verification options.</summary>
    private const string HostControlSettingsTab = "CaptureSecurity";

    private const uint FlashwTray = 0x0000_0002;
    private const uint FlashwTimerNoForeground = 0x0000_000C;

    private readonly List<NavigationViewItem> _deviceNavItems = new();
    private TrayIconHelper? _tray;
    private bool _forceExit;
    /// <summary>The string parameter of the page on show (settings tab, device id), if any.</summary>
    private string? _currentParameter;

    /// <summary>Raised after the tray menu has switched launch-on-startup on or off.</summary>
    public event Action? AutoStartChangedFromTray;

    public MainWindow()
    {
        InitializeComponent();
        Title = "Osmium";

        var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "osmium.ico");
        // The icon and backdrop are cosmetic, so failures are swallowed.
        try
        {
            if (System.IO.File.Exists(iconPath))
                AppWindow.SetIcon(iconPath);
            SystemBackdrop = new MicaBackdrop();
        }
        catch
        {
        }

        WindowManagerHelper.ResizeWithDpi(AppWindow, this, 1180, 760);
        WindowManagerHelper.CenterWindowOnScreen(AppWindow, 1180, 760);
        ApplyFrameTheme();
        RootGrid.ActualThemeChanged += (_, _) => ApplyFrameTheme();

        AppWindow.Closing += OnAppWindowClosing;
        AppWindow.Changed += OnAppWindowChanged;
        Closed += OnClosed;

        NavView.ItemInvoked += NavView_ItemInvoked;
        // The built-in settings item exists only once the NavigationView has its template, so
        // its label is set again on Loaded.
        NavView.Loaded += (_, _) => ApplyLocalization();
        ContentFrame.Navigated += ContentFrame_Navigated;

        var engine = App.Engine;
        engine.AccountService.SameAccountDevicesChanged += OnSameAccountDevicesChanged;
        engine.AccountService.SessionChanged += OnAccountSessionChanged;
        engine.Coordinator.HostSessionStarted += OnHostSessionStarted;
        engine.Coordinator.HostSessionEnded += OnHostSessionEnded;
        // The coordinator asks only when approval is required by the settings and the controller
        // is not a verified device of the same account.
        engine.Coordinator.ConfirmIncomingConnectionAsync = ConfirmIncomingConnectionAsync;
        LocalizationService.LanguageChanged += OnLanguageChanged;

        // The tray's hidden window is created on this thread, so its callbacks arrive on the UI
        // thread.
        _tray = new TrayIconHelper(
            iconPath,
            RestoreFromTray,
            ToggleAutoStartFromTray,
            () => App.Engine.Coordinator.StopHostSession(),
            ExitFromTray,
            EndHostSessionForShutdown,
            BuildTrayMenuSnapshot,
            OpenChatFromTray);
        _tray.SetVisible(true);

        ApplyLocalization();
        ContentFrame.Navigate(typeof(RemoteHomePage));
    }

    public void NavigateToAccount(string? tab = null) => NavigateTo(typeof(AccountPage), tab);

    public void NavigateToHostControl() => NavigateTo(typeof(SettingsPage), HostControlSettingsTab);

    public void NavigateToRemoteConnect() => NavigateTo(typeof(RemoteConnectPage), null);

    public void NavigateToQuickLaunch() => NavigateTo(typeof(QuickLaunchPage), null);

    public void NavigateToGamepadMapper() => NavigateTo(typeof(GamepadMapperPage), null);

    public void NavigateToSettings(string? tab) => NavigateTo(typeof(SettingsPage), tab);

    /// <summary>
    /// Rebuilds the device items of the sidebar: this PC when the settings show it, then the
    /// account's other devices that can host, unless the sidebar list is off, the user is signed
    /// out, or the device is hidden in settings.
    /// </summary>
    public void SyncSameAccountPeerNavItems()
    {
        var engine = App.Engine;
        var settings = engine.SettingsService.Settings;

        foreach (var item in _deviceNavItems)
            NavView.MenuItems.Remove(item);
        _deviceNavItems.Clear();

        if (settings.ShowLocalDeviceInSidebar)
            _deviceNavItems.Add(CreateDeviceNavItem(LocalDeviceTag, engine.AccountService.GetEffectiveLocalDeviceName(), "\uE977", true));

        if (engine.AccountService.IsLoggedIn && settings.ShowSameAccountDevicesInSidebar)
        {
            // Ids are compared in normalized form, the form the hidden set stores.
            var selfId = DeviceIdentity.NormalizeDeviceId(engine.SettingsService.Identity.DeviceId);
            var hidden = settings.HiddenSidebarDeviceIds;
            foreach (var dev in engine.AccountService.SameAccountDevices)
            {
                var norm = DeviceIdentity.NormalizeDeviceId(dev.DeviceId);
                if (norm == selfId || !dev.SupportsRemoteHost || hidden?.Contains(norm) == true)
                    continue;
                var name = string.IsNullOrWhiteSpace(dev.DeviceName) ? dev.FormattedDeviceId : dev.DeviceName;
                _deviceNavItems.Add(CreateDeviceNavItem(PeerTagPrefix + norm, name, "\uE7F4", dev.IsOnline));
            }
        }

        var index = NavView.MenuItems.IndexOf(NavDevicesHeader) + 1;
        foreach (var item in _deviceNavItems)
            NavView.MenuItems.Insert(index++, item);
        NavDevicesHeader.Visibility = _deviceNavItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The item of the page on show may have been replaced, so the selection is found again.
        SelectNavItemForCurrentPage();
    }

    /// <summary>
    /// Sets the sidebar and tray texts in the current language; the device items are rebuilt so
    /// they show current names, this PC's included after a rename.
    /// </summary>
    public void ApplyLocalization()
    {
        NavHomeItem.Content = LocalizationService.GetString("Nav_Home");
        NavRemoteConnectItem.Content = LocalizationService.GetString("Assist_PageTitle");
        NavQuickLaunchItem.Content = LocalizationService.GetString("QL_PageTitle");
        NavGamepadItem.Content = LocalizationService.GetString("Nav_GamepadMapper");
        NavDevicesHeader.Content = LocalizationService.GetString("Nav_Devices");
        NavAccountItem.Content = LocalizationService.GetString("Nav_Account");
        if (NavView.SettingsItem is NavigationViewItem settingsItem)
            settingsItem.Content = LocalizationService.GetString("Nav_Settings");
        SyncSameAccountPeerNavItems();
        _tray?.UpdateTooltip(BuildTrayMenuSnapshot().Tooltip);
    }

    /// <summary>Hides the window; the tray icon stays to bring it back.</summary>
    public void HideToTray()
    {
        _tray?.SetVisible(true);
        AppWindow.Hide();
    }

    /// <summary>Shows the window again, restores it if minimised and brings it to the front.</summary>
    public void RestoreFromTray()
    {
        AppWindow.Show();
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
        SetForegroundWindow(WindowNative.GetWindowHandle(this));
    }

    /// <summary>
    /// Closes the window for good, bypassing close-to-tray, and removes the tray icon.
    /// </summary>
    public void ForceExit()
    {
        _forceExit = true;
        _tray?.Dispose();
        _tray = null;
        Close();
    }

    private void NavigateTo(Type pageType, string? parameter)
    {
        // The page on show is navigated to again only with a different parameter (another tab or
        // device).
        if (ContentFrame.CurrentSourcePageType == pageType &&
            string.Equals(_currentParameter, parameter, StringComparison.Ordinal))
        {
            return;
        }
        ContentFrame.Navigate(pageType, parameter);
    }

    private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.IsSettingsInvoked)
        {
            NavigateToSettings(null);
            return;
        }

        switch (args.InvokedItemContainer?.Tag as string)
        {
            case "Home":
            case LocalDeviceTag:
                NavigateTo(typeof(RemoteHomePage), null);
                break;
            case "RemoteConnect":
                NavigateToRemoteConnect();
                break;
            case "QuickLaunch":
                NavigateToQuickLaunch();
                break;
            case "Gamepad":
                NavigateToGamepadMapper();
                break;
            case "Account":
                NavigateToAccount();
                break;
            case string tag when tag.StartsWith(PeerTagPrefix, StringComparison.Ordinal):
                NavigateTo(typeof(PeerDevicePage), tag.Substring(PeerTagPrefix.Length));
                break;
        }
    }

    private void ContentFrame_Navigated(object sender, NavigationEventArgs e)
    {
        _currentParameter = e.Parameter as string;
        SelectNavItemForCurrentPage();
    }

    private void SelectNavItemForCurrentPage()
    {
        var pageType = ContentFrame.CurrentSourcePageType;
        if (pageType == typeof(SettingsPage))
        {
            NavView.SelectedItem = NavView.SettingsItem;
            return;
        }

        NavigationViewItem? item = null;
        if (pageType == typeof(RemoteHomePage))
            item = NavHomeItem;
        else if (pageType == typeof(RemoteConnectPage))
            item = NavRemoteConnectItem;
        else if (pageType == typeof(QuickLaunchPage))
            item = NavQuickLaunchItem;
        else if (pageType == typeof(GamepadMapperPage))
            item = NavGamepadItem;
        else if (pageType == typeof(AccountPage))
            item = NavAccountItem;
        else if (pageType == typeof(PeerDevicePage) && _currentParameter != null)
        {
            var tag = PeerTagPrefix + DeviceIdentity.NormalizeDeviceId(_currentParameter);
            item = _deviceNavItems.Find(i => string.Equals(i.Tag as string, tag, StringComparison.Ordinal));
        }
        NavView.SelectedItem = item;
    }

    private static NavigationViewItem CreateDeviceNavItem(string tag, string name, string glyph, bool isOnline) => new()
    {
        Tag = tag,
        Content = name,
        Icon = new FontIcon { Glyph = glyph },
        // Offline devices are dimmed.
        Opacity = isOnline ? 1.0 : 0.6
    };

    private void OnSameAccountDevicesChanged(IReadOnlyList<AccountDeviceDto> devices) =>
        DispatcherQueue.TryEnqueue(SyncSameAccountPeerNavItems);

    private void OnAccountSessionChanged() =>
        DispatcherQueue.TryEnqueue(SyncSameAccountPeerNavItems);

    private void OnLanguageChanged() =>
        DispatcherQueue.TryEnqueue(ApplyLocalization);

    private void ApplyFrameTheme()
    {
        try
        {
            ImmersiveWindowHelper.ApplyImmersiveFrame(this, RootGrid.ActualTheme == ElementTheme.Dark, true);
        }
        catch
        {
        }
    }

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // With close-to-tray on, closing only hides the window; ForceExit gets past this.
        if (_forceExit || !App.Engine.SettingsService.Settings.CloseToTray)
            return;
        args.Cancel = true;
        HideToTray();
    }

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (sender.IsVisible &&
            sender.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } &&
            App.Engine.SettingsService.Settings.HideToTrayOnMinimize)
        {
            HideToTray();
        }
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        var engine = App.Engine;
        engine.AccountService.SameAccountDevicesChanged -= OnSameAccountDevicesChanged;
        engine.AccountService.SessionChanged -= OnAccountSessionChanged;
        engine.Coordinator.HostSessionStarted -= OnHostSessionStarted;
        engine.Coordinator.HostSessionEnded -= OnHostSessionEnded;
        engine.Coordinator.ConfirmIncomingConnectionAsync = null;
        LocalizationService.LanguageChanged -= OnLanguageChanged;
        _tray?.Dispose();
        _tray = null;
    }

    private TrayMenuSnapshot BuildTrayMenuSnapshot()
    {
        var engine = App.Engine;
        var hosting = engine.Coordinator.IsHostStreaming;
        return new TrayMenuSnapshot(
            Tooltip: hosting ? "Osmium - " + LocalizationService.GetString("Title_HostStreaming") : "Osmium",
            OpenLabel: LocalizationService.GetString("Tray_Open"),
            AutoStartLabel: LocalizationService.GetString("Set_AutoStart"),
            AutoStartChecked: StartupHelper.IsAutoStartEnabled(),
            ChatLabel: LocalizationService.GetString("Session_MenuChat"),
            ShowChat: engine.RemoteChat.IsSessionActive && engine.RemoteChat.IsChatSupportedByPeer,
            DisconnectLabel: LocalizationService.GetString("Assist_EndSession"),
            ShowDisconnect: hosting,
            ExitLabel: LocalizationService.GetString("Tray_Exit"),
            ShowExit: true);
    }

    private void ToggleAutoStartFromTray()
    {
        StartupHelper.SetAutoStartEnabled(!StartupHelper.IsAutoStartEnabled());
        AutoStartChangedFromTray?.Invoke();
    }

    private void OpenChatFromTray()
    {
        // A chat that can't be opened is reported as a tray notification.
        _ = App.CurrentApp.OpenRemoteChatFromControlMenuAsync(message => _tray?.ShowNotification("Osmium", message));
    }

    private void ExitFromTray()
    {
        ForceExit();
        Application.Current.Exit();
    }

    /// <summary>
    /// Windows is ending the session: a host session is ended first, so the controller is told
    /// rather than left waiting for a time-out.
    /// </summary>
    private void EndHostSessionForShutdown()
    {
        if (App.Engine.Coordinator.IsHostStreaming)
            App.Engine.Coordinator.StopHostSession("Host system is shutting down");
    }

    private void OnHostSessionStarted(HostSessionActiveInfo info) => DispatcherQueue.TryEnqueue(() =>
    {
        _tray?.UpdateTooltip(BuildTrayMenuSnapshot().Tooltip);

        var settings = App.Engine.SettingsService.Settings;
        // Controllers on the same account are named by their account device name, as on the
        // home page.
        var controllerName = info.IsSameAccount
            ? App.Engine.AccountService.ResolveAccountDeviceName(info.PeerDeviceId, !string.IsNullOrWhiteSpace(info.ControllerDeviceName) ? info.ControllerDeviceName : info.PeerName)
            : info.PeerName;

        if (settings.HostNotifyOnConnect)
        {
            _tray?.ShowNotification(
                LocalizationService.GetString("HostNotify_ConnectedTitle"),
                LocalizationService.Format("HostNotify_ConnectedBodyFmt", controllerName, DeviceIdentity.FormatDeviceId(info.PeerDeviceId)));
        }

        if (settings.HostPopupWindowOnConnect && !(settings.HostPopupWindowOnlyNonSameAccount && info.IsSameAccount))
            RestoreFromTray();

        if (settings.HostFlashTaskbarOnConnect)
            FlashTaskbarButton();
    });

    private void OnHostSessionEnded(string reason) =>
        DispatcherQueue.TryEnqueue(() => _tray?.UpdateTooltip(BuildTrayMenuSnapshot().Tooltip));

    /// <summary>
    /// The coordinator's approval hook. It is called off the UI thread; the answer is false when
    /// the dialog can't be shown.
    /// </summary>
    private Task<bool> ConfirmIncomingConnectionAsync(IncomingConnectEventArgs args)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var queued = DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                tcs.TrySetResult(await ShowApprovalDialogAsync(args));
            }
            catch
            {
                // Another ContentDialog already open on this window makes ShowAsync throw; the
                // connection is then declined.
                tcs.TrySetResult(false);
            }
        });
        if (!queued)
            tcs.TrySetResult(false);
        return tcs.Task;
    }

    private async Task<bool> ShowApprovalDialogAsync(IncomingConnectEventArgs args)
    {
        // A hidden window can't show the dialog, so it is brought up first.
        RestoreFromTray();
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
            Title = LocalizationService.GetString("Approval_Title"),
            Content = LocalizationService.Format("Approval_BodyFmt", args.ClientName, DeviceIdentity.FormatDeviceId(args.ClientDeviceId)),
            PrimaryButtonText = LocalizationService.GetString("Approval_Allow"),
            CloseButtonText = LocalizationService.GetString("Approval_Deny"),
            DefaultButton = ContentDialogButton.Close,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>Flashes the taskbar button until the window comes to the foreground.</summary>
    private void FlashTaskbarButton()
    {
        var info = new FlashWInfo
        {
            cbSize = (uint)Marshal.SizeOf<FlashWInfo>(),
            hwnd = WindowNative.GetWindowHandle(this),
            dwFlags = FlashwTray | FlashwTimerNoForeground,
            uCount = uint.MaxValue,
            dwTimeout = 0,
        };
        FlashWindowEx(ref info);
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashWInfo pwfi);

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashWInfo
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}
