using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;
using Osmium.App.Services;
using Osmium.Core.Models;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Osmium.App.Views
{
    public sealed partial class SettingsPage : Page
    {
        private void ApplyAdvancedLocalization()
        {
            RowAdvancedEnable.Title = LocalizationService.GetString(
                "Adv_EnableTitle");

            RowAdvancedReset.Title = LocalizationService.GetString(
                "Adv_ResetTitle");

            ResetAdvancedDefaultsBtn.Content = LocalizationService.GetString(
                "Adv_ResetBtn");

            SecAdvP2pTitle.Text = LocalizationService.GetString(
                "Adv_SecP2p");

            RowAdvStunProbeTimeout.Title = LocalizationService.GetString(
                "Adv_StunProbeTimeout");

            RowAdvP2pPunchTimeout.Title = LocalizationService.GetString(
                "Adv_P2pPunchTimeout");

            RowAdvP2pMaxAttempts.Title = LocalizationService.GetString(
                "Adv_P2pMaxAttempts");

            RowAdvKcpMode.Title = LocalizationService.GetString(
                "Adv_KcpMode");

            RowAdvKcpInterval.Title = LocalizationService.GetString(
                "Adv_KcpInterval");

            RowAdvKcpMinRto.Title = LocalizationService.GetString(
                "Adv_KcpMinRto");

            RowAdvKcpWndSize.Title = LocalizationService.GetString(
                "Adv_KcpWndSize");

            SecAdvRelayTitle.Text = LocalizationService.GetString(
                "Adv_SecRelay");

            RowAdvRelayAutoUpgrade.Title = LocalizationService.GetString(
                "Adv_RelayAutoUpgrade");

            RowAdvRelayUpgradeDelay.Title = LocalizationService.GetString(
                "Adv_RelayUpgradeDelay");

            RowAdvRelayUpgradeInterval.Title = LocalizationService.GetString(
                "Adv_RelayUpgradeInterval");

            RowAdvRelayMaxVideoQueue.Title = LocalizationService.GetString(
                "Adv_RelayMaxVideoQueue");

            RowAdvRelaySendWindow.Title = LocalizationService.GetString(
                "Adv_RelaySendWindow");

            RowAdvRelayConnectTimeout.Title = LocalizationService.GetString(
                "Adv_RelayConnectTimeout");

            RowAdvRelaySilenceTimeout.Title = LocalizationService.GetString(
                "Adv_RelaySilenceTimeout");

            RowAdvRelayMaxBitrate.Title = LocalizationService.GetString(
                "Adv_RelayMaxBitrate");

            SecAdvRenderTitle.Text = LocalizationService.GetString(
                "Adv_SecRender");

            RowAdvSwapChainBuffers.Title = LocalizationService.GetString(
                "Adv_SwapChainBuffers");

            RowAdvPresentSyncMode.Title = LocalizationService.GetString(
                "Adv_PresentSyncMode");

            RowAdvSwDecodeThreads.Title = LocalizationService.GetString(
                "Adv_SwDecodeThreads");

            RowAdvHostGpuZeroCopy.Title = LocalizationService.GetString(
                "Adv_HostGpuZeroCopy");

            RowAdvHostFecMode.Title = LocalizationService.GetString(
                "Adv_HostFecMode");

            RowAdvHostCaptureMode.Title = LocalizationService.GetString(
                "Adv_HostCaptureMode");

            LocalizationService.SetComboItems(
                AdvKcpModeCombo,
                new (string, string)[]
                {
                    ("Adv_KcpModeAuto", "0"),
                    ("Adv_KcpModeDisabled", "1")
                });

            LocalizationService.SetComboItems(
                AdvSwapChainBuffersCombo,
                new (string, string)[]
                {
                    ("Adv_SwapChain2", "2"),
                    ("Adv_SwapChain3", "3")
                });

            LocalizationService.SetComboItems(
                AdvPresentSyncModeCombo,
                new (string, string)[]
                {
                    ("Adv_PresentFollowVsync", "0"),
                    ("Adv_PresentImmediate", "1"),
                    ("Adv_PresentForceVsync", "2")
                });

            LocalizationService.SetComboItems(
                AdvHostFecModeCombo,
                new (string, string)[]
                {
                    ("Adv_HostFecAuto", "0"),
                    ("Adv_HostFecOff", "1")
                });

            LocalizationService.SetComboItems(
                AdvHostCaptureModeCombo,
                new (string, string)[]
                {
                    ("Adv_HostCaptureDxgi", "0"),
                    ("Adv_HostCaptureGdi", "1")
                });
        }

        private void LoadAdvancedValues()
        {
            // The previous flag is saved and restored rather than cleared, so this can run inside
            // another handler that has already set _loading without switching suppression off
            // early. While it is set, every control assignment below is kept from writing back to
            // settings.
            var oldLoading = _loading;
            _loading = true;

            var settings = App.Engine.SettingsService.Settings;

            EnableAdvancedSettingsSwitch.IsOn =
                settings.AdvancedSettingsUnlocked;

            // Stored values are clamped to the same ranges the handlers enforce, so an
            // out-of-range value in the saved file still shows as a valid number. The clamp
            // affects only the display; settings keep the stored value until the next edit writes
            // it back.
            AdvStunProbeTimeoutBox.Value =
                Math.Clamp(
                    settings.AdvStunProbeTimeoutMs,
                    1000,
                    10000);

            AdvP2pPunchTimeoutBox.Value =
                Math.Clamp(
                    settings.AdvP2pPunchTimeoutMs,
                    600,
                    6000);

            AdvP2pMaxAttemptsBox.Value =
                Math.Clamp(
                    settings.AdvP2pMaxAttempts,
                    1,
                    5);

            // Combos are matched by tag string, so the clamped number must match a tag given in
            // ApplyAdvancedTuning's SetComboItems lists (for example "0" or "1" here).
            SelectByTag(
                AdvKcpModeCombo,
                Math.Clamp(
                    settings.AdvKcpMode,
                    0,
                    1).ToString());

            AdvKcpIntervalBox.Value =
                Math.Clamp(
                    settings.AdvKcpIntervalMs,
                    5,
                    40);

            AdvKcpMinRtoBox.Value =
                Math.Clamp(
                    settings.AdvKcpMinRtoMs,
                    20,
                    100);

            AdvKcpWndSizeBox.Value =
                Math.Clamp(
                    settings.AdvKcpWndSize,
                    32,
                    512);

            AdvRelayAutoUpgradeSwitch.IsOn =
                settings.AdvRelayAutoUpgradeP2p;

            AdvRelayUpgradeDelayBox.Value =
                Math.Clamp(
                    settings.AdvRelayUpgradeInitialDelaySec,
                    1,
                    120);

            AdvRelayUpgradeIntervalBox.Value =
                Math.Clamp(
                    settings.AdvRelayUpgradeIntervalSec,
                    15,
                    180);

            AdvRelayMaxVideoQueueBox.Value =
                Math.Clamp(
                    settings.AdvRelayMaxVideoQueueKb,
                    128,
                    2048);

            AdvRelaySendWindowBox.Value =
                Math.Clamp(
                    settings.AdvRelaySendWindowMaxKb,
                    256,
                    4096);

            AdvRelayConnectTimeoutBox.Value =
                Math.Clamp(
                    settings.AdvRelayConnectTimeoutMs,
                    4000,
                    30000);

            AdvRelaySilenceTimeoutBox.Value =
                Math.Clamp(
                    settings.AdvRelaySilenceTimeoutMs,
                    2000,
                    15000);

            AdvRelayMaxBitrateBox.Value =
                Math.Clamp(
                    settings.AdvRelayMaxBitrateKbps,
                    2000,
                    60000);

            // The clamp to 2..3 matches the only two tags this combo offers, so SelectByTag always
            // finds an item.
            SelectByTag(
                AdvSwapChainBuffersCombo,
                Math.Clamp(
                    settings.AdvSwapChainBufferCount,
                    2,
                    3).ToString());

            SelectByTag(
                AdvPresentSyncModeCombo,
                Math.Clamp(
                    settings.AdvPresentSyncMode,
                    0,
                    2).ToString());

            AdvSwDecodeThreadsBox.Value =
                Math.Clamp(
                    settings.AdvSwDecodeThreads,
                    0,
                    16);

            AdvHostGpuZeroCopySwitch.IsOn =
                settings.AdvHostGpuZeroCopyEncode;

            SelectByTag(
                AdvHostFecModeCombo,
                Math.Clamp(
                    settings.AdvHostFecMode,
                    0,
                    1).ToString());

            SelectByTag(
                AdvHostCaptureModeCombo,
                Math.Clamp(
                    settings.AdvHostCaptureMode,
                    0,
                    1).ToString());

            // This runs while _loading is still set, and it reads settings rather than the
            // controls, so the enabled state follows what was just loaded.
            UpdateAdvancedControlsEnabled();

            _loading = oldLoading;
        }

        /// <summary>
        /// Enabled state comes from the settings object, not from control values, so callers must
        /// write settings before calling this. KCP tuning boxes need KCP mode other than 1, and the
        /// upgrade delay and interval boxes need auto-upgrade on, on top of the unlock.
        /// </summary>
        private void UpdateAdvancedControlsEnabled()
        {
            var settings = App.Engine.SettingsService.Settings;

            var unlocked =
                settings.AdvancedSettingsUnlocked;

            var useKcp =
                unlocked &&
                settings.AdvKcpMode != 1;

            var useUpgrade =
                unlocked &&
                settings.AdvRelayAutoUpgradeP2p;

            ResetAdvancedDefaultsBtn.IsEnabled =
                unlocked;

            // Dimming and turning off hit testing on the container blocks input even where a
            // control's own IsEnabled would allow it. Each control is also turned off one by one
            // so keyboard focus cannot reach it.
            AdvancedControlsContainer.Opacity =
                unlocked ? 1.0 : 0.52;

            AdvancedControlsContainer.IsHitTestVisible =
                unlocked;

            AdvStunProbeTimeoutBox.IsEnabled =
                unlocked;

            AdvP2pPunchTimeoutBox.IsEnabled =
                unlocked;

            AdvP2pMaxAttemptsBox.IsEnabled =
                unlocked;

            AdvKcpModeCombo.IsEnabled =
                unlocked;

            AdvKcpIntervalBox.IsEnabled =
                useKcp;

            AdvKcpMinRtoBox.IsEnabled =
                useKcp;

            AdvKcpWndSizeBox.IsEnabled =
                useKcp;

            AdvRelayAutoUpgradeSwitch.IsEnabled =
                unlocked;

            AdvRelayUpgradeDelayBox.IsEnabled =
                useUpgrade;

            AdvRelayUpgradeIntervalBox.IsEnabled =
                useUpgrade;

            AdvRelayMaxVideoQueueBox.IsEnabled =
                unlocked;

            AdvRelaySendWindowBox.IsEnabled =
                unlocked;

            AdvRelayConnectTimeoutBox.IsEnabled =
                unlocked;

            AdvRelaySilenceTimeoutBox.IsEnabled =
                unlocked;

            AdvRelayMaxBitrateBox.IsEnabled =
                unlocked;

            AdvSwapChainBuffersCombo.IsEnabled =
                unlocked;

            AdvPresentSyncModeCombo.IsEnabled =
                unlocked;

            AdvSwDecodeThreadsBox.IsEnabled =
                unlocked;

            AdvHostGpuZeroCopySwitch.IsEnabled =
                unlocked;

            AdvHostFecModeCombo.IsEnabled =
                unlocked;

            AdvHostCaptureModeCombo.IsEnabled =
                unlocked;
        }

        private async void EnableAdvancedSettingsSwitch_Toggled(
            object sender,
            RoutedEventArgs e)
        {
            // Programmatic changes to IsOn, during load or when a cancelled dialog turns the
            // switch back off, must not reach the logic below.
            if (_loading) return;

            var settings = App.Engine.SettingsService.Settings;

            // Turning the switch off needs no confirmation. It also discards every advanced value
            // by resetting to defaults, then saves and applies them to the engine before reloading
            // the controls.
            if (!EnableAdvancedSettingsSwitch.IsOn)
            {
                settings.AdvancedSettingsUnlocked = false;
                settings.ResetAdvancedSettingsToDefaults();
                App.Engine.SettingsService.SaveSettings();
                App.Engine.ApplyAdvancedTuning();

                LoadAdvancedValues();
                return;
            }

            // A second toggle while the warning is open is ignored, so only one dialog is shown at
            // a time.
            if (_showingAdvancedUnlockDialog)
            {
                return;
            }

            _showingAdvancedUnlockDialog = true;

            try
            {
                var accepted =
                    await ConfirmHighRiskAsync();

                // The unlock flag is saved only after the user confirms. Until then settings still
                // say locked.
                if (accepted)
                {
                    settings.AdvancedSettingsUnlocked = true;
                    App.Engine.SettingsService.SaveSettings();
                    App.Engine.ApplyAdvancedTuning();
                    UpdateAdvancedControlsEnabled();
                }
                else
                {
                    // The switch is turned back off under _loading. Without that, this handler
                    // would run again on its off branch and reset all advanced settings to
                    // defaults, even though they were never unlocked.
                    var oldLoading = _loading;
                    _loading = true;
                    EnableAdvancedSettingsSwitch.IsOn = false;
                    _loading = oldLoading;
                    UpdateAdvancedControlsEnabled();
                }
            }
            finally
            {
                // The flag is cleared in finally, so a failed dialog does not block later
                // attempts.
                _showingAdvancedUnlockDialog = false;
            }
        }

#if OSMIUM_SETTINGS_REPEAT
        // Kept out of the build: a shorter repeat of ConfirmHighRiskAsync
        // (SettingsPage.HighRiskConfirmDialog), which EnableAdvancedSettingsSwitch_Toggled shows
        // (risk list and countdown).
        private async Task<bool> ShowAdvancedSettingsWarningDialogAsync()
        {
            var textBlock = new TextBlock
            {
                Text = LocalizationService.GetString(
                    "Adv_WarningBody"),
                TextWrapping = TextWrapping.Wrap
            };

            var dialog = new ContentDialog
            {
                Title = LocalizationService.GetString(
                    "Adv_WarningTitle"),
                Content = textBlock,
                PrimaryButtonText = LocalizationService.GetString(
                    "Adv_WarningIUnderstand"),
                CloseButtonText = LocalizationService.GetString("Common_Cancel"),
                DefaultButton =
                    ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            var result =
                await dialog.ShowAsync();

            return
                result == ContentDialogResult.Primary;
        }
#endif

        private void ResetAdvancedDefaultsBtn_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_loading) return;

            var settings = App.Engine.SettingsService.Settings;

            // Reset is allowed only while unlocked. The button is also turned off when locked, so
            // this guard covers calls that bypass the button.
            if (!settings.AdvancedSettingsUnlocked)
            {
                return;
            }

            settings.ResetAdvancedSettingsToDefaults();
            App.Engine.SettingsService.SaveSettings();
            App.Engine.ApplyAdvancedTuning();

            LoadAdvancedValues();
        }

        /// <summary>
        /// One shared handler for every advanced NumberBox. It rewrites all numeric advanced
        /// settings from the current box values, not only the box that changed, then saves once and
        /// applies the tuning.
        /// </summary>
        private void AdvancedNumberBox_ValueChanged(
            NumberBox sender,
            NumberBoxValueChangedEventArgs args)
        {
            if (_loading) return;

            var settings = App.Engine.SettingsService.Settings;

            if (!settings.AdvancedSettingsUnlocked)
            {
                return;
            }

            // The second argument is the fallback used when the box is cleared (NaN). The last two
            // are the inclusive range, which matches the clamp used in LoadAdvancedValues.
            settings.AdvStunProbeTimeoutMs =
                ReadClampedInt(
                    AdvStunProbeTimeoutBox,
                    3500,
                    1000,
                    10000);

            settings.AdvP2pPunchTimeoutMs =
                ReadClampedInt(
                    AdvP2pPunchTimeoutBox,
                    1800,
                    600,
                    6000);

            settings.AdvP2pMaxAttempts =
                ReadClampedInt(
                    AdvP2pMaxAttemptsBox,
                    2,
                    1,
                    5);

            settings.AdvKcpIntervalMs =
                ReadClampedInt(
                    AdvKcpIntervalBox,
                    10,
                    5,
                    40);

            settings.AdvKcpMinRtoMs =
                ReadClampedInt(
                    AdvKcpMinRtoBox,
                    20,
                    20,
                    100);

            settings.AdvKcpWndSize =
                ReadClampedInt(
                    AdvKcpWndSizeBox,
                    128,
                    32,
                    512);

            settings.AdvRelayUpgradeInitialDelaySec =
                ReadClampedInt(
                    AdvRelayUpgradeDelayBox,
                    1,
                    1,
                    120);

            settings.AdvRelayUpgradeIntervalSec =
                ReadClampedInt(
                    AdvRelayUpgradeIntervalBox,
                    15,
                    15,
                    180);

            settings.AdvRelayMaxVideoQueueKb =
                ReadClampedInt(
                    AdvRelayMaxVideoQueueBox,
                    512,
                    128,
                    2048);

            settings.AdvRelaySendWindowMaxKb =
                ReadClampedInt(
                    AdvRelaySendWindowBox,
                    1024,
                    256,
                    4096);

            settings.AdvRelayConnectTimeoutMs =
                ReadClampedInt(
                    AdvRelayConnectTimeoutBox,
                    12000,
                    4000,
                    30000);

            settings.AdvRelaySilenceTimeoutMs =
                ReadClampedInt(
                    AdvRelaySilenceTimeoutBox,
                    4000,
                    2000,
                    15000);

            settings.AdvRelayMaxBitrateKbps =
                ReadClampedInt(
                    AdvRelayMaxBitrateBox,
                    16000,
                    2000,
                    60000);

            // 0 is within the allowed range for software decode threads.
            settings.AdvSwDecodeThreads =
                ReadClampedInt(
                    AdvSwDecodeThreadsBox,
                    4,
                    0,
                    16);

            App.Engine.SettingsService.SaveSettings();
            App.Engine.ApplyAdvancedTuning();
        }

        /// <summary>
        /// One shared handler for all advanced combos. A combo with no selection or an unparsable
        /// tag leaves its setting unchanged.
        /// </summary>
        private void AdvancedCombo_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (_loading) return;

            var settings = App.Engine.SettingsService.Settings;

            if (!settings.AdvancedSettingsUnlocked)
            {
                return;
            }

            if (AdvKcpModeCombo.SelectedItem is ComboBoxItem modeItem &&
                int.TryParse(
                    modeItem.Tag?.ToString(),
                    out var mode))
            {
                // The clamp keeps a tag outside the expected set from being stored, for example a
                // "5" would be stored as 1.
                settings.AdvKcpMode =
                    Math.Clamp(
                        mode,
                        0,
                        1);
            }

            if (AdvSwapChainBuffersCombo.SelectedItem is ComboBoxItem bufferItem &&
                int.TryParse(
                    bufferItem.Tag?.ToString(),
                    out var bufferCount))
            {
                settings.AdvSwapChainBufferCount =
                    Math.Clamp(
                        bufferCount,
                        2,
                        3);
            }

            if (AdvPresentSyncModeCombo.SelectedItem is ComboBoxItem presentItem &&
                int.TryParse(
                    presentItem.Tag?.ToString(),
                    out var presentMode))
            {
                settings.AdvPresentSyncMode =
                    Math.Clamp(
                        presentMode,
                        0,
                        2);
            }

            if (AdvHostFecModeCombo.SelectedItem is ComboBoxItem fecItem &&
                int.TryParse(
                    fecItem.Tag?.ToString(),
                    out var fecMode))
            {
                settings.AdvHostFecMode =
                    Math.Clamp(
                        fecMode,
                        0,
                        1);
            }

            if (AdvHostCaptureModeCombo.SelectedItem is ComboBoxItem captureItem &&
                int.TryParse(
                    captureItem.Tag?.ToString(),
                    out var captureMode))
            {
                settings.AdvHostCaptureMode =
                    Math.Clamp(
                        captureMode,
                        0,
                        1);
            }

            // This must follow the KCP mode update, because the KCP tuning boxes are enabled from
            // settings.AdvKcpMode.
            UpdateAdvancedControlsEnabled();

            App.Engine.SettingsService.SaveSettings();
            App.Engine.ApplyAdvancedTuning();
        }

        private void AdvancedSwitch_Toggled(
            object sender,
            RoutedEventArgs e)
        {
            if (_loading) return;

            var settings = App.Engine.SettingsService.Settings;

            if (!settings.AdvancedSettingsUnlocked)
            {
                return;
            }

            // Both switches are read, so one handler covers either toggle.
            settings.AdvRelayAutoUpgradeP2p =
                AdvRelayAutoUpgradeSwitch.IsOn;

            settings.AdvHostGpuZeroCopyEncode =
                AdvHostGpuZeroCopySwitch.IsOn;

            // This must follow the auto-upgrade write, because the delay and interval boxes depend
            // on it.
            UpdateAdvancedControlsEnabled();

            App.Engine.SettingsService.SaveSettings();
            App.Engine.ApplyAdvancedTuning();
        }

        /// <summary>
        /// Rounds the box value to the nearest integer, then clamps it. Example: 40.6 with range
        /// 5..40 rounds to 41 and is clamped to 40. A cleared box (NaN) returns the fallback
        /// without clamping, so fallbacks must already be within range.
        /// </summary>
        private static int ReadClampedInt(
            NumberBox box,
            int fallback,
            int min,
            int max)
        {
            if (!double.IsNaN(box.Value))
            {
                return Math.Clamp(
                    (int)Math.Round(box.Value),
                    min,
                    max);
            }

            return fallback;
        }

        /// <summary>
        /// Both wallpaper buttons are off while a pick is in progress or while hosting is
        /// streaming. Reset is visible only while the setting says a wallpaper is in use.
        /// </summary>
        private void RefreshPrivacyWallpaperButtons()
        {
            var hasWallpaper =
                App.Engine.SettingsService.Settings
                    .HostUsePrivacyWallpaper;

            var hostBusy =
                _selectingPrivacyWallpaper ||
                App.Engine.Coordinator.IsHostStreaming;

            HostPrivacyWallpaperBtn.Content =
                LocalizationService.GetString(
                    hasWallpaper
                        ? "Host_PrivacyWallpaperChange"
                        : "Host_PrivacyWallpaperChoose");

            HostPrivacyWallpaperBtn.IsEnabled =
                !hostBusy;

            HostResetPrivacyWallpaperBtn.Visibility =
                hasWallpaper
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            HostResetPrivacyWallpaperBtn.IsEnabled =
                !hostBusy;
        }

