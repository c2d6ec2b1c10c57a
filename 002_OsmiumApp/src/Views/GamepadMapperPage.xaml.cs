/*
 * Provides a page where the user binds physical gamepad inputs to standard controller parts,
 * watches the selected pad live on a diagram, and edits four gamepad behaviour settings. Clicking
 * a part records the pad's current state as a baseline and starts listening. A 25 ms timer then
 * polls the selected pad, and on each tick it captures the first input that departs from that
 * baseline as a token, stores it, rebuilds the mapping text and sends that text to the engine. The
 * same tick repaints the diagram. The _bindings dictionary is the shared state: labels, the
 * mapping string and the live highlights are all derived from it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using System;
using System.Collections.Generic;
using System.Linq;
using Osmium.App.Services;
using Osmium.Core.Interop;

namespace Osmium.App.Views;

// Gamepad mapper page for visual binding + core behavior controls
public sealed partial class GamepadMapperPage : Page
{
    /// <summary>
    /// Polling timer; its interval is set in the constructor, it starts in Loaded and stops in
    /// Unloaded.
    /// </summary>
    private readonly DispatcherTimer _pollTimer = new();
    /// <summary>
    /// RefreshList adds one selector item per entry, in order, so GamepadSelector.SelectedIndex
    /// indexes this list directly.
    /// </summary>
    private IReadOnlyList<OsmiumGamepadInfo> _gamepads = Array.Empty<OsmiumGamepadInfo>();
    /// <summary>
    /// Starts true so that switch changes made by code during construction and Loaded are not saved
    /// back as user edits.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Eight slots, so capture only compares the first eight axes of a pad.
    /// </summary>
    private readonly short[] _baselineAxes = new short[8];
    /// <summary>
    /// The part key awaiting input, or null when idle; a non-null value drives capture in
    /// PollTimer_Tick and the listening highlight.
    /// </summary>
    private string? _listeningKey;
    /// <summary>
    /// Bit i is set when button i was held at click time; only buttons 0 to 31 fit.
    /// </summary>
    private int _baselineButtonsMask;
    private byte _baselineHat0;

    /// <summary>
    /// A missing key means the part is unbound: its label shows "-" and it is left out of the
    /// mapping string.
    /// </summary>
    private readonly Dictionary<string, string> _bindings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Button> _partButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-part visual state (0 idle, 1 listening, 2 active), kept so brushes are only reassigned
    /// on a change; clearing it forces a full repaint.
    /// </summary>
    private readonly Dictionary<string, int> _lastVisualStates = new(StringComparer.Ordinal);

    private ElementTheme _lastAppliedTheme;
    /// <summary>
    /// Stops a second reset dialog from opening while one is already showing.
    /// </summary>
    private bool _isResetDialogOpen;

    /// <summary>
    /// Hat tokens use bits 1, 2, 4 and 8 for up, right, down and left; triggers default to the full
    /// axes a4 and a5.
    /// </summary>
    private static readonly (string key, string token)[] DefaultXboxLayout =
    {
        ("a", "b0"), ("b", "b1"), ("x", "b2"), ("y", "b3"),
        ("leftshoulder", "b4"), ("rightshoulder", "b5"),
        ("back", "b6"), ("start", "b7"), ("guide", "b8"),
        ("leftstick", "b9"), ("rightstick", "b10"),
        ("dpup", "h0.1"), ("dpright", "h0.2"), ("dpdown", "h0.4"), ("dpleft", "h0.8"),
        ("leftx", "a0"), ("lefty", "a1"), ("rightx", "a2"), ("righty", "a3"),
        ("lefttrigger", "a4"), ("righttrigger", "a5")
    };

    public GamepadMapperPage()
    {
        // Must run first, because the binding labels and MappingInputBox used by
        // ResetBindingsToDefault are created here.
        InitializeComponent();
        BuildPartButtonIndex();
        // Passes false because no pad list has been loaded yet, so there is nothing to apply to
        // the engine.
        ResetBindingsToDefault(false);
        _pollTimer.Interval = TimeSpan.FromMilliseconds(25);
        _pollTimer.Tick += PollTimer_Tick;
        LocalizationService.LanguageChanged += () =>
        {
            // Marshals to the page's dispatcher before touching any controls.
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyLocalization();
                RefreshList();
            });
        };

        Loaded += (_, _) =>
        {
            // Raised again so the switch values set by LoadBehaviorSwitches are not written back
            // through BehaviorSwitch_Toggled.
            _loading = true;
            // Cleared so that the idle repaint below reaches every part, whatever state was cached
            // before the page unloaded.
            _lastVisualStates.Clear();

            ApplyLocalization();
            LoadBehaviorSwitches();
            RefreshList();

            // A default live state has no arrays and Connected 0; with connected false, every part
            // is drawn idle and the stick dots and trigger bars return to zero.
            var idle = new OsmiumGamepadLiveState();
            UpdateDiagramVisuals(in idle, false);

            _loading = false;
            _pollTimer.Start();
        };

        ActualThemeChanged += (_, _) =>
        {
            // Forces the next repaint to reassign every brush for the new theme; the next tick
            // then restores the real input state.
            _lastVisualStates.Clear();
            var idle = new OsmiumGamepadLiveState();
            UpdateDiagramVisuals(in idle, false);
        };

        Unloaded += (_, _) =>
        {
            _pollTimer.Stop();
            // Drops any pending listen without changing the status text.
            CancelListening(updateStatus: false);
        };
    }

    /// <summary>
    /// These keys must match the keys used in DefaultXboxLayout and _bindings, or a part is never
    /// highlighted.
    /// </summary>
    private void BuildPartButtonIndex()
    {
        _partButtons["a"] = BtnA;
        _partButtons["b"] = BtnB;
        _partButtons["x"] = BtnX;
        _partButtons["y"] = BtnY;
        _partButtons["leftshoulder"] = BtnLB;
        _partButtons["rightshoulder"] = BtnRB;
        _partButtons["lefttrigger"] = BtnLT;
        _partButtons["righttrigger"] = BtnRT;
        _partButtons["back"] = BtnBack;
        _partButtons["guide"] = BtnGuide;
        _partButtons["start"] = BtnStart;
        _partButtons["leftstick"] = BtnLS;
        _partButtons["rightstick"] = BtnRS;
        _partButtons["dpup"] = BtnDpUp;
        _partButtons["dpdown"] = BtnDpDown;
        _partButtons["dpleft"] = BtnDpLeft;
        _partButtons["dpright"] = BtnDpRight;
        _partButtons["leftx"] = BtnLeftX;
        _partButtons["lefty"] = BtnLeftY;
        _partButtons["rightx"] = BtnRightX;
        _partButtons["righty"] = BtnRightY;
    }

    /// <summary>
    /// Ends by refreshing the hint, the pad description and the binding labels, because their text
    /// also depends on the current language.
    /// </summary>
    private void ApplyLocalization()
    {
        GamepadTitleText.Text = LocalizationService.GetString("Gamepad_HeaderTitle");
        RefreshGamepadBtnText.Text = LocalizationService.GetString("Gamepad_RefreshBtn");
        ResetMappingBtnText.Text = LocalizationService.GetString("Gamepad_PresetXboxBtn");

        RowGamepadSelect.Title = LocalizationService.GetString("Gamepad_RowSelect");
        VisualCardTitle.Text = LocalizationService.GetString("Gamepad_VisualTitle");

        ClearBindBtn.Content = LocalizationService.GetString("Gamepad_ClearBindBtn");
        CancelBindBtn.Content = LocalizationService.GetString("Gamepad_CancelBindBtn");

        MappingPreviewLabel.Text = LocalizationService.GetString("Gamepad_AdvancedRawLabel");
        ApplyMappingBtn.Content = LocalizationService.GetString("Gamepad_ApplyBtn");

        SwapActiveBadgeText.Text = LocalizationService.GetString("Gamepad_SwapBadge");
        QuickSettingsHeaderText.Text = LocalizationService.GetString("Gamepad_QuickSettingsTitle");

        RowMultiGamepad.Title = LocalizationService.GetString("Set_MultiGamepad");
        RowSwapFace.Title = LocalizationService.GetString("Set_SwapFace");
        RowGamepadMouse.Title = LocalizationService.GetString("Set_GamepadMouse");
        RowBgGamepad.Title = LocalizationService.GetString("Set_BgGamepad");

        UpdateBindHintText();
        UpdateSelectedGamepadMeta();
        UpdateAllBindingLabels();
    }

    private void LoadBehaviorSwitches()
    {
        // Copies the persisted settings into the switches; this runs only while _loading is true,
        // so nothing is saved back.
        var settings = App.Engine.SettingsService.Settings;

        MultiControllerSwitch.IsOn = settings.MultiController;
        SwapFaceButtonsSwitch.IsOn = settings.SwapFaceButtons;
        GamepadMouseSwitch.IsOn = settings.GamepadMouse;
        BackgroundGamepadSwitch.IsOn = settings.BackgroundGamepad;

        UpdateFaceSwapLabels();
    }

    /// <summary>
    /// Only the displayed letters swap (the A slot shows "B", and so on); binding keys and tokens
    /// stay unchanged.
    /// </summary>
    private void UpdateFaceSwapLabels()
    {
        var swapped = App.Engine.SettingsService.Settings.SwapFaceButtons;

        FaceLabelA.Text = swapped ? "B" : "A";
        FaceLabelB.Text = swapped ? "A" : "B";
        FaceLabelX.Text = swapped ? "Y" : "X";
        FaceLabelY.Text = swapped ? "X" : "Y";

        SwapActiveBadge.Visibility = swapped ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// All four switches share this handler, so every toggle writes all four values and saves once.
    /// </summary>
    private void BehaviorSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        var settings = App.Engine.SettingsService.Settings;
        settings.MultiController = MultiControllerSwitch.IsOn;
        settings.SwapFaceButtons = SwapFaceButtonsSwitch.IsOn;
        settings.GamepadMouse = GamepadMouseSwitch.IsOn;
        settings.BackgroundGamepad = BackgroundGamepadSwitch.IsOn;
        App.Engine.SettingsService.SaveSettings();

        UpdateFaceSwapLabels();
    }

    private void RefreshList()
    {
        // The list is re-read from the engine each time, and the selector is rebuilt from scratch
        // to stay index-aligned with it.
        _gamepads = App.Engine.GetConnectedGamepads();
        GamepadSelector.Items.Clear();

        var stdType = LocalizationService.GetString("Gamepad_TypeStd");
        var rawType = LocalizationService.GetString("Gamepad_TypeRaw");

        foreach (var gp in _gamepads)
        {
            // For example, "#0 Pad - " followed by the standard-type text when IsGameController is
            // non-zero, or the raw-type text otherwise; Tag keeps the joystick index.
            GamepadSelector.Items.Add(new ComboBoxItem
            {
                Content = $"#{gp.JoystickIndex} {gp.Name} - {(gp.IsGameController != 0 ? stdType : rawType)}",
                Tag = gp.JoystickIndex
            });
        }

        // After each refresh the choice resets to the first pad; with no pads the selection stays
        // empty and the description shows the no-pad tip.
        if (GamepadSelector.Items.Count > 0)
            GamepadSelector.SelectedIndex = 0;

        UpdateSelectedGamepadMeta();
        RebuildMappingString();
    }

    private OsmiumGamepadInfo? GetSelectedGamepad()
    {
        var idx = GamepadSelector.SelectedIndex;
        // Returns null when nothing is selected or the index falls outside the current list.
        if (idx < 0 || idx >= _gamepads.Count) return null;
        return _gamepads[idx];
    }

    private void UpdateSelectedGamepadMeta()
    {
        var gp = GetSelectedGamepad();
        if (gp == null)
        {
            RowGamepadSelect.Description = LocalizationService.GetString("Gamepad_NoPadTip");
            return;
        }

        RowGamepadSelect.Description = LocalizationService.Format("Gamepad_MetaFmt", gp.Value.Guid, gp.Value.ButtonCount, gp.Value.AxisCount, gp.Value.HatCount);
    }

    private void RefreshGamepads_Click(object sender, RoutedEventArgs e) => RefreshList();

    private void GamepadSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The baseline belongs to the previously selected pad, so any pending listen is dropped
        // before the GUID and name in the mapping text change.
        CancelListening(updateStatus: false);
        UpdateSelectedGamepadMeta();
        RebuildMappingString();
    }

    private async void ResetMapping_Click(object sender, RoutedEventArgs e)
    {
        CancelListening(updateStatus: false);
        // The reset takes effect at once; the dialog that follows only confirms it.
        ResetBindingsToDefault(applyToEngine: true);
        SetStatusMessage(string.Empty);

        // A null XamlRoot means the page is not in a visual tree, so the dialog is skipped but the
        // reset still stands.
        if (_isResetDialogOpen || XamlRoot == null)
            return;

        _isResetDialogOpen = true;
        try
        {
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Gamepad_ResetDialogTitle"),
                Content = new TextBlock
                {
                    Text = LocalizationService.GetString("Gamepad_ResetOk"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MinWidth = 280
                },
                CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
                DefaultButton = ContentDialogButton.Close
            };

            await dlg.ShowAsync();
        }
        finally
        {
            // Runs in finally so the guard is released even if ShowAsync throws.
            _isResetDialogOpen = false;
        }
    }

    private void ResetBindingsToDefault(bool applyToEngine)
    {
        // Clearing first drops custom tokens and restores any parts that were cleared.
        _bindings.Clear();
        foreach (var (key, token) in DefaultXboxLayout)
            _bindings[key] = token;

        UpdateAllBindingLabels();
        RebuildMappingString();

        // Sends the freshly rebuilt MappingInputBox text, and only when a pad is selected.
        if (applyToEngine && GetSelectedGamepad() != null)
            App.Engine.AddGamepadMapping(MappingInputBox.Text.Trim());
    }

    private void PadPart_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag string is the part key.
        if (sender is not Button { Tag: string key })
            return;

        var pad = GetSelectedGamepad();
        if (pad == null)
        {
            SetStatusMessage(LocalizationService.GetString("Gamepad_NoPadTip"));
            return;
        }

        // The state at the moment of the click is the baseline: only what changes from it is taken
        // as the new binding, so a stick resting off-centre or a held button is not captured.
        Array.Clear(_baselineAxes);
        _baselineButtonsMask = 0;
        _baselineHat0 = 0;
        // If the poll fails or the pad reports as disconnected, the baseline stays all zero, so
        // any input away from zero counts as new.
        if (App.Engine.PollGamepadState(pad.Value.JoystickIndex, out var st) && st.Connected != 0)
        {
            for (var i = 0; i < _baselineAxes.Length && i < (st.Axes?.Length ?? 0); i++)
                _baselineAxes[i] = st.Axes![i];
            // Records each held button among the first 32, so it cannot be captured just because
            // it is still down.
            for (var i = 0; i < 32 && i < (st.Buttons?.Length ?? 0); i++)
                if (st.Buttons![i] != 0) _baselineButtonsMask |= 1 << i;
            _baselineHat0 = st.Hats is { Length: > 0 } ? st.Hats[0] : (byte)0;
        }

        // Capture begins on the next timer tick.
        _listeningKey = key;
        BindControlBar.Visibility = Visibility.Visible;
        UpdateBindHintText();
        SetStatusMessage(string.Empty);
    }

    /// <summary>
    /// Returns the SDL mapping token for the first input that moved away from the baseline taken
    /// when listening began: "aN" for an axis, "bN" for a button, "h0.M" for a hat direction, and
    /// "+aN"/"-aN" for half an axis bound to a button part. Null while nothing has changed.
    /// </summary>
    private string? TryCaptureInput(string key, in OsmiumGamepadLiveState st)
    {
        // The threshold is about half of the 32767 range; for example, a trigger resting at -32768
        // and pulled to 0 moves 32768, which is captured.
        const int axisThreshold = 16000;
        var axes = st.Axes ?? Array.Empty<short>();
        for (var i = 0; i < _baselineAxes.Length && i < axes.Length; i++)
        {
            var delta = axes[i] - _baselineAxes[i];
            if (Math.Abs(delta) < axisThreshold)
                continue;
            // Axis parts take the whole axis. Button parts take one half, chosen by the sign of
            // the current reading rather than of the delta: axis 1 at -20000 bound to dpup gives
            // "-a1".
            if (IsAxisTarget(key))
                return $"a{i}";
            return (axes[i] > 0 ? "+a" : "-a") + i;
        }

        // Axes are checked first, so an axis move wins over a button press seen in the same tick.
        var buttons = st.Buttons ?? Array.Empty<byte>();
        for (var i = 0; i < 32 && i < buttons.Length; i++)
        {
            // A button counts only if it is down now and was not held at the baseline.
            if (buttons[i] != 0 && (_baselineButtonsMask & (1 << i)) == 0)
                return $"b{i}";
        }

        // Sticks need an axis; a hat or button press does not bind them.
        if (IsAxisTarget(key) && key != "lefttrigger" && key != "righttrigger")
            return null;

        // Only hat bits that are newly set count: a baseline of 1 with a current value of 3 gives
        // pressed 2, and so "h0.2"; the lowest bit is tried first.
        var hat = st.Hats is { Length: > 0 } ? st.Hats[0] : (byte)0;
        var pressed = hat & ~_baselineHat0;
        foreach (var bit in new[] { 1, 2, 4, 8 })
        {
            if ((pressed & bit) != 0)
                return $"h0.{bit}";
        }

        return null;
    }

    /// <summary>Whether the input bound to a part is pressed or deflected in the given state.</summary>
    private bool IsTokenActive(string key, in OsmiumGamepadLiveState st)
    {
        // Unbound parts and tokens shorter than two characters are treated as inactive.
        if (!_bindings.TryGetValue(key, out var token) || token.Length < 2)
            return false;

        // "b3" reads button 3; an out-of-range index or a missing array counts as inactive.
        if (token[0] == 'b')
            return int.TryParse(token.AsSpan(1), out var b) && st.Buttons != null && b >= 0 && b < st.Buttons.Length && st.Buttons[b] != 0;

        if (token[0] == 'h')
        {
            var dot = token.IndexOf('.');
            // "h0.4" gives dot 2, hat 0 and mask 4; dot > 1 requires at least one hat digit.
            return dot > 1 && int.TryParse(token.AsSpan(1, dot - 1), out var h) && int.TryParse(token.AsSpan(dot + 1), out var mask)
                   && st.Hats != null && h >= 0 && h < st.Hats.Length && (st.Hats[h] & mask) != 0;
        }

        // Buttons and hats were handled above, so this covers axis-bound triggers, which are
        // active past half travel.
        if (key == "lefttrigger" || key == "righttrigger")
            return ReadTriggerNormalized(key, st) > 0.5;

        var v = ReadAxisNormalized(key, st);
        // "+aN" is active above 0.5, "-aN" below -0.5, and a plain axis in either direction beyond
        // 0.5.
        return token[0] switch
        {
            '+' => v > 0.5,
            '-' => v < -0.5,
            _ => Math.Abs(v) > 0.5
        };
    }

    /// <summary>The bound axis as -1..1 ("aN", "+aN", "-aN"; a trailing "~" inverts it); 0 when the part has no axis.</summary>
    private double ReadAxisNormalized(string key, in OsmiumGamepadLiveState st)
    {
        if (!TryGetBoundAxis(key, st, out var raw, out var inverted))
            return 0.0;

        // The divisor is 32767, so -32768 gives about -1.00003, which the clamp limits to -1.
        var v = Math.Clamp(raw / 32767.0, -1.0, 1.0);
        return inverted ? -v : v;
    }

    /// <summary>
    /// The bound trigger as 0..1. A full axis ("aN") rests at -32768 and reaches 32767; a half axis
    /// ("+aN") or a button counts from 0.
    /// </summary>
    private double ReadTriggerNormalized(string key, in OsmiumGamepadLiveState st)
    {
        // A button-bound trigger reads only 0 or 1; hat tokens fail TryGetBoundAxis below and read
        // 0.
        if (_bindings.TryGetValue(key, out var token) && token.StartsWith('b'))
            return IsTokenActive(key, st) ? 1.0 : 0.0;

        if (!TryGetBoundAxis(key, st, out var raw, out var inverted))
            return 0.0;

        // Inversion is applied to the raw value before scaling.
        if (inverted)
            raw = -raw;
        // token is non-null here, because TryGetBoundAxis succeeds only when the key is found. A
        // full "a4" maps -32768 to 0, 0 to about 0.5 and 32767 to 1; "-a2" at -16384 gives 0.5.
        var v = token![0] switch
        {
            '+' => raw / 32767.0,
            '-' => -raw / 32768.0,
            _ => (raw + 32768.0) / 65535.0
        };
        return Math.Clamp(v, 0.0, 1.0);
    }

    /// <summary>
    /// Strips an optional sign prefix and a trailing '~', then requires 'a' followed by an in-range
    /// index: "-a3~" sets inverted and reads axis 3. Button, hat and malformed tokens fail.
    /// </summary>
    private bool TryGetBoundAxis(string key, in OsmiumGamepadLiveState st, out int raw, out bool inverted)
    {
        raw = 0;
        inverted = false;
        if (!_bindings.TryGetValue(key, out var token) || st.Axes == null)
            return false;

        var span = token.AsSpan();
        if (span.Length > 0 && (span[0] == '+' || span[0] == '-'))
            span = span[1..];
        if (span.Length > 0 && span[^1] == '~')
        {
            inverted = true;
            span = span[..^1];
        }

        if (span.Length < 2 || span[0] != 'a' || !int.TryParse(span[1..], out var index) || index < 0 || index >= st.Axes.Length)
            return false;

        raw = st.Axes[index];
        return true;
    }

    private void CancelBinding_Click(object sender, RoutedEventArgs e) => CancelListening(updateStatus: true);

    private void ClearBinding_Click(object sender, RoutedEventArgs e)
    {
        // Only acts while listening, and clears the binding of the part being listened for.
        if (string.IsNullOrEmpty(_listeningKey))
            return;

        var key = _listeningKey;
        // The mapping text is rebuilt but not sent to the engine; Apply sends it.
        _bindings.Remove(key);
        _listeningKey = null;
        BindControlBar.Visibility = Visibility.Collapsed;
        UpdateBindHintText();
        UpdateAllBindingLabels();
        RebuildMappingString();
        SetStatusMessage(LocalizationService.Format("Gamepad_ClearedFmt", GetPartDisplayName(key)));
    }

    private void CancelListening(bool updateStatus)
    {
        // The status text is cleared only when a listen was actually cancelled and updateStatus is
        // set.
        bool hadListen = _listeningKey != null;
        _listeningKey = null;

        // Tolerates the bar being null, as the hint update below does.
        if (BindControlBar != null)
        {
            BindControlBar.Visibility = Visibility.Collapsed;
        }

        UpdateBindHintText();

        if (hadListen && updateStatus)
            SetStatusMessage(string.Empty);
    }

    private void UpdateBindHintText()
    {
        if (BindHintText == null)
            return;

        BindHintText.Text = string.IsNullOrEmpty(_listeningKey)
            ? LocalizationService.GetString("Gamepad_BindHintIdle")
            : LocalizationService.Format("Gamepad_BindListening", GetPartDisplayName(_listeningKey));
    }

    private void PollTimer_Tick(object? sender, object e)
    {
        var pad = GetSelectedGamepad();
        OsmiumGamepadLiveState state = default;
        // No selected pad, a failed poll or a disconnected pad all fall back to an idle diagram.
        var hasState = pad != null && App.Engine.PollGamepadState(pad.Value.JoystickIndex, out state) && state.Connected != 0;
        if (!hasState)
        {
            UpdateDiagramVisuals(new OsmiumGamepadLiveState(), connected: false);
            return;
        }

        if (!string.IsNullOrEmpty(_listeningKey))
        {
            var captured = TryCaptureInput(_listeningKey, state);
            if (!string.IsNullOrEmpty(captured))
            {
                // The key is copied before _listeningKey is cleared, for the status message.
                var key = _listeningKey;
                _bindings[key] = captured!;
                _listeningKey = null;
                BindControlBar.Visibility = Visibility.Collapsed;
                UpdateBindHintText();
                UpdateAllBindingLabels();
                RebuildMappingString();

                // A new capture is applied to the engine straight away; the failure note is added
                // only when the mapping text is non-empty.
                var applied = App.Engine.AddGamepadMapping(MappingInputBox.Text.Trim());
                var msg = LocalizationService.Format("Gamepad_BoundFmt", GetPartDisplayName(key), captured!);
                if (!applied && !string.IsNullOrEmpty(MappingInputBox.Text))
                    msg += " - " + LocalizationService.GetString("Gamepad_ApplyFail");
                SetStatusMessage(msg);
            }
        }

        UpdateDiagramVisuals(state, connected: true);
    }

    /// <summary>
    /// Active outranks listening, so a part that is pressed while listening is drawn as active.
    /// </summary>
    private void UpdateDiagramVisuals(in OsmiumGamepadLiveState st, bool connected)
    {
        var isDark = ActualTheme == ElementTheme.Dark;

        if (_lastAppliedTheme != ActualTheme)
        {
            _lastAppliedTheme = ActualTheme;
            _lastVisualStates.Clear();
        }

        // New brushes are built on every call but assigned only when a part changes state.
        Brush activeBrush = new SolidColorBrush(isDark
            ? Windows.UI.Color.FromArgb(255, 244, 246, 250)
            : Windows.UI.Color.FromArgb(255, 24, 28, 36));
        Brush activeTextBrush = new SolidColorBrush(isDark
            ? Windows.UI.Color.FromArgb(255, 20, 22, 26)
            : Microsoft.UI.Colors.White);
        // Uses the theme's brand brush when one exists, otherwise a fixed colour for each theme.
        Brush listeningBrush = ResolveThemedBrush(
            "OsmiumBrandBrush",
            isDark,
            Windows.UI.Color.FromArgb(255, 0, 103, 192),
            Windows.UI.Color.FromArgb(255, 96, 205, 255));

        foreach (var (key, btn) in _partButtons)
        {
            bool listening = string.Equals(_listeningKey, key, StringComparison.Ordinal);
            bool active = connected && IsTokenActive(key, st);

            int visualState = active ? 2 : (listening ? 1 : 0);
            // Brushes change only on a transition, which avoids reassigning them 40 times a
            // second.
            if (!_lastVisualStates.TryGetValue(key, out var prevState) || prevState != visualState)
            {
                _lastVisualStates[key] = visualState;

                if (visualState == 2)
                {
                    btn.Background = activeBrush;
                    btn.BorderBrush = activeBrush;
                    SetChildTextForeground(btn, activeTextBrush);
                }
                else if (visualState == 1)
                {
                    // ClearValue restores the style's value rather than setting a colour, so theme
                    // defaults keep applying.
                    btn.ClearValue(Control.BackgroundProperty);
                    btn.BorderBrush = listeningBrush;
                    SetChildTextForeground(btn, null);
                }
                else
                {
                    btn.ClearValue(Control.BackgroundProperty);
                    btn.ClearValue(Control.BorderBrushProperty);
                    SetChildTextForeground(btn, null);
                }
            }
        }

        var lx = connected ? ReadAxisNormalized("leftx", st) : 0.0;
        var ly = connected ? ReadAxisNormalized("lefty", st) : 0.0;
        // A stick dot moves 18 px at full deflection: a normalized 1.0 gives 18, and 0.5 gives 9.
        LeftStickDotTransform.X = lx * 18.0;
        LeftStickDotTransform.Y = ly * 18.0;

        var rx = connected ? ReadAxisNormalized("rightx", st) : 0.0;
        var ry = connected ? ReadAxisNormalized("righty", st) : 0.0;
        RightStickDotTransform.X = rx * 18.0;
        RightStickDotTransform.Y = ry * 18.0;

        var lt = connected ? ReadTriggerNormalized("lefttrigger", st) : 0.0;
        var rt = connected ? ReadTriggerNormalized("righttrigger", st) : 0.0;
        // A trigger bar is 84 px at a full pull, so a half pull of 0.5 gives 42.
        LtFillBar.Width = Math.Clamp(lt, 0.0, 1.0) * 84.0;
        RtFillBar.Width = Math.Clamp(rt, 0.0, 1.0) * 84.0;
    }

    /// <summary>
    /// A null brush clears local values so that the theme's foreground applies again.
    /// </summary>
    private static void SetChildTextForeground(Button btn, Brush? brush)
    {
        if (brush == null)
            btn.ClearValue(Control.ForegroundProperty);
        else
            btn.Foreground = brush;

        if (btn.Content is DependencyObject root)
            SetForegroundRecursive(root, brush);
    }

    /// <summary>
    /// Descends only through Panel children; TextBlock and FontIcon are leaves, and other element
    /// types are not searched.
    /// </summary>
    private static void SetForegroundRecursive(DependencyObject d, Brush? brush)
    {
        if (d is TextBlock tb)
        {
            if (brush == null)
                tb.ClearValue(TextBlock.ForegroundProperty);
            else
                tb.Foreground = brush;
            return;
        }

        if (d is FontIcon fi)
        {
            if (brush == null)
                fi.ClearValue(IconElement.ForegroundProperty);
            else
                fi.Foreground = brush;
            return;
        }

        if (d is Panel panel)
        {
            foreach (UIElement child in panel.Children)
                SetForegroundRecursive(child, brush);
        }
    }

    private void UpdateAllBindingLabels()
    {
        Tag_a.Text = GetBindingText("a");
        Tag_b.Text = GetBindingText("b");
        Tag_x.Text = GetBindingText("x");
        Tag_y.Text = GetBindingText("y");

        Tag_leftshoulder.Text = GetBindingText("leftshoulder");
        Tag_rightshoulder.Text = GetBindingText("rightshoulder");
        Tag_lefttrigger.Text = GetBindingText("lefttrigger");
        Tag_righttrigger.Text = GetBindingText("righttrigger");

        Tag_dpup.Text = GetBindingText("dpup");
        Tag_dpdown.Text = GetBindingText("dpdown");
        Tag_dpleft.Text = GetBindingText("dpleft");
        Tag_dpright.Text = GetBindingText("dpright");

        Tag_back.Text = GetBindingText("back");
        Tag_guide.Text = GetBindingText("guide");
        Tag_start.Text = GetBindingText("start");
        Tag_leftstick.Text = GetBindingText("leftstick");
        Tag_rightstick.Text = GetBindingText("rightstick");

        // The axis labels carry a prefix because these parts share small tags.
        Tag_leftx.Text = "LX:" + GetBindingText("leftx");
        Tag_lefty.Text = "LY:" + GetBindingText("lefty");
        Tag_rightx.Text = "RX:" + GetBindingText("rightx");
        Tag_righty.Text = "RY:" + GetBindingText("righty");
    }

    private string GetBindingText(string k)
    {
        return _bindings.TryGetValue(k, out var value) ? value : "-";
    }

    /// <summary>
    /// Builds "guid,name,key:token,...,platform:Windows," with a trailing comma. Commas in the name
    /// are replaced because commas separate fields. With no pad selected, a fixed GUID and a
    /// default name are used. Bindings appear in dictionary enumeration order.
    /// </summary>
    private void RebuildMappingString()
    {
        var gp = GetSelectedGamepad();
        string guid = gp?.Guid ?? "030000005e040000ea02000000000000";
        string name = (gp?.Name ?? "Xbox Controller").Replace(",", " ");
        var items = _bindings.Select(kv => $"{kv.Key}:{kv.Value}");
        MappingInputBox.Text = $"{guid},{name},{string.Join(",", items)},platform:Windows,";
    }

    private void ApplyMapping_Click(object sender, RoutedEventArgs e)
    {
        // Applies whatever the box currently holds, including hand edits.
        var applied = App.Engine.AddGamepadMapping(MappingInputBox.Text.Trim());
        SetStatusMessage(LocalizationService.GetString(applied ? "Gamepad_ApplyOk" : "Gamepad_ApplyFail"));
    }

    private void SetStatusMessage(string msg)
    {
        MappingStatusText.Text = msg;
        // Empty or whitespace-only text hides the status line.
        MappingStatusText.Visibility = string.IsNullOrWhiteSpace(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Unknown keys are shown as the key itself.
    /// </summary>
    private static string GetPartDisplayName(string key)
        => key switch
        {
            "a" => LocalizationService.GetString("Gamepad_Part_A"),
            "b" => LocalizationService.GetString("Gamepad_Part_B"),
            "x" => LocalizationService.GetString("Gamepad_Part_X"),
            "y" => LocalizationService.GetString("Gamepad_Part_Y"),
            "leftshoulder" => LocalizationService.GetString("Gamepad_Part_LB"),
            "rightshoulder" => LocalizationService.GetString("Gamepad_Part_RB"),
            "lefttrigger" => LocalizationService.GetString("Gamepad_Part_LT"),
            "righttrigger" => LocalizationService.GetString("Gamepad_Part_RT"),
            "back" => LocalizationService.GetString("Gamepad_Part_Back"),
            "guide" => LocalizationService.GetString("Gamepad_Part_Guide"),
            "start" => LocalizationService.GetString("Gamepad_Part_Start"),
            "leftstick" => LocalizationService.GetString("Gamepad_Part_LS"),
            "rightstick" => LocalizationService.GetString("Gamepad_Part_RS"),
            "leftx" => LocalizationService.GetString("Gamepad_Part_LX"),
            "lefty" => LocalizationService.GetString("Gamepad_Part_LY"),
            "rightx" => LocalizationService.GetString("Gamepad_Part_RX"),
            "righty" => LocalizationService.GetString("Gamepad_Part_RY"),
            "dpup" => LocalizationService.GetString("Gamepad_Part_Up"),
            "dpdown" => LocalizationService.GetString("Gamepad_Part_Down"),
            "dpleft" => LocalizationService.GetString("Gamepad_Part_Left"),
            "dpright" => LocalizationService.GetString("Gamepad_Part_Right"),
            _ => key
        };

    /// <summary>
    /// Triggers count here so that an axis move binds them as a whole "aN"; unlike sticks,
    /// TryCaptureInput still lets them take a button or hat.
    /// </summary>
    private static bool IsAxisTarget(string key)
        => key == "leftx" || key == "lefty" || key == "rightx" || key == "righty"
           || key == "lefttrigger" || key == "righttrigger";

    /// <summary>
    /// Checks only the ThemeDictionaries of merged dictionaries, under "Dark" or "Light", and the
    /// first match wins; otherwise it builds a brush from the fallback colour for that theme.
    /// </summary>
    private static Brush ResolveThemedBrush(string resourceKey, bool isDark, Windows.UI.Color lightFallback, Windows.UI.Color darkFallback)
    {
        var key = isDark ? "Dark" : "Light";
        foreach (var merged in Application.Current.Resources.MergedDictionaries)
        {
            if (merged.ThemeDictionaries.TryGetValue(key, out var themed) &&
                themed is ResourceDictionary dict &&
                dict.TryGetValue(resourceKey, out var themedValue) &&
                themedValue is Brush themedBrush)
            {
                return themedBrush;
            }
        }

        return new SolidColorBrush(isDark ? darkFallback : lightFallback);
    }
}
