/*
 * Drives the page for one same-account peer device: a wallpaper hero card, a status pill, a banner
 * for active sessions, and a dock and menus holding connect, view-only, extended display, power,
 * disconnect and blacklist actions. Navigation supplies the target id, and Loaded subscribes to
 * account, wallpaper and coordinator events, each of which is marshalled to the dispatcher. Most
 * of them end in RefreshPeerDeviceState, which re-reads the device and rewrites every control,
 * then calls the power, overlay, cooldown and wallpaper updaters. The connect and invite flows
 * race the coordinator task against a progress ContentDialog, sharing the _isConnecting gate.
 * Unloaded detaches the handlers and stops both timers.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Network;

namespace Osmium.App.Views
{
    public sealed partial class PeerDevicePage : Page
    {
        /// <summary>
        /// Normalized id of the device shown; it stays empty until OnNavigatedTo gets a non-blank
        /// string parameter, and every device lookup, event filter and coordinator call on this
        /// page uses it.
        /// </summary>
        private string _targetDeviceId = string.Empty;
        /// <summary>
        /// True while a connect or extended-display invite is in flight; both flows return early
        /// when it is set, so only one progress dialog exists at a time, and the dock and menu
        /// refreshers disable their start buttons while it holds.
        /// </summary>
        private bool _isConnecting;
        /// <summary>
        /// Set for the duration of a remote power dialog; ExecuteRemotePowerActionAsync refuses
        /// re-entry while it is true and UpdateDockPowerState disables all power buttons.
        /// </summary>
        private bool _isPowerBusy;
        /// <summary>
        /// Request counter for wallpaper loads; each UpdateWallpaperAsync call takes the next
        /// number and drops its result if a newer call started during its await.
        /// </summary>
        private int _wallpaperVersion;
        /// <summary>
        /// The applied fields record the inputs of the wallpaper now shown; they start null, so the
        /// first comparison in UpdateWallpaperAsync never matches and a load always happens.
        /// </summary>
        private bool? _appliedWallpaperDark;
        private bool? _appliedWallpaperOffline;
        private bool? _appliedWallpaperBlurred;   // 0.14.10 新增：appliedVersion key 多这一维
        /// <summary>
        /// Cleared in OnNavigatedTo when the target changes, which forces the next
        /// UpdateWallpaperAsync to reload even if theme and online state are unchanged.
        /// </summary>
        private string? _appliedWallpaperIdentity;
        /// <summary>
        /// Intended overlay state, kept apart from Visibility because a fading-out overlay stays
        /// Visible until its storyboard completes.
        /// </summary>
        private bool _isControllingOverlayVisible;
        /// <summary>
        /// Each storyboard field holds the animation currently running; Completed handlers compare
        /// against it and do nothing if a newer animation has replaced them.
        /// </summary>
        private Storyboard? _wallpaperFadeStoryboard;
        private Storyboard? _overlayFadeStoryboard;
        /// <summary>
        /// Ticks once per second while the device is being controlled, refreshing the elapsed-time
        /// text.
        /// </summary>
        private readonly DispatcherTimer _durationTimer = new();
        /// <summary>
        /// Polls the connect cooldown every 200 ms so the seconds countdown on the connect label
        /// stays current; UpdateDockCooldownState starts and stops it.
        /// </summary>
        private readonly DispatcherTimer _cooldownTimer = new();
        private readonly HeroCardShadowController _heroShadow = new();

        // 连接阶段进度接收器 + 视频就绪接收器：由全局会话协调器的事件转发到正在展示的连接对话框。
        private Action<string>? _activeStageSink;
        /// <summary>
        /// Both sinks are non-null only while StartSameAccountConnectAsync has its dialog open; its
        /// finally block clears them, so coordinator events arriving outside that window are
        /// dropped.
        /// </summary>
        private Action? _activeStreamStartedSink;

        /// <summary>
        /// Wires timers and page-level events only; engine subscriptions live in Loaded and
        /// Unloaded so they follow the page's time in the visual tree.
        /// </summary>
        public PeerDevicePage()
        {
            InitializeComponent();

            _durationTimer.Interval = TimeSpan.FromSeconds(1);
            _durationTimer.Tick += (_, _) => UpdateControllingDuration();
            _cooldownTimer.Interval = TimeSpan.FromMilliseconds(200);
            _cooldownTimer.Tick += (_, _) => UpdateDockCooldownState();
            Loaded += PeerDevicePage_Loaded;
            Unloaded += PeerDevicePage_Unloaded;
            // 主题切换时重算壁纸变体与卡片阴影。
            ActualThemeChanged += (_, _) =>
            {
                // Theme is part of the wallpaper key, so a theme switch makes UpdateWallpaperAsync
                // fetch the other variant; the shadow is refreshed with the clip because its
                // colour depends on the theme.
                _ = UpdateWallpaperAsync();
                UpdateHeroRoundedClip();
            };
            // Enqueued onto the page's dispatcher so control text is touched on the UI thread;
            // refresh follows localization because it sets labels that ApplyLocalization does not.
            LocalizationService.LanguageChanged += () => DispatcherQueue.TryEnqueue(() =>
            {
                ApplyLocalization();
                RefreshPeerDeviceState();
            });
            PopupCornerHelper.AttachMenuFlyout(PeerHeaderFlyout, PeerStatePill);
            PopupCornerHelper.AttachMenuFlyout(DockMoreFlyout, HeroCardClipGrid);
        }

        /// <summary>
        /// Only a non-blank string parameter retargets the page; any other parameter keeps the
        /// previous id. Ids are compared case-insensitively after normalization, and the visible
        /// state is rebuilt later in Loaded, not here.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is string id && !string.IsNullOrWhiteSpace(id))
            {
                var normalized = DeviceIdentity.NormalizeDeviceId(id);
                if (!string.Equals(_targetDeviceId, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    _targetDeviceId = normalized;
                    _appliedWallpaperIdentity = null;
                }
            }
        }

        /// <summary>
        /// Each engine handler is removed before being added, so a repeated Loaded without an
        /// Unloaded in between does not attach the same handler twice.
        /// </summary>
        private void PeerDevicePage_Loaded(object sender, RoutedEventArgs e)
        {
            App.Engine.AccountService.SameAccountDevicesChanged -= OnDevicesChanged;
            App.Engine.AccountService.SameAccountDevicesChanged += OnDevicesChanged;
            App.Engine.DeviceWallpapers.WallpaperChanged -= OnDeviceWallpaperChanged;
            App.Engine.DeviceWallpapers.WallpaperChanged += OnDeviceWallpaperChanged;
            App.Engine.Coordinator.ConnectCooldownChanged -= OnCooldownChanged;
            App.Engine.Coordinator.ConnectCooldownChanged += OnCooldownChanged;
            App.Engine.Coordinator.ClientStageUpdated += OnClientStageUpdated;
            App.Engine.Coordinator.ClientStreamStarted += OnClientStreamStarted;
            App.Engine.Coordinator.HostSessionStarted -= OnHostSessionStarted;
            App.Engine.Coordinator.HostSessionStarted += OnHostSessionStarted;
            App.Engine.Coordinator.HostSessionEnded -= OnHostSessionEnded;
            App.Engine.Coordinator.HostSessionEnded += OnHostSessionEnded;
            // 螢幕擴充顯示器：連線/離線狀態變更時 re-render
            App.Engine.Coordinator.ExtendedDisplaysChanged -= OnExtendedDisplaysChanged;
            App.Engine.Coordinator.ExtendedDisplaysChanged += OnExtendedDisplaysChanged;
            // ApplyLocalization runs before RefreshPeerDeviceState so the refresh, which sets
            // dynamic labels such as the extended-display action text, has the last word.
            UpdateHeroRoundedClip();
            ApplyLocalization();
            RefreshPeerDeviceState();
        }

        /// <summary>
        /// Mirrors every subscription made in Loaded; the timers are stopped as well, otherwise
        /// their ticks would keep reading engine state for a page that is no longer shown.
        /// </summary>
        private void PeerDevicePage_Unloaded(object? sender, RoutedEventArgs e)
        {
            App.Engine.AccountService.SameAccountDevicesChanged -= OnDevicesChanged;
            App.Engine.DeviceWallpapers.WallpaperChanged -= OnDeviceWallpaperChanged;
            App.Engine.Coordinator.ConnectCooldownChanged -= OnCooldownChanged;
            App.Engine.Coordinator.ClientStageUpdated -= OnClientStageUpdated;
            App.Engine.Coordinator.ClientStreamStarted -= OnClientStreamStarted;
            App.Engine.Coordinator.HostSessionStarted -= OnHostSessionStarted;
            App.Engine.Coordinator.HostSessionEnded -= OnHostSessionEnded;
            App.Engine.Coordinator.ExtendedDisplaysChanged -= OnExtendedDisplaysChanged;
            _durationTimer.Stop();
            _cooldownTimer.Stop();
        }

        // ==================== 壁纸 / 遮罩动画 ====================

        private async Task UpdateWallpaperAsync()
        {
            // The named image elements come from the XAML; without both layers there is nothing to
            // update.
            if (HeroWallpaperImage == null || HeroWallpaperBackImage == null)
                return;

            // Inputs of the variant: dark follows ActualTheme, offline is true when the device is
            // unknown or not online, blurred is true only for a known device being controlled.
            // Example: an unknown id gives offline=true, blurred=false.
            var dev = App.Engine.AccountService.FindPeerDevice(_targetDeviceId);
            bool isDark = ActualTheme == ElementTheme.Dark;
            bool isOffline = dev == null || !dev.IsOnline;
            bool isBlurred = dev != null && dev.IsBeingControlled;
            string wallpaperPath = App.Engine.DeviceWallpapers.GetWallpaperPath(_targetDeviceId);
            string wallpaperIdentity = WallpaperHelper.GetWallpaperIdentityKey(wallpaperPath);

            // 主题、在线、磨砂状态与壁纸标识均未变且已有图像时，跳过重新绑定 Source。
            if (_appliedWallpaperDark == isDark
                && _appliedWallpaperOffline == isOffline
                && _appliedWallpaperBlurred == isBlurred
                && string.Equals(_appliedWallpaperIdentity, wallpaperIdentity, StringComparison.Ordinal)
                && HeroWallpaperImage.Source != null)
            {
                return;
            }

            // Example: call A takes version 3 and awaits; call B takes 4; when A resumes, 3 != 4
            // and its older variant is discarded instead of overwriting B's.
            int version = ++_wallpaperVersion;
            const int wallpaperPixelWidth = 1280;
            var wallpaper = await WallpaperHelper.GetHeroWallpaperVariantAsync(
                isDark, isOffline, isBlurred, true, wallpaperPixelWidth, wallpaperPath);
            // A null variant leaves the applied fields untouched, so the next call tries the load
            // again instead of skipping.
            if (version != _wallpaperVersion || wallpaper == null)
                return;

            // The key is recorded only after a variant actually reaches the screen.
            _appliedWallpaperDark = isDark;
            _appliedWallpaperOffline = isOffline;
            _appliedWallpaperBlurred = isBlurred;
            _appliedWallpaperIdentity = wallpaperIdentity;
            ApplyHeroWallpaperWithTransition(wallpaper);
        }

        /// <summary>0.14.11 修复：把英雄区壁纸的“附加过渡”包装成单一入口。
        ///
        /// 第一次呈现（首屏）需要 380ms 淡入；切换背景（日间/夜间/离线三态）需 420ms 原地淡处理。
        /// 两条动画共用同一对双层 Image（HeroWallpaperImage/HeroWallpaperBackImage）和同一个
        /// _wallpaperFadeStoryboard。</summary>
        private void ApplyHeroWallpaperWithTransition(ImageSource targetSource)
        {
            if (HeroWallpaperImage == null || HeroWallpaperBackImage == null) return;

            // 第一次呈现（首屏）→ 淡入动画。
            if (HeroWallpaperImage.Source == null)
            {
                // Any running fade is stopped and the back layer emptied, so the fade-in reveals
                // nothing underneath the new image.
                _wallpaperFadeStoryboard?.Stop();
                HeroWallpaperBackImage.Source = null;
                HeroWallpaperBackImage.Opacity = 0;
                HeroWallpaperImage.Opacity = 0;
                HeroWallpaperImage.Source = targetSource;

                // 第一次呈现（首屏）使用淡入动画，避免页面刚打开时硬切。
                var firstFade = new Storyboard();
                var fadeAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = new Duration(TimeSpan.FromMilliseconds(380)),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(fadeAnimation, HeroWallpaperImage);
                Storyboard.SetTargetProperty(fadeAnimation, "Opacity");
                firstFade.Children.Add(fadeAnimation);
                _wallpaperFadeStoryboard = firstFade;
                // On completion both layers hold the new image at full opacity, so a later
                // crossfade starts from a back layer that already matches the front.
                firstFade.Completed += (_, _) =>
                {
                    if (!ReferenceEquals(_wallpaperFadeStoryboard, firstFade)) return;
                    HeroWallpaperBackImage.Source = targetSource;
                    HeroWallpaperBackImage.Opacity = 1;
                    HeroWallpaperImage.Opacity = 1;
                    _wallpaperFadeStoryboard = null;
                };
                firstFade.Begin();
                return;
            }

            // The same source object needs no transition. Past this check, the back layer copies
            // the front image only when no fade is running or the running fade is at least 0.45
            // opaque; below that the older back image is the more visible one and is kept.
            // Example: a fade stopped at 0.3 leaves the back picture unchanged.
            if (ReferenceEquals(HeroWallpaperImage.Source, targetSource)) return;

            // 非首屏场景：日间/夜间/离线三态（含磨砂背景）切换使用 420ms 原地淡处理 —
            // 底层保留老图，新图从 0 淡到 1，避免老背景先被清空导致黑底闪动。
            if (_wallpaperFadeStoryboard == null || HeroWallpaperImage.Opacity >= 0.45)
                HeroWallpaperBackImage.Source = HeroWallpaperImage.Source;
            HeroWallpaperBackImage.Opacity = 1;
            // The opacity test above runs before Stop, while the animated value is still in
            // effect; the front layer is then reset to 0 so the new fade begins from transparent.
            _wallpaperFadeStoryboard?.Stop();
            HeroWallpaperImage.Opacity = 0;
            HeroWallpaperImage.Source = targetSource;

            var storyboard = new Storyboard();
            // 新图淡入
            var newLayerOpacity = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(420)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(newLayerOpacity, HeroWallpaperImage);
            Storyboard.SetTargetProperty(newLayerOpacity, "Opacity");
            storyboard.Children.Add(newLayerOpacity);
            _wallpaperFadeStoryboard = storyboard;
            storyboard.Completed += (_, _) =>
            {
                // A superseded storyboard's completion returns here, leaving the newer crossfade
                // in control of both layers.
                if (!ReferenceEquals(_wallpaperFadeStoryboard, storyboard)) return;
                // 动画完成后把两层都钉到新图、不透明度 1，消除末端残影。
                HeroWallpaperBackImage.Source = targetSource;
                HeroWallpaperBackImage.Opacity = 1;
                HeroWallpaperImage.Opacity = 1;
                _wallpaperFadeStoryboard = null;
            };
            storyboard.Begin();
        }

        /// <summary>
        /// The two handlers differ only in the viewOnly flag: false for interactive control, true
        /// for view-only.
        /// </summary>
        private void ConnectInteractive_Click(object? sender, RoutedEventArgs e)
        {
            _ = StartSameAccountConnectAsync(false);
        }

        private void ConnectViewOnly_Click(object? sender, RoutedEventArgs e)
        {
            _ = StartSameAccountConnectAsync(true);
        }

        /// <summary>
        /// Guarded by the connecting flag, host streaming and the coordinator cooldown; a blocked
        /// click only refreshes the dock so its disabled state and countdown reflect why. Otherwise
        /// the coordinator task races a progress dialog, and the flags below decide who closed the
        /// dialog and whether an error is shown.
        /// </summary>
        private async Task StartSameAccountConnectAsync(bool viewOnly)
        {
            if (_isConnecting || App.Engine.Coordinator.IsHostStreaming || App.Engine.Coordinator.RemainingConnectCooldownMs > 0)
            {
                UpdateDockCooldownState();
                return;
            }

            _isConnecting = true;
            UpdateDockCooldownState();
            // Cancelled from the dialog's Closing handler when the user dismisses it, which also
            // cancels the connect task; the using declaration disposes it when the method ends.
            using var cts = new System.Threading.CancellationTokenSource();
            bool closedForStream = false;   // 视频显示 → 程序化关闭连接对话框
            bool switchedToError = false;   // 对话框已转为错误提示
            // 取消即真断：用户取消会取消连接任务；失败时在对话框内展示原因。
            try
            {
                var connectTask = App.Engine.Coordinator.ConnectToSameAccountDeviceAsync(_targetDeviceId, viewOnly, cts.Token);
                // A task already finished at this point skips the progress dialog; only a failure
                // is reported, through a standalone error dialog.
                if (connectTask.IsCompleted)
                {
                    var (syncOk, syncMsg) = await connectTask;
                    if (!syncOk) { await ShowErrorDialogAsync(syncMsg); }
                    return;
                }

                // Two-column status row: the ring in an auto column, the stage text filling the
                // rest and wrapping within 300 to 420 pixels.
                var progressRing = new ProgressRing { IsActive = true, Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
                var stageText = new TextBlock
                {
                    Text = LocalizationService.GetString("Assist_Connecting"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var statusRow = new Grid
                {
                    ColumnSpacing = 12,
                    MinWidth = 300,
                    MaxWidth = 420,
                    ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }
                };
                Grid.SetColumn(progressRing, 0); Grid.SetColumn(stageText, 1);
                statusRow.Children.Add(progressRing);
                statusRow.Children.Add(stageText);
                var dlg = new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    RequestedTheme = ActualTheme,
                    Title = LocalizationService.GetString("Assist_ConnectingTitle"),
                    Content = statusRow,
                    CloseButtonText = LocalizationService.GetString("Assist_CancelBtn"),
                    DefaultButton = ContentDialogButton.Close
                };
                bool userCanceled = false;
                // Stage text is ignored once the dialog has turned into an error or been closed
                // for the stream, so a late stage string cannot overwrite the error message.
                _activeStageSink = s => { if (!switchedToError && !closedForStream) stageText.Text = s; };
                // 视频开始显示 → 立即关闭对话框。
                _activeStreamStartedSink = () => { if (!closedForStream && !switchedToError) { closedForStream = true; dlg.Hide(); } };
                // Any close not caused by the code itself counts as a user cancel and cancels the
                // connect token; the stream sink and the error path set their flags before
                // closing, so they bypass this.
                dlg.Closing += (_, _) => { if (!closedForStream && !switchedToError) { userCanceled = true; cts.Cancel(); } };
                // AsTask turns the dialog into a Task so it can be raced against the connect task.
                var dialogTask = dlg.ShowAsync().AsTask();
                // The branch depends on which finishes first: the connect task, or the dialog
                // closing by user cancel or stream-start hide.
                if (await Task.WhenAny(connectTask, dialogTask) == connectTask)
                {
                    var (ok, msg) = await connectTask;
                    // Failure with no cancel and no stream-start turns the open dialog into an
                    // error box in place; success, cancel, or a dialog already hidden for the
                    // stream take the else branch.
                    if (!ok && !userCanceled && !closedForStream)
                    {
                        // 连接失败 → 对话框转为错误提示，等待用户手动关闭。
                        switchedToError = true;
                        // Collapsing the ring and zeroing the spacing lets the error text start at
                        // the row's left edge.
                        progressRing.IsActive = false;
                        progressRing.Visibility = Visibility.Collapsed;
                        statusRow.ColumnSpacing = 0;
                        dlg.Title = LocalizationService.GetString("Assist_ErrorTitle");
                        stageText.Text = msg;
                        dlg.CloseButtonText = LocalizationService.GetString("Assist_OkBtn");
                        // Waits until the user closes the error box; Closing does not cancel here
                        // because switchedToError is already set.
                        await dialogTask;
                    }
                    else
                    {
                        // 成功（含视频已显示）或已取消：程序化关闭对话框。
                        closedForStream = true;
                        // closedForStream is set just before Hide so the Closing handler does not
                        // mistake this close for a user cancel.
                        dlg.Hide();
                        await dialogTask;
                    }
                    return;
                }

                // 对话框先关闭（用户取消）→ 等待连接任务结束。
                await dialogTask;
                // Reached when the dialog closed first; the connect task is awaited to completion.
                // An error is shown only if the user did not cancel, so a failure after a
                // stream-start hide is still reported.
                var (ok2, msg2) = await connectTask;
                if (!ok2 && !userCanceled) await ShowErrorDialogAsync(msg2);
            }
            catch (Exception ex)
            {
                // Any exception from the connect task or the dialogs ends up here and is shown as
                // its message text.
                await ShowErrorDialogAsync(ex.Message);
            }
            finally
            {
                // Runs on every exit: clears the sinks so coordinator events stop targeting this
                // dialog, releases the gate, and re-evaluates the dock buttons.
                _activeStageSink = null;
                _activeStreamStartedSink = null;
                _isConnecting = false;
                UpdateDockCooldownState();
            }
        }

        /// <summary>
        /// An active extended-display session on this device takes precedence: only it is hung up
        /// and the page is refreshed locally. Otherwise the remote session is forcibly ended and
        /// the device list re-fetched.
        /// </summary>
        private async void DisconnectPeerSession_Click(object? sender, RoutedEventArgs e)
        {
            // 这台设备有在进行中的「螢幕擴充顯示器」连线时，断开按钮改挂断擴充显示器会话，
            // 不退出远控连线。
            if (App.Engine.Coordinator.IsDeviceExtendedDisplayActive(_targetDeviceId))
            {
                App.Engine.Coordinator.DisconnectExtendedDisplayByDevice(_targetDeviceId, true);
                RefreshPeerDeviceState();
                return;
            }
            await App.Engine.Coordinator.ForceDisconnectAccountDeviceAsync(_targetDeviceId);
            await App.Engine.AccountService.RefreshDevicesAsync();
        }

        private void ToggleExtendedDisplay_Click(object? sender, RoutedEventArgs e)
        {
            _ = ToggleExtendedDisplayAsync();
        }

        /// <summary>
        /// Shares _isConnecting with the connect flow, so an invite and a connect cannot overlap.
        /// An active session is hung up at once; otherwise an invite is sent behind a cancellable
        /// progress dialog.
        /// </summary>
        private async Task ToggleExtendedDisplayAsync()
        {
            if (_isConnecting || this.XamlRoot == null) return;

            if (App.Engine.Coordinator.IsDeviceExtendedDisplayActive(_targetDeviceId))
            {
                App.Engine.Coordinator.DisconnectExtendedDisplayByDevice(_targetDeviceId, true);
                RefreshPeerDeviceState();
                return;
            }

            var dev = App.Engine.AccountService.FindPeerDevice(_targetDeviceId);
            // Invites are sent only to online devices that are not computers, or that run macOS.
            if (dev == null || !dev.IsOnline
                || (dev.IsComputerDevice && (string.IsNullOrWhiteSpace(dev.OsVersion)
                    || !dev.OsVersion.Contains("mac", StringComparison.OrdinalIgnoreCase)))) return;

            // A full refresh is used rather than the cooldown update because extCanStart in
            // RefreshPeerDeviceState reads _isConnecting.
            _isConnecting = true;
            RefreshPeerDeviceState();
            using var cts = new System.Threading.CancellationTokenSource();
            // 用户点取消时通过 cts.Cancel() 取消邀请等待。
            bool userCancelled = false;
            // 程序化关闭确认框时设此标志，与用户点取消区分开。
            bool closedProgrammatically = false;
            try
            {
                var inviteTask = App.Engine.Coordinator.InviteDeviceAsExtendedDisplayAsync(_targetDeviceId, cts.Token);

                var progressRing = new ProgressRing { IsActive = true, Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
                var inviteText = new TextBlock
                {
                    Text = LocalizationService.Format("ExtDisplay_InvitingMsgFmt", dev.DeviceName),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var statusRow = new Grid
                {
                    ColumnSpacing = 12,
                    MinWidth = 300,
                    MaxWidth = 420,
                    ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }
                };
                Grid.SetColumn(progressRing, 0); Grid.SetColumn(inviteText, 1);
                statusRow.Children.Add(progressRing);
                statusRow.Children.Add(inviteText);

                var dlg = new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    RequestedTheme = ActualTheme,
                    Title = LocalizationService.GetString("ExtDisplay_InvitingTitle"),
                    Content = statusRow,
                    CloseButtonText = LocalizationService.GetString("Assist_CancelBtn"),
                    DefaultButton = ContentDialogButton.Close
                };
                // A close started by the code sets closedProgrammatically first; any other close
                // is treated as the user cancelling and cancels the invite token.
                dlg.Closing += (_, _) =>
                {
                    // 程序化关闭（邀请成功/失败）时不置 userCancelled。
                    if (!closedProgrammatically)
                    {
                        userCancelled = true;
                        cts.Cancel();
                    }
                };
                var dialogTask = dlg.ShowAsync().AsTask();

                // When the invite finishes first, the progress dialog is hidden and awaited before
                // any error dialog appears, because WinUI allows only one open ContentDialog at a
                // time.
                if (await Task.WhenAny(inviteTask, dialogTask) == inviteTask)
                {
                    var (ok, code, fallbackMsg) = await inviteTask;
                    closedProgrammatically = true;
                    dlg.Hide();
                    await dialogTask;
                    if (!ok && !userCancelled)
                    {
                        await ShowErrorDialogAsync(FormatExtendedDisplayError(code, fallbackMsg));
                    }
                    return;
                }

                await dialogTask;
                // The dialog closed first, so the invite is awaited until it ends; errors are
                // suppressed when the user was the one who cancelled.
                var (ok2, code2, fallbackMsg2) = await inviteTask;
                if (!ok2 && !userCancelled)
                {
                    await ShowErrorDialogAsync(FormatExtendedDisplayError(code2, fallbackMsg2));
                }
            }
            catch (Exception ex)
            {
                await ShowErrorDialogAsync(ex.Message);
            }
            finally
            {
                // Releases the gate and refreshes so the extended-display buttons re-enable and
                // show the new session state.
                _isConnecting = false;
                RefreshPeerDeviceState();
            }
        }

        /// <summary>统一把螢幕擴充顯示器邀请失败的稳定错误码格式化成 i18n 消息。</summary>
        internal static string FormatExtendedDisplayError(string code, string fallback)
        {
            return code switch
            {
                "DECLINED" or "USER_DECLINED" => LocalizationService.GetString("ExtDisplay_ErrDeclined"),
                "TIMEOUT" => LocalizationService.GetString("ExtDisplay_ErrTimeout"),
                "DEVICE_OFFLINE" => LocalizationService.GetString("ExtDisplay_ErrOffline"),
                "DRIVER_UNAVAILABLE" or "VIRTUAL_DISPLAY_DRIVER_UNAVAILABLE" => LocalizationService.GetString("ExtDisplay_ErrDriver"),
                "LIMIT_REACHED" or "HOST_BUSY" => LocalizationService.GetString("ExtDisplay_ErrLimit"),
                "FORBIDDEN" or "ACCOUNT_AUTH_REQUIRED" or "SAME_ACCOUNT_REQUIRED" => LocalizationService.GetString("ExtDisplay_ErrAccount"),
                _ => string.IsNullOrWhiteSpace(fallback) ? code : fallback
            };
        }

        /// <summary>
        /// A device controlled from the user's own account is never blacklisted; an unknown device
        /// still goes to the coordinator call, and the device list is re-fetched afterwards.
        /// </summary>
        private async void BlacklistController_Click(object? sender, RoutedEventArgs e)
        {
            var dev = App.Engine.AccountService.FindPeerDevice(_targetDeviceId);
            if (dev != null && IsSelfAccountController(dev)) return;  // 自控不可拉黑自己
            await App.Engine.Coordinator.BlacklistControllerOnDeviceAsync(_targetDeviceId);
            await App.Engine.AccountService.RefreshDevicesAsync();
        }

        /// <summary>
        /// Blocked while this machine is host streaming; Item1 of the result signals a completed
        /// rename, after which both this page and the main window's navigation entries are
        /// refreshed to show the new name.
        /// </summary>
        private async void RenamePeerDevice_Click(object? sender, RoutedEventArgs e)
        {
            if (this.XamlRoot == null) return;
            if (App.Engine.Coordinator.IsHostStreaming) return;
            var dev = App.Engine.AccountService.FindPeerDevice(_targetDeviceId);
            if (dev == null) return;
            var renameResult = await DeviceRenameDialogHelper.ShowAsync(this.XamlRoot, ActualTheme, dev);
            if (!renameResult.Item1) return;
            RefreshPeerDeviceState();
            App.MainWindowInstance?.SyncSameAccountPeerNavItems();
        }

        /// <summary>
        /// Copies the formatted id as displayed, not the normalized form kept in _targetDeviceId.
        /// </summary>
        private void CopyDeviceId_Click(object? sender, RoutedEventArgs e)
        {
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(DeviceIdentity.FormatDeviceId(_targetDeviceId));
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        }

        private async void RefreshDevice_Click(object? sender, RoutedEventArgs e)
        {
            await App.Engine.AccountService.RefreshDevicesAsync();
        }

        private void ManageDevices_Click(object? sender, RoutedEventArgs e)
        {
            // 跳转到设置 → 设备管理。
            App.MainWindowInstance?.NavigateToSettings("Devices");
        }

        /// <summary>
        /// Wake runs without confirmation; restart and shutdown pass requireConfirm=true.
        /// </summary>
        private void PowerWake_Click(object? sender, RoutedEventArgs e)
        {
            _ = ExecuteRemotePowerActionAsync("wake", false);
        }

        private void PowerRestart_Click(object? sender, RoutedEventArgs e)
        {
            _ = ExecuteRemotePowerActionAsync("restart", true);
        }

        private void PowerShutdown_Click(object? sender, RoutedEventArgs e)
        {
            _ = ExecuteRemotePowerActionAsync("shutdown", true);
        }

        /// <summary>
        /// Acts only on a known computer that allows remote power. The busy flag is shown in the
        /// dock before the dialog opens and cleared in finally, followed by a full refresh because
        /// the action may change the device's state.
        /// </summary>
        private async Task ExecuteRemotePowerActionAsync(string action, bool requireConfirm)
        {
            if (_isPowerBusy || this.XamlRoot == null) return;
            var dev = App.Engine.AccountService.FindPeerDevice(_targetDeviceId);
            if (dev == null || !dev.IsComputerDevice || !dev.AllowRemotePower) return;

            _isPowerBusy = true;
            UpdateDockPowerState(dev);
            try
            {
                await RemotePowerDialogHelper.ExecuteAsync(this.XamlRoot, ActualTheme, dev, action, requireConfirm);
            }
            finally
            {
                _isPowerBusy = false;
                RefreshPeerDeviceState();
            }
        }

        /// <summary>
        /// Shows nothing when the page has no XamlRoot. The message sits in a scroller capped at
        /// 260 pixels with selectable text, so long errors stay readable and can be copied.
        /// </summary>
        private async Task ShowErrorDialogAsync(string message)
        {
            if (this.XamlRoot == null) return;
            var scroll = new ScrollViewer
            {
                MaxHeight = 260,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new TextBlock
                {
                    Text = message,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    MinWidth = 300,
                    MaxWidth = 420
                }
            };
            var dlg = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Assist_ErrorTitle"),
                Content = scroll,
                CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
                DefaultButton = ContentDialogButton.Close
            };
            await dlg.ShowAsync();
        }

        /// <summary>
        /// Each engine handler only enqueues work onto the page's dispatcher, so controls are
        /// updated on the UI thread whichever thread raised the event.
        /// </summary>
        private void OnExtendedDisplaysChanged()
        {
            DispatcherQueue.TryEnqueue(() => RefreshPeerDeviceState());
        }

        private void OnDevicesChanged(System.Collections.Generic.IReadOnlyList<AccountDeviceDto> _)
        {
            DispatcherQueue.TryEnqueue(RefreshPeerDeviceState);
        }

        /// <summary>
        /// Wallpaper changes for other devices are ignored; ids are compared case-insensitively,
        /// matching how the target id is compared in OnNavigatedTo.
        /// </summary>
        private void OnDeviceWallpaperChanged(string deviceId)
        {
            if (!string.Equals(deviceId, _targetDeviceId, StringComparison.OrdinalIgnoreCase)) return;
            DispatcherQueue.TryEnqueue(() => _ = UpdateWallpaperAsync());
        }

        private void OnHostSessionStarted(HostSessionActiveInfo session)
        {
            DispatcherQueue.TryEnqueue(RefreshPeerDeviceState);
        }

        private void OnHostSessionEnded(string _)
        {
            DispatcherQueue.TryEnqueue(RefreshPeerDeviceState);
        }

        // ==================== 连接阶段进度（取消即真断）====================

        /// <summary>协调器报告连接阶段文字时，转发到正在展示的连接进度框。
        /// 只在 DispatcherQueue 线程读写 _activeStageSink。</summary>
        private void OnClientStageUpdated(string stage)
        {
            DispatcherQueue.TryEnqueue(() => _activeStageSink?.Invoke(stage));
        }

        /// <summary>
        /// Invokes the stream-started sink on the UI thread; with no connect dialog open the sink
        /// is null and nothing happens.
        /// </summary>
        private void OnClientStreamStarted()
        {
            DispatcherQueue.TryEnqueue(() => _activeStreamStartedSink?.Invoke());
        }

        /// <summary>
        /// The cooldown value itself is ignored; UpdateDockCooldownState reads the remaining time
        /// from the coordinator directly.
        /// </summary>
        private void OnCooldownChanged(int _)
        {
            DispatcherQueue.TryEnqueue(UpdateDockCooldownState);
        }

        // ==================== 背景卡片圆角裁剪 ====================
        // 对作为背景宿主的 Grid 挂 Composition 几何圆角裁剪（ElementCompositionPreview），
        // 尺寸变化时跟随更新。
        private void HeroCardClipGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateHeroRoundedClip();
        }

        /// <summary>
        /// Called on size change, theme change and Loaded. Zero-size layouts are skipped because
        /// the clip and shadow follow the actual size; the corner radius of 12 is shared by clip
        /// and shadow. Exceptions go only to the debug output.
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
                // 同步刷新外层卡片阴影，使其与当前尺寸和主题一致。
                _heroShadow.Update(HeroCardShadowHost, HeroCardClipGrid.ActualWidth, HeroCardClipGrid.ActualHeight, 12f, ActualTheme == ElementTheme.Dark);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[PeerDevicePage] UpdateHeroRoundedClip failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets only fixed texts; it ends with UpdateDockCooldownState because the connect label
        /// depends on the cooldown and is written there.
        /// </summary>
        private void ApplyLocalization()
        {
            MenuConnectItem.Text = LocalizationService.GetString("Peer_ConnectAction");
            WallpaperConnectLabel.Text = LocalizationService.GetString("Peer_StartControlAction");
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(WallpaperConnectBtn, WallpaperConnectLabel.Text);
            MenuViewOnlyItem.Text = LocalizationService.GetString("Peer_ViewOnlyAction");
            MenuRenameItem.Text = LocalizationService.GetString("Set_DeviceRenameTitle");
            MenuCopyIdItem.Text = LocalizationService.GetString("Peer_CopyIdAction");
            MenuRefreshItem.Text = LocalizationService.GetString("Gamepad_RefreshBtn");
            BannerDisconnectBtn.Content = LocalizationService.GetString("Home_DisconnectBtn");
            BannerBlacklistBtn.Content = LocalizationService.GetString("Peer_BlacklistControllerBtn");
            DockViewOnlyLabel.Text = LocalizationService.GetString("Peer_ViewOnlyAction");
            DockWakeLabel.Text = LocalizationService.GetString("Power_ActionWake");
            DockRestartLabel.Text = LocalizationService.GetString("Power_ActionRestart");
            DockShutdownLabel.Text = LocalizationService.GetString("Power_ActionShutdown");
            DockDisconnectLabel.Text = LocalizationService.GetString("Home_DisconnectBtn");
            DockBlacklistLabel.Text = LocalizationService.GetString("Peer_BlacklistControllerBtn");
            FlyoutRenameDevice.Text = LocalizationService.GetString("Set_DeviceRenameTitle");
            FlyoutCopyId.Text = LocalizationService.GetString("Peer_CopyIdAction");
            FlyoutRefresh.Text = LocalizationService.GetString("Gamepad_RefreshBtn");
            FlyoutManageDevices.Text = LocalizationService.GetString("Acc_TabDevices");
            MetaOsLabel.Text = LocalizationService.GetString("Peer_MetaOs");
            MetaIpLabel.Text = LocalizationService.GetString("Peer_MetaIp");
            MetaActiveLabel.Text = LocalizationService.GetString("Peer_MetaLastActive");
            UpdateDockCooldownState();
        }

        /// <summary>
        /// Hovering the enabled wallpaper button swaps the status layer for the connect prompt.
        /// </summary>
        private void WallpaperConnectBtn_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // 按钮禁用时不显示连接提示层。
            if (!WallpaperConnectBtn.IsEnabled) return;
            SetWallpaperHover(true);
        }

        private void WallpaperConnectBtn_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            SetWallpaperHover(false);
        }

        /// <summary>
        /// Clears the hover state when the button becomes disabled, so the prompt does not stay
        /// visible over a button that cannot be used.
        /// </summary>
        private void WallpaperConnectBtn_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool enabled && !enabled && WallpaperConnectPrompt != null)
                SetWallpaperHover(false);
        }

        /// <summary>
        /// The two layers always have opposite opacity, so exactly one is visible.
        /// </summary>
        private void SetWallpaperHover(bool hovered)
        {
            WallpaperConnectPrompt.Opacity = hovered ? 1 : 0;
            WallpaperStatusLayer.Opacity = hovered ? 0 : 1;
        }

        /// <summary>
        /// Three states in priority order: host streaming disables everything and stops the timer;
        /// an active cooldown shows a countdown and keeps the timer running; otherwise buttons
        /// follow canStart. Because each timer tick calls this method, the timer stops itself once
        /// the cooldown reaches zero.
        /// </summary>
        private void UpdateDockCooldownState()
        {
            var dev = App.Engine.AccountService.FindPeerDevice(_targetDeviceId);
            bool hostStreaming = App.Engine.Coordinator.IsHostStreaming;
            bool canStart = !hostStreaming && dev != null && dev.IsOnline && dev.AllowRemote && !_isConnecting;
            if (hostStreaming)
            {
                if (_cooldownTimer.IsEnabled)
                    _cooldownTimer.Stop();
                DockConnectLabel.Text = LocalizationService.GetString("Peer_ConnectAction");
                DockConnectBtn.IsEnabled = false;
                DockViewOnlyBtn.IsEnabled = false;
                MenuConnectItem.IsEnabled = false;
                MenuViewOnlyItem.IsEnabled = false;
                return;
            }
            int remainingMs = App.Engine.Coordinator.RemainingConnectCooldownMs;
            if (remainingMs > 0)
            {
                // Rounds up to whole seconds with a floor of 1. Example: 1500 ms gives
                // ceil(1.5)=2; 200 ms gives 1.
                int seconds = Math.Max(1, (int)Math.Ceiling(remainingMs / 1000.0));
                DockConnectLabel.Text = LocalizationService.Format("Assist_ConnectCooldownFmt", seconds);
                DockConnectBtn.IsEnabled = false;
                DockViewOnlyBtn.IsEnabled = false;
                MenuConnectItem.IsEnabled = false;
                MenuViewOnlyItem.IsEnabled = false;
                if (!_cooldownTimer.IsEnabled)
                    _cooldownTimer.Start();
                return;
            }

            if (_cooldownTimer.IsEnabled)
                _cooldownTimer.Stop();

            DockConnectLabel.Text = LocalizationService.GetString("Peer_ConnectAction");
            DockConnectBtn.IsEnabled = canStart;
            DockViewOnlyBtn.IsEnabled = canStart;
            MenuConnectItem.IsEnabled = canStart;
            MenuViewOnlyItem.IsEnabled = canStart;
        }

        /// <summary>
        /// True only when both user ids are non-blank and equal ignoring case; a missing id on
        /// either side never counts as self.
        /// </summary>
        private static bool IsSelfAccountController(AccountDeviceDto dev)
        {
            var selfUserId = App.Engine.AccountService.CurrentUserId;
            return !string.IsNullOrWhiteSpace(dev.ControllerUserId)
                && !string.IsNullOrWhiteSpace(selfUserId)
                && string.Equals(dev.ControllerUserId, selfUserId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Single place that turns device and coordinator state into the page's visible state. It
        /// runs on load, language change, every device, session and extended-display event, and
        /// after local actions, then chains to the power, overlay, cooldown and wallpaper updaters.
        /// </summary>
        private void RefreshPeerDeviceState()
        {
            var dev = App.Engine.AccountService.FindPeerDevice(_targetDeviceId);
            bool hostStreaming = App.Engine.Coordinator.IsHostStreaming;
            // An unknown device shows its formatted id as the name, and the banner, overlay and
            // most actions are switched off; the wallpaper still updates, to its offline variant.
            if (dev == null)
            {
                PeerDeviceNameText.Text = DeviceIdentity.FormatDeviceId(_targetDeviceId);
                PeerDeviceIdText.Text = string.Empty;
                SetPillState(false, false);
                ActivePeerBanner.Visibility = Visibility.Collapsed;
                ActivePeerBanner.IsExpanded = false;
                BannerBlacklistBtn.Visibility = Visibility.Collapsed;
                DockBlacklistBtn.Visibility = Visibility.Visible;
                DockBlacklistDivider.Visibility = Visibility.Visible;
                ColDockBlacklist.Width = new GridLength(1, GridUnitType.Star);
                DockDisconnectBtn.IsEnabled = false;
                DockBlacklistBtn.IsEnabled = false;
                UpdateDockPowerState(null);
                MenuRenameItem.IsEnabled = false;
                FlyoutRenameDevice.IsEnabled = false;
                // 设备被删/列表尚未加载：清掉可能残留的「主控中」状态，避免覆盖层卡住
                UpdatePeerControllingOverlay(false);
                UpdateDockCooldownState();
                _ = UpdateWallpaperAsync();
                return;
            }

            PeerDeviceNameText.Text = dev.DeviceName;
            PeerDeviceIdText.Text = dev.FormattedDeviceId;
            MetaOsValue.Text = dev.OsVersion;
            MetaIpValue.Text = string.IsNullOrWhiteSpace(dev.LastIp) ? "-" : dev.LastIp;
            MetaActiveValue.Text = dev.LastActiveText;
            MenuRenameItem.IsEnabled = !hostStreaming;
            FlyoutRenameDevice.IsEnabled = !hostStreaming;
            // 此设备有在进行中的「螢幕擴充顯示器」连线时，状态药丸亮「串流中」。
            bool extActive = App.Engine.Coordinator.IsDeviceExtendedDisplayActive(_targetDeviceId);
            // The pill shows the streaming state when the device is being controlled or has an
            // extended-display session.
            SetPillState(dev.IsOnline, dev.IsBeingControlled || extActive);
            // 此设备有在进行中的「螢幕擴充顯示器」连线时，断开按钮改为挂断该擴充显示器会话
            var extSession = App.Engine.Coordinator.FindExtendedDisplayByDevice(_targetDeviceId);

            // ★ 非电脑设备不提供远控入口 → 远控 Dock 按钮群整体隐藏，按钮区域改由「螢幕擴充顯示器」占满整 column。
            // 电脑设备保持原样（连线 / 只看 / 断开 / 拉黑）。
            bool isNonComputer = !dev.IsComputerDevice;
            bool isMacOs = !string.IsNullOrWhiteSpace(dev.OsVersion) && dev.OsVersion.Contains("mac", StringComparison.OrdinalIgnoreCase);
            // Extended display is offered to non-computer devices or to devices whose OS string
            // contains "mac", case-insensitively; the non-short-circuit | gives the same result as
            // || here.
            bool supportsExtendedDisplay = isNonComputer | isMacOs;

            // 重新分派各列的宽度（电源列由 UpdateDockPowerState 按 Wake/Restart/Shutdown 显隐决定）
            ColDockConnect.Width       = isNonComputer ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            // Each dock slot is hidden by both a zero-width column and a collapsed button, so the
            // remaining star columns split the row evenly. Non-computers trade connect and
            // view-only for the extended-display slot; computers keep extended display in the menu
            // only.
            DockConnectBtn.Visibility  = isNonComputer ? Visibility.Collapsed : Visibility.Visible;
            DockConnectDivider.Visibility = isNonComputer ? Visibility.Collapsed : Visibility.Visible;
            ColDockViewOnly.Width      = isNonComputer ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            DockViewOnlyBtn.Visibility = isNonComputer ? Visibility.Collapsed : Visibility.Visible;
            MenuConnectItem.Visibility  = isNonComputer ? Visibility.Collapsed : Visibility.Visible;
            MenuViewOnlyItem.Visibility = isNonComputer ? Visibility.Collapsed : Visibility.Visible;
            ColDockExtDisplay.Width       = isNonComputer ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            DockExtendedDisplayBtn.Visibility  = isNonComputer ? Visibility.Visible : Visibility.Collapsed;
            DockExtDisplayDivider.Visibility   = isNonComputer ? Visibility.Visible : Visibility.Collapsed;
            MenuExtendedDisplayItem.Visibility = supportsExtendedDisplay ? Visibility.Visible : Visibility.Collapsed;
            if (extSession != null)
            {
                DockExtendedDisplayLabel.Text = LocalizationService.GetString("ExtDisplay_DisconnectAction");
                MenuExtendedDisplayItem.Text  = LocalizationService.GetString("ExtDisplay_DisconnectAction");
            }
            else
            {
                DockExtendedDisplayLabel.Text = LocalizationService.GetString("ExtDisplay_UseAsAction");
                MenuExtendedDisplayItem.Text  = LocalizationService.GetString("ExtDisplay_UseAsAction");
            }
            // An existing session keeps the buttons enabled even when the device is offline, so it
            // can still be hung up. Example: offline with a session is enabled; offline without
            // one is disabled.
            bool extCanStart = supportsExtendedDisplay && !_isConnecting && (extSession != null || dev.IsOnline);
            DockExtendedDisplayBtn.IsEnabled = extCanStart;
            MenuExtendedDisplayItem.IsEnabled = extCanStart;
            bool isSelfAccountController = IsSelfAccountController(dev);
            // Banner priority: an extended-display session first, then remote control, otherwise
            // the banner is hidden.
            if (extSession != null)
            {
                ActivePeerBannerTitle.Text = LocalizationService.Format(
                    "ExtDisplay_ActiveBannerTitleFmt",
                    extSession.Width, extSession.Height, extSession.RefreshRate);
                // Without a device name the display is labelled by its one-based index, so
                // DisplayIndex 0 shows "Display #1".
                var targetName = string.IsNullOrWhiteSpace(extSession.DeviceName) ? $"Display #{extSession.DisplayIndex + 1}" : extSession.DeviceName;
                ActivePeerBannerMessage.Text = LocalizationService.Format("ExtDisplay_ActiveBannerDescFmt", targetName);
                // The banner collapses its expansion only when it first appears; repeated
                // refreshes keep whatever the user expanded.
                if (ActivePeerBanner.Visibility != Visibility.Visible)
                {
                    ActivePeerBanner.IsExpanded = false;
                    ActivePeerBanner.Visibility = Visibility.Visible;
                }
                PeerControllingTitleText.Text = ActivePeerBannerTitle.Text;
            }
            else if (dev.IsBeingControlled)
            {
                string controllerName;
                string targetName;
                // For a controller on the user's own account, the name is resolved from that
                // account's device list, falling back to the reported controller name or its
                // formatted id. For another account, the user name is preferred, then the device
                // name, then a generic default.
                if (isSelfAccountController)
                {
                    controllerName = App.Engine.AccountService.ResolveAccountDeviceName(
                        dev.ControllerDeviceId!,
                        !string.IsNullOrWhiteSpace(dev.ControllerDeviceName)
                            ? dev.ControllerDeviceName!
                            : DeviceIdentity.FormatDeviceId(dev.ControllerDeviceId ?? string.Empty));
                    targetName = dev.DeviceName;
                }
                else
                {
                    controllerName = !string.IsNullOrWhiteSpace(dev.ControllerUserName)
                        ? dev.ControllerUserName!
                        : (!string.IsNullOrWhiteSpace(dev.ControllerDeviceName) ? dev.ControllerDeviceName! : LocalizationService.GetString("Acc_DefaultUser"));
                    targetName = !string.IsNullOrWhiteSpace(dev.HostDisplayName) ? dev.HostDisplayName : dev.DeviceName;
                }

                var title = LocalizationService.Format("Session_WhoControllingWhomFmt", controllerName, targetName);
                ActivePeerBannerTitle.Text = title;
                // The banner message shows the controller's formatted id when one is reported,
                // otherwise this device's name.
                ActivePeerBannerMessage.Text = !string.IsNullOrWhiteSpace(dev.ControllerDeviceId)
                    ? DeviceIdentity.FormatDeviceId(dev.ControllerDeviceId!)
                    : dev.DeviceName;
                if (ActivePeerBanner.Visibility != Visibility.Visible)
                {
                    ActivePeerBanner.IsExpanded = false;
                    ActivePeerBanner.Visibility = Visibility.Visible;
                }
                PeerControllingTitleText.Text = title;
            }
            else
            {
                ActivePeerBanner.Visibility = Visibility.Collapsed;
                ActivePeerBanner.IsExpanded = false;
            }

            // Blacklisting is hidden for non-computers and for sessions controlled from the user's
            // own account; the banner button additionally requires an active session.
            bool hideBlacklistForCurrentController = isNonComputer || (dev.IsBeingControlled && isSelfAccountController);
            BannerBlacklistBtn.Visibility = (!isNonComputer && dev.IsBeingControlled && !isSelfAccountController)
                ? Visibility.Visible
                : Visibility.Collapsed;
            DockBlacklistBtn.Visibility = hideBlacklistForCurrentController ? Visibility.Collapsed : Visibility.Visible;
            DockBlacklistDivider.Visibility = hideBlacklistForCurrentController ? Visibility.Collapsed : Visibility.Visible;
            ColDockBlacklist.Width = hideBlacklistForCurrentController ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            // Disconnect applies to either kind of session: remote control or extended display.
            DockDisconnectBtn.IsEnabled = dev.IsBeingControlled || extSession != null;
            DockBlacklistBtn.IsEnabled = !isNonComputer && dev.IsBeingControlled && !isSelfAccountController;
            UpdateDockPowerState(dev);
            UpdatePeerControllingOverlay(dev.IsBeingControlled);
            UpdateDockCooldownState();
            _ = UpdateWallpaperAsync();
        }

        /// <summary>刷新 Dock 的电源按钮状态：非电脑/未授权时隐藏；远控中/未登录/档案不全/执行中时禁用并附带提示。</summary>
        private void UpdateDockPowerState(AccountDeviceDto? dev)
        {
            if (DockWakeBtn == null || DockRestartBtn == null || DockShutdownBtn == null) return;
            // Only a computer that allows remote power qualifies, so unauthorized
            // computers hide all power buttons.
            bool canUseRemotePower = dev != null && dev.IsComputerDevice && dev.AllowRemotePower;
            // With remote power allowed, exactly one group is shown: wake when the device is
            // offline, restart and shutdown when it is online.
            bool showWake = canUseRemotePower && !dev!.IsOnline;
            bool showRestartShutdown = canUseRemotePower && dev!.IsOnline;

            DockWakeBtn.Visibility = showWake ? Visibility.Visible : Visibility.Collapsed;
            DockWakeDivider.Visibility = showWake ? Visibility.Visible : Visibility.Collapsed;
            ColDockWake.Width = showWake ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

            DockRestartBtn.Visibility = showRestartShutdown ? Visibility.Visible : Visibility.Collapsed;
            DockRestartDivider.Visibility = showRestartShutdown ? Visibility.Visible : Visibility.Collapsed;
            ColDockRestart.Width = showRestartShutdown ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

            DockShutdownBtn.Visibility = showRestartShutdown ? Visibility.Visible : Visibility.Collapsed;
            DockShutdownDivider.Visibility = showRestartShutdown ? Visibility.Visible : Visibility.Collapsed;
            ColDockShutdown.Width = showRestartShutdown ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

            // Hidden buttons keep their last enabled state and tooltip; only visible ones are
            // updated below.
            if (!canUseRemotePower || dev == null) return;
            bool hostStreaming = App.Engine.Coordinator.IsHostStreaming;
            bool profileComplete = App.Engine.AccountService.IsProfileComplete;
            bool enabled = !hostStreaming && App.Engine.AccountService.IsLoggedIn && profileComplete && !_isPowerBusy;
            // Wake needs at least one stored Wake-on-LAN MAC address.
            bool canWake = dev.WolMacs.Count > 0;

            DockWakeBtn.IsEnabled = enabled && canWake;
            DockRestartBtn.IsEnabled = enabled;
            DockShutdownBtn.IsEnabled = enabled;

            // An incomplete profile outranks a missing MAC in the hint; a null hint clears the
            // tooltip. Host streaming, being logged out or a busy action disable the buttons
            // without adding a hint.
            string? wakeHint = !profileComplete
                ? LocalizationService.GetString("Power_ProfileIncompleteHint")
                : (!canWake ? LocalizationService.GetString("Power_TargetNoMacHint") : null);
            string? powerHint = !profileComplete
                ? LocalizationService.GetString("Power_ProfileIncompleteHint")
                : null;

            ToolTipService.SetToolTip(DockWakeBtn, wakeHint);
            ToolTipService.SetToolTip(DockRestartBtn, powerHint);
            ToolTipService.SetToolTip(DockShutdownBtn, powerHint);
        }

        /// <summary>按设备是否正被控制显示/隐藏「主控中」覆盖条，并驱动持续时间计时器。
        /// 显示 280ms、隐藏 220ms 的 Opacity 淡入淡出。</summary>
        private void UpdatePeerControllingOverlay(bool streaming)
        {
            if (PeerControllingOverlay == null) return;
            // While the device is controlled, the duration text is refreshed immediately and the
            // timer runs; no new fade starts if the overlay is already intended and shown as
            // visible.
            if (streaming)
            {
                UpdateControllingDuration();
                if (!_durationTimer.IsEnabled) _durationTimer.Start();
                // A running fade-out leaves Visibility at Visible with the flag false, so this
                // check fails and a fade-in starts from the current opacity.
                if (_isControllingOverlayVisible && PeerControllingOverlay.Visibility == Visibility.Visible) return;
            }
            else
            {
                _durationTimer.Stop();
                if (!_isControllingOverlayVisible && PeerControllingOverlay.Visibility != Visibility.Visible) return;
            }

            _isControllingOverlayVisible = streaming;
            _overlayFadeStoryboard?.Stop();
            if (streaming) PeerControllingOverlay.Visibility = Visibility.Visible;
            double targetOpacity = streaming ? 1 : 0;

            var sb = new Storyboard();
            // No From value is set, so each fade starts from the current opacity and reversing
            // mid-fade does not jump.
            var fade = new DoubleAnimation
            {
                To = targetOpacity,
                Duration = new Duration(TimeSpan.FromMilliseconds(streaming ? 280 : 220)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, PeerControllingOverlay);
            Storyboard.SetTargetProperty(fade, "Opacity");
            sb.Children.Add(fade);

            _overlayFadeStoryboard = sb;
            sb.Completed += (_, _) =>
            {
                if (!ReferenceEquals(_overlayFadeStoryboard, sb)) return;
                PeerControllingOverlay.Opacity = targetOpacity;
                // The overlay is collapsed only after the fade-out finishes, so it stays visible
                // while it fades.
                if (!streaming) PeerControllingOverlay.Visibility = Visibility.Collapsed;
                _overlayFadeStoryboard = null;
            };
            sb.Begin();
        }

        /// <summary>
        /// Streaming outranks online in the pill. A missing brush resource leaves the previous
        /// brush in place while the text still changes.
        /// </summary>
        private void SetPillState(bool online, bool streaming)
        {
            string bgKey;
            string fgKey;
            string statusKey;
            if (streaming)
            {
                bgKey = "OsmiumBadgeDangerBg"; fgKey = "OsmiumBadgeDangerFg"; statusKey = "Status_Streaming";
            }
            else if (online)
            {
                bgKey = "OsmiumBadgeSuccessBg"; fgKey = "OsmiumBadgeSuccessFg"; statusKey = "Status_Online";
            }
            else
            {
                bgKey = "OsmiumBadgeNeutralBg"; fgKey = "OsmiumBadgeNeutralFg"; statusKey = "Status_Offline";
            }
            if (Application.Current.Resources[bgKey] is Microsoft.UI.Xaml.Media.Brush pb)
                PeerStatePill.Background = pb;
            if (Application.Current.Resources[fgKey] is Microsoft.UI.Xaml.Media.Brush pf)
                PeerStatePillText.Foreground = pf;
            PeerStatePillText.Text = LocalizationService.GetString(statusKey);
        }

        /// <summary>
        /// Runs only for a known device being controlled. SessionStartedAt is in Unix milliseconds;
        /// zero or less uses now, showing "00:00", and a start in the future is clamped to zero.
        /// </summary>
        private void UpdateControllingDuration()
        {
            var dev = App.Engine.AccountService.FindPeerDevice(_targetDeviceId);
            if (dev == null || !dev.IsBeingControlled) return;

            var start = dev.SessionStartedAt > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(dev.SessionStartedAt)
                : DateTimeOffset.UtcNow;
            var duration = DateTimeOffset.UtcNow - start;
            if (duration < TimeSpan.Zero)
                duration = TimeSpan.Zero;

            // Hours appear only from one hour up. Example: 3725 s has TotalHours 1.03 and shows
            // "01:02:05"; 125 s shows "02:05". D2 is a minimum width, so 100 hours prints three
            // digits.
            PeerControllingDurationText.Text = duration.TotalHours >= 1
                ? $"{(int)duration.TotalHours:D2}:{duration.Minutes:D2}:{duration.Seconds:D2}"
                : $"{duration.Minutes:D2}:{duration.Seconds:D2}";
        }
    }
}
