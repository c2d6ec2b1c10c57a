/*
 * Handles the native input side of the remote session window: keyboard shortcuts and key
 * forwarding, window focus changes, sizing of the video swap chain, title-bar hit regions, and a
 * Win32 window-procedure subclass over the window and its same-process child windows. A single
 * static SubclassInputWndProc serves every subclassed handle. It looks up its owning window
 * through the shared SubclassedWindows map and reacts to minimize, deactivation, raw mouse input,
 * clipboard and cursor messages before chaining to the previous procedure. AttachInputWndProc must
 * run before cursor blanking or raw input can work, and DetachInputWndProcAndHooks undoes it in
 * reverse order. Mouse positions are converted to normalized stream coordinates from cached pixel
 * bounds, so the send paths never read XAML layout directly.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Microsoft.UI.Xaml;

namespace Osmium.App.Views;

public sealed partial class RemoteSessionWindow
{
    private void VideoInputSurface_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
    }

    /// <summary>
    /// Reports whether keyboard focus is in an editable text control, so typed characters stay
    /// local instead of reaching the remote host. Before the grid has a XamlRoot it returns false.
    /// </summary>
    private bool IsTextInputFocused()
    {
        if (RootSessionGrid.XamlRoot == null) return false;
        var fe = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(RootSessionGrid.XamlRoot);
        return fe is Microsoft.UI.Xaml.Controls.TextBox
            || fe is Microsoft.UI.Xaml.Controls.PasswordBox
            || fe is Microsoft.UI.Xaml.Controls.RichEditBox;
    }

    /// <summary>
    /// Each modifier counts as held if the low-level hook recorded either side as down, or if
    /// GetAsyncKeyState reports the high bit (0x8000, key currently down) for any of its three
    /// codes. Polling as well as using the flags covers presses that happened before the hook was
    /// installed. llAltFlag lets a hook caller pass Alt state it has already read from its own
    /// event data.
    /// </summary>
    private bool AreTripleShortcutModifiersDown(bool llAltFlag = false)
    {
        bool ctrl = _llLCtrlDown || _llRCtrlDown
                    || (GetAsyncKeyState(0x11) & 0x8000) != 0
                    || (GetAsyncKeyState(0xA2) & 0x8000) != 0
                    || (GetAsyncKeyState(0xA3) & 0x8000) != 0;
        bool alt = llAltFlag || _llLAltDown || _llRAltDown
                   || (GetAsyncKeyState(0x12) & 0x8000) != 0
                   || (GetAsyncKeyState(0xA4) & 0x8000) != 0
                   || (GetAsyncKeyState(0xA5) & 0x8000) != 0;
        bool shift = _llLShiftDown || _llRShiftDown
                     || (GetAsyncKeyState(0x10) & 0x8000) != 0
                     || (GetAsyncKeyState(0xA0) & 0x8000) != 0
                     || (GetAsyncKeyState(0xA1) & 0x8000) != 0;
        return ctrl && alt && shift;
    }

    /// <summary>
    /// Carries out a session action and returns true for every key it recognizes, so callers can
    /// mark the event handled. It does nothing once the window is closed. F and F11 share the same
    /// fullscreen toggle.
    /// </summary>
    private bool ExecuteSessionShortcut(Windows.System.VirtualKey key)
    {
        if (_isClosed) return false;
        switch (key)
        {
            case Windows.System.VirtualKey.M:
                // M works as a toggle: an active capture is released, and otherwise, if virtual
                // mouse mode is engaged, the user pause is cleared and hook and capture are
                // resynchronized. When neither applies the key is still consumed.
                if (_isCursorCaptured)
                    ReleaseCursorCapture(true);
                else if (IsVirtualMouseEngagedNow)
                {
                    _userPausedVirtualCapture = false;
                    SyncKeyboardHookAndCursorCapture();
                }

                return true;
            case Windows.System.VirtualKey.Q:
                Close();
                return true;
            case Windows.System.VirtualKey.F:
                SetFullscreenState(!_isFullscreen);
                return true;
            case Windows.System.VirtualKey.F11:
                SetFullscreenState(!_isFullscreen);
                return true;
            case Windows.System.VirtualKey.O:
            {
                var s = App.Engine.SettingsService.Settings;
                s.ShowPerformanceOverlay = !s.ShowPerformanceOverlay;
                // The IsChecked assignment sits between _isUpdatingUi set and clear so it is
                // marked as a programmatic UI update. The settings are then saved and the overlay
                // layout is reapplied.
                _isUpdatingUi = true;
                OsdToggleMenuItem.IsChecked = s.ShowPerformanceOverlay;
                _isUpdatingUi = false;
                App.Engine.SettingsService.SaveSettings();
                ApplyOsdVisibilityAndDetailLayout();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only key-down events can trigger shortcuts. F11 works without modifiers but is ignored while
    /// a text box has focus. M, Q, F and O need Ctrl, Alt and Shift held together; any other key
    /// returns false and continues on the normal forwarding path.
    /// </summary>
    private bool HandleGlobalSessionShortcut(Windows.System.VirtualKey key, bool down)
    {
        if (!down) return false;
        if (key == Windows.System.VirtualKey.F11 && !IsTextInputFocused())
            return ExecuteSessionShortcut(key);

        if (!AreTripleShortcutModifiersDown()) return false;

        switch (key)
        {
            case Windows.System.VirtualKey.M:
            case Windows.System.VirtualKey.Q:
            case Windows.System.VirtualKey.F:
            case Windows.System.VirtualKey.O:
            {
                // Before the action runs, swallowed remote keys are released through
                // ReleaseAllSwallowedRemoteKeys(false).
                ReleaseAllSwallowedRemoteKeys(false);
                return ExecuteSessionShortcut(key);
            }
        }

        return false;
    }

    private void RootSessionGrid_PreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (_isClosed) return;


        // Shortcuts are checked before the text-focus test, so the triple-modifier combinations
        // work even while typing in a text box.
        if (HandleGlobalSessionShortcut(e.Key, true))
        {
            e.Handled = true;
            return;
        }

        if (IsTextInputFocused() || !_isWindowFocused) return;


        // While a low-level keyboard hook handle is set, this handler forwards nothing and leaves
        // keys to that path, so a key is not sent twice.
        if (_llKeyHook != IntPtr.Zero) return;


        if (_clientHandle != IntPtr.Zero)
        {
            // The fourth argument of Osmium_ClientSendKey is 1 for press here and 0 in
            // PreviewKeyUp; the last argument carries the extended-key flag.
            ushort exactVk = ResolveExactVk((ushort)e.Key, (ushort)e.KeyStatus.ScanCode, e.KeyStatus.IsExtendedKey);
            Osmium.Core.Interop.NativeMethods.Osmium_ClientSendKey(_clientHandle, exactVk,
                (ushort)e.KeyStatus.ScanCode, 1, e.KeyStatus.IsExtendedKey ? 1 : 0);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Mirrors PreviewKeyDown for releases but does no shortcut checks, so the release of a
    /// shortcut key is forwarded to the remote host if the same focus and hook conditions pass.
    /// </summary>
    private void RootSessionGrid_PreviewKeyUp(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (_isClosed || IsTextInputFocused() || !_isWindowFocused) return;
        if (_llKeyHook != IntPtr.Zero) return;

        if (_clientHandle != IntPtr.Zero)
        {
            ushort exactVk = ResolveExactVk((ushort)e.Key, (ushort)e.KeyStatus.ScanCode, e.KeyStatus.IsExtendedKey);
            Osmium.Core.Interop.NativeMethods.Osmium_ClientSendKey(_clientHandle, exactVk,
                (ushort)e.KeyStatus.ScanCode, 0, e.KeyStatus.IsExtendedKey ? 1 : 0);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Turns the generic key codes 0x10, 0x11 and 0x12 (the same ones
    /// AreTripleShortcutModifiersDown reads for Shift, Ctrl and Alt) into side-specific codes. It
    /// uses MapVirtualKey on the scan code, with 0xE000 added for extended keys. If the mapping
    /// returns 0, the original code is kept, and every other key passes through unchanged.
    /// </summary>
    private static ushort ResolveExactVk(ushort vk, ushort scanCode, bool isExtended)
    {
        if (vk is 0x10 or 0x11 or 0x12)
        {

            uint mapped = MapVirtualKey(isExtended ? 0xE000u | scanCode : scanCode, 3);
            if (mapped != 0) return (ushort)mapped;
        }

        return vk;
    }

    private void RemoteSessionWindow_Activated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs args)
    {

        Osmium.App.Helpers.ImmersiveWindowHelper.SyncContentBridges(this);
        // The window counts as focused only when it is activated and also not minimized or hidden.
        // Input must not be captured for a minimized window even if an activation event arrives.
        _isWindowFocused = args.WindowActivationState != WindowActivationState.Deactivated && !IsWindowMinimizedOrHidden();

        if (!_isWindowFocused)
        {
            // On focus loss the cursor capture is released, the keyboard hook is removed, and held
            // buttons and keys are released on the remote side, so nothing stays pressed there
            // while the user works elsewhere.
            ReleaseCursorCapture(false);
            SetLowLevelKeyboardHook(false);
            ReleaseHeldRemoteInput(true);
        }
        else
        {
            SyncKeyboardHookAndCursorCapture();
            OnSessionWindowActivatedForClipboard();
        }
    }

    /// <summary>
    /// The handle is copied once so the zero check and the native call use the same value. Nothing
    /// is sent after the remote session has ended.
    /// </summary>
    private void ReleaseHeldRemoteInput(bool includeKeys)
    {
        var h = _clientHandle;
        if (h == IntPtr.Zero || _remoteSessionEnded) return;
        Osmium.Core.Interop.NativeMethods.Osmium_ClientReleaseHeldInput(h, includeKeys ? 1 : 0);
    }

    private void VideoSwapChainPanel_SizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        UpdateVideoSwapChainSize();
    }

    private void VideoSwapChainPanel_CompositionScaleChanged(Microsoft.UI.Xaml.Controls.SwapChainPanel sender, object args)
    {
        UpdateVideoSwapChainSize();
    }

    /// <summary>
    /// Converts the panel's size from DIPs to physical pixels and resizes the native renderer only
    /// when the result changes. For example, 800 by 450 DIPs at scale 1.25 gives 1000 by 563 pixels
    /// (562.5 rounded up) and compScale 1000/800 = 1.25. Each side is at least 64 pixels, and
    /// panels under 16 DIPs are skipped as not yet laid out.
    /// </summary>
    private void UpdateVideoSwapChainSize()
    {
        if (_clientHandle == IntPtr.Zero || _isClosed) return;

        double wDip = VideoSwapChainPanel.ActualWidth;
        double hDip = VideoSwapChainPanel.ActualHeight;
        if (wDip < 16 || hDip < 16) return;

        // CompositionScaleX can be 0 before the first composition pass, so any value of 0.1 or
        // less falls back to the root's rasterization scale, and then to 1.0.
        float scale = VideoSwapChainPanel.CompositionScaleX > 0.1f
            ? VideoSwapChainPanel.CompositionScaleX
            : (float)(VideoSwapChainPanel.XamlRoot?.RasterizationScale ?? 1.0);

        int pxW = Math.Max(64, (int)Math.Ceiling(wDip * scale));
        int pxH = Math.Max(64, (int)Math.Ceiling(hDip * scale));
        // compScale is derived from the rounded pixel width rather than the raw scale, so the
        // renderer's scale matches the buffer it actually receives.
        float compScale = (float)(pxW / wDip);

        if (pxW == _lastSwapChainPxW && pxH == _lastSwapChainPxH && Math.Abs(compScale - _lastSwapChainScale) < 0.001f)
            return;

        _lastSwapChainPxW = pxW;
        _lastSwapChainPxH = pxH;
        _lastSwapChainScale = compScale;

        Osmium.Core.Interop.NativeMethods.Osmium_ClientResize(_clientHandle, pxW, pxH, compScale);
    }


    private void RemoteSessionWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
    {

        Osmium.App.Helpers.ImmersiveWindowHelper.SyncContentBridges(this);
        UpdateVideoSwapChainSize();
        // The resize runs again on the dispatcher because the panel's ActualWidth and ActualHeight
        // may not reflect the new window size until layout has run. Title-bar regions and cached
        // surface bounds depend on that same settled layout.
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateVideoSwapChainSize();
            UpdateTitleBarPassthroughRegions();
            UpdateCachedVideoSurfaceBounds();
        });
    }

    /// <summary>
    /// Keeps the title bar's content clear of the system caption buttons. RightInset is in physical
    /// pixels, so it is divided by the scale: an inset of 276 at scale 2 gives 138 DIPs. When no
    /// inset is reported, 138 DIPs is used. In fullscreen there are no caption buttons, so the
    /// padding is symmetric.
    /// </summary>
    private void UpdateTitleBarCaptionMetrics()
    {
        if (_appWindow == null || AppTitleBar.XamlRoot == null) return;
        try
        {
            if (_isFullscreen)
            {
                AppTitleBar.Padding = new Thickness(12, 0, 12, 0);
                TitleBarBottomDivider.Margin = new Thickness(-12, 0, -12, 0);
                return;
            }
            double scale = Math.Max(0.5, AppTitleBar.XamlRoot.RasterizationScale);
            double captionInsetDip = _appWindow.TitleBar.RightInset > 0
                ? _appWindow.TitleBar.RightInset / scale
                : 138;
            AppTitleBar.Padding = new Thickness(12, 0, captionInsetDip, 0);
            // The divider's negative margins extend it under the side padding and 16 DIPs past the
            // caption inset, so it spans the full width of the bar.
            TitleBarBottomDivider.Margin = new Thickness(-12, 0, -(captionInsetDip + 16), 0);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tells the non-client input system which title-bar areas receive pointer input as normal
    /// content. In fullscreen the caption region is emptied and the whole visible title bar becomes
    /// passthrough. In a normal window only the tabs area and the session menu button pass through,
    /// and the rest of the bar is left to non-client handling. Failures are swallowed because this
    /// runs often from layout callbacks.
    /// </summary>
    private void UpdateTitleBarPassthroughRegions()
    {
        if (_appWindow == null || AppTitleBar.XamlRoot == null) return;
        try
        {
            UpdateTitleBarCaptionMetrics();
            // Layout is forced after the padding change so that the ActualWidth values and
            // transforms read below already include it.
            AppTitleBar.UpdateLayout();
            var inputNonClientPointerSource = Microsoft.UI.Input.InputNonClientPointerSource.GetForWindowId(_appWindow.Id);
            if (_isFullscreen)
            {
                inputNonClientPointerSource.SetRegionRects(Microsoft.UI.Input.NonClientRegionKind.Caption, Array.Empty<RectInt32>());
                if (AppTitleBar.Visibility != Visibility.Visible || AppTitleBar.ActualWidth <= 1 || AppTitleBar.ActualHeight <= 1)
                {
                    inputNonClientPointerSource.SetRegionRects(Microsoft.UI.Input.NonClientRegionKind.Passthrough, Array.Empty<RectInt32>());
                    return;
                }

                float scale = (float)AppTitleBar.XamlRoot.RasterizationScale;
                var tl = AppTitleBar.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
                inputNonClientPointerSource.SetRegionRects(
                    Microsoft.UI.Input.NonClientRegionKind.Passthrough,
                    new[]
                    {
                        new RectInt32(
                            (int)Math.Floor(tl.X * scale),
                            (int)Math.Floor(tl.Y * scale),
                            (int)Math.Ceiling(AppTitleBar.ActualWidth * scale),
                            (int)Math.Ceiling(AppTitleBar.ActualHeight * scale))
                    });
                return;
            }
            if (AppTitleBar.Visibility != Visibility.Visible)
            {
                inputNonClientPointerSource.SetRegionRects(Microsoft.UI.Input.NonClientRegionKind.Passthrough,
                    Array.Empty<RectInt32>());
                return;
            }

            float uiScale = (float)AppTitleBar.XamlRoot.RasterizationScale;
            var passthroughRects = new List<RectInt32>();

            TryRect(BrowserTabsArea);
            TryRect(SessionMenuButton);

            inputNonClientPointerSource.SetRegionRects(Microsoft.UI.Input.NonClientRegionKind.Passthrough, passthroughRects.ToArray());

            // Adds an element's window-relative bounds in physical pixels. The origin is rounded
            // down and the size rounded up, so the rectangle never falls short of the element. A
            // positive inset shrinks each side by that amount, with a minimum of 1. Hidden
            // elements, and elements 1 DIP or less in either dimension, are skipped.
            void TryRect(FrameworkElement? element, double inset = 0)
            {
                try
                {
                    if (element == null || element.Visibility != Visibility.Visible) return;
                    double w = inset > 0 ? Math.Max(1, element.ActualWidth - inset * 2) : element.ActualWidth;
                    double h = inset > 0 ? Math.Max(1, element.ActualHeight - inset * 2) : element.ActualHeight;
                    if (w <= 1 || h <= 1) return;
                    var tl = element.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(inset, inset));
                    passthroughRects.Add(new RectInt32(
                        (int)Math.Floor(tl.X * uiScale),
                        (int)Math.Floor(tl.Y * uiScale),
                        (int)Math.Ceiling(w * uiScale),
                        (int)Math.Ceiling(h * uiScale)));
                }
                catch
                {
                }
            }

        }
        catch
        {
        }
    }

    /// <summary>
    /// Installs the shared window procedure on the top-level window and on every existing child
    /// window of this process. It then registers raw mouse input with the RidevInputSink flag
    /// targeted at this window and attaches the clipboard listener. The blank cursor and the
    /// delegate are created once and reused on later calls.
    /// </summary>
    private void AttachInputWndProc()
    {
        if (_hwnd == IntPtr.Zero)
            return;

        lock (_subclassLock)
        {
            if (_blankCursor == IntPtr.Zero)
                _blankCursor = CreateBlankCursor();

            if (_wndProcDel == null)
            {
                // The delegate is kept in a field because the native function pointer stays valid
                // only while the delegate remains reachable; if it were collected, Windows would
                // call into freed code.
                _wndProcDel = SubclassInputWndProc;
                _wndProcPtr = Marshal.GetFunctionPointerForDelegate(_wndProcDel);
            }

            if (_enumChildDel == null)
                _enumChildDel = (child, _) =>
                {
                    SubclassWindowLocked(child);
                    return true;
                };

            SubclassWindowLocked(_hwnd);
            EnumChildWindows(_hwnd, _enumChildDel, IntPtr.Zero);
        }

        if (!_rawInputRegistered)
        {
            var dev = new RawInputDevice
            {
                UsagePage = 0x01,
                Usage = 0x02,
                Flags = RidevInputSink,
                Target = _hwnd
            };
            _rawInputRegistered = RegisterRawInputDevices(new[] { dev }, 1,
                (uint)Marshal.SizeOf<RawInputDevice>());
        }

        AttachClipboardListener();
    }

    /// <summary>
    /// Runs again after new child windows appear, so their messages reach the subclass as well. It
    /// does nothing until AttachInputWndProc has produced the function pointer.
    /// </summary>
    private void EnsureChildHwndsSubclassed()
    {
        if (_hwnd == IntPtr.Zero || _isClosed || _wndProcPtr == IntPtr.Zero) return;
        lock (_subclassLock)
        {
            if (_enumChildDel == null)
                _enumChildDel = (child, _) =>
                {
                    SubclassWindowLocked(child);
                    return true;
                };

            SubclassWindowLocked(_hwnd);
            EnumChildWindows(_hwnd, _enumChildDel, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Must be called while holding _subclassLock. Each handle is subclassed at most once. Windows
    /// owned by other processes are skipped, because their procedure cannot point into this
    /// process. A zero return from SetWindowLongPtr means the replacement failed, and a return
    /// equal to our pointer means the window is already ours; in both cases nothing is recorded.
    /// </summary>
    private void SubclassWindowLocked(IntPtr targetHwnd)
    {
        if (targetHwnd == IntPtr.Zero || _wndProcPtr == IntPtr.Zero) return;
        if (SubclassedWindows.ContainsKey(targetHwnd)) return;

        GetWindowThreadProcessId(targetHwnd, out uint pid);
        if ((int)pid != Environment.ProcessId) return;

        IntPtr prev = SetWindowLongPtr(targetHwnd, GwlpWndProc, _wndProcPtr);
        if (prev == IntPtr.Zero || prev == _wndProcPtr)
            return;

        // The window is held through a WeakReference so the static map does not keep a closed
        // window alive; the procedure checks for a collected target.
        SubclassedWindows[targetHwnd] = new SubclassedWindowEntry
        {
            Window = new WeakReference<RemoteSessionWindow>(this),
            PrevWndProc = prev
        };

        if (!_ownedSubclassedHwnds.Contains(targetHwnd))
            _ownedSubclassedHwnds.Add(targetHwnd);
    }

    /// <summary>
    /// A class cursor is shared by every window of that class, so the original is saved the first
    /// time each handle is blanked and restored when unblanking. A value that is already the blank
    /// cursor is never saved, which keeps a repeated blank call from recording the blank cursor as
    /// the original.
    /// </summary>
    private void SetBlankClassCursors(bool blank)
    {
        lock (_subclassLock)
        {
            if (blank)
            {
                if (_blankCursor == IntPtr.Zero) return;
                foreach (IntPtr h in _ownedSubclassedHwnds)
                {
                    if (!IsWindow(h)) continue;
                    IntPtr old = SetClassLongPtr(h, GclpHCursor, _blankCursor);
                    if (old != _blankCursor && !_savedClassCursors.ContainsKey(h))
                        _savedClassCursors[h] = old;
                }
            }
            else
            {
                foreach (var kv in _savedClassCursors)
                {
                    if (IsWindow(kv.Key))
                        SetClassLongPtr(kv.Key, GclpHCursor, kv.Value);
                }

                _savedClassCursors.Clear();
            }
        }
    }

    /// <summary>
    /// Builds a 32 by 32 monochrome cursor. Each mask is 128 bytes, or 32 rows of 4 bytes. With the
    /// AND mask all ones and the XOR mask all zeros, every pixel leaves the screen unchanged, so
    /// the cursor is invisible.
    /// </summary>
    private static IntPtr CreateBlankCursor()
    {
        var andMask = new byte[128];
        Array.Fill(andMask, (byte)0xFF);
        var xorMask = new byte[128];
        return CreateCursor(GetModuleHandle(null), 0, 0, 32, 32, andMask, xorMask);
    }

    /// <summary>
    /// Teardown order matters. Class cursors are restored before any window procedure is unhooked,
    /// while the saved map is still valid. Handles are walked newest first and removed from the
    /// shared map. The old procedure is put back only if ours is still installed, because another
    /// subclass chained on top would break if it were overwritten.
    /// </summary>
    private void DetachInputWndProcAndHooks()
    {
        DetachClipboardListener();
        SetLowLevelKeyboardHook(false);

        if (_rawInputRegistered && _hwnd != IntPtr.Zero)
        {
            // Removing a raw input registration requires a null target, so Target is zero here
            // even though the device was registered against the window.
            var dev = new RawInputDevice
            {
                UsagePage = 0x01,
                Usage = 0x02,
                Flags = RidevRemove,
                Target = IntPtr.Zero
            };
            RegisterRawInputDevices(new[] { dev }, 1, (uint)Marshal.SizeOf<RawInputDevice>());
            _rawInputRegistered = false;
        }

        SetBlankClassCursors(false);

        lock (_subclassLock)
        {
            for (int i = _ownedSubclassedHwnds.Count - 1; i >= 0; i--)
            {
                IntPtr h = _ownedSubclassedHwnds[i];
                if (!SubclassedWindows.TryRemove(h, out var entry)) continue;
                if (!IsWindow(h)) continue;

                if (GetWindowLongPtr(h, GwlpWndProc) == _wndProcPtr)
                    SetWindowLongPtr(h, GwlpWndProc, entry.PrevWndProc);
            }

            _ownedSubclassedHwnds.Clear();
        }

        // Interlocked.Exchange clears the field before the cursor is destroyed, so only one caller
        // can destroy it. The window procedure reads the field without the lock and then sees zero
        // instead of a destroyed handle.
        IntPtr cur = Interlocked.Exchange(ref _blankCursor, IntPtr.Zero);
        if (cur != IntPtr.Zero)
            DestroyCursor(cur);
    }

    /// <summary>
    /// Static so that one function pointer can serve every subclassed handle. The owning window is
    /// found through SubclassedWindows, and handles not in the map fall back to DefWindowProc. Most
    /// branches only observe the message and then chain to the previous procedure. Only a few
    /// messages are consumed here: double-clicks and moves in fullscreen, and cursor setting during
    /// capture.
    /// </summary>
    private static IntPtr SubclassInputWndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (!SubclassedWindows.TryGetValue(hwnd, out var entry))
            return DefWindowProc(hwnd, msg, wParam, lParam);

        entry.Window.TryGetTarget(out var win);

        // On the final non-client destroy the handle's entries are cleaned up and its original
        // procedure is restored before chaining, because the handle may be reused after this
        // message.
        if (msg == WmNcDestroy)
        {
            SubclassedWindows.TryRemove(hwnd, out _);
            if (win != null)
            {
                lock (win._subclassLock)
                {
                    if (win._savedClassCursors.Remove(hwnd, out var origCursor) && IsWindow(hwnd))
                        SetClassLongPtr(hwnd, GclpHCursor, origCursor);
                    win._ownedSubclassedHwnds.Remove(hwnd);
                }
            }

            if (GetWindowLongPtr(hwnd, GwlpWndProc) == (win?._wndProcPtr ?? IntPtr.Zero))
                SetWindowLongPtr(hwnd, GwlpWndProc, entry.PrevWndProc);

            return CallWindowProc(entry.PrevWndProc, hwnd, msg, wParam, lParam);
        }

        if (win == null || win._isClosed)
            return CallWindowProc(entry.PrevWndProc, hwnd, msg, wParam, lParam);

        // In fullscreen, a title-bar double-click and the system move command are swallowed, so
        // the window cannot be restored or dragged out of fullscreen.
        if (win._isFullscreen)
        {
            if (msg == WmNcLButtonDblClk)
                return IntPtr.Zero;
            if (msg == WmSysCommand && (wParam.ToInt64() & 0xFFF0) == ScMove)
                return IntPtr.Zero;
        }

        if (hwnd == win._hwnd)
        {
            if (msg == WmSizing)
                win._hasRememberedWindowSize = true;

            // Minimize commands, a minimized size, hiding, app deactivation, and an inactive or
            // minimized activation all clear focus and release input right away. The queued resync
            // then reevaluates once the UI thread has processed the change.
            if (msg == WmSysCommand && (wParam.ToInt64() & 0xFFF0) == ScMinimize ||
                msg == WmSize && wParam.ToInt64() == SizeMinimized ||
                msg == WmShowWindow && wParam == IntPtr.Zero ||
                msg == WmActivateApp && wParam == IntPtr.Zero ||
                msg == WmActivate && ((wParam.ToInt64() & 0xFFFF) == WaInactive ||
                                      (wParam.ToInt64() >> 16 & 0xFFFF) != 0))
            {
                win._isWindowFocused = false;
                win.ReleaseCursorCaptureWin32();
                win.SetLowLevelKeyboardHook(false);
                win.ReleaseHeldRemoteInput(true);
                win.DispatcherQueue.TryEnqueue(() =>
                {
                    if (!win._isClosed)
                        win.SyncKeyboardHookAndCursorCapture();
                });
            }
        }

        // A parent-notify message whose low word is 1 triggers EnsureChildHwndsSubclassed, so
        // child windows created later are subclassed too.
        if (msg == WmParentNotify && ((wParam.ToInt64() & 0xFFFF) == 1))
            win.EnsureChildHwndsSubclassed();

        // A DPI change or a system cursor-set change makes cached remote cursors stale, so they
        // are invalidated on the UI thread.
        if (hwnd == win._hwnd && (msg == WmDpiChanged ||
                                  msg == WmSettingChange && wParam.ToInt64() == SpiSetCursors))
        {
            win.DispatcherQueue.TryEnqueue(() =>
            {
                if (!win._isClosed)
                    win.InvalidateDynamicRemoteCursors();
            });
        }

        if (msg == WmClipboardUpdate && hwnd == win._hwnd && !win._remoteSessionEnded)
            win.OnLocalClipboardUpdated();

        // Raw mouse input is processed only while the window is focused, no flyout is open, and
        // the window is visible; otherwise motion that belongs to local UI would reach the remote
        // host.
        if (msg == WmInput && hwnd == win._hwnd &&
            win._isWindowFocused && !win._remoteSessionEnded && win._openFlyoutCount == 0 &&
            !win.IsWindowMinimizedOrHidden())
        {
            win.ProcessRawMouseInput(lParam);
        }

        if (win._isCursorCaptured && win._isWindowFocused && !win._remoteSessionEnded &&
            !win.IsWindowMinimizedOrHidden())
        {
            // During capture, WM_SETCURSOR is answered here with a return of 1 and the blank
            // cursor, so the previous procedure does not show a visible cursor.
            if (msg == WmSetCursor)
            {
                var bc = win._blankCursor;
                if (bc != IntPtr.Zero)
                    SetCursor(bc);
                return new IntPtr(1);
            }

            if (msg == WmMouseActivate ||
                msg == WmMouseMove ||
                msg == 0x0245 /* WM_POINTERUPDATE */ ||
                msg == 0x0249 /* WM_POINTERENTER */)
            {
                // When the clip rectangle is 2 pixels or smaller in each direction, the cursor is
                // pinned. Any drift is snapped back to the clip's left-top corner, so relative
                // motion comes only from raw input.
                if (msg == WmMouseMove && GetCursorPos(out var sc) &&
                    GetClipCursor(out var r) &&
                    (r.Right - r.Left) <= 2 && (r.Bottom - r.Top) <= 2)
                {
                    int cx = r.Left, cy = r.Top;
                    if (sc.X != cx || sc.Y != cy)
                        SetCursorPos(cx, cy);
                }

                // These messages still go to the previous procedure, but the blank cursor is
                // applied again afterwards because that procedure may set its own cursor.
                var res = CallWindowProc(entry.PrevWndProc, hwnd, msg, wParam, lParam);
                var bc = win._blankCursor;
                if (bc != IntPtr.Zero)
                    SetCursor(bc);
                return res;
            }
        }

        return CallWindowProc(entry.PrevWndProc, hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Derives the mouse send rate from the stream frame rate. It uses the host's reported fps,
    /// falling back to the local fps, and takes the stats value when that is higher, then clamps to
    /// 30 to 240. The rate is 1.2 times fps rounded up, plus 5, clamped to 75 to 300. For example,
    /// 60 fps gives 77 Hz, 144 fps gives 178 Hz, and 30 fps gives 41, raised to 75.
    /// </summary>
    private void RefreshTargetMouseSamplingHz()
    {
        double fps = _hostStatus.Fps > 0 ? _hostStatus.Fps : _currentFps;
        if (_latestStats.Fps > fps)
            fps = _latestStats.Fps;
        fps = Math.Clamp(fps, 30, 240);
        _targetMouseSamplingHz = Math.Clamp((int)Math.Ceiling(fps * 1.2) + 5, 75, 300);
    }

    /// <summary>
    /// Caches the input surface's window-relative bounds in physical pixels, plus the stream size,
    /// in plain fields, so TryComputeNormFromClientPx can map points without touching XAML objects.
    /// Stream size prefers the latest decoder stats over the host status, and keeps the previous
    /// values when neither is positive.
    /// </summary>
    private void UpdateCachedVideoSurfaceBounds()
    {
        try
        {
            if (_isClosed || VideoInputSurface.XamlRoot == null) return;

            double w = VideoInputSurface.ActualWidth;
            double h = VideoInputSurface.ActualHeight;
            if (w < 16 || h < 16) return;

            float scale = (float)VideoInputSurface.XamlRoot.RasterizationScale;
            var tl = VideoInputSurface.TransformToVisual(null)
                .TransformPoint(new Windows.Foundation.Point(0, 0));

            _surfLeftPx = (int)Math.Round(tl.X * scale);
            _surfTopPx = (int)Math.Round(tl.Y * scale);
            _surfWidthPx = Math.Max(1, (int)Math.Round(w * scale));
            _surfHeightPx = Math.Max(1, (int)Math.Round(h * scale));

            int sw = _latestStats.VideoWidth > 0 ? _latestStats.VideoWidth : _hostStatus.StreamWidth;
            int sh = _latestStats.VideoHeight > 0 ? _latestStats.VideoHeight : _hostStatus.StreamHeight;
            if (sw > 0 && sh > 0)
            {
                _cachedStreamWidth = sw;
                _cachedStreamHeight = sh;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps a client-area pixel to 0 to 1 stream coordinates and returns false when the point lies
    /// outside the surface. The video is fitted with its aspect ratio kept, so bars are subtracted
    /// first. For example, a 1920 by 1200 surface showing a 1920 by 1080 stream has bars of 60
    /// pixels above and below, so y = 60 maps to 0. Points on the bars clamp to the edge. Without a
    /// known stream size, the whole surface is used.
    /// </summary>
    private bool TryComputeNormFromClientPx(int clientX, int clientY, out float nx, out float ny)
    {
        int left = _surfLeftPx, top = _surfTopPx;
        int wPx = _surfWidthPx, hPx = _surfHeightPx;

        if (wPx <= 1 || hPx <= 1 ||
            clientX < left || clientX >= left + wPx ||
            clientY < top || clientY >= top + hPx)
        {
            nx = 0;
            ny = 0;
            return false;
        }

        double x = clientX - left;
        double y = clientY - top;

        int sw = _cachedStreamWidth, sh = _cachedStreamHeight;
        if (sw <= 0 || sh <= 0)
        {
            nx = (float)Math.Clamp(x / wPx, 0, 1);
            ny = (float)Math.Clamp(y / hPx, 0, 1);
            return true;
        }

        double streamAspect = (double)sw / sh;
        double panelAspect = (double)wPx / hPx;
        double dispW, dispH, offX, offY;
        if (streamAspect > panelAspect)
        {
            dispW = wPx;
            dispH = wPx / streamAspect;
            offX = 0;
            offY = (hPx - dispH) * 0.5;
        }
        else
        {
            dispH = hPx;
            dispW = hPx * streamAspect;
            offY = 0;
            offX = (wPx - dispW) * 0.5;
        }

        nx = (float)Math.Clamp((x - offX) / Math.Max(1, dispW), 0, 1);
        ny = (float)Math.Clamp((y - offY) / Math.Max(1, dispH), 0, 1);
        return true;
    }

    /// <summary>
    /// Reads the live cursor position and fails when the pointer is over the top bar or over
    /// another top-level window, so covered or off-window positions are never sent.
    /// </summary>
    private bool TrySampleCurrentCursorNorm(out float nx, out float ny)
    {
        nx = 0;
        ny = 0;
        if (_hwnd == IntPtr.Zero || _pointerInTopBar) return false;
        if (!GetCursorPos(out var pt)) return false;

        var overWindow = WindowFromPoint(pt);
        if (GetAncestor(overWindow, GaRoot) != _hwnd)
            return false;

        if (!ScreenToClient(_hwnd, ref pt)) return false;

        return TryComputeNormFromClientPx(pt.X, pt.Y, out nx, out ny);
    }

    /// <summary>
    /// Sends an absolute position at once, under the same lock as the pacer. It is skipped while
    /// the cursor is captured, because relative deltas are used then. Changes under 1e-5 are
    /// dropped unless force is set. Clearing the pending flag and stamping the send time stop the
    /// pacer from sending the same move again.
    /// </summary>
    private void SendAbsoluteMouseImmediate(float nx, float ny, bool force = false)
    {
        lock (_mousePacerLock)
        {
            var handle = _clientHandle;
            if (handle == IntPtr.Zero || _isCursorCaptured || _isClosed || _remoteSessionEnded)
                return;

            if (!force && Math.Abs(nx - _lastSentNormX) < 1e-5f && Math.Abs(ny - _lastSentNormY) < 1e-5f)
                return;

            _lastSentNormX = nx;
            _lastSentNormY = ny;
            _hasPendingAbsMove = false;
            _lastMouseSendTicks = Stopwatch.GetTimestamp();
            Osmium.Core.Interop.NativeMethods.Osmium_ClientSendMouseMove(handle, 1, nx, ny);
        }
    }

    /// <summary>
    /// The caller must hold _mousePacerLock. In capture mode, the accumulated relative deltas are
    /// sent as one move of mode 0 and then reset. Otherwise, a pending absolute move is resampled
    /// from the live cursor rather than from a stored point, so the newest position wins, and it is
    /// sent as mode 1 only if it differs.
    /// </summary>
    private void FlushPendingMouseLocked(IntPtr handle, long nowTicks)
    {
        if (_isCursorCaptured)
        {
            if (_pendingRelX != 0 || _pendingRelY != 0)
            {
                float dx = (float)_pendingRelX, dy = (float)_pendingRelY;
                _pendingRelX = 0;
                _pendingRelY = 0;
                _lastMouseSendTicks = nowTicks;
                Osmium.Core.Interop.NativeMethods.Osmium_ClientSendMouseMove(handle, 0, dx, dy);
            }
        }
        else if (_hasPendingAbsMove)
        {
            _hasPendingAbsMove = false;
            if (TrySampleCurrentCursorNorm(out float nx, out float ny) &&
                (Math.Abs(nx - _lastSentNormX) >= 1e-5f || Math.Abs(ny - _lastSentNormY) >= 1e-5f))
            {
                _lastSentNormX = nx;
                _lastSentNormY = ny;
                _lastMouseSendTicks = nowTicks;
                Osmium.Core.Interop.NativeMethods.Osmium_ClientSendMouseMove(handle, 1, nx, ny);
            }
        }
    }

    /// <summary>
    /// Loads cursor resource 101 from the engine module once and caches it. It first tries the
    /// module by name, then by the full path under the application base directory. When both
    /// attempts fail it returns null and tries again on the next call.
    /// </summary>
    private Microsoft.UI.Input.InputCursor? EnsureWinUiBlankCursor()
    {
        if (_winUiBlankCursor != null) return _winUiBlankCursor;

        try
        {
            _winUiBlankCursor = Microsoft.UI.Input.InputDesktopResourceCursor.CreateFromModule(
                "OsmiumEngine.dll", 101u);
            return _winUiBlankCursor;
        }
        catch
        {
        }

        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "OsmiumEngine.dll");
            _winUiBlankCursor = Microsoft.UI.Input.InputDesktopResourceCursor.CreateFromModule(path, 101u);
            return _winUiBlankCursor;
        }
        catch
        {
        }

        return null;
    }
}
