/*
 * Shows a modal warning that lists the risks of the advanced options and returns true only when
 * the user presses the primary button after a three-second countdown. The primary button starts
 * disabled, and a one-second DispatcherTimer relabels it on each tick and enables it once the
 * count reaches zero. The timer is stopped when the dialog closes, when the countdown ends and in
 * a finally block.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.App.Helpers;
using Osmium.App.Services;

namespace Osmium.App.Views;

public sealed partial class SettingsPage : Page
{
    private async Task<bool> ConfirmHighRiskAsync()
    {
        // Without a XamlRoot the dialog cannot be shown, so the change counts as declined.
        if (XamlRoot is null) return false;
        var panel = new StackPanel { Spacing = 10, MinWidth = 360, MaxWidth = 460 };
        panel.Children.Add(new InfoBar { Severity = InfoBarSeverity.Warning, IsOpen = true, IsClosable = false, Message = LocalizationService.GetString("Adv_WarnIntro") });
        foreach (var key in new[] { "Adv_WarnRiskP2p", "Adv_WarnRiskRelay", "Adv_WarnRiskRender", "Adv_WarnRecoveryHint" })
        {
            panel.Children.Add(new TextBlock { Text = "• " + LocalizationService.GetString(key), FontSize = 13, TextWrapping = TextWrapping.Wrap, Opacity = 0.9 });
        }
        // The anonymous object is immutable, so each tick replaces it; the closure and the final
        // check both read the current instance.
        var state = new { remainingSeconds = 3 };
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Adv_WarnDialogTitle"),
            Content = panel,
            PrimaryButtonText = LocalizationService.Format("Adv_WarnConfirmCountdownFmt", state.remainingSeconds),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false
        };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            // Math.Max keeps the count at zero or above. From 3 the ticks give 2, 1, 0.
            state = new { remainingSeconds = Math.Max(0, state.remainingSeconds - 1) };
            dlg.PrimaryButtonText = LocalizationService.Format("Adv_WarnConfirmCountdownFmt", state.remainingSeconds);
            if (state.remainingSeconds == 0)
            {
                dlg.IsPrimaryButtonEnabled = true;
                timer.Stop();
            }
        };
        dlg.Closing += (_, _) => timer.Stop();
        timer.Start();
        try
        {
            // The primary result counts only after the countdown is over; any exception from
            // ShowAsync counts as declined.
            return await dlg.ShowAsync() == ContentDialogResult.Primary && state.remainingSeconds <= 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            timer.Stop();
        }
    }
}
