#if WINDOWS_DESKTOP
using Windows.System;
using Windows.UI;
using Windows.Storage.Pickers;
using WinRT.Interop;
#endif

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Services;

using System;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

#if WINDOWS_DESKTOP
using System.Runtime.InteropServices;
#endif

using static Osmium.App.Services.ThemeService;

namespace Osmium.App.Views;

public sealed partial class AccountPage : Page
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public nint hwndOwner;
        public nint hInstance;
        public string? lpstrFilter;
        public string? lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public string? lpstrFile;
        public int nMaxFile;
        public string? lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir;
        public string? lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string? lpstrDefExt;
        public nint lCustData;
        public nint lpfnHook;
        public string? lpTemplateName;
        public nint pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }
    private async Task HandleOAuthLoginAsync(string provider)
    {
        if (!CanAttemptAuth || !IsOAuthProviderAvailable(provider) || XamlRoot is null)
            return;

        var acc = App.Engine.AccountService;
        SetBusy(true);
        StatusInfoBar.IsOpen = false;

        OAuthStartData? startData = null;
        try
        {
            var start = await acc.StartOAuthLoginAsync(provider);
            if (!start.Ok || start.Data == null || string.IsNullOrWhiteSpace(start.Data.AuthorizeUrl))
            {
                ShowStatus(InfoBarSeverity.Error, acc.FormatFriendlyError(start.Code, start.HttpStatusCode, start.RetryAfter));
                return;
            }

            startData = start.Data;
        }
        finally
        {
            SetBusy(false);
        }

        OpenUrlInSystemBrowser(startData!.AuthorizeUrl);

        var providerDisplayName = GetOAuthProviderDisplayName(provider);
        var waitingGlyph = new ProgressRing
        {
            Width = 28,
            Height = 28,
            IsActive = true,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var waitingDesc = new TextBlock
        {
            Text = LocalizationService.Format("Acc_OAuthWaitingDescFmt", providerDisplayName),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 360,
        };
        var browserTip = new TextBlock
        {
            Text = LocalizationService.GetString("Acc_OAuthBrowserTip"),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 360,
        };
        var panel = new StackPanel
        {
            Spacing = 12,
            MinWidth = 320,
            MaxWidth = 380,
            Padding = new Thickness(0, 6, 0, 4),
        };
        panel.Children.Add(waitingGlyph);
        panel.Children.Add(waitingDesc);
        panel.Children.Add(browserTip);

        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.Format("Acc_OAuthDialogTitleFmt", providerDisplayName),
            Content = panel,
            SecondaryButtonText = LocalizationService.GetString("Acc_OAuthReopenBrowserBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        var authUrl = startData.AuthorizeUrl;
        dlg.SecondaryButtonClick += (_, args) =>
        {
            args.Cancel = true;
            OpenUrlInSystemBrowser(authUrl);
        };

        StopOAuthLoginFlow();
        var cts = new CancellationTokenSource();
        _oauthCts = cts;
        var ct = cts.Token;

        AccountLoginSessionData? completedSession = null;
        string? pendingTwoFaToken = null;
        string? terminalError = null;
        var finishedByPoll = false;
        var activeSession = startData!;

        _ = Task.Run(async () =>
        {
            var deadline = DateTime.UtcNow.AddSeconds(820);
            const int pollIntervalMs = 1500;
            while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                await Task.Delay(pollIntervalMs, ct);
                if (ct.IsCancellationRequested)
                    break;

                var poll = await acc.PollOAuthStatusAsync(activeSession.PollUrl, activeSession.PollSecret);
                if (!poll.Ok || poll.Data == null)
                {
                    if (poll.HttpStatusCode >= 500)
                        continue;

                    terminalError = acc.FormatFriendlyError(poll.Code, poll.HttpStatusCode, poll.RetryAfter);
                    finishedByPoll = true;
                    break;
                }

                var status = (poll.Data.State ?? string.Empty).ToLowerInvariant();
                switch (status)
                {
                    case "pending":
                        continue;
                    case "completed":
                        // A completed sign-in carries the session; anything else is an unusable reply.
                        completedSession = poll.Data.Session;
                        if (completedSession is null)
                            terminalError = acc.FormatFriendlyError(OsmiumErrorCode.ParseError);
                        finishedByPoll = true;
                        break;
                    case "two_fa_required":
                        pendingTwoFaToken = poll.Data.TwoFaToken;
                        if (string.IsNullOrEmpty(pendingTwoFaToken))
                            terminalError = acc.FormatFriendlyError(OsmiumErrorCode.ParseError);
                        finishedByPoll = true;
                        break;
                    case "failed":
                        terminalError = acc.FormatFriendlyError(OsmiumErrorCode.OAuthFailed);
                        finishedByPoll = true;
                        break;
                    case "expired":
                        terminalError = acc.FormatFriendlyError(OsmiumErrorCode.OAuthExpired);
                        finishedByPoll = true;
                        break;
                }

                break;
            }

            // Hide must run on the UI thread, so it is queued through the page's dispatcher.
            if (finishedByPoll)
                DispatcherQueue.TryEnqueue(() => dlg.Hide());
        }, ct);

        ContentDialogResult dr;
        try
        {
            dr = await dlg.ShowAsync();
        }
        finally
        {
            StopOAuthLoginFlow();
        }

        if (!string.IsNullOrEmpty(pendingTwoFaToken))
        {
            await ShowTwoFaVerifyDialogAsync(string.Empty, pendingTwoFaToken);
        }
        else if (completedSession is not null)
        {
            acc.ApplyLoginSession(completedSession.Email, completedSession);
            _wizardStep = -1;

            if (!acc.IsProfileComplete)
            {
                ShowStatus(InfoBarSeverity.Warning,
                    LocalizationService.GetString(acc.HasEmail
                        ? "Acc_OAuthNeedPwdToast"
                        : "Acc_OAuthNeedEmailPwdToast"));
            }
            else
            {
                ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgLoginSuccess"));
            }

            RefreshViewState();
            _ = RefreshAllAccountDataAsync();
            _ = App.Engine.SyncSignalingStatusAsync();
        }
        else if (!string.IsNullOrEmpty(terminalError))
        {
            ShowStatus(InfoBarSeverity.Error, terminalError);
        }
        else if (!finishedByPoll)
        {
            _ = acc.CancelOAuthLoginAsync(activeSession.State, activeSession.PollSecret);
            ShowStatus(InfoBarSeverity.Informational, LocalizationService.GetString("Acc_OAuthCancelled"));
        }
    }

    private async Task HandleOAuthBindAsync(string provider)
    {
        if (XamlRoot is null)
            return;

        var acc = App.Engine.AccountService;
        SetBusy(true);
        StatusInfoBar.IsOpen = false;

        OAuthStartData? startData = null;
        try
        {
            var start = await acc.StartOAuthBindAsync(provider);
            if (!start.Ok || start.Data == null || string.IsNullOrWhiteSpace(start.Data.AuthorizeUrl))
            {
                ShowStatus(InfoBarSeverity.Error, acc.FormatFriendlyError(start.Code, start.HttpStatusCode, start.RetryAfter));
                return;
            }

            startData = start.Data;
        }
        finally
        {
            SetBusy(false);
        }

        OpenUrlInSystemBrowser(startData!.AuthorizeUrl);

        var providerDisplayName = GetOAuthProviderDisplayName(provider);
        var waitingGlyph = new ProgressRing
        {
            Width = 28,
            Height = 28,
            IsActive = true,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var waitingDesc = new TextBlock
        {
            Text = LocalizationService.Format("Acc_OAuthBindWaitingDescFmt", providerDisplayName),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 360,
        };
        var browserTip = new TextBlock
        {
            Text = LocalizationService.GetString("Acc_OAuthBindBrowserTip"),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 360,
        };
        var panel = new StackPanel
        {
            Spacing = 12,
            MinWidth = 320,
            MaxWidth = 380,
            Padding = new Thickness(0, 6, 0, 4),
        };
        panel.Children.Add(waitingGlyph);
        panel.Children.Add(waitingDesc);
        panel.Children.Add(browserTip);

        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.Format("Acc_OAuthBindDialogTitleFmt", providerDisplayName),
            Content = panel,
            SecondaryButtonText = LocalizationService.GetString("Acc_OAuthReopenBrowserBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        var authUrl = startData.AuthorizeUrl;
        dlg.SecondaryButtonClick += (_, args) =>
        {
            args.Cancel = true;
            OpenUrlInSystemBrowser(authUrl);
        };

        StopOAuthLoginFlow();
        var cts = new CancellationTokenSource();
        _oauthCts = cts;
        var ct = cts.Token;

        var bindSucceeded = false;
        string? terminalError = null;
        var finishedByPoll = false;
        var activeSession = startData!;

        _ = Task.Run(async () =>
        {
            var deadline = DateTime.UtcNow.AddSeconds(820);
            const int pollIntervalMs = 1500;
            while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                await Task.Delay(pollIntervalMs, ct);
                if (ct.IsCancellationRequested)
                    break;

                var poll = await acc.PollOAuthStatusAsync(activeSession.PollUrl, activeSession.PollSecret);
                if (!poll.Ok || poll.Data == null)
                {
                    if (poll.HttpStatusCode >= 500)
                        continue;

                    terminalError = acc.FormatFriendlyError(poll.Code, poll.HttpStatusCode, poll.RetryAfter);
                    finishedByPoll = true;
                    break;
                }

                var status = (poll.Data.State ?? string.Empty).ToLowerInvariant();
                switch (status)
                {
                    case "pending":
                        continue;
                    case "completed":
                        if (!poll.Data.Bound)
                            terminalError = acc.FormatFriendlyError(OsmiumErrorCode.ParseError);
                        else
                            bindSucceeded = true;

                        finishedByPoll = true;
                        break;
                    case "failed":
                        terminalError = acc.FormatFriendlyError(OsmiumErrorCode.OAuthFailed);
                        finishedByPoll = true;
                        break;
                    case "expired":
                        terminalError = acc.FormatFriendlyError(OsmiumErrorCode.OAuthExpired);
                        finishedByPoll = true;
                        break;
                }

                break;
            }

            if (finishedByPoll)
                DispatcherQueue.TryEnqueue(() => dlg.Hide());
        }, ct);

        try
        {
            await dlg.ShowAsync();
        }
        finally
        {
            StopOAuthLoginFlow();
        }

        if (bindSucceeded)
        {
            ShowStatus(InfoBarSeverity.Success,
                LocalizationService.Format("Acc_MsgOAuthBoundFmt", providerDisplayName));
            await RefreshOAuthBindingsAsync();
        }
        else if (!string.IsNullOrEmpty(terminalError))
        {
            ShowStatus(InfoBarSeverity.Error, terminalError);
            await RefreshOAuthBindingsAsync();
        }
        else if (!finishedByPoll)
        {
            _ = acc.CancelOAuthLoginAsync(activeSession.State, activeSession.PollSecret);
            ShowStatus(InfoBarSeverity.Informational,
                LocalizationService.GetString("Acc_OAuthBindCancelled"));
        }
    }

    private async Task HandleOAuthUnbindAsync(string provider)
    {
        if (XamlRoot is null)
            return;

        var providerDisplayName = GetOAuthProviderDisplayName(provider);
        var confirmDlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Acc_OAuthUnbindConfirmTitle"),
            Content = new TextBlock
            {
                Text = LocalizationService.Format("Acc_OAuthUnbindConfirmBodyFmt", providerDisplayName),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360,
            },
            PrimaryButtonText = LocalizationService.GetString("Acc_OAuthUnbindBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        if (await confirmDlg.ShowAsync() != ContentDialogResult.Primary)
            return;

        var acc = App.Engine.AccountService;
        SetBusy(true);
        try
        {
            var result = await acc.UnbindOAuthProviderAsync(provider);
            if (result.Ok)
            {
                ShowStatus(InfoBarSeverity.Success,
                    LocalizationService.Format("Acc_MsgOAuthUnboundFmt", providerDisplayName));
                await RefreshOAuthBindingsAsync();
            }
            else
            {
                ShowStatus(InfoBarSeverity.Error,
                    acc.FormatFriendlyError(result.Code, result.HttpStatusCode, result.RetryAfter));
            }
        }
        finally
        {
            SetBusy(false);
        }
    }
}
