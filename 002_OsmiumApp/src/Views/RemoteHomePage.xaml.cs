/*
 * Drives the home page that shows this machine's state as a remote-control host. It covers a
 * status pill, a banner and a fading overlay while a host session streams, a wallpaper-backed hero
 * card, dock toggles that flip saved host settings, a system-service prompt, and a card for
 * extended-display sessions. Engine events from signaling and the coordinator are queued onto the
 * page's DispatcherQueue. Each Update method re-reads engine state, so they can run repeatedly and
 * in any order. UpdateHostStatusPill is the central refresh: it sets which actions are enabled and
 * also updates the wallpaper, headline, banner and overlay. Loaded attaches account, service and
 * window events and refreshes everything; Unloaded detaches them and stops the duration timer.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Osmium.Core.Services;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace Osmium.App.Views;

public sealed partial class RemoteHomePage : Page
{
    /// <summary>
    /// Ticks once a second (see the constructor) to refresh the elapsed-time text.
    /// UpdateHostControllingOverlay starts and stops it, and Unloaded stops it as well.
    /// </summary>
    private readonly DispatcherTimer _hostDurationTimer = new DispatcherTimer();
    /// <summary>
    /// Redrawn together with the hero card's rounded clip, using the card's current size, a 12 px
    /// corner radius and the theme.
    /// </summary>
    private readonly HeroCardShadowController _heroShadow = new HeroCardShadowController();
    /// <summary>
    /// True while a driver install or a device invite is running. UpdateExtendedDisplaysCard uses
    /// it to disable the Add and Install buttons, and the handlers return early while it is set. It
    /// is always cleared in a finally block.
    /// </summary>
    private bool _extDisplayBusy;
    /// <summary>
    /// Set when the user closes the system-service InfoBar. UpdateSystemServiceBar then keeps the
    /// bar hidden for the rest of this page instance, even if the service is still not ready.
    /// </summary>
    private bool _systemServiceBarDismissed;

    public RemoteHomePage()
    {
        InitializeComponent();
        _hostDurationTimer.Interval = TimeSpan.FromSeconds(1);
        _hostDurationTimer.Tick += (_, _) => UpdateHostDurationDisplay();
        Loaded += RemoteHomePage_Loaded;
        Unloaded += RemoteHomePage_Unloaded;
        // Both the wallpaper variant and the shadow depend on dark or light theme, so both are
        // rebuilt when the effective theme changes.
        ActualThemeChanged += (_, _) =>
        {
            UpdateHeroWallpaper();
            UpdateHeroRoundedClip();
        };
        // Queued onto the page's dispatcher so that control text is always changed on the UI
        // thread, whichever thread raises the event.
        LocalizationService.LanguageChanged += () => DispatcherQueue.TryEnqueue(ApplyLocalization);
        PopupCornerHelper.AttachMenuFlyout(DeviceHeaderFlyout, HostStatePill);
        PopupCornerHelper.AttachMenuFlyout(DockMoreFlyout, HeroCardClipGrid);

        // These engine handlers are attached once in the constructor rather than in Loaded. Each
        // one enqueues its UI work on the dispatcher, because the events are not assumed to arrive
        // on the UI thread.
        var engine = App.Engine;
        engine.Signaling.StateChanged += (_, _) => DispatcherQueue.TryEnqueue(UpdateHostStatusPill);
        engine.Coordinator.HostSessionStarted += info => DispatcherQueue.TryEnqueue(() =>
        {
            // Records a local start time so the duration display has one when
            // Coordinator.HostSessionStartedAtUtc is null. HostSessionEnded clears it.
            _fallbackHostStartUtc = DateTimeOffset.UtcNow;
            // A same-account controller is shown by its account device name, resolved from
            // ControllerDeviceName or, if that is blank, PeerName. Any other controller is shown
            // by PeerName.
            var controllerName = IsSameAccountController(info)
                ? App.Engine.AccountService.ResolveAccountDeviceName(info.PeerDeviceId, !string.IsNullOrWhiteSpace(info.ControllerDeviceName) ? info.ControllerDeviceName : info.PeerName)
                : info.PeerName;
            // The expander is collapsed only when the banner is first shown. If the banner is
            // already visible, the user's expanded state is kept.
            if (ActiveHostBanner.Visibility != Visibility.Visible)
            {
                ActiveHostBanner.IsExpanded = false;
                ActiveHostBanner.Visibility = Visibility.Visible;
            }
            // This name-and-id line is only a placeholder: the first HostStatsUpdated replaces it
            // with the stats line.
            ActiveHostBannerMessage.Text = controllerName + " - " + DeviceIdentity.FormatDeviceId(info.PeerDeviceId);
            UpdateHostControllingHeadline();
            UpdateHostStatusPill();
        });
        engine.Coordinator.HostStatsUpdated += stats => DispatcherQueue.TryEnqueue(() =>
        {
            // Stats are written only while the banner is visible. Example: Fps 59.94 and
            // BitrateMbps 8.5 render as "59.9 FPS - 8.50 Mbps".
            if (ActiveHostBanner.Visibility == Visibility.Visible)
                ActiveHostBannerMessage.Text = $"{stats.CaptureWidth}×{stats.CaptureHeight} @ {stats.Fps:F1} FPS - {stats.BitrateMbps:F2} Mbps - RTT {stats.RttMs} ms";
        });
        engine.Coordinator.HostSessionEnded += _ => DispatcherQueue.TryEnqueue(() =>
        {
            // Cleared so that the next session cannot reuse this session's start time.
            _fallbackHostStartUtc = null;
            ActiveHostBanner.Visibility = Visibility.Collapsed;
            ActiveHostBanner.IsExpanded = false;
            UpdateHostControllingHeadline();
            UpdateHostStatusPill();
        });
        engine.Coordinator.RemoteSessionStateChanged += () => DispatcherQueue.TryEnqueue(UpdateHostStatusPill);

        engine.Coordinator.ExtendedDisplaysChanged += () => DispatcherQueue.TryEnqueue(UpdateExtendedDisplaysCard);
    }

    /// <summary>
    /// Rebuilds the whole card from coordinator state on every call. It runs after each busy-flag
    /// change, on account changes, on localization and on ExtendedDisplaysChanged.
    /// </summary>
    private void UpdateExtendedDisplaysCard()
    {
        if (ExtendedDisplaysCard == null) return;

        // Labels are reassigned on every call, so this method also relocalizes the card.
        ExtDisplayCardTitle.Text = LocalizationService.GetString("ExtDisplay_Title");
        ExtDisplayAddBtn.Content = LocalizationService.GetString("ExtDisplay_AddBtn");
        ExtDisplayArrangeBtn.Content = LocalizationService.GetString("ExtDisplay_OpenWinDisplayBtn");
        ExtDisplayInstallDriverBtn.Content = LocalizationService.GetString("ExtDisplay_InstallDriverBtn");

        var items = App.Engine.Coordinator.GetActiveExtendedDisplays();
        // Only the ready flag is used here; both out values are discarded.
        var driverReady = App.Engine.Coordinator.IsVirtualDisplayDriverReady(out _, out _);
        // Install is shown only while the driver is not ready, and Arrange only while at least one
        // display is active. Both Add and Install are disabled while _extDisplayBusy is set.
        ExtDisplayInstallDriverBtn.Visibility = driverReady ? Visibility.Collapsed : Visibility.Visible;
        ExtDisplayInstallDriverBtn.IsEnabled = !_extDisplayBusy;
        ExtDisplayArrangeBtn.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ExtDisplayAddBtn.IsEnabled = !_extDisplayBusy;

        // With active sessions, the badge shows the count and the list is rebuilt. With none, the
        // subtitle becomes a driver-missing hint whenever the driver is not ready.
        if (items.Count > 0)
        {
            ExtDisplayCountBadge.Visibility = Visibility.Visible;
            ExtDisplayCountBadgeText.Text = LocalizationService.Format("ExtDisplay_ActiveCountFmt", items.Count);
            ExtDisplayCardSubtitle.Text = LocalizationService.GetString("ExtDisplay_SubtitleEmpty");
            ExtendedDisplaysListPanel.Visibility = Visibility.Visible;
            RebuildExtendedDisplaysList(items);
        }
        else
        {
            ExtDisplayCountBadge.Visibility = Visibility.Collapsed;
            ExtDisplayCardSubtitle.Text = driverReady
                ? LocalizationService.GetString("ExtDisplay_SubtitleEmpty")
                : LocalizationService.GetString("ExtDisplay_DriverMissingHint");
            // Clearing the rows also drops their disconnect buttons, so no button for an ended
            // session is left behind once the list is hidden.
            ExtendedDisplaysListPanel.Children.Clear();
            ExtendedDisplaysListPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Clears the panel and adds one bordered row per session: the client name and a detail line on
    /// the left, and a Disconnect button in the auto-width column. Example: 2560×1600 at 60 Hz with
    /// DisplayIndex 0 and a blank DeviceName gives "2560 × 1600 · 60 Hz · Display #1".
    /// </summary>
    private void RebuildExtendedDisplaysList(IReadOnlyList<ExtendedDisplaySessionInfo> items)
    {
        ExtendedDisplaysListPanel.Children.Clear();

        var disconnectLabel = LocalizationService.GetString("ExtDisplay_DisconnectBtn");

        foreach (var session in items)
        {
            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 8, 12, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = session.ClientDeviceName,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var displayLabel = string.IsNullOrWhiteSpace(session.DeviceName)
                ? $"Display #{session.DisplayIndex + 1}"
                : session.DeviceName;
            info.Children.Add(new TextBlock
            {
                Text = $"{session.Width} × {session.Height} · {session.RefreshRate} Hz · {displayLabel}",
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            });
            Grid.SetColumn(info, 0);
            row.Children.Add(info);

            // SessionId is copied into a local so each button's handler disconnects its own row's
            // session.
            var sid = session.SessionId;
            var disconnectBtn = new Button
            {
                Content = disconnectLabel,
                CornerRadius = new CornerRadius(6),
                VerticalAlignment = VerticalAlignment.Center
            };
            disconnectBtn.Click += (_, _) =>
            {
                // Tells the peer, then refreshes the card at once instead of waiting for
                // ExtendedDisplaysChanged.
                App.Engine.Coordinator.DisconnectExtendedDisplay(sid, notifyPeer: true, reason: "Host disconnected extended display");
                UpdateExtendedDisplaysCard();
            };
            Grid.SetColumn(disconnectBtn, 1);
            row.Children.Add(disconnectBtn);

            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)Application.Current.Resources["OsmiumDividerBrush"],
                Child = row
            };
            ExtendedDisplaysListPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// The busy flag blocks re-entry, and the card is refreshed before the await so the buttons
    /// disable during the install. An error dialog appears only on a false result and only while
    /// the page still has a XamlRoot. The finally block clears the flag and refreshes even if the
    /// install throws.
    /// </summary>
    private async void ExtDisplayInstallDriver_Click(object sender, RoutedEventArgs e)
    {
        if (_extDisplayBusy) return;
        _extDisplayBusy = true;
        UpdateExtendedDisplaysCard();
        try
        {
            var ok = await App.Engine.Coordinator.EnsureVirtualDisplayDriverInstalledAsync();
            if (!ok && XamlRoot != null)
            {
                var errDialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    RequestedTheme = ActualTheme,
                    Title = LocalizationService.GetString("Assist_ErrorTitle"),
                    Content = LocalizationService.GetString("ExtDisplay_ErrDriver"),
                    CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
                    DefaultButton = ContentDialogButton.Close,
                };
                await errDialog.ShowAsync();
            }
        }
        finally
        {
            _extDisplayBusy = false;
            UpdateExtendedDisplaysCard();
        }
    }

    private void ExtDisplayArrange_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The ms-settings:display URI opens the Windows display settings through the shell.
            // Any launch exception is swallowed, so the page is left as it was.
            Process.Start(new ProcessStartInfo("ms-settings:display") { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Returns while busy or when there is no XamlRoot to host dialogs. Otherwise it lists
    /// candidate devices, lets the user pick one, and hands the pick to
    /// InviteMobileDeviceAsExtendedDisplayAsync.
    /// </summary>
    private async void ExtDisplayAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_extDisplayBusy || XamlRoot == null) return;

        // A candidate is online and not already an active extended display. It must also be a
        // non-computer device, or a computer whose OsVersion contains "mac" in any case. A phone
        // qualifies whatever its OsVersion; a Windows PC does not.
        var candidates = App.Engine.AccountService.SameAccountDevices
            .Where(d => d.IsOnline
                && (!d.IsComputerDevice
                    || (!string.IsNullOrWhiteSpace(d.OsVersion)
                        && d.OsVersion.Contains("mac", StringComparison.OrdinalIgnoreCase)))
                && !App.Engine.Coordinator.IsDeviceExtendedDisplayActive(d.DeviceId))
            .ToList();

        // With no candidates, only an informational dialog is shown and no invite is sent.
        if (candidates.Count == 0)
        {
            var emptyDialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("ExtDisplay_PickerTitle"),
                Content = new TextBlock
                {
                    Text = LocalizationService.GetString("ExtDisplay_PickerEmpty"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 380
                },
                CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
                DefaultButton = ContentDialogButton.Close,
            };
            await emptyDialog.ShowAsync();
            return;
        }

        // Each device is stored in its ListViewItem's Tag so the chosen row maps back to its
        // AccountDeviceDto. The first row is preselected, so Confirm has a target by default.
        var listView = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            MaxHeight = 260,
            MinWidth = 320
        };
        foreach (var device in candidates)
        {
            var panel = new StackPanel { Spacing = 2, Padding = new Thickness(4, 6, 4, 6) };
            panel.Children.Add(new TextBlock
            {
                Text = device.DeviceName,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            panel.Children.Add(new TextBlock
            {
                Text = device.OsVersion + " · " + device.FormattedDeviceId,
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
            listView.Items.Add(new ListViewItem
            {
                Content = panel,
                Tag = device
            });
        }
        listView.SelectedIndex = 0;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("ExtDisplay_PickerTitle"),
            Content = listView,
            PrimaryButtonText = LocalizationService.GetString("ExtDisplay_PickerConfirmBtn"),
            CloseButtonText = LocalizationService.GetString("Assist_CancelBtn"),
            DefaultButton = ContentDialogButton.Primary,
        };

        var choice = await dialog.ShowAsync();
        // Each guard ends silently: on Cancel, on no selection, or when the Tag is not a device.
        if (choice != ContentDialogResult.Primary) return;
        if (listView.SelectedItem is not ListViewItem selectedItem) return;
        if (selectedItem.Tag is not AccountDeviceDto targetDev) return;

        await InviteMobileDeviceAsExtendedDisplayAsync(targetDev);
    }

    /// <summary>
    /// Sends the invite first and then shows a waiting dialog, racing the two with Task.WhenAny.
    /// Whichever finishes first decides how the other is wound down. The busy flag covers the whole
    /// exchange and is cleared in finally.
    /// </summary>
    private async Task InviteMobileDeviceAsExtendedDisplayAsync(AccountDeviceDto targetDev)
    {
        if (XamlRoot == null) return;

        _extDisplayBusy = true;
        UpdateExtendedDisplaysCard();

        // The token source is disposed when the method exits, after both the invite and the dialog
        // have been awaited.
        using var cts = new System.Threading.CancellationTokenSource();
        try
        {
            var inviteTask = App.Engine.Coordinator.InviteDeviceAsExtendedDisplayAsync(targetDev.DeviceId, cts.Token);

            var spinner = new ProgressRing
            {
                IsActive = true,
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center
            };
            var statusText = new TextBlock
            {
                Text = LocalizationService.Format("ExtDisplay_InvitingMsgFmt", targetDev.DeviceName),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            var panel = new Grid { ColumnSpacing = 12, MinWidth = 300, MaxWidth = 420 };
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(spinner, 0);
            Grid.SetColumn(statusText, 1);
            panel.Children.Add(spinner);
            panel.Children.Add(statusText);

            var waitingDialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("ExtDisplay_InvitingTitle"),
                Content = panel,
                CloseButtonText = LocalizationService.GetString("Assist_CancelBtn"),
                DefaultButton = ContentDialogButton.Close,
            };

            // Closing fires for both a user close and the programmatic Hide. closedAuto is set
            // before Hide, so only a user close marks the invite as cancelled and cancels the
            // token.
            var cancelled = false;
            var closedAuto = false;
            waitingDialog.Closing += (_, _) =>
            {
                if (!closedAuto)
                {
                    cancelled = true;
                    cts.Cancel();
                }
            };

            // AsTask turns the dialog's async operation into a Task that can join WhenAny with the
            // invite.
            var dialogTask = waitingDialog.ShowAsync().AsTask();
            var winner = await Task.WhenAny(inviteTask, dialogTask);

            // The invite finished first. The dialog is hidden and fully awaited before any error
            // dialog opens, because WinUI allows only one ContentDialog to be open at a time.
            if (winner == inviteTask)
            {
                var (accepted, errorCode, fallback) = await inviteTask;
                closedAuto = true;
                waitingDialog.Hide();
                await dialogTask;

                // An error is shown only for a refusal or failure, not when the user had already
                // cancelled.
                if (!accepted && !cancelled)
                    await ShowExtendedDisplayErrorAsync(PeerDevicePage.FormatExtendedDisplayError(errorCode, fallback));
            }
            else
            {
                // The user closed the dialog first, so the Closing handler has already cancelled
                // the token. The invite is still awaited for its result before busy is cleared,
                // and since cancelled is set, no error appears.
                await dialogTask;
                var (accepted, errorCode, fallback) = await inviteTask;
                if (!accepted && !cancelled)
                    await ShowExtendedDisplayErrorAsync(PeerDevicePage.FormatExtendedDisplayError(errorCode, fallback));
            }
        }
        finally
        {
            _extDisplayBusy = false;
            UpdateExtendedDisplaysCard();
        }
    }

    /// <summary>
    /// Shows a single-button error dialog with wrapped text capped at 380 px. It does nothing when
    /// the page has no XamlRoot.
    /// </summary>
    private async Task ShowExtendedDisplayErrorAsync(string message)
    {
        if (XamlRoot == null) return;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Assist_ErrorTitle"),
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380
            },
            CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
            DefaultButton = ContentDialogButton.Close,
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Sets the fixed labels, then calls the Update methods that pick state-dependent strings. It
    /// runs on Loaded and whenever the language changes.
    /// </summary>
    private void ApplyLocalization()
    {
        OpenHostChatBtn.Content = LocalizationService.GetString("Home_OpenChatBtn");
        DisconnectHostBtn.Content = LocalizationService.GetString("Home_DisconnectBtn");
        BlacklistHostControllerBtn.Content = LocalizationService.GetString("Peer_BlacklistControllerBtn");
        UpdateHostControllingHeadline();
        DockHostPolicyLabel.Text = LocalizationService.GetString("Dock_CapturePolicy");
        DockRemoteAssistLabel.Text = LocalizationService.GetString("Dock_RemoteAssist");
        QuickLaunchTitleText.Text = LocalizationService.GetString("Home_QuickLaunch");
        QuickLaunchHintText.Text = LocalizationService.GetString("Home_AddAssistShortcut");
        MenuGoAssistItem.Text = LocalizationService.GetString("Home_MenuGoAssist");
        MenuOpenHostItem.Text = LocalizationService.GetString("Nav_HostControl");
        MenuRenameLocalDeviceItem.Text = LocalizationService.GetString("Set_DeviceRenameTitle");
        MenuReconnectItem.Text = LocalizationService.GetString("Home_MenuReconnect");
        FlyoutToggleApproval.Text = LocalizationService.GetString("Flyout_ToggleApproval");
        FlyoutOpenGamepad.Text = LocalizationService.GetString("Nav_GamepadMapper");
        FlyoutOpenSettings.Text = LocalizationService.GetString("Nav_Settings");
        SystemServiceBar.Message = LocalizationService.GetString("Home_SystemServicePrompt");
        EnableSystemServiceBtn.Content = LocalizationService.GetString("Home_SystemServiceEnableBtn");
        UpdateDeviceHeader();
        UpdateHostStatusPill();
        UpdateDockActionLabels();
        UpdateSystemServiceBar();
        UpdateExtendedDisplaysCard();
    }

    /// <summary>
    /// The bar shows while it has not been dismissed and the service is not ready. Visibility and
    /// IsOpen are set together so both agree. The Enable button stays disabled while streaming.
    /// </summary>
    private void UpdateSystemServiceBar()
    {
        if (SystemServiceBar == null)
            return;

        var isStreaming = App.Engine.Coordinator.IsHostStreaming;
        var shouldShow = !_systemServiceBarDismissed && !SystemServiceHelper.IsServiceReady();

        SystemServiceBar.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        SystemServiceBar.IsOpen = shouldShow;
        EnableSystemServiceBtn.IsEnabled = !isStreaming;
    }

    private void SystemServiceBar_CloseButtonClick(InfoBar sender, object args)
    {
        // The flag stops later UpdateSystemServiceBar calls from reopening the bar.
        _systemServiceBarDismissed = true;
        SystemServiceBar.Visibility = Visibility.Collapsed;
    }

    private async void EnableSystemServiceBtn_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while streaming; the same condition also disables the button.
        if (App.Engine.Coordinator.IsHostStreaming)
            return;

        // Disabled during the install so it cannot be pressed twice. The finally refresh
        // re-enables it unless streaming, and hides the bar once the service reports ready.
        EnableSystemServiceBtn.IsEnabled = false;
        try
        {
            await SystemServiceHelper.InstallAsync();
        }
        finally
        {
            UpdateSystemServiceBar();
        }
    }

    /// <summary>
    /// The pill uses a fixed precedence: streaming first, then online, then offline. Example:
    /// streaming while signaling is disconnected still shows the danger style and
    /// "Status_Streaming".
    /// </summary>
    private void UpdateHostStatusPill()
    {
        var isStreaming = App.Engine.Coordinator.IsHostStreaming;
        var signalingOnline = App.Engine.Signaling.State == SignalingConnectionState.Connected;

        string bgKey, fgKey, labelKey;
        if (isStreaming)
        {
            (bgKey, fgKey, labelKey) = ("OsmiumBadgeDangerBg", "OsmiumBadgeDangerFg", "Status_Streaming");
        }
        else if (signalingOnline)
        {
            (bgKey, fgKey, labelKey) = ("OsmiumBadgeSuccessBg", "OsmiumBadgeSuccessFg", "Status_Online");
        }
        else
        {
            (bgKey, fgKey, labelKey) = ("OsmiumBadgeNeutralBg", "OsmiumBadgeNeutralFg", "Status_Offline");
        }

        // A brush is applied only when the resource resolves to a Brush; otherwise the previous
        // brush stays.
        if (Application.Current.Resources[bgKey] is Brush bg)
            HostStatePill.Background = bg;
        if (Application.Current.Resources[fgKey] is Brush fg)
            HostStatePillText.Foreground = fg;
        HostStatePillText.Text = LocalizationService.GetString(labelKey);

        var clientSession = App.Engine.Coordinator.IsClientSessionActive;
        var allowControl = App.Engine.Coordinator.EffectiveAllowRemoteControl;
        // The label follows EffectiveAllowRemoteControl rather than the raw setting. The item is
        // disabled during streaming or a client session, the same conditions
        // ToggleAllowRemoteMenu_Click checks.
        MenuToggleAllowItem.Text = LocalizationService.GetString(allowControl ? "Home_MenuDisableRemote" : "Home_MenuEnableRemote");

        // Streaming disables most navigation and host-setting actions. Their click handlers also
        // check IsHostStreaming, so a stale enabled state cannot act.
        var disableCore = isStreaming;
        MenuGoAssistItem.IsEnabled = !disableCore;
        MenuOpenHostItem.IsEnabled = !disableCore;
        MenuRenameLocalDeviceItem.IsEnabled = App.Engine.AccountService.IsLoggedIn && !disableCore;
        MenuToggleAllowItem.IsEnabled = !disableCore && !clientSession;
        DockInputBtn.IsEnabled = !disableCore;
        DockAudioBtn.IsEnabled = !disableCore;
        DockHostPolicyBtn.IsEnabled = !disableCore;
        DockRemoteAssistBtn.IsEnabled = !disableCore;
        QuickLaunchAssistBtn.IsEnabled = !disableCore;
        FlyoutToggleApproval.IsEnabled = !disableCore;
        EnableSystemServiceBtn.IsEnabled = !disableCore;

        UpdateHeroWallpaper();
        UpdateHostControllingHeadline();

        // Brings the banner in line with the streaming state, which covers a page loaded
        // mid-session that missed HostSessionStarted. The name line is filled from
        // ActiveHostSessionInfo only when the message is still empty, so existing stats text is
        // kept.
        if (isStreaming && ActiveHostBanner.Visibility != Visibility.Visible)
        {
            var info = App.Engine.Coordinator.ActiveHostSessionInfo;
            if (info != null && string.IsNullOrWhiteSpace(ActiveHostBannerMessage.Text))
            {
                var controllerName = IsSameAccountController(info)
                    ? App.Engine.AccountService.ResolveAccountDeviceName(info.PeerDeviceId, !string.IsNullOrWhiteSpace(info.ControllerDeviceName) ? info.ControllerDeviceName : info.PeerName)
                    : info.PeerName;
                ActiveHostBannerMessage.Text = controllerName + " - " + DeviceIdentity.FormatDeviceId(info.PeerDeviceId);
            }
            ActiveHostBanner.IsExpanded = false;
            ActiveHostBanner.Visibility = Visibility.Visible;
        }
        else if (!isStreaming && ActiveHostBanner.Visibility == Visibility.Visible)
        {
            ActiveHostBanner.Visibility = Visibility.Collapsed;
            ActiveHostBanner.IsExpanded = false;
        }

        // Chat is visible when streaming and the peer supports it, but enabled only if the
        // EnableRemoteChat setting is also on. With the setting off, the button shows disabled.
        if (OpenHostChatBtn != null)
        {
            var peerSupports = App.Engine.RemoteChat.IsChatSupportedByPeer;
            var settingsEnabled = App.Engine.SettingsService.Settings.EnableRemoteChat;
            OpenHostChatBtn.Visibility = isStreaming && peerSupports ? Visibility.Visible : Visibility.Collapsed;
            OpenHostChatBtn.IsEnabled = isStreaming && peerSupports && settingsEnabled;
        }

        UpdateHostControllingOverlay(isStreaming);
    }

    /// <summary>
    /// Holds the target state of the latest overlay fade. Together with the actual Visibility, it
    /// lets repeat calls skip an animation already heading to the same state.
    /// </summary>
    private bool _isControllingOverlayVisible;

    /// <summary>
    /// Starts or stops the duration timer, then returns early if the overlay is already in the
    /// requested state. Otherwise it stops any running fade and animates Opacity to 1 over 280 ms
    /// or to 0 over 220 ms. With no From value, a reversed fade continues from the current opacity.
    /// </summary>
    private void UpdateHostControllingOverlay(bool streaming)
    {
        if (HostControllingOverlay == null)
            return;

        if (streaming)
        {
            UpdateHostDurationDisplay();
            if (!_hostDurationTimer.IsEnabled)
                _hostDurationTimer.Start();

            if (_isControllingOverlayVisible && HostControllingOverlay.Visibility == Visibility.Visible)
                return;
        }
        else
        {
            _hostDurationTimer.Stop();

            if (!_isControllingOverlayVisible && HostControllingOverlay.Visibility == Visibility.Collapsed)
                return;
        }

        _isControllingOverlayVisible = streaming;

        _overlayFadeStoryboard?.Stop();

        // The overlay must be visible before fading in. It is collapsed only after a fade-out
        // completes, in the Completed handler.
        if (streaming)
            HostControllingOverlay.Visibility = Visibility.Visible;

        var targetOpacity = streaming ? 1.0 : 0.0;
        var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        var fade = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            To = targetOpacity,
            Duration = new Duration(TimeSpan.FromMilliseconds(streaming ? 280 : 220)),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
            {
                EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
            }
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(fade, HostControllingOverlay);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);

        _overlayFadeStoryboard = storyboard;
        // The identity check keeps a superseded storyboard from changing the overlay once a newer
        // fade has replaced it.
        storyboard.Completed += (_, _) =>
        {
            if (_overlayFadeStoryboard != storyboard) return;
            // Pins the final opacity as a local value, then collapses the overlay after a
            // fade-out.
            HostControllingOverlay.Opacity = targetOpacity;
            if (!streaming)
                HostControllingOverlay.Visibility = Visibility.Collapsed;
            _overlayFadeStoryboard = null;
        };
        storyboard.Begin();
    }

    /// <summary>
    /// Takes the start time from the coordinator, then the local fallback, then now, which displays
    /// 00:00. A negative span, where the start lies in the future, is clamped to zero. Example:
    /// 3725 s gives "01:02:05" and 125 s gives "02:05".
    /// </summary>
    private void UpdateHostDurationDisplay()
    {
        if (HostControllingDurationText == null)
            return;

        var start = App.Engine.Coordinator.HostSessionStartedAtUtc
            ?? _fallbackHostStartUtc
            ?? DateTimeOffset.UtcNow;
        var elapsed = DateTimeOffset.UtcNow - start;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;

        HostControllingDurationText.Text = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
            : $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
    }

    /// <summary>
    /// Labels are read from the saved settings, so they reflect whatever the dock toggles last
    /// stored.
    /// </summary>
    private void UpdateDockActionLabels()
    {
        var settings = App.Engine.SettingsService.Settings;
        DockInputLabel.Text = LocalizationService.GetString(settings.HostAllowInputControl ? "Dock_InteractiveOn" : "Dock_ViewOnlyOn");
        DockAudioLabel.Text = LocalizationService.GetString(settings.HostCaptureAudio ? "Dock_AudioOn" : "Dock_AudioMuted");
    }

    /// <summary>
    /// Refused during streaming or a client session. It flips and saves AllowRemoteControl and
    /// refreshes the pill before awaiting SyncSignalingStatusAsync, so the menu text updates
    /// without waiting for the sync.
    /// </summary>
    private async void ToggleAllowRemoteMenu_Click(object sender, RoutedEventArgs e)
    {
        var engine = App.Engine;
        if (engine.Coordinator.IsHostStreaming || engine.Coordinator.IsClientSessionActive)
            return;
        var settings = engine.SettingsService.Settings;
        settings.AllowRemoteControl = !settings.AllowRemoteControl;
        engine.SettingsService.SaveSettings();
        UpdateHostStatusPill();
        await engine.SyncSignalingStatusAsync();
    }

    /// <summary>
    /// Ignored while streaming. The setting is saved immediately and the dock label refreshed.
    /// </summary>
    private void DockToggleInputControl_Click(object sender, RoutedEventArgs e)
    {
        var engine = App.Engine;
        if (engine.Coordinator.IsHostStreaming)
            return;
        var settings = engine.SettingsService.Settings;
        settings.HostAllowInputControl = !settings.HostAllowInputControl;
        engine.SettingsService.SaveSettings();
        UpdateDockActionLabels();
    }

    /// <summary>
    /// Same pattern as input control: ignored while streaming, saved immediately, label refreshed.
    /// </summary>
    private void DockToggleAudio_Click(object sender, RoutedEventArgs e)
    {
        var engine = App.Engine;
        if (engine.Coordinator.IsHostStreaming)
            return;
        var settings = engine.SettingsService.Settings;
        settings.HostCaptureAudio = !settings.HostCaptureAudio;
        engine.SettingsService.SaveSettings();
        UpdateDockActionLabels();
    }

    /// <summary>
    /// Same guard and save as the other dock toggles. No dock label depends on this setting, so
    /// nothing is refreshed.
    /// </summary>
    private void DockToggleApproval_Click(object sender, RoutedEventArgs e)
    {
        var engine = App.Engine;
        if (engine.Coordinator.IsHostStreaming)
            return;
        var settings = engine.SettingsService.Settings;
        settings.RequireApprovalDialog = !settings.RequireApprovalDialog;
        engine.SettingsService.SaveSettings();
    }

    /// <summary>
    /// Calls ConnectSignaling whatever the current state. The pill changes through the
    /// Signaling.StateChanged handler, not here.
    /// </summary>
    private void ReconnectDevice_Click(object sender, RoutedEventArgs e)
    {
        App.Engine.ConnectSignaling();
    }

    /// <summary>
    /// Navigation to host control is blocked while streaming. MainWindowInstance may be null, in
    /// which case nothing happens.
    /// </summary>
    private void OpenHostSettings_Click(object sender, RoutedEventArgs e)
    {
        if (App.Engine.Coordinator.IsHostStreaming)
            return;
        App.MainWindowInstance?.NavigateToHostControl();
    }

    /// <summary>
    /// Blocked while streaming, like the other navigation items that streaming disables.
    /// </summary>
    private void GoToRemoteConnect_Click(object sender, RoutedEventArgs e)
    {
        if (App.Engine.Coordinator.IsHostStreaming)
            return;
        App.MainWindowInstance?.NavigateToRemoteConnect();
    }

    /// <summary>
    /// Blocked while streaming, matching QuickLaunchAssistBtn being disabled in that state.
    /// </summary>
    private void GoToQuickLaunch_Click(object sender, RoutedEventArgs e)
    {
        if (App.Engine.Coordinator.IsHostStreaming)
            return;
        App.MainWindowInstance?.NavigateToQuickLaunch();
    }

    /// <summary>
    /// Gamepad and settings navigation have no streaming guard, unlike the handlers above.
    /// </summary>
    private void GoToGamepad_Click(object sender, RoutedEventArgs e)
    {
        App.MainWindowInstance?.NavigateToGamepadMapper();
    }

    private void GoToSettings_Click(object sender, RoutedEventArgs e)
    {
        App.MainWindowInstance?.NavigateToSettings(null);
    }

    /// <summary>
    /// Does nothing when App.CurrentApp is null; otherwise opens chat with null as the first
    /// argument and this page's XamlRoot.
    /// </summary>
    private async void OpenHostChat_Click(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp != null)
            await App.CurrentApp.OpenRemoteChatFromControlMenuAsync(null, XamlRoot);
    }

    /// <summary>
    /// The button is disabled and the banner hidden at once. StopHostSession runs on the thread
    /// pool so the UI thread stays responsive, and errors are logged, not rethrown. The finally
    /// refresh re-shows the banner if the session is somehow still streaming.
    /// </summary>
    private async void DisconnectHostSession_Click(object sender, RoutedEventArgs e)
    {
        DisconnectHostBtn.IsEnabled = false;
        ActiveHostBanner.Visibility = Visibility.Collapsed;
        ActiveHostBanner.IsExpanded = false;
        try
        {
            await Task.Run(() => App.Engine.Coordinator.StopHostSession());
        }
        catch (Exception ex)
        {
            App.Engine.Logging.Error($"DisconnectHostSession_Click error: {ex}");
        }
        finally
        {
            DisconnectHostBtn.IsEnabled = true;
            UpdateHostStatusPill();
        }
    }

    private async void BlacklistHostController_Click(object sender, RoutedEventArgs e)
    {
        // Same-account controllers cannot be blacklisted; the headline also hides this button for
        // them.
        var info = App.Engine.Coordinator.ActiveHostSessionInfo;
        if (info != null && IsSameAccountController(info))
            return;

        BlacklistHostControllerBtn.IsEnabled = false;
        try
        {
            // The call is given this device's own identity DeviceId. The host session is stopped
            // only after the blacklist call succeeds; a failure is logged and the session keeps
            // running.
            var target = App.Engine.SettingsService.Identity.DeviceId;
            await App.Engine.Coordinator.BlacklistControllerOnDeviceAsync(target);
            await Task.Run(() => App.Engine.Coordinator.StopHostSession());
        }
        catch (Exception ex)
        {
            App.Engine.Logging.Error($"BlacklistHostController_Click error: {ex}");
        }
        finally
        {
            BlacklistHostControllerBtn.IsEnabled = true;
            ActiveHostBanner.Visibility = Visibility.Collapsed;
            ActiveHostBanner.IsExpanded = false;
            UpdateHostStatusPill();
        }
    }

    /// <summary>
    /// Requires a XamlRoot, a signed-in account and no active streaming. It edits the account's
    /// record for this device, or one built from the identity when the account has none.
    /// </summary>
    private async void RenameLocalDevice_Click(object sender, RoutedEventArgs e)
    {
        if (XamlRoot == null)
            return;

        var account = App.Engine.AccountService;
        if (!account.IsLoggedIn)
            return;

        if (App.Engine.Coordinator.IsHostStreaming)
            return;

        var identity = App.Engine.SettingsService.Identity;
        var existing = account.FindPeerDevice(identity.DeviceId);
        if (existing == null)
        {
            // The name falls back to Environment.MachineName when the identity's DeviceName is
            // blank. It is used for both DeviceName and RawDeviceName.
            existing = new AccountDeviceDto
            {
                DeviceId = identity.DeviceId,
                DeviceName = string.IsNullOrWhiteSpace(identity.DeviceName) ? Environment.MachineName : identity.DeviceName,
                RawDeviceName = string.IsNullOrWhiteSpace(identity.DeviceName) ? Environment.MachineName : identity.DeviceName,
            };
        }

        var (ok, _) = await DeviceRenameDialogHelper.ShowAsync(XamlRoot, ActualTheme, existing);
        // After a successful rename, every place that shows the local name is refreshed, including
        // the main window's peer navigation items.
        if (ok)
        {
            UpdateDeviceHeader();
            UpdateHostControllingHeadline();
            App.MainWindowInstance?.SyncSameAccountPeerNavItems();
        }
    }

    /// <summary>
    /// Account events are not assumed to arrive on the UI thread, so the header, headline and card
    /// refresh are queued on the dispatcher.
    /// </summary>
    private void OnAccountStateChanged()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateDeviceHeader();
            UpdateHostControllingHeadline();
            UpdateExtendedDisplaysCard();
        });
    }

    /// <summary>
    /// The device list argument is ignored; any change runs the same full refresh as a session
    /// change.
    /// </summary>
    private void OnAccountDevicesChanged(IReadOnlyList<AccountDeviceDto> _)
    {
        OnAccountStateChanged();
    }

    /// <summary>
    /// Queued like the account handlers, because the bar's controls are touched only on the UI
    /// thread.
    /// </summary>
    private void OnSystemServiceStatusChanged()
    {
        DispatcherQueue.TryEnqueue(UpdateSystemServiceBar);
    }

    /// <summary>
    /// Runs on any activation state except Deactivated, so a desktop wallpaper changed elsewhere is
    /// picked up when the window returns.
    /// </summary>
    private void OnMainWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState != WindowActivationState.Deactivated)
        {
            UpdateHeroWallpaper();
        }
    }

    /// <summary>
    /// Each handler is removed before being added, so repeated Loaded events leave one subscription
    /// each. The clip, labels and all Update methods then run against current state.
    /// </summary>
    private void RemoteHomePage_Loaded(object sender, RoutedEventArgs e)
    {
        App.Engine.AccountService.SessionChanged -= OnAccountStateChanged;
        App.Engine.AccountService.SessionChanged += OnAccountStateChanged;
        App.Engine.AccountService.SameAccountDevicesChanged -= OnAccountDevicesChanged;
        App.Engine.AccountService.SameAccountDevicesChanged += OnAccountDevicesChanged;
        SystemServiceHelper.StatusChanged -= OnSystemServiceStatusChanged;
        SystemServiceHelper.StatusChanged += OnSystemServiceStatusChanged;
        if (App.MainWindowInstance != null)
        {
            App.MainWindowInstance.Activated -= OnMainWindowActivated;
            App.MainWindowInstance.Activated += OnMainWindowActivated;
        }
        UpdateHeroRoundedClip();
        ApplyLocalization();
        UpdateDeviceHeader();
        UpdateHostStatusPill();
        UpdateDockActionLabels();
        UpdateSystemServiceBar();
        UpdateExtendedDisplaysCard();
    }

    /// <summary>
    /// Detaches the handlers that Loaded attached and stops the timer. The constructor's engine
    /// subscriptions are not part of this pair.
    /// </summary>
    private void RemoteHomePage_Unloaded(object sender, RoutedEventArgs e)
    {
        App.Engine.AccountService.SessionChanged -= OnAccountStateChanged;
        App.Engine.AccountService.SameAccountDevicesChanged -= OnAccountDevicesChanged;
        SystemServiceHelper.StatusChanged -= OnSystemServiceStatusChanged;
        if (App.MainWindowInstance != null)
        {
            App.MainWindowInstance.Activated -= OnMainWindowActivated;
        }
        _hostDurationTimer.Stop();
    }

    private void HeroCardClipGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateHeroRoundedClip();
    }

    /// <summary>
    /// Skips until layout gives the grid a nonzero size. It then sets a geometric clip with 12 px
    /// rounded corners on the grid's composition visual and redraws the shadow to the same size and
    /// radius.
    /// </summary>
    private void UpdateHeroRoundedClip()
    {
        try
        {
            if (HeroCardClipGrid == null || HeroCardClipGrid.ActualWidth <= 0 || HeroCardClipGrid.ActualHeight <= 0)
                return;

            var visual = ElementCompositionPreview.GetElementVisual(HeroCardClipGrid);
            var compositor = visual.Compositor;
            var geometry = compositor.CreateRoundedRectangleGeometry();
            geometry.CornerRadius = new Vector2(12f, 12f);
            geometry.Size = new Vector2((float)HeroCardClipGrid.ActualWidth, (float)HeroCardClipGrid.ActualHeight);
            visual.Clip = compositor.CreateGeometricClip(geometry);
            _heroShadow.Update(
                HeroCardShadowHost,
                HeroCardClipGrid.ActualWidth,
                HeroCardClipGrid.ActualHeight,
                cornerRadius: 12,
                isDark: ActualTheme == ElementTheme.Dark);
        }
        catch { /* clip is cosmetic; ignore environment-specific failures */ }
    }

    /// <summary>
    /// Each UpdateHeroWallpaper call takes a new version, and an older call drops its result if the
    /// number has moved on. The _applied fields cache the inputs of the last image actually shown.
    /// </summary>
    private int _wallpaperVersion;
    private bool? _appliedWallpaperDark;
    private bool? _appliedWallpaperOffline;
    private bool? _appliedWallpaperBlurred;
    private string? _appliedWallpaperIdentity;
    private Storyboard? _wallpaperFadeStoryboard;
    private Storyboard? _overlayFadeStoryboard;
    private DateTimeOffset? _fallbackHostStartUtc;
    /// <summary>
    /// Runs as async void from theme, activation and pill refreshes. The desktop wallpaper path is
    /// resolved on the thread pool, and the version is checked after each await. Example: if calls
    /// 5 and 6 overlap, call 5 sees _wallpaperVersion 6 and returns.
    /// </summary>
    private async void UpdateHeroWallpaper()
    {
        if (HeroWallpaperImage == null || HeroWallpaperBackImage == null) return;

        var isDark = ActualTheme == ElementTheme.Dark;
        var isOffline = App.Engine.Signaling.State != SignalingConnectionState.Connected;
        var isBlurred = App.Engine.Coordinator.IsHostStreaming;

        var version = ++_wallpaperVersion;
        var (wallpaperPath, wallpaperIdentity) = await Task.Run(() =>
        {
            var path = WindowsWallpaperHelper.ResolveCurrentDesktopWallpaperPath();
            var identity = WallpaperHelper.GetWallpaperIdentityKey(path);
            return (path, identity);
        });
        if (version != _wallpaperVersion) return;

        // Skips the reload when dark mode, offline, blur and wallpaper identity all match the last
        // applied image and one is on screen.
        if (_appliedWallpaperDark == isDark
            && _appliedWallpaperOffline == isOffline
            && _appliedWallpaperBlurred == isBlurred
            && string.Equals(_appliedWallpaperIdentity, wallpaperIdentity, StringComparison.Ordinal)
            && HeroWallpaperImage.Source != null)
        {
            return;
        }

        var bi = await WallpaperHelper.GetHeroWallpaperVariantAsync(isDark, isOffline, isBlurred, preferSecondary: false, decodeWidth: 1280, customImagePath: wallpaperPath);
        // The cached inputs are recorded only after a newer-version check and a non-null image, so
        // a failed load is retried on the next call.
        if (version != _wallpaperVersion || bi == null) return;

        _appliedWallpaperDark = isDark;
        _appliedWallpaperOffline = isOffline;
        _appliedWallpaperBlurred = isBlurred;
        _appliedWallpaperIdentity = wallpaperIdentity;

        ApplyHeroWallpaperWithTransition(bi);
    }

    /// <summary>
    /// Two stacked images: the back one holds the previous wallpaper while the front fades in the
    /// new one. On the very first load, both are reset and the front fades from 0 to 1 over 380 ms.
    /// </summary>
    private void ApplyHeroWallpaperWithTransition(ImageSource targetSource)
    {
        if (HeroWallpaperImage == null || HeroWallpaperBackImage == null) return;

        if (HeroWallpaperImage.Source == null)
        {
            _wallpaperFadeStoryboard?.Stop();
            HeroWallpaperBackImage.Source = null;
            HeroWallpaperBackImage.Opacity = 0;
            HeroWallpaperImage.Opacity = 0;
            HeroWallpaperImage.Source = targetSource;

            var firstFade = new Storyboard();
            var firstAnim = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(380)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(firstAnim, HeroWallpaperImage);
            Storyboard.SetTargetProperty(firstAnim, "Opacity");
            firstFade.Children.Add(firstAnim);
            _wallpaperFadeStoryboard = firstFade;
            firstFade.Completed += (_, _) =>
            {
                if (_wallpaperFadeStoryboard != firstFade) return;
                // After the fade, the back image takes the new source so the next transition
                // starts from it.
                HeroWallpaperBackImage.Source = targetSource;
                HeroWallpaperBackImage.Opacity = 1;
                HeroWallpaperImage.Opacity = 1;
                _wallpaperFadeStoryboard = null;
            };
            firstFade.Begin();
            return;
        }

        // The same ImageSource instance needs no transition.
        if (HeroWallpaperImage.Source == targetSource) return;

        // If a fade is running and the front image is below 0.45 opacity, the back keeps its older
        // image, which is mostly what is on screen. Example: a front at 0.3 leaves the back
        // unchanged.
        if (_wallpaperFadeStoryboard == null || HeroWallpaperImage.Opacity >= 0.45)
        {
            HeroWallpaperBackImage.Source = HeroWallpaperImage.Source;
        }
        HeroWallpaperBackImage.Opacity = 1;

        // The running fade is stopped before the front's opacity is reset, so it cannot keep
        // animating the new source.
        _wallpaperFadeStoryboard?.Stop();

        HeroWallpaperImage.Opacity = 0;
        HeroWallpaperImage.Source = targetSource;

        var storyboard = new Storyboard();
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(420)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        Storyboard.SetTarget(animation, HeroWallpaperImage);
        Storyboard.SetTargetProperty(animation, "Opacity");
        storyboard.Children.Add(animation);

        _wallpaperFadeStoryboard = storyboard;
        // The identity check keeps a replaced storyboard from overwriting the images. The back
        // then takes the new image and both are set fully opaque.
        storyboard.Completed += (_, _) =>
        {
            if (_wallpaperFadeStoryboard != storyboard) return;
            HeroWallpaperBackImage.Source = targetSource;
            HeroWallpaperBackImage.Opacity = 1;
            HeroWallpaperImage.Opacity = 1;
            _wallpaperFadeStoryboard = null;
        };
        storyboard.Begin();
    }

    /// <summary>
    /// True when the session info says so. Otherwise it is true only when signed in,
    /// ControllerUserId is not blank, and it matches CurrentUserId ignoring case.
    /// </summary>
    private static bool IsSameAccountController(HostSessionActiveInfo info)
    {
        if (info.IsSameAccount)
            return true;

        var account = App.Engine.AccountService;
        return account.IsLoggedIn
               && !string.IsNullOrWhiteSpace(info.ControllerUserId)
               && string.Equals(info.ControllerUserId, account.CurrentUserId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Renaming is offered only to a signed-in user and is disabled while streaming.
    /// </summary>
    private void UpdateDeviceHeader()
    {
        DeviceNameText.Text = App.Engine.AccountService.GetEffectiveLocalDeviceName();
        var loggedIn = App.Engine.AccountService.IsLoggedIn;
        MenuRenameLocalDeviceItem.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        MenuRenameLocalDeviceItem.IsEnabled = loggedIn && !App.Engine.Coordinator.IsHostStreaming;
    }

    /// <summary>
    /// While streaming with session info, builds the "who controls whom" headline for both the
    /// banner and the overlay. Same-account sessions use resolved account device names. Others use
    /// the display names, falling back to PeerName or the local device name.
    /// </summary>
    private void UpdateHostControllingHeadline()
    {
        var info = App.Engine.Coordinator.ActiveHostSessionInfo;
        if (App.Engine.Coordinator.IsHostStreaming && info != null)
        {
            var same = IsSameAccountController(info);
            var localDeviceName = App.Engine.AccountService.GetEffectiveLocalDeviceName();

            string controllerLabel;
            string hostLabel;
            if (same)
            {
                var rawName = !string.IsNullOrWhiteSpace(info.ControllerDeviceName) ? info.ControllerDeviceName : info.PeerName;
                controllerLabel = App.Engine.AccountService.ResolveAccountDeviceName(info.PeerDeviceId, rawName);
                hostLabel = localDeviceName;
            }
            else
            {
                controllerLabel = string.IsNullOrWhiteSpace(info.ControllerDisplayName) ? info.PeerName : info.ControllerDisplayName;
                hostLabel = string.IsNullOrWhiteSpace(info.HostDisplayName) ? localDeviceName : info.HostDisplayName;
            }

            var headline = LocalizationService.Format("Session_WhoControllingWhomFmt", controllerLabel, hostLabel);

            ActiveHostBannerTitle.Text = headline;
            HostControllingTitleText.Text = headline;
            // Blacklisting is offered only when signed in, the controller has a user id, and it is
            // a different account.
            BlacklistHostControllerBtn.Visibility =
                App.Engine.AccountService.IsLoggedIn && !string.IsNullOrWhiteSpace(info.ControllerUserId) && !same
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            return;
        }

        // Without an active session, both titles revert to generic text and blacklisting is
        // hidden.
        ActiveHostBannerTitle.Text = LocalizationService.GetString("Title_HostStreaming");
        HostControllingTitleText.Text = LocalizationService.GetString("Home_HostControllingOverlay");
        BlacklistHostControllerBtn.Visibility = Visibility.Collapsed;
    }
}
