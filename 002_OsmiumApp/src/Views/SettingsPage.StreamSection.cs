using Windows.Devices.Display;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Windows.System;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
    /// <summary>
    /// Same case-insensitive id match as the sign-in section, kept as a separate closure class for
    /// the stream section.
    /// </summary>
    private sealed class StreamGpuMatch
    {
        public string selectedId;

        internal bool Matches(OsmiumGpuInfo g)
        {
            return string.Equals(g.Id, this.selectedId, StringComparison.OrdinalIgnoreCase);
        }
    }

#if OSMIUM_SETTINGS_REPEAT
    // Kept out of the build: repeats the countdown built into ConfirmHighRiskAsync
    // (SettingsPage.HighRiskConfirmDialog); nothing creates it.
    /// <summary>
    /// Keeps a warning dialog's confirm button locked until remainingSeconds ticks down to zero,
    /// relabelling it on each tick.
    /// </summary>
    private sealed class WarnConfirmCountdown
    {
        public int remainingSeconds;

        public DispatcherTimer timer;

        public ContentDialog dlg;

        internal void OnTick(object sender, object e)
        {
            // A start value of 1 unlocks on the first tick; the timer is stopped once zero is
            // reached so later ticks cannot relabel the enabled button.
            this.remainingSeconds--;
            if (this.remainingSeconds <= 0)
            {
                this.timer.Stop();
                this.dlg.PrimaryButtonText = LocalizationService.GetString("Adv_WarnConfirmReady");
                this.dlg.IsPrimaryButtonEnabled = true;
                this.dlg.DefaultButton = ContentDialogButton.Primary;
                return;
            }
            this.dlg.PrimaryButtonText = LocalizationService.Format("Adv_WarnConfirmCountdownFmt", this.remainingSeconds);
        }

        /// <summary>
        /// Stops the timer when the dialog closes early, so ticks never touch a dialog that has
        /// been dismissed.
        /// </summary>
        internal void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            this.timer.Stop();
        }
    }
#endif

    /// <summary>Re-selects the client resolution from settings after a custom size is saved.</summary>
    private void UpdateResolutionSelection()
    {
        var prev = _loading;
        _loading = true;
        PopulateResolutionCombo(App.Engine.SettingsService.Settings.TargetWidth, App.Engine.SettingsService.Settings.TargetHeight);
        _loading = prev;
    }

    /// <summary>Re-selects the client frame rate from settings after a custom rate is saved.</summary>
    private void UpdateFpsSelection()
    {
        var prev = _loading;
        _loading = true;
        PopulateFpsCombo(App.Engine.SettingsService.Settings.Fps);
        _loading = prev;
    }
}
