using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Osmium.Core.Services;
using Osmium.App.Controls;
using Osmium.App.Helpers;
using Osmium.App.Services;

namespace Osmium.App.Views
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Set while code writes control values, so toggle handlers can tell that change apart from
        /// a user action and skip saving. It starts true so that changes raised during
        /// InitializeComponent are ignored as well.
        /// </summary>
        private bool _loading = true;

        /// <summary>
        /// Tabs 1 and 2 are locked while this machine is hosting a stream. Navigation and load both
        /// redirect them to tab 0.
        /// </summary>
        private static bool IsHostLockedTab(int index) => index == CaptureSecurityTabIndex || index == RemotePowerTabIndex;

        public SettingsPage()
        {
            this.InitializeComponent();
            SponsorQrImage.Source = QrCodeBitmap.Create(SponsorLink.NavigateUri.AbsoluteUri, 224);
            this.Loaded += SettingsPage_Loaded;
            this.Unloaded += SettingsPage_Unloaded;
        }

        private void OnLanguageChanged()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyLocalization();
                LoadValues();
            });
        }

        // Fired when auto-start is changed from the tray. The switches are set under
        // _loading so that their Toggled handlers do not write the same setting straight
        // back. The previous flag value is restored rather than set to false, in case this
        // runs while the page is still loading.
        private void OnAutoStartChangedFromTray()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                var wasLoading = _loading;
                _loading = true;
                LaunchOnStartupSwitch.IsOn = StartupHelper.IsAutoStartEnabled();
                ServiceAutoStartSwitch.IsOn = StartupHelper.IsServiceAutoStartEnabled();
                UpdateServiceAutoStartRowVisibility();
                _loading = wasLoading;
            });
        }

        // Host session start and end can arrive off the UI thread, so the lock state is
        // marshalled through DispatcherQueue before it touches controls.
        private void OnHostSessionChanged<T>(T _)
        {
            DispatcherQueue.TryEnqueue(ApplyHostSecurityLockState);
        }

        private void OnAccountSessionChanged()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyHostSecurityLockState();
                RenderDeviceManagementPanel();
            });
        }

        private void OnSameAccountDevicesChanged(IReadOnlyList<AccountDeviceDto> _)
        {
            DispatcherQueue.TryEnqueue(RenderDeviceManagementPanel);
        }

        private void OnSystemServiceStatusChanged()
        {
            DispatcherQueue.TryEnqueue(RefreshHostSystemServiceRowStatus);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The tab tag from navigation only applies when it maps to a known tab; GetTabIndex
            // returns a negative number for an unknown tag. A locked tab requested during
            // streaming falls back to 0.
            if (e.Parameter is string tabTag && !string.IsNullOrEmpty(tabTag))
            {
                var index = GetTabIndex(tabTag);
                if (index >= 0)
                {
                    if (IsHostLockedTab(index) && App.Engine.Coordinator.IsHostStreaming)
                        index = 0;
                    _currentTabIndex = index;
                }
            }
        }

        private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing before subscribing keeps one handler per event when Loaded fires again
            // after Unloaded. Without it, every reload would add another copy and the panel would
            // re-render several times per change.
            App.Engine.AccountService.SessionChanged -= OnAccountSessionChanged;
            App.Engine.AccountService.SessionChanged += OnAccountSessionChanged;
            App.Engine.AccountService.SameAccountDevicesChanged -= OnSameAccountDevicesChanged;
            App.Engine.AccountService.SameAccountDevicesChanged += OnSameAccountDevicesChanged;
            SystemServiceHelper.StatusChanged -= OnSystemServiceStatusChanged;
            SystemServiceHelper.StatusChanged += OnSystemServiceStatusChanged;
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            LocalizationService.LanguageChanged += OnLanguageChanged;
            if (App.MainWindowInstance != null)
            {
                App.MainWindowInstance.AutoStartChangedFromTray -= OnAutoStartChangedFromTray;
                App.MainWindowInstance.AutoStartChangedFromTray += OnAutoStartChangedFromTray;
            }
            App.Engine.Coordinator.HostSessionStarted -= OnHostSessionChanged;
            App.Engine.Coordinator.HostSessionStarted += OnHostSessionChanged;
            App.Engine.Coordinator.HostSessionEnded -= OnHostSessionChanged;
            App.Engine.Coordinator.HostSessionEnded += OnHostSessionChanged;
            // Everything from here to the reset below fills controls from saved values. Their
            // Toggled handlers must not save during this span.
            _loading = true;
            ApplyLocalization();
            LoadValues();
            // Checked again here because streaming may have started between navigation and load.
            if (IsHostLockedTab(_currentTabIndex) && App.Engine.Coordinator.IsHostStreaming)
                _currentTabIndex = 0;
            ApplyTabSelectionImmediate(_currentTabIndex);
            ApplyHostSecurityLockState();
            if (App.IsPendingLanguageRestart)
            {
                LangRestartBar.Severity = InfoBarSeverity.Informational;
                LangRestartBar.Message = LocalizationService.GetString("Settings_LangRestartPendingMsg");
                LangRestartBar.IsOpen = true;
            }
            // Cleared before the device refresh, so rendering that follows is handled as normal UI
            // state.
            _loading = false;
            // Tab 6 is the devices tab as this method uses it. Devices are fetched on load only
            // when that tab is showing and the user is signed in.
            if (_currentTabIndex == DevicesTabIndex && App.Engine.AccountService.IsLoggedIn)
                _ = RefreshSettingsDevicesAsync();
        }

        private void SettingsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            App.Engine.AccountService.SessionChanged -= OnAccountSessionChanged;
            App.Engine.AccountService.SameAccountDevicesChanged -= OnSameAccountDevicesChanged;
            SystemServiceHelper.StatusChanged -= OnSystemServiceStatusChanged;
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            if (App.MainWindowInstance != null)
                App.MainWindowInstance.AutoStartChangedFromTray -= OnAutoStartChangedFromTray;
            App.Engine.Coordinator.HostSessionStarted -= OnHostSessionChanged;
            App.Engine.Coordinator.HostSessionEnded -= OnHostSessionChanged;
        }

        private void RefreshHostRemotePowerRowStatus()
        {
            // Named controls may not be created yet. This guard runs both before the background
            // work and again on the UI thread.
            if (RowHostAllowRemotePower == null)
                return;

            // Reading the power profile and the Wake-on-LAN backup check run on a worker thread to
            // keep the UI responsive. A faulted task or a null profile leaves the row as it is.
            _ = Task.Run(() =>
            {
                var p = App.Engine.GetLocalPowerProfile();
                var hasBackup = WakeOnLanService.HasWolBackup();
                return (p, hasBackup);
            }).ContinueWith(t =>
            {
                if (t.IsFaulted)
                    return;
                var (profile, hasBackup) = t.Result;
                if (profile == null)
                    return;
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (RowHostAllowRemotePower == null) return;
                    var streaming = App.Engine.Coordinator.IsHostStreaming;
                    var incomplete = App.Engine.AccountService.IsLoggedIn && !App.Engine.AccountService.IsProfileComplete;
                    // Changing remote power needs both a non-streaming host and, when signed in, a
                    // complete profile. Restore needs only a non-streaming host plus a backup or a
                    // ready profile, so it stays usable when the profile is incomplete.
                    HostAllowRemotePowerSwitch.IsEnabled = !streaming && !incomplete;
                    ConfigureWolBtn.IsEnabled = !streaming && !incomplete;
                    RestoreWolBtn.IsEnabled = !streaming && (hasBackup || profile.WolReady);
                    if (BtnRefreshRemotePowerStatus != null)
                        BtnRefreshRemotePowerStatus.IsEnabled = !streaming;
                    if (RemotePowerProfileWarningBar != null)
                    {
                        RemotePowerProfileWarningBar.Title = LocalizationService.GetString("Acc_ProfileIncompleteTitle");
                        RemotePowerProfileWarningBar.Message = LocalizationService.GetString("Power_ProfileWarningDesc");
                        RemotePowerProfileWarningBar.IsOpen = incomplete;
                        RemotePowerProfileWarningBar.Visibility = incomplete ? Visibility.Visible : Visibility.Collapsed;
                    }

                    var hasMac = !string.IsNullOrEmpty(profile.PrimaryMac);
                    if (RemotePowerMacText != null)
                        RemotePowerMacText.Text = hasMac ? profile.PrimaryMac : "-";

                    if (RowRemotePowerNicInfo != null)
                    {
                        RowRemotePowerNicInfo.Description = !string.IsNullOrWhiteSpace(profile.AdapterSummary)
                            ? profile.AdapterSummary
                            : LocalizationService.GetString("Host_WolNoNicFound");
                    }

                    if (RowHostWolConfig != null)
                    {
                        // With no MAC, the row shows "no NIC" and stops. The early return ends
                        // only this dispatched lambda.
                        if (!hasMac)
                        {
                            RowHostWolConfig.Description = LocalizationService.GetString("Host_WolNoNicFound");
                            return;
                        }

                        var statusKey = profile.WolReady ? "Host_WolStatusReady" : "Host_WolStatusNeedsConfig";
                        var status = LocalizationService.GetString(statusKey);
                        RowHostWolConfig.Description = $"{status} - MAC: {profile.PrimaryMac}";
                    }
                });
            });
        }

        /// <summary>
        /// Restores this machine's Wake-on-LAN settings, which need admin rights. If the process is
        /// already elevated it restores in-process on a worker thread. Otherwise it relaunches its
        /// own executable with the "runas" verb and waits for that copy to exit. Returns true only
        /// when the restore reports success or the elevated copy exits with code 0.
        /// </summary>
        private async Task<bool> ExecuteRestoreWolElevatedAsync(bool allowDefaultFallback)
        {
            try
            {
                if (SystemServiceHelper.IsCurrentProcessElevated())
                {
                    var r = await Task.Run(() => WakeOnLanService.RestoreLocalWindowsWol(allowDefaultFallback));
                    return r.Success;
                }

                // ProcessPath can be null or empty, for example when the host cannot report it. In
                // that case there is nothing to relaunch and the method falls through to false.
                if (!string.IsNullOrEmpty(Environment.ProcessPath))
                {
                    // UseShellExecute must stay true, because the "runas" verb is only honoured
                    // through the shell. With it false, Verb is ignored and the child would run
                    // unelevated.
                    var psi = new ProcessStartInfo
                    {
                        FileName = Environment.ProcessPath,
                        Arguments = allowDefaultFallback ? "--restore-wol --force-default" : "--restore-wol",
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    // Process.Start returns null when no new process is started. If the user
                    // declines the elevation prompt, Start throws instead, and the catch below
                    // turns that into false.
                    using var proc = Process.Start(psi);
                    if (proc != null)
                    {
                        // Waits with no cancellation, so this task stays pending as long as the
                        // elevated copy keeps running.
                        await proc.WaitForExitAsync(CancellationToken.None);
                        return proc.ExitCode == 0;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private void ShowSidebarDevicesSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            // Ignore the Toggled events that fire while values are being loaded into the switches.
            if (_loading)
                return;
            App.Engine.SettingsService.Settings.ShowSameAccountDevicesInSidebar = ShowSidebarDevicesSwitch.IsOn;
            App.Engine.SettingsService.SaveSettings();
            App.MainWindowInstance?.SyncSameAccountPeerNavItems();
            RenderDeviceManagementPanel();
        }

        private void ShowLocalDeviceSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            App.Engine.SettingsService.Settings.ShowLocalDeviceInSidebar = ShowLocalDeviceSwitch.IsOn;
            App.Engine.SettingsService.SaveSettings();
            App.MainWindowInstance?.SyncSameAccountPeerNavItems();
        }

        private void BtnDevicesGoLogin_Click(object sender, RoutedEventArgs e)
        {
            App.MainWindowInstance?.NavigateToAccount(null);
        }

        private async void BtnRefreshSettingsDevices_Click(object sender, RoutedEventArgs e)
        {
            await RefreshSettingsDevicesAsync();
        }

        private async Task RefreshSettingsDevicesAsync()
        {
            if (!App.Engine.AccountService.IsLoggedIn)
            {
                RenderDeviceManagementPanel();
                return;
            }

            // Disabled during the request to prevent overlapping refreshes. The finally block
            // re-enables it only when still signed in, since sign-out may happen during the await.
            BtnRefreshSettingsDevices.IsEnabled = false;
            try
            {
                var r = await App.Engine.AccountService.RefreshDevicesAsync();
                // On failure the error is shown, but the panel is still redrawn from whatever
                // device list the service currently holds.
                if (!r.Ok)
                {
                    DevicesStatusBar.Severity = InfoBarSeverity.Error;
                    DevicesStatusBar.Message = App.Engine.AccountService.FormatFriendlyError(
                        r.Code,
                        r.HttpStatusCode,
                        null);
                    DevicesStatusBar.IsOpen = true;
                }
                RenderDeviceManagementPanel();
            }
            finally
            {
                BtnRefreshSettingsDevices.IsEnabled = App.Engine.AccountService.IsLoggedIn;
            }
        }

        private void RenderDeviceManagementPanel()
        {
            if (SettingsDevicesListPanel == null)
                return;

            var svc = App.Engine.AccountService;
            var settings = App.Engine.SettingsService.Settings;
            var loggedIn = svc.IsLoggedIn;

            RowSettingsDevicesHeader.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            RowDevicesLoginPrompt.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            // The whole list is rebuilt on every call. Handlers on the old rows go away with their
            // buttons.
            SettingsDevicesListPanel.Children.Clear();

            if (!loggedIn)
            {
                SettingsDevicesCountText.Text = string.Empty;
                return;
            }

            var list = svc.SameAccountDevices;
            // Shown as count against a fixed 1000, for example "12 / 1000".
            SettingsDevicesCountText.Text = $"{list.Count} / 1000";
            BtnRefreshSettingsDevices.IsEnabled = true;

            if (list.Count == 0)
            {
                SettingsDevicesListPanel.Children.Add(new TextBlock
                {
                    Text = LocalizationService.GetString("Set_DevicesEmpty"),
                    FontSize = 13,
                    Margin = new Thickness(4, 6, 0, 0),
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                });
                return;
            }

            // IDs are normalized on both sides and compared ordinally. This is how the local
            // device is matched and how keys are stored in the hidden-device set.
            var selfId = DeviceIdentity.NormalizeDeviceId(App.Engine.SettingsService.Identity.DeviceId);
            // When the saved set is null, a temporary empty set stands in for reads only. The
            // per-row toggle below writes through the settings property with null-conditional
            // calls, so in that case changes are not recorded.
            var hidden = settings.HiddenSidebarDeviceIds ?? new HashSet<string>(StringComparer.Ordinal);
            var streaming = App.Engine.Coordinator.IsHostStreaming;
            var sidebarMasterOn = settings.ShowSameAccountDevicesInSidebar;
            var toggleStyle = Application.Current.Resources["OsmiumCompactToggleStyle"] as Microsoft.UI.Xaml.Style;
            var descBrush = Application.Current.Resources["TextFillColorSecondaryBrush"] as Brush;
            var dangerBrush = Application.Current.Resources["SystemFillColorCriticalBrush"] as Brush;
            var profileComplete = svc.IsProfileComplete;

            foreach (var dev in list)
            {
                var norm = DeviceIdentity.NormalizeDeviceId(dev.DeviceId);
                var isSelf = string.Equals(norm, selfId, StringComparison.Ordinal);
                var name = string.IsNullOrWhiteSpace(dev.DeviceName) ? dev.FormattedDeviceId : dev.DeviceName;
#if !OSMIUM_OTHER_VERSION
                // The row handlers are the context classes of SettingsPage.UpdatesAndRecoverySection and
                // .YouAndDevicesSections (rename and power dialogs, remove device); under
                // OSMIUM_OTHER_VERSION, the sidebar and rename lambdas repeat them and the power and
                // sign-out lambdas call account-service members that exist nowhere.
                var rowContext = new DeviceRowContext { page = this, capturedDevForRename = dev, capturedIsSelf = isSelf, capturedLabel = name + " - " + dev.FormattedDeviceId, targetId = dev.DeviceId, capturedNormForSignOut = norm };
                var powerContext = new PowerContext { capturedPowerDev = dev, sidebarContext = new SidebarToggleContext { capturedNormId = norm, rowContext = rowContext } };
#endif
                var titleText = isSelf
                    ? $"{name} - {dev.FormattedDeviceId} - {LocalizationService.GetString("Set_DeviceThisTag")}"
                    : $"{name} - {dev.FormattedDeviceId}";
                var stateText = dev.IsBeingControlled
                    ? LocalizationService.GetString("Status_Streaming")
                    : LocalizationService.GetString(dev.IsOnline ? "Status_Online" : "Status_Offline");
                var ipText = string.IsNullOrWhiteSpace(dev.LastIp) ? "-" : dev.LastIp;

                var row = new SettingsRowCard
                {
                    Title = titleText,
                    Description = $"{stateText} - {dev.OsVersion} - {ipText}",
                    Glyph = "\uF35A"
                };

                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Power actions and the sidebar toggle are only offered for other devices that can
                // act as a remote host. Rename and sign-out are offered for every device,
                // including this one.
                if (!isSelf && dev.SupportsRemoteHost)
                {
                    if (dev.AllowRemotePower)
                    {
                        // The row's device is copied into a local so that the click handlers act
                        // on this device.
                        var capturedPowerDev = dev;
                        // An offline device gets only Wake, which needs a known target MAC. An
                        // online device gets Restart and Shutdown instead.
                        if (!dev.IsOnline)
                        {
                            var wakeBtn = new Button { Content = LocalizationService.GetString("Power_ActionWake"), CornerRadius = new CornerRadius(6) };
                            var hasTargetMac = dev.WolMacs.Count > 0;
                            wakeBtn.IsEnabled = !streaming && profileComplete && hasTargetMac;
                            if (!profileComplete)
                                ToolTipService.SetToolTip(wakeBtn, LocalizationService.GetString("Power_ProfileIncompleteHint"));
                            else if (!hasTargetMac)
                                ToolTipService.SetToolTip(wakeBtn, LocalizationService.GetString("Power_TargetNoMacHint"));
#if OSMIUM_OTHER_VERSION
                            wakeBtn.Click += async (_, _) =>
                            {
                                try
                                {
                                    var r = await App.Engine.AccountService.WakeSameAccountDeviceAsync(capturedPowerDev);
                                    // When the wake cannot be confirmed, the result shows as a
                                    // warning rather than an error, because the packet may still
                                    // have been sent. The list is only refreshed once the device
                                    // is confirmed awake.
                                    DevicesStatusBar.Severity = r.Confirmed ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
                                    DevicesStatusBar.Message = r.Confirmed
                                        ? LocalizationService.GetString("Power_WakeConfirmed")
                                        : LocalizationService.GetString("Power_WakeSent");
                                    DevicesStatusBar.IsOpen = true;
                                    if (r.Confirmed)
                                        await RefreshSettingsDevicesAsync();
                                }
                                catch
                                {
                                    DevicesStatusBar.Severity = InfoBarSeverity.Error;
                                    DevicesStatusBar.Message = App.Engine.AccountService.FormatFriendlyError("unknown_error", 0, default);
                                    DevicesStatusBar.IsOpen = true;
                                }
                            };
#else
                            wakeBtn.Click += new WakeButtonContext { wakeBtn = wakeBtn, powerContext = powerContext }.OnWakeClick;
#endif
                            actions.Children.Add(wakeBtn);
                        }
                        else
                        {
                            var restartBtn = new Button { Content = LocalizationService.GetString("Power_ActionRestart"), CornerRadius = new CornerRadius(6) };
                            var shutdownBtn = new Button
                            {
                                Content = LocalizationService.GetString("Power_ActionShutdown"),
                                CornerRadius = new CornerRadius(6),
                                Foreground = dangerBrush
                            };
                            restartBtn.IsEnabled = !streaming && profileComplete;
                            shutdownBtn.IsEnabled = !streaming && profileComplete;
                            if (!profileComplete)
                            {
                                var tip = LocalizationService.GetString("Power_ProfileIncompleteHint");
                                ToolTipService.SetToolTip(restartBtn, tip);
                                ToolTipService.SetToolTip(shutdownBtn, tip);
                            }
#if OSMIUM_OTHER_VERSION
                            // Shared by Restart and Shutdown. The op string is passed to the
                            // account service as-is.
                            async System.Threading.Tasks.Task RunPower(string op)
                            {
                                try
                                {
                                    var r = await App.Engine.AccountService.PowerControlSameAccountDeviceAsync(capturedPowerDev, op);
                                    DevicesStatusBar.Severity = r.Sent ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
                                    DevicesStatusBar.Message = r.Sent
                                        ? LocalizationService.GetString("Power_CommandSent")
                                        : LocalizationService.GetString("Power_CommandFailed");
                                    DevicesStatusBar.IsOpen = true;
                                    if (r.Sent)
                                        await RefreshSettingsDevicesAsync();
                                }
                                catch
                                {
                                    DevicesStatusBar.Severity = InfoBarSeverity.Error;
                                    DevicesStatusBar.Message = App.Engine.AccountService.FormatFriendlyError("unknown_error", 0, default);
                                    DevicesStatusBar.IsOpen = true;
                                }
                            }
                            restartBtn.Click += async (_, _) => await RunPower("restart");
                            shutdownBtn.Click += async (_, _) => await RunPower("shutdown");
#else
                            var restartShutdown = new RestartShutdownContext { restartBtn = restartBtn, shutdownBtn = shutdownBtn, powerContext = powerContext };
                            restartBtn.Click += restartShutdown.OnRestartClick;
                            shutdownBtn.Click += restartShutdown.OnShutdownClick;
#endif
                            actions.Children.Add(restartBtn);
                            actions.Children.Add(shutdownBtn);
                        }
                    }

                    var toggleWrap = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    toggleWrap.Children.Add(new TextBlock
                    {
                        Text = LocalizationService.GetString("Set_DeviceSidebarToggleLabel"),
                        FontSize = 12,
                        Foreground = descBrush,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    var sidebarSwitch = new ToggleSwitch
                    {
                        Style = toggleStyle,
                        IsOn = !hidden.Contains(norm),
                        IsEnabled = sidebarMasterOn
                    };
                    var capturedNormId = norm;
#if OSMIUM_OTHER_VERSION
                    sidebarSwitch.Toggled += (_, _) =>
                    {
                        if (sidebarSwitch.IsOn)
                            settings.HiddenSidebarDeviceIds?.Remove(capturedNormId);
                        else
                            settings.HiddenSidebarDeviceIds?.Add(capturedNormId);
                        App.Engine.SettingsService.SaveSettings();
                        App.MainWindowInstance?.SyncSameAccountPeerNavItems();
                    };
#else
                    powerContext.sidebarContext.sidebarSwitch = sidebarSwitch;
                    sidebarSwitch.Toggled += powerContext.sidebarContext.OnSidebarToggled;
#endif
                    toggleWrap.Children.Add(sidebarSwitch);
                    actions.Children.Add(toggleWrap);
                }

                var renameBtn = new Button
                {
                    Content = LocalizationService.GetString("Set_DeviceRenameBtn"),
                    CornerRadius = new CornerRadius(6),
                    IsEnabled = !streaming
                };
#if OSMIUM_OTHER_VERSION
                var capturedDevForRename = dev;
                renameBtn.Click += async (_, _) =>
                {
                    var tb = new TextBox
                    {
                        Text = capturedDevForRename.DeviceName ?? string.Empty,
                        PlaceholderText = LocalizationService.GetString("Account_RenameDevicePlaceholder"),
                        MaxLength = 128
                    };
                    var dlg = new ContentDialog
                    {
                        Title = LocalizationService.GetString("Set_DeviceRenameDialogTitle"),
                        Content = tb,
                        PrimaryButtonText = LocalizationService.GetString("Account_RenameDevicePrimary"),
                        CloseButtonText = LocalizationService.GetString("Dialog_CancelBtn"),
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = XamlRoot
                    };
                    if (await dlg.ShowAsync() != ContentDialogResult.Primary)
                        return;
                    // Surrounding whitespace is trimmed, and a name that is blank after trimming
                    // is dropped without a request.
                    var nn = tb.Text.Trim();
                    if (nn.Length == 0)
                        return;
                    renameBtn.IsEnabled = false;
                    try
                    {
                        var ren = await App.Engine.AccountService.RenameDeviceAsync(capturedDevForRename.DeviceId, nn);
                        if (!ren.Ok)
                        {
                            DevicesStatusBar.Severity = InfoBarSeverity.Error;
                            DevicesStatusBar.Message = App.Engine.AccountService.FormatFriendlyError(
                                ren.Code,
                                ren.HttpStatusCode,
                                null);
                            DevicesStatusBar.IsOpen = true;
                        }
                        else
                        {
                            App.MainWindowInstance?.SyncSameAccountPeerNavItems();
                        }
                    }
                    finally
                    {
                        // Re-enabled from the current streaming state, not the state captured when
                        // the row was drawn.
                        renameBtn.IsEnabled = !App.Engine.Coordinator.IsHostStreaming;
                    }
                };
#else
                renameBtn.Click += rowContext.OnRenameClick;
#endif
                actions.Children.Add(renameBtn);

                var signOutBtn = new Button
                {
                    Content = LocalizationService.GetString("Set_DeviceSignOutBtn"),
                    CornerRadius = new CornerRadius(6),
                    IsEnabled = !streaming
                };
#if OSMIUM_OTHER_VERSION
                var targetId = dev.DeviceId;
                var capturedLabel = name + " - " + dev.FormattedDeviceId;
                var capturedIsSelf = isSelf;
                var capturedNormForSignOut = norm;
                signOutBtn.Click += async (_, _) =>
                {
                    var dlg = new ContentDialog
                    {
                        Title = LocalizationService.GetString("Account_SignOutConfirmTitle"),
                        Content = LocalizationService.GetString("Account_SignOutConfirmBody"),
                        PrimaryButtonText = LocalizationService.GetString("Account_SignOutConfirmPrimary"),
                        CloseButtonText = LocalizationService.GetString("Account_SignOutConfirmClose"),
                        DefaultButton = ContentDialogButton.Close,
                        Tag = targetId,
                        XamlRoot = XamlRoot
                    };
                    if (await dlg.ShowAsync() != ContentDialogResult.Primary)
                        return;

                    signOutBtn.IsEnabled = false;
                    try
                    {
                        var so = await App.Engine.AccountService.SignOutSameAccountDeviceAsync(targetId);
                        // On failure this returns early. The finally block still re-enables the
                        // button, but the panel is not redrawn.
                        if (!so.Ok)
                        {
                            DevicesStatusBar.Severity = InfoBarSeverity.Error;
                            DevicesStatusBar.Message = LocalizationService.GetString("Account_SignOutPartialFail");
                            DevicesStatusBar.IsOpen = true;
                            return;
                        }
                        // Signing out this machine also turns off same-account devices in the
                        // sidebar, since the session is gone. No success message is shown in that
                        // case.
                        if (capturedIsSelf)
                        {
                            App.Engine.SettingsService.Settings.ShowSameAccountDevicesInSidebar = false;
                            App.Engine.SettingsService.SaveSettings();
                            App.MainWindowInstance?.SyncSameAccountPeerNavItems();
                        }
                        else
                        {
                            DevicesStatusBar.Severity = InfoBarSeverity.Success;
                            DevicesStatusBar.Message = string.Format(LocalizationService.GetString("Account_SignOutRemoteOnlyOk"), capturedLabel);
                            DevicesStatusBar.IsOpen = true;
                        }

                        // Redraws straight away from current state, then again after a refresh.
                        // When signed out, the refresh only redraws the login prompt.
                        RenderDeviceManagementPanel();
                        await RefreshSettingsDevicesAsync();
                    }
                    finally
                    {
                        signOutBtn.IsEnabled = !App.Engine.Coordinator.IsHostStreaming;
                    }
                };
#else
                rowContext.signOutBtn = signOutBtn;
                signOutBtn.Click += rowContext.OnSignOutClick;
#endif
                actions.Children.Add(signOutBtn);

                row.ActionContent = actions;
                SettingsDevicesListPanel.Children.Add(row);
            }
        }
    }
}
