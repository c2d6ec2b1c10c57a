/*
 * Receives callbacks from the embedded stream client and handles the session bitrate and debug
 * dialogs for the remote session window. It also declares the native structs and delegates used
 * for keyboard hooks, raw mouse input and window subclassing. Native callbacks return early once
 * the window is closed or the session has ended; otherwise they queue their work on the UI thread.
 * The queued work checks both flags again, because the window can close while the work waits in
 * the queue. Both dialog handlers raise _openFlyoutCount and release cursor capture and held input
 * before showing. Their finally blocks lower the count and restore focus and capture only once no
 * flyout remains open.
 */
using App.Engine;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Belvitia.App.Services;
using Belvitia.Core;
using Belvitia.Core.Interop;
using Belvitia.Core.Network;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using WinRT.Interop;

namespace Belvitia.App.Views;

public sealed partial class RemoteSessionWindow : Window
{
    private void OnStatsUpdated(in BelvitiaClientStats stats)
    {
        if (_isClosed || _remoteSessionEnded)
        {
            return;
        }

        // Copy stats locally; an in parameter cannot be captured by the lambda
        var statsCopy = stats;
        // The timestamp is taken on the callback thread, so the fps figure measures the gap
        // between stats arrivals rather than between UI dispatches.
        var sampleTime = Stopwatch.GetTimestamp();

        DispatcherQueue.TryEnqueue(() =>
        {
            if (_isClosed || _remoteSessionEnded)
            {
                return;
            }

            // A zero timestamp marks the first sample, which has no baseline, so fps is skipped
            // then. The delta is taken against _latestStats before it is overwritten below; for
            // example, 120 more received frames over 2 seconds gives 60 fps.
            if (_lastStatsSampleTime != 0 && sampleTime > _lastStatsSampleTime)
            {
                var elapsedSeconds = Stopwatch.GetElapsedTime(_lastStatsSampleTime, sampleTime).TotalSeconds;
                var receivedDelta = statsCopy.ReceivedFrames - _latestStats.ReceivedFrames;
                _receivedVideoFps = receivedDelta / elapsedSeconds;
            }

            _lastStatsSampleTime = sampleTime;
            // Both of these comparisons must read the previous stats before _latestStats is
            // replaced on the next line.
            var renderedFramesAdvanced = statsCopy.RenderedFrames != _latestStats.RenderedFrames;
            var previousTransportRoute = _latestStats.TransportRoute;
            _latestStats = statsCopy;

            // A route of zero or less means the stats carry no route, so the route from the launch
            // arguments is used instead.
            var liveTransportRoute = statsCopy.TransportRoute > 0
                ? statsCopy.TransportRoute
                : _launchArgs.TransportRoute;
            UpdateLinkInterruptionNotice(
                statsCopy.LinkSilentMs,
                liveTransportRoute,
                renderedFramesAdvanced);

            // The ended flag is checked again here, after UpdateLinkInterruptionNotice has run, so
            // no video or window work follows if the session has ended by this point.
            if (_remoteSessionEnded)
            {
                return;
            }

            // Passes true only when frames kept rendering and the route did not change between the
            // previous and current sample.
            RefreshVideoParamsForRoute(renderedFramesAdvanced && previousTransportRoute == liveTransportRoute);

            // Adapt window when a new video resolution is received
            if (statsCopy.VideoWidth > 0 && statsCopy.VideoHeight > 0)
            {
                _cachedStreamWidth = statsCopy.VideoWidth;
                _cachedStreamHeight = statsCopy.VideoHeight;

                // Resizes on the first known resolution, or whenever the host resolution differs
                // from the one last used for auto-sizing. The third argument is true only for that
                // first adaptation.
                if (!_hasAdaptedToStreamAspect || 
                    statsCopy.VideoWidth != _lastAutoSizedHostW || 
                    statsCopy.VideoHeight != _lastAutoSizedHostH)
                {
                    TryAdaptWindowSizeToHostAspect(statsCopy.VideoWidth, statsCopy.VideoHeight, !_hasAdaptedToStreamAspect, true);
                }
            }

            RefreshTargetMouseSamplingHz();

            // _firstVideoFrameSeen latches, so the mutual-confirm notice is sent and the waiting
            // overlay is hidden only once.
            if (!_firstVideoFrameSeen && statsCopy.RenderedFrames > 0)
            {
                _firstVideoFrameSeen = true;
                NotifyClientReadyForMutualConfirm();
                WaitingProgressRing.IsActive = false;
                WaitingProgressRing.Visibility = Visibility.Collapsed;
                WaitingVideoOverlay.Visibility = Visibility.Collapsed;
            }

            UpdateOsdDisplay();
        });
    }

