/*
 * Handles four Settings page actions: toggling whether the host allows remote power control,
 * picking a privacy-screen wallpaper, changing the UI language, and refreshing the local log size
 * row. The handlers skip their work when the _loading flag is set and, for the host settings,
 * while the host is streaming. They write to the shared SettingsService.Settings object and call
 * SaveSettings right after each change. Turning remote power off can lead to an elevated
 * Wake-on-LAN restore with a result dialog. A language change asks the app how to restart and
 * shows the outcome in LangRestartBar.
 */
using System.Runtime.ExceptionServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Osmium.App.Services;
using Osmium.Core.Services;
using Windows.UI;

namespace Osmium.App.Views
{
    public sealed partial class SettingsPage : Page
    {
        private async void HostAllowRemotePowerSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            // The _loading flag makes programmatic IsOn changes during page setup return here
            // instead of saving.
            if (_loading || App.Engine.Coordinator.IsHostStreaming)
                return;

            // While logged in with an incomplete profile, the change is refused and the switch is
            // set back to the saved value.
            if (App.Engine.AccountService.IsLoggedIn
                && !App.Engine.AccountService.IsProfileComplete)
            {
                var prev = _loading;
                // Setting _loading around the assignment makes the Toggled event it raises return
                // early. The previous value is restored rather than false, so an outer loading
                // phase stays in effect.
                _loading = true;
                HostAllowRemotePowerSwitch.IsOn = App.Engine.SettingsService.Settings.HostAllowRemotePower;
                _loading = prev;
                return;
            }

            var settings = App.Engine.SettingsService.Settings;
            settings.HostAllowRemotePower = HostAllowRemotePowerSwitch.IsOn;
            App.Engine.SettingsService.SaveSettings();

            // The signaling sync is awaited before the row refresh, so the row shows the status
            // after the sync.
            await App.Engine.SyncSignalingStatusAsync();
            RefreshHostRemotePowerRowStatus();

            // The restore prompt appears only when the user has just turned remote power off, a
            // Wake-on-LAN backup exists, and the page still has a XamlRoot to host the dialog.
            if (settings.HostAllowRemotePower || !WakeOnLanService.HasWolBackup() || XamlRoot is null)
                return;

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Host_RestoreWolTitle"),
                Content = new TextBlock
                {
                    Text = LocalizationService.GetString("Host_DisablePowerRestorePrompt"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420,
                },
                PrimaryButtonText = LocalizationService.GetString("Host_RestoreWolBtn"),
                CloseButtonText = LocalizationService.GetString("Host_DisablePowerKeepWolBtn"),
                DefaultButton = ContentDialogButton.Primary,
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            // Both Wake-on-LAN buttons are disabled before the elevated restore starts.
            ConfigureWolBtn.IsEnabled = false;
            RestoreWolBtn.IsEnabled = false;

            // The exception is held rather than allowed to propagate, so the row refresh and
            // signaling sync still run after a failed restore.
            var success = false;
            Exception? caughtException = null;
            try
            {
                success = await ExecuteRestoreWolElevatedAsync(false);
            }
            catch (Exception ex)
            {
                caughtException = ex;
            }

            RefreshHostRemotePowerRowStatus();

            await App.Engine.SyncSignalingStatusAsync();
            // ExceptionDispatchInfo rethrows the held exception with its original stack trace.
            // When that happens, no result dialog is shown.
            if (caughtException is not null)
                ExceptionDispatchInfo.Capture(caughtException).Throw();

            // The page may have been unloaded during the awaits above.
            if (XamlRoot is null)
                return;

            var resultDialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Host_RestoreWolTitle"),
                Content = new TextBlock
                {
                    Text = success
                        ? LocalizationService.GetString("Host_RestoreWolSuccess")
                        : LocalizationService.GetString("Host_RestoreWolFailed"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420,
                },
                CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
                DefaultButton = ContentDialogButton.Close,
            };

            await resultDialog.ShowAsync();
        }