#if OSMIUM_OTHER_VERSION
        // Kept out of the build: an older privacy-wallpaper picker that stores the image in the
        // package LocalFolder, where the host does not read it, and calls App.MainAppWindow and
        // Osmium.Core.PrivacyWallpaperService, which exist nowhere. HostPrivacyWallpaperBtn is wired
        // to SelectPrivacyWallpaper_Click (SettingsPage.RemotePowerWallpaperAndLanguage), which
        // writes <data>\privacy-wallpaper.jpg.
        private async void HostPrivacyWallpaperBtn_Click(
            object sender,
            RoutedEventArgs e)
        {
            // The same busy condition as RefreshPrivacyWallpaperButtons. It is checked again here
            // because the button state can be stale when the click arrives.
            if (_selectingPrivacyWallpaper ||
                App.Engine.Coordinator.IsHostStreaming)
            {
                return;
            }

            // The busy flag is set and the buttons are refreshed before the first await, so a
            // second click cannot start a second picker.
            _selectingPrivacyWallpaper = true;
            RefreshPrivacyWallpaperButtons();

            try
            {
                var picker =
                    new FileOpenPicker
                    {
                        SuggestedStartLocation =
                            PickerLocationId.PicturesLibrary,
                        ViewMode =
                            PickerViewMode.Thumbnail
                    };

                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".png");
                picker.FileTypeFilter.Add(".bmp");

                // In a desktop WinUI 3 app the picker must be tied to a window handle before it is
                // shown. Without this, PickSingleFileAsync throws.
                WinRT.Interop.InitializeWithWindow.Initialize(
                    picker,
                    WinRT.Interop.WindowNative.GetWindowHandle(
                        App.MainAppWindow));

                var file =
                    await picker.PickSingleFileAsync();

                // A cancelled picker returns null. That is treated as no change, and finally still
                // clears the busy flag.
                if (file is null)
                {
                    return;
                }

                // Validation failures are expected to surface as exceptions. The catch below logs
                // them and leaves the setting unchanged.
                Osmium.Core.PrivacyWallpaperService
                    .ValidateSourceImage(
                        file.Path);

                // Every chosen image is stored under one fixed name in local app data, so a new
                // pick overwrites the previous one.
                var storedPath =
                    Path.Combine(
                        ApplicationData.Current.LocalFolder.Path,
                        "PrivacyWallpaper.jpg");

                using (var inputStream =
                    await file.OpenAsync(
                        FileAccessMode.Read))
                using (var output =
                    File.Create(storedPath))
                {
                    var decoder =
                        await BitmapDecoder.CreateAsync(
                            inputStream);

                    // Pixels are decoded with EXIF orientation applied, so the stored JPEG is
                    // upright without orientation metadata. Alpha is ignored because the output is
                    // JPEG.
                    var pixelData =
                        await decoder.GetPixelDataAsync(
                            BitmapPixelFormat.Bgra8,
                            BitmapAlphaMode.Ignore,
                            new BitmapTransform(),
                            ExifOrientationMode.RespectExifOrientation,
                            ColorManagementMode.DoNotColorManage);

                    var encoder =
                        await BitmapEncoder
                            .CreateAsync(
                                BitmapEncoder.JpegEncoderId,
                                output.AsRandomAccessStream());

                    encoder.SetPixelData(
                        BitmapPixelFormat.Bgra8,
                        BitmapAlphaMode.Ignore,
                        decoder.PixelWidth,
                        decoder.PixelHeight,
                        decoder.DpiX,
                        decoder.DpiY,
                        pixelData.DetachPixelData());

                    // The encoder must be flushed before the streams are disposed, or the JPEG is
                    // left incomplete.
                    await encoder.FlushAsync();
                }

                var settingsService =
                    App.Engine.SettingsService;

                // The flag is set only after the file has been written, so a failed pick never
                // marks a wallpaper as in use.
                settingsService.Settings
                    .HostUsePrivacyWallpaper = true;

                settingsService.SaveSettings();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(
                    "[Settings] Failed to choose privacy wallpaper: " +
                    ex.Message);
            }
            finally
            {
                _selectingPrivacyWallpaper = false;
                RefreshPrivacyWallpaperButtons();
            }
        }
