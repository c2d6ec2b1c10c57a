/*
 * Holds the per-row closure state for the device management panel. DeviceRowContext renames or
 * signs out an account device. SidebarToggleContext shows or hides that device in the sidebar by
 * editing HiddenSidebarDeviceIds. After a rename or sign-out succeeds, the main window's peer nav
 * items are synced, the result is posted to DevicesStatusBar, and the panel is re-rendered. Rename
 * and sign-out do nothing while the host is streaming.
 */
using System.Collections.Generic;
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Windows.System;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
    /// <summary>
    /// One instance per device row; page supplies XamlRoot, theme, the status bar and the re-render
    /// call.
    /// </summary>
    private sealed class DeviceRowContext
    {
        public AccountDeviceDto capturedDevForRename;

        /// <summary>
        /// When true, the sign-out dialog uses the wording for signing out this machine.
        /// </summary>
        public bool capturedIsSelf;

        public string capturedLabel;

        public Button signOutBtn;

        /// <summary>
        /// targetId goes to RemoveDeviceAsync, while capturedNormForSignOut is the key stored in
        /// HiddenSidebarDeviceIds.
        /// </summary>
        public string targetId;

        public string capturedNormForSignOut;

        public SettingsPage page;

        internal async void OnRenameClick(object sender, RoutedEventArgs e)
        {
            // A null XamlRoot means the page is not in a window, so the rename dialog cannot be
            // shown.
            if (App.Engine.Coordinator.IsHostStreaming || this.page.XamlRoot == null)
            {
                return;
            }
            // ok reports that the rename was applied; cleared selects the message for a removed
            // custom name.
            var (ok, cleared) = await DeviceRenameDialogHelper.ShowAsync(this.page.XamlRoot, this.page.ActualTheme, this.capturedDevForRename);
            if (ok)
            {
                // The nav items are synced so the sidebar shows the new name, and the panel is
                // rebuilt to show it here.
                App.MainWindowInstance?.SyncSameAccountPeerNavItems();
                this.page.DevicesStatusBar.Severity = InfoBarSeverity.Success;
                this.page.DevicesStatusBar.Message = LocalizationService.GetString(cleared ? "Set_DeviceRenameCleared" : "Set_DeviceRenameSuccess");
                this.page.DevicesStatusBar.IsOpen = true;
                this.page.RenderDeviceManagementPanel();
            }
        }

        internal async void OnSignOutClick(object sender, RoutedEventArgs e)
        {
            if (App.Engine.Coordinator.IsHostStreaming)
            {
                return;
            }
            // Without a XamlRoot no dialog can be shown, so the confirmation step is skipped and
            // the removal goes straight ahead.
            if (this.page.XamlRoot != null)
            {
                string text = LocalizationService.Format(this.capturedIsSelf ? "Set_DeviceSignOutSelfBodyFmt" : "Set_DeviceSignOutBodyFmt", this.capturedLabel);
                // DefaultButton Close makes Enter cancel, so signing out needs an explicit click
                // on the primary button.
                ContentDialog contentDialog = new ContentDialog
                {
                    XamlRoot = this.page.XamlRoot,
                    RequestedTheme = this.page.ActualTheme,
                    Title = LocalizationService.GetString("Set_DeviceSignOutTitle"),
                    Content = new TextBlock
                    {
                        Text = text,
                        FontSize = 13.0,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 380.0
                    },
                    PrimaryButtonText = LocalizationService.GetString("Set_DeviceSignOutBtn"),
                    CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                    DefaultButton = ContentDialogButton.Close
                };
                // Cancel, Escape or any other dismissal gives a result other than Primary and
                // stops the sign-out here.
                if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    return;
                }
            }
            // The button stays disabled while the request is in flight, which blocks a duplicate
            // removal.
            this.signOutBtn.IsEnabled = false;
            AccountApiResult<AccountDevicesListData> result = await App.Engine.AccountService.RemoveDeviceAsync(this.targetId);
            if (result.Ok)
            {
                OsmiumSettings settings = App.Engine.SettingsService.Settings;
                // Remove returns true only if the id was present, so settings are saved only when
                // the hidden list actually changed.
                if (settings.HiddenSidebarDeviceIds != null && settings.HiddenSidebarDeviceIds.Remove(this.capturedNormForSignOut))
                {
                    App.Engine.SettingsService.SaveSettings();
                }
                App.MainWindowInstance?.SyncSameAccountPeerNavItems();
                this.page.DevicesStatusBar.Severity = InfoBarSeverity.Success;
                this.page.DevicesStatusBar.Message = LocalizationService.GetString("Set_DeviceSignOutSuccess");
                this.page.DevicesStatusBar.IsOpen = true;
                this.page.RenderDeviceManagementPanel();
            }
            else
            {
                this.page.DevicesStatusBar.Severity = InfoBarSeverity.Error;
                // The error code and HTTP status are turned into a readable message; no retry
                // delay is passed.
                this.page.DevicesStatusBar.Message = App.Engine.AccountService.FormatFriendlyError(result.Code, result.HttpStatusCode, default(TimeSpan?));
                this.page.DevicesStatusBar.IsOpen = true;
                // The button is re-enabled only if hosting has not started while the request ran.
                this.signOutBtn.IsEnabled = !App.Engine.Coordinator.IsHostStreaming;
            }
        }
    }

    /// <summary>
    /// Built per row and linked to its DeviceRowContext, so power actions can reach the page
    /// through the chain.
    /// </summary>
    private sealed class SidebarToggleContext
    {
        public ToggleSwitch sidebarSwitch;

        public string capturedNormId;

        public DeviceRowContext rowContext;

        internal void OnSidebarToggled(object sender, RoutedEventArgs e)
        {
            OsmiumSettings settings = App.Engine.SettingsService.Settings;
            // The set is created on first use with ordinal, case-sensitive comparison.
            settings.HiddenSidebarDeviceIds ??= new HashSet<string>(StringComparer.Ordinal);
            // On means the device is shown, so its id leaves the hidden set; Off adds it. A
            // repeated Add or Remove leaves the set unchanged.
            if (this.sidebarSwitch.IsOn)
            {
                settings.HiddenSidebarDeviceIds.Remove(this.capturedNormId);
            }
            else
            {
                settings.HiddenSidebarDeviceIds.Add(this.capturedNormId);
            }
            // Settings are saved and the sidebar is synced on every toggle, even when the set did
            // not change.
            App.Engine.SettingsService.SaveSettings();
            App.MainWindowInstance?.SyncSameAccountPeerNavItems();
        }
    }
}