        private async void SelectPrivacyWallpaper_Click(object sender, RoutedEventArgs e)
        {
            // The _selectingPrivacyWallpaper flag blocks a second picker while one is pending.
            if (_selectingPrivacyWallpaper || App.Engine.Coordinator.IsHostStreaming)
                return;

            var window = App.MainWindowInstance;
            if (window is null)
                return;

            var settings = App.Engine.SettingsService;
            _selectingPrivacyWallpaper = true;
            // Called after the flag is set so the buttons can reflect the busy state. The finally
            // block calls it again after clearing the flag.
            RefreshPrivacyWallpaperButtons();

            string? tempPath = null;
            try
            {
                var picker = new Microsoft.Windows.Storage.Pickers.FileOpenPicker(window.AppWindow.Id);
                foreach (var extension in new[] { ".jpg", ".jpeg", ".png", ".bmp" })
                {
                    picker.FileTypeFilter.Add(extension);
                }

                var selectedFile = await picker.PickSingleFileAsync();
                // Streaming is checked again after each await, because a session may start while
                // the picker or file work is pending. Early returns still pass through finally.
                if (selectedFile is null || App.Engine.Coordinator.IsHostStreaming)
                    return;

                var wallpaper = await WindowsWallpaperHelper.ReadPrivacyWallpaperAsync(selectedFile.Path);
                // An unreadable image goes to the catch block, which logs the error and shows the
                // error dialog.
                if (wallpaper is null)
                    throw new InvalidDataException("Invalid privacy wallpaper image");

                if (App.Engine.Coordinator.IsHostStreaming)
                    return;

                const string fileName = "privacy-wallpaper.jpg";
                var destinationPath = Path.Combine(settings.DataDirectory, fileName);
                // The bytes go first to a GUID-named temp file in the same directory. The move
                // below then replaces the fixed destination, so it never holds a half-written
                // image.
                tempPath = Path.Combine(settings.DataDirectory, $"{Guid.NewGuid():N}.tmp");
                await File.WriteAllBytesAsync(tempPath, wallpaper);

                if (App.Engine.Coordinator.IsHostStreaming)
                    return;

                File.Move(tempPath, destinationPath, overwrite: true);
                // Clearing tempPath stops the finally block from deleting the file that was just
                // moved into place.
                tempPath = null;
                ServiceAutoStartHelper.SyncProfileFileToService(destinationPath, fileName);

                // The wallpaper flag is turned on only after the image is in place and synced to
                // the service.
                settings.Settings.HostUsePrivacyWallpaper = true;
                settings.SaveSettings();
            }
            catch (Exception ex)
            {
                App.Engine.Logging.Warn($"Could not set privacy screen wallpaper: {ex.Message}");

                if (XamlRoot is not null)
                {
                    var dialog = new ContentDialog
                    {
                        XamlRoot = XamlRoot,
                        RequestedTheme = ActualTheme,
                        Title = LocalizationService.GetString("Host_PrivacyWallpaper"),
                        Content = LocalizationService.GetString("Host_PrivacyWallpaperError"),
                        CloseButtonText = LocalizationService.GetString("Dialog_Ok"),
                    };

                    await dialog.ShowAsync();
                }
            }
            finally
            {
                // A temp file remains only if the write or move failed or a session started before
                // the move. Delete errors are swallowed so the flag below is always reset.
                if (tempPath is not null)
                {
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }

                _selectingPrivacyWallpaper = false;
                RefreshPrivacyWallpaperButtons();
            }
        }

        private async void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The _loading flag ignores selections made while the page fills in the combo.
            if (_loading) return;
            var item = LanguageCombo.SelectedItem as ComboBoxItem;
            var tag  = item?.Tag?.ToString();
            // The tag is null when nothing is selected or the item has no Tag.
            if (tag is null) return;
            // The comparison ignores case, so "en-US" and "en-us" count as the same language and
            // cause no save or restart.
            if (string.Equals(App.Engine.SettingsService.Settings.Language, tag, StringComparison.OrdinalIgnoreCase))
                return;

            App.Engine.SettingsService.Settings.Language = tag;
            App.Engine.SettingsService.SaveSettings();

            // A null CurrentApp is treated as None, which only closes the info bar.
            var action = App.CurrentApp?.RequestLanguageRestart(tag) ?? LanguageRestartAction.None;
            switch (action)
            {
                case LanguageRestartAction.None:
                    LangRestartBar.IsOpen = false;
                    break;

                case LanguageRestartAction.RestartingNow:
                    // The combo is disabled so no further language change can be made while the
                    // restart is under way.
                    LanguageCombo.IsEnabled = false;
                    LangRestartBar.Severity = InfoBarSeverity.Informational;
                    LangRestartBar.Message = LocalizationService.GetString("Settings_LangRestartNotice");
                    LangRestartBar.IsOpen = true;
                    break;

                // The language switch waits until the current session ends. Both the info bar and
                // a dialog say so.
                case LanguageRestartAction.DeferredUntilSessionEnds:
                    LangRestartBar.Severity = InfoBarSeverity.Informational;
                    LangRestartBar.Message = LocalizationService.GetString("Settings_LangRestartPendingMsg");
                    LangRestartBar.IsOpen = true;

                    if (XamlRoot is not null)
                    {
                        // Any failure to show the dialog is ignored, and the info bar still
                        // carries the message.
                        try
                        {
                            var dialog = new ContentDialog
                            {
                                XamlRoot = XamlRoot,
                                RequestedTheme = ActualTheme,
                                Title = LocalizationService.GetString("Settings_LangRestartPendingTitle"),
                                Content = new TextBlock
                                {
                                    Text = LocalizationService.GetString("Settings_LangRestartPendingMsg"),
                                    FontSize = 13,
                                    TextWrapping = TextWrapping.Wrap,
                                    MinWidth = 300,
                                    MaxWidth = 420,
                                },
                                CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
                                DefaultButton = ContentDialogButton.Close,
                            };
                            await dialog.ShowAsync();
                        }
                        catch { }
                    }
                    break;
            }
        }

        private async Task RefreshLocalLogSizeAsync()
        {
            // Returns early when either named element is null.
            if (LocalLogSizeText is null || RowLocalLogs is null)
                return;

            try
            {
                // The stats are read on the thread pool. Because the await captures the UI
                // context, the text assignments below run back on the UI thread.
                var (fileCount, totalSizeBytes) = await Task.Run(() => App.Engine.Logging.GetLogStorageStats());
                var sizeText = FormatByteSize(totalSizeBytes);
                LocalLogSizeText.Text = sizeText;
                // The description takes the file count and the same formatted size shown in
                // LocalLogSizeText.
                RowLocalLogs.Description = LocalizationService.Format(
                    "Set_LocalLogsDescFmt",
                    fileCount.ToString(),
                    sizeText);
            }
            catch { }
        }
    }
}
