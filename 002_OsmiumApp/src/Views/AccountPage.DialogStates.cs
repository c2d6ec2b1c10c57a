/*
 * Holds the state and button handlers for AccountPage's account dialogs: deleting the account,
 * entering a two-factor login code, signing in with a login key, enabling two-factor sign-in, and
 * a three-step recovery wizard. Each state object carries the dialog's controls and the
 * AccountService in public fields, so these must be filled in before the dialog is shown. The
 * primary-button handlers take a deferral while they await the service. They set args.Cancel to
 * keep the dialog open with an error in a feedback text, and leave it unset to let the dialog
 * close. Outcomes are left in flags such as loggedIn, expired, enabledOk, resetSucceeded and
 * pendingTwoFaToken for the caller to read after the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.App.Controls;
using Osmium.App.Helpers;
using Osmium.App.Services;

namespace Osmium.App.Views;

public sealed partial class AccountPage : Page
{
    private sealed partial class DeleteAccountDialogState
    {
        /// <summary>
        /// All four fields are dereferenced by the handler without null checks, so each must be
        /// assigned before the primary button can be clicked.
        /// </summary>
        public AccountService acc;
        public TogglePasswordBox pwdBox;
        public TextBlock errText;
        public AccountPage page;

        /// <summary>
        /// Handles the user's confirmation of the destructive account-deletion
        /// dialog: forward the inline current-password to the cloud delete
        /// endpoint and, on success, reset the wizard step and refresh the view.
        /// </summary>
        internal async void DeleteAccountDialog_PrimaryButtonClick(
            ContentDialog dialog,
            ContentDialogButtonClickEventArgs args)
        {
            // The deferral holds the dialog open across the await; without it the dialog would
            // close at the first await and setting args.Cancel afterwards would have no effect.
            var deferral = args.GetDeferral();
            try
            {
                AccountApiResult<object> deleted = await acc.DeleteAccountAsync(pwdBox.Password);
                if (!deleted.Ok)
                {
                    // Cancelling keeps the dialog open so the friendly error stays visible and the
                    // user can retype the password.
                    args.Cancel = true;
                    errText.Text = acc.FormatFriendlyError(deleted.Code, deleted.HttpStatusCode);
                    return;
                }

                // The page's wizard step is reset to -1 before RefreshViewState redraws the page
                // from the service's now signed-out state.
                page._wizardStep = -1;
                page.RefreshViewState();
            }
            finally
            {
                // Completing in finally releases the dialog even when the service call throws;
                // otherwise the dialog would keep waiting on the deferral.
                deferral.Complete();
            }
        }
    }

    /// <summary>
    /// Collects the six-digit code for a login already waiting on a second factor, identified by
    /// twoFaToken; the caller reads loggedIn or expired after the dialog closes.
    /// </summary>
    private sealed class TwoFaLoginDialogState
    {
        public TextBox codeBox;
        public TextBlock feedbackText;
        public AccountService acc;
        public string twoFaToken;
        public string email;
        public bool loggedIn;
        public bool expired;

        internal async void TwoFaLoginDialog_PrimaryButtonClick(
            ContentDialog dialog,
            ContentDialogButtonClickEventArgs args)
        {
            // Non-digit characters are stripped first, so "123 456" or "123-456" becomes "123456"
            // and passes the length check. This check runs before the deferral, so no request is
            // sent for malformed input.
            string code = new string(codeBox.Text.Where(char.IsDigit).ToArray());
            if (code.Length != 6)
            {
                args.Cancel = true;
                feedbackText.Text = LocalizationService.GetString("Acc_ErrEnterTwoFaCode");
                return;
            }

            var deferral = args.GetDeferral();
            try
            {
                feedbackText.Text = string.Empty;
                AccountApiResult<AccountLoginSessionData> result = await acc.VerifyTwoFaLoginAsync(twoFaToken, code);
                // When the server demands a captcha, the result returned by the captcha window
                // replaces the first reply and goes through the same checks below; a null result
                // is reported as a cancelled captcha.
                if (result.RequiresCaptcha && result.Challenge != null)
                {
                    var captchaResult = await CloudCaptchaWindow.ShowChallengeAsync<AccountLoginSessionData>(acc, result.Challenge);
                    if (captchaResult == null)
                    {
                        args.Cancel = true;
                        feedbackText.Text = LocalizationService.GetString("Conn_CaptchaCancelled");
                        return;
                    }

                    result = captchaResult;
                }

                // A reply counts as a login only with data and a non-blank Stoken; an Ok reply
                // without one falls through to the expiry and error checks.
                if (result.Ok && result.Data != null && !string.IsNullOrWhiteSpace(result.Data.Stoken))
                {
                    // The session is stored under the email held in this state rather than one
                    // taken from the response. Returning without Cancel lets the dialog close.
                    acc.ApplyLoginSession(email, result.Data);
                    loggedIn = true;
                    return;
                }

                // An expired token, seen either as the TwoFaExpired code or HTTP 410, closes the
                // dialog with expired set, because retyping a code against that token cannot
                // succeed.
                if (result.Code == OsmiumErrorCode.TwoFaExpired || result.HttpStatusCode == 410)
                {
                    expired = true;
                    return;
                }

                // Any other failure keeps the dialog open and selects the whole code, so the next
                // typed code replaces it.
                args.Cancel = true;
                feedbackText.Text = acc.FormatFriendlyError(result.Code, result.HttpStatusCode, result.RetryAfter);
                codeBox.SelectAll();
                codeBox.Focus(FocusState.Programmatic);
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>
    /// Signs in with a login key typed into a password box; loggedIn tells the caller whether the
    /// key was accepted.
    /// </summary>
    private sealed class LoginKeyDialogState
    {
        public TogglePasswordBox keyBox;
        public TextBlock feedbackText;
        public AccountService acc;
        public bool loggedIn;

        internal async void LoginKeyDialog_PrimaryButtonClick(
            ContentDialog dialog,
            ContentDialogButtonClickEventArgs args)
        {
            // The key is trimmed before the length check, so "  abc  " becomes "abc", three
            // characters, and is rejected locally before any request is sent.
            string key = keyBox.Password.Trim();
            if (string.IsNullOrWhiteSpace(key) || key.Length < 16)
            {
                args.Cancel = true;
                feedbackText.Text = LocalizationService.GetString("Acc_ErrLoginKeyInvalid");
                return;
            }

            var deferral = args.GetDeferral();
            try
            {
                feedbackText.Text = string.Empty;
                AccountApiResult<AccountLoginSessionData> result = await acc.LoginWithKeyAsync(key);
                if (result.RequiresCaptcha && result.Challenge != null)
                {
                    var captchaResult = await CloudCaptchaWindow.ShowChallengeAsync<AccountLoginSessionData>(acc, result.Challenge);
                    if (captchaResult == null)
                    {
                        args.Cancel = true;
                        feedbackText.Text = LocalizationService.GetString("Conn_CaptchaCancelled");
                        return;
                    }

                    // After a captcha, success is judged by a non-blank Stoken in the returned
                    // data, and the session is applied here with the email carried in that data.
                    if (captchaResult.Ok && captchaResult.Data != null && !string.IsNullOrWhiteSpace(captchaResult.Data.Stoken))
                    {
                        acc.ApplyLoginSession(captchaResult.Data.Email, captchaResult.Data);
                        loggedIn = true;
                        return;
                    }

                    // A captcha reply without a usable session continues down the same path as a
                    // direct reply.
                    result = captchaResult;
                }

                // On the direct path this handler applies no session itself; it only reports
                // success when the reply is Ok and acc.IsLoggedIn is already true.
                if (result.Ok && acc.IsLoggedIn)
                {
                    loggedIn = true;
                    return;
                }

                args.Cancel = true;
                feedbackText.Text = acc.FormatFriendlyError(result.Code, result.HttpStatusCode, result.RetryAfter);
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>
    /// Drives a two-step dialog: step 0 takes the account password and starts setup, showing a QR
    /// code and secret; step 1 takes an authenticator code and confirms. enabledOk is set only
    /// after the confirm succeeds.
    /// </summary>
    private sealed class TwoFaSetupDialogState
    {
        public TwoFaSetupStartData setupData;
        public Button copySecretBtn;
        public TextBlock feedbackText;
        public int step;
        public TogglePasswordBox pwdBox;
        public AccountService acc;
        public Image qrImage;
        public TextBox secretBox;
        public StackPanel step1Panel;
        public StackPanel step2Panel;
        public ContentDialog dlg;
        public AccountPage page;
        public TextBox codeBox;
        public bool enabledOk;

        /// <summary>
        /// Copying only works once setup has started and returned a secret; the button label
        /// switches to the copied text and is not changed back here.
        /// </summary>
        internal void CopySecretButton_Click(object sender, RoutedEventArgs e)
        {
            if (setupData != null && !string.IsNullOrWhiteSpace(setupData.Secret))
            {
                AccountPage.CopyTextToClipboard(setupData.Secret);
                copySecretBtn.Content = LocalizationService.GetString("Acc_CopiedBtn");
            }
        }

        internal async void TwoFaSetupDialog_PrimaryButtonClick(
            ContentDialog dialog,
            ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                feedbackText.Text = string.Empty;
                // Step 0 always cancels, even on success, because the dialog must stay open to
                // show the code panel.
                if (step == 0)
                {
                    args.Cancel = true;
                    string password = pwdBox.Password;
                    // Passwords shorter than 8 characters are refused locally, so no request is
                    // made for them.
                    if (string.IsNullOrEmpty(password) || password.Length < 8)
                    {
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordLength");
                        return;
                    }

                    AccountApiResult<TwoFaSetupStartData> started = await acc.StartTwoFaSetupAsync(password);
                    // The OtpAuthUri must be present because the QR image is built from it; a
                    // missing URI is reported like any other failure.
                    if (!started.Ok || started.Data == null || string.IsNullOrWhiteSpace(started.Data.OtpAuthUri))
                    {
                        feedbackText.Text = acc.FormatFriendlyError(started.Code, started.HttpStatusCode, started.RetryAfter);
                        return;
                    }

                    setupData = started.Data;
                    qrImage.Source = QrCodeBitmap.Create(setupData.OtpAuthUri, 352);
                    secretBox.Text = setupData.Secret;
                    // Moving step to 1 makes the next primary click take the confirm branch below
                    // instead of starting setup again.
                    step = 1;
                    step1Panel.Visibility = Visibility.Collapsed;
                    step2Panel.Visibility = Visibility.Visible;
                    dlg.PrimaryButtonText = LocalizationService.GetString("Acc_ConfirmEnableBtn");
                    // Focus is queued on the dispatcher rather than set now, so it runs after this
                    // handler returns and the newly visible code panel can take it.
                    page.DispatcherQueue.TryEnqueue(() => codeBox.Focus(FocusState.Programmatic));
                    return;
                }

                // Non-digits are stripped as in the login dialog; setupData is also checked
                // because its SetupToken is sent with the code.
                string code = new string(codeBox.Text.Where(char.IsDigit).ToArray());
                if (code.Length != 6 || setupData == null)
                {
                    args.Cancel = true;
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrEnterTwoFaCode");
                    return;
                }

                AccountApiResult<TwoFaToggleResultData> confirmed = await acc.ConfirmTwoFaSetupAsync(setupData.SetupToken, code);
                if (!confirmed.Ok)
                {
                    args.Cancel = true;
                    feedbackText.Text = acc.FormatFriendlyError(confirmed.Code, confirmed.HttpStatusCode, confirmed.RetryAfter);
                    return;
                }

                // With Cancel left unset the dialog closes, and enabledOk tells the caller setup
                // finished.
                enabledOk = true;
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    private sealed partial class RecoveryWizardState
    {
        /// <summary>
        /// The entries of channelCombo are added in the same order as channels, so the combo's
        /// SelectedIndex indexes straight into that list.
        /// </summary>
        public ComboBox channelCombo;
        public List<RecoveryChannelDto> channels;
        public ComboBox actionCombo;
        public TextBlock maskedHintText;
        public TextBox confirmEmailBox;
        /// <summary>
        /// Holds a UTC deadline for the next send; its default value lies in the past, so no
        /// countdown shows until a send sets it.
        /// </summary>
        public DateTimeOffset dlgCooldownUntil;
        public DispatcherTimer dlgCooldownTimer;
        public Button resendBtn;
        public int dlgStep;
        public ContentDialog dlg;
        /// <summary>
        /// Set while a resend is in flight, so the resend and primary buttons stay disabled when
        /// the cooldown ends during a send.
        /// </summary>
        public bool dlgSending;
        public TextBlock stepIndicator;
        public StackPanel step0Panel;
        public StackPanel step1Panel;
        public StackPanel step2Panel;
        public TogglePasswordBox newPwdBox;
        public TogglePasswordBox confirmPwdBox;
        public TextBlock otpSummaryText;
        public AccountPage page;
        public TextBox otpBox;
        public string recoveryToken;
        public TextBlock feedbackText;
        public AccountService acc;
        public TextBox lookupEmailBox;
        public string pendingTwoFaToken;
        public bool loginSucceeded;
        public bool resetSucceeded;

        /// <summary>
        /// Falls back to the first channel when nothing valid is selected, and yields null only
        /// when the channel list is empty; channels must already be assigned.
        /// </summary>
        internal RecoveryChannelDto GetSelectedChannel()
        {
            int index = channelCombo.SelectedIndex;
            if (index >= 0 && index < channels.Count)
            {
                return channels[index];
            }

            return channels.FirstOrDefault();
        }

        /// <summary>
        /// Sign-in by recovery code requires both the "recovery" channel, compared
        /// case-insensitively, and the second action entry (index 1); every other combination means
        /// a password reset.
        /// </summary>
        internal bool IsRecoveryLoginSelected()
        {
            RecoveryChannelDto channel = GetSelectedChannel();
            return channel != null &&
                   string.Equals(channel.Channel, "recovery", StringComparison.OrdinalIgnoreCase) &&
                   actionCombo.SelectedIndex == 1;
        }

        /// <summary>
        /// For non-recovery channels the action choice is hidden and forced to index 0, so
        /// IsRecoveryLoginSelected stays false for them.
        /// </summary>
        internal void UpdateChannelHint()
        {
            RecoveryChannelDto channel = GetSelectedChannel();
            if (channel == null)
            {
                return;
            }

            bool isRecovery = string.Equals(channel.Channel, "recovery", StringComparison.OrdinalIgnoreCase);
            actionCombo.Visibility = isRecovery ? Visibility.Visible : Visibility.Collapsed;
            if (!isRecovery)
            {
                actionCombo.SelectedIndex = 0;
            }

            maskedHintText.Text = LocalizationService.Format("Acc_ConfirmEmailHintFmt", channel.Masked);
            // The confirm-email box is cleared on every channel change, so an address typed for
            // one channel is not sent with another.
            confirmEmailBox.Text = string.Empty;
        }

        internal void ChannelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateChannelHint();
        }

        internal void UpdateCooldownUi()
        {
            // Remaining seconds are rounded up and floored at zero: a deadline 12.3 s away shows
            // 13, and one already past shows 0.
            int remaining = (int)Math.Max(0d, Math.Ceiling((dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds));
            if (remaining > 0)
            {
                // The timer is started on demand and stopped once the countdown reaches zero, so
                // ticks only occur while a cooldown is running.
                if (!dlgCooldownTimer.IsEnabled)
                {
                    dlgCooldownTimer.Start();
                }

                resendBtn.IsEnabled = false;
                resendBtn.Content = LocalizationService.Format("Acc_OtpResendCooldownFmt", remaining);
                // Only on step 1 does the primary button send a code, so only there is it blocked;
                // on step 2 just the resend button waits.
                if (dlgStep == 1)
                {
                    dlg.PrimaryButtonText = LocalizationService.Format("Acc_OtpSendCooldownFmt", remaining);
                    dlg.IsPrimaryButtonEnabled = false;
                }
            }
            else
            {
                if (dlgCooldownTimer.IsEnabled)
                {
                    dlgCooldownTimer.Stop();
                }

                // After the cooldown the buttons come back only if no send is in progress.
                resendBtn.IsEnabled = !dlgSending;
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                if (dlgStep == 1)
                {
                    dlg.PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
                    dlg.IsPrimaryButtonEnabled = !dlgSending;
                }
            }
        }

        /// <summary>
        /// Each tick redraws the countdown, and the tick that finds it expired stops the timer.
        /// </summary>
        internal void CooldownTimer_Tick(object sender, object e)
        {
            UpdateCooldownUi();
        }

        internal void ShowStep(int step)
        {
            dlgStep = step;
            // The indicator shows step plus one out of a fixed three, so step 0 reads as step 1 of
            // 3.
            stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", step + 1, 3);
            step0Panel.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
            step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            // On step 0 the secondary text is empty, which hides the Back button.
            dlg.SecondaryButtonText = step > 0 ? LocalizationService.GetString("Acc_WizardBackBtn") : string.Empty;

            if (step == 0)
            {
                dlg.PrimaryButtonText = LocalizationService.GetString("Acc_RecoveryLookupBtn");
                // The primary button is re-enabled here because a cooldown on step 1 may have left
                // it disabled.
                dlg.IsPrimaryButtonEnabled = true;
                return;
            }

            if (step == 1)
            {
                dlg.PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
                // UpdateCooldownUi may overwrite the label just set with a countdown and disable
                // the button if a cooldown is still running.
                UpdateCooldownUi();
                return;
            }

            bool isRecoveryLogin = IsRecoveryLoginSelected();
            // Signing in with a recovery code needs no new password, so both password boxes are
            // hidden on that path.
            newPwdBox.Visibility = isRecoveryLogin ? Visibility.Collapsed : Visibility.Visible;
            confirmPwdBox.Visibility = isRecoveryLogin ? Visibility.Collapsed : Visibility.Visible;
            RecoveryChannelDto channel = GetSelectedChannel();
            otpSummaryText.Text = LocalizationService.Format("Acc_OtpSentFmt", channel?.Masked ?? string.Empty);
            dlg.PrimaryButtonText = LocalizationService.GetString(isRecoveryLogin ? "Acc_RecoveryConfirmBtn" : "Acc_SubmitReset");
            dlg.IsPrimaryButtonEnabled = true;
            UpdateCooldownUi();
            page.DispatcherQueue.TryEnqueue(() => otpBox.Focus(FocusState.Programmatic));
        }

        /// <summary>
        /// Returns true when the wizard may move to the code step: either a send completed through
        /// the captcha, or the server replied with a cooldown, in which case the countdown starts
        /// and the wizard still advances.
        /// </summary>
        internal async Task<bool> SendCodeAsync()
        {
            RecoveryChannelDto channel = GetSelectedChannel();
            if (channel == null || string.IsNullOrWhiteSpace(recoveryToken))
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrRecoverySessionExpired");
                return false;
            }

            string confirmEmail = confirmEmailBox.Text.Trim();
            // The address check only requires a non-blank value containing '@'; the server does
            // the real comparison with the masked address.
            if (string.IsNullOrWhiteSpace(confirmEmail) || !confirmEmail.Contains('@'))
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrInvalidEmail");
                return false;
            }

            AccountApiResult<AccountChallengeInfo> sent;
            if (IsRecoveryLoginSelected())
            {
                sent = await acc.StartRecoveryLoginSendCodeAsync(recoveryToken, confirmEmail);
            }
            else
            {
                sent = await acc.StartResetPasswordSendCodeAsync(recoveryToken, channel.Channel, confirmEmail);
            }

            if (sent.Code == OsmiumErrorCode.OtpCooldown)
            {
                // A positive RetryAfter sets the wait; a missing or zero value falls back to 60
                // seconds. A reply with 45 s puts the deadline 45 s from now.
                TimeSpan wait = sent.RetryAfter.HasValue && sent.RetryAfter.Value.TotalSeconds > 0d
                    ? sent.RetryAfter.Value
                    : TimeSpan.FromSeconds(60d);
                dlgCooldownUntil = DateTimeOffset.UtcNow.Add(wait);
                UpdateCooldownUi();
                feedbackText.Text = acc.FormatFriendlyError(sent.Code, sent.HttpStatusCode, sent.RetryAfter);
                return true;
            }

            // Without a captcha challenge the reply is formatted as feedback and false is
            // returned, keeping the wizard on step 1.
            if (!sent.RequiresCaptcha || sent.Challenge == null)
            {
                feedbackText.Text = acc.FormatFriendlyError(sent.Code, sent.HttpStatusCode, sent.RetryAfter);
                // These two codes make the recovery token unusable, so it is cleared and the
                // wizard returns to the lookup step.
                if (sent.Code == OsmiumErrorCode.RecoverySessionExpired || sent.Code == OsmiumErrorCode.EmailConfirmTooManyAttempts)
                {
                    recoveryToken = string.Empty;
                    ShowStep(0);
                }

                return false;
            }

            AccountApiResult<AccountOtpSentData> captchaResult = await CloudCaptchaWindow.ShowChallengeAsync<AccountOtpSentData>(acc, sent.Challenge);
            if (captchaResult == null)
            {
                feedbackText.Text = LocalizationService.GetString("Conn_CaptchaCancelled");
                return false;
            }

            if (captchaResult.Ok)
            {
                // A successful send through the captcha starts a fixed 60-second local cooldown
                // before another code can be requested.
                dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(60d);
                UpdateCooldownUi();
                feedbackText.Text = string.Empty;
                return true;
            }

            // A cooldown reported after the captcha uses the same RetryAfter rule, but returns
            // false so the wizard stays on step 1 with the countdown.
            if (captchaResult.Code == OsmiumErrorCode.OtpCooldown)
            {
                TimeSpan wait = captchaResult.RetryAfter.HasValue && captchaResult.RetryAfter.Value.TotalSeconds > 0d
                    ? captchaResult.RetryAfter.Value
                    : TimeSpan.FromSeconds(60d);
                dlgCooldownUntil = DateTimeOffset.UtcNow.Add(wait);
                UpdateCooldownUi();
            }

            feedbackText.Text = acc.FormatFriendlyError(captchaResult.Code, captchaResult.HttpStatusCode, captchaResult.RetryAfter);
            return false;
        }

        internal async void ResendButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during a send or before the deadline are ignored, which prevents overlapping
            // requests.
            if (dlgSending || dlgCooldownUntil > DateTimeOffset.UtcNow)
            {
                return;
            }

            dlgSending = true;
            resendBtn.IsEnabled = false;
            try
            {
                // The result is ignored because resending never changes the step, though
                // SendCodeAsync may itself return to step 0 when the session has expired.
                await SendCodeAsync();
            }
            finally
            {
                dlgSending = false;
                // Clearing the flag and redrawing re-enables the button unless the send started a
                // new cooldown.
                UpdateCooldownUi();
            }
        }

        /// <summary>
        /// Primary button of the recovery wizard: step 0 looks up the account, step 1 sends the
        /// code, step 2 resets the password or signs in with the code. Only step 2 can close the
        /// dialog; the caller reads loginSucceeded, resetSucceeded and pendingTwoFaToken.
        /// </summary>
        internal async void Dialog_PrimaryButtonClick(ContentDialog dialog, ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                feedbackText.Text = string.Empty;
                if (dlgStep == 0)
                {
                    // Lookup and send always cancel, so these steps never close the dialog.
                    args.Cancel = true;
                    string lookupEmail = lookupEmailBox.Text.Trim();
                    if (string.IsNullOrWhiteSpace(lookupEmail) || !lookupEmail.Contains('@'))
                    {
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrInvalidEmail");
                        return;
                    }

                    AccountApiResult<RecoveryLookupData> lookup = await acc.LookupAccountRecoveryAsync(lookupEmail);
                    // A lookup without channels leaves nothing to choose, so it counts as a failure.
                    if (!lookup.Ok || lookup.Data == null || lookup.Data.Channels.Count == 0)
                    {
                        feedbackText.Text = acc.FormatFriendlyError(lookup.Code, lookup.HttpStatusCode, lookup.RetryAfter);
                        return;
                    }

                    // A successful lookup replaces the token and channel list, and the combo is
                    // rebuilt from it in the same order.
                    recoveryToken = lookup.Data.RecoveryToken;
                    channels = lookup.Data.Channels;
                    channelCombo.Items.Clear();
                    foreach (RecoveryChannelDto ch in channels)
                    {
                        channelCombo.Items.Add(LocalizationService.Format(
                            string.Equals(ch.Channel, "recovery", StringComparison.OrdinalIgnoreCase)
                                ? "Acc_RecoveryChannelRecoveryFmt"
                                : "Acc_RecoveryChannelPrimaryFmt",
                            ch.Masked));
                    }

                    // Selecting the first channel raises SelectionChanged, which fills the hint.
                    channelCombo.SelectedIndex = 0;
                    ShowStep(1);
                    return;
                }

                if (dlgStep == 1)
                {
                    args.Cancel = true;
                    // The wizard advances only when SendCodeAsync returns true; on failure it
                    // stays here or has already been sent back to step 0.
                    if (await SendCodeAsync())
                    {
                        ShowStep(2);
                    }

                    return;
                }

                string otp = otpBox.Text.Trim();
                // Unlike the two-factor dialogs, the code is not stripped of non-digits, so "123
                // 456" is refused here.
                if (otp.Length != 6 || !otp.All(char.IsDigit))
                {
                    args.Cancel = true;
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrEnterOtpFirst");
                    return;
                }

                RecoveryChannelDto channel = GetSelectedChannel();
                // The token may have been cleared by an earlier expiry, in which case the wizard
                // restarts at lookup.
                if (channel == null || string.IsNullOrWhiteSpace(recoveryToken))
                {
                    args.Cancel = true;
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrRecoverySessionExpired");
                    ShowStep(0);
                    return;
                }

                // The confirm email from step 1 is sent again with the code and is expected to
                // match the address used to request it.
                string confirmEmail = confirmEmailBox.Text.Trim();
                int failCode;
                if (IsRecoveryLoginSelected())
                {
                    AccountApiResult<AccountLoginSessionData> login = await acc.ConfirmRecoveryLoginAsync(recoveryToken, confirmEmail, otp);
                    // A second factor is asked for after this dialog closes, since two dialogs
                    // cannot be open at once.
                    if (login.RequiresTwoFa && login.TwoFaChallenge != null)
                    {
                        // Neither success flag is set on this path; the caller recognises it by
                        // pendingTwoFaToken being set, and returning without Cancel closes the
                        // dialog.
                        pendingTwoFaToken = login.TwoFaChallenge.TwoFaToken;
                        return;
                    }

                    if (login.Ok && acc.IsLoggedIn)
                    {
                        loginSucceeded = true;
                        return;
                    }

                    failCode = login.Code;
                    feedbackText.Text = acc.FormatFriendlyError(login.Code, login.HttpStatusCode, login.RetryAfter);
                }
                else
                {
                    string newPwd = newPwdBox.Password;
                    // New passwords must be 8 to 128 characters inclusive: 7 characters are
                    // refused, 128 are accepted.
                    if (string.IsNullOrEmpty(newPwd) || newPwd.Length < 8 || newPwd.Length > 128)
                    {
                        args.Cancel = true;
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordLength");
                        return;
                    }

                    // Mismatch is checked only after the length rule, so a short password reports
                    // the length error first.
                    if (newPwd != confirmPwdBox.Password)
                    {
                        args.Cancel = true;
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordMismatch");
                        return;
                    }

                    AccountApiResult<object> reset = await acc.ConfirmResetPasswordAsync(recoveryToken, channel.Channel, confirmEmail, otp, newPwd);
                    if (reset.Ok)
                    {
                        resetSucceeded = true;
                        return;
                    }

                    failCode = reset.Code;
                    feedbackText.Text = acc.FormatFriendlyError(reset.Code, reset.HttpStatusCode, reset.RetryAfter);
                }

                // Both branches reach this point only on failure, with failCode taken from the
                // reply of the branch that ran.
                args.Cancel = true;
                // Code 3021 means the recovery token is gone, so the wizard starts over at lookup;
                // other errors stay on the code step for another try.
                if (failCode == OsmiumErrorCode.RecoverySessionExpired)
                {
                    recoveryToken = string.Empty;
                    ShowStep(0);
                }
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Back steps one page down and redraws the buttons through ShowStep; on step 0 the button
        /// is hidden, and a click there is not cancelled, so the dialog closes normally.
        /// </summary>
        internal void Dialog_SecondaryButtonClick(ContentDialog dialog, ContentDialogButtonClickEventArgs args)
        {
            if (dlgStep > 0)
            {
                args.Cancel = true;
                feedbackText.Text = string.Empty;
                ShowStep(dlgStep - 1);
            }
        }
    }
}
