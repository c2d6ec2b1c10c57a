/*
 * Runs the lifetime of an embedded remote desktop session window. The constructor turns launch
 * arguments, the saved per-device profile and app settings into session state, creates dispatcher
 * timers and wires UI and engine events. While connected, a background thread throttles and sends
 * mouse moves to the native client handle, and a low-level keyboard hook forwards keys to it,
 * swallows them locally and runs session shortcuts. Ending the remote session and closing the
 * window both tear this down. Each takes the client handle with an atomic exchange, so the native
 * stop runs once, and native-facing delegates are cleared only after that stop finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Network;

namespace Osmium.App.Views;

/// <summary>Embedded remote desktop session window.</summary>
public sealed partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Volatile because it can be written off the UI thread; it starts true, so transfers are
    /// allowed until the host says otherwise.
    /// </summary>
    private volatile bool _hostAllowsFileTransfer = true;
    /// <summary>
    /// Starts at -1 so no clipboard sequence has yet been recorded as written by this client.
    /// </summary>
    private long _lastClientWrittenClipboardSeq = -1;
    private long _lastProcessedClipboardSeq = -1;
    private string _latestTransferStatusText = string.Empty;
    
    private readonly Stopwatch _sessionClock = new();
    private nint _clientHandle = nint.Zero;
    private Task? _backgroundStopTask;
    private volatile bool _isWindowFocused = true;
    private readonly object _subclassLock = new();
    private readonly List<nint> _ownedSubclassedHwnds = new();
    private readonly Dictionary<nint, nint> _savedClassCursors = new();

    private nint _wndProcPtr = nint.Zero;
    private nint _blankCursor = nint.Zero;
    private nint _reverseArrowHCursor = nint.Zero;
    /// <summary>
    /// Holds the last cursor shape id from the remote, starting at the arrow id until the host
    /// reports another one.
    /// </summary>
    private int _remoteCursorShape = IdcArrow;
    /// <summary>
    /// Cached WinUI cursors keyed by remote shape id; Closed disposes every entry and then empties
    /// the map.
    /// </summary>
    private readonly Dictionary<int, InputCursor> _remoteInputCursors = new();
    private nint _llKeyHook = nint.Zero;
    /// <summary>
    /// Keys the hook forwarded to the remote as down, keyed by virtual key, scan code and extended
    /// flag. A value of true means the matching key-up must also be sent to the remote; false means
    /// the up is still swallowed locally but not forwarded again.
    /// </summary>
    private readonly Dictionary<(ushort Vk, ushort Scan, bool Extended), bool> _hookSwallowedKeys = new();
    /// <summary>
    /// Keys whose down ran a session shortcut; their matching up is swallowed once and then removed
    /// from the set.
    /// </summary>
    private readonly HashSet<(ushort Vk, ushort Scan, bool Extended)> _shortcutConsumedKeys = new();

    /// <summary>
    /// Guards the pending mouse state shared between the pacer thread and the code that sends moves
    /// or button releases.
    /// </summary>
    private readonly object _mousePacerLock = new();
    private readonly ManualResetEventSlim _mousePacerWake = new(false);
    /// <summary>
    /// -1 until a position has been sent.
    /// </summary>
    private float _lastSentNormX = -1f;
    private float _lastSentNormY = -1f;
    /// <summary>
    /// Volatile because the pacer thread reads it while other code changes it; the pacer raises any
    /// value below 60 to 60.
    /// </summary>
    private volatile int _targetMouseSamplingHz = 80;
    private HostSessionStatusDto _hostStatus = new();
    private List<HostStatusDisplayDto> _renderedTabs = new();
    private readonly List<DisplayTabVisual> _tabVisuals = new();
    /// <summary>
    /// -1 means no display switch is pending.
    /// </summary>
    private int _pendingDisplaySwitchIndex = -1;
    private List<Osmium.Core.Interop.OsmiumAudioDeviceInfo> _localMicDevices = new();
    private int _lastScaleNativeW = 1920, _lastScaleNativeH = 1080;
    private string _selectedLocalMicId = string.Empty;
    /// <summary>
    /// -1 until a saved profile supplies a display index.
    /// </summary>
    private int _displayIndex = -1;    

    public RemoteSessionWindow(RemoteSessionLaunchArgs launchArgs)
    {
        _launchArgs = launchArgs;
        _videoParamsRoute = launchArgs.TransportRoute;
        InitializeComponent();
        var appSettings = App.Engine.SettingsService.Settings;
        _savedProfile = App.Engine.SettingsService.GetSessionProfile(launchArgs.TargetDeviceId);
        _hasSessionFpsOverride = _savedProfile != null && _savedProfile.Fps != 0;
        _fpsPreference = _savedProfile != null && _savedProfile.Fps != 0 ? _savedProfile.Fps : appSettings.Fps;
        // A missing or zero frame rate falls back to 60, and any value is held to 10..240, so 300
        // becomes 240 and 5 becomes 10.
        _currentFps = Math.Clamp(launchArgs.InitialConfig.Fps > 0 ? launchArgs.InitialConfig.Fps : 60, 10, 240);
        RefreshTargetMouseSamplingHz();
        // Without the unlock setting the ceiling is 150,000 kbps.
        _maxBitrateKbps = appSettings.UnlockBitrate ? OsmiumSettings.StreamBitrateMaxKbps : 150_000;
        // A zero bitrate in the launch config falls back to 20,000 kbps, which is then clamped
        // between the settings minimum and the session limit.
        _requestedBitrateKbps = Math.Clamp(launchArgs.InitialConfig.BitrateKbps > 0 ? launchArgs.InitialConfig.BitrateKbps : 20_000, OsmiumSettings.StreamBitrateMinKbps, GetSessionBitrateLimitKbps());
        // A saved per-device bitrate wins only when it is positive; otherwise the app-wide setting
        // applies.
        _preferredBitrateKbps = _savedProfile?.BitrateKbps > 0 ? _savedProfile.BitrateKbps : appSettings.BitrateKbps;
        _autoAdjustBitrate = _savedProfile?.AutoAdjustBitrate ?? appSettings.AutoAdjustBitrate;
        _displayIndex = _savedProfile?.DisplayIndex ?? -1;
        _privacyScreenWanted = _savedProfile?.PrivacyScreen ?? false;
        _enableHdr = launchArgs.InitialConfig.EnableHdr != 0;
        _enableYuv444 = launchArgs.InitialConfig.EnableYuv444 != 0;
        _enableVsync = launchArgs.InitialConfig.EnableVsync != 0;
        _mouseMode = launchArgs.InitialConfig.MouseMode;
        _virtualSpeakerEnabled = launchArgs.InitialConfig.EnableVirtualSpeaker != 0;
        _virtualMicEnabled = launchArgs.InitialConfig.EnableVirtualMic != 0;
        _selectedLocalMicId = launchArgs.InitialConfig.LocalMicDeviceId ?? string.Empty;
        // The scale is kept within 25..100 percent, whether it comes from the profile or from
        // settings.
        _targetScalePercent = Math.Clamp(_savedProfile?.ScalePercent ?? appSettings.ClientScalePercent, 25, 100);
        _targetCustomWidth = launchArgs.InitialConfig.TargetWidth;
        _targetCustomHeight = launchArgs.InitialConfig.TargetHeight;
        _uiTimer = DispatcherQueue.CreateTimer();
        _uiTimer.Interval = TimeSpan.FromMilliseconds(250);
        _uiTimer.Tick += UiTimer_Tick;

        // Fires about every 16 ms, roughly 62 times a second, to poll local input for the native
        // client.
        _gamepadTimer = DispatcherQueue.CreateTimer();
        _gamepadTimer.Interval = TimeSpan.FromMilliseconds(16);
        _gamepadTimer.Tick += (_, _) =>{
            // Polling stops once the window is closed, the session ended or the handle was
            // cleared. Its second argument is 1 only while the window has focus and no text box is
            // focused.
            if (!_isClosed && !_remoteSessionEnded && _clientHandle != nint.Zero)
                NativeMethods.Osmium_ClientPollInput(_clientHandle, _isWindowFocused && !IsTextInputFocused() ? 1 : 0);
        };

        _toastHideTimer = DispatcherQueue.CreateTimer();
        _toastHideTimer.Interval = TimeSpan.FromSeconds(3.2);
        // Single shot: the timer stops itself before hiding the toast, so each Start shows the
        // toast for 3.2 s.
        _toastHideTimer.Tick += (_, _) => { _toastHideTimer.Stop(); HideTopToastAnimated(); };

        _fullscreenBarHideTimer = DispatcherQueue.CreateTimer();
        _fullscreenBarHideTimer.Interval = TimeSpan.FromMilliseconds(650);
        // The title bar is hidden only if, 650 ms later, the window is still fullscreen, the
        // pointer has left the top bar and no flyout is open.
        _fullscreenBarHideTimer.Tick += (_, _) => {
            _fullscreenBarHideTimer.Stop();
            if (_isFullscreen && !_pointerInTopBar && _openFlyoutCount == 0)
            {
                AppTitleBar.Visibility = Visibility.Collapsed;
                UpdateTitleBarPassthroughRegions();
            }
        };

        InitializeOsdShadowLayer();
        InitializeChromeAndTheme();
        InitializeUiDefaults();

        Activated += RemoteSessionWindow_Activated;
        SizeChanged += RemoteSessionWindow_SizeChanged;
        Closed += RemoteSessionWindow_Closed;
        // Clips the video stage to its own bounds; zero-sized layout passes are skipped so no
        // empty clip is set.
        VideoStageGrid.SizeChanged += (_, e) => { if (e.NewSize.Width > 0 && e.NewSize.Height > 0) VideoStageGrid.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height) }; };
        VideoSwapChainPanel.SizeChanged += VideoSwapChainPanel_SizeChanged;
        VideoSwapChainPanel.CompositionScaleChanged += VideoSwapChainPanel_CompositionScaleChanged;
        VideoInputSurface.SizeChanged += (_, _) => UpdateCachedVideoSurfaceBounds();
        DisplayTabsPanel.SizeChanged += (_, _) => UpdateTitleBarPassthroughRegions();
        BrowserTabsArea.SizeChanged += (_, _) => UpdateTitleBarPassthroughRegions();
        // Keeps the tabs area to 62% of the title bar centre, so a 1000 px centre allows 620 px of
        // tabs.
        TitleBarCenter.SizeChanged += (_, args) => BrowserTabsArea.MaxWidth = args.NewSize.Width * 0.62;
        TitleNetworkPanel.SizeChanged += (_, args) => TitleNetworkClip.Rect = new Windows.Foundation.Rect(0, 0, args.NewSize.Width, args.NewSize.Height);

        RootSessionGrid.Loaded += RootSessionGrid_Loaded;
        RootSessionGrid.PreviewKeyDown += RootSessionGrid_PreviewKeyDown;
        RootSessionGrid.PreviewKeyUp += RootSessionGrid_PreviewKeyUp;
        RootSessionGrid.ActualThemeChanged += (_, _) => { ImmersiveWindowHelper.ApplyImmersiveFrame(this, RootSessionGrid.ActualTheme == ElementTheme.Dark, true); ApplyTitleBarChromeTheme(); };
        // These engine and service subscriptions outlive the window, so Closed removes each of
        // them.
        App.Engine.Coordinator.ClientSessionEstablished += OnCoordinatorClientSessionEstablished;
        App.Engine.Coordinator.ClientSessionEnded += OnCoordinatorClientSessionEnded;
        App.Engine.Signaling.RelayBitrateChanged += OnRelayBitrateChanged;
        Osmium.App.Services.LocalizationService.LanguageChanged += OnLanguageChanged;
    }    
    
    private void OnLanguageChanged()
    {
        // After close the handler does nothing; otherwise the relocalization is queued on the
        // window's dispatcher instead of running inline.
        if (_isClosed) return;
        DispatcherQueue.TryEnqueue(ApplyLocalization);
    }    
    
    private void HandleRemoteSessionEnded(string msg)
    {
        // Guards against a second end notification or an end arriving after close, so the teardown
        // below runs once.
        if (_isClosed || _remoteSessionEnded) return;
        _remoteSessionEnded = true;
        _endedReasonMsg = msg;

        _sessionClock.Stop();
        _uiTimer.Stop();
        _gamepadTimer.Stop();
        _toastHideTimer.Stop();
        _fullscreenBarHideTimer.Stop();
        if (_linkInterrupted) HideTopToastAnimated();
        // Capture, the keyboard hook and the aux channel are released before the overlay is shown,
        // so no local input keeps flowing to a dead session.
        ReleaseCursorCapture(false);
        SetLowLevelKeyboardHook(false);
        DisposeAuxTransferChannel();

        WaitingProgressRing.IsActive = false;
        WaitingProgressRing.Visibility = Visibility.Collapsed;
        WaitingVideoText.Text = BuildSessionEndedText(msg);
        WaitingVideoOverlay.Visibility = Visibility.Visible;
        StopMousePacer();
        // The atomic exchange hands the handle to only one caller: whichever of this method and
        // Closed takes it first stops the native client.
        var cleanupH = Interlocked.Exchange(ref _clientHandle, nint.Zero);
        if (cleanupH != nint.Zero)
        {
            _launchArgs.OnClientHandleReady?.Invoke(nint.Zero);
            // The native stop runs on a worker thread so the UI thread does not block on it. The
            // task is stored so Closed can wait for it before clearing native delegates.
            _backgroundStopTask = Task.Run(() => NativeMethods.Osmium_StopClientEmbedded(cleanupH));
        }
    }    

    private void StartMousePacer()
    {
        // Only one pacer thread may exist; a second call while it runs is ignored.
        if (_mousePacerThread is not null) return;
        _mousePacerStop = false;
        // A 1 ms system timer resolution is requested so the pacer's short sleeps are accurate. A
        // return of 0 means it was granted and must later be matched by timeEndPeriod.
        _timerPeriodActive = timeBeginPeriod(1) == 0;
        _mousePacerThread = new Thread(MousePacerLoop)
        {
            IsBackground = true,
            Name = "OsmiumMousePacer",
            Priority = ThreadPriority.AboveNormal
        };
        _mousePacerThread.Start();
    }

    private void StopMousePacer()
    {
        // The stop flag is set before the wake event so a pacer blocked in Wait returns and sees
        // the flag at once.
        _mousePacerStop = true;
        _mousePacerWake.Set();
        // Taking the thread reference with an exchange lets StartMousePacer create a new thread
        // later. The join waits at most 250 ms.
        var thread = Interlocked.Exchange(ref _mousePacerThread, null);
        if (thread is { IsAlive: true })
            thread.Join(250);
        if (_timerPeriodActive)
        {
            _timerPeriodActive = false;
            timeEndPeriod(1);
        }
    }

    private void MousePacerLoop()
    {
        while (!_mousePacerStop)
        {
            // Blocks until a producer signals pending movement; the event stays set while work
            // remains, so the loop keeps cycling until it resets it.
            _mousePacerWake.Wait();
            if (_mousePacerStop) break;

            var spinWaitMs = 0;
            lock (_mousePacerLock)
            {
                var h = _clientHandle;
                // With no live session, any queued movement is dropped and the event is reset so
                // the thread goes back to sleep.
                if (h == nint.Zero || _isClosed || _remoteSessionEnded)
                {
                    _pendingRelX = 0;
                    _pendingRelY = 0;
                    _hasPendingAbsMove = false;
                    _mousePacerWake.Reset();
                    continue;
                }
                // While captured, relative deltas are pending; otherwise a single absolute move is
                // pending. Only the mode in use counts as work.
                bool hasWork = (_isCursorCaptured && (_pendingRelX != 0 || _pendingRelY != 0)) ||
                               (!_isCursorCaptured && _hasPendingAbsMove);
                if (!hasWork)
                {
                    _mousePacerWake.Reset();
                    continue;
                }
                // Minimum spacing between sends in Stopwatch ticks. At 80 Hz it is 1/80 s, or 12.5
                // ms; a 30 Hz target is raised to 60 Hz, about 16.7 ms.
                long interval = Math.Max(1, Stopwatch.Frequency / Math.Max(60, _targetMouseSamplingHz));
                long now = Stopwatch.GetTimestamp();
                // Ticks left until the next send is allowed; zero or less means the spacing has
                // passed and the pending movement is flushed now.
                long remain = _lastMouseSendTicks + interval - now;
                if (remain <= 0)
                {
                    FlushPendingMouseLocked(h, now);
                    _mousePacerWake.Reset();
                    continue;
                }
                else
                    spinWaitMs = (int)(remain * 1000 / Stopwatch.Frequency);
            }

            if (spinWaitMs >= 1)
            {
                // The sleep is capped at 6 ms so new movement or a stop request is seen soon. It
                // happens outside the lock so producers are not blocked.
                Thread.Sleep(Math.Min(spinWaitMs, 6));
            }
            else
            {
                Thread.SpinWait(64);
                Thread.Yield();
            }
        }
    }

    /// <summary>
    /// Sends a final absolute position, then forwards raw button releases to the remote.
    /// </summary>
    private void ForwardRawButtonReleases(ushort bf)
    {
        // 0x02AA is the OR of the five release bits tested below, so input that only presses
        // buttons or moves returns at once.
        if ((bf & 0x02AA) == 0) return;

        var h = Volatile.Read(ref _clientHandle);
        if (h == IntPtr.Zero || _isClosed || _remoteSessionEnded) return;

        lock (_mousePacerLock)
        {
            // Final absolute position before button-up.
            if (TrySampleCurrentCursorNorm(out var fx, out var fy))
            {
                _lastSentNormX = fx;
                _lastSentNormY = fy;
                _hasPendingAbsMove = false;
                _lastMouseSendTicks = Stopwatch.GetTimestamp();
                NativeMethods.Osmium_ClientSendMouseMove(h, 1, fx, fy);
            }
        }

        // Each raw release bit is forwarded as an up of its own remote button id, one call per
        // bit, so several buttons released in one packet each get an up.
        if ((bf & 0x0002) != 0)
            NativeMethods.Osmium_ClientSendMouseButton(h, 0x01, 0);
        if ((bf & 0x0008) != 0)
            NativeMethods.Osmium_ClientSendMouseButton(h, 0x03, 0);
        if ((bf & 0x0020) != 0)
            NativeMethods.Osmium_ClientSendMouseButton(h, 0x02, 0);
        if ((bf & 0x0080) != 0)
            NativeMethods.Osmium_ClientSendMouseButton(h, 0x04, 0);
        if ((bf & 0x0200) != 0)
            NativeMethods.Osmium_ClientSendMouseButton(h, 0x05, 0);
    }

    private void ReleaseAllSwallowedRemoteKeys(bool keepSwallowUp = false)
    {
        if (_hookSwallowedKeys.Count == 0) return;
        var h = _clientHandle;
        // The keys are copied first because the dictionary is changed below while they are walked.
        var keys = _hookSwallowedKeys.Keys.ToArray();
        // Key-ups go to the remote only while a session is live, but the local bookkeeping below
        // is updated either way.
        if (h != nint.Zero && !_isClosed && !_remoteSessionEnded)
        {
            foreach (var (vk, scan, ext) in keys)
            {
                var swallowUp = _hookSwallowedKeys[(vk, scan, ext)];
                if (swallowUp)
                    NativeMethods.Osmium_ClientSendKey(h, vk, scan, 0, ext ? 1 : 0);
            }
        }
        // With keepSwallowUp, the remote already got its key-ups here, but the keys stay tracked
        // so their later physical ups are still hidden from local apps without being sent twice.
        if (keepSwallowUp)
        {
            foreach (var key in keys)
                _hookSwallowedKeys[key] = false;
        }
        else
        {
            _hookSwallowedKeys.Clear();
        }
    }

    private bool IsWindowMinimizedOrHidden()
    {
        var h = _hwnd;
        return h == nint.Zero || !IsWindow(h) || IsIconic(h) || !IsWindowVisible(h);
    }

    private bool IsSessionWindowForeground(out nint fg)
    {
        fg = GetForegroundWindow();
        var h = _hwnd;
        if (h == 0 || fg == 0 || IsWindowMinimizedOrHidden()) return false;
        // GetAncestor with 3 gives the root owner and GaRoot the root window, so an owned popup or
        // child of the session window also counts as foreground.
        return fg == h || GetAncestor(fg, 3u) == h || GetAncestor(fg, GaRoot) == h;
    }

    private void ResetLowLevelModifierState()
    {
        _llLCtrlDown = false;
        _llRCtrlDown = false;
        _llLAltDown = false;
        _llRAltDown = false;
        _llLShiftDown = false;
        _llRShiftDown = false;
        _shortcutConsumedKeys.Clear();
    }

    private void TrackLowLevelModifier(ushort vk, bool down)
    {
        switch (vk)
        {
            case 0xA2:
                _llLCtrlDown = down;
                break;
            case 0xA3:
                _llRCtrlDown = down;
                break;
            // The generic Ctrl code sets only the left flag, and its release clears both sides so
            // no side stays marked down. Alt and Shift follow the same rule.
            case 0x11:
                _llLCtrlDown = down;
                if (!down) _llRCtrlDown = false;
                break;
            case 0xA4:
                _llLAltDown = down;
                break;
            case 0xA5:
                _llRAltDown = down;
                break;
            case 0x12:
                _llLAltDown = down;
                if (!down) _llRAltDown = false;
                break;
            case 0xA0:
                _llLShiftDown = down;
                break;
            case 0xA1:
                _llRShiftDown = down;
                break;
            case 0x10:
                _llLShiftDown = down;
                if (!down) _llRShiftDown = false;
                break;
        }
    }

    private void SetLowLevelKeyboardHook(bool enable)
    {
        if (enable && _llKeyHook == nint.Zero)
        {
            ResetLowLevelModifierState();
            // The delegate is kept in a field so it stays reachable for as long as the native hook
            // can call it.
            _llKeyProcDel = LowLevelKeyboardHandler;
            var hMod = GetModuleHandle(null);
            // A global low-level keyboard hook: with thread id 0 it sees keys meant for every
            // window, which is why the handler checks foreground and focus itself.
            _llKeyHook = SetWindowsHookEx(WhKeyboardLl, _llKeyProcDel, hMod, 0);
        }
        else if (!enable && _llKeyHook != nint.Zero)
        {
            UnhookWindowsHookEx(_llKeyHook);
            _llKeyHook = IntPtr.Zero;
            // Unhooking comes before releasing keys, so no new swallowed entries appear while
            // pending remote key-ups are sent.
            ResetLowLevelModifierState();
            ReleaseAllSwallowedRemoteKeys();
        }
    }

    private nint LowLevelKeyboardHandler(int nCode, nint wParam, nint lParam)
    {
        // A negative code must go to the next hook without processing.
        if (nCode < 0 || _isClosed)
        {
            return CallNextHookEx(_llKeyHook, nCode, wParam, lParam);
        }

        uint msg = (uint)wParam.ToInt64();
        bool isDown = msg == 0x0100 || msg == WmSysKeyDown;
        bool isUp = msg == WmKeyUp || msg == WmSysKeyUp;
        
        if (!isDown && !isUp)
        {
            return CallNextHookEx(_llKeyHook, nCode, wParam, lParam);
        }

        KbdLlHookStruct kbd = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
        ushort vk = (ushort)kbd.VkCode;
        // Flag bit 0x01 marks an extended key and bit 0x20 is the Alt-down flag passed to the
        // shortcut test below.
        bool extended = (kbd.Flags & 0x01) != 0;
        var keyId = (vk, (ushort)kbd.ScanCode, extended);
        // Modifier state is tracked before any early return, so every down and up updates it,
        // including keys passed on to other apps.
        TrackLowLevelModifier(vk, isDown);
        if (isUp && _shortcutConsumedKeys.Remove(keyId))
            return new nint(1);

        bool alreadyForeground = IsSessionWindowForeground(out nint fg);
        // Shortcuts are checked while the session window is in front, or while the cursor is
        // captured even if another window is in front, so the capture-exit key still works.
        if (isDown && (alreadyForeground || _isCursorCaptured))
        {
            bool modifiersDown = AreTripleShortcutModifiersDown((kbd.Flags & 0x20) != 0);
            var shortcutKey = (VirtualKey)vk;
            bool shouldExitCapture = modifiersDown && shortcutKey == VirtualKey.M;
            bool shouldRunTripleShortcut = alreadyForeground && modifiersDown &&
                                           (shortcutKey == VirtualKey.F || shortcutKey == VirtualKey.O || shortcutKey == VirtualKey.Q);
            bool shouldToggleFullscreen = alreadyForeground && shortcutKey == VirtualKey.F11 &&
                                          !IsTextInputFocused();
            if (shouldExitCapture || shouldRunTripleShortcut || shouldToggleFullscreen)
            {
                // Add fails for auto-repeat downs of a key already consumed, so each shortcut runs
                // once per press. Later repeats are only swallowed.
                if (_shortcutConsumedKeys.Add(keyId))
                {
                    if (shouldExitCapture && _isCursorCaptured)
                        ClipCursor(IntPtr.Zero);
                    var capturedVk = shortcutKey;
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        // Held keys get their remote key-ups before the shortcut runs, so the
                        // remote is not left with stuck modifiers.
                        ReleaseAllSwallowedRemoteKeys(keepSwallowUp: true);
                        ExecuteSessionShortcut(capturedVk);
                    });
                }
                return new nint(1);
            }
        }

        // Unlike the shortcut test, forwarding requires the session window itself in front, so
        // keys typed in an owned popup stay local.
        bool windowFocus = _isWindowFocused && alreadyForeground && fg == _hwnd;
        bool activeCapture = windowFocus && !_remoteSessionEnded && _clientHandle != nint.Zero && _openFlyoutCount == 0 && !IsTextInputFocused();

        if (isDown && activeCapture)
        {
            // Returning 1 keeps the key from local apps; the entry is set to true so its key-up is
            // forwarded too.
            _hookSwallowedKeys[keyId] = true;
            NativeMethods.Osmium_ClientSendKey(_clientHandle, keyId.Item1, keyId.Item2, 1, extended ? 1 : 0);
            return new nint(1);
        }

        if (isUp)
        {
            // An up is swallowed only if its down was; ups for keys pressed before capture began
            // pass through to the next hook.
            if (_hookSwallowedKeys.Remove(keyId, out var swallowUp))
            {
                if (swallowUp && _clientHandle != nint.Zero && !_remoteSessionEnded)
                    NativeMethods.Osmium_ClientSendKey(_clientHandle, keyId.Item1, keyId.Item2, 0, extended ? 1 : 0);
                return new nint(1);
            }
        }

        return CallNextHookEx(_llKeyHook, nCode, wParam, lParam);
    }

    private void RemoteSessionWindow_Closed(object sender, WindowEventArgs args)
    {
        if (_isClosed)
        {
            return;
        }

        _isClosed = true;
        _remoteSessionEnded = true;

        // Only I/O and access errors while saving window placement are logged and skipped; other
        // exceptions are not caught.
        if (_lastWindowPlacement is { } placementToSave)
        {
            try
            {
                App.Engine.SettingsService.SaveSessionWindowSize(_launchArgs.TargetDeviceId, placementToSave);
            }
            catch (IOException ex)
            {
                App.Engine.Logging.Warn($"Could not save remote window size: {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                App.Engine.Logging.Warn($"Could not save remote window size: {ex.Message}");
            }
        }

        _sessionClock.Stop();
        App.Engine.Coordinator.ClientSessionEstablished -= OnCoordinatorClientSessionEstablished;
        App.Engine.Coordinator.ClientSessionEnded -= OnCoordinatorClientSessionEnded;
        App.Engine.Signaling.RelayBitrateChanged -= OnRelayBitrateChanged;
        Osmium.App.Services.LocalizationService.LanguageChanged -= OnLanguageChanged;
        _uiTimer.Stop();
        _gamepadTimer.Stop();
        _toastHideTimer.Stop();
        _fullscreenBarHideTimer.Stop();

        // The pacer is stopped and joined before the wake event is disposed below, since the
        // thread waits on that event.
        StopMousePacer();
        ReleaseCursorCapture(false);
        DetachInputWndProcAndHooks();
        DisposeAuxTransferChannel();

        VideoInputSurface.CustomCursor = null;
        RootSessionGrid.CustomCursor = null;
        _winUiBlankCursor?.Dispose();
        _winUiBlankCursor = null;
        foreach (var cursor in _remoteInputCursors.Values)
            cursor.Dispose();
        _remoteInputCursors.Clear();

        var rch = Interlocked.Exchange(ref _reverseArrowHCursor, nint.Zero);
        if (rch != nint.Zero)
            DestroyCursor(rch);
        _mousePacerWake.Dispose();

        var closeH = Interlocked.Exchange(ref _clientHandle, nint.Zero);
        if (closeH != nint.Zero)
        {
            // The cursor-shape callback is cleared before the native stop so no shape change can
            // arrive during teardown.
            NativeMethods.Osmium_ClientSetCursorShapeCallback(closeH, null);
            _launchArgs.OnClientHandleReady?.Invoke(nint.Zero);
            // Unlike the session-ended path, this stop runs on the UI thread and blocks until it
            // returns.
            NativeMethods.Osmium_StopClientEmbedded(closeH);
        }

        // The delegate fields are cleared only after the native client has stopped (including a
        // stop still running in the background) and the hooks and WndProc are detached, so no
        // native callback can still reach them.
        void ClearNativeDelegates()
        {
            _startedDel = null;
            _statsDel = null;
            _endedDel = null;
            _statusJsonDel = null;
            _cursorShapeDel = null;
            _auxDataDel = null;
            _logDel = null;
            _wndProcDel = null;
            _enumChildDel = null;
        }
        // If the remote-end path's background stop is still running, clearing waits for it to
        // finish on a thread-pool continuation.
        if (_backgroundStopTask is { IsCompleted: false } pendingStop)
            pendingStop.ContinueWith(_ => ClearNativeDelegates(), TaskScheduler.Default);
        else
            ClearNativeDelegates();
    }

    private static nint GetWindowLongPtr(nint hWnd, int nIndex)
    {
        // On 64-bit processes the pointer-sized export is called; on 32-bit the 32-bit call is
        // used and its result widened, since user32 has no separate Ptr export there.
        if (IntPtr.Size == 8)
        {
            return GetWindowLongPtr64(hWnd, nIndex);
        }

        return new nint(GetWindowLong32(hWnd, nIndex));
    }

    private static nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong)
    {
        if (IntPtr.Size == 8)
        {
            return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
        }

        // On 32-bit the new value is narrowed to 32 bits, matching the process pointer size.
        return new nint(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
    }

    private static nint SetClassLongPtr(nint hWnd, int nIndex, nint dwNewLong)
    {
        if (IntPtr.Size == 8)
        {
            return SetClassLongPtr64(hWnd, nIndex, dwNewLong);
        }

        return new nint(SetClassLong32(hWnd, nIndex, dwNewLong.ToInt32()));
    }

}
