using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Osmium.App.Services;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Windows.ApplicationModel.DataTransfer;

namespace Osmium.App.Views;

// Members the RemoteSessionWindow parts call that the first commit defines in no part:
// the top toast, the OSD, the debug dialog, cursor capture and raw mouse input.
public sealed partial class RemoteSessionWindow
{
    // ---- Top toast ----

    private void ShowTopToast(string text) => ShowTopToast(text, allowDuplicate: false);

    /// <summary>
    /// Shows text in the banner above the video and restarts its hide timer; unless allowDuplicate,
    /// the same text already on screen only restarts the timer.
    /// </summary>
    private void ShowTopToast(string text, bool allowDuplicate)
    {
        if (_isClosed || string.IsNullOrEmpty(text))
            return;

        _toastHideTimer.Stop();
        bool alreadyShown = TopToastBanner.Visibility == Visibility.Visible && TopToastBanner.Opacity > 0.99;
        if (alreadyShown && !allowDuplicate && TopToastText.Text == text)
        {
            _toastHideTimer.Start();
            return;
        }

        TopToastText.Text = text;
        TopToastBanner.Visibility = Visibility.Visible;
        if (!alreadyShown)
            AnimateTopToast(fromY: -24, toY: 0, toOpacity: 1, onCompleted: null);
        _toastHideTimer.Start();
    }

    private void HideTopToastAnimated()
    {
        _toastHideTimer.Stop();
        if (_isClosed || TopToastBanner.Visibility != Visibility.Visible)
            return;
        AnimateTopToast(fromY: 0, toY: -24, toOpacity: 0, onCompleted: () =>
        {
            // A toast shown while the hide animation ran keeps the banner visible.
            if (TopToastBanner.Opacity < 0.01)
                TopToastBanner.Visibility = Visibility.Collapsed;
        });
    }

