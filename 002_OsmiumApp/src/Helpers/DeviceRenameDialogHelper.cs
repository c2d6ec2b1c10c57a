/*
 * Shows a modal dialog for giving an account device a custom name, or clearing it, and reports the
 * outcome once the dialog closes. The Save and Clear handlers each call the account service's
 * RenameDeviceAsync. On failure they cancel the close and show a friendly error in the dialog.
 * Both handlers write the captured updated and cleared flags, and ShowAsync returns them only
 * after the dialog has closed, so Cancel yields (false, false).
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Osmium.App.Services;
using Osmium.Core.Models;

namespace Osmium.App.Helpers;

public static class DeviceRenameDialogHelper
{
    /// <summary>
    /// Upper bound on typed characters; it is applied as the TextBox MaxLength before trimming, so
    /// the name actually sent may be shorter.
    /// </summary>
    public const int MaxCustomNameLength = 24;

    public static async Task<(bool Updated, bool Cleared)> ShowAsync(
        XamlRoot xamlRoot,
        ElementTheme theme,
        AccountDeviceDto device)
    {
        var acc = App.Engine.AccountService;
        bool updated = false;
        bool cleared = false;

        // An existing custom name is prefilled, so pressing Save with unchanged text sends the
        // same name again.
        var nameBox = new TextBox
        {
            Header = LocalizationService.GetString("Set_DeviceRenameHeader"),
            PlaceholderText = device.OriginalDeviceName,
            Text = device.CustomName ?? string.Empty,
            MaxLength = MaxCustomNameLength,
            CornerRadius = new CornerRadius(6),
        };

        var hintText = new TextBlock
        {
            Text = LocalizationService.Format("Set_DeviceRenameHintFmt", device.OriginalDeviceName),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        var errText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380,
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
            Visibility = Visibility.Collapsed,
        };

        var stack = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400 };
        stack.Children.Add(nameBox);
        stack.Children.Add(hintText);
        stack.Children.Add(errText);

        // An empty SecondaryButtonText hides the Clear button, so it only appears for devices that
        // already have a custom name.
        var dlg = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = theme,
            Title = LocalizationService.GetString("Set_DeviceRenameTitle"),
            Content = stack,
            PrimaryButtonText = LocalizationService.GetString("Acc_SaveBtn"),
            SecondaryButtonText = device.HasCustomName
                ? LocalizationService.GetString("Set_DeviceClearRenameBtn")
                : string.Empty,
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };

        dlg.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open while the rename awaits, so setting args.Cancel
            // after the await still stops the close; the finally completes it on every path,
            // including an exception.
            var deferral = args.GetDeferral();
            try
            {
                var nextName = nameBox.Text.Trim();
                var renameResult = await acc.RenameDeviceAsync(device.DeviceId, nextName);
                if (!renameResult.Ok)
                {
                    args.Cancel = true;
                    errText.Text = acc.FormatFriendlyError(
                        renameResult.Code,
                        renameResult.HttpStatusCode);
                    errText.Visibility = Visibility.Visible;
                    return;
                }

                updated = true;
                // Saving an empty or whitespace-only name counts as clearing: the text "  " trims
                // to "" and ShowAsync returns (true, true).
                cleared = string.IsNullOrEmpty(nextName);
            }
            finally
            {
                deferral.Complete();
            }
        };

        dlg.SecondaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                // Clear always sends an empty name, whatever is typed in the box.
                var clearResult = await acc.RenameDeviceAsync(device.DeviceId, string.Empty);
                if (!clearResult.Ok)
                {
                    args.Cancel = true;
                    errText.Text = acc.FormatFriendlyError(
                        clearResult.Code,
                        clearResult.HttpStatusCode);
                    errText.Visibility = Visibility.Visible;
                    return;
                }

                updated = true;
                cleared = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        await dlg.ShowAsync();
        return (updated, cleared);
    }
}
