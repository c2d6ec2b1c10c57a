/*
 * Runs the sign-in side of the account page: it enables or disables the auth entry buttons based
 * on whether the auth API is up, starts OAuth logins, shows and changes third-party account
 * bindings, and drives the QR-code login session. ApplyAuthAvailabilityUi and ApplyOAuthBindingsUi
 * rebuild control state from shared page fields such as _authApiReachable, _oauthBindings and
 * _isBusy, so the async flows change those fields first and then call the renderers. The QR path
 * starts in EnterQrLoginFlow, which animates the panel in and calls StartNewQrSessionAsync. That
 * method tears down any earlier session, creates a new one (solving a captcha if the server asks),
 * shows the code, starts a one-second countdown and then polls. Cancellation token sources and
 * generation counters (_oauthBindingsGen, _wizardAnimGen) let stale async results and animations
 * tell that a newer request has replaced them.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.Storage.Pickers;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.UI.Composition;
using Windows.Foundation;
using Windows.Storage;
using WinRT.Interop;
using System.Diagnostics;

namespace Osmium.App.Views
{
    public sealed partial class AccountPage
    {
        private void ApplyAuthAvailabilityUi()
        {
            // BtnChooseLogin serves as a probe for whether the named controls exist yet; if it is
            // null the method returns without touching anything, so callers can run it at any
            // time.
            if (BtnChooseLogin is null) return;

            // The unavailable bar shows only when the user is signed out and the last API check
            // failed, so a signed-in user never sees it even if _authApiFailed is set.
            bool authDown = !App.Engine.AccountService.IsLoggedIn && _authApiFailed;
            AuthApiUnavailableBar.Visibility = authDown ? Visibility.Visible : Visibility.Collapsed;
            AuthApiUnavailableBar.IsOpen = authDown;
            if (authDown)
            {
                AuthApiUnavailableBar.Title = LocalizationService.GetString("Acc_AuthServiceUnavailableTitle");
                AuthApiUnavailableBar.Message = LocalizationService.GetString("Acc_AuthServiceUnavailableDesc");
            }

            BtnRetryAuthApi.Content = LocalizationService.GetString("Acc_RetryBtn");
            // Retry stays disabled while a check is running or another operation is busy, so
            // checks cannot overlap.
            BtnRetryAuthApi.IsEnabled = !_authApiChecking && !_isBusy;

            bool canAuth = CanAttemptAuth;
            BtnChooseLogin.IsEnabled = canAuth;
            BtnChooseQrLogin.IsEnabled = canAuth;
            BtnChooseLoginKey.IsEnabled = canAuth;
            BtnChooseRegister.IsEnabled = canAuth;
            BtnChooseReset.IsEnabled = canAuth;

            // The list holds only the providers that will be visible, always added in Google, QQ,
            // WeChat order, so their grid columns stay contiguous.
            var oauthVisibleButtons = new List<Button>(3);
            if (_authApiReachable && _oauthGoogleEnabled) oauthVisibleButtons.Add(BtnOAuthGoogle);
            if (_authApiReachable && _oauthQqEnabled) oauthVisibleButtons.Add(BtnOAuthQq);
            if (_authApiReachable && _oauthWechatEnabled) oauthVisibleButtons.Add(BtnOAuthWechat);
            BtnOAuthGoogle.Visibility = _authApiReachable && _oauthGoogleEnabled ? Visibility.Visible : Visibility.Collapsed;
            BtnOAuthQq.Visibility = _authApiReachable && _oauthQqEnabled ? Visibility.Visible : Visibility.Collapsed;
            BtnOAuthWechat.Visibility = _authApiReachable && _oauthWechatEnabled ? Visibility.Visible : Visibility.Collapsed;
            // Enabled does not test _authApiReachable, because the Visibility lines above already
            // collapse the button when the API is unreachable.
            BtnOAuthGoogle.IsEnabled = canAuth && _oauthGoogleEnabled;
            BtnOAuthQq.IsEnabled = canAuth && _oauthQqEnabled;
            BtnOAuthWechat.IsEnabled = canAuth && _oauthWechatEnabled;

            // When no provider is visible the divider and panel are hidden and the grid's columns
            // are left as they were.
            if (oauthVisibleButtons.Count == 0)
            {
                OAuthSectionDivider.Visibility = Visibility.Collapsed;
                OAuthSectionPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Columns are rebuilt on every call so a smaller provider set leaves no empty
                // columns. For example, with only QQ and WeChat enabled the grid gets two star
                // columns, QQ goes in column 0 and WeChat in column 1, and each takes half the
                // width.
                OAuthButtonsGrid.ColumnDefinitions.Clear();
                for (int i = 0; i < oauthVisibleButtons.Count; i++)
                {
                    OAuthButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    });
                    Grid.SetColumn(oauthVisibleButtons[i], i);
                }
                OAuthSectionDivider.Visibility = Visibility.Visible;
                OAuthSectionPanel.Visibility = Visibility.Visible;
            }
            UpdateOtpCooldownVisuals();
        }

        /// <summary>
        /// The returned task is discarded with _ so the click handler returns at once while the
        /// OAuth flow continues on its own.
        /// </summary>
        private void BtnOAuthGoogle_Click(object sender, RoutedEventArgs e)
            => _ = HandleOAuthLoginAsync("google");

        private void BtnOAuthQq_Click(object sender, RoutedEventArgs e)
            => _ = HandleOAuthLoginAsync("qq");

        private void BtnOAuthWechat_Click(object sender, RoutedEventArgs e)
            => _ = HandleOAuthLoginAsync("wechat");

        /// <summary>
        /// The field is cleared before cancelling, so a second call finds nothing to cancel.
        /// Exceptions from Cancel (raised by registered callbacks) or from Dispose are swallowed.
        /// </summary>
        private void StopOAuthLoginFlow()
        {
            var cts = _oauthCts;
            _oauthCts = null;
            try
            {
                cts?.Cancel();
                cts?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// An unknown provider id is returned unchanged as its own display name.
        /// </summary>
        private static string GetOAuthProviderDisplayName(string provider) => provider switch
        {
            "google" => LocalizationService.GetString("Acc_OAuthGoogleBtn"),
            "qq" => LocalizationService.GetString("Acc_OAuthQqBtn"),
            "wechat" => LocalizationService.GetString("Acc_OAuthWechatBtn"),
            _ => provider,
        };

        /// <summary>
        /// UseShellExecute must be true for a URL to open in the default browser on .NET; otherwise
        /// Process.Start would try to run the URL as an executable. Empty input returns early and
        /// launch failures are ignored.
        /// </summary>
        private static void OpenUrlInSystemBrowser(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
            }
            catch
            {
            }
        }

        private void BtnRetryOAuthBindings_Click(object sender, RoutedEventArgs e)
        {
            // Ignores the click while a load is already running or the page is busy.
            if (_oauthBindingsLoading || _isBusy) return;
            _ = RefreshOAuthBindingsAsync();
        }

        /// <summary>
        /// 读取当前账号的三方绑定情况与 provider 是否开放。generation 计数保证慢网时晚到的回调不会
        /// 覆盖后续刷新的结果；已成功读取过一次的，再次失败时不显示失败状态
        /// </summary>
        private async Task RefreshOAuthBindingsAsync()
        {
            var acc = App.Engine.AccountService;
            // When signed out, cached bindings and both flags are cleared, so the renderer hides
            // the card.
            if (!acc.IsLoggedIn)
            {
                _oauthBindings = null;
                _oauthBindingsLoading = false;
                _oauthBindingsFailed = false;
                ApplyOAuthBindingsUi();
                return;
            }
            // Each refresh takes a new generation number. Example: refresh A takes gen 1 and
            // refresh B takes gen 2. When A's response arrives, 1 != 2, so A returns without
            // writing; its finally also leaves _oauthBindingsLoading true for B, and B later
            // stores its data and renders.
            int gen = ++_oauthBindingsGen;
            _oauthBindingsLoading = true;
            _oauthBindingsFailed = false;
            ApplyOAuthBindingsUi();
            try
            {
                var r = await acc.GetOAuthBindingsAsync();
                // 晚到回调：旧结果不能覆盖后续刷新的结果
                if (gen != _oauthBindingsGen || !acc.IsLoggedIn) return;
                // Data is replaced only on success. On failure the earlier bindings are kept, and
                // the failed flag is set only when nothing is cached.
                if (r.Ok && r.Data is not null)
                {
                    _oauthBindings = r.Data;
                    _oauthBindingsFailed = false;
                }
                else if (_oauthBindings is null)
                {
                    _oauthBindingsFailed = true;
                }
            }
            finally
            {
                // Only the newest refresh clears the loading flag, so an older one finishing late
                // cannot hide B's spinner.
                if (gen == _oauthBindingsGen)
                    _oauthBindingsLoading = false;
            }
            // A stale or signed-out result returned early inside the try and never reaches this
            // render; only the current refresh draws its outcome.
            ApplyOAuthBindingsUi();
        }

        /// <summary>
        /// 按当前状态渲染三方绑定卡片。每个 provider 仅在已绑定或已开放时显示，
        /// 一个都没有时整张卡片隐藏
        /// </summary>
        private void ApplyOAuthBindingsUi()
        {
            // Returns when the card control is not available yet, as ApplyAuthAvailabilityUi does
            // with its probe.
            if (ThirdPartyBindingsCard is null) return;
            var acc = App.Engine.AccountService;
            if (!acc.IsLoggedIn)
            {
                ThirdPartyBindingsCard.Visibility = Visibility.Collapsed;
                return;
            }
            ThirdPartyBindingsHeaderText.Text = LocalizationService.GetString("Acc_OAuthBindingsHeader");
            BtnRetryOAuthBindings.Content = LocalizationService.GetString("Acc_RetryBtn");
            // With no cached data, the card shows only a status row while loading or after a
            // failure, with retry offered only after a failure; in any other case the whole card
            // is hidden.
            if (_oauthBindings is null)
            {
                if (_oauthBindingsLoading || _oauthBindingsFailed)
                {
                    ThirdPartyBindingsCard.Visibility = Visibility.Visible;
                    RowOAuthBindingsStatus.Visibility = Visibility.Visible;
                    OAuthBindingsStatusText.Text = LocalizationService.GetString(_oauthBindingsFailed
                        ? "Acc_OAuthBindingsLoadFailed" : "Acc_OAuthBindingsLoading");
                    BtnRetryOAuthBindings.Visibility = _oauthBindingsFailed ? Visibility.Visible : Visibility.Collapsed;
                    // Retry is enabled only when no load is in flight and the page is not busy,
                    // which matches the guard in BtnRetryOAuthBindings_Click.
                    BtnRetryOAuthBindings.IsEnabled = !_oauthBindingsLoading && !_isBusy;
                    RowBindGoogle.Visibility = Visibility.Collapsed;
                    DividerBindQq.Visibility = Visibility.Collapsed;
                    RowBindQq.Visibility = Visibility.Collapsed;
                    DividerBindWechat.Visibility = Visibility.Collapsed;
                    RowBindWechat.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ThirdPartyBindingsCard.Visibility = Visibility.Collapsed;
                }
                return;
            }
            // With data present, the status row and retry button are always hidden, even if a
            // background refresh is running or has failed.
            RowOAuthBindingsStatus.Visibility = Visibility.Collapsed;
            BtnRetryOAuthBindings.Visibility = Visibility.Collapsed;
            var available = _oauthBindings.Available;
            var bound = _oauthBindings.Bound;
            // 已绑定但未开放的 provider 也必须显示，否则用户无法解除绑定
            bool showGoogle = available.Google || bound.Google;
            bool showQq = available.Qq || bound.Qq;
            bool showWechat = available.Wechat || bound.Wechat;
            // The card is hidden when no provider is either bound or open.
            if (!showGoogle && !showQq && !showWechat)
            {
                ThirdPartyBindingsCard.Visibility = Visibility.Collapsed;
                return;
            }
            ThirdPartyBindingsCard.Visibility = Visibility.Visible;
            // All bind and unbind buttons are disabled while hosting a stream, while the account
            // is locked, while the profile is incomplete or while busy.
            // HandleOAuthBindingActionAsync checks the same conditions again.
            bool interactive = !App.Engine.Coordinator.IsHostStreaming && !acc.IsLocked && acc.IsProfileComplete && !_isBusy;
            string boundStatus = LocalizationService.GetString("Acc_OAuthBoundStatus");
            string unboundStatus = LocalizationService.GetString("Acc_OAuthUnboundStatus");
            string bindLabel = LocalizationService.GetString("Acc_OAuthBindBtn");
            string unbindLabel = LocalizationService.GetString("Acc_OAuthUnbindBtn");
            RowBindGoogle.Visibility = showGoogle ? Visibility.Visible : Visibility.Collapsed;
            BindGoogleTitleText.Text = LocalizationService.GetString("Acc_OAuthGoogleBtn");
            BindGoogleStatusText.Text = bound.Google ? boundStatus : unboundStatus;
            BtnBindGoogle.Content = bound.Google ? unbindLabel : bindLabel;
            // A button is enabled for a bound provider, so the user can unbind it, or for an open
            // one, so the user can bind it. This is the same condition that makes the row visible.
            BtnBindGoogle.IsEnabled = interactive && (bound.Google || available.Google);
            RowBindQq.Visibility = showQq ? Visibility.Visible : Visibility.Collapsed;
            // A divider appears only when a row above it is visible. Example: with Google hidden
            // and QQ and WeChat shown, DividerBindQq is collapsed and DividerBindWechat is
            // visible.
            DividerBindQq.Visibility = showGoogle && showQq ? Visibility.Visible : Visibility.Collapsed;
            BindQqTitleText.Text = LocalizationService.GetString("Acc_OAuthQqBtn");
            BindQqStatusText.Text = bound.Qq ? boundStatus : unboundStatus;
            BtnBindQq.Content = bound.Qq ? unbindLabel : bindLabel;
            BtnBindQq.IsEnabled = interactive && (bound.Qq || available.Qq);
            RowBindWechat.Visibility = showWechat ? Visibility.Visible : Visibility.Collapsed;
            DividerBindWechat.Visibility = (showGoogle || showQq) && showWechat ? Visibility.Visible : Visibility.Collapsed;
            BindWechatTitleText.Text = LocalizationService.GetString("Acc_OAuthWechatBtn");
            BindWechatStatusText.Text = bound.Wechat ? boundStatus : unboundStatus;
            BtnBindWechat.Content = bound.Wechat ? unbindLabel : bindLabel;
            BtnBindWechat.IsEnabled = interactive && (bound.Wechat || available.Wechat);
        }

        private void BtnBindGoogle_Click(object sender, RoutedEventArgs e)
            => _ = HandleOAuthBindingActionAsync("google");
        private void BtnBindQq_Click(object sender, RoutedEventArgs e)
            => _ = HandleOAuthBindingActionAsync("qq");
        private void BtnBindWechat_Click(object sender, RoutedEventArgs e)
            => _ = HandleOAuthBindingActionAsync("wechat");

        /// <summary>
        /// Returns false before bindings have loaded, so an action taken then goes to the bind
        /// path.
        /// </summary>
        private bool IsOAuthProviderBound(string provider) => _oauthBindings is not null && provider switch
        {
            "google" => _oauthBindings.Bound.Google,
            "qq" => _oauthBindings.Bound.Qq,
            "wechat" => _oauthBindings.Bound.Wechat,
            _ => false,
        };

        /// <summary>按当前是否已绑定，分派到解除绑定或绑定流程</summary>
        private async Task HandleOAuthBindingActionAsync(string provider)
        {
            // The button guards are checked again when the action runs, because state may have
            // changed since rendering. XamlRoot must be non-null, meaning the page is attached.
            if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot is null) return;
            var acc = App.Engine.AccountService;
            if (!acc.IsLoggedIn || acc.IsLocked || !acc.IsProfileComplete) return;
            if (IsOAuthProviderBound(provider))
                await HandleOAuthUnbindAsync(provider);
            else
                await HandleOAuthBindAsync(provider);
        }

        private void EnterQrLoginFlow()
        {
            _inQrLoginFlow = true;
            // _wizardStep is set to -1 and the wizard panel is hidden so the QR panel takes the
            // place of the wizard.
            _wizardStep = -1;
            WizardFlowPanel.Visibility = Visibility.Collapsed;

            // Incrementing the counter makes any earlier swap animation's isStillCurrent callback
            // return false. This new animation compares against the value captured here.
            int generation = ++_wizardAnimGen;
            AnimateHorizontalSwap(
                ModeSelectCard,
                ModeSelectCardTransform,
                QrLoginFlowPanel,
                QrLoginFlowTransform,
                forward: true,
                isStillCurrent: () => generation == _wizardAnimGen,
                slideDistance: 48);

            // The session is started without awaiting it, so the animation and the network request
            // run together.
            _ = StartNewQrSessionAsync();
        }

        private void BtnQrBack_Click(object sender, RoutedEventArgs e)
        {
            // Returns on repeated clicks once the flow has been left; the flag is cleared first so
            // in-flight session code sees the exit.
            if (!_inQrLoginFlow) return;
            _inQrLoginFlow = false;
            StatusInfoBar.IsOpen = false;
            // The remote cancel is requested so the server drops a code that was still waiting.
            StopQrLoginSession(cancelRemote: true);

            int generation = ++_wizardAnimGen;
            AnimateHorizontalSwap(
                QrLoginFlowPanel,
                QrLoginFlowTransform,
                ModeSelectCard,
                ModeSelectCardTransform,
                forward: false,
                isStillCurrent: () => generation == _wizardAnimGen,
                slideDistance: 48);
        }

        private void BtnQrRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Refresh starts a brand-new session; StartNewQrSessionAsync stops the current one
            // first.
            if (!_inQrLoginFlow) return;
            StatusInfoBar.IsOpen = false;
            _ = StartNewQrSessionAsync();
        }

        /// <summary>
        /// Stops the countdown, cancels the local token so the running create or poll bails out,
        /// and sends the remote cancel only when asked to. The session must have an id and a poll
        /// secret and be in a live state for that cancel to be sent.
        /// </summary>
        private void StopQrLoginSession(bool cancelRemote)
        {
            _qrCountdownTimer?.Stop();

            var cts = _qrCts;
            _qrCts = null;
            try
            {
                cts?.Cancel();
                cts?.Dispose();
            }
            catch
            {
            }

            var session = _activeQrSession;
            _activeQrSession = null;
            if (cancelRemote && session is not null && !string.IsNullOrWhiteSpace(session.QrId)
                && !string.IsNullOrWhiteSpace(session.PollSecret)
                && (_qrVisualState == "pending" || _qrVisualState == "scanned" || _qrVisualState == "awaiting_confirm"))
            {
                // The remote cancel is fire-and-forget, so stopping never waits on the network.
                _ = App.Engine.AccountService.CancelQrLoginAsync(session.QrId, session.PollSecret);
            }

            // The state is always reset to idle, so a late countdown tick stops the timer and
            // hides the text.
            _qrVisualState = "idle";
        }

        private void EnsureQrCountdownTimer()
        {
            // The timer is created once and reused across sessions, so the Tick handler is
            // attached only once.
            if (_qrCountdownTimer is not null) return;

            _qrCountdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _qrCountdownTimer.Tick += (_, _) => UpdateQrCountdownText();
        }

        private void UpdateQrCountdownText()
        {
            // Outside the flow, with no session, or in a state other than pending, scanned or
            // awaiting_confirm, the timer stops and the countdown is hidden.
            if (!_inQrLoginFlow
                || _activeQrSession is null
                || !(_qrVisualState == "pending" || _qrVisualState == "scanned" || _qrVisualState == "awaiting_confirm"))
            {
                _qrCountdownTimer?.Stop();
                QrCountdownText.Visibility = Visibility.Collapsed;
                return;
            }

            // Ceiling rounds partial seconds up: 4.2 s left shows 5, and 0.3 s shows 1, so expiry
            // is reached only when no time remains.
            var remain = ( int )Math.Ceiling((_qrExpiresAtUtc - DateTimeOffset.UtcNow).TotalSeconds);
            if (remain <= 0)
            {
                _qrCountdownTimer?.Stop();
                QrCountdownText.Visibility = Visibility.Collapsed;
                if (_qrVisualState == "pending" || _qrVisualState == "scanned" || _qrVisualState == "awaiting_confirm")
                    ApplyQrOverlayState("expired");
                return;
            }

            var ts = TimeSpan.FromSeconds(remain);
            // Minutes come from truncating TotalMinutes. Example: remain 125 gives 2 and 5, shown
            // as "02:05".
            QrCountdownText.Text = $"{( int )ts.TotalMinutes:D2}:{ts.Seconds:D2}";
            QrCountdownText.Visibility = Visibility.Visible;
        }

        private void RefreshQrLocalization()
        {
            if (!_inQrLoginFlow) return;

            // Only the text is refreshed for the current state. Pending leaves the overlay text
            // alone because the overlay is hidden in that state, and loading and idle are left
            // unchanged.
            switch (_qrVisualState)
            {
                case "pending":
                    QrStatusText.Text = LocalizationService.GetString("Acc_QrWaitingScan");
                    break;
                case "scanned":
                    QrStatusText.Text = LocalizationService.GetString("Acc_QrScanned");
                    QrOverlayStatusText.Text = LocalizationService.GetString("Acc_QrScanned");
                    break;
                case "awaiting_confirm":
                    QrStatusText.Text = LocalizationService.GetString("Acc_QrAwaitingConfirm");
                    QrOverlayStatusText.Text = LocalizationService.GetString("Acc_QrAwaitingConfirm");
                    break;
                case "expired":
                    QrStatusText.Text = LocalizationService.GetString("Acc_QrExpired");
                    QrOverlayStatusText.Text = LocalizationService.GetString("Acc_QrExpired");
                    break;
                case "cancelled":
                    QrStatusText.Text = LocalizationService.GetString("Acc_QrCancelled");
                    QrOverlayStatusText.Text = LocalizationService.GetString("Acc_QrCancelled");
                    break;
            }
        }

        private async Task StartNewQrSessionAsync()
        {
            // Any earlier session is torn down first, including the server-side cancel when it was
            // live, so at most one session is active.
            StopQrLoginSession(cancelRemote: true);

            // The token is kept in a local variable. When a later call or the back button cancels
            // it through StopQrLoginSession, this run sees IsCancellationRequested after its next
            // await and stops.
            var cts = new CancellationTokenSource();
            _qrCts = cts;
            var ct = cts.Token;

            // Visuals are reset to a loading state, and refresh stays disabled until creation
            // finishes or fails.
            _qrVisualState = "loading";
            _appliedQrAvatarUri = null;
            QrCodeImage.Source = null;
            QrOverlayBorder.Visibility = Visibility.Collapsed;
            QrLoadingRing.IsActive = true;
            QrLoadingRing.Visibility = Visibility.Visible;
            QrCountdownText.Visibility = Visibility.Collapsed;
            QrStatusText.Text = string.Empty;
            BtnQrRefresh.IsEnabled = false;

            try
            {
                var create = await App.Engine.AccountService.CreateQrLoginAsync();
                // After each await the run stops if it was replaced or the user left the flow, so
                // it never draws over newer UI.
                if (ct.IsCancellationRequested || !_inQrLoginFlow) return;

                if (create.RequiresCaptcha && create.Challenge is not null)
                {
                    var solved = await CloudCaptchaWindow.ShowChallengeAsync<QrLoginCreateData>(
                        App.Engine.AccountService,
                        create.Challenge);
                    if (ct.IsCancellationRequested || !_inQrLoginFlow) return;
                    // A null result means the captcha was not completed. The expired overlay and
                    // the re-enabled refresh button let the user try again.
                    if (solved is null)
                    {
                        QrLoadingRing.IsActive = false;
                        QrLoadingRing.Visibility = Visibility.Collapsed;
                        BtnQrRefresh.IsEnabled = true;
                        ApplyQrOverlayState("expired");
                        ShowStatus(InfoBarSeverity.Informational, LocalizationService.GetString("Conn_CaptchaCancelled"));
                        return;
                    }

                    create = solved;
                }

                // A failed response, missing data or an empty QR URL all end the attempt the same
                // way, with an expired overlay and a friendly error.
                if (!create.Ok || create.Data is null || string.IsNullOrWhiteSpace(create.Data.QrUrl))
                {
                    QrLoadingRing.IsActive = false;
                    QrLoadingRing.Visibility = Visibility.Collapsed;
                    BtnQrRefresh.IsEnabled = true;
                    ApplyQrOverlayState("expired");
                    ShowStatus(InfoBarSeverity.Error, App.Engine.AccountService.FormatFriendlyError(create.Code, create.HttpStatusCode, create.RetryAfter));
                    return;
                }

                _activeQrSession = create.Data;
                // A positive ExpiresAt is read as Unix milliseconds. Otherwise ExpiresIn seconds
                // from now is used, with a floor of 30: ExpiresIn 10 or 0 both give 30 s.
                _qrExpiresAtUtc = create.Data.ExpiresAt > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(create.Data.ExpiresAt)
                    : DateTimeOffset.UtcNow.AddSeconds(Math.Max(30, create.Data.ExpiresIn));
                QrCodeImage.Source = QrCodeBitmap.Create(create.Data.QrUrl, 416);

                QrLoadingRing.IsActive = false;
                QrLoadingRing.Visibility = Visibility.Collapsed;
                BtnQrRefresh.IsEnabled = true;

                _qrVisualState = "pending";
                QrOverlayBorder.Visibility = Visibility.Collapsed;
                QrStatusText.Text = LocalizationService.GetString("Acc_QrWaitingScan");
                EnsureQrCountdownTimer();
                // The text is updated once before the timer starts so the countdown shows at once
                // instead of after the first one-second tick.
                UpdateQrCountdownText();
                _qrCountdownTimer!.Start();

                // Polling runs inside the same try, so its cancellation and errors go through the
                // handlers below.
                await PollQrLoopAsync(create.Data, ct);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Errors from a run that was already replaced or left are dropped; otherwise the
                // code shows as expired with the exception message.
                if (ct.IsCancellationRequested || !_inQrLoginFlow) return;
                QrLoadingRing.IsActive = false;
                QrLoadingRing.Visibility = Visibility.Collapsed;
                BtnQrRefresh.IsEnabled = true;
                ApplyQrOverlayState("expired");
                ShowStatus(InfoBarSeverity.Error, ex.Message);
            }
        }
    }
}
