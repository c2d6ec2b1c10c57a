/*
 * Sets up the remote session window and starts its native streaming client. On construction, the
 * chrome, theme, window size and maximized or fullscreen state are set up, then menu check states
 * and localized texts are filled in. When the root grid loads, the embedded native client starts,
 * rendering into the video swap chain panel. Native callbacks post their work to the
 * DispatcherQueue and check _isClosed and _remoteSessionEnded both before and after that hop. Host
 * status JSON from the native side replaces _hostStatus, which drives display tabs, scale options,
 * window aspect, the lock pill, audio toggles and toasts. After the first frame, saved session
 * preferences are pushed to the host once.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Osmium.App.Controls;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Network;
using WinRT.Interop;
using UiWindow = Microsoft.UI.Xaml.Window;
using UiVisibility = Microsoft.UI.Xaml.Visibility;

namespace Osmium.App.Views;

public sealed partial class RemoteSessionWindow : Microsoft.UI.Xaml.Window
{
    private void InitializeChromeAndTheme()
    {
        // If creating the Mica backdrop throws, the root grid gets the theme's page background
        // brush instead, so the window still has a background.
        try
        {
            SystemBackdrop = new MicaBackdrop();
        }
        catch
        {
            RootSessionGrid.Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["ApplicationPageBackgroundThemeBrush"];
        }

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        ImmersiveWindowHelper.EnsureTopInsetFixAttached(this);

        // The HWND is resolved to a WindowId and then to the AppWindow; the handler below and
        // later code use both _hwnd and _appWindow.
        _hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(_hwnd);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        // While the window is minimized or hidden, the focus flag is cleared and cursor capture
        // and the low-level keyboard hook are turned off, so neither stays active for a window the
        // user cannot see.
        _appWindow.Changed += (_, a) =>
        {
            if (_isClosed)
                return;
            if (IsWindowMinimizedOrHidden() || _appWindow.Presenter is OverlappedPresenter opFocus && opFocus.State == OverlappedPresenterState.Minimized)
            {
                _isWindowFocused = false;
                ReleaseCursorCapture(false);
                SetLowLevelKeyboardHook(false);
            }
            // A size or presenter change, such as maximize or fullscreen, is recorded as the new
            // placement; a move alone does not update it.
            bool geomChanged = a.DidSizeChange || a.DidPresenterChange;
            if (geomChanged)
                CaptureWindowPlacement();
            if (geomChanged || a.DidVisibilityChange)
            {
                // The layout-dependent updates are queued rather than run inside the event, and
                // the queued work checks _isClosed again because the window can close before it
                // runs.
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (_isClosed)
                        return;
                    UpdateTitleBarCaptionMetrics();
                    UpdateTitleBarPassthroughRegions();
                    UpdateCachedVideoSurfaceBounds();
                    SyncKeyboardHookAndCursorCapture();
                });
            }
            // In FPS preference mode -2 the effective rate is recomputed on every move, which can
            // put the window on a different monitor.
            if (a.DidPositionChange && _fpsPreference == -2)
                UpdateEffectiveFps();
        };

        // The window title uses the host name when one is set; otherwise it uses the formatted
        // target device id.
        var displayName = string.IsNullOrWhiteSpace(_launchArgs.HostName)
            ? Core.Models.DeviceIdentity.FormatDeviceId(_launchArgs.TargetDeviceId)
            : _launchArgs.HostName;
        Title = $"Osmium - {displayName}";
        // The header prefers the target device name, falls back to the title's display name, and
        // uses the localized default if that is still blank.
        var remoteHostTitle = !string.IsNullOrWhiteSpace(_launchArgs.TargetDeviceName)
            ? _launchArgs.TargetDeviceName!
            : displayName;
        RemoteHostTitleText.Text = string.IsNullOrWhiteSpace(remoteHostTitle)
            ? LocalizationService.GetString("Session_DefaultHostTitle")
            : remoteHostTitle;

        if (_appWindow.Presenter is OverlappedPresenter op)
        {
            op.PreferredMinimumWidth = 360;
            op.PreferredMinimumHeight = 320;
        }

        // A config without a positive target size falls back to 1280x720; for example, TargetWidth
        // 0 and TargetHeight 1080 give 1280x1080.
        var desiredW = _launchArgs.InitialConfig.TargetWidth > 0 ? _launchArgs.InitialConfig.TargetWidth : 1280;
        var desiredH = _launchArgs.InitialConfig.TargetHeight > 0 ? _launchArgs.InitialConfig.TargetHeight : 720;
        // The remembered size is keyed by target device id. When it restores, aspect adaptation is
        // skipped so the user's size is kept.
        var remembered = App.Engine.SettingsService.GetSessionWindowSize(_launchArgs.TargetDeviceId);
        _hasRememberedWindowSize = RestoreRememberedWindowSize(remembered, true);
        if (!_hasRememberedWindowSize)
        {
            TryAdaptWindowSizeToHostAspect(desiredW, desiredH, true);
        }

        CaptureWindowPlacement();

        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "osmium.ico");
        if (File.Exists(iconPath))
            _appWindow.SetIcon(iconPath);

        var themePref = App.Engine.SettingsService.Settings.UiTheme;
        // An explicit Light or Dark preference pins the grid's theme; System maps to Default,
        // which follows the app theme.
        RootSessionGrid.RequestedTheme = themePref switch
        {
            AppThemePreference.Light => ElementTheme.Light,
            AppThemePreference.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
        // The immersive frame is dark for an explicit Dark preference, or for System when the app
        // itself runs dark.
        var useDarkImmersive = themePref == AppThemePreference.Dark ||
                               (themePref == AppThemePreference.System &&
                                Microsoft.UI.Xaml.Application.Current.RequestedTheme == ApplicationTheme.Dark);
        ImmersiveWindowHelper.ApplyImmersiveFrame(this, useDarkImmersive, true);
        ApplyTitleBarChromeTheme();

        PopupCornerHelper.Install(this, RootSessionGrid);
        PopupCornerHelper.AttachMenuFlyout(SessionMenuFlyout, SessionMenuButton);

        // 恢复上次最大化状态
        if (remembered?.IsMaximized ?? true) // 默认最大化（第一次用 = true）
        {
            // With no remembered entry, `?? true` maximizes the window on its first launch.
            // Placement is captured again so it records the maximized state.
            if (_appWindow.Presenter is OverlappedPresenter op2)
            {
                op2.Maximize();
                CaptureWindowPlacement();
            }
        }

        // Fullscreen is applied last, on top of the maximized or restored placement set above.
        if (App.Engine.SettingsService.Settings.WindowMode == StreamWindowMode.Fullscreen)
            SetFullscreenState(true);
    }

    /// <summary>
    /// Sets every menu check state from the session fields and settings while _isUpdatingUi is
    /// raised.
    /// </summary>
    private void InitializeUiDefaults()
    {
        _isUpdatingUi = true;
        try
        {
            // HDR starts disabled and unchecked; host status later decides whether it is
            // available.
            HdrMenuItem.IsEnabled = false;
            HdrMenuItem.IsChecked = false;
            Yuv444MenuItem.IsChecked = _enableYuv444;
            VsyncMenuItem.IsChecked = _enableVsync;
            VirtualSpeakerMenuItem.IsChecked = _virtualSpeakerEnabled;
            VirtualMicMenuItem.IsChecked = _virtualMicEnabled;
            // The three mouse-mode items act as a radio group over _mouseMode values 0, 1 and 2.
            MouseModeControllerMenuItem.IsChecked = _mouseMode == 0;
            MouseModeVirtualMenuItem.IsChecked = _mouseMode == 1;
            MouseModeSmartMenuItem.IsChecked = _mouseMode == 2;
            PopulateFpsMenu();
            // Scale options are built against 1920x1080 until host status reports a native size
            // and rebuilds them.
            RebuildScaleOptions(1920, 1080);
            var st = App.Engine.SettingsService.Settings;
            OsdToggleMenuItem.IsChecked = st.ShowPerformanceOverlay;
            // The OSD detail level is clamped so exactly one detail item is checked; a stored
            // value of 5 checks Detailed and -1 checks Compact.
            var lvl = Math.Clamp((int)st.OsdDetailLevel, 0, 2);
            OsdDetailCompactMenuItem.IsChecked = lvl == 0;
            OsdDetailStandardMenuItem.IsChecked = lvl == 1;
            OsdDetailDetailedMenuItem.IsChecked = lvl == 2;
            ApplyOsdVisibilityAndDetailLayout();
            InitializeClipboardAndTransferDefaults();
            ApplyLocalization();
        }
        finally
        {
            // The flag is cleared in finally, so an exception in any step cannot leave it raised.
            _isUpdatingUi = false;
        }
    }

    /// <summary>
    /// Rewrites every visible string in the current language and regenerates the menus built from
    /// code.
    /// </summary>
    private void ApplyLocalization()
    {
        if (_isClosed)
            return;

        // The previous flag value is restored instead of forcing false, because
        // InitializeUiDefaults calls this with the flag already raised and expects it to stay
        // raised.
        var wasUpdatingUi = _isUpdatingUi;
        _isUpdatingUi = true;
        try
        {
            // The default title is reapplied only when both host name and device id are blank;
            // otherwise the text set at startup is kept.
            if (string.IsNullOrWhiteSpace(_launchArgs.HostName) && string.IsNullOrWhiteSpace(_launchArgs.TargetDeviceId))
                RemoteHostTitleText.Text = LocalizationService.GetString("Session_DefaultHostTitle");

            // The waiting text follows a priority: session ended, then pipeline failure, then
            // waiting for video. After the first frame with no failure, it is left as it is.
            if (_remoteSessionEnded)
                WaitingVideoText.Text = BuildSessionEndedText(_endedReasonMsg);
            else if (_pipelineInitFailed)
                WaitingVideoText.Text = LocalizationService.GetString("Session_PipelineInitFailed");
            else if (!_firstVideoFrameSeen)
                WaitingVideoText.Text = LocalizationService.GetString("Session_WaitingVideo");

            SessionMenuBtnText.Text = LocalizationService.GetString("Session_ControlCenter");
            ToolTipService.SetToolTip(SessionMenuButton, LocalizationService.GetString("Session_MenuTooltip"));

            MenuSubDisplay.Text = LocalizationService.GetString("Session_MenuDisplay");
            MenuSubQuality.Text = LocalizationService.GetString("Session_MenuQuality");
            MenuSubResolution.Text = LocalizationService.GetString("Session_MenuResolution");
            MenuSubFps.Text = LocalizationService.GetString("Session_MenuFps");
            SessionBitrateMenuItem.Text = LocalizationService.GetString("Set_BitrateTitle") + "…";
            // Native resolution text needs both dimensions to be positive; for example, 2560x0
            // shows the "unknown" string.
            HostNativeResMenuItem.Text = _hostStatus.NativeWidth > 0 && _hostStatus.NativeHeight > 0
                ? LocalizationService.Format("Session_NativeResFmt", _hostStatus.NativeWidth, _hostStatus.NativeHeight)
                : LocalizationService.GetString("Session_NativeResUnknown");
            // When the host has HDR turned off, the HDR header gets a short "unavailable" suffix
            // in parentheses.
            HdrMenuItem.Text = _hostStatus.HostHdrEnabled
                ? LocalizationService.GetString("Session_HdrHeader")
                : LocalizationService.GetString("Session_HdrHeader") + " (" + LocalizationService.GetString("Session_HdrUnavailableShort") + ")";
            Yuv444MenuItem.Text = LocalizationService.GetString("Session_Yuv444Header");
            VsyncMenuItem.Text = LocalizationService.GetString("Session_VsyncHeader");

            MenuSubMouse.Text = LocalizationService.GetString("Session_MenuMouse");
            MouseModeControllerMenuItem.Text = LocalizationService.GetString("Session_UseControllerMouse");
            MouseModeVirtualMenuItem.Text = LocalizationService.GetString("Session_UseVirtualMouse");
            MouseModeSmartMenuItem.Text = LocalizationService.GetString("Session_SmartMode");
            ReleaseCursorLockMenuItem.Text = LocalizationService.GetString("Session_ReleaseCursorLock");

            MenuSubAudio.Text = LocalizationService.GetString("Session_MenuAudio");
            VirtualSpeakerMenuItem.Text = LocalizationService.GetString("Session_VirtualSpeaker");
            VirtualMicMenuItem.Text = LocalizationService.GetString("Session_VirtualMic");
            MenuSubLocalMic.Text = LocalizationService.GetString("Session_LocalMicHeader");

            MenuSubClipboardTransfer.Text = LocalizationService.GetString("Session_ClipboardTransferTitle");
            SharedClipboardMenuItem.Text = LocalizationService.GetString("Session_SharedClipboardHeader");
            FileTransferMenuItem.Text = LocalizationService.GetString("Session_FileTransferHeader");
            UpdateTransferStatusHintUi();

            MenuSubTools.Text = LocalizationService.GetString("Session_MenuTools");
            SyncPrivacyScreenMenu();
            HostLockedPill.Text = LocalizationService.GetString("Session_ScreenLocked");
            TaskManagerMenuItem.Text = LocalizationService.GetString("Session_TaskManagerBtn");
            MenuSubDrivers.Text = LocalizationService.GetString("Session_DriversTitle");
            UpdateHostDriverStatusUi();

            MenuSubMore.Text = LocalizationService.GetString("Session_MenuMore");
            OsdToggleMenuItem.Text = LocalizationService.GetString("Session_OsdToggleHeader");
            MenuSubOsdDetail.Text = LocalizationService.GetString("Session_OsdDetailHeader");
            OsdDetailCompactMenuItem.Text = LocalizationService.GetString("Session_OsdCompact");
            OsdDetailStandardMenuItem.Text = LocalizationService.GetString("Session_OsdStandard");
            OsdDetailDetailedMenuItem.Text = LocalizationService.GetString("Session_OsdDetailed");
            ViewDebugInfoMenuItem.Text = LocalizationService.GetString("Session_ViewDebugInfo");
            CopyDebugInfoMenuItem.Text = LocalizationService.GetString("Session_CopyDebugInfo");
            FullscreenMenuItem.Text = LocalizationService.GetString(_isFullscreen
                ? "Session_FullscreenExit"
                : "Session_FullscreenEnter");
            SyncRemoteChatMenuItem();
            DisconnectMenuItem.Text = LocalizationService.GetString("Session_DisconnectBtn");

            // The FPS, scale and microphone lists are rebuilt so their generated items pick up the
            // new language. The rendered tab cache is cleared first so the display tabs are
            // regenerated as well.
            PopulateFpsMenu();
            RebuildScaleOptions(_lastScaleNativeW, _lastScaleNativeH);
            RefreshLocalMicList();
            _renderedTabs.Clear();
            RebuildDisplayTabsIfChanged();
            UpdateOsdDisplay();
        }
        finally
        {
            _isUpdatingUi = wasUpdatingUi;
        }
    }

    /// <summary>
    /// Returns early if the menu item does not exist yet, then re-syncs the radio checks with
    /// _mouseMode.
    /// </summary>
    private void UpdateMouseModeStatusLabel()
    {
        if (MouseModeControllerMenuItem is null)
            return;
        MouseModeControllerMenuItem.IsChecked = _mouseMode == 0;
        MouseModeVirtualMenuItem.IsChecked = _mouseMode == 1;
        MouseModeSmartMenuItem.IsChecked = _mouseMode == 2;
    }

    /// <summary>
    /// Runs once layout exists. It hooks input, caches the surface bounds, starts the native
    /// session, then sets up title bar regions, timers and input capture.
    /// </summary>
    private void RootSessionGrid_Loaded(object sender, RoutedEventArgs e)
    {
        AttachInputWndProc();
        UpdateCachedVideoSurfaceBounds();
        StartEmbeddedNativeSession();
        StartMousePacer();
        ApplyTitleBarChromeTheme();
        UpdateTitleBarPassthroughRegions();
        // If startup sized the window to a host aspect, the video viewport is checked after
        // layout. The trim flag stays true until the stream aspect has been adapted.
        if (_lastAutoSizedHostW > 0 && _lastAutoSizedHostH > 0)
            DispatcherQueue.TryEnqueue(() =>
                VerifyAndTrimVideoViewportAspect(_lastAutoSizedHostW, _lastAutoSizedHostH, !_hasAdaptedToStreamAspect));
        _uiTimer.Start();
        _gamepadTimer.Start();
        SyncKeyboardHookAndCursorCapture();
    }

    private void StartEmbeddedNativeSession()
    {
        // Returns at once if a client handle already exists or the window is closed, so repeated
        // Loaded events start only one session.
        if (_clientHandle != IntPtr.Zero || _isClosed)
            return;

        // The pixel scale comes from the panel's composition scale when it is above 0.1. Otherwise
        // it is the XamlRoot rasterization scale, or 1.0 without a XamlRoot.
        var scaleX = VideoSwapChainPanel.CompositionScaleX > 0.1f
            ? VideoSwapChainPanel.CompositionScaleX
            : (float)(RootSessionGrid.XamlRoot?.RasterizationScale ?? 1.0);
        // Sizes are floored at 320x200 DIPs and 64x64 pixels. For example, a 0x0 panel at scale
        // 1.5 gives 480x300 pixels with renderScale 1.5; a 1001-DIP width at 1.25 rounds up to
        // 1252 pixels.
        var xamlW = Math.Max(320.0, VideoSwapChainPanel.ActualWidth);
        var xamlH = Math.Max(200.0, VideoSwapChainPanel.ActualHeight);
        int pixW = Math.Max(64, (int)Math.Ceiling(xamlW * scaleX));
        int pixH = Math.Max(64, (int)Math.Ceiling(xamlH * scaleX));
        float renderScale = (float)(pixW / xamlW);

        // The panel's raw WinRT interface pointer is handed to the native side, which binds its
        // swap chain to it.
        IntPtr swapChainPanelPtr = ((WinRT.IWinRTObject)VideoSwapChainPanel).NativeObject.ThisPtr;

        // Each callback delegate is stored in a field so it stays reachable for the garbage
        // collector while native code holds its function pointer.
        _startedDel = (w, h, codec, dec) =>
        {
            // Started may arrive on a non-UI thread. It checks state before queuing and again
            // inside the queued work, since the session can end in between.
            if (_isClosed || _remoteSessionEnded)
                return;
            App.Engine.Logging.Info($"Embedded stream active: {w}x{h} {codec} via {dec}");
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_isClosed || _remoteSessionEnded)
                    return;
                // The first started callback marks video as seen, confirms readiness, adapts the
                // window to the stream size, and hides the waiting overlay.
                _firstVideoFrameSeen = true;
                NotifyClientReadyForMutualConfirm();
                if (w > 0 && h > 0)
                {
                    _cachedStreamWidth = w;
                    _cachedStreamHeight = h;
                    TryAdaptWindowSizeToHostAspect(w, h, !_hasAdaptedToStreamAspect, markAdapted: true);
                }
                WaitingProgressRing.IsActive = false;
                WaitingProgressRing.Visibility = UiVisibility.Collapsed;
                WaitingVideoOverlay.Visibility = UiVisibility.Collapsed;
            });
        };
        // Stats updates are accepted but ignored; the OSD is fed elsewhere.
        _statsDel = ts => { };
        // End notifications are forwarded to the UI thread without checking _remoteSessionEnded,
        // so HandleRemoteSessionEnded receives every one.
        _endedDel = (code, msg) =>
        {
            if (_isClosed) return;
            App.Engine.Logging.Info($"Embedded stream ended ({code}): {msg}");
            DispatcherQueue.TryEnqueue(() => HandleRemoteSessionEnded(msg));
        };
        _statusJsonDel = json =>
        {
            if (_isClosed || _remoteSessionEnded || string.IsNullOrWhiteSpace(json))
                return;
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_isClosed || _remoteSessionEnded)
                    return;
                ApplyHostStatusJson(json);
            });
        };
        _logDel = msg => App.Engine.Logging.RawNative(msg);

        // The aux channel is set up before the callback struct because OnAuxData reads
        // _auxDataDel; when it is null, IntPtr.Zero is passed.
        SetupAuxTransferChannel();

        var cfg = _launchArgs.InitialConfig;
        // The native performance overlay is forced off in the config passed to the native start
        // call.
        cfg.ShowPerformanceOverlay = 0;

        var callbacks = new OsmiumClientCallbacks
        {
            OnStarted = Marshal.GetFunctionPointerForDelegate(_startedDel),
            OnStatsUpdated = Marshal.GetFunctionPointerForDelegate(_statsDel),
            OnEnded = Marshal.GetFunctionPointerForDelegate(_endedDel),
            OnLog = Marshal.GetFunctionPointerForDelegate(_logDel),
            OnStatusJson = Marshal.GetFunctionPointerForDelegate(_statusJsonDel),
            OnAuxData = _auxDataDel is not null ? Marshal.GetFunctionPointerForDelegate(_auxDataDel) : IntPtr.Zero,
        };

        // Start fails on a zero return or a null handle. In that case the aux channel is disposed
        // and _pipelineInitFailed is set, which also keeps ApplyLocalization showing the failure
        // text.
        if (NativeMethods.Osmium_StartClientEmbedded(
                _launchArgs.Transport,
                swapChainPanelPtr,
                pixW,
                pixH,
                renderScale,
                ref cfg,
                ref callbacks,
                out var handle) == 0 || handle == IntPtr.Zero)
        {
            DisposeAuxTransferChannel();
            _pipelineInitFailed = true;
            WaitingProgressRing.IsActive = false;
            WaitingProgressRing.Visibility = UiVisibility.Collapsed;
            WaitingVideoText.Text = LocalizationService.GetString("Session_PipelineInitFailed");
            return;
        }

        _clientHandle = handle;
        // The cursor shape callback can only be registered once a handle exists, and it is kept in
        // a field for the same lifetime reason as the others.
        _cursorShapeDel = shapeId =>
        {
            if (_isClosed || _remoteSessionEnded)
                return;
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_isClosed || _remoteSessionEnded)
                    return;
                _remoteCursorShape = shapeId;
                ApplyRemoteCursorShapeToSurface();
            });
        };
        NativeMethods.Osmium_ClientSetCursorShapeCallback(handle, _cursorShapeDel);
        // The launcher is told about the handle before the steps that depend on it run.
        _launchArgs.OnClientHandleReady?.Invoke(handle);
        // FPS mode -2 is recomputed here because the earlier attempt had no client handle.
        if (_fpsPreference == -2)
            UpdateEffectiveFps();
        StartAuxTransferAfterSessionReady();
        DispatcherQueue.TryEnqueue(UpdateVideoSwapChainSize);
        SyncKeyboardHookAndCursorCapture();
        // Virtual audio is sent only when the speaker or the mic is enabled; a blank microphone id
        // is passed as null.
        if (_virtualSpeakerEnabled || _virtualMicEnabled)
        {
            NativeMethods.Osmium_ClientSetVirtualAudio(
                _clientHandle,
                _virtualSpeakerEnabled ? 1 : 0,
                _virtualMicEnabled ? 1 : 0,
                string.IsNullOrWhiteSpace(_selectedLocalMicId) ? null : _selectedLocalMicId);
        }
    }

    /// <summary>
    /// Parses one host status JSON message, replaces _hostStatus with it, and updates the UI to
    /// match.
    /// </summary>
    private void ApplyHostStatusJson(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<HostSessionStatusDto>(json);
            if (dto is null)
                return;
            var prevNativeW = _hostStatus.NativeWidth;
            var prevNativeH = _hostStatus.NativeHeight;
            // Only a change in native resolution counts as a host state change here.
            var hostStateChanged = dto.NativeWidth != prevNativeW ||
                                   dto.NativeHeight != prevNativeH;
            // An action counts as new when LastAction is non-empty and either its positive
            // sequence number changed or its text changed. For example, SAS_SENT arriving again
            // with seq 5 then 6 fires again.
            var hostActionChanged = !string.IsNullOrEmpty(dto.LastAction) &&
                                    ((dto.LastActionSeq > 0 && dto.LastActionSeq != _hostStatus.LastActionSeq) ||
                                     dto.LastAction != _hostStatus.LastAction);
            // While a display switch is pending, the host's reported index is overridden with the
            // requested one, so the tabs do not flip back. The override ends when the host reports
            // that index, or once more than 1200 ms have passed since the switch.
            if (_pendingDisplaySwitchIndex >= 0)
            {
                if (dto.ActiveDisplayIndex == _pendingDisplaySwitchIndex ||
                    Environment.TickCount64 - _lastDisplaySwitchTickMs > 1200)
                    _pendingDisplaySwitchIndex = -1;
                else
                    dto.ActiveDisplayIndex = _pendingDisplaySwitchIndex;
            }

            _hostStatus = dto;
            if (_fpsPreference == -1 || _fpsPreference == -2)
                UpdateEffectiveFps();
            RefreshVideoParamsForRoute(renderedOnStableRoute: false);
            // Stream size from status is cached only when none is cached yet, so the size from the
            // started callback wins.
            if (dto.StreamWidth > 0 && dto.StreamHeight > 0 && _cachedStreamWidth <= 0)
            {
                _cachedStreamWidth = dto.StreamWidth;
                _cachedStreamHeight = dto.StreamHeight;
            }
            RefreshTargetMouseSamplingHz();
            RebuildDisplayTabsIfChanged();
            if (hostStateChanged && dto.NativeWidth > 0 && dto.NativeHeight > 0)
            {
                // A scale below 100% with no custom size becomes even pixel dimensions with a
                // 320x180 floor. For example, 1366x768 at 50% gives 683 and 384, and `& ~1` turns
                // 683 into 682.
                if (_targetCustomWidth <= 0 && _targetCustomHeight <= 0 && _targetScalePercent > 0 && _targetScalePercent < 100)
                {
                    _targetCustomWidth = Math.Max(320, ((int)Math.Round(dto.NativeWidth * _targetScalePercent / 100d)) & ~1);
                    _targetCustomHeight = Math.Max(180, ((int)Math.Round(dto.NativeHeight * _targetScalePercent / 100d)) & ~1);
                    SendUpdatedVideoParams();
                }
                RebuildScaleOptions(dto.NativeWidth, dto.NativeHeight);
                if (dto.StreamWidth > 0 && dto.StreamHeight > 0)
                    TryAdaptWindowSizeToHostAspect(dto.StreamWidth, dto.StreamHeight, !_hasAdaptedToStreamAspect, markAdapted: true);
            }

            // The lock pill appears whenever the host needs secure desktop input. Its text says
            // the screen is locked or that a secure desktop is showing.
            HostLockedPillBorder.Visibility = dto.RequiresSecureDesktopInput ? UiVisibility.Visible : UiVisibility.Collapsed;
            HostLockedPill.Text = LocalizationService.GetString(dto.ScreenLocked ? "Session_ScreenLocked" : "Session_SecureDesktop");
            // Called on every status update; the method itself guards so it does its work only
            // once.
            RestoreSavedSessionState();
            SyncPrivacyScreenMenu();
            SyncHdrAvailabilityFromHostStatus(dto.HostHdrEnabled);
            UpdateHostDriverStatusUi();
            SyncKeyboardHookAndCursorCapture();
            if (hostActionChanged)
            {
                // After audio-related actions, the host's actual speaker and mic state overwrite
                // the local toggles.
                var audioStateAction = dto.LastAction is "AUDIO_UPDATED"
                    or "AUDIO_DRIVER_UNAVAILABLE"
                    or "VIRTUAL_SPEAKER_ROUTE_FAILED"
                    or "VIRTUAL_AUDIO_ATTACH_FAILED";
                if (audioStateAction)
                {
                    _virtualSpeakerEnabled = dto.VirtualSpeakerActive;
                    _virtualMicEnabled = dto.VirtualMicActive;
                    _isUpdatingUi = true;
                    try
                    {
                        VirtualSpeakerMenuItem.IsChecked = _virtualSpeakerEnabled;
                        VirtualMicMenuItem.IsChecked = _virtualMicEnabled;
                    }
                    finally
                    {
                        _isUpdatingUi = false;
                    }
                }

                // Known actions map to toast string keys; any other action maps to null and shows
                // no toast.
                var noticeKey = dto.LastAction switch
                {
                    "SAS_SENT" => "Session_NoticeSasSent",
                    "SAS_NEEDS_ADMIN" => "Session_NoticeSasNeedsAdmin",
                    "TASKMGR_OPENED" => "Session_NoticeTaskMgrOpened",
                    "PRIVACY_SCREEN_UNAVAILABLE" => "Session_PrivacyScreenUnavailable",
                    "AUDIO_DRIVER_UNAVAILABLE" => "Session_NoticeAudioDriverUnavailable",
                    "VIRTUAL_AUDIO_ATTACH_FAILED" => "Session_NoticeVirtualAudioAttachFailed",
                    "VIRTUAL_SPEAKER_ROUTE_FAILED" => "Session_NoticeVirtualSpeakerFailed",
                    "DRIVER_INSTALLED" => "Session_NoticeDriverInstalled",
                    "DRIVER_INSTALL_FAILED" => "Session_NoticeDriverInstallFailed",
                    "DRIVER_UNINSTALLED" => "Session_NoticeDriverUninstalled",
                    "DRIVER_UNINSTALL_FAILED" => "Session_NoticeDriverUninstallFailed",
                    "DRIVER_MGMT_DISABLED" => "Session_NoticeDriverMgmtDisabled",
                    "DRIVER_MGMT_DENIED" => "Session_NoticeDriverMgmtDenied",
                    _ => null
                };
                if (!string.IsNullOrEmpty(noticeKey))
                    ShowTopToast(LocalizationService.GetString(noticeKey));
            }
        }
        catch (Exception ex)
        {
            // Exceptions from parsing or from the UI updates are logged as warnings and not
            // rethrown. A failure after the assignment leaves the new _hostStatus in place.
            App.Engine.Logging.Warn("Parse HostStatusJson failed: " + ex.Message);
        }
    }

    private void RestoreSavedSessionState()
    {
        // Waits until the first frame has been seen and a handle exists. The done flag is set
        // before any action, so it runs once even if an action throws.
        if (_sessionRestoreDone || !_firstVideoFrameSeen || _clientHandle == IntPtr.Zero)
            return;
        _sessionRestoreDone = true;

        // With auto bitrate on and no explicit target size, params are resent only when the native
        // size differs from 1920x1080; for example, 2560x1440 sends and 1920x1080 does not.
        var hasExplicitTargetSize = _targetCustomWidth > 0 && _targetCustomHeight > 0;
        if (_autoAdjustBitrate && !hasExplicitTargetSize &&
            _hostStatus.NativeWidth > 0 && _hostStatus.NativeHeight > 0 &&
            (_hostStatus.NativeWidth != 1920 || _hostStatus.NativeHeight != 1080))
        {
            SendUpdatedVideoParams();
        }
        // The saved display is switched to only if it is not already active and the host lists a
        // display with that index.
        if (_displayIndex >= 0 && _displayIndex != _hostStatus.ActiveDisplayIndex &&
            _hostStatus.Displays.Any(d => d.Index == _displayIndex))
        {
            SwitchToHostDisplay(_displayIndex);
        }
        // The privacy screen is re-enabled only when it is wanted, the host allows it, it is not
        // already active, and no secure desktop input is required.
        if (_privacyScreenWanted && _hostStatus.AllowPrivacyScreen &&
            !_hostStatus.PrivacyScreenActive && !_hostStatus.RequiresSecureDesktopInput)
        {
            NativeMethods.Osmium_ClientSendSystemAction(_clientHandle, (int)SystemActionKind.PrivacyScreenEnable);
        }
    }
}
