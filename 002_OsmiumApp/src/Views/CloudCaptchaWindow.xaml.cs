/*
 * Shows a captcha page in an embedded WebView2 window and completes a task with the challenge
 * result once polling reports that it is done. The static entry points build a callback around a
 * TaskCompletionSource and hand it to the window. The window runs that callback every 1200 ms, and
 * in a short burst when the page reaches the result path. A one-slot semaphore and the shared
 * _finished flag keep polls from overlapping and stop them after success. Closing the window
 * cancels the shared token and completes the task with default unless a result was already set.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml.Media;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Services;
using WinRT.Interop;

namespace Osmium.App.Views;

public sealed partial class CloudCaptchaWindow : Window
{
    /// <summary>
    /// Path fragment that marks the result page: navigation to it on the captcha host is cancelled
    /// and burst polling starts instead.
    /// </summary>
    private const string ResultPathHint = "/api/auth/result";

    private readonly Uri _captchaUri;
    /// <summary>
    /// Returns true only after a result has been handed to the waiting task and a close has been
    /// requested; false while the challenge is still pending.
    /// </summary>
    private readonly Func<Task<bool>> _tryConsumePollAsync;
    /// <summary>
    /// One slot, so the steady poll loop and redirect bursts never run the callback at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _pollSemaphore = new(1, 1);
    /// <summary>
    /// Cancelled when the window closes, which ends both poll loops and any pending semaphore wait.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Set on close or after a successful poll, and checked both before and after taking the
    /// semaphore.
    /// </summary>
    private bool _finished;

    private CloudCaptchaWindow(Uri captchaUri, Func<Task<bool>> tryConsumePollAsync)
    {
        _captchaUri = captchaUri;
        _tryConsumePollAsync = tryConsumePollAsync;
        InitializeComponent();

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        ApplyLocalization();
        ConfigureWindow();
        ApplyTheme();

        Closed += (_, _) =>
        {
            _finished = true;
            _cts.Cancel();
        };

        // Fire-and-forget; InitializeAsync catches its own WebView errors.
        _ = InitializeAsync();
    }

    private void ApplyLocalization()
    {
        var title = LocalizationService.GetString("Acc_CaptchaWindowTitle");
        Title = title;
        WindowHeaderText.Text = title;
        StatusTextBlock.Text = LocalizationService.GetString("Acc_CaptchaHint");
        OpenExternalBtn.Content = LocalizationService.GetString("Acc_CaptchaOpenBrowser");
    }

    /// <summary>
    /// A pending response maps to (false, null); any non-pending response, success or error,
    /// becomes the final result.
    /// </summary>
    public static Task<AccountApiResult<T>?> ShowChallengeAsync<T>(AccountService accountService, AccountChallengeInfo challenge)
    {
        return ShowExternalChallengeAsync<AccountApiResult<T>>(
            accountService.ResolveServiceUri(challenge.CaptchaUrl),
            async () =>
            {
                var pending = await accountService.PollChallengeAsync<T>(challenge.PollUrl, challenge.ChallengeSecret);
                return pending.IsPending ? (false, null) : (true, pending);
            });
    }

    public static async Task<TResult?> ShowExternalChallengeAsync<TResult>(Uri captchaUri, Func<Task<(bool Done, TResult? Result)>> pollOnceAsync)
    {
        // Continuations run asynchronously so the caller does not resume inline inside the poll or
        // the Closed handler that sets the result.
        var tcs = new TaskCompletionSource<TResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        CloudCaptchaWindow? window = null;

        async Task<bool> TryConsumeAsync()
        {
            var (done, result) = await pollOnceAsync();
            if (!done)
                return false;
            // TrySetResult lets whichever comes first, success or the Closed handler's default,
            // win; the later call does nothing.
            tcs.TrySetResult(result);
            if (window != null)
            {
                // Close must run on the window's UI thread, and the poll may resume on another
                // thread.
                if (window.DispatcherQueue.HasThreadAccess)
                {
                    try
                    {
                        window.Close();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    window.DispatcherQueue.TryEnqueue(() =>
                    {
                        try { window.Close(); } catch { }
                    });
                }
            }
            return true;
        }

        // The window variable is still null while the constructor runs, which is why
        // TryConsumeAsync checks it before closing.
        window = new CloudCaptchaWindow(captchaUri, TryConsumeAsync);
        // Closing without a result completes the task with default, which is null for reference
        // types.
        window.Closed += (_, _) => tcs.TrySetResult(default);
        window.Activate();
        return await tcs.Task;
    }

    private void ConfigureWindow()
    {
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var id = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(id);
            if (appWindow == null)
                return;

            var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "osmium.ico");
            if (System.IO.File.Exists(iconPath))
                appWindow.SetIcon(iconPath);

            // Sizes to 480 by 560 scaled for DPI, then centers using the same logical size.
            WindowManagerHelper.ResizeWithDpi(appWindow, this, 480, 560);
            WindowManagerHelper.CenterWindowOnScreen(appWindow, 480, 560);

            try
            {
                SystemBackdrop = new MicaBackdrop();
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    private void ApplyTheme()
    {
        try
        {
            var pref = App.Engine.SettingsService.Settings.UiTheme;
            RootGrid.RequestedTheme = pref switch
            {
                AppThemePreference.Light => ElementTheme.Light,
                AppThemePreference.Dark => ElementTheme.Dark,
                _ => ElementTheme.Default
            };
            // A dark frame is used when Dark is chosen explicitly, or when System is chosen and
            // the app theme is dark.
            var immersiveDark = pref == AppThemePreference.Dark ||
                                (pref == AppThemePreference.System &&
                                 Application.Current.RequestedTheme == ApplicationTheme.Dark);
            ImmersiveWindowHelper.ApplyImmersiveFrame(this, immersiveDark, true);
        }
        catch
        {
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            await CaptchaWebView.EnsureCoreWebView2Async();
            CaptchaWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            CaptchaWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            CaptchaWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            CaptchaWebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

            CaptchaWebView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            CaptchaWebView.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                LoadingRing.IsActive = false;
            };

            // Source is set only after NavigationStarting is attached, so the first navigation
            // also passes the host filter.
            CaptchaWebView.Source = _captchaUri;
        }
        catch
        {
            LoadingRing.IsActive = false;
            StatusTextBlock.Text = LocalizationService.GetString("Acc_CaptchaLoadError");
        }

        // Polling starts even if WebView setup failed, so a captcha solved in the external browser
        // is still detected.
        _ = RunPollLoopAsync(_cts.Token);
    }

    private bool IsAllowedNavigationUri(string rawUri)
    {
        if (string.Equals(rawUri, "about:blank", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!Uri.TryCreate(rawUri, UriKind.Absolute, out var uri))
            return false;

        // Allow GeeTest resources used by the captcha page (only over TLS or our own scheme).
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, _captchaUri.Scheme, StringComparison.OrdinalIgnoreCase))
            return false;

        // Same host and port as the captcha page is allowed; for example, https on port 8443
        // against a page on 443 falls through to the host list.
        if (string.Equals(uri.Host, _captchaUri.Host, StringComparison.OrdinalIgnoreCase) &&
            uri.Port == _captchaUri.Port)
            return true;

        var host = uri.Host.ToLowerInvariant();
        // The suffix check includes the leading dot, so a host such as notgeetest.com matches
        // neither form and is rejected.
        return host == "geetest.com" || host.EndsWith(".geetest.com", StringComparison.Ordinal) ||
               host == "geevisit.com" || host.EndsWith(".geevisit.com", StringComparison.Ordinal) ||
               host == "gsensebot.com" || host.EndsWith(".gsensebot.com", StringComparison.Ordinal);
    }

    private async void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (!IsAllowedNavigationUri(args.Uri))
        {
            args.Cancel = true;
            return;
        }

        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var navUri) &&
            string.Equals(navUri.Host, _captchaUri.Host, StringComparison.OrdinalIgnoreCase))
        {
            // Submit navigations are allowed to proceed; only the status text and spinner change.
            if (navUri.AbsolutePath.EndsWith("/submit", StringComparison.OrdinalIgnoreCase))
            {
                StatusTextBlock.Text = LocalizationService.GetString("Acc_CaptchaSubmitting");
                LoadingRing.IsActive = true;
                return;
            }

            if (navUri.AbsolutePath.Contains(ResultPathHint, StringComparison.OrdinalIgnoreCase))
            {
                // The result page itself is never shown; the outcome comes from polling instead.
                args.Cancel = true;
                StatusTextBlock.Text = LocalizationService.GetString("Acc_CaptchaSubmitting");
                LoadingRing.IsActive = true;
                await PollBurstAfterRedirectAsync();
            }
        }
    }

    private async Task PollBurstAfterRedirectAsync()
    {
        try
        {
            // Server may publish the final result a beat after the empty result page loads.
            for (var burst = 0; burst < 6 && !_finished && !_cts.IsCancellationRequested; burst++)
            {
                if (await TrySinglePollAsync())
                    return;
                await Task.Delay(250, _cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RunPollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !_finished)
            {
                // The delay comes first, so the first steady poll happens 1200 ms after start.
                await Task.Delay(1200, ct);
                if (await TrySinglePollAsync())
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task<bool> TrySinglePollAsync()
    {
        // True here means stop polling, not success; both loops treat it as the end.
        if (_finished || _cts.IsCancellationRequested)
            return true;

        try
        {
            await _pollSemaphore.WaitAsync(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            return true;
        }

        try
        {
            // Checked again after waiting, because the other poll path may have finished while
            // this one was blocked.
            if (_finished || _cts.IsCancellationRequested)
                return true;
            var consumed = await _tryConsumePollAsync();
            if (consumed)
                _finished = true;
            return consumed;
        }
        catch
        {
            // A failing callback counts as still pending, so polling continues.
            return false;
        }
        finally
        {
            _pollSemaphore.Release();
        }
    }

    private void OnOpenInBrowserClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the default browser; the in-window polling keeps
            // running meanwhile.
            Process.Start(new ProcessStartInfo
            {
                FileName = _captchaUri.ToString(),
                UseShellExecute = true
            });
            StatusTextBlock.Text = LocalizationService.GetString("Acc_CaptchaBrowserOpened");
        }
        catch
        {
        }
    }
}
