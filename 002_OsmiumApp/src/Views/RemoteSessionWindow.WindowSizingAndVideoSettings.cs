/*
 * Sizes the session window to the host stream's aspect ratio and remembers the user's restored
 * size. Once a size is remembered, automatic resizing stops. Builds the FPS, resolution-scale and
 * local-microphone radio menus, and derives the resolution, bitrate, HDR and YUV444 values sent to
 * the native client. Decides from shared focus, flyout and session flags when to capture the
 * cursor and keep the low-level keyboard hook. Also tracks mutual session confirmation with the
 * coordinator and turns session-end codes into localized text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.Storage.Pickers;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Osmium.Core.Services;
using Osmium.App.Services;
using Osmium.App.Helpers;


namespace Osmium.App.Views;

public sealed partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Records the restored window size in DPI-independent units, where 96 DPI is scale 1.0. Does
    /// nothing in fullscreen or when the presenter is not an overlapped one.
    /// </summary>
    private void CaptureWindowPlacement()
    {
        if (_isFullscreen)
            return;
        if (_appWindow?.Presenter is not OverlappedPresenter presenter)
            return;

        // While maximized, the last restored size is kept and only flagged as maximized. If no
        // non-maximized placement exists yet, nothing is recorded.
        if (presenter.State == OverlappedPresenterState.Maximized)
        {
            if (_lastWindowPlacement is { IsMaximized: false } remembered)
                _lastWindowPlacement = remembered with { IsMaximized = true };
            return;
        }

        if (presenter.State != OverlappedPresenterState.Restored)
            return;

        // Returning to restored after a maximized placement sets _hasRememberedWindowSize, which
        // makes TryAdaptWindowSizeToHostAspect and VerifyAndTrimVideoViewportAspect return early
        // from then on.
        if (_lastWindowPlacement?.IsMaximized == true)
            _hasRememberedWindowSize = true;

        var size = _appWindow.Size;
        uint dpi = GetDpiForWindow(_hwnd);
        // Example: at 144 DPI, dpiScale is 1.5, so a 1920x1080 physical window is stored as
        // 1280x720.
        double dpiScale = dpi > 0 ? dpi / 96.0 : 1.0;
        int logicalW = (int)Math.Round(size.Width / dpiScale);
        int logicalH = (int)Math.Round(size.Height / dpiScale);
        // Sizes under 360x320 logical are ignored, so the previous placement stays.
        if (logicalW >= 360 && logicalH >= 320)
            _lastWindowPlacement = new RemoteSessionWindowSize(logicalW, logicalH) { IsMaximized = false };
    }
    /// <summary>
    /// Resizes the window so its video area follows the host's aspect ratio, never larger than the
    /// host and capped to 90% of the display work area. The resize is followed by a deferred trim
    /// pass after layout.
    /// </summary>
    private void TryAdaptWindowSizeToHostAspect(int hostW, int hostH, bool recenter, bool markAdapted = false)
    {
        if (_isClosed || _appWindow == null || _hasRememberedWindowSize || _isFullscreen)
            return;
        // Host sizes under 64 on either axis are treated as not yet known.
        if (hostW < 64 || hostH < 64)
            return;
        // While maximized or minimized, the host size is still recorded as handled without
        // resizing, so a later call with the same size is skipped as well.
        if (_appWindow.Presenter is OverlappedPresenter presenter
            && presenter.State != OverlappedPresenterState.Restored)
        {
            _lastAutoSizedHostW = hostW;
            _lastAutoSizedHostH = hostH;
            if (markAdapted)
                _hasAdaptedToStreamAspect = true;
            return;
        }
        // The same host size was already applied. The early return is skipped only when the caller
        // asks to mark adaptation that has not been marked yet.
        if (_lastAutoSizedHostW == hostW && _lastAutoSizedHostH == hostH
            && (!markAdapted || _hasAdaptedToStreamAspect))
        {
            return;
        }

        try
        {
            // The Primary fallback makes a window that is not on any display use the primary
            // display's work area.
            var display = DisplayArea.GetFromWindowId(_appWindow.Id, DisplayAreaFallback.Primary);
            if (display == null)
                return;

            var work = display.WorkArea;
            const double safeWorkW = 0.9;
            const double safeWorkH = 0.9;
            const int minContentH = 240;
            const int portraitContentW = 380;
            const int landscapeContentW = 560;

            uint dpi = _hwnd != IntPtr.Zero ? GetDpiForWindow(_hwnd) : 96;
            double dpiScale = dpi > 0 ? dpi / 96.0 : 1.0;

            // Falls back to 46 DIPs before layout has measured the title bar.
            double titleH = AppTitleBar.ActualHeight > 1 ? AppTitleBar.ActualHeight : 46;
            int titlePx = (int)Math.Round(titleH * dpiScale);
            // Portrait hosts get a minimum video width of 380 DIPs and landscape hosts 560 DIPs,
            // converted to physical pixels.
            int minContentWidthPx = (int)Math.Ceiling((hostW < hostH ? portraitContentW : landscapeContentW) * dpiScale);

            int maxContentW = Math.Max(
                minContentWidthPx,
                (int)Math.Floor(work.Width * safeWorkW));
            // Height budget is 90% of the work area minus the title bar and a 16 DIP margin, with
            // a floor of 280 pixels.
            int maxContentH = Math.Max(
                280,
                (int)Math.Floor(work.Height * safeWorkH) - titlePx - (int)Math.Round(16 * dpiScale));

            // Example at dpiScale 1.0 with a 1920x1040 work area and 46 title height: maxContentW
            // is 1728 and maxContentH is 936-46-16 = 874. For a 2560x1440 host, fitScale is
            // min(0.675, 0.607), giving 1554x874.
            double fitScale = Math.Min(
                (double)maxContentW / hostW,
                (double)maxContentH / hostH);
            // Capping at 1.0 keeps a small host, such as 1280x720 on a large display, at its
            // native size instead of enlarging it.
            double scale = Math.Min(1.0, fitScale);
            int contentW = Math.Max(minContentWidthPx, (int)Math.Round(hostW * scale));
            int contentH = Math.Max(minContentH, (int)Math.Round(contentW * (double)hostH / hostW));

            // The width and height floors can push one axis past its cap. These two passes clamp
            // that axis and recompute the other from the aspect ratio.
            if (contentH > maxContentH)
            {
                contentH = maxContentH;
                contentW = Math.Max(minContentWidthPx, (int)Math.Round(contentH * (double)hostW / hostH));
            }
            if (contentW > maxContentW)
            {
                contentW = maxContentW;
                contentH = Math.Max(minContentH, (int)Math.Round(contentW * (double)hostH / hostW));
            }

            // Cached before the resize so repeated calls for the same host size return early.
            _lastAutoSizedHostW = hostW;
            _lastAutoSizedHostH = hostH;
            if (markAdapted)
                _hasAdaptedToStreamAspect = true;

            int targetClientW = contentW;
            // The client height adds the title bar row on top of the video height.
            int targetClientH = contentH + titlePx;

            // Outer window size (incl. borders) must follow stream aspect.
            if (_hwnd != IntPtr.Zero && GetWindowRect(_hwnd, out var outerRect)
                && GetClientRect(_hwnd, out var clientRect)
                && outerRect.Right > outerRect.Left && clientRect.Bottom > clientRect.Top)
            {
                // Border padding is the outer size minus the client size, clamped to zero, so the
                // outer rectangle carries the desired client area.
                int borderPadX = (outerRect.Right - outerRect.Left) - (clientRect.Right - clientRect.Left);
                int borderPadY = (outerRect.Bottom - outerRect.Top) - (clientRect.Bottom - clientRect.Top);
                if (borderPadX < 0)
                    borderPadX = 0;
                if (borderPadY < 0)
                    borderPadY = 0;
                int targetOuterW = targetClientW + borderPadX;
                int targetOuterH = targetClientH + borderPadY;
                // SWP_NOMOVE keeps the current position, and SWP_NOACTIVATE avoids stealing focus.
                SetWindowPos(_hwnd, IntPtr.Zero, 0, 0, targetOuterW, targetOuterH,
                    SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE);
            }
            else
            {
                // Used when the Win32 rectangles are not available.
                _appWindow.ResizeClient(new Windows.Graphics.SizeInt32(targetClientW, targetClientH));
            }

            if (recenter)
                WindowManagerHelper.CenterWindowOnScreen(_appWindow, targetClientW, targetClientH);

            // Deferred to the dispatcher so layout has run at the new size before the video
            // panel's actual size is measured.
            DispatcherQueue.TryEnqueue(() =>
            {
                VerifyAndTrimVideoViewportAspect(hostW, hostH, recenter);
                UpdateVideoSwapChainSize();
                UpdateCachedVideoSurfaceBounds();
            });
        }
        catch
        {
        }
    }
    /// <summary>
    /// Second pass after layout: measures the video panel in device pixels and adjusts only the
    /// outer height by the gap to the height the host aspect requires.
    /// </summary>
    private void VerifyAndTrimVideoViewportAspect(int hostW, int hostH, bool recenter)
    {
        if (_isClosed || _isFullscreen || _hasRememberedWindowSize
            || _hwnd == IntPtr.Zero || _appWindow == null
            || hostW <= 0 || hostH <= 0)
            return;
        if (_appWindow.Presenter is OverlappedPresenter presenter
            && presenter.State != OverlappedPresenterState.Restored)
            return;

        double vw = VideoSwapChainPanel.ActualWidth;
        double vh = VideoSwapChainPanel.ActualHeight;
        if (vw < 64 || vh < 64)
            return;

        // The X composition scale is used for both axes. The XamlRoot rasterization scale is the
        // fallback while composition scale is still unset (0.1 or less).
        float scaleX = VideoSwapChainPanel.CompositionScaleX > 0.1f
            ? VideoSwapChainPanel.CompositionScaleX
            : (float)(VideoSwapChainPanel.XamlRoot?.RasterizationScale ?? 1.0);
        int deviceViewportW = (int)Math.Round(vw * scaleX);
        int deviceViewportH = (int)Math.Round(vh * scaleX);

        // Example: a panel 1280 device pixels wide with a 2560x1440 host expects 720. If the panel
        // is 700 tall, heightDelta is 20 and the window grows by 20.
        int expectedViewportH = Math.Max(200, (int)Math.Round(deviceViewportW * (double)hostH / hostW));
        int heightDelta = expectedViewportH - deviceViewportH;
        // With integer values this returns only on an exact match, so a 1 pixel difference still
        // resizes.
        if (Math.Abs(heightDelta) < 1)
            return;
        {
            if (GetWindowRect(_hwnd, out var rect))
            {
                int outerW = rect.Right - rect.Left;
                // The outer height never drops below 320 physical pixels. The width is kept as is.
                int outerH = Math.Max(320, rect.Bottom - rect.Top + heightDelta);
                SetWindowPos(_hwnd, IntPtr.Zero, 0, 0, outerW, outerH,
                    SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE);
                if (recenter)
                    WindowManagerHelper.CenterWindowOnScreen(_appWindow, outerW, outerH);
                UpdateVideoSwapChainSize();
                UpdateCachedVideoSurfaceBounds();
            }
        }
    }
    /// <summary>
    /// Builds one near-opaque black shadow TextBlock per TextBlock in the OSD panel, in the same
    /// order, copying font and visibility. SyncOsdShadow later pairs the two panels by child index.
    /// </summary>
    private void InitializeOsdShadowLayer()
    {
        OsdShadowPanel.Children.Clear();
        var shadowBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(232, 0, 0, 0));
        foreach (UIElement child in OsdTextPanel.Children)
        {
            if (child is not TextBlock t)
                continue;
            OsdShadowPanel.Children.Add(new TextBlock
            {
                FontSize = t.FontSize,
                FontWeight = t.FontWeight,
                Foreground = shadowBrush,
                Visibility = t.Visibility,
                IsHitTestVisible = false
            });
        }
    }
    private void SyncOsdShadow()
    {
        // Only indexes present in both panels are synced, and pairs where either child is not a
        // TextBlock are skipped.
        int n = Math.Min(OsdTextPanel.Children.Count, OsdShadowPanel.Children.Count);
        for (int i = 0; i < n; i++)
        {
            if (OsdTextPanel.Children[i] is not TextBlock main)
                continue;
            if (OsdShadowPanel.Children[i] is not TextBlock shadow)
                continue;
            shadow.Text = main.Text;
            shadow.Visibility = main.Visibility;
        }
    }
    /// <summary>
    /// Sentinels -1 (follow host) and -2 (local display) get localized labels. Appending the
    /// current preference and applying Distinct adds a nonstandard stored value, such as 75, as a
    /// last entry without duplicating a listed one.
    /// </summary>
    private void PopulateFpsMenu()
    {
        int[] fpsOptions = [-1, -2, 30, 60, 90, 120, 144, 165, 240];
        MenuSubFps.Items.Clear();

        foreach (var fps in fpsOptions.Append(_fpsPreference).Distinct())
        {
            string label = fps switch
            {
                -2 => LocalizationService.GetString("Set_FpsLocalDisplay"),
                -1 => LocalizationService.GetString("Set_FpsFollowHost"),
                _ => $"{fps} FPS"
            };
            var item = new RadioMenuFlyoutItem
            {
                Text = label,
                GroupName = "FpsGroup",
                Tag = fps,
                IsChecked = fps == _fpsPreference
            };
            item.Click += FpsMenuItem_Click;
            MenuSubFps.Items.Add(item);
        }
    }
    private void RebuildScaleOptions(int nativeW, int nativeH)
    {
        // The previous flag value is restored in finally, so a nested call does not clear
        // _isUpdatingUi early.
        bool wasUpdating = _isUpdatingUi;
        _isUpdatingUi = true;
        try
        {
            // Native size is floored at 640x360 before any option is derived from it.
            nativeW = Math.Max(640, nativeW);
            nativeH = Math.Max(360, nativeH);
            _lastScaleNativeW = nativeW;
            _lastScaleNativeH = nativeH;
            HostNativeResMenuItem.Text = LocalizationService.Format("Session_NativeResFmt", nativeW, nativeH);

            var options = new List<ScaleOption>
            {
                new(LocalizationService.Format("Session_ScaleNativeFmt", nativeW, nativeH), 100, nativeW, nativeH)
            };

            foreach (int percent in new[] { 85, 75, 60, 50, 35 })
            {
                // The & ~1 mask rounds down to an even size. Example: native 2560x1440 gives
                // 2176x1224 at 85% and 896x504 at 35%, with floors of 320x180.
                int tw = Math.Max(320, (int)Math.Round(nativeW * percent / 100.0) & ~1);
                int th = Math.Max(180, (int)Math.Round(nativeH * percent / 100.0) & ~1);
                if (tw < nativeW && th < nativeH)
                    options.Add(new ScaleOption(LocalizationService.Format("Session_ScalePercentFmt", percent, tw, th), percent, tw, th));
            }

            // Fixed boxes count only when strictly smaller than native on both axes, and keep the
            // aspect ratio. Example: native 3440x1440 skips 2560x1440 and fits 1920x1080 as
            // 1920x804.
            foreach (var (boxW, boxH) in new[] { (2560, 1440), (1920, 1080), (1600, 900), (1280, 720) })
            {
                if (boxW >= nativeW || boxH >= nativeH)
                    continue;
                double fit = Math.Min(boxW / (double)nativeW, boxH / (double)nativeH);
                int fw = Math.Max(320, (int)Math.Round(nativeW * fit) & ~1);
                int fh = Math.Max(180, (int)Math.Round(nativeH * fit) & ~1);
                // A box result equal to an existing option is skipped so no size appears twice.
                if (options.Any(o => o.TargetW == fw && o.TargetH == fh))
                    continue;
                options.Add(new ScaleOption(LocalizationService.Format("Session_ScaleBoxFmt", boxW, boxH, fw, fh), 0, fw, fh));
            }

            int selectedIndex = 0;
            // A custom target is fitted into the native aspect like a box, then matched to an
            // existing option within 8 pixels. If none matches and it is below native, it is added
            // as an extra entry. Otherwise the native entry stays selected.
            if (_targetCustomWidth > 0 && _targetCustomHeight > 0)
            {
                int targetW = nativeW;
                int targetH = nativeH;
                if (nativeW > _targetCustomWidth || nativeH > _targetCustomHeight)
                {
                    double fit = Math.Min(_targetCustomWidth / (double)nativeW,
                        _targetCustomHeight / (double)nativeH);
                    targetW = Math.Max(320, (int)Math.Round(nativeW * fit) & ~1);
                    targetH = Math.Max(180, (int)Math.Round(nativeH * fit) & ~1);
                }
                int match = -1;
                for (int i = 0; i < options.Count; i++)
                {
                    if (Math.Abs(options[i].TargetW - targetW) <= 8 && Math.Abs(options[i].TargetH - targetH) <= 8)
                    {
                        match = i;
                        break;
                    }
                }
                if (match < 0 && (targetW < nativeW || targetH < nativeH))
                {
                    options.Add(new ScaleOption(
                        LocalizationService.Format("Session_ScaleBoxFmt", _targetCustomWidth, _targetCustomHeight, targetW, targetH),
                        0, targetW, targetH));
                    match = options.Count - 1;
                }
                selectedIndex = match >= 0 ? match : 0;
            }
            else
            {
                // Box entries carry Percent 0, so only native or percent entries can be selected
                // here. The fallback is index 0, the native entry.
                for (int i = 0; i < options.Count; i++)
                {
                    if (options[i].Percent > 0 && options[i].Percent == _targetScalePercent)
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            MenuSubResolution.Items.Clear();
            for (int i = 0; i < options.Count; i++)
            {
                var opt = options[i];
                var item = new RadioMenuFlyoutItem
                {
                    Text = opt.Label,
                    GroupName = "ViewScaleGroup",
                    Tag = opt,
                    IsChecked = i == selectedIndex
                };
                item.Click += ViewScaleMenuItem_Click;
                MenuSubResolution.Items.Add(item);
            }
        }
        finally
        {
            _isUpdatingUi = wasUpdating;
        }
    }
    /// <summary>
    /// Resends video parameters only when the client route crosses between cloud relay and
    /// non-relay. It waits until the host's route has the same relay status, or, if the host route
    /// is unknown, until the caller reports rendering on a stable route.
    /// </summary>
    private void RefreshVideoParamsForRoute(bool renderedOnStableRoute = false)
    {
        int route = _latestStats.TransportRoute;
        if (_clientHandle == IntPtr.Zero || route <= 0 || route == _videoParamsRoute)
            return;

        bool clientRelay = route == TransportRoutes.CloudRelay;
        int hostRoute = _hostStatus.TransportRoute;
        bool hostAlreadyStable = hostRoute > 0
            ? hostRoute == TransportRoutes.CloudRelay == clientRelay
            : renderedOnStableRoute;
        if (!hostAlreadyStable)
            return;

        int previousRoute = _videoParamsRoute;
        // The route is stored even when no send follows, so a switch between two non-relay routes
        // is absorbed silently.
        _videoParamsRoute = route;
        if (clientRelay != (previousRoute == TransportRoutes.CloudRelay))
            SendUpdatedVideoParams();
    }
    private int GetSessionBitrateLimitKbps()
    {
        // Before stats report a route, the launch route decides whether the relay limit applies.
        int route = _latestStats.TransportRoute > 0 ? _latestStats.TransportRoute : _launchArgs.TransportRoute;
        if (route != TransportRoutes.CloudRelay)
            return _maxBitrateKbps;
        // On relay, the ceiling is the lower of the configured maximum and the relay limit, with
        // the relay limit floored at the stream minimum.
        return Math.Min(_maxBitrateKbps, Math.Max(OsmiumSettings.StreamBitrateMinKbps, App.Engine.Signaling.RelayBitrateLimitKbps(_launchArgs.SessionId)));
    }
    private void OnRelayBitrateChanged(string sessionId)
    {
        // Events for other sessions are ignored. The ID comparison is case-insensitive, and the
        // send is marshalled to the UI thread.
        if (!sessionId.Equals(_launchArgs.SessionId, StringComparison.OrdinalIgnoreCase))
            return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_isClosed)
                return;
            SendUpdatedVideoParams();
        });
    }
    private void SendUpdatedVideoParams()
    {
        if (_clientHandle == IntPtr.Zero)
            return;
        // Host-reported native size wins. Otherwise the stats size, at least 1920x1080, is used.
        int nativeW = _hostStatus.NativeWidth > 0
            ? _hostStatus.NativeWidth
            : Math.Max(1920, _latestStats.NativeWidth);
        int nativeH = _hostStatus.NativeHeight > 0
            ? _hostStatus.NativeHeight
            : Math.Max(1080, _latestStats.NativeHeight);
        // A custom size of 0x0 means host-native mode. A custom size is clamped to native, so
        // 1920x1080 on a 1280x720 host sends 1280x720 as the custom size.
        bool useHostNativeMode = _targetCustomWidth <= 0 || _targetCustomHeight <= 0;
        int sendW = useHostNativeMode
            ? nativeW
            : Math.Min(_targetCustomWidth, nativeW);
        int sendH = useHostNativeMode
            ? nativeH
            : Math.Min(_targetCustomHeight, nativeH);
        int customW = useHostNativeMode ? 0 : sendW;
        int customH = useHostNativeMode ? 0 : sendH;
        // With auto-adjust on, the bitrate is derived from the send size, fps and YUV444.
        // Otherwise the user's preferred value is used.
        int autoBitrate = _autoAdjustBitrate
            ? OsmiumSettings.GetDefaultBitrateKbps(sendW, sendH, _currentFps, _enableYuv444)
            : _preferredBitrateKbps;
        _requestedBitrateKbps = Math.Clamp(autoBitrate, OsmiumSettings.StreamBitrateMinKbps, GetSessionBitrateLimitKbps());
        int relayRoute = _latestStats.TransportRoute > 0 ? _latestStats.TransportRoute : _launchArgs.TransportRoute;
        // This second relay cap has no minimum floor, so on relay the request can fall below
        // StreamBitrateMinKbps when the relay limit is lower.
        if (relayRoute == TransportRoutes.CloudRelay)
            _requestedBitrateKbps = Math.Min(_requestedBitrateKbps, App.Engine.Signaling.RelayBitrateLimitKbps(_launchArgs.SessionId));
        App.Engine.Logging.Info(
            $"Client SendUpdatedVideoParams: send={customW}x{customH} (native={nativeW}x{nativeH}), fps={_currentFps}, bitrate={_requestedBitrateKbps}kbps, hdr={(_hostStatus.HostHdrEnabled && _enableHdr ? 1 : 0)}, yuv444={(_enableYuv444 ? 1 : 0)}");
        // HDR is requested only when the host reports HDR enabled and the local setting allows it.
        NativeMethods.Osmium_ClientUpdateVideoParams(
            _clientHandle,
            customW,
            customH,
            _currentFps,
            _requestedBitrateKbps,
            _hostStatus.HostHdrEnabled && _enableHdr ? 1 : 0,
            _enableYuv444 ? 1 : 0);
    }
    private void RefreshLocalMicList()
    {
        bool wasUpdating = _isUpdatingUi;
        _isUpdatingUi = true;
        try
        {
            // Native enumeration fills at most 16 entries. Take(count) keeps only the reported
            // ones and yields none for a zero or negative count.
            var buf = new OsmiumAudioDeviceInfo[16];
            int count = NativeMethods.Osmium_EnumMicDevices(buf, buf.Length);
            _localMicDevices = buf.Take(count).ToList();

            MenuSubLocalMic.Items.Clear();
            int selectedIndex = -1;
            // A device matching the saved ID wins over the default device. If neither exists,
            // index 0 is used below.
            for (int i = 0; i < _localMicDevices.Count; i++)
            {
                var dev = _localMicDevices[i];
                if (!string.IsNullOrEmpty(_selectedLocalMicId) && dev.Id == _selectedLocalMicId)
                    selectedIndex = i;
                else if (selectedIndex < 0 && dev.IsDefault != 0)
                    selectedIndex = i;
            }

            // With no devices, a disabled placeholder is shown, the virtual mic item is disabled,
            // and the saved ID is left unchanged.
            if (_localMicDevices.Count == 0)
            {
                MenuSubLocalMic.Items.Add(new MenuFlyoutItem
                {
                    Text = LocalizationService.GetString("Session_NoLocalMic"),
                    IsEnabled = false
                });
                VirtualMicMenuItem.IsEnabled = false;
                return;
            }

            VirtualMicMenuItem.IsEnabled = true;

            int safeIndex = Math.Max(0, selectedIndex);
            // The resolved ID is written back so later refreshes keep the same selection.
            _selectedLocalMicId = _localMicDevices[safeIndex].Id;

            for (int i = 0; i < _localMicDevices.Count; i++)
            {
                var dev = _localMicDevices[i];
                var item = new RadioMenuFlyoutItem
                {
                    Text = dev.IsDefault != 0
                        ? LocalizationService.Format("Session_MicDefaultFmt", dev.Name)
                        : dev.Name,
                    GroupName = "LocalMicGroup",
                    Tag = dev.Id,
                    IsChecked = i == safeIndex
                };
                item.Click += LocalMicMenuItem_Click;
                MenuSubLocalMic.Items.Add(item);
            }
        }
        finally
        {
            _isUpdatingUi = wasUpdating;
        }
    }
    /// <summary>
    /// Mouse mode 1 is always engaged. Mode 2 is engaged only while the host reports smart
    /// fullscreen.
    /// </summary>
    private bool IsVirtualMouseEngagedNow =>
        _mouseMode == 1 || (_mouseMode == 2 && _hostStatus.SmartFullscreenEngaged);
    private bool ShouldHideLocalVideoCursor =>
        _isWindowFocused && !_isClosed && !_remoteSessionEnded && !_userPausedVirtualCapture
        && !_hostStatus.RequiresSecureDesktopInput && !_linkInterrupted
        && _openFlyoutCount == 0 && IsVirtualMouseEngagedNow;
    /// <summary>
    /// Capture additionally requires this window's handle to be the foreground window.
    /// </summary>
    private bool ShouldCaptureCursorNow =>
        ShouldHideLocalVideoCursor && IsSessionWindowForeground(out var fg) && fg == _hwnd;
    /// <summary>
    /// Re-derives cursor capture and keyboard hook state from the current flags.
    /// </summary>
    private void SyncKeyboardHookAndCursorCapture()
    {
        if (_isClosed)
            return;

        // A minimized or hidden window counts as unfocused, so capture is released.
        if (IsWindowMinimizedOrHidden())
            _isWindowFocused = false;

        if (ShouldCaptureCursorNow)
        {
            EngageCursorCapture();
            ApplyRemoteCursorShapeToSurface();
        }
        else
        {
            ReleaseCursorCapture(false);
        }

        bool sessionIsForeground = IsSessionWindowForeground(out var foreground);
        // The hook can stay installed while keys are not intercepted, for example while the cursor
        // is captured. Any swallowed remote keys are released whenever interception is not
        // allowed, such as when a text input has focus.
        bool needKeyboardHook = !_isClosed
            && ((_isWindowFocused && sessionIsForeground) || _isCursorCaptured);
        bool canIntercept = _isWindowFocused && sessionIsForeground && foreground == _hwnd
            && !_isClosed && !_remoteSessionEnded && _clientHandle != IntPtr.Zero
            && _openFlyoutCount == 0 && !IsTextInputFocused();

        SetLowLevelKeyboardHook(needKeyboardHook);
        if (!canIntercept)
            ReleaseAllSwallowedRemoteKeys(false);
    }
    /// <summary>
    /// Mutual establishment is set once on the UI thread and restarts the session clock. This
    /// session-ID comparison is case-sensitive.
    /// </summary>
    private void OnCoordinatorClientSessionEstablished(string sessionId, long startedAtUnixMs)
    {
        if (_isClosed || _remoteSessionEnded)
            return;
        if (!string.Equals(sessionId, _launchArgs.SessionId, StringComparison.Ordinal))
            return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_isClosed || _remoteSessionEnded || _sessionMutuallyEstablished)
                return;
            _sessionMutuallyEstablished = true;
            _sessionClock.Restart();
            UpdateOsdDisplay();
        });
    }
    private void NotifyClientReadyForMutualConfirm()
    {
        if (_isClosed || _remoteSessionEnded || _sessionMutuallyEstablished)
            return;
        // Interlocked.Exchange makes only the first caller send the fire-and-forget confirmation.
        if (Interlocked.Exchange(ref _clientConfirmSent, 1) == 0)
        {
            _lastConfirmRetryTickMs = Environment.TickCount64;
            _ = App.Engine.Coordinator.ConfirmClientSessionAsync(_launchArgs.SessionId);
        }
        // Checks the coordinator synchronously in case establishment was already reported. Here
        // the clock is restarted only if it is not already running.
        if (App.Engine.Coordinator.IsClientSessionEstablished(_launchArgs.SessionId))
        {
            _sessionMutuallyEstablished = true;
            if (!_sessionClock.IsRunning)
                _sessionClock.Restart();
        }
    }
    private void OnCoordinatorClientSessionEnded(string reason)
    {
        if (_isClosed)
            return;
        // The end reason is handled on the UI thread.
        DispatcherQueue.TryEnqueue(() => HandleRemoteSessionEnded(reason));
    }
    private static string BuildSessionEndedText(string? msg)
    {
        // An empty reason, or one containing "Host ended" in any case, maps to the plain
        // ended-by-host text. Unknown codes are shown verbatim inside a format string.
        if (string.IsNullOrWhiteSpace(msg) || msg.Contains("Host ended", StringComparison.OrdinalIgnoreCase))
            return LocalizationService.GetString("Session_EndedByHost");
        string m = msg.Trim();
        if (m == "HOST_CAPTURE_INIT_FAILED")
            return LocalizationService.GetString("Session_EndedHostCaptureFailed");
        // The hardware-encoder and encoder codes may carry ":arg". The localized message includes
        // the argument only when it is non-empty and not AUTO.
        if (m.StartsWith("HOST_HW_ENCODER_UNAVAILABLE", StringComparison.Ordinal))
        {
            string argHw = ExtractEndedCodeArg(m);
            return string.IsNullOrEmpty(argHw)
                ? LocalizationService.GetString("Session_EndedHostHwEncoderUnavailable")
                : LocalizationService.Format("Session_EndedHostHwEncoderUnavailableFmt", argHw);
        }
        if (m.StartsWith("HOST_ENCODER_UNSUPPORTED", StringComparison.Ordinal))
        {
            string arg = ExtractEndedCodeArg(m);
            return string.IsNullOrEmpty(arg)
                ? LocalizationService.GetString("Session_EndedHostEncoderUnsupported")
                : LocalizationService.Format("Session_EndedHostEncoderUnsupportedFmt", arg);
        }
        if (m.StartsWith("HOST_ENCODER_INIT_FAILED", StringComparison.Ordinal))
        {
            string arg = ExtractEndedCodeArg(m);
            return string.IsNullOrEmpty(arg)
                ? LocalizationService.GetString("Session_EndedHostEncoderFailed")
                : LocalizationService.Format("Session_EndedHostEncoderFailedFmt", arg);
        }
        return LocalizationService.Format("Session_EndedFmt", m);
    }
    private static string ExtractEndedCodeArg(string code)
    {
        // Example: "HOST_ENCODER_UNSUPPORTED: abc " yields "abc". A missing colon, a trailing
        // colon or an "auto" argument yields empty.
        int colon = code.IndexOf(':');
        if (colon < 0 || colon + 1 >= code.Length)
            return string.Empty;
        string arg = code[(colon + 1)..].Trim();
        return string.Equals(arg, "AUTO", StringComparison.OrdinalIgnoreCase) ? string.Empty : arg;
    }
}
