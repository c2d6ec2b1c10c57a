/*
 * Runs system-browser OAuth for sign-in and for account binding. Each method opens the
 * authorization URL in the default browser and shows a modal dialog whose primary button only
 * reopens the browser. Meanwhile a background task polls the server until a terminal state. The
 * poll task writes its outcome into captured locals and hides the dialog through the dispatcher
 * queue; after ShowAsync returns, the method reads those locals to pick the result. Sign-in can
 * end by applying a session, by handing off to two-factor verification or with an error; binding
 * succeeds when the server reports the account bound. Closing the dialog without a poll outcome is
 * reported as cancellation.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using Osmium.App.Controls;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.App.Views;

public sealed partial class AccountPage : Page
{
    // ─────────────────────────────────────────────────────────
    // OAuth browser window + long-poll lifecycle
    // ─────────────────────────────────────────────────────────

    /// <summary>
    /// Opens the URL in the default system browser; a failed launch is ignored.
    /// </summary>
    private static void OpenUrlInSystemBrowser(string? url)
    {
        // A null or blank URL does nothing.
        if (string.IsNullOrWhiteSpace(url)) return;

        try
        {
            // UseShellExecute must be true for a URL given as FileName to open with the default
            // handler; .NET Core defaults it to false.
            var psi = new ProcessStartInfo
            {
                FileName = url.Trim(),
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch
        {
            // Best-effort; if the default browser cannot be launched, user can still cancel.
        }
    }

    /// <summary>
    /// Returns null without a poll session, true when polling ends with a session or a two-factor
    /// token, and false on an error or when the user closes the dialog.
    /// </summary>
    private async Task<bool?> ShowOAuthBrowserDialogAsync(
        string authUrl,
        OAuthStartData? activeSession,
        CancellationToken ct)
    {
        // With no poll session nothing is opened or shown.
        if (activeSession == null) return null;

        // Open the user's default system browser (not an embedded WebView).
        // Active long-poll continues after the browser switch; user may return and go on — poll runs until terminal state.
        OpenUrlInSystemBrowser(authUrl);

        // AuthBrowserStatusText and AuthBrowserContent are page elements reused as the dialog
        // body.
        if (AuthBrowserStatusText != null)
        {
            AuthBrowserStatusText.Text = $"{LocalizationService.GetString("Acc_AuthBrowserHelp")}\n\n{LocalizationService.GetString("Acc_AuthBrowserReopenNote")}";
        }

        // The poll task sets these before it queues Hide; they are read after ShowAsync returns.
        string? terminalError = null;
        bool finishedByPoll = false;
        string? pendingTwoFaToken = null;
        AccountLoginSessionData? completedSession = null;

        var dlg = new ContentDialog
        {
            Title = LocalizationService.GetString("Acc_AuthBrowserTitle"),
            Content = AuthBrowserContent,
            PrimaryButtonText = LocalizationService.Format("Common_BtnRefresh", LocalizationService.GetString("Common_BtnCancel")),
            SecondaryButtonText = LocalizationService.GetString("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = true,
            XamlRoot = this.XamlRoot
        };

        // Cancelling the close keeps the dialog up, so the primary button only reopens the
        // browser.
        dlg.PrimaryButtonClick += (_, ev) =>
        {
            ev.Cancel = true;
            OpenUrlInSystemBrowser(authUrl);
        };

        // Poll auth status every PollIntervalMs, clamped to 1–3 seconds.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            // The server-suggested interval is clamped: 500 becomes 1000, 5000 becomes 3000, and
            // 2000 stays.
            int intervalMs = Math.Clamp(activeSession.PollIntervalMs, 1000, 3000);
            int transportFailures = 0;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The first poll comes one interval after start. Delay throws
                    // OperationCanceledException when ct is cancelled, which the catch below
                    // absorbs.
                    await System.Threading.Tasks.Task.Delay(intervalMs, ct);
                    if (ct.IsCancellationRequested) break;

                    var poll = await _acc.PollOAuthStatusAsync(activeSession.PollUrl, activeSession.PollSecret);
                    if (ct.IsCancellationRequested) break;

                    // Network errors are retried; the tenth in a row becomes terminal, which is
                    // about 30 s of failures at the 3 s maximum interval, plus request time.
                    if (poll.Code == OsmiumErrorCode.NetworkError)
                    {
                        transportFailures++;
                        if (transportFailures >= 10)
                        {
                            terminalError = _acc.FormatFriendlyError(poll.Code, poll.HttpStatusCode, null);
                            finishedByPoll = true;
                            DispatcherQueue.TryEnqueue(() => dlg.Hide());
                            break;
                        }
                        continue;
                    }

                    // Any response that is not a network error resets the counter, so only
                    // consecutive failures count.
                    transportFailures = 0;

                    if (poll.Ok && poll.Data != null)
                    {
                        // A two_fa_required state carrying a token ends polling and hands the
                        // trimmed token to the verify dialog.
                        if (string.Equals(poll.Data.State, "two_fa_required", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(poll.Data.TwoFaToken))
                        {
                            pendingTwoFaToken = poll.Data.TwoFaToken.Trim();
                            finishedByPoll = true;
                            DispatcherQueue.TryEnqueue(() => dlg.Hide());
                            break;
                        }

                        // Pending states keep polling, and so does a completed state that has no
                        // session yet.
                        if (!string.Equals(poll.Data.State, "completed", StringComparison.OrdinalIgnoreCase) ||
                            poll.Data.Session == null)
                            continue;

                        completedSession = poll.Data.Session;
                        finishedByPoll = true;
                        DispatcherQueue.TryEnqueue(() => dlg.Hide());
                        break;
                    }

                    // Two-factor can also arrive as a non-OK result that carries a challenge
                    // token.
                    if (poll.RequiresTwoFa && poll.TwoFaChallenge != null
                        && !string.IsNullOrWhiteSpace(poll.TwoFaChallenge.TwoFaToken))
                    {
                        pendingTwoFaToken = poll.TwoFaChallenge.TwoFaToken.Trim();
                        finishedByPoll = true;
                        DispatcherQueue.TryEnqueue(() => dlg.Hide());
                        break;
                    }

                    // Any other result ends polling with a formatted error.
                    terminalError = _acc.FormatFriendlyError(poll.Code, poll.HttpStatusCode, poll.RetryAfter);
                    finishedByPoll = true;
                    DispatcherQueue.TryEnqueue(() => dlg.Hide());
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the poll silently.
            }
        }, ct);

        // Returns after the poll task hides the dialog or after the user closes it.
        await dlg.ShowAsync();
        if (!ct.IsCancellationRequested) ct.Register(() => { try { dlg.Hide(); } catch { } });

        // An error outranks everything else and yields false.
        if (terminalError != null)
        {
            ShowStatus(InfoBarSeverity.Error, terminalError);
            return false;
        }

        // Finishing through the poll hands the two-step token on to its verify dialog, or applies
        // the session.
        if (finishedByPoll)
        {
            // True is returned after the verify dialog whatever that dialog does, since its result
            // is not read here.
            if (pendingTwoFaToken != null)
                await ShowTwoFaVerifyDialogAsync(string.Empty, pendingTwoFaToken);
            else if (completedSession != null)
                _acc.ApplyLoginSession(completedSession.Email, completedSession);
            return true;
        }

        // Reaching here means the dialog closed without a poll outcome.
        ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_AuthCancelled"));
        return false;
    }

    /// <summary>Same browser + poll flow as <see cref="ShowOAuthBrowserDialogAsync"/>, but for bind completion (no session object).</summary>
    private async Task<bool?> ShowOAuthBrowserBindDialogAsync(
        string authUrl,
        OAuthStartData? activeSession,
        CancellationToken ct)
    {
        // As in sign-in, a missing poll session returns null before the browser opens.
        if (activeSession == null) return null;

        OpenUrlInSystemBrowser(authUrl);

        if (AuthBrowserStatusText != null)
        {
            AuthBrowserStatusText.Text = $"{LocalizationService.GetString("Acc_AuthBrowserHelp")}\n\n{LocalizationService.GetString("Acc_AuthBrowserReopenNote")}";
        }

        string? terminalError = null;
        bool finishedByPoll = false;
        // Set only when the server reports a completed state with Bound true.
        bool bindSucceeded = false;

        var dlg = new ContentDialog
        {
            Title = LocalizationService.GetString("Acc_AuthBrowserTitle"),
            Content = AuthBrowserContent,
            PrimaryButtonText = LocalizationService.Format("Common_BtnRefresh", LocalizationService.GetString("Common_BtnCancel")),
            SecondaryButtonText = LocalizationService.GetString("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = true,
            XamlRoot = this.XamlRoot
        };

        dlg.PrimaryButtonClick += (_, ev) =>
        {
            ev.Cancel = true;
            OpenUrlInSystemBrowser(authUrl);
        };

        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            int intervalMs = Math.Clamp(activeSession.PollIntervalMs, 1000, 3000);
            int transportFailures = 0;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await System.Threading.Tasks.Task.Delay(intervalMs, ct);
                    if (ct.IsCancellationRequested) break;

                    var poll = await _acc.PollOAuthStatusAsync(activeSession.PollUrl, activeSession.PollSecret);
                    if (ct.IsCancellationRequested) break;

                    if (poll.Code == OsmiumErrorCode.NetworkError)
                    {
                        transportFailures++;
                        if (transportFailures >= 10)
                        {
                            terminalError = _acc.FormatFriendlyError(poll.Code, poll.HttpStatusCode, null);
                            finishedByPoll = true;
                            DispatcherQueue.TryEnqueue(() => dlg.Hide());
                            break;
                        }
                        continue;
                    }

                    transportFailures = 0;

                    if (poll.Ok && poll.Data != null)
                    {
                        // Non-completed states keep polling; a completed state without Bound also
                        // keeps polling.
                        if (!string.Equals(poll.Data.State, "completed", StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (!poll.Data.Bound) continue;

                        bindSucceeded = true;
                        finishedByPoll = true;
                        DispatcherQueue.TryEnqueue(() => dlg.Hide());
                        break;
                    }

                    // Any non-OK result that is not a network error ends polling with an error.
                    terminalError = _acc.FormatFriendlyError(poll.Code, poll.HttpStatusCode, poll.RetryAfter);
                    finishedByPoll = true;
                    DispatcherQueue.TryEnqueue(() => dlg.Hide());
                    break;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, ct);

        await dlg.ShowAsync();
        if (!ct.IsCancellationRequested) ct.Register(() => { try { dlg.Hide(); } catch { } });

        if (terminalError != null)
        {
            ShowStatus(InfoBarSeverity.Error, terminalError);
            return false;
        }

        // An error has already returned above, so this is the bound-success case.
        if (finishedByPoll && bindSucceeded)
            return true;

        ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_AuthCancelled"));
        return false;
    }
}
