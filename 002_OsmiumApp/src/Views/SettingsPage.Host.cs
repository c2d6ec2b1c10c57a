/*
 * Handles the host tab: restoring wake-on-LAN settings, turning the service's start at boot on or
 * off, and installing or uninstalling the system service and the virtual drivers. Each action does
 * nothing while the host is streaming. Risky actions first ask for confirmation when a XamlRoot is
 * present. The handler then disables the related controls, awaits the operation and refreshes the
 * row status in a finally block. The outcome is reported in a dialog or in the shared
 * LangRestartBar. Switches set from code are wrapped in the _loading flag so their Toggled
 * handlers ignore the change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Interop;

namespace Osmium.App.Views;

/// <summary>被控端 Tab 交互。</summary>
public sealed partial class SettingsPage : Page
{
    private async void RestoreWolBtn_Click(object sender, RoutedEventArgs e)
    {
        if (App.Engine.Coordinator.IsHostStreaming) return;
        // With no XamlRoot the confirmation is skipped and the restore runs directly.
        if (XamlRoot is not null)
        {
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Host_RestoreWolTitle"),
                Content = new TextBlock
                {
                    Text = LocalizationService.GetString("Host_RestoreWolConfirm"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420
                },
                PrimaryButtonText = LocalizationService.GetString("Host_RestoreWolBtn"),
                CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                DefaultButton = ContentDialogButton.Close
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary)
                return;
        }
        // These controls stay disabled for the whole elevated operation so that no second change
        // can start alongside it.
        ConfigureWolBtn.IsEnabled = false;
        RestoreWolBtn.IsEnabled = false;
        HostAllowRemotePowerSwitch.IsEnabled = false;
        var changed = false;
        try
        {
            changed = await ExecuteRestoreWolElevatedAsync(true);
            // Only a successful restore turns off remote power, both in the settings and on the
            // switch, and then saves the settings.
            if (changed)
            {
                App.Engine.SettingsService.Settings.HostAllowRemotePower = false;
                // The previous _loading value is restored rather than cleared, so an outer guard
                // that is already active stays active.
                var old = _loading;
                _loading = true;
                HostAllowRemotePowerSwitch.IsOn = false;
                _loading = old;
                App.Engine.SettingsService.SaveSettings();
            }
        }
        finally
        {
            // The controls come back only when the host is not streaming and no logged-in account
            // still has an incomplete profile. For example, a logged-in user with an incomplete
            // profile leaves both controls disabled.
            var canApply = !App.Engine.Coordinator.IsHostStreaming;
            var pendingCompletion = App.Engine.AccountService.IsLoggedIn && !App.Engine.AccountService.IsProfileComplete;
            HostAllowRemotePowerSwitch.IsEnabled = canApply && !pendingCompletion;
            ConfigureWolBtn.IsEnabled = canApply && !pendingCompletion;
            RefreshHostRemotePowerRowStatus();
            // This sits in finally, so the signaling status is synced even when the restore
            // throws.
            await App.Engine.SyncSignalingStatusAsync();
        }
        // The result dialog needs a XamlRoot; without one the outcome is shown only through the
        // refreshed row.
        if (XamlRoot is null) return;
        var resultDialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Host_RestoreWolTitle"),
            Content = new TextBlock
            {
                Text = LocalizationService.GetString(changed ? "Host_RestoreWolSuccess" : "Host_RestoreWolFailed"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420
            },
            CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
            DefaultButton = ContentDialogButton.Close
        };
        await resultDialog.ShowAsync();
    }
    private async void ServiceAutoStartSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        // _loading filters out changes made from code, including this method's own resets below,
        // so they do not trigger the operation again.
        if (_loading || App.Engine.Coordinator.IsHostStreaming)
            return;
        var shouldEnable = ServiceAutoStartSwitch.IsOn;
        // Only enabling asks for confirmation; turning the option off goes straight to the helper.
        if (shouldEnable && XamlRoot is not null)
        {
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Set_ServiceAutoStartConfirmTitle"),
                Content = new TextBlock
                {
                    Text = LocalizationService.GetString("Set_ServiceAutoStartConfirmBody"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420
                },
                PrimaryButtonText = LocalizationService.GetString("Set_ServiceAutoStartEnableBtn"),
                CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                DefaultButton = ContentDialogButton.Primary
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            {
                // Declining puts the switch back to off under the _loading guard and recalculates
                // the row's visibility.
                var old = _loading;
                _loading = true;
                ServiceAutoStartSwitch.IsOn = false;
                UpdateServiceAutoStartRowVisibility();
                _loading = old;
                return;
            }
        }
        // The switch is locked so that another toggle cannot start while the helper call runs.
        ServiceAutoStartSwitch.IsEnabled = false;
        bool ok;
        try
        {
            ok = shouldEnable
                ? await StartupHelper.EnableServiceAutoStartAsync(App.Engine.AccountService, App.Engine.SettingsService)
                : await StartupHelper.DisableServiceAutoStartAsync();
        }
        finally
        {
            var old = _loading;
            _loading = true;
            // The switch is set to the state StartupHelper reads back, not to the requested value,
            // so a failed change shows the real setting.
            ServiceAutoStartSwitch.IsOn = StartupHelper.IsServiceAutoStartEnabled();
            UpdateServiceAutoStartRowVisibility();
            _loading = old;
            ServiceAutoStartSwitch.IsEnabled = !App.Engine.Coordinator.IsHostStreaming;
        }
        // The failure dialog appears only when the helper reported failure and a XamlRoot is
        // present.
        if (!ok && XamlRoot is not null)
        {
            var fail = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Set_ServiceAutoStartFailedTitle"),
                Content = new TextBlock
                {
                    Text = LocalizationService.GetString("Set_ServiceAutoStartFailedBody"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420
                },
                CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
                DefaultButton = ContentDialogButton.Close
            };
            await fail.ShowAsync();
        }
    }
    private async void DriversUninstallBtn_Click(object sender, RoutedEventArgs e)
    {
        if (App.Engine.Coordinator.IsHostStreaming) return;
        if (XamlRoot is not null)
        {
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Host_DriversUninstallTitle"),
                Content = LocalizationService.GetString("Host_DriversUninstallConfirm"),
                PrimaryButtonText = LocalizationService.GetString("Dialog_Ok"),
                CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                DefaultButton = ContentDialogButton.Close
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary)
                return;
        }
        // Uninstall of the virtual drivers (displayDriver false) runs only after confirmation, or
        // directly when there is no XamlRoot.
        await ExecuteHostDriverOpAsync(false);
    }
    private async void HostSystemServiceUninstallBtn_Click(object sender, RoutedEventArgs e)
    {
        if (App.Engine.Coordinator.IsHostStreaming) return;
        if (XamlRoot is not null)
        {
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Host_SystemServiceUninstallTitle"),
                Content = LocalizationService.GetString("Host_SystemServiceUninstallConfirm"),
                PrimaryButtonText = LocalizationService.GetString("Dialog_Ok"),
                CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                DefaultButton = ContentDialogButton.Close
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary)
                return;
        }
        // Same confirm-then-run pattern as the driver uninstall, here for the system service.
        await ExecuteHostSystemServiceOpAsync(false);
    }

    /// <summary>
    /// Installs skip confirmation and only pass through the streaming guard inside the shared
    /// operation.
    /// </summary>
    private async void InstallSystemServiceBtn_Click(object sender, RoutedEventArgs e) => await ExecuteHostSystemServiceOpAsync(true);

    private async void InstallDriversBtn_Click(object sender, RoutedEventArgs e) => await ExecuteHostDriverOpAsync(true);

    /// <summary>Install and uninstall of the virtual display driver share this handler.</summary>
    private async void VddDriverBtn_Click(object sender, RoutedEventArgs e) =>
        await ExecuteHostDriverOpAsync(ReferenceEquals(sender, InstallVddDriverBtn), displayDriver: true);

    private void BtnRefreshRemotePowerStatus_Click(object sender, RoutedEventArgs e) => RefreshHostRemotePowerRowStatus();

    /// <summary>Installs or uninstalls the Windows system service through SystemServiceHelper (runas when needed).</summary>
    private async Task ExecuteHostSystemServiceOpAsync(bool install)
    {
        if (App.Engine.Coordinator.IsHostStreaming) return;
        // Both buttons stay disabled until the refresh in finally sets them again from the
        // service's state.
        InstallSystemServiceBtn.IsEnabled = false;
        UninstallSystemServiceBtn.IsEnabled = false;
        var ok = false;
        try
        {
            ok = install ? await SystemServiceHelper.InstallAsync() : await SystemServiceHelper.UninstallAsync();
        }
        finally
        {
            RefreshHostSystemServiceRowStatus();
        }
        // The result is shown only when the call returned; an exception propagates after the
        // refresh.
        ShowHostOpResult(ok);
    }

    /// <summary>
    /// Installs or uninstalls the virtual drivers, or with displayDriver the virtual display
    /// driver: the native call when elevated, otherwise this executable again through "runas"
    /// with the matching switch (Program.cs), whose exit code 0 is success.
    /// </summary>
    private async Task ExecuteHostDriverOpAsync(bool install, bool displayDriver = false)
    {
        if (App.Engine.Coordinator.IsHostStreaming) return;
        InstallDriversBtn.IsEnabled = UninstallDriversBtn.IsEnabled = false;
        InstallVddDriverBtn.IsEnabled = UninstallVddDriverBtn.IsEnabled = false;
        // The delegate is chosen from the two flags. For example, install with displayDriver picks
        // the display-driver install, and uninstall without it picks the virtual drivers
        // uninstall.
        Func<int> nativeOp = displayDriver
            ? (install ? NativeMethods.Osmium_InstallVirtualDisplayDriver : UninstallVirtualDisplayDriverNative)
            : (install ? NativeMethods.Osmium_InstallVirtualDrivers : NativeMethods.Osmium_UninstallVirtualDrivers);
        // The switch name follows the same flags. Install with displayDriver gives
        // "--install-vdd", and uninstall without it gives "--uninstall-drivers".
        var argument = (install ? "--install-" : "--uninstall-") + (displayDriver ? "vdd" : "drivers");
        bool ok;
        try
        {
            // RunServiceOpAsync receives both forms, the native call and the command-line switch,
            // and its bool decides the reported outcome.
            ok = await SystemServiceHelper.RunServiceOpAsync(nativeOp, argument);
        }
        finally
        {
            // The refresh in finally enables the four driver buttons again even when the operation
            // throws.
            RefreshHostDriverRowStatus();
        }
        ShowHostOpResult(ok);
    }

    private void ShowHostOpResult(bool ok)
    {
        // The InfoBar shared with the language-restart notice is reused here to show the success
        // or failure of host operations.
        LangRestartBar.Severity = ok ? InfoBarSeverity.Success : InfoBarSeverity.Error;
        LangRestartBar.Message = LocalizationService.GetString(ok ? "Host_OpSucceeded" : "Host_OpFailed");
        LangRestartBar.IsOpen = true;
    }

    private void RefreshHostSystemServiceRowStatus()
    {
        // With no row element the method returns before any button is touched.
        if (RowHostSystemService == null) return;
        var ready = SystemServiceHelper.IsServiceReady();
        var streaming = App.Engine.Coordinator.IsHostStreaming;
        RowHostSystemService.Description = LocalizationService.GetString(ready ? "Host_StatusReady" : "Host_StatusNotReady");
        InstallSystemServiceBtn.Content = LocalizationService.GetString("Host_InstallBtn");
        UninstallSystemServiceBtn.Content = LocalizationService.GetString("Host_UninstallBtn");
        InstallSystemServiceBtn.IsEnabled = !streaming;
        // Uninstall is offered only for a service that reports ready; install stays available
        // whenever the host is not streaming.
        UninstallSystemServiceBtn.IsEnabled = !streaming && ready;
    }

    /// <summary>
    /// The engine reports the virtual display driver's state; the other virtual drivers have no
    /// status call, so their row only offers both buttons.
    /// </summary>
    private void RefreshHostDriverRowStatus()
    {
        if (RowHostVddDriver == null) return;
        var streaming = App.Engine.Coordinator.IsHostStreaming;
        // The returned value means ready, and vddInstalled reports installation separately, so a
        // driver can be installed but not ready.
        var vddReady = App.Engine.Coordinator.IsVirtualDisplayDriverReady(out var vddInstalled, out _);
        RowHostVddDriver.Description = LocalizationService.GetString(
            vddReady ? "Host_StatusReady" : vddInstalled ? "Host_StatusInstalled" : "Host_StatusNotInstalled");
        InstallDriversBtn.Content = InstallVddDriverBtn.Content = LocalizationService.GetString("Host_InstallBtn");
        UninstallDriversBtn.Content = UninstallVddDriverBtn.Content = LocalizationService.GetString("Host_UninstallBtn");
        InstallDriversBtn.IsEnabled = UninstallDriversBtn.IsEnabled = InstallVddDriverBtn.IsEnabled = !streaming;
        // Uninstalling the display driver needs it to be installed; the other three buttons depend
        // only on streaming.
        UninstallVddDriverBtn.IsEnabled = !streaming && vddInstalled;
    }

    /// <summary>Starting the host service at boot is offered with launch on startup, or while it is on.</summary>
    private void UpdateServiceAutoStartRowVisibility()
    {
        // The row is visible when either switch is on. This keeps an enabled boot-start option
        // reachable after launch on startup is turned off.
        RowServiceAutoStart.Visibility = LaunchOnStartupSwitch.IsOn || ServiceAutoStartSwitch.IsOn
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