    private void AnimateTopToast(double fromY, double toY, double toOpacity, Action? onCompleted)
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(180));
        var slide = new DoubleAnimation { From = fromY, To = toY, Duration = duration };
        Storyboard.SetTarget(slide, TopToastTranslate);
        Storyboard.SetTargetProperty(slide, "Y");
        var fade = new DoubleAnimation { To = toOpacity, Duration = duration };
        Storyboard.SetTarget(fade, TopToastBanner);
        Storyboard.SetTargetProperty(fade, "Opacity");
        var storyboard = new Storyboard();
        storyboard.Children.Add(slide);
        storyboard.Children.Add(fade);
        if (onCompleted is not null)
            storyboard.Completed += (_, _) => onCompleted();
        storyboard.Begin();
    }

    // ---- OSD and title bar statistics ----

    private void UiTimer_Tick(DispatcherQueueTimer sender, object args)
    {
        if (_isClosed || _remoteSessionEnded)
            return;
        UpdateOsdDisplay();
    }

    private static string FormatTransportRouteLabel(int route) => route switch
    {
        1 or 2 => LocalizationService.GetString("Session_RouteDirect"),
        3 => LocalizationService.GetString("Session_RouteWebRtc"),
        TransportRoutes.CloudRelay => LocalizationService.GetString("Session_RouteRelay"),
        _ => LocalizationService.GetString("Session_RouteConnecting")
    };

    /// <summary>
    /// Fills the OSD lines and the title bar figures from the latest stats and host status; the
    /// detail level setting decides which OSD lines are shown.
    /// </summary>
    private void UpdateOsdDisplay()
    {
        if (_isClosed)
            return;

        var stats = _latestStats;
        int route = stats.TransportRoute > 0 ? stats.TransportRoute : _launchArgs.TransportRoute;
        string routeLabel = FormatTransportRouteLabel(route);
        int nativeW = stats.NativeWidth > 0 ? stats.NativeWidth : _hostStatus.NativeWidth;
        int nativeH = stats.NativeHeight > 0 ? stats.NativeHeight : _hostStatus.NativeHeight;
        int streamW = stats.VideoWidth > 0 ? stats.VideoWidth : _cachedStreamWidth;
        int streamH = stats.VideoHeight > 0 ? stats.VideoHeight : _cachedStreamHeight;
        var elapsed = _sessionClock.Elapsed;
        string duration = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        string peer = !string.IsNullOrWhiteSpace(stats.PeerEndpoint) ? stats.PeerEndpoint : _launchArgs.ActiveEndpoint;
        string mouse = LocalizationService.GetString(_mouseMode switch
        {
            1 => "Session_UseVirtualMouse",
            2 => "Session_SmartMode",
            _ => "Session_UseControllerMouse"
        });

        OsdConnTypeText.Text = LocalizationService.Format("Session_DbgLineRouteFmt", routeLabel);
        OsdLatencyText.Text = LocalizationService.Format("Session_OsdLatencyFmt", stats.RttMs);
        OsdNativeResText.Text = LocalizationService.Format("Session_DbgLineNativeFmt", nativeW, nativeH);
        OsdStreamResText.Text = LocalizationService.Format("Session_DbgLineStreamFmt", streamW, streamH);
        OsdFpsText.Text = LocalizationService.Format("Session_OsdFpsFmt", $"{stats.Fps:F0}", _currentFps);
        OsdBitrateText.Text = LocalizationService.Format("Session_OsdBitrateFmt", $"{stats.BitrateMbps:F1}");
        OsdDurationText.Text = LocalizationService.Format("Session_DbgLineDurationFmt", duration);
        OsdPacketLossText.Text = LocalizationService.Format("Session_OsdPacketLossFmt", $"{stats.PacketLossPercent:F2}");
        OsdDecodeText.Text = LocalizationService.Format("Session_OsdDecodeFmt", $"{stats.DecodeLatencyMs:F1}");
        OsdCodecText.Text = LocalizationService.Format("Session_OsdCodecFmt", stats.CodecName ?? string.Empty, stats.DecoderName ?? string.Empty);
        OsdMouseText.Text = LocalizationService.Format("Session_OsdMouseFmt", mouse);
        OsdPeerText.Text = LocalizationService.Format("Session_DbgLinePeerFmt", peer);

        // Compact: route, latency, frame rate. Standard adds stream size, bitrate, loss and
        // duration. Detailed shows every line.
        var level = SettingsService.Settings.OsdDetailLevel;
        var standard = level >= OsdDetailLevel.Standard ? Visibility.Visible : Visibility.Collapsed;
        var detailed = level >= OsdDetailLevel.Detailed ? Visibility.Visible : Visibility.Collapsed;
        OsdStreamResText.Visibility = standard;
        OsdBitrateText.Visibility = standard;
        OsdPacketLossText.Visibility = standard;
        OsdDurationText.Visibility = standard;
        OsdNativeResText.Visibility = detailed;
        OsdDecodeText.Visibility = detailed;
        OsdCodecText.Visibility = detailed;
        OsdMouseText.Visibility = detailed;
        OsdPeerText.Visibility = detailed;
        SyncOsdShadow();

        TitleLatencyText.Text = $"{stats.RttMs} ms  ";
        TitleBitrateText.Text = $"{stats.BitrateMbps:F1} Mbps  ";
        TitlePacketLossText.Text = $"{stats.PacketLossPercent:F1}%  ";
        TitleFpsText.Text = $"{stats.Fps:F0} FPS  ";
        TitleRouteText.Text = routeLabel;
    }

    private void SyncStreamBitratePreferenceMenu()
    {
        SessionBitrateMenuItem.Text = LocalizationService.GetString("Set_BitrateTitle")
            + $" ({_preferredBitrateKbps / 1000.0:0.#} Mbps)…";
    }

    // ---- Debug dialog ----

    /// <summary>
    /// Shows selectable text with a Copy button; cursor capture and held remote input are released
    /// while the dialog is open, as for the session menu.
    /// </summary>
    private async Task ShowCopyableInfoDialogAsync(string title, string text, string? subtitle)
    {
        if (_isClosed || RootSessionGrid.XamlRoot is null)
            return;

        var panel = new StackPanel { Spacing = 8 };
        if (!string.IsNullOrEmpty(subtitle))
            panel.Children.Add(new TextBlock { Text = subtitle, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 380,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12.0,
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.Wrap
            }
        });

        var dialog = new ContentDialog
        {
            XamlRoot = RootSessionGrid.XamlRoot,
            RequestedTheme = RootSessionGrid.ActualTheme,
            Title = title,
            Content = panel,
            PrimaryButtonText = LocalizationService.GetString("Session_CopyDebugInfo"),
            CloseButtonText = LocalizationService.GetString("Dialog_Ok"),
            DefaultButton = ContentDialogButton.Close
        };

        _openFlyoutCount++;
        ReleaseCursorCapture(false);
        ReleaseHeldRemoteInput(includeKeys: false);
        SyncKeyboardHookAndCursorCapture();
        try
        {
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                var package = new DataPackage();
                package.SetText(text);
                Clipboard.SetContent(package);
                ShowTopToast(LocalizationService.GetString("Session_ToastDebugCopied"));
            }
        }
        catch (Exception ex)
        {
            App.Engine.Logging.Warn($"Could not show the info dialog: {ex.Message}");
        }
        finally
        {
            if (_openFlyoutCount > 0)
                _openFlyoutCount--;
            if (!_isClosed && _openFlyoutCount == 0)
            {
                VideoInputSurface.Focus(FocusState.Programmatic);
                SyncKeyboardHookAndCursorCapture();
            }
        }
    }

    // ---- Cursor capture ----

    /// <summary>
    /// Pins the local cursor to one pixel at the centre of the video surface and blanks it, so the
    /// raw mouse deltas drive the remote pointer.
    /// </summary>
    private void EngageCursorCapture()
    {
        if (_hwnd == nint.Zero || _surfWidthPx <= 1 || _surfHeightPx <= 1)
            return;

        var centre = new NativePoint { X = _surfLeftPx + _surfWidthPx / 2, Y = _surfTopPx + _surfHeightPx / 2 };
        if (!ClientToScreen(_hwnd, ref centre))
            return;
        var clip = new NativeRect { Left = centre.X, Top = centre.Y, Right = centre.X + 1, Bottom = centre.Y + 1 };
        // Windows drops the clip on activation changes, so it is set again on every sync.
        if (!ClipCursor(ref clip))
            return;
        SetCursorPos(centre.X, centre.Y);

        if (_isCursorCaptured)
            return;
        lock (_mousePacerLock)
        {
            _pendingRelX = 0;
            _pendingRelY = 0;
            _hasPendingAbsMove = false;
        }
        _isCursorCaptured = true;
        SetBlankClassCursors(true);
    }

    /// <summary>
    /// Frees the cursor. releaseVirtualToUser marks a user's own release, so virtual mouse capture
    /// stays paused until the user clicks into the video or presses the shortcut again.
    /// </summary>
    private void ReleaseCursorCapture(bool releaseVirtualToUser)
    {
        if (releaseVirtualToUser && IsVirtualMouseEngagedNow)
            _userPausedVirtualCapture = true;
        bool wasCaptured = _isCursorCaptured;
        ReleaseCursorCaptureWin32();
        if ((wasCaptured || releaseVirtualToUser) && !_isClosed)
            ApplyRemoteCursorShapeToSurface();
    }

    /// <summary>The Win32 half of the release, safe to run inside the window procedure.</summary>
    private void ReleaseCursorCaptureWin32()
    {
        if (!_isCursorCaptured)
            return;
        _isCursorCaptured = false;
        ClipCursor(nint.Zero);
        SetBlankClassCursors(false);
        lock (_mousePacerLock)
        {
            _pendingRelX = 0;
            _pendingRelY = 0;
        }
    }

    /// <summary>
    /// Shows the host's cursor shape (an IDC_* id) over the video, or the blank cursor while the
    /// local cursor is captured or hidden for the virtual mouse.
    /// </summary>
    private void ApplyRemoteCursorShapeToSurface()
    {
        if (_isClosed)
            return;

        if (_isCursorCaptured || ShouldHideLocalVideoCursor)
        {
            VideoInputSurface.CustomCursor = EnsureWinUiBlankCursor();
            return;
        }

        if (!_remoteInputCursors.TryGetValue(_remoteCursorShape, out var cursor))
        {
            cursor = InputSystemCursor.Create(_remoteCursorShape switch
            {
                32513 => InputSystemCursorShape.IBeam,
                32514 => InputSystemCursorShape.Wait,
                32515 => InputSystemCursorShape.Cross,
                32516 => InputSystemCursorShape.UpArrow,
                32642 => InputSystemCursorShape.SizeNorthwestSoutheast,
                32643 => InputSystemCursorShape.SizeNortheastSouthwest,
                32644 => InputSystemCursorShape.SizeWestEast,
                32645 => InputSystemCursorShape.SizeNorthSouth,
                32646 => InputSystemCursorShape.SizeAll,
                32648 => InputSystemCursorShape.UniversalNo,
                32649 => InputSystemCursorShape.Hand,
                32650 => InputSystemCursorShape.AppStarting,
                32651 => InputSystemCursorShape.Help,
                _ => InputSystemCursorShape.Arrow
            });
            _remoteInputCursors[_remoteCursorShape] = cursor;
        }
        VideoInputSurface.CustomCursor = cursor;
    }

    /// <summary>Drops the cached cursors after a DPI or cursor scheme change and applies the shape again.</summary>
    private void InvalidateDynamicRemoteCursors()
    {
        VideoInputSurface.CustomCursor = null;
        foreach (var cursor in _remoteInputCursors.Values)
            cursor.Dispose();
        _remoteInputCursors.Clear();
        ApplyRemoteCursorShapeToSurface();
    }

    // ---- Raw mouse input (WM_INPUT) ----

    /// <summary>
    /// While the cursor is captured, relative motion is queued for the mouse pacer and buttons and
    /// wheel go straight to the host; otherwise only button releases are forwarded, so a button
    /// let go outside the video does not stay held on the host.
    /// </summary>
    private void ProcessRawMouseInput(nint lParam)
    {
        uint size = (uint)Marshal.SizeOf<RawInputMousePacket>();
        if (GetRawInputData(lParam, RidInput, out var packet, ref size, (uint)Marshal.SizeOf<RawInputHeader>()) == uint.MaxValue
            || packet.Header.Type != RimTypeMouse)
            return;

        var mouse = packet.Mouse;
        ushort bf = mouse.ButtonFlags;
        if (!_isCursorCaptured)
        {
            ForwardRawButtonReleases(bf);
            return;
        }

        var h = Volatile.Read(ref _clientHandle);
        if (h == nint.Zero || _remoteSessionEnded)
            return;

        // Flags bit 0 set means absolute coordinates (for example a tablet); only relative motion
        // is used while captured.
        if ((mouse.Flags & 0x01) == 0 && (mouse.LastX != 0 || mouse.LastY != 0))
        {
            lock (_mousePacerLock)
            {
                _pendingRelX += mouse.LastX;
                _pendingRelY += mouse.LastY;
            }
            _mousePacerWake.Set();
        }

        if ((bf & 0x03FF) != 0)
        {
            // Motion still queued is sent first, so a click lands where the pointer is.
            lock (_mousePacerLock)
                FlushPendingMouseLocked(h, Stopwatch.GetTimestamp());
            // Button ids as ForwardRawButtonReleases sends them: 1 left, 3 right, 2 middle, 4 and 5
            // the side buttons.
            if ((bf & 0x0001) != 0) NativeMethods.Osmium_ClientSendMouseButton(h, 0x01, 1);
            if ((bf & 0x0002) != 0) NativeMethods.Osmium_ClientSendMouseButton(h, 0x01, 0);
            if ((bf & 0x0004) != 0) NativeMethods.Osmium_ClientSendMouseButton(h, 0x03, 1);
            if ((bf & 0x0008) != 0) NativeMethods.Osmium_ClientSendMouseButton(h, 0x03, 0);
            if ((bf & 0x0010) != 0) NativeMethods.Osmium_ClientSendMouseButton(h, 0x02, 1);
            if ((bf & 0x0020) != 0) NativeMethods.Osmium_ClientSendMouseButton(h, 0x02, 0);
            if ((bf & 0x0040) != 0) NativeMethods.Osmium_ClientSendMouseButton(h, 0x04, 1);
            if ((bf & 0x0080) != 0) NativeMethods.Osmium_ClientSendMouseButton(h, 0x04, 0);
            if ((bf & 0x0100) != 0) NativeMethods.Osmium_ClientSendMouseButton(h, 0x05, 1);
            if ((bf & 0x0200) != 0) NativeMethods.Osmium_ClientSendMouseButton(h, 0x05, 0);
        }

        // 0x0400 is the vertical wheel and 0x0800 the horizontal one; ButtonData holds the signed
        // delta.
        if ((bf & 0x0400) != 0)
            SendMouseWheelInput(deltaX: 0, deltaY: (short)mouse.ButtonData);
        if ((bf & 0x0800) != 0)
            SendMouseWheelInput(deltaX: (short)mouse.ButtonData, deltaY: 0);
    }
}
