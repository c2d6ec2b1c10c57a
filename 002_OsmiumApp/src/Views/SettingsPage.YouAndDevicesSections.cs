/*
 * Handles wake, restart and shutdown of a remote account device through RemotePowerDialogHelper.
 * PowerContext holds the device and links to the sidebar context, which leads back to the row and
 * page. Each handler does nothing while the host is streaming or when the page has no XamlRoot.
 * Otherwise it disables its buttons, awaits the helper, and re-renders the device panel in a
 * finally block instead of turning the buttons back on.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Osmium.App.Helpers;
using Osmium.App.Services;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
    /// <summary>
    /// Shared by the wake and restart/shutdown contexts of one row, so they act on the same device.
    /// </summary>
    private sealed class PowerContext
    {
        public AccountDeviceDto capturedPowerDev;

        public SidebarToggleContext sidebarContext;
    }

    private sealed class WakeButtonContext
    {
        public Button wakeBtn;

        public PowerContext powerContext;

        internal async void OnWakeClick(object sender, RoutedEventArgs e)
        {
            // The page is reached through the chain of power, sidebar and row contexts; no context
            // stores it directly.
            SettingsPage page = this.powerContext.sidebarContext.rowContext.page;
            if (App.Engine.Coordinator.IsHostStreaming || page.XamlRoot == null)
            {
                return;
            }
            this.wakeBtn.IsEnabled = false;
            try
            {
                // Wake passes false as the final argument, while restart and shutdown pass true.
                await RemotePowerDialogHelper.ExecuteAsync(page.XamlRoot, page.ActualTheme, this.powerContext.capturedPowerDev, "wake", false);
            }
            finally
            {
                // The finally block re-renders the panel even if the helper throws.
                page.RenderDeviceManagementPanel();
            }
        }
    }

    private sealed class RestartShutdownContext
    {
        public Button restartBtn;

        public Button shutdownBtn;

        public PowerContext powerContext;

        internal async void OnRestartClick(object sender, RoutedEventArgs e)
        {
            SettingsPage page = this.powerContext.sidebarContext.rowContext.page;
            if (App.Engine.Coordinator.IsHostStreaming || page.XamlRoot == null)
            {
                return;
            }
            // Both buttons are disabled, so a restart and a shutdown cannot be started on the
            // device at the same time.
            this.restartBtn.IsEnabled = false;
            this.shutdownBtn.IsEnabled = false;
            try
            {
                await RemotePowerDialogHelper.ExecuteAsync(page.XamlRoot, page.ActualTheme, this.powerContext.capturedPowerDev, "restart", true);
            }
            finally
            {
                page.RenderDeviceManagementPanel();
            }
        }

        internal async void OnShutdownClick(object sender, RoutedEventArgs e)
        {
            SettingsPage page = this.powerContext.sidebarContext.rowContext.page;
            if (App.Engine.Coordinator.IsHostStreaming || page.XamlRoot == null)
            {
                return;
            }
            // The same pairing as restart: one pending power action disables both buttons.
            this.restartBtn.IsEnabled = false;
            this.shutdownBtn.IsEnabled = false;
            try
            {
                await RemotePowerDialogHelper.ExecuteAsync(page.XamlRoot, page.ActualTheme, this.powerContext.capturedPowerDev, "shutdown", true);
            }
            finally
            {
                // The panel is rebuilt whether the shutdown succeeds, is cancelled or fails.
                page.RenderDeviceManagementPanel();
            }
        }
    }
}
