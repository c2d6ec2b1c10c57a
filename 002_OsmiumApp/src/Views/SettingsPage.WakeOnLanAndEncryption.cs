using System;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Services;

namespace Osmium.App.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Sets up wake-on-LAN on this machine after confirmation, elevating through a child process
    /// when needed, then reports the outcome in a dialog.
    /// </summary>
    private async void OnConfigureWolCheckClick(object sender, RoutedEventArgs e)
    {
        // Configuration is refused while hosting a stream or while a logged-in account has an
        // incomplete profile.
        if (App.Engine.Coordinator.IsHostStreaming)
            return;
        if (App.Engine.AccountService.IsLoggedIn && !App.Engine.AccountService.IsProfileComplete)
            return;

        // Without a XamlRoot the confirmation is skipped and configuration proceeds directly.
        if (XamlRoot != null)
        {
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Host_ConfigureWolTitle"),
                Content = new TextBlock
                {
                    Text = LocalizationService.GetString("Host_ConfigureWolConfirm"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420
                },
                PrimaryButtonText = LocalizationService.GetString("Host_ConfigureWolBtn"),
                CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                DefaultButton = ContentDialogButton.Primary
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
        }

        ConfigureWolBtn.IsEnabled = false;
        RestoreWolBtn.IsEnabled = false;

        bool configureWolSucceeded = false;
        try
        {
            try
            {
                if (SystemServiceHelper.IsCurrentProcessElevated())
                {
                    // The configuration runs on a worker thread so the UI thread is not blocked
                    // while it works.
                    var wolResult = await System.Threading.Tasks.Task.Run(WakeOnLanService.ConfigureLocalWindowsWol);
                    configureWolSucceeded = wolResult.Success;
                }
                else if (!string.IsNullOrEmpty(Environment.ProcessPath))
                {
                    // When not elevated, the app relaunches itself through the "runas" verb with
                    // --configure-wol, and that instance's exit code 0 counts as success. A
                    // declined elevation prompt throws, which the catch below turns into failure.
                    var psi = new ProcessStartInfo
                    {
                        FileName = Environment.ProcessPath,
                        Arguments = "--configure-wol",
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using var process = Process.Start(psi);
                    // Process.Start can return null with shell execute; success then stays false.
                    if (process != null)
                    {
                        await process.WaitForExitAsync();
                        configureWolSucceeded = process.ExitCode == 0;
                    }
                }
            }
            catch
            {
                configureWolSucceeded = false;
            }
        }
        finally
        {
            // The enabled state is recomputed from current conditions rather than restored, since
            // streaming or profile state may have changed during the await.
            bool profileIncomplete = App.Engine.AccountService.IsLoggedIn && !App.Engine.AccountService.IsProfileComplete;
            ConfigureWolBtn.IsEnabled = !App.Engine.Coordinator.IsHostStreaming && !profileIncomplete;
            RefreshHostRemotePowerRowStatus();

            await App.Engine.SyncSignalingStatusAsync();
        }

        if (XamlRoot != null)
        {
            var message = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Host_ConfigureWolTitle"),
                Content = new TextBlock
                {
                    Text = LocalizationService.GetString(configureWolSucceeded ? "Host_ConfigureWolSuccess" : "Host_ConfigureWolFailed"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420
                },
                CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
                DefaultButton = ContentDialogButton.Close
            };
            await message.ShowAsync();
        }
    }

    /// <summary>
    /// Turning encryption off requires confirmation, and any change is reverted while hosting.
    /// </summary>
    private async void OnEncryptionToggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;
        var settings = App.Engine.SettingsService.Settings;
        if (App.Engine.Coordinator.IsHostStreaming)
        {
            // Setting IsOn raises Toggled again. Holding _loading true makes that nested call
            // return at once, and the prior value is restored afterwards.
            var previousLoading = _loading;
            _loading = true;
            EnableEncryptionSwitch.IsOn = settings.EnableEncryption;
            _loading = previousLoading;
            return;
        }

        // Turning encryption on needs no confirmation and is saved immediately.
        if (EnableEncryptionSwitch.IsOn)
        {
            settings.EnableEncryption = true;
            App.Engine.SettingsService.SaveSettings();
            return;
        }

        bool confirmed = false;
        // With no XamlRoot, no dialog can be shown, confirmed stays false and the switch is put
        // back on.
        if (XamlRoot != null)
        {
            var warning = new TextBlock
            {
                Text = LocalizationService.GetString("Set_DisableEncryptionWarnBody"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 46, 46)),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 14
            };
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Set_DisableEncryptionWarnTitle"),
                Content = warning,
                PrimaryButtonText = LocalizationService.GetString("Set_DisableEncryptionConfirm"),
                CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                DefaultButton = ContentDialogButton.Close
            };

            confirmed = (await dialog.ShowAsync()) == ContentDialogResult.Primary;
        }

        // Hosting may have started while the dialog was open, so streaming is checked again before
        // encryption is turned off.
        if (confirmed && !App.Engine.Coordinator.IsHostStreaming)
        {
            settings.EnableEncryption = false;
            App.Engine.SettingsService.SaveSettings();
        }
        else
        {
            var previousLoading = _loading;
            _loading = true;
            EnableEncryptionSwitch.IsOn = true;
            _loading = previousLoading;
        }
    }

