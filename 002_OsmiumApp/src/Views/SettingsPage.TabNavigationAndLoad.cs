/*
 * Switches the settings page between ten tab panels and fills its controls from the stored
 * settings and identity. Selection arrives through SelectTab or the NavigationView's
 * SelectionChanged handler and ends in SwitchSettingsTab. GetTabIndex, GetNavItem and GetTabParts
 * translate between tag, index, nav item and panel, so the three tables must agree. Programmatic
 * writes to SelectedItem are wrapped in _suppressNavSelection so the handler does not react to
 * them. While the host is streaming, ApplyHostSecurityLockState disables host-side controls and
 * moves off locked tabs. LoadValues holds _loading raised while it populates and then restores its
 * earlier value.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Win32;
using Osmium.App.Services;
using Osmium.Core.Models;

namespace Osmium.App.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Enables or disables host-side controls from Coordinator.IsHostStreaming. Dependent controls
    /// such as FixedCodeBox and HostRequireDriverConfirmSwitch also need their parent switch on. If
    /// the open tab is host-locked while streaming, it jumps straight to General (index 0) without
    /// animation.
    /// </summary>
    private void ApplyHostSecurityLockState()
    {
        // Returns before touching any control when NavTabCaptureSecurity is still null; the
        // controls further down are used without their own null checks.
        if (NavTabCaptureSecurity == null) return;
        bool streaming = App.Engine.Coordinator.IsHostStreaming;
        NavTabCaptureSecurity.IsEnabled = !streaming;
        if (NavTabRemotePower != null) NavTabRemotePower.IsEnabled = !streaming;
        if (streaming && IsHostLockedTab(_currentTabIndex))
            ApplyTabSelectionImmediate(0);
        EnableEncryptionSwitch.IsEnabled = !streaming;
        if (EncodeGpuCombo != null) EncodeGpuCombo.IsEnabled = !streaming;
        DeviceAliasBox.IsEnabled = !streaming;
        CodePolicyCombo.IsEnabled = !streaming;
        UseFixedCodeSwitch.IsEnabled = !streaming;
        FixedCodeBox.IsEnabled = !streaming && UseFixedCodeSwitch.IsOn;
        FixedCodeBox.AllowReveal = !streaming;
        HostCaptureAudioSwitch.IsEnabled = !streaming;
        HostAllowInputSwitch.IsEnabled = !streaming;
        HostCaptureCursorSwitch.IsEnabled = !streaming;
        HostAllowDriverMgmtSwitch.IsEnabled = !streaming;
        HostRequireDriverConfirmSwitch.IsEnabled = !streaming && HostAllowDriverMgmtSwitch.IsOn;
        HostAllowFileTransferSwitch.IsEnabled = !streaming;
        HostAllowQuickLaunchSwitch.IsEnabled = !streaming;
        // Remote power and the Wake-on-LAN button also stay disabled when the user is logged in
        // with an incomplete profile; being logged out does not block them.
        bool profileIncompleteForHostPower = App.Engine.AccountService.IsLoggedIn && !App.Engine.AccountService.IsProfileComplete;
        HostAllowRemotePowerSwitch.IsEnabled = !streaming && !profileIncompleteForHostPower;
        ConfigureWolBtn.IsEnabled = !streaming && !profileIncompleteForHostPower;
        ServiceAutoStartSwitch.IsEnabled = !streaming;
        HostNotifyOnConnectSwitch.IsEnabled = !streaming;
        HostFlashTaskbarOnConnectSwitch.IsEnabled = !streaming;
        HostPopupWindowOnConnectSwitch.IsEnabled = !streaming;
        HostPopupWindowOnlyNonSameAccountSwitch.IsEnabled = !streaming;
        HostLockWindowDuringRemoteSwitch.IsEnabled = !streaming;
        InstallSystemServiceBtn.IsEnabled = !streaming;
        InstallDriversBtn.IsEnabled = !streaming;
        InstallVddDriverBtn.IsEnabled = !streaming;
        // Uninstall and refresh buttons are only forced off here; when not streaming they are not
        // re-enabled directly, and the Refresh*RowStatus calls run instead.
        if (streaming)
        {
            UninstallSystemServiceBtn.IsEnabled = false;
            UninstallDriversBtn.IsEnabled = false;
            UninstallVddDriverBtn.IsEnabled = false;
            RestoreWolBtn.IsEnabled = false;
            if (BtnRefreshRemotePowerStatus != null)
                BtnRefreshRemotePowerStatus.IsEnabled = false;
        }
        else
        {
            RefreshHostSystemServiceRowStatus();
            RefreshHostDriverRowStatus();
            RefreshHostRemotePowerRowStatus();
        }
        // The device panel is re-rendered in both states.
        RenderDeviceManagementPanel();
    }

    private void SettingsTabViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Clip tab switch slide to the viewport.
        if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;
        // A new geometry sized to the viewport is assigned on each resize.
        SettingsTabViewport.Clip = new RectangleGeometry
        {
            Rect = new global::Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
        };
    }

    /// <summary>按标签键选中对应的设置页签。</summary>
    public void SelectTab(string tabKey)
    {
        // An unknown tag maps to -1 and the call is ignored.
        int index = GetTabIndex(tabKey);
        if (index < 0) return;
        // A host-locked tab is refused while streaming, leaving both the nav selection and the
        // panel unchanged.
        if (IsHostLockedTab(index) && App.Engine.Coordinator.IsHostStreaming) return;
        var target = GetNavItem(index);
        // The nav selection is set with the handler suppressed, and the tab is switched directly
        // below, so SwitchSettingsTab runs once even when the nav item was already selected.
        if (!Equals(SettingsNavView.SelectedItem, target))
        {
            _suppressNavSelection = true;
            SettingsNavView.SelectedItem = target;
            _suppressNavSelection = false;
        }
        SwitchSettingsTab(index);
    }

    private void SettingsNavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // A null PanelGeneral means the tab panels do not exist yet, so early selection events are
        // dropped.
        if (_suppressNavSelection || PanelGeneral == null) return;
        if (args.SelectedItem is not NavigationViewItem item) return;
        string? tag = item.Tag as string;
        if (tag == null) return;
        int target = GetTabIndex(tag);
        // Selecting a locked tab while streaming puts the nav selection back on the current tab,
        // or on General when the current tab is itself locked.
        if (IsHostLockedTab(target) && App.Engine.Coordinator.IsHostStreaming)
        {
            _suppressNavSelection = true;
            SettingsNavView.SelectedItem = GetNavItem(IsHostLockedTab(_currentTabIndex) ? 0 : _currentTabIndex);
            _suppressNavSelection = false;
            return;
        }
        if (target < 0) return;
        SwitchSettingsTab(target);
    }

    /// <summary>瞬时设置面板状态，不播放切换动画。</summary>
    private void ApplyTabSelectionImmediate(int targetIndex)
    {
        // The index is stored first, so a later SwitchSettingsTab to this index is a no-op.
        _currentTabIndex = targetIndex;

        _suppressNavSelection = true;
        SettingsNavView.SelectedItem = GetNavItem(targetIndex);
        _suppressNavSelection = false;

        // Every panel is reset to full opacity and zero offset so none is left partly faded or
        // shifted.
        for (int i = 0; i < TabCount; i++)
        {
            var (panel, translate) = GetTabParts(i);
            panel.Visibility = i == targetIndex ? Visibility.Visible : Visibility.Collapsed;
            panel.Opacity = 1;
            translate.X = 0;
        }
    }

    private void SwitchSettingsTab(int targetIndex)
    {
        // The streaming lock is checked here as well because ApplyHostSecurityLockState and
        // SelectTab are not the only callers.
        if (IsHostLockedTab(targetIndex) && App.Engine.Coordinator.IsHostStreaming)
            return;
        int from = _currentTabIndex;
        // Reselecting the current tab does nothing: no animation and no per-tab refresh.
        if (targetIndex == from) return;

        // Any running transition is stopped before the field is replaced; the Completed handler
        // below also ignores storyboards that are no longer current.
        _tabTransitionStoryboard?.Stop();
        _currentTabIndex = targetIndex;

        StackPanel? targetPanel = null;
        TranslateTransform? targetTranslate = null;
        // Every non-target panel is collapsed and reset to rest, which also cleans up a panel
        // interrupted mid-slide.
        for (int i = 0; i < TabCount; i++)
        {
            var (panel, translate) = GetTabParts(i);
            if (i == targetIndex)
            {
                targetPanel = panel;
                targetTranslate = translate;
                continue;
            }
            panel.Visibility = Visibility.Collapsed;
            panel.Opacity = 1;
            translate.X = 0;
        }
        if (targetPanel == null || targetTranslate == null) return;

        // Jumps to the top without animation so the new tab opens at its start.
        SettingsScrollViewer.ChangeView(null, 0, null, disableAnimation: true);

        const double durationMs = 280;
        const double opacityDurationMs = 200;
        int direction = targetIndex > from ? 1 : -1;
        // The slide distance is 22% of the viewport width, clamped to 64–100 and signed by
        // direction. For example, width 300 gives 66, width 1000 gives 220 clamped to 100, and a
        // missing viewport gives 64. Moving to a higher index enters from the right, a lower one
        // from the left.
        double endOffset = Math.Min(100, Math.Max((SettingsTabViewport?.ActualWidth ?? 0) * 0.22, 64)) * direction;

        targetPanel.Visibility = Visibility.Visible;
        // The start values are set before Begin so the first frame shows the panel transparent and
        // offset, not at rest.
        targetPanel.Opacity = 0;
        targetTranslate.X = endOffset;

        var storyboard = new Storyboard();
        var duration = new Duration(TimeSpan.FromMilliseconds(durationMs));
        var opacityDuration = new Duration(TimeSpan.FromMilliseconds(opacityDurationMs));
        var slideEase = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 };
        var opacityEase = new CubicEase { EasingMode = EasingMode.EaseOut };

        // The slide runs 280 ms with a steep exponential ease-out, while the fade finishes sooner
        // at 200 ms. TranslateTransform.X animates without the dependent-animation opt-in.
        var slide = new DoubleAnimation
        {
            To = 0,
            Duration = duration,
            EasingFunction = slideEase,
            EnableDependentAnimation = false,
        };
        Storyboard.SetTarget(slide, targetTranslate);
        Storyboard.SetTargetProperty(slide, "X");

        var fade = new DoubleAnimation
        {
            To = 1,
            Duration = opacityDuration,
            EasingFunction = opacityEase,
        };
        Storyboard.SetTarget(fade, targetPanel);
        Storyboard.SetTargetProperty(fade, "Opacity");

        storyboard.Children.Add(slide);
        storyboard.Children.Add(fade);
        _tabTransitionStoryboard = storyboard;
        // Snaps the final values and clears the field only if this storyboard is still current, so
        // a stale completion cannot overwrite a newer transition.
        storyboard.Completed += (_, _) =>
        {
            if (!ReferenceEquals(_tabTransitionStoryboard, storyboard)) return;
            targetTranslate.X = 0;
            targetPanel.Opacity = 1;
            _tabTransitionStoryboard = null;
        };
        storyboard.Begin();

        // Each tab gets its own refresh on entry, and only when it is entered.
        if (targetIndex == RemotePowerTabIndex)
            RefreshHostRemotePowerRowStatus();
        else if (targetIndex == VideoTabIndex)
        {
            // The previous _loading value is restored rather than cleared, so a switch during
            // LoadValues keeps it raised.
            bool prev = _loading;
            _loading = true;
            App.Engine.RefreshGpus();
            PopulateGpuCombos();
            _loading = prev;
        }
        else if (targetIndex == DevicesTabIndex)
        {
            RenderDeviceManagementPanel();
            // The device list is fetched remotely only when logged in, fire-and-forget, after a
            // local render.
            if (App.Engine.AccountService.IsLoggedIn)
                _ = RefreshSettingsDevicesAsync();
        }

        // Queued on the dispatcher rather than run inline, after the target panel has been made
        // visible.
        DispatcherQueue.TryEnqueue(() => Osmium.App.Helpers.PopupCornerHelper.AttachToTree(targetPanel));

        // 进入「常规」页时刷新本地日志占用
        if (targetIndex == 0)
            _ = RefreshLocalLogSizeAsync();
    }

    /// <summary>
    /// The strings must match the Tag values on the nav items, which SelectionChanged reads.
    /// Indices run 0–9 and anything else gives -1.
    /// </summary>
    private static int GetTabIndex(string tag) => tag switch
    {
        "General" => 0,
        "CaptureSecurity" => 1,
        "RemotePower" => 2,
        "Video" => 3,
        "AudioInput" => 4,
        "Network" => 5,
        "Devices" => 6,
        "Advanced" => 7,
        "Sponsor" => 8,
        "About" => 9,
        _ => -1,
    };

    /// <summary>
    /// Any index outside 0–8, including -1, falls to the About item.
    /// </summary>
    private NavigationViewItem GetNavItem(int index) => index switch
    {
        0 => NavTabGeneral,
        1 => NavTabCaptureSecurity,
        2 => NavTabRemotePower,
        3 => NavTabVideo,
        4 => NavTabAudioInput,
        5 => NavTabNetwork,
        6 => NavTabDevices,
        7 => NavTabAdvanced,
        8 => NavTabSponsor,
        _ => NavTabAbout,
    };

    /// <summary>
    /// Uses the same index order as GetTabIndex. A new tab needs entries in all three tables and in
    /// TabCount; an out-of-range index again resolves to About.
    /// </summary>
    private (StackPanel panel, TranslateTransform translate) GetTabParts(int index) => index switch
    {
        0 => (PanelGeneral, PanelGeneralTranslate),
        1 => (PanelCaptureSecurity, PanelCaptureSecurityTranslate),
        2 => (PanelRemotePower, PanelRemotePowerTranslate),
        3 => (PanelVideo, PanelVideoTranslate),
        4 => (PanelAudioInput, PanelAudioInputTranslate),
        5 => (PanelNetwork, PanelNetworkTranslate),
        6 => (PanelDevices, PanelDevicesTranslate),
        7 => (PanelAdvanced, PanelAdvancedTranslate),
        8 => (PanelSponsor, PanelSponsorTranslate),
        _ => (PanelAbout, PanelAboutTranslate),
    };

    #region 加载 / 采集

    /// <summary>
    /// Copies every value from SettingsService.Settings and Identity into the controls, then runs
    /// the status refreshes and loads the advanced values.
    /// </summary>
    private void LoadValues()
    {
        var prev = _loading;
        _loading = true;
        var s = App.Engine.SettingsService.Settings;
        var id = App.Engine.SettingsService.Identity;

        // 显示器列表
        HostDisplayCombo.Items.Clear();
        // The display list is rebuilt on every load, tagged with each display's Index. When no
        // displays exist, a single default entry tagged 0 is added so the combo is never empty.
        var monitorNames = Osmium.App.Helpers.DisplayHelper.GetFriendlyMonitorNamesByGdiDevice();
        foreach (var d in App.Engine.Displays)
        {
            HostDisplayCombo.Items.Add(new ComboBoxItem
            {
                Content = Osmium.App.Helpers.DisplayHelper.FormatDisplayOption(d, monitorNames),
                Tag = d.Index,
            });
        }
        if (HostDisplayCombo.Items.Count == 0)
            HostDisplayCombo.Items.Add(new ComboBoxItem { Content = LocalizationService.GetString("Host_DefaultDisplay"), Tag = 0 });

        SelectByTag(HostDisplayCombo, s.HostDisplayIndex.ToString());
        // Tags are built as strings; resolution uses the "WIDTHxHEIGHT" form, for example
        // "1920x1080".
        SelectByTag(HostMaxResCombo, $"{s.HostMaxWidth}x{s.HostMaxHeight}");
        HostLimitVideoRatesSwitch.IsOn = s.HostLimitVideoRates;
        HostVideoRateLimits.Visibility = s.HostLimitVideoRates ? Visibility.Visible : Visibility.Collapsed;
        // The frame rate is capped at 240 before lookup, so 300 selects "240". Bitrate is clamped
        // to 2000–500000 kbps and shown in Mbps, so 20000 reads "20 Mbps".
        SelectByTag(HostMaxFpsCombo, Math.Min(s.HostMaxFps, 240).ToString());
        HostBitrateSlider.Value = Math.Clamp(s.HostMaxBitrateKbps, 2000, 500000);
        HostBitrateLabel.Text = $"{HostBitrateSlider.Value / 1000:F0} Mbps";
        SelectByTag(HostCodecCombo, ((int)s.HostCodec).ToString());
        SelectByTag(HostEncoderModeCombo, ((int)s.HostEncoderMode).ToString());

        DeviceAliasBox.Text = id.DeviceName;
        SelectByTag(CodePolicyCombo, ((int)id.RefreshPolicy).ToString());
        UseFixedCodeSwitch.IsOn = id.UseFixedAccessCode;
        FixedCodeBox.Password = id.FixedAccessCode;
        bool hostStreaming = App.Engine.Coordinator.IsHostStreaming;
        // Matches the lock rule in ApplyHostSecurityLockState but reads the stored identity flag
        // instead of the switch.
        FixedCodeBox.IsEnabled = !hostStreaming && id.UseFixedAccessCode;
        FixedCodeBox.AllowReveal = !hostStreaming;
        HostCaptureAudioSwitch.IsOn = s.HostCaptureAudio;
        HostAllowInputSwitch.IsOn = s.HostAllowInputControl;
        HostCaptureCursorSwitch.IsOn = s.HostCaptureCursor;
        HostAllowPrivacyScreenSwitch.IsOn = s.HostAllowPrivacyScreen;
        // The privacy screen switch is editable only when input control is allowed and the host is
        // not streaming.
        HostAllowPrivacyScreenSwitch.IsEnabled = !hostStreaming && s.HostAllowInputControl;
        RefreshPrivacyWallpaperButtons();
        HostAllowDriverMgmtSwitch.IsOn = s.HostAllowRemoteDriverMgmt;
        HostRequireDriverConfirmSwitch.IsOn = s.HostRequireDriverConfirm;
        HostRequireDriverConfirmSwitch.IsEnabled = !hostStreaming && s.HostAllowRemoteDriverMgmt;
        HostAllowFileTransferSwitch.IsOn = s.HostAllowFileTransfer;
        HostAllowQuickLaunchSwitch.IsOn = s.HostAllowQuickLaunch;
        HostAllowRemotePowerSwitch.IsOn = s.HostAllowRemotePower;
        HostNotifyOnConnectSwitch.IsOn = s.HostNotifyOnConnect;
        HostFlashTaskbarOnConnectSwitch.IsOn = s.HostFlashTaskbarOnConnect;
        HostPopupWindowOnConnectSwitch.IsOn = s.HostPopupWindowOnConnect;
        // Shown on only when both popup-on-connect and the only-other-accounts flag are set.
        HostPopupWindowOnlyNonSameAccountSwitch.IsOn = s.HostPopupWindowOnConnect && s.HostPopupWindowOnlyNonSameAccount;
        HostLockWindowDuringRemoteSwitch.IsOn = s.HostLockWindowDuringRemote;
        RefreshHostSystemServiceRowStatus();
        RefreshHostDriverRowStatus();
        RefreshHostRemotePowerRowStatus();

        SignalingServerBox.Text = s.SignalingServerOverride;
        StunPortBox.Value = s.StunPortOverride;
        // Packet size is clamped to 512–1460, so 9000 shows 1460.
        PacketSizeBox.Value = Math.Clamp(s.PacketSize, 512, 1460);
        BypassProxySwitch.IsOn = s.BypassLocalProxy;
        RelayOnlySwitch.IsOn = s.RelayOnly;
        ConservativeNatPunchSwitch.IsOn = s.ConservativeNatPunch;
        EnableEncryptionSwitch.IsOn = s.EnableEncryption;

        PopulateResolutionCombo(s.TargetWidth, s.TargetHeight);

        // -1/-2 为特殊帧率值，保持不变；其余值规范化。
        if (s.Fps != -1 && s.Fps != -2)
            s.Fps = OsmiumSettings.ResolveStreamFps(s.Fps);

        PopulateFpsCombo(s.Fps);
        UnlockBitrateSwitch.IsOn = s.UnlockBitrate;
        AutoAdjustBitrateSwitch.IsOn = s.AutoAdjustBitrate;
        // Called after the unlock and auto-adjust switches have taken their stored values.
        UpdateBitrateSliderBoundsAndValue();

        SelectByTag(WindowModeCombo, ((int)s.WindowMode).ToString());
        SelectByTag(ClientCodecCombo, ((int)s.VideoCodec).ToString());
        SelectByTag(ClientDecoderCombo, ((int)s.VideoDecoderMode).ToString());
        App.Engine.RefreshGpus();
        PopulateGpuCombos();
        SelectByTag(AudioChannelsCombo, ((int)s.AudioChannels).ToString());
        SelectByTag(CaptureSysKeysCombo, ((int)s.CaptureSysKeys).ToString());
        SelectByTag(LanguageCombo, s.Language);
        SelectByTag(ThemeCombo, ((int)s.UiTheme).ToString());
        SelectByTag(UiDisplayModeCombo, ((int)s.UiDisplayMode).ToString());

        VsyncSwitch.IsOn = s.EnableVsync;
        FramePacingSwitch.IsOn = s.EnableFramePacing;
        // Frame pacing is editable only when vsync is on.
        FramePacingSwitch.IsEnabled = s.EnableVsync;
        EnableHdrSwitch.IsOn = s.EnableHdr;
        EnableYuv444Switch.IsOn = s.EnableYuv444;
        PerfOverlaySwitch.IsOn = s.ShowPerformanceOverlay;
        ConnWarningsSwitch.IsOn = s.ShowConnectionWarnings;
        ConfWarningsSwitch.IsOn = s.ShowConfigurationWarnings;
        MuteHostSpeakersSwitch.IsOn = s.MuteHostSpeakers;
        MuteOnFocusLossSwitch.IsOn = s.MuteOnFocusLoss;
        AbsMouseSwitch.IsOn = s.AbsoluteMouseMode;
        AbsTouchSwitch.IsOn = s.AbsoluteTouchMode;
        SwapMouseSwitch.IsOn = s.SwapMouseButtons;
        ReverseScrollSwitch.IsOn = s.ReverseScrollDirection;
        MultiControllerSwitch.IsOn = s.MultiController;
        SwapFaceButtonsSwitch.IsOn = s.SwapFaceButtons;
        GamepadMouseSwitch.IsOn = s.GamepadMouse;
        BackgroundGamepadSwitch.IsOn = s.BackgroundGamepad;
        KeepAwakeSwitch.IsOn = s.KeepAwake;
        CloseToTraySwitch.IsOn = s.CloseToTray;
        HideToTrayOnMinimizeSwitch.IsOn = s.HideToTrayOnMinimize;
        SharedClipboardDefaultSwitch.IsOn = s.EnableSharedClipboard;
        SharedClipboardImagesSwitch.IsOn = s.SharedClipboardSyncImages;
        // Sizes are clamped before lookup: clipboard to 2–32 MB, file transfer to 64–2048 MB. For
        // example, 100 selects "32" for the clipboard.
        SelectByTag(SharedClipboardMaxSizeCombo, Math.Clamp(s.SharedClipboardMaxSizeMb, 2, 32).ToString());
        FileTransferDefaultSwitch.IsOn = s.EnableFileTransfer;
        SelectByTag(FileTransferDirectionCombo, ((int)s.FileTransferDirection).ToString());
        SelectByTag(FileTransferMaxSizeCombo, Math.Clamp(s.FileTransferMaxSizeMb, 64, 2048).ToString());
        RemoteChatSwitch.IsOn = s.EnableRemoteChat;
        ShowSidebarDevicesSwitch.IsOn = s.ShowSameAccountDevicesInSidebar;
        ShowLocalDeviceSwitch.IsOn = s.ShowLocalDeviceInSidebar;
        // Both startup switches are read from the current system state through StartupHelper, not
        // from settings.
        LaunchOnStartupSwitch.IsOn = Osmium.App.Helpers.StartupHelper.IsAutoStartEnabled();
        ServiceAutoStartSwitch.IsOn = Osmium.App.Helpers.StartupHelper.IsServiceAutoStartEnabled();
        UpdateServiceAutoStartRowVisibility();
        _ = RefreshLocalLogSizeAsync();
        RenderDeviceManagementPanel();

        AboutVersionText.Text = "Version " + AppVersionInfo.Current;
        AboutBuildText.Text = AppVersionInfo.BuildIdentifier;
        LoadAdvancedValues();

        // Restores the caller's _loading value instead of forcing false, keeping nested loads
        // consistent.
        _loading = prev;
    }

    #endregion
}