#endif

        private void HostResetPrivacyWallpaperBtn_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_selectingPrivacyWallpaper ||
                App.Engine.Coordinator.IsHostStreaming)
            {
                return;
            }

            var settingsService =
                App.Engine.SettingsService;

            // Only the flag is cleared. The stored image file is left in place.
            settingsService.Settings
                .HostUsePrivacyWallpaper = false;

            settingsService.SaveSettings();

            RefreshPrivacyWallpaperButtons();
        }

        private void NetworkNumberBox_ValueChanged(
            NumberBox sender,
            NumberBoxValueChangedEventArgs args)
        {
            if (_loading) return;

            var settings = App.Engine.SettingsService.Settings;

            // A cleared port box stores 0. The cast truncates rather than rounds, for example
            // 443.9 becomes 443.
            settings.StunPortOverride = double.IsNaN(StunPortBox.Value)
                ? 0
                : Math.Clamp((int)StunPortBox.Value, 0, 65535);

            // A cleared box falls back to 1240. Other values are truncated and then clamped to
            // 512..1460.
            settings.PacketSize =
                double.IsNaN(PacketSizeBox.Value)
                    ? 1240
                    : Math.Clamp((int)PacketSizeBox.Value, 512, 1460);

            App.Engine.SettingsService.SaveSettings();
        }

        /// <summary>
        /// Resolution combo tags use the form "WIDTHxHEIGHT", for example "1920x1080" gives width
        /// 1920 and height 1080. Any tag that does not split into two integers is ignored without
        /// saving.
        /// </summary>
        private void ClientResCombo_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }

            if (ClientResCombo.SelectedItem is not ComboBoxItem item)
            {
                return;
            }

            var tag =
                item.Tag?.ToString();

            if (tag is null)
            {
                return;
            }

            var parts =
                tag.Split('x');

            if (parts.Length != 2)
            {
                return;
            }

            if (!int.TryParse(
                    parts[0],
                    out var targetWidth) ||
                !int.TryParse(
                    parts[1],
                    out var targetHeight))
            {
                return;
            }

            var settings =
                App.Engine.SettingsService.Settings;

            settings.TargetWidth = targetWidth;
            settings.TargetHeight = targetHeight;

            // Width and height are written first, so the bitrate adjustment sees the new
            // resolution.
            MaybeAutoAdjustBitrate();

            App.Engine.SettingsService.SaveSettings();
        }

        private void ClientFpsCombo_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }

            if (ClientFpsCombo.SelectedItem is not ComboBoxItem item)
            {
                return;
            }

            if (!int.TryParse(
                    item.Tag?.ToString(),
                    out var fps))
            {
                return;
            }

            // FPS comes from the item tag, for example "60". It is not clamped here, unlike the
            // custom FPS dialog.
            App.Engine.SettingsService.Settings.Fps = fps;
            MaybeAutoAdjustBitrate();
            App.Engine.SettingsService.SaveSettings();
        }

        private async void CustomRes_Click(
            object sender,
            RoutedEventArgs e)
        {
            var widthBox =
                new NumberBox
                {
                    Header =
                        "Width",
                    Value =
                        App.Engine.SettingsService.Settings.TargetWidth,
                    Minimum = 640,
                    Maximum = 3840
                };

            var heightBox =
                new NumberBox
                {
                    Header =
                        "Height",
                    Value =
                        App.Engine.SettingsService.Settings.TargetHeight,
                    Minimum = 480,
                    Maximum = 2160
                };

            var panel =
                new StackPanel
                {
                    Orientation =
                        Orientation.Horizontal,
                    Spacing = 16
                };

            panel.Children.Add(widthBox);
            panel.Children.Add(heightBox);

            var dialog =
                new ContentDialog
                {
                    Title =
                        LocalizationService.GetString(
                            "Set_ClientResTitle"),
                    Content = panel,
                    PrimaryButtonText =
                        LocalizationService.GetString("Common_Save"),
                    CloseButtonText =
                        LocalizationService.GetString("Common_Cancel"),
                    DefaultButton =
                        ContentDialogButton.Primary,
                    XamlRoot = this.XamlRoot
                };

            var result =
                await dialog.ShowAsync();

            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            var settings =
                App.Engine.SettingsService.Settings;

            // A cleared box keeps the current width. Values are truncated and clamped to
            // 640..3840, and height to 480..2160, which match the box limits.
            settings.TargetWidth =
                double.IsNaN(widthBox.Value)
                    ? settings.TargetWidth
                    : Math.Clamp(
                        (int)widthBox.Value,
                        640,
                        3840);

            settings.TargetHeight =
                double.IsNaN(heightBox.Value)
                    ? settings.TargetHeight
                    : Math.Clamp(
                        (int)heightBox.Value,
                        480,
                        2160);

            // The combo selection is refreshed to the new size before the bitrate is recomputed
            // and saved.
            UpdateResolutionSelection();
            MaybeAutoAdjustBitrate();

            App.Engine.SettingsService.SaveSettings();
        }

        private async void CustomFps_Click(
            object sender,
            RoutedEventArgs e)
        {
            var fpsBox =
                new NumberBox
                {
                    Header =
                        "FPS",
                    Value =
                        App.Engine.SettingsService.Settings.Fps,
                    Minimum = 15,
                    Maximum = 240
                };

            var dialog =
                new ContentDialog
                {
                    Title =
                        LocalizationService.GetString("Set_ClientFpsTitle"),
                    Content = fpsBox,
                    PrimaryButtonText =
                        LocalizationService.GetString("Common_Save"),
                    CloseButtonText =
                        LocalizationService.GetString("Common_Cancel"),
                    DefaultButton =
                        ContentDialogButton.Primary,
                    XamlRoot = this.XamlRoot
                };

            var result =
                await dialog.ShowAsync();

            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            // A cleared box keeps the current FPS. Values are truncated and clamped to 15..240.
            App.Engine.SettingsService.Settings.Fps =
                double.IsNaN(fpsBox.Value)
                    ? App.Engine.SettingsService.Settings.Fps
                    : Math.Clamp(
                        (int)fpsBox.Value,
                        15,
                        240);

            UpdateFpsSelection();
            MaybeAutoAdjustBitrate();
            App.Engine.SettingsService.SaveSettings();
        }

        private void ResetBitrate_Click(
            object sender,
            RoutedEventArgs e)
        {
            var settings =
                App.Engine.SettingsService.Settings;

            settings.AutoAdjustBitrate = true;
            // The recommended value is computed from the current resolution and frame rate in
            // settings.
            settings.BitrateKbps = GetRecommendedClientBitrate(settings);

            // The switch and slider are updated under _loading so their change handlers do not
            // turn auto-adjust back off. The flag is cleared outright rather than restored.
            _loading = true;
            AutoAdjustBitrateSwitch.IsOn = true;
            UpdateBitrateSliderBoundsAndValue();
            _loading = false;

            App.Engine.SettingsService.SaveSettings();
        }

        private void ClientBitrateSlider_ValueChanged(
            object sender,
            RangeBaseValueChangedEventArgs e)
        {
            // The label is null while the page is still being built, when the slider can already
            // raise ValueChanged during XAML initialisation.
            if (ClientBitrateLabel is null || _loading)
            {
                return;
            }

            var settings =
                App.Engine.SettingsService.Settings;

            settings.BitrateKbps =
                (int)e.NewValue;

            // Any manual move of the slider turns auto-adjust off, so a later change to resolution
            // or FPS does not overwrite the chosen bitrate.
            settings.AutoAdjustBitrate = false;

            // Updating the slider bounds can change its value again. _loading keeps that from
            // re-entering this handler.
            _loading = true;
            AutoAdjustBitrateSwitch.IsOn = false;
            UpdateBitrateSliderBoundsAndValue();
            _loading = false;

            App.Engine.SettingsService.SaveSettings();
        }

        private void UnlockBitrateSwitch_Toggled(
            object sender,
            RoutedEventArgs e)
        {
            if (_loading)
            {
                return;
            }

            App.Engine.SettingsService.Settings
                .UnlockBitrate =
                    UnlockBitrateSwitch.IsOn;

            // Changing the unlock changes the slider range, which can clamp its value. _loading
            // stops that clamp from being taken as a manual edit that turns auto-adjust off.
            _loading = true;
            UpdateBitrateSliderBoundsAndValue();
            _loading = false;

            App.Engine.SettingsService.SaveSettings();
        }
    }
}
