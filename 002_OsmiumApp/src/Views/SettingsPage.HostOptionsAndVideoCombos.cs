/*
 * Handles the host-side settings controls and fills the client video choices on the settings page.
 * Host handlers read control values, often parsed from ComboBoxItem Tag strings, write them into
 * the shared settings or identity objects held by App.Engine.SettingsService, and persist them at
 * once. The shared _loading flag and the host-streaming check together stop these handlers from
 * writing back while the page fills controls in code or while hosting is active. The populate
 * methods build the resolution, frame-rate and GPU lists from detected displays and GPUs, and they
 * keep an unknown saved value selectable. The bitrate helpers keep the client slider range, value,
 * label and reset button consistent with the recommended bitrate.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Osmium.App.Services;
using Osmium.Core.Interop;
using Osmium.Core.Models;

namespace Osmium.App.Views;

public sealed partial class SettingsPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// One handler is shared by several combo boxes. Each combo is read on its own, so a combo with
    /// no selection or with an unparsable Tag leaves its setting as it was. Both settings and
    /// identity are saved on every change.
    /// </summary>
    private void HostSettingChanged(object sender, SelectionChangedEventArgs e)
    {
        // While _loading is set, the page is filling controls in code. While the host is
        // streaming, changes are dropped, and the controls are not reverted here.
        if (_loading || App.Engine.Coordinator.IsHostStreaming)
        {
            return;
        }

        var settings = App.Engine.SettingsService.Settings;
        var identity = App.Engine.SettingsService.Identity;
        if (HostDisplayCombo.SelectedItem is ComboBoxItem displayItem
            && int.TryParse(displayItem.Tag?.ToString(), out var displayIndex))
        {
            settings.HostDisplayIndex = displayIndex;
        }

        if (HostMaxResCombo.SelectedItem is ComboBoxItem resItem
            && resItem.Tag?.ToString() is { } resTag)
        {
            // The Tag is expected as width "x" height. For example, "1920x1080" gives w=1920 and
            // h=1080. A Tag that does not split into two integer parts changes neither value.
            var parts = resTag.Split('x');
            if (parts.Length == 2
                && int.TryParse(parts[0], out var w)
                && int.TryParse(parts[1], out var h))
            {
                settings.HostMaxWidth = w;
                settings.HostMaxHeight = h;
            }
        }

        if (HostMaxFpsCombo.SelectedItem is ComboBoxItem fpsItem
            && int.TryParse(fpsItem.Tag?.ToString(), out var maxFps))
        {
            settings.HostMaxFps = maxFps;
        }

        if (HostCodecCombo.SelectedItem is ComboBoxItem codecItem
            && int.TryParse(codecItem.Tag?.ToString(), out var codecValue))
        {
            // The integer Tag is cast straight to the enum, so combo Tags must carry the enum's
            // numeric values.
            settings.HostCodec = (VideoCodecPreference)codecValue;
        }

        if (HostEncoderModeCombo.SelectedItem is ComboBoxItem encModeItem
            && int.TryParse(encModeItem.Tag?.ToString(), out var encModeValue))
        {
            settings.HostEncoderMode = (HardwarePreference)encModeValue;
        }

        if (CodePolicyCombo.SelectedItem is ComboBoxItem policyItem
            && int.TryParse(policyItem.Tag?.ToString(), out var policyValue))
        {
            // The refresh policy belongs to the identity, not the settings, which is why
            // SaveIdentity follows SaveSettings.
            identity.RefreshPolicy = (AccessCodeRefreshPolicy)policyValue;
        }

        App.Engine.SettingsService.SaveSettings();
        App.Engine.SettingsService.SaveIdentity();
    }

    private void HostLimitVideoRatesSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.Engine.Coordinator.IsHostStreaming)
        {
            return;
        }

        var settings = App.Engine.SettingsService;
        var limited = HostLimitVideoRatesSwitch.IsOn;
        settings.Settings.HostLimitVideoRates = limited;
        // The rate-limit inputs are shown only while limiting is on.
        HostVideoRateLimits.Visibility = limited ? Visibility.Visible : Visibility.Collapsed;
        settings.SaveSettings();
    }

    private void HostBitrateSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // This guards against ValueChanged firing before HostBitrateLabel exists.
        if (HostBitrateLabel is null)
        {
            return;
        }

        // The label follows the slider even while loading or streaming. Only the stored value is
        // held back. For example, 25000 kbps shows as "25 Mbps".
        HostBitrateLabel.Text = $"{e.NewValue / 1000.0:F0} Mbps";
        if (_loading || App.Engine.Coordinator.IsHostStreaming)
        {
            return;
        }

        // The slider works in kbps, and the cast drops any fractional part.
        App.Engine.SettingsService.Settings.HostMaxBitrateKbps = (int)e.NewValue;
        App.Engine.SettingsService.SaveSettings();
    }

    private async void DeviceAliasBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading || App.Engine.Coordinator.IsHostStreaming)
        {
            return;
        }

        var alias = DeviceAliasBox.Text.Trim();
        // An empty or all-whitespace alias is ignored and the previous name is kept. The text box
        // itself is not reset.
        if (string.IsNullOrEmpty(alias))
        {
            return;
        }

        App.Engine.SettingsService.Identity.DeviceName = alias;
        App.Engine.SettingsService.SaveIdentity();
        // After the name changes, the main window's text is reapplied if the window exists, and
        // then the signaling status is resynced.
        App.MainWindowInstance?.ApplyLocalization();
        await App.Engine.SyncSignalingStatusAsync();
    }

    private void FixedCodeSetting_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.Engine.Coordinator.IsHostStreaming)
        {
            return;
        }

        // The code box is editable only while the fixed-code switch is on.
        FixedCodeBox.IsEnabled = UseFixedCodeSwitch.IsOn;
        App.Engine.SettingsService.Identity.UseFixedAccessCode = UseFixedCodeSwitch.IsOn;
        App.Engine.SettingsService.SaveIdentity();
    }

    private void FixedCodeBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading || App.Engine.Coordinator.IsHostStreaming)
        {
            return;
        }

        // The trimmed password text is stored as entered, and an empty string is stored as empty.
        App.Engine.SettingsService.Identity.FixedAccessCode = FixedCodeBox.Password.Trim();
        App.Engine.SettingsService.SaveIdentity();
    }

    /// <summary>
    /// Every permission switch shares this handler. All switches are read on each toggle, so the
    /// full set is rewritten whichever one changed.
    /// </summary>
    private void HostPermissionSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.Engine.Coordinator.IsHostStreaming)
        {
            return;
        }

        var s = App.Engine.SettingsService.Settings;
        s.HostCaptureAudio = HostCaptureAudioSwitch.IsOn;
        s.HostAllowInputControl = HostAllowInputSwitch.IsOn;
        s.HostCaptureCursor = HostCaptureCursorSwitch.IsOn;
        s.HostAllowPrivacyScreen = HostAllowPrivacyScreenSwitch.IsOn;
        // The privacy-screen switch is usable only when input control is allowed. Its current IsOn
        // value is still stored even while it is disabled.
        HostAllowPrivacyScreenSwitch.IsEnabled = s.HostAllowInputControl;
        s.HostAllowRemoteDriverMgmt = HostAllowDriverMgmtSwitch.IsOn;
        s.HostRequireDriverConfirm = HostRequireDriverConfirmSwitch.IsOn;
        s.HostAllowFileTransfer = HostAllowFileTransferSwitch.IsOn;
        // The old value is compared before it is overwritten. Of these permissions, only a
        // quick-launch change triggers a signaling resync.
        var quickLaunchChanged = s.HostAllowQuickLaunch != HostAllowQuickLaunchSwitch.IsOn;
        s.HostAllowQuickLaunch = HostAllowQuickLaunchSwitch.IsOn;
        s.HostNotifyOnConnect = HostNotifyOnConnectSwitch.IsOn;
        s.HostFlashTaskbarOnConnect = HostFlashTaskbarOnConnectSwitch.IsOn;
        s.HostLockWindowDuringRemote = HostLockWindowDuringRemoteSwitch.IsOn;
        // Driver confirmation is adjustable only when remote driver management is allowed.
        HostRequireDriverConfirmSwitch.IsEnabled = s.HostAllowRemoteDriverMgmt;
        App.Engine.SettingsService.SaveSettings();
        if (quickLaunchChanged)
        {
            // The resync runs without being awaited, so this handler returns right away.
            _ = App.Engine.SyncSignalingStatusAsync();
        }
    }

    /// <summary>
    /// Two switches are linked here. Turning on "only non-same-account" forces "popup on connect"
    /// on, and turning "popup on connect" off forces the other off.
    /// </summary>
    private void HostPopupWindowSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.Engine.Coordinator.IsHostStreaming)
        {
            return;
        }

        var settings = App.Engine.SettingsService.Settings;
        if (sender == HostPopupWindowOnlyNonSameAccountSwitch)
        {
            var only = HostPopupWindowOnlyNonSameAccountSwitch.IsOn;
            settings.HostPopupWindowOnlyNonSameAccount = only;
            if (only && !settings.HostPopupWindowOnConnect)
            {
                settings.HostPopupWindowOnConnect = true;
                // Setting IsOn in code raises Toggled again. Raising _loading makes that nested
                // call return early. Restoring the saved value, rather than false, keeps any outer
                // loading state intact.
                var saved = _loading;
                _loading = true;
                HostPopupWindowOnConnectSwitch.IsOn = true;
                _loading = saved;
            }
        }
        else
        {
            var onConnect = HostPopupWindowOnConnectSwitch.IsOn;
            settings.HostPopupWindowOnConnect = onConnect;
            if (!onConnect && settings.HostPopupWindowOnlyNonSameAccount)
            {
                settings.HostPopupWindowOnlyNonSameAccount = false;
                var saved = _loading;
                _loading = true;
                HostPopupWindowOnlyNonSameAccountSwitch.IsOn = false;
                _loading = saved;
            }
        }

        App.Engine.SettingsService.SaveSettings();
    }

    /// <summary>
    /// The list holds fixed presets plus each display's native size not already present, sorted by
    /// pixel count, with Auto first. The current size is selected or added as a custom entry.
    /// </summary>
    private void PopulateResolutionCombo(int currentW, int currentH)
    {
        ClientResCombo.Items.Clear();

        var options = new List<(int W, int H, string Label)>
        {
            (1280, 720, "720p - 1280×720"),
            (1920, 1080, "1080p - 1920×1080"),
            (2560, 1440, "1440p - 2560×1440"),
            (3440, 1440, "UWQHD - 3440×1440"),
            (3840, 2160, "4K - 3840×2160"),
            (5120, 2880, "5K - 5120×2880"),
            (7680, 4320, "8K - 7680×4320"),
        };

        foreach (var d in App.Engine.Displays)
        {
            // Displays that report no usable size are skipped.
            if (d.Width <= 0 || d.Height <= 0)
            {
                continue;
            }

            var natLabel = LocalizationService.Format("Set_ResNativeLabel", d.Index + 1, d.Width, d.Height);
            // A display whose size matches a preset, or a size already added from another display,
            // is skipped, so the existing label wins. For example, a 2560×1440 display adds
            // nothing, while a 2560×1600 display is added.
            var dupIdx = options.FindIndex(x => x.W == d.Width && x.H == d.Height);
            if (dupIdx >= 0)
            {
                continue;
            }

            options.Add((d.Width, d.Height, natLabel));
        }

        // The area is computed in long to avoid overflow. For example, 3440×1440 gives 4,953,600,
        // which places it between 2560×1440 (3,686,400) and 3840×2160 (8,294,400).
        options = options.OrderBy(e => (long)e.W * e.H).ToList();

        // Auto, tagged "0x0", is inserted after sorting so that it stays at index 0.
        options.Insert(0, (0, 0, LocalizationService.GetString("Set_ResAutoHost")));

        var selected = -1;
        for (var i = 0; i < options.Count; i++)
        {
            var (w, h, label) = options[i];
            ClientResCombo.Items.Add(new ComboBoxItem { Content = label, Tag = $"{w}x{h}" });

            // A zero or negative saved width or height selects Auto.
            if ((currentW <= 0 || currentH <= 0) && w == 0 && h == 0)
            {
                selected = i;
                continue;
            }

            if (w == currentW && h == currentH)
            {
                selected = i;
            }
        }

        // A saved size that is not in the list, such as 1600×900, is appended as a custom item and
        // selected so the setting is not lost.
        if (selected < 0)
        {
            ClientResCombo.Items.Add(new ComboBoxItem
            {
                Content = LocalizationService.Format("Set_ResCustomLabel", currentW, currentH),
                Tag = $"{currentW}x{currentH}",
            });
            selected = ClientResCombo.Items.Count - 1;
        }

        ClientResCombo.SelectedIndex = selected;
    }

    private void PopulateFpsCombo(int currentFps)
    {
        ClientFpsCombo.Items.Clear();
        // Tags -1 and -2 are sentinels for follow-host and local-display. A saved currentFps of -1
        // or -2 selects them through SelectByTag.
        ClientFpsCombo.Items.Add(
            new ComboBoxItem
            {
                Content = LocalizationService.GetString("Set_FpsFollowHost"),
                Tag = (-1).ToString(),
            });
        ClientFpsCombo.Items.Add(
            new ComboBoxItem
            {
                Content = LocalizationService.GetString("Set_FpsLocalDisplay"),
                Tag = (-2).ToString(),
            });

        var options = new SortedSet<int> { 30, 60, 90, 120, 144, 165, 240 };
        // A saved rate between 10 and 240, for example 75, is added so it stays selectable. The
        // SortedSet places it between 60 and 90 and drops duplicates.
        if (currentFps >= 10 && currentFps <= 240)
        {
            options.Add(currentFps);
        }

        foreach (var d in App.Engine.Displays)
        {
            var hz = d.RefreshRate;
            // Display refresh rates between 24 and 240 are also merged into the set.
            if (hz is >= 24 and <= 240)
            {
                options.Add(d.RefreshRate);
            }
        }

        foreach (var hz in options)
        {
            // Any rate reported by some display gets the native label, including rates that match
            // a preset.
            var isNative = App.Engine.Displays.Any(d => d.RefreshRate == hz);
            ClientFpsCombo.Items.Add(
                new ComboBoxItem
                {
                    Content = isNative
                        ? LocalizationService.Format("Set_FpsNativeLabel", hz)
                        : $"{hz} FPS",
                    Tag = hz.ToString(),
                });
        }

        // A saved rate outside the list falls back to the first item, which is follow-host.
        SelectByTag(ClientFpsCombo, currentFps.ToString());
    }

    private void PopulateGpuCombos()
    {
        // The GPU combos may not exist yet when this runs, and then nothing is filled.
        if (EncodeGpuCombo is null || DecodeGpuCombo is null)
        {
            return;
        }

        var settings = App.Engine.SettingsService.Settings;
        PopulateSingleGpuCombo(EncodeGpuCombo, forEncode: true,
            settings.PreferredEncoderGpuId, settings.PreferredEncoderGpuName);
        PopulateSingleGpuCombo(DecodeGpuCombo, forEncode: false,
            settings.PreferredDecoderGpuId, settings.PreferredDecoderGpuName);
    }

    /// <summary>
    /// The list has Auto with an empty Tag, then one item per GPU tagged with its Id. The saved GPU
    /// is selected, or a placeholder for it is added when it is absent.
    /// </summary>
    private void PopulateSingleGpuCombo(
        ComboBox combo,
        bool forEncode,
        string? savedId,
        string? savedName)
    {
        combo.Items.Clear();
        combo.Items.Add(new ComboBoxItem
        {
            Content = LocalizationService.GetString("Set_GpuAuto"),
            Tag = string.Empty,
        });

        var gpus = App.Engine.Gpus;
        // GPUs are counted per name, case-insensitively, so that identical names can be told
        // apart. For example, two GPUs with the same name become "name #1" and "name #2".
        var nameTotals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in gpus)
        {
            var key = g.Name;
            nameTotals[key] = nameTotals.TryGetValue(key, out var n) ? n + 1 : 1;
        }

        var nameSeen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var normalizedSaved = (savedId ?? string.Empty).Trim();
        var selectedDeviceIndex = 0;
        // An empty saved Id or "auto" counts as already matched, leaving Auto at index 0 selected.
        var savedMatched = string.IsNullOrEmpty(normalizedSaved)
            || string.Equals(normalizedSaved, "auto", StringComparison.OrdinalIgnoreCase);

        foreach (var g in gpus)
        {
            // A blank name falls back to the Id for display, while the ordinal counting still keys
            // on Name.
            var label = string.IsNullOrWhiteSpace(g.Name)
                ? g.Id
                : g.Name;

            var ordinal = nameSeen.TryGetValue(g.Name, out var prev) ? prev + 1 : 1;
            nameSeen[g.Name] = ordinal;
            if (nameTotals.TryGetValue(g.Name, out var cnt) && cnt > 1)
            {
                label = $"{label} #{ordinal}";
            }

            // A support flag of zero appends a suffix for the capability this combo is about.
            if (forEncode && g.SupportsHardwareEncode == 0)
            {
                label += LocalizationService.GetString("Set_GpuNoHwEncodeSuffix");
            }
            else if (!forEncode && g.SupportsHardwareDecode == 0)
            {
                label += LocalizationService.GetString("Set_GpuNoHwDecodeSuffix");
            }

            combo.Items.Add(new ComboBoxItem { Content = label, Tag = g.Id });

            // Only the first GPU whose Id matches the saved Id is selected.
            if (!savedMatched
                && string.Equals(g.Id, normalizedSaved, StringComparison.OrdinalIgnoreCase))
            {
                selectedDeviceIndex = combo.Items.Count - 1;
                savedMatched = true;
            }
        }

        // A saved GPU that is absent is shown as a placeholder tagged with the saved Id, so the
        // preference survives until it is changed.
        if (!savedMatched)
        {
            var placeholder = !string.IsNullOrWhiteSpace(savedName)
                ? LocalizationService.Format("Set_GpuUnavailableNamedFmt", savedName.Trim())
                : LocalizationService.GetString("Set_GpuUnavailableGeneric");
            combo.Items.Add(new ComboBoxItem
            {
                Content = placeholder,
                Tag = normalizedSaved,
            });
            selectedDeviceIndex = combo.Items.Count - 1;
        }

        combo.SelectedIndex = selectedDeviceIndex;
    }

    private void UpdateBitrateSliderBoundsAndValue()
    {
        var settings = App.Engine.SettingsService.Settings;
        // The maximum is 150,000 kbps unless unlocked. The stored bitrate is clamped into range
        // and written back without saving. For example, 200,000 with unlock off becomes 150,000.
        ClientBitrateSlider.Maximum = settings.UnlockBitrate ? OsmiumSettings.StreamBitrateMaxKbps : 150_000;
        settings.BitrateKbps = Math.Clamp(
            settings.BitrateKbps,
            OsmiumSettings.StreamBitrateMinKbps,
            (int)ClientBitrateSlider.Maximum);
        ClientBitrateSlider.Value = settings.BitrateKbps;

        var recommended = GetRecommendedClientBitrate(settings);
        ClientBitrateLabel.Text = $"{settings.BitrateKbps / 1000.0:F1} Mbps";
        ResetBitrateButton.Content = LocalizationService.Format("Set_ResetRec", $"{recommended / 1000.0:F0}");
        // The reset button is hidden once the bitrate equals the recommended value.
        ResetBitrateButton.Visibility = settings.BitrateKbps == recommended
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void MaybeAutoAdjustBitrate()
    {
        var settings = App.Engine.SettingsService.Settings;
        if (settings.AutoAdjustBitrate)
        {
            // With auto-adjust on, the current resolution, rate and color settings replace the
            // bitrate with the recommended value.
            settings.BitrateKbps = GetRecommendedClientBitrate(settings);
        }

        var saved = _loading;
        // _loading is raised around the update so that handlers checking it ignore the slider
        // change made in code.
        _loading = true;
        UpdateBitrateSliderBoundsAndValue();
        _loading = saved;
    }

    private static int GetRecommendedClientBitrate(OsmiumSettings settings)
    {
        // The primary display's refresh rate is passed as the host rate, together with the chosen
        // fps, to ResolveStreamFps.
        var hostFps = App.Engine.Displays.FirstOrDefault(display => display.IsPrimary != 0).RefreshRate;
        var fps = OsmiumSettings.ResolveStreamFps(settings.Fps, hostFps);
        return OsmiumSettings.GetDefaultBitrateKbps(settings.TargetWidth, settings.TargetHeight, fps, settings.EnableYuv444);
    }

    /// <summary>
    /// The first ComboBoxItem whose Tag string matches is selected. Otherwise the first item is
    /// selected, and an empty combo is left unchanged.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string tagValue)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is not ComboBoxItem item)
            {
                continue;
            }

            if (item.Tag?.ToString() == tagValue)
            {
                combo.SelectedIndex = i;
                return;
            }
        }

        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }

    private void AboutRepoOsmiumLink_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://code.example/project/core");
    }

    private async void BtnAboutCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        var app = App.CurrentApp;
        if (app is null)
        {
            return;
        }

        // The button stays disabled during the check, so overlapping checks cannot start from it.
        BtnAboutCheckUpdate.IsEnabled = false;
        AboutUpdateStatusText.Text = LocalizationService.GetString("About_CheckingUpdate");
        ManualUpdateResult result;
        try
        {
            result = await app.CheckForUpdateManuallyAsync();
        }
        catch
        {
            // Any exception from the check is reported as a failed check.
            result = ManualUpdateResult.Failed;
        }

        // Every result other than Available or UpToDate shows the failure text.
        AboutUpdateStatusText.Text = result switch
        {
            ManualUpdateResult.Available => LocalizationService.GetString("About_UpdateFound"),
            ManualUpdateResult.UpToDate => LocalizationService.GetString("About_UpToDate"),
            _ => LocalizationService.GetString("About_CheckUpdateFailed"),
        };
        BtnAboutCheckUpdate.IsEnabled = true;
    }

    private void AboutRepoWebLink_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://code.example/project/web");
    }

    private static void OpenExternalUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the URL with its default handler. Any failure to
            // start is swallowed.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // ignore shell invocation failures
        }
    }
}
