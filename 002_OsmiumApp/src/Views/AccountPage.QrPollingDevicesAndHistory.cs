/*
 * Runs the account page's QR sign-in polling loop and renders its devices, login history and
 * remote history lists. PollQrLoopAsync asks the account service for the QR session state on a
 * timer and moves the overlay through pending, scanned and awaiting-confirm into a final state
 * through ApplyQrOverlayState; on confirmation it applies the login session and refreshes account
 * data. The loop shares _inQrLoginFlow, _qrExpiresAtUtc and _qrVisualState with the rest of the
 * page and rechecks them after every await. RenderDevicesList builds one card per device with
 * power, rename and remove buttons, and the power handlers rebuild the list from the service's
 * cached SameAccountDevices when their dialog finishes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Osmium.App.Controls;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Osmium.App.Views;

public sealed partial class AccountPage
{
    /// <summary>
    /// Leaves the loop when the token is cancelled, the flow flag is cleared, the local deadline
    /// passes, or the server reports a final state; only scanned, awaiting_confirm, pending and
    /// tolerated network errors keep it polling.
    /// </summary>
    private async Task PollQrLoopAsync(QrLoginCreateData session, CancellationToken ct)
    {
        // The server's interval is kept within one to four seconds: 500 becomes 1000, 10000
        // becomes 4000, and 2500 is used as given.
        var delayMs = Math.Clamp(session.PollIntervalMs, 1000, 4000);
        var consecutiveNetworkErrors = 0;
        while (!ct.IsCancellationRequested && _inQrLoginFlow)
        {
            // Task.Delay with a token throws when cancelled mid-wait, so cancellation during the
            // wait reaches the caller as an exception rather than through the return on the next
            // line.
            await Task.Delay(delayMs, ct);
            // The page state can change while awaiting, so the flow is checked again before doing
            // anything visible.
            if (ct.IsCancellationRequested || !_inQrLoginFlow) return;
            if (DateTimeOffset.UtcNow >= _qrExpiresAtUtc)
            {
                ApplyQrOverlayState("expired");
                return;
            }

            // The request is not given the token, so it runs to completion and the check on the
            // next line discards its result if the flow ended meanwhile.
            var poll = await App.Engine.AccountService.PollQrLoginStatusAsync(session.PollUrl, session.PollSecret);
            if (ct.IsCancellationRequested || !_inQrLoginFlow) return;

            // Network failures are tolerated up to five in a row; the sixth consecutive one ends
            // the flow as expired with a warning, which at the clamped delays is roughly six to
            // twenty-four seconds of waiting.
            if (poll.Code == OsmiumErrorCode.NetworkError)
            {
                consecutiveNetworkErrors++;
                if (consecutiveNetworkErrors >= 6)
                {
                    ApplyQrOverlayState("expired");
                    ShowStatus(InfoBarSeverity.Warning, App.Engine.AccountService.FormatFriendlyError(poll.Code, poll.HttpStatusCode));
                    return;
                }
                continue;
            }
            // Any response that is not a network error resets the counter, so only an unbroken run
            // of failures ends the flow.
            consecutiveNetworkErrors = 0;

            // Any other failure or empty payload is final: a QrCancelled code shows the cancelled
            // overlay and everything else shows expired.
            if (!poll.Ok || poll.Data is null)
            {
                if (poll.Code == OsmiumErrorCode.QrCancelled) ApplyQrOverlayState("cancelled");
                else ApplyQrOverlayState("expired");
                return;
            }

            var data = poll.Data;
            // ExpiresIn is in seconds and slides the local deadline, so 120 sets it two minutes
            // from now; zero or a negative value leaves the current deadline.
            if (data.ExpiresIn > 0) _qrExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(data.ExpiresIn);
            switch (data.State)
            {
                case "pending":
                    // Repeated pending responses skip the UI work; this path hides the overlay
                    // directly instead of calling ApplyQrOverlayState, so the countdown timer is
                    // not stopped here.
                    if (_qrVisualState == "pending") break;
                    _qrVisualState = "pending";
                    QrOverlayBorder.Visibility = Visibility.Collapsed;
                    QrStatusText.Text = LocalizationService.GetString("Acc_QrWaitingScan");
                    break;
                case "scanned":
                    // Scanned and awaiting_confirm update the overlay but break out of the switch,
                    // so polling continues until a final state.
                    ApplyQrOverlayState("scanned", data.Username, data.AvatarData);
                    break;
                case "awaiting_confirm":
                    ApplyQrOverlayState("awaiting_confirm", data.Username, data.AvatarData);
                    break;
                case "confirmed":
                    if (data.Session is not null)
                    {
                        // The visual state and flow flag are set before the session is stopped and
                        // the login applied, so later flow checks see the QR flow as finished.
                        _qrVisualState = "confirmed";
                        _inQrLoginFlow = false;
                        StopQrLoginSession(false);
                        App.Engine.AccountService.ApplyLoginSession(data.Session.Email, data.Session);
                        ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgLoginSuccess"));
                        RefreshViewState();
                        // The refresh is started without awaiting, so the loop returns at once
                        // while account data loads.
                        _ = RefreshAllAccountDataAsync();
                        return;
                    }
                    // A confirmed state without session data cannot sign in and is shown as
                    // expired.
                    ApplyQrOverlayState("expired");
                    return;
                case "cancelled":
                    ApplyQrOverlayState("cancelled");
                    return;
                // Any unrecognised state string is treated as expired and ends polling.
                default:
                    ApplyQrOverlayState("expired");
                    return;
            }
        }
    }

    /// <summary>
    /// Has two branches: scanned and awaiting_confirm show the scanning user and hide the refresh
    /// button while leaving the countdown running; every other state stops the countdown, hides the
    /// user details and offers refresh, with cancelled text only for "cancelled" and expired text
    /// for all else.
    /// </summary>
    private void ApplyQrOverlayState(string state, string? username = null, string? avatarData = null)
    {
        _qrVisualState = state;
        QrOverlayBorder.Visibility = Visibility.Visible;
        if (state == "scanned" || state == "awaiting_confirm")
        {
            var t = LocalizationService.GetString(state == "awaiting_confirm" ? "Acc_QrAwaitingConfirm" : "Acc_QrScanned");
            QrStatusText.Text = t;
            QrOverlayStatusText.Text = t;
            QrScannedAvatarHost.Visibility = Visibility.Visible;
            BtnQrOverlayRefresh.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrWhiteSpace(username))
            {
                QrScannedUserText.Text = username;
                QrScannedUserText.Visibility = Visibility.Visible;
            }
            else QrScannedUserText.Visibility = Visibility.Collapsed;
            // Avatar loading is started without awaiting so the overlay text updates immediately;
            // a null avatarData is passed through as is.
            _ = ApplyQrScannedAvatarAsync(avatarData);
            return;
        }

        // The null-conditional call lets this run when no countdown timer exists.
        _qrCountdownTimer?.Stop();
        QrCountdownText.Visibility = Visibility.Collapsed;
        QrScannedAvatarHost.Visibility = Visibility.Collapsed;
        QrScannedUserText.Visibility = Visibility.Collapsed;
        BtnQrOverlayRefresh.Visibility = Visibility.Visible;
        var status = LocalizationService.GetString(state == "cancelled" ? "Acc_QrCancelled" : "Acc_QrExpired");
        QrStatusText.Text = status;
        QrOverlayStatusText.Text = status;
    }

    /// <summary>
    /// The busy flag stops overlapping refreshes, and finally clears it even when the refresh
    /// throws, in which case RefreshViewState is skipped.
    /// </summary>
    private async void BtnRefreshStatus_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy) return;
        SetBusy(true);
        try { await RefreshAllAccountDataAsync(); RefreshViewState(); }
        finally { SetBusy(false); }
    }

    private async void BtnRefreshDevices_Click(object sender, RoutedEventArgs e)
    {
        await LoadDevicesTabAsync();
    }

    /// <summary>
    /// A failed or empty response leaves the currently rendered device list untouched.
    /// </summary>
    private async Task LoadDevicesTabAsync()
    {
        var list = await App.Engine.AccountService.RefreshDevicesAsync();
        if (list.Ok && list.Data is not null)
        {
            RenderDevicesList(list.Data.Devices);
        }
    }

    /// <summary>
    /// Rebuilds the whole list on each call, and returns early while the panel is not yet
    /// available.
    /// </summary>
    private void RenderDevicesList(IReadOnlyList<AccountDeviceDto> devices)
    {
        if (DevicesListPanel is null) return;
        // The count is shown against a fixed figure of 1000.
        DevicesCountText.Text = $"{devices.Count} / 1000";
        DevicesListPanel.Children.Clear();

        // While the host is streaming, every action button is rendered disabled; each handler
        // checks again at click time because streaming can start after rendering.
        var hasControlRelation = App.Engine.Coordinator.IsHostStreaming;
        var profileComplete = App.Engine.AccountService.IsProfileComplete;
        // Ids are normalized on both sides before the ordinal compare, so the local device is
        // recognised and never gets power buttons.
        var selfNorm = DeviceIdentity.NormalizeDeviceId(App.Engine.SettingsService.Identity.DeviceId);
        // The as cast yields null if the resource is missing or not a Brush, which leaves the
        // shutdown button's foreground unset.
        var criticalBrush = Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCriticalBrush"] as Brush;

        foreach (var dev in devices)
        {
            var isSelf = string.Equals(
                DeviceIdentity.NormalizeDeviceId(dev.DeviceId),
                selfNorm,
                StringComparison.Ordinal);

            // Being controlled takes precedence over online or offline in the status text.
            var statusText = dev.IsBeingControlled
                ? LocalizationService.GetString("Status_Streaming")
                : LocalizationService.GetString(dev.IsOnline ? "Status_Online" : "Status_Offline");
            var ipText = string.IsNullOrWhiteSpace(dev.LastIp) ? "-" : dev.LastIp;

            var row = new SettingsRowCard
            {
                Title = $"{dev.DeviceName} - {dev.FormattedDeviceId}",
                Description = $"{statusText} - {dev.OsVersion} - {ipText}",
                Glyph = "\uF35A"
            };

            var actionStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Power actions appear only for other computer devices that allow remote power: an
            // offline device gets wake, an online one gets restart and shutdown.
            if (!isSelf && dev.IsComputerDevice && dev.AllowRemotePower)
            {
                var capturedPowerDev = dev;
                if (!dev.IsOnline)
                {
                    var hasMac = dev.WolMacs.Count > 0;
                    var wakeBtn = new Button
                    {
                        Content = LocalizationService.GetString("Power_ActionWake"),
                        CornerRadius = new CornerRadius(6),
                        IsEnabled = !hasControlRelation && profileComplete && hasMac
                    };
                    // Tooltips explain the first blocking reason, an incomplete profile before a
                    // missing MAC; a button disabled only by streaming gets no tooltip.
                    if (!profileComplete)
                    {
                        ToolTipService.SetToolTip(wakeBtn, LocalizationService.GetString("Power_ProfileIncompleteHint"));
                    }
                    else if (!hasMac)
                    {
                        ToolTipService.SetToolTip(wakeBtn, LocalizationService.GetString("Power_TargetNoMacHint"));
                    }
                    wakeBtn.Click += async (_, _) =>
                    {
                        if (App.Engine.Coordinator.IsHostStreaming || XamlRoot is null) return;
                        // Disabling blocks repeat clicks; the finally re-render replaces this
                        // button with a fresh one, so it is never re-enabled directly.
                        wakeBtn.IsEnabled = false;
                        try
                        {
                            await RemotePowerDialogHelper.ExecuteAsync(XamlRoot, ActualTheme, capturedPowerDev, "wake", false);
                        }
                        finally
                        {
                            RenderDevicesList(App.Engine.AccountService.SameAccountDevices);
                        }
                    };
                    actionStack.Children.Add(wakeBtn);
                }
                else
                {
                    var restartBtn = new Button
                    {
                        Content = LocalizationService.GetString("Power_ActionRestart"),
                        CornerRadius = new CornerRadius(6),
                        IsEnabled = !hasControlRelation && profileComplete
                    };
                    var shutdownBtn = new Button
                    {
                        Content = LocalizationService.GetString("Power_ActionShutdown"),
                        CornerRadius = new CornerRadius(6),
                        Foreground = criticalBrush,
                        IsEnabled = !hasControlRelation && profileComplete
                    };
                    if (!profileComplete)
                    {
                        var tip = LocalizationService.GetString("Power_ProfileIncompleteHint");
                        ToolTipService.SetToolTip(restartBtn, tip);
                        ToolTipService.SetToolTip(shutdownBtn, tip);
                    }
                    restartBtn.Click += async (_, _) =>
                    {
                        if (App.Engine.Coordinator.IsHostStreaming || XamlRoot is null) return;
                        // Both buttons are disabled because either action targets the same device.
                        restartBtn.IsEnabled = false;
                        shutdownBtn.IsEnabled = false;
                        try
                        {
                            await RemotePowerDialogHelper.ExecuteAsync(XamlRoot, ActualTheme, capturedPowerDev, "restart", true);
                        }
                        finally
                        {
                            RenderDevicesList(App.Engine.AccountService.SameAccountDevices);
                        }
                    };
                    shutdownBtn.Click += async (_, _) =>
                    {
                        if (App.Engine.Coordinator.IsHostStreaming || XamlRoot is null) return;
                        restartBtn.IsEnabled = false;
                        shutdownBtn.IsEnabled = false;
                        try
                        {
                            await RemotePowerDialogHelper.ExecuteAsync(XamlRoot, ActualTheme, capturedPowerDev, "shutdown", true);
                        }
                        finally
                        {
                            RenderDevicesList(App.Engine.AccountService.SameAccountDevices);
                        }
                    };
                    actionStack.Children.Add(restartBtn);
                    actionStack.Children.Add(shutdownBtn);
                }
            }

            var renameBtn = new Button
            {
                Content = LocalizationService.GetString("Set_DeviceRenameBtn"),
                CornerRadius = new CornerRadius(6),
                IsEnabled = !hasControlRelation
            };
            var capturedDev = dev;
            // A successful rename does not re-render this list; it resyncs the main window's peer
            // entries and reports whether the name was set or cleared.
            renameBtn.Click += async (_, _) =>
            {
                if (App.Engine.Coordinator.IsHostStreaming || XamlRoot is null) return;
                var (applied, cleared) = await DeviceRenameDialogHelper.ShowAsync(XamlRoot, ActualTheme, capturedDev);
                if (applied)
                {
                    App.MainWindowInstance?.SyncSameAccountPeerNavItems();
                    ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString(cleared ? "Set_DeviceRenameCleared" : "Set_DeviceRenameSuccess"));
                }
            };
            actionStack.Children.Add(renameBtn);

            var removeBtn = new Button
            {
                Content = LocalizationService.GetString("Acc_RemoveDeviceBtn"),
                CornerRadius = new CornerRadius(6),
                IsEnabled = !hasControlRelation
            };
            // The raw id goes to the service call, while the normalized id is what the hidden
            // sidebar set is searched with.
            var targetId = dev.DeviceId;
            var normTargetId = DeviceIdentity.NormalizeDeviceId(targetId);
            removeBtn.Click += async (_, _) =>
            {
                // No dialog is shown here, so unlike the other handlers this one does not need
                // XamlRoot.
                if (App.Engine.Coordinator.IsHostStreaming) return;
                removeBtn.IsEnabled = false;
                try
                {
                    var result = await App.Engine.AccountService.RemoveDeviceAsync(targetId);
                    if (result.Ok)
                    {
                        var settings = App.Engine.SettingsService.Settings;
                        // Settings are saved only when the id was actually present in the hidden
                        // set.
                        if (settings.HiddenSidebarDeviceIds is not null &&
                            settings.HiddenSidebarDeviceIds.Remove(normTargetId))
                        {
                            App.Engine.SettingsService.SaveSettings();
                        }
                        App.MainWindowInstance?.SyncSameAccountPeerNavItems();
                        ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Set_DeviceSignOutSuccess"));
                        // Only when the response carries no data is the list rebuilt here from the
                        // service's cached SameAccountDevices.
                        if (result.Data is null)
                        {
                            RenderDevicesList(App.Engine.AccountService.SameAccountDevices);
                            return;
                        }
                    }
                    else
                    {
                        ShowStatus(InfoBarSeverity.Error, App.Engine.AccountService.FormatFriendlyError(result.Code, result.HttpStatusCode));
                        // The button is re-enabled only if streaming has not started since the
                        // click.
                        removeBtn.IsEnabled = !App.Engine.Coordinator.IsHostStreaming;
                    }
                }
                catch (Exception ex)
                {
                    // Thrown exceptions are reported with their message and re-enable the button
                    // under the same streaming rule.
                    ShowStatus(InfoBarSeverity.Error, ex.Message);
                    removeBtn.IsEnabled = !App.Engine.Coordinator.IsHostStreaming;
                }
            };
            actionStack.Children.Add(removeBtn);

            row.ActionContent = actionStack;
            DevicesListPanel.Children.Add(row);
        }
    }

    private async void BtnRefreshHistory_Click(object sender, RoutedEventArgs e)
    {
        await LoadHistoryTabAsync();
    }

    /// <summary>
    /// The panel is cleared only after the request returns, so old rows stay visible while loading;
    /// a failed request has no data and is shown as the empty message.
    /// </summary>
    private async Task LoadHistoryTabAsync()
    {
        if (HistoryListPanel is null) return;
        var history = await App.Engine.AccountService.GetLoginHistoryAsync();
        HistoryListPanel.Children.Clear();
        var list = history.Data?.Records ?? new List<AccountLoginHistoryRecordDto>();
        if (list.Count == 0)
        {
            HistoryListPanel.Children.Add(new TextBlock
            {
                Text = LocalizationService.GetString("Acc_HistoryEmpty"),
                FontSize = 13,
                Margin = new Thickness(8, 8, 0, 0),
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
            return;
        }

        foreach (var row in list)
        {
            var nameText = App.Engine.AccountService.ResolveAccountDeviceName(row.DeviceId, row.DeviceName);
            var settingsRow = new SettingsRowCard { Title = $"{nameText} - {row.FormattedDeviceId}", ShowIcon = false };
            // Known event types add a suffix, localized except the two fixed provider names; any
            // other type adds nothing.
            var secondaryText = row.EventType switch
            {
                "qr_login" => $" - {LocalizationService.GetString("Acc_HistoryQrTag")}",
                "qr_login_external" => $" - {LocalizationService.GetString("Acc_HistoryQrExtTag")}",
                "oauth_google" => " - Google",
                "oauth_qq" => " - QQ",
                "oauth_wechat" => $" - {LocalizationService.GetString("Acc_OAuthWechatBtn")}",
                _ => string.Empty
            };

            // Time, IP and OS go in the card's action area as secondary text, with the event
            // suffix appended.
            settingsRow.ActionContent = new TextBlock
            {
                Text = $"{row.LocalTimeText} - {row.Ip} - {row.OsVersion}{secondaryText}",
                FontSize = 12,
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
                VerticalAlignment = VerticalAlignment.Center
            };

            HistoryListPanel.Children.Add(settingsRow);
        }
    }

    private async void BtnRefreshRemoteHistory_Click(object sender, RoutedEventArgs e)
    {
        await LoadRemoteHistoryTabAsync();
    }

    /// <summary>
    /// The fetched records are cached in _cachedRemoteHistory before rendering; a failed request
    /// yields an empty list, which replaces the cache and renders as empty.
    /// </summary>
    private async Task LoadRemoteHistoryTabAsync()
    {
        if (RemoteHistoryListPanel is null) return;
        var history = await App.Engine.AccountService.GetRemoteHistoryAsync();
        var list = history.Data?.Records ?? new List<AccountRemoteHistoryRecordDto>();
        _cachedRemoteHistory = list;
        RenderRemoteHistoryList(list);
    }
}
