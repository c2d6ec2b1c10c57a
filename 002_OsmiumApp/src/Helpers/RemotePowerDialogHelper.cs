/*
 * Shows an optional confirmation, asks the engine to wake, restart or shut down an account device,
 * and reports the result in a second dialog. Non-computer devices are skipped silently, and a
 * blank device name falls back to the formatted ID. Failures reported by the engine and exceptions
 * thrown during the request both end in a dialog with the same error title.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.App.Helpers;

/// <summary>
/// Shared prompt + dispatch for remote wake / restart / shutdown of an account device.
/// </summary>
public static class RemotePowerDialogHelper
{
    public static async Task ExecuteAsync(
        XamlRoot xamlRoot,
        ElementTheme theme,
        AccountDeviceDto dev,
        string action,
        bool requireConfirm)
    {
        if (dev.IsComputerDevice is false)
        {
            return;
        }

        var displayName = string.IsNullOrWhiteSpace(dev.DeviceName) ? dev.FormattedDeviceId : dev.DeviceName;

        if (requireConfirm)
        {
            // Only "restart" selects the restart resources; every other action string, "wake"
            // included, gets the shutdown ones.
            var titleKey = action == "restart" ? "Power_ConfirmRestartTitle" : "Power_ConfirmShutdownTitle";
            var bodyKey = action == "restart" ? "Power_ConfirmRestartBodyFmt" : "Power_ConfirmShutdownBodyFmt";
            var confirmLabelKey = action == "restart" ? "Power_ActionRestart" : "Power_ActionShutdown";

            var confirm = new ContentDialog
            {
                XamlRoot = xamlRoot,
                RequestedTheme = theme,
                Title = LocalizationService.GetString(titleKey),
                Content = new TextBlock
                {
                    Text = LocalizationService.Format(bodyKey, displayName),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 400
                },
                PrimaryButtonText = LocalizationService.GetString(confirmLabelKey),
                CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                DefaultButton = ContentDialogButton.Close
            };

            // Close is the default button, so pressing Enter cancels; any result but the primary
            // button returns without sending a request.
            var confirmResult = await confirm.ShowAsync();
            if (confirmResult != ContentDialogResult.Primary)
            {
                return;
            }
        }

        try
        {
            var outcome = await App.Engine.RequestRemotePowerAsync(dev, action);
            if (outcome.Ok is false)
            {
                await ShowDialogAsync(
                    xamlRoot,
                    theme,
                    LocalizationService.GetString("Conn_ErrorTitle"),
                    outcome.ErrorMessage);
                return;
            }

            string message;
            // Wake reports one of three cases, checked in order: already online, then sent with
            // relays when RelayedCount is positive, else LAN only.
            if (action == "wake")
            {
                if (outcome.AlreadyOnline)
                {
                    message = LocalizationService.Format("Power_WakeAlreadyOnlineFmt", displayName);
                }
                else if (outcome.RelayedCount > 0)
                {
                    message = LocalizationService.Format("Power_WakeSentWithRelayFmt", displayName, outcome.RelayedCount);
                }
                else
                {
                    message = LocalizationService.Format("Power_WakeSentLanOnlyFmt", displayName);
                }
            }
            else if (action == "restart")
            {
                // The shown delay is clamped to at least one second, so a DelaySeconds of 0 or
                // below appears as 1.
                message = LocalizationService.Format(
                    "Power_RestartSentFmt",
                    displayName,
                    Math.Max(1, outcome.DelaySeconds));
            }
            else
            {
                // Any action other than "wake" and "restart" is reported as a shutdown.
                message = LocalizationService.Format(
                    "Power_ShutdownSentFmt",
                    displayName,
                    Math.Max(1, outcome.DelaySeconds));
            }

            await ShowDialogAsync(
                xamlRoot,
                theme,
                LocalizationService.GetString("Power_DockLabel"),
                message);
        }
        catch (Exception ex)
        {
            // Exceptions from the request or the result dialog are shown with the exception's
            // message.
            await ShowDialogAsync(
                xamlRoot,
                theme,
                LocalizationService.GetString("Conn_ErrorTitle"),
                ex.Message);
        }
    }

    /// <summary>
    /// Message-only dialog with a single close button; awaiting it holds ExecuteAsync until the
    /// user dismisses it.
    /// </summary>
    private static async Task ShowDialogAsync(XamlRoot xamlRoot, ElementTheme theme, string title, string message)
    {
        var dlg = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = theme,
            Title = title,
            Content = new TextBlock
            {
                Text = message,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MinWidth = 300,
                MaxWidth = 420
            },
            CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
            DefaultButton = ContentDialogButton.Close
        };
        await dlg.ShowAsync();
    }
}