    private void OnCursorShapeReceived(int shapeId)
    {
        if (_isClosed || _remoteSessionEnded)
        {
            return;
        }

        // Dispatch to UI thread since we manipulate UI elements
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_isClosed || _remoteSessionEnded)
            {
                return;
            }

            _remoteCursorShape = shapeId;
            ApplyRemoteCursorShapeToSurface();
        });
    }

    /// <summary>
    /// Only _isClosed gates this handler, so an end notice still reaches HandleRemoteSessionEnded
    /// when the session is already marked ended.
    /// </summary>
    private void OnStreamEnded(int stopCode, string message)
    {
        if (_isClosed)
        {
            return;
        }

        Logging.Info($"Embedded stream ended ({stopCode}): {message}");
        DispatcherQueue.TryEnqueue(() => HandleRemoteSessionEnded(message));
    }

    private void OnHostStatusReceived(string json)
    {
        // Blank JSON is dropped here, before anything is queued on the UI thread.
        if (_isClosed || _remoteSessionEnded || string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        // Callback comes from a native thread; apply the status on the UI thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_isClosed || _remoteSessionEnded)
            {
                return;
            }

            ApplyHostStatusJson(json);
        });
    }

    private sealed record ScaleOption(string Label, int Percent, int TargetW, int TargetH);

    /// <summary>
    /// The weak reference lets this entry point back to its window without keeping the window
    /// alive. The entry also keeps the window procedure that was in place before subclassing.
    /// </summary>
    private sealed class SubclassedWindowEntry
    {
        public required WeakReference<RemoteSessionWindow> Window { get; init; }
        public required nint PrevWndProc { get; init; }
    }

    /// <summary>
    /// Groups the elements built for one display tab so they can be restyled together. IsHovered is
    /// the only property that can change after construction.
    /// </summary>
    private sealed class DisplayTabVisual
    {
        public int DisplayIndex { get; init; }
        public Grid RootGrid { get; init; } = null!;
        public Microsoft.UI.Xaml.Shapes.Path FillPath { get; init; } = null!;
        public Microsoft.UI.Xaml.Shapes.Path StrokePath { get; init; } = null!;
        public Button SwitchButton { get; init; } = null!;
        public FontIcon Icon { get; init; } = null!;
        public TextBlock TitleBlock { get; init; } = null!;
        public bool IsHovered { get; set; }
    }

    /// <summary>
    /// Sequential layout keeps the field order of the Win32 KBDLLHOOKSTRUCT, so the hook's lParam
    /// can be read directly into this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    private async void OnSessionBitrateClicked(object sender, RoutedEventArgs e)
    {
        if (_isClosed || _remoteSessionEnded || _clientHandle == IntPtr.Zero || RootSessionGrid.XamlRoot is null)
        {
            return;
        }

        // The limit sets both the NumberBox maximum and the upper clamp. The value shown is capped
        // as well: a request of 80000 kbps with a 50000 kbps limit shows 50 Mbps.
        var bitrateLimitKbps = GetSessionBitrateLimitKbps();
        var autoBox = new CheckBox
        {
            Content = LocalizationService.GetString("Set_AutoBitrate"),
            IsChecked = _autoAdjustBitrate
        };

        var bitrateBox = new NumberBox
        {
            Header = "Mbps",
            Minimum = 0.5,
            Maximum = bitrateLimitKbps / 1000d,
            Value = Math.Min(_requestedBitrateKbps, bitrateLimitKbps) / 1000d,
            IsEnabled = !_autoAdjustBitrate
        };

        // While automatic bitrate is checked, the manual value cannot be edited.
        autoBox.Checked += (_, _) => bitrateBox.IsEnabled = false;
        autoBox.Unchecked += (_, _) => bitrateBox.IsEnabled = true;

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(autoBox);
        panel.Children.Add(bitrateBox);

        var dialog = new ContentDialog
        {
            XamlRoot = RootSessionGrid.XamlRoot,
            RequestedTheme = RootSessionGrid.ActualTheme,
            Title = LocalizationService.GetString("Set_BitrateTitle"),
            Content = panel,
            PrimaryButtonText = LocalizationService.GetString("Dialog_Ok"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        // The count and the capture release make sure pointer capture and remote key state are not
        // held while the modal dialog has focus.
        _openFlyoutCount++;
        ReleaseCursorCapture(releaseRemotePointerState: false);
        ReleaseHeldRemoteInput(sendNativeReleaseFrame: false);
        SyncKeyboardHookAndCursorCapture();
        try
        {
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && !_isClosed && !_remoteSessionEnded)
            {
                var autoAdjust = autoBox.IsChecked == true;
                if (!autoAdjust)
                {
                    // NumberBox reports NaN when its field is cleared. In that case the method
                    // returns without changing any settings, and the finally block still runs.
                    if (!double.IsFinite(bitrateBox.Value))
                    {
                        return;
                    }

                    // The Mbps value is converted to kbps and clamped: 12.3456 becomes 12346, and
                    // 0.2 is raised to 500.
                    _preferredBitrateKbps = Math.Clamp(
                        (int)Math.Round(bitrateBox.Value * 1000d),
                        500,
                        bitrateLimitKbps);
                }

                // When auto mode is chosen, _preferredBitrateKbps keeps its earlier value. Only
                // the auto flag changes before the profile is saved and new video parameters are
                // sent.
                _autoAdjustBitrate = autoAdjust;
                SaveSessionProfile();
                SendUpdatedVideoParams();
            }
        }
        catch (Exception ex)
        {
            Logging.Warn($"Could not show session bitrate settings: {ex.Message}");
        }
        finally
        {
            // The guard keeps the count from going below zero.
            if (_openFlyoutCount > 0)
            {
                _openFlyoutCount--;
            }

            if (!_isClosed && !_remoteSessionEnded && _openFlyoutCount == 0)
            {
                VideoInputSurface.Focus(FocusState.Programmatic);
                SyncKeyboardHookAndCursorCapture();
            }
        }
    }

    private async void OnDebugInfoClicked(object sender, RoutedEventArgs e)
    {
        // _isDebugDialogOpen stops a second debug dialog from opening. Unlike the bitrate dialog,
        // this one is not blocked after the session ends.
        if (_isClosed || _isDebugDialogOpen || RootSessionGrid.XamlRoot is null)
        {
            return;
        }

        _isDebugDialogOpen = true;
        _openFlyoutCount++;
        ReleaseCursorCapture(releaseRemotePointerState: false);
        ReleaseHeldRemoteInput(sendNativeReleaseFrame: false);
        SyncKeyboardHookAndCursorCapture();
        try
        {
            var textBlock = new TextBlock
            {
                Text = BuildDebugSnapshotText(),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12.0,
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.Wrap
            };

            var scrollViewer = new ScrollViewer
            {
                MaxHeight = 380,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = textBlock
            };

            var dialog = new ContentDialog
            {
                XamlRoot = RootSessionGrid.XamlRoot,
                RequestedTheme = RootSessionGrid.ActualTheme,
                Title = LocalizationService.GetString("Session_DebugInfoTitle"),
                Content = scrollViewer,
                PrimaryButtonText = LocalizationService.GetString("Session_CopyDebugInfo"),
                CloseButtonText = LocalizationService.GetString("Dialog_Ok"),
                DefaultButton = ContentDialogButton.Close
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // Copying reuses the existing click handler, passing on the original sender and
                // event arguments.
                CopyDebugInfo_Click(sender, e);
            }
        }
        catch
        {
            // intentionally ignore dialog errors
        }
        finally
        {
            _isDebugDialogOpen = false;
            if (_openFlyoutCount > 0)
            {
                _openFlyoutCount--;
            }

            if (!_isClosed && _openFlyoutCount == 0)
            {
                VideoInputSurface.Focus(FocusState.Programmatic);
                SyncKeyboardHookAndCursorCapture();
            }
        }
    }

    /// <summary>
    /// Matches the Win32 window procedure signature, so managed code can serve as a subclassed
    /// window procedure.
    /// </summary>
    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Mirrors RAWINPUTDEVICE: a usage page and usage select the device class, and Target names the
    /// window that receives its input.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        public uint Type;
        public uint Size;
        public nint Device;
        public nuint WParam;
    }

    /// <summary>
    /// Flags, Padding, ButtonFlags and ButtonData follow the layout of RAWMOUSE, whose button
    /// fields overlap as a union, so they are declared as consecutive ushorts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RawMouse
    {
        public ushort Flags;
        public ushort Padding;
        public ushort ButtonFlags;
        public ushort ButtonData;
        public uint RawButtons;
        public int LastX;
        public int LastY;
        public uint ExtraInformation;
    }

    /// <summary>
    /// The header comes directly before the mouse data, so a single read of this struct gets both
    /// parts of a mouse RAWINPUT packet.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputMousePacket
    {
        public RawInputHeader Header;
        public RawMouse Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// The callback returns true to keep window enumeration going and false to stop it.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);
}
