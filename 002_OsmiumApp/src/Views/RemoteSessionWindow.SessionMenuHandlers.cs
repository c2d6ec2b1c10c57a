/*
 * Handles the session window's menu and toolbar actions. Each handler updates a session field,
 * saves it through SaveSessionProfile or SettingsService, and passes the change to the native
 * client through NativeMethods calls on _clientHandle. Video choices (scale, frame rate, HDR,
 * 4:4:4, bitrate) end in SendUpdatedVideoParams, while vsync, mouse mode, audio and system actions
 * call their own native entry points. Most handlers return early while _isUpdatingUi is set, so
 * programmatic check or radio changes are not taken as user actions. The file also builds a
 * localized debug snapshot and switches fullscreen by swapping the window presenter and turning
 * the title bar into an auto-hiding overlay.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Windows.ApplicationModel.DataTransfer;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Windows.Media.Devices;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using Osmium.App.Services;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Windows.UI;
using WinRT.Interop;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;

namespace Osmium.App.Views;

public sealed partial class RemoteSessionWindow
{
    /// <summary>构建 DebugInfo 快照文本。</summary>
    private string BuildDebugSnapshotText()
    {
        // Takes _latestStats into a local once, and every line below reads from that local.
        var stats = _latestStats;
        var elapsed = _sessionClock.Elapsed;
        // Total hours are cast to int so a session longer than a day keeps counting hours instead
        // of wrapping; 26 h 5 min 9 s prints as 26:05:09.
        var sessionText = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";

        // A stats value of zero means the native side has not reported it yet, so the route and
        // the native size fall back to the launch arguments and the host status.
        int routeForHud = stats.TransportRoute > 0 ? stats.TransportRoute : _launchArgs.TransportRoute;
        string transportDisplay = FormatTransportRouteLabel(routeForHud);

        int uiW = stats.NativeWidth > 0 ? stats.NativeWidth : _hostStatus.NativeWidth;
        int uiH = stats.NativeHeight > 0 ? stats.NativeHeight : _hostStatus.NativeHeight;
        string localUdpDisplay = !string.IsNullOrWhiteSpace(stats.LocalEndpoint)
            ? stats.LocalEndpoint
            : stats.LocalPort > 0 ? $"0.0.0.0:{stats.LocalPort}" : LocalizationService.GetString("Session_LocalAutoPort");

        var debugText = new System.Text.StringBuilder();
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineRouteFmt", transportDisplay));
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineLocalFmt", localUdpDisplay));
        // On the cloud relay route the video relay line replaces the direct peer line.
        if (routeForHud == TransportRoutes.CloudRelay)
        {
            // The relay getter is an optional delegate; when it is absent the null-conditional
            // call yields null and AppendRelayDebugLine writes nothing.
            AppendRelayDebugLine(debugText, "Session_DbgLineVideoRelayFmt", _launchArgs.GetVideoRelayInfo?.Invoke());
        }
        else
        {
            // Uses the peer endpoint seen by the transport if there is one, otherwise the endpoint
            // the session was launched with.
            string hudPeerUdp = !string.IsNullOrWhiteSpace(stats.PeerEndpoint) ? stats.PeerEndpoint : _launchArgs.ActiveEndpoint;
            debugText.AppendLine(LocalizationService.Format("Session_DbgLinePeerFmt", hudPeerUdp));
        }
        // The audio relay line is added on every route and is skipped only when no relay info is
        // returned.
        AppendRelayDebugLine(debugText, "Session_DbgLineAudioRelayFmt", _launchArgs.GetAudioRelayInfo?.Invoke());
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineSigHostFmt",
            _launchArgs.SignalingServerHost, _launchArgs.SignalingServerIp));
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineSigUriFmt", _launchArgs.SignalingServerUrl));
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineNativeFmt", uiW, uiH));
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineStreamFmt", stats.VideoWidth, stats.VideoHeight));
        debugText.AppendLine(LocalizationService.Format("Session_DbgLinePerfFmt",
            $"{stats.Fps:F1}", stats.RttMs, $"{stats.DecodeLatencyMs:F2}"));
        // Host refresh rate comes from the display whose Index equals the active index; with no
        // match it is 0 and is shown as a dash.
        var hostDisplayHz = _hostStatus.Displays.FirstOrDefault(d => d.Index == _hostStatus.ActiveDisplayIndex)?.RefreshRate ?? 0;
        int localDisplayHz = GetSessionMonitorRefreshRate();
        // Frame-rate path: current target, host-reported fps, measured receive fps, host and local
        // refresh rates, then the vsync state; an unknown value prints as an em dash.
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineFpsPathFmt",
            _currentFps,
            _hostStatus.Fps > 0 ? _hostStatus.Fps.ToString() : "—",
            _receivedVideoFps?.ToString("F1") ?? "—",
            hostDisplayHz > 0 ? hostDisplayHz.ToString() : "—",
            localDisplayHz > 0 ? localDisplayHz.ToString() : "—",
            LocalizationService.GetString(_enableVsync ? "Common_On" : "Common_Off")));
        // Bitrates are held in kbps and shown in Mbps, so 25000 kbps becomes "25.0" (requested and
        // host) and the measured rate keeps two decimals.
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineBitrateFmt",
            $"{_requestedBitrateKbps / 1000.0:F1}",
            _hostStatus.BitrateKbps > 0 ? $"{_hostStatus.BitrateKbps / 1000.0:F1}" : "—",
            $"{stats.BitrateMbps:F2}"));
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineDurationFmt", sessionText));
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineLossFmt",
            $"{stats.PacketLossPercent:F2}",
            stats.LostPackets,
            stats.ReceivedPackets,
            stats.DroppedFrames));
        debugText.AppendLine(LocalizationService.Format("Session_DbgLineCodecFmt",
            stats.CodecName, stats.DecoderName,
            stats.EnableHdr != 0 ? "HDR10" : "SDR", stats.EnableYuv444 != 0 ? "4:4:4" : "4:2:0"));
        debugText.AppendLine(LocalizationService.Format("Session_DbgLinePeripheralFmt",
            _mouseMode, _isCursorCaptured, _hostStatus.VirtualSpeakerActive, _hostStatus.VirtualMicActive));

        // TrimEnd removes the newline left by the last AppendLine, so the shown or copied text
        // does not end in a blank line.
        return debugText.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns the refresh rate of the monitor holding the session window, found by matching its
    /// bounds against the native display list; 0 means no window, no display area or no match.
    /// </summary>
    private int GetSessionMonitorRefreshRate()
    {
        if (_appWindow == null) return 0;
        var area = DisplayArea.GetFromWindowId(_appWindow.Id, DisplayAreaFallback.Nearest);
        if (area == null) return 0;
        var bounds = area.OuterBounds;
        var now = Environment.TickCount64;
        // A cache hit needs an unexpired timer and identical outer bounds, so moving the window to
        // another monitor re-enumerates before the 2 s expire.
        if (now < _refreshRateCacheUntil && _refreshRateDisplayBounds.Equals(bounds))
            return _cachedDisplayRefreshRate;

        // A 16-entry buffer is filled natively; the loop is bounded by both the returned count and
        // the buffer length, and a non-positive count skips it.
        var displaysLocal = new OsmiumDisplayInfo[16];
        var displayCount = NativeMethods.Osmium_EnumDisplays(displaysLocal, displaysLocal.Length);
        int result = 0;
        for (int i = 0; i < Math.Min(displayCount, displaysLocal.Length); i++)
        {
            var d = displaysLocal[i];
            // Only an exact match of position and size counts; if no entry matches, the result
            // stays 0.
            if (d.Left == bounds.X && d.Top == bounds.Y && d.Width == bounds.Width && d.Height == bounds.Height)
            {
                result = d.RefreshRate;
                break;
            }
        }
        // A zero result is cached as well, so a failed lookup is not repeated for 2000 ms.
        _refreshRateDisplayBounds = bounds;
        _cachedDisplayRefreshRate = result;
        _refreshRateCacheUntil = now + 2000;
        return result;
    }

    /// <summary>
    /// Overlay visibility follows the performance-overlay setting, then UpdateOsdDisplay refreshes
    /// the content; detail-level changes also come through here.
    /// </summary>
    private void ApplyOsdVisibilityAndDetailLayout()
    {
        OsdOverlayBorder.Visibility = SettingsService.Settings.ShowPerformanceOverlay
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateOsdDisplay();
    }

    /// <summary>
    /// The tab button carries the host display index in Tag as an int; any other tag is ignored.
    /// </summary>
    private void DisplayTabSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is int idx)
            SwitchToHostDisplay(idx);
    }

    /// <summary>
    /// Same as the tab handler, but for the display radio items in the menu.
    /// </summary>
    private void DisplayMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioMenuFlyoutItem item && item.Tag is int idx)
            SwitchToHostDisplay(idx);
    }

    private void SwitchToHostDisplay(int idx)
    {
        // No switch is requested without a native client, after the window closed, or once the
        // remote session has ended.
        if (_clientHandle == nint.Zero || _isClosed || _remoteSessionEnded)
            return;
        // Must be computed before the assignment below overwrites ActiveDisplayIndex, otherwise
        // the toast would never appear.
        bool hostSwitched = _hostStatus.ActiveDisplayIndex != idx;
        _pendingDisplaySwitchIndex = idx;
        // The pending index and its tick time are stored before the native call.
        _lastDisplaySwitchTickMs = Environment.TickCount64;
        NativeMethods.Osmium_ClientSwitchDisplay(_clientHandle, idx);
        // The active index is set before the host confirms, so the tab styles update at once.
        _hostStatus.ActiveDisplayIndex = idx;
        UpdateTabSelectionStyles();
        // The session profile is saved only when the remembered display index actually changes.
        if (_displayIndex != idx)
        {
            _displayIndex = idx;
            SaveSessionProfile();
        }

        if (hostSwitched)
        {
            var tab = _renderedTabs.FirstOrDefault(t => t.Index == idx);
            // The label is 1-based: index 0 with device name "Monitor A" gives "1. Monitor A", and
            // without a name it gives "#1".
            var labelTarget = tab != null && !string.IsNullOrWhiteSpace(tab.DeviceName)
                ? $"{idx + 1}. {tab.DeviceName.Trim()}"
                : $"#{idx + 1}";
            ShowTopToast(LocalizationService.Format("Session_SwitchedDisplayFmt", labelTarget));
        }

        // Focus goes back to the video surface in a queued callback that runs after this handler,
        // and is skipped if the window closed in between.
        DispatcherQueue.TryEnqueue(() => { if (!_isClosed) VideoInputSurface.Focus(FocusState.Programmatic); });
    }

    private void ViewScaleMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingUi) return;
        if (sender is RadioMenuFlyoutItem item && item.Tag is ScaleOption scale)
        {
            // 100 percent means native size, so any custom target width and height are cleared.
            if (scale.Percent == 100)
            {
                _targetScalePercent = 100;
                _targetCustomWidth = 0;
                _targetCustomHeight = 0;
            }
            else
            {
                _targetCustomWidth = scale.TargetW;
                _targetCustomHeight = scale.TargetH;
                // Other options carry an explicit target size; a non-positive percent is stored as
                // 100.
                _targetScalePercent = scale.Percent > 0 ? scale.Percent : 100;
            }
            // The scale is written to the global settings as well as the session profile before
            // new video parameters are sent.
            SettingsService.Settings.ClientScalePercent = _targetScalePercent;
            SaveSessionProfile();
            SendUpdatedVideoParams();
        }
    }

    private void FpsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingUi) return;
        if (sender is RadioMenuFlyoutItem item && item.Tag is int fpsValue)
        {
            // Marks that this session has its own frame-rate choice, then UpdateEffectiveFps turns
            // the preference into an actual rate.
            _hasSessionFpsOverride = true;
            _fpsPreference = fpsValue;
            UpdateEffectiveFps();
            SaveSessionProfile();
        }
    }

    private void UpdateEffectiveFps()
    {
        // Only the preference -2 queries the local monitor rate; every other preference passes 0
        // for it.
        var localRefreshRate = _fpsPreference == -2
            ? GetSessionMonitorRefreshRate()
            : 0;
        var activeHostRefreshRate = _hostStatus.Displays
            ?.FirstOrDefault(display => display.Index == _hostStatus.ActiveDisplayIndex)
            ?.RefreshRate ?? 0;
        var resolved = OsmiumSettings.ResolveStreamFps(_fpsPreference, localRefreshRate, activeHostRefreshRate);
        // If the resolved rate equals the current one, nothing is sent, so choosing the same
        // option again costs no round trip.
        if (resolved == _currentFps)
            return;
        _currentFps = resolved;
        // Mouse sampling is retuned to the new rate before the video parameters go out.
        RefreshTargetMouseSamplingHz();
        SendUpdatedVideoParams();
    }

    private void HdrMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingUi) return;
        // HDR needs host HDR. Without it the local flag is forced off and the item is unchecked
        // under _isUpdatingUi, so this handler is not re-entered; a hint toast is shown and
        // nothing is saved or sent.
        if (!_hostStatus.HostHdrEnabled)
        {
            _enableHdr = false;
            if (HdrMenuItem.IsChecked)
            {
                _isUpdatingUi = true;
                try { HdrMenuItem.IsChecked = false; }
                finally { _isUpdatingUi = false; }
            }
            ShowTopToast(LocalizationService.GetString("Session_HdrRequiresHostHint"));
            return;
        }
        // The item has already toggled when Click fires, so IsChecked is the new requested state.
        _enableHdr = HdrMenuItem.IsChecked;
        SaveSessionProfile();
        SendUpdatedVideoParams();
    }

    private void Yuv444MenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingUi) return;
        // Reads the toggled state, saves it, and sends it with the next video parameters.
        _enableYuv444 = Yuv444MenuItem.IsChecked;
        SaveSessionProfile();
        SendUpdatedVideoParams();
    }

    private async void SessionBitrateMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The method is async void, so every exception is caught and written to debug output
        // instead of escaping to the dispatcher.
        try
        {
            const int minKbps = OsmiumSettings.StreamBitrateMinKbps;
            const int maxKbps = OsmiumSettings.StreamBitrateMaxKbps;
            const int step = OsmiumSettings.StreamBitrateStepKbps;
            // The dialog works in Mbps while the settings use kbps, so the bounds and the step are
            // divided by 1000.
            double minM = minKbps / 1000.0;
            double maxM = maxKbps / 1000.0;
            double stepM = step / 1000.0;

            var messageBlock = new TextBlock
            {
                Text = LocalizationService.Format("Session_BitrateDialogMessageFmt", $"{minKbps / 1000.0:F0}", $"{maxKbps / 1000.0:F0}"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };

            var numberBox = new NumberBox
            {
                Minimum = minM,
                Maximum = maxM,
                SmallChange = stepM,
                LargeChange = stepM * 5,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            };

            var suffixText = new TextBlock
            {
                Text = LocalizationService.GetString("Session_BitrateDialogSuffix"),
                TextWrapping = TextWrapping.Wrap
            };

            // Two-column row: the number box takes the remaining width and the unit suffix sizes
            // to its content.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(numberBox, 0);
            Grid.SetColumn(suffixText, 1);
            row.Children.Add(numberBox);
            row.Children.Add(suffixText);

            var panel = new StackPanel();
            panel.Children.Add(messageBlock);
            panel.Children.Add(row);

            // Seeds from the session's requested bitrate, falling back to the saved target, after
            // normalizing.
            var seedKbps = OsmiumSettings.NormalizeStreamBitrateKbps(
                _requestedBitrateKbps > 0 ? _requestedBitrateKbps : SettingsService.Settings.TargetBitrateKbps);
            // Rounds to whole steps and converts to Mbps; with a 500 kbps step, 12340 kbps is
            // 24.68 steps, rounds to 25, and shows 12.5, then it is clamped into the Mbps range.
            double normalized = Math.Round(seedKbps / (double)step) * (step / 1000.0);
            if (normalized < minM) normalized = minM;
            if (normalized > maxM) normalized = maxM;
            numberBox.Value = normalized;

            ContentDialog dlg = new ContentDialog
            {
                Title = LocalizationService.GetString("Session_BitrateDialogTitle"),
                PrimaryButtonText = LocalizationService.GetString("Session_BitrateDialogApply"),
                CloseButtonText = LocalizationService.GetString("Session_BitrateDialogCancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootSessionGrid.XamlRoot,
                Content = panel
            };
            // Theme brushes are applied only when the resource exists; the "as" cast leaves null
            // if the resource is not a Brush.
            if (Application.Current.Resources.TryGetValue("OsmiumThemeInputBgBrush", out object bg))
                dlg.Background = bg as Brush;
            if (Application.Current.Resources.TryGetValue("OsmiumThemeFgBrush", out object fg))
                dlg.Foreground = fg as Brush;
            if (Application.Current.Resources.TryGetValue("OsmiumThemeBorderBrush", out object bd))
                dlg.BorderBrush = bd as Brush;

            var result = await dlg.ShowAsync();
            // Only Apply goes on; Cancel or dismissing the dialog changes nothing.
            if (result != ContentDialogResult.Primary)
                return;

            // Converts back to kbps and normalizes again, so 12.5 becomes 12500 before it is
            // stored.
            var enteredKbps = (int)Math.Round(numberBox.Value * 1000.0);
            var next = OsmiumSettings.NormalizeStreamBitrateKbps(enteredKbps);
            SettingsService.Settings.TargetBitrateKbps = next;
            _preferredBitrateKbps = next;
            // A manual bitrate turns automatic adjustment off, then it is saved, sent and
            // reflected in the bitrate preference menu.
            _autoAdjustBitrate = false;
            SaveSessionProfile();
            SendUpdatedVideoParams();
            SyncStreamBitratePreferenceMenu();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"SessionBitrateMenuItem_Click: {ex}");
        }
    }

    private void VsyncMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Vsync is applied on the native client directly, as 1 or 0, not through the video
        // parameters.
        if (_isUpdatingUi || _clientHandle == nint.Zero) return;
        _enableVsync = VsyncMenuItem.IsChecked;
        SaveSessionProfile();
        NativeMethods.Osmium_ClientSetVsync(_clientHandle, _enableVsync ? 1 : 0);
    }

    private void MouseModeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The mode arrives as a string Tag; a missing client or a tag that does not parse ends the
        // handler.
        if (_clientHandle == nint.Zero
            || sender is not RadioMenuFlyoutItem item
            || item.Tag is not string tag
            || !int.TryParse(tag, out var m))
        {
            return;
        }

        // Clamped to 0..2, and any earlier user pause of virtual capture is cleared.
        _mouseMode = Math.Clamp(m, 0, 2);
        _userPausedVirtualCapture = false;
        UpdateMouseModeStatusLabel();
        SettingsService.Settings.PreferredMouseMode = (RemoteMouseMode)_mouseMode;
        SaveSessionProfile();
        // The third argument is 0 only for mode 1 and 1 for the other modes.
        NativeMethods.Osmium_ClientSetMouseMode(_clientHandle, _mouseMode, _mouseMode != 1 ? 1 : 0);
        // Queued after the click so focus returns to the video surface before the keyboard hook
        // and cursor capture are resynced for the new mode.
        DispatcherQueue.TryEnqueue(() => { if (!_isClosed) { VideoInputSurface.Focus(FocusState.Programmatic); SyncKeyboardHookAndCursorCapture(); } });
    }

    private void ReleaseCursorLockItem_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the flyout path, this release passes true for releaseVirtualToUser.
        ReleaseCursorCapture(releaseVirtualToUser: true);
    }

    private void VirtualAudioMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingUi || _clientHandle == nint.Zero) return;
        // Both check states are read together and sent in one native call.
        _virtualSpeakerEnabled = VirtualSpeakerMenuItem.IsChecked;
        _virtualMicEnabled = VirtualMicMenuItem.IsChecked;
        SaveSessionProfile();
        // An empty or whitespace mic id is sent as null.
        var micId = string.IsNullOrWhiteSpace(_selectedLocalMicId) ? null : _selectedLocalMicId;
        NativeMethods.Osmium_ClientSetVirtualAudio(_clientHandle,
            _virtualSpeakerEnabled ? 1 : 0,
            _virtualMicEnabled ? 1 : 0,
            micId);
    }

    private void LocalMicMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The selection is always saved, but reaches the native client only while the virtual mic
        // is enabled and a client exists, with the mic flag passed as 1.
        if (_isUpdatingUi) return;
        if (sender is RadioMenuFlyoutItem item && item.Tag is string micId)
        {
            _selectedLocalMicId = micId;
            SettingsService.Settings.PreferredLocalMicDeviceId = micId;
            SaveSessionProfile();
            if (_virtualMicEnabled && _clientHandle != nint.Zero)
            {
                NativeMethods.Osmium_ClientSetVirtualAudio(_clientHandle,
                    _virtualSpeakerEnabled ? 1 : 0,
                    1,
                    micId);
            }
        }
    }

    private void SyncPrivacyScreenMenu()
    {
        // The item is hidden unless the host allows a privacy screen.
        PrivacyScreenMenuItem.Visibility = _hostStatus.AllowPrivacyScreen
            ? Visibility.Visible
            : Visibility.Collapsed;
        // When the host requires secure-desktop input the item is disabled, unless the privacy
        // screen is already on, so it can still be turned off.
        PrivacyScreenMenuItem.IsEnabled = !_hostStatus.RequiresSecureDesktopInput
            || _hostStatus.PrivacyScreenActive;
        PrivacyScreenMenuItem.Text = LocalizationService.GetString(_hostStatus.PrivacyScreenActive
            ? "Session_DisablePrivacyScreen"
            : "Session_EnablePrivacyScreen");
    }

    private void PrivacyScreenMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_clientHandle == nint.Zero
            || !_hostStatus.AllowPrivacyScreen
            || !PrivacyScreenMenuItem.IsEnabled)
        {
            return;
        }

        // The toggle direction comes from the host-reported state, not a local flag, and the
        // wanted state is saved before the action is sent.
        _privacyScreenWanted = !_hostStatus.PrivacyScreenActive;
        SaveSessionProfile();
        NativeMethods.Osmium_ClientSendSystemAction(
            _clientHandle,
            _privacyScreenWanted ? (int)SystemActionKind.PrivacyScreenEnable : 7);
    }

    private void SendCtrlAltDel_Click(object sender, RoutedEventArgs e)
    {
        // Sends a fixed system action code, and does nothing without a native client.
        if (_clientHandle != nint.Zero)
            NativeMethods.Osmium_ClientSendSystemAction(_clientHandle, 1);
    }

    private void OpenTaskManager_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as above with action code 2.
        if (_clientHandle != nint.Zero)
            NativeMethods.Osmium_ClientSendSystemAction(_clientHandle, 2);
    }

    private void RemoteInstallDrivers_Click(object sender, RoutedEventArgs e)
    {
        if (_clientHandle == nint.Zero) return;
        // The toast confirms only that the request was sent, not that the host completed it;
        // uninstall below works the same way with code 5.
        NativeMethods.Osmium_ClientSendSystemAction(_clientHandle, 4);
        ShowTopToast(LocalizationService.GetString("Session_ToastDriverInstallSent"));
    }

    private void RemoteUninstallDrivers_Click(object sender, RoutedEventArgs e)
    {
        if (_clientHandle == nint.Zero) return;
        NativeMethods.Osmium_ClientSendSystemAction(_clientHandle, 5);
        ShowTopToast(LocalizationService.GetString("Session_ToastDriverUninstallSent"));
    }

    private void OsdToggleMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingUi) return;
        // OSD choices are global, so they are saved through SaveSettings rather than the session
        // profile.
        SettingsService.Settings.ShowPerformanceOverlay = OsdToggleMenuItem.IsChecked;
        SettingsService.SaveSettings();
        ApplyOsdVisibilityAndDetailLayout();
    }

    private void OsdDetailMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingUi) return;
        if (sender is RadioMenuFlyoutItem item && item.Tag is string tag && int.TryParse(tag, out var level))
        {
            // The tag is parsed and clamped to 0..2 before the cast to OsdDetailLevel.
            var resolved = (OsdDetailLevel)Math.Clamp(level, 0, 2);
            SettingsService.Settings.OsdDetailLevel = resolved;
            SettingsService.SaveSettings();
            ApplyOsdVisibilityAndDetailLayout();
        }
    }

    private static void AppendRelayDebugLine(System.Text.StringBuilder text, string key, RelayConnectionInfo relay)
    {
        // A null relay writes no line; empty node, location or ISP fields print as a dash, while
        // the endpoint is passed as is.
        if (relay == null) return;
        text.AppendLine(LocalizationService.Format(
            key,
            relay.Endpoint,
            string.IsNullOrEmpty(relay.NodeLabel) ? "—" : relay.NodeLabel,
            string.IsNullOrEmpty(relay.Location) ? "—" : relay.Location,
            string.IsNullOrEmpty(relay.Isp) ? "—" : relay.Isp));
    }

    private async void ViewDebugInfo_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot is built at click time, so the dialog shows the current values.
        var debugText = BuildDebugSnapshotText();
        await ShowCopyableInfoDialogAsync(
            LocalizationService.GetString("Session_MenuDebugInfo"),
            debugText,
            null);
    }

    private void CopyDebugInfo_Click(object sender, RoutedEventArgs e)
    {
        var text = BuildDebugSnapshotText();
        // The snapshot is placed on the clipboard as plain text, then a toast confirms the copy.
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        ShowTopToast(LocalizationService.GetString("Session_ToastDebugCopied"));
    }

    private void FullscreenBtn_Click(object sender, RoutedEventArgs e)
    {
        SetFullscreenState(!_isFullscreen);
    }

    private void SetFullscreenState(bool fullscreen)
    {
        // No-op without an AppWindow or when already in the requested state, so repeated calls do
        // not recapture placement.
        if (_appWindow == null || _isFullscreen == fullscreen)
            return;

        FullscreenMenuItem.Text = LocalizationService.GetString(fullscreen ? "Session_FullscreenExit" : "Session_FullscreenEnter");

        if (fullscreen)
        {
            // Placement is captured before the presenter changes, so leaving fullscreen can
            // restore the windowed size.
            CaptureWindowPlacement();

            _isFullscreen = true;
            // The title bar is detached from the window drag region, its row collapses to 0, and
            // it moves to row 1 as a hidden overlay that the top hover trigger can reveal.
            SetTitleBar(null);
            _appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            TopBarRow.Height = new GridLength(0);
            Grid.SetRow(AppTitleBar, 1);
            AppTitleBar.VerticalAlignment = VerticalAlignment.Top;
            AppTitleBar.Padding = new Thickness(12, 0, 12, 0);
            AppTitleBar.Visibility = Visibility.Collapsed;
            FullscreenTopHoverTrigger.Visibility = Visibility.Visible;
        }
        else
        {
            FullscreenTopHoverTrigger.Visibility = Visibility.Collapsed;
            // The hide timer is stopped so a pending tick cannot collapse the restored title bar.
            _fullscreenBarHideTimer.Stop();
            _appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
            // A remembered non-maximized placement restores its size; otherwise, including when
            // none was captured, the window is maximized.
            if (_lastWindowPlacement is { IsMaximized: false } placement)
            {
                RestoreRememberedWindowSize(placement);
            }
            else if (_appWindow.Presenter is OverlappedPresenter p)
            {
                p.Maximize();
            }
            _isFullscreen = false;
            // The 46-pixel title row is restored and the bar becomes the drag region again.
            TopBarRow.Height = new GridLength(46);
            Grid.SetRow(AppTitleBar, 0);
            AppTitleBar.VerticalAlignment = VerticalAlignment.Stretch;
            AppTitleBar.Visibility = Visibility.Visible;
            SetTitleBar(AppTitleBar);
        }

        // These run in both directions, and the queued block repeats the metrics update and also
        // refreshes passthrough regions and video bounds after this handler, once the new layout
        // has applied.
        ApplyTitleBarChromeTheme();
        UpdateTitleBarCaptionMetrics();
        SyncKeyboardHookAndCursorCapture();

        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateTitleBarCaptionMetrics();
            UpdateTitleBarPassthroughRegions();
            UpdateCachedVideoSurfaceBounds();
        });
    }

    private void FullscreenTopHoverTrigger_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Only in fullscreen: hovering the top edge shows the bar, cancels any pending hide, and
        // updates passthrough regions so the bar's controls get input.
        if (!_isFullscreen) return;
        _pointerInTopBar = true;
        _fullscreenBarHideTimer.Stop();
        AppTitleBar.Visibility = Visibility.Visible;
        UpdateTitleBarPassthroughRegions();
    }

    private void AppTitleBar_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Entering the bar cancels a pending hide even if the hover trigger was skipped.
        _pointerInTopBar = true;
        _fullscreenBarHideTimer.Stop();
    }

    private void AppTitleBar_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        _pointerInTopBar = false;
        // Stop then Start restarts the countdown, and it runs only in fullscreen with no flyout
        // open, so the bar stays while a menu is showing.
        if (_isFullscreen && _openFlyoutCount == 0)
        {
            _fullscreenBarHideTimer.Stop();
            _fullscreenBarHideTimer.Start();
        }
    }

    private void SettingsFlyout_Opened(object sender, object e)
    {
        // Counts open flyouts for the auto-hide check, then releases cursor capture and held mouse
        // input (keys stay held) before resyncing the hook.
        _openFlyoutCount++;
        ReleaseCursorCapture(false);
        ReleaseHeldRemoteInput(includeKeys: false);
        SyncKeyboardHookAndCursorCapture();
    }

    private void SessionMenuFlyout_Opened(object sender, object e)
    {
        // The session menu reuses the settings flyout logic, then refreshes the mic list, display
        // selection, transfer hint and chat item.
        SettingsFlyout_Opened(sender, e);
        RefreshLocalMicList();
        UpdateDisplayMenuSelection();
        UpdateTransferStatusHintUi();
        SyncRemoteChatMenuItem();
    }

    private void SyncRemoteChatMenuItem()
    {
        if (RemoteChatMenuItem is null)
            return;
        // Peer support needs both the launch flag and the chat service's peer flag; an unsupported
        // peer is checked before the local setting.
        var peerSupports = _launchArgs.ChatSupported && RemoteChat.IsChatSupportedByPeer;
        var localEnabled = SettingsService.Settings.EnableRemoteChat;
        if (!peerSupports)
        {
            RemoteChatMenuItem.IsEnabled = false;
            RemoteChatMenuItem.Text = LocalizationService.GetString("Session_MenuChatUnsupported");
            return;
        }

        if (!localEnabled)
        {
            RemoteChatMenuItem.IsEnabled = false;
            RemoteChatMenuItem.Text = LocalizationService.GetString("Session_MenuChatDisabled");
            return;
        }

        // With both conditions met, the item stays disabled only after the remote session has
        // ended.
        RemoteChatMenuItem.IsEnabled = !_remoteSessionEnded;
        RemoteChatMenuItem.Text = LocalizationService.GetString("Session_MenuChat");
    }

    private async void RemoteChatMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isClosed || _remoteSessionEnded)
            return;
        // Capture and held mouse input are released before the chat opens; without a current App
        // instance nothing is opened.
        ReleaseCursorCapture(false);
        ReleaseHeldRemoteInput(includeKeys: false);
        if (App.CurrentApp != null)
            await App.CurrentApp.OpenRemoteChatFromControlMenuAsync(ShowTopToast, RootSessionGrid.XamlRoot);
    }
}