#if OSMIUM_SETTINGS_REPEAT
    // Kept out of the build: repeats of CustomRes_Click and CustomFps_Click
    // (SettingsPage.AdvancedTuningAndClientVideo), which BtnCustomRes and BtnCustomFps are wired
    // to; nothing calls these two.
    private async void ShowCustomResolutionDialogAsync()
    {
        var settings = App.Engine.SettingsService.Settings;
        // A width or height of zero or less is treated as unset and falls back to 1920x1080.
        int curW = settings.TargetWidth > 0 ? settings.TargetWidth : 1920;
        int curH = settings.TargetHeight > 0 ? settings.TargetHeight : 1080;

        var widthBox = new NumberBox
        {
            Header = LocalizationService.GetString("Set_CustomResWidth"),
            Value = curW,
            Minimum = 256,
            Maximum = 8192,
        };
        var heightBox = new NumberBox
        {
            Header = LocalizationService.GetString("Set_CustomResHeight"),
            Value = curH,
            Minimum = 144,
            Maximum = 4320,
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(widthBox);
        panel.Children.Add(heightBox);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Settings_CustomResLabel"),
            Content = panel,
            PrimaryButtonText = LocalizationService.GetString("Dialog_Ok"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // An emptied NumberBox reports NaN, so the current size is kept. Otherwise the value
            // is truncated to an int and clamped again to the same bounds the box uses.
            int w = double.IsNaN(widthBox.Value) ? curW : System.Math.Clamp((int)widthBox.Value, 256, 8192);
            int h = double.IsNaN(heightBox.Value) ? curH : System.Math.Clamp((int)heightBox.Value, 144, 4320);
            // Clearing the low bit rounds each dimension down to an even number, for example 1367
            // becomes 1366; the clamped minimums 256 and 144 are already even.
            settings.TargetWidth = w & ~1;
            settings.TargetHeight = h & ~1;

            // _loading is held true while the combo is repopulated so its change handlers ignore
            // the programmatic selection. Bitrate adjustment and saving then run once with the new
            // values.
            _loading = true;
            PopulateResolutionCombo(settings.TargetWidth, settings.TargetHeight);
            _loading = false;
            MaybeAutoAdjustBitrate();
            App.Engine.SettingsService.SaveSettings();
        }
    }

    private async void PromptCustomFpsAsync()
    {
        var settings = App.Engine.SettingsService.Settings;
        var fpsBox = new NumberBox
        {
            Header = $"FPS (10–240)",
            Value = Osmium.Core.Models.OsmiumSettings.ResolveStreamFps(settings.Fps, 0, 0),
            Minimum = 10,
            Maximum = 240,
        };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Settings_CustomFpsLabel"),
            Content = fpsBox,
            PrimaryButtonText = LocalizationService.GetString("Dialog_Ok"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // An emptied box keeps the currently resolved frame rate instead of applying a clamp
            // to NaN.
            int fps = double.IsNaN(fpsBox.Value)
                ? Osmium.Core.Models.OsmiumSettings.ResolveStreamFps(settings.Fps, 0, 0)
                : System.Math.Clamp((int)fpsBox.Value, 10, 240);
            settings.Fps = fps;
            _loading = true;
            PopulateFpsCombo(fps);
            _loading = false;
            MaybeAutoAdjustBitrate();
            App.Engine.SettingsService.SaveSettings();
        }
    }
#endif
}
