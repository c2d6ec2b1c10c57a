/*
 * Builds and runs two two-step ContentDialogs on the account page: one sets a password after a
 * one-time code is sent for the confirmed primary email, and one adds or changes the recovery
 * email after checking the password and current email. Each click handler creates the controls,
 * gives them to a wizard object that holds that dialog's state (step, sending flag, cooldown
 * deadline and one-second timer), wires the wizard's handlers, then awaits ShowAsync and stops the
 * timer once the dialog closes. On step 0 the primary button sends the code: a start request, a
 * captcha window when the server asks for one, then a local cooldown of 60 seconds or the server's
 * RetryAfter. On success it moves to step 1, where the primary button checks the code and submits.
 * UpdateCooldownUi is where each wizard turns the cooldown deadline into button text and enabled
 * states.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Osmium.App.Services;
using Controls = Osmium.App.Controls;

namespace Osmium.App.Views;

/// <summary>
/// Account management page for login/register and account info display.
/// </summary>
public sealed partial class AccountPage : Page
{
    private sealed partial class StepAnimationGuard
    {
        /// <summary>
        /// Generation number captured when a step animation starts; it is compared with the
        /// wizard's counter.
        /// </summary>
        public int gen;
        public SetPasswordWizard wizard;

        /// <summary>
        /// True only while no later GoToStep call has incremented wizard.dlgAnimGen since gen was
        /// recorded.
        /// </summary>
        internal bool IsCurrentGeneration()
        {
            return gen == wizard.dlgAnimGen;
        }
    }

    /// <summary>
    /// Set-password dialog: step 0 confirms the primary email and sends a code, step 1 takes the
    /// code and the new password. The steps are run by SetPasswordWizard.
    /// </summary>
    private async void BtnSetPassword_Click(object sender, RoutedEventArgs e)
    {
        // Opens nothing while the page is busy, while the coordinator reports host streaming, or
        // before the page has a XamlRoot, which the dialog below needs.
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot == null) return;
        var acc = App.Engine.AccountService;
        // All controls are created up front and kept in the wizard so its handlers can reach them.
        // The one-second timer interval matches the whole-second countdown shown on the buttons,
        // and the code box's MaxLength of 6 matches the six-digit check made before submitting.
        var w = new SetPasswordWizard
        {
            acc = acc,
            page = this,
            dlgCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) },
            stepIndicator = new TextBlock { FontSize = 12 },
            confirmEmailBox = new TextBox { Header = LocalizationService.GetString("Acc_ConfirmEmailHeader"), PlaceholderText = LocalizationService.GetString("Acc_ConfirmEmailPlaceholder") },
            otpBox = new TextBox { Header = LocalizationService.GetString("Acc_RowOtp"), PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"), MaxLength = 6 },
            newPwdBox = new Controls.TogglePasswordBox { Header = LocalizationService.GetString("Acc_LblNewPassword"), PlaceholderText = LocalizationService.GetString("Acc_PhNewPwd") },
            confirmPwdBox = new Controls.TogglePasswordBox { Header = LocalizationService.GetString("Acc_LblNewPassword2"), PlaceholderText = LocalizationService.GetString("Acc_PhConfirmPwd") },
            resendBtn = new Button { Content = LocalizationService.GetString("Acc_WizardResendBtn") },
            feedbackText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap },
            step0Transform = new TranslateTransform(),
            step1Transform = new TranslateTransform(),
        };
        // Lets a user who already holds a code go straight to step 1 without a new send; the
        // cooldown is left as it is.
        var haveCodeBtn = new Button { Content = LocalizationService.GetString("Acc_WizardHaveOtpBtn") };
        w.step0Panel = new StackPanel
        {
            Spacing = 10,
            RenderTransform = w.step0Transform,
            Children = { new TextBlock { Text = LocalizationService.Format("Acc_ConfirmPrimaryEmailHintFmt", acc.CurrentEmail), TextWrapping = TextWrapping.Wrap }, w.confirmEmailBox, haveCodeBtn },
        };
        // Step 1 starts collapsed. Each panel has its own TranslateTransform, and both transforms
        // are handed to AnimateHorizontalSwap.
        w.step1Panel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed, RenderTransform = w.step1Transform, Children = { w.otpBox, w.newPwdBox, w.confirmPwdBox, w.resendBtn } };
        // Both steps share one clipped grid cell so they can slide over each other.
        var slideHost = new Grid { Children = { w.step0Panel, w.step1Panel } };
        slideHost.SizeChanged += SlideHost_SizeChanged;
        // Primary is the default button, so Enter runs OnPrimaryButtonClick. The primary text is
        // not set here; GoToStep(0) sets it through UpdateCooldownUi.
        w.dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Acc_SetPasswordBtn"),
            Content = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400, Children = { w.stepIndicator, slideHost, w.feedbackText } },
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Handlers are attached before GoToStep(0), because that call may start the timer and sets
        // the button texts they depend on.
        w.dlgCooldownTimer.Tick += w.OnCooldownTimerTick;
        haveCodeBtn.Click += w.OnHaveCodeClicked;
        w.resendBtn.Click += w.OnResendClicked;
        w.dlg.SecondaryButtonClick += w.OnSecondaryButtonClick;
        w.dlg.PrimaryButtonClick += w.OnPrimaryButtonClick;
        // With dlgStep still 0, forward is false, the indicator shows step 1 of 2, and the Back
        // text is empty, which hides that button. The cooldown deadline still holds its default
        // value, far in the past, so remaining is 0 and the primary button shows the send-and-next
        // text.
        w.GoToStep(0);
        try
        {
            await w.dlg.ShowAsync();
        }
        finally
        {
            // Stops the timer however the dialog closes, so no further ticks touch the dialog's
            // controls.
            w.dlgCooldownTimer.Stop();
        }
    }

    /// <summary>
    /// Add or change the recovery email: step 0 takes the password, the current email and the
    /// recovery address and sends a code to it, step 1 takes the code. The steps are run by
    /// BindRecoveryEmailWizard.
    /// </summary>
    private async void BtnManageRecoveryEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot == null) return;
        var acc = App.Engine.AccountService;
        // This wizard has no GoToStep, so the indicator text for step 1 of 2 is set here, and
        // OnPrimaryButtonClick and OnSecondaryButtonClick change it later.
        var w = new BindRecoveryEmailWizard
        {
            acc = acc,
            page = this,
            dlgCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) },
            stepIndicator = new TextBlock { FontSize = 12, Text = LocalizationService.Format("Acc_StepProgressFmt", 1, 2) },
            pwdBox = new Controls.TogglePasswordBox { Header = LocalizationService.GetString("Acc_RowPassword"), PlaceholderText = LocalizationService.GetString("Acc_PasswordPlaceholder") },
            currentEmailBox = new TextBox { Header = LocalizationService.GetString("Acc_ConfirmCurrentEmailHeader"), PlaceholderText = LocalizationService.GetString("Acc_ConfirmEmailPlaceholder") },
            recoveryEmailBox = new TextBox { Header = LocalizationService.GetString("Acc_RecoveryEmailHeader"), PlaceholderText = LocalizationService.GetString("Acc_RecoveryEmailPlaceholder") },
            otpSummaryText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap },
            otpBox = new TextBox { Header = LocalizationService.GetString("Acc_RowOtp"), PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"), MaxLength = 6 },
            resendBtn = new Button { Content = LocalizationService.GetString("Acc_WizardResendBtn") },
            feedbackText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap },
        };
        // Steps are switched only through Visibility, with no transforms or animation.
        w.step0Panel = new StackPanel { Spacing = 10, Children = { w.pwdBox, w.currentEmailBox, w.recoveryEmailBox } };
        w.step1Panel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed, Children = { w.otpSummaryText, w.otpBox, w.resendBtn } };
        w.dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString(acc.HasRecoveryEmail ? "Acc_RecoveryEmailChangeTitle" : "Acc_RecoveryEmailAddTitle"),
            Content = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400, Children = { w.stepIndicator, w.step0Panel, w.step1Panel, w.feedbackText } },
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        w.dlgCooldownTimer.Tick += w.OnCooldownTimerTick;
        w.resendBtn.Click += w.OnResendClicked;
        w.dlg.SecondaryButtonClick += w.OnSecondaryButtonClick;
        w.dlg.PrimaryButtonClick += w.OnPrimaryButtonClick;
        // Sets the initial send-and-next text and enabled state of the primary button. The
        // deadline has its default value, so there is no cooldown yet.
        w.UpdateCooldownUi();
        try
        {
            await w.dlg.ShowAsync();
        }
        finally
        {
            w.dlgCooldownTimer.Stop();
        }
    }

    /// <summary>
    /// State and controls for the set-password dialog. The fields are public so the click handler
    /// can fill them in its object initializer. The wizard lives as long as its handlers stay
    /// attached to the dialog, the buttons and the timer.
    /// </summary>
    private sealed class SetPasswordWizard
    {
        /// <summary>
        /// Moment until which sending is blocked. Its default value lies in the past, so a new
        /// wizard has no cooldown.
        /// </summary>
        public DateTimeOffset dlgCooldownUntil;
        public DispatcherTimer dlgCooldownTimer;
        public Button resendBtn;
        /// <summary>
        /// Current step, 0 (confirm email and send) or 1 (code and new password). UpdateCooldownUi
        /// changes the primary button only while this is 0.
        /// </summary>
        public int dlgStep;
        public ContentDialog dlg;
        /// <summary>
        /// True only while OnResendClicked is waiting on SendCodeAsync. It keeps the resend button
        /// off even after the cooldown ends.
        /// </summary>
        public bool dlgSending;
        public TextBlock stepIndicator;
        /// <summary>
        /// Incremented by every GoToStep, so an animation started earlier can tell that a newer
        /// step change has replaced it.
        /// </summary>
        public int dlgAnimGen;
        public StackPanel step0Panel;
        public TranslateTransform step0Transform;
        public StackPanel step1Panel;
        public TranslateTransform step1Transform;
        public AccountPage page;
        public TextBox otpBox;
        public TextBlock feedbackText;
        public TextBox confirmEmailBox;
        public AccountService acc;
        public Controls.TogglePasswordBox newPwdBox;
        public Controls.TogglePasswordBox confirmPwdBox;

        /// <summary>
        /// Rounds the time left up to whole seconds and never lets it go below zero. For example,
        /// 12.3 s left shows 13, and a deadline 5 s past shows 0. While time remains it keeps the
        /// timer running and disables the send buttons. Once the time is up it stops the timer and
        /// re-enables the buttons unless a send is in progress. On step 1 the primary button is the
        /// Save button, so it is left alone.
        /// </summary>
        internal void UpdateCooldownUi()
        {
            int remaining = (int)Math.Max(0d, Math.Ceiling((dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds));
            if (remaining > 0)
            {
                if (!dlgCooldownTimer.IsEnabled)
                {
                    dlgCooldownTimer.Start();
                }
                resendBtn.IsEnabled = false;
                resendBtn.Content = LocalizationService.Format("Acc_OtpResendCooldownFmt", new object[] { remaining });
                if (dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.Format("Acc_OtpSendCooldownFmt", new object[] { remaining });
                    dlg.IsPrimaryButtonEnabled = false;
                }
            }
            else
            {
                if (dlgCooldownTimer.IsEnabled)
                {
                    dlgCooldownTimer.Stop();
                }
                // A resend that is still waiting keeps the button disabled when the countdown
                // ends. OnResendClicked's finally calls this method again.
                resendBtn.IsEnabled = !dlgSending;
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                if (dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
                    dlg.IsPrimaryButtonEnabled = !dlgSending;
                }
            }
        }

        internal void OnCooldownTimerTick(object sender, object e)
        {
            UpdateCooldownUi();
        }

        /// <summary>
        /// Direction is taken before dlgStep is overwritten. For example, going from 0 to 1 is
        /// forward, and Back from 1 to 0 is not.
        /// </summary>
        internal void GoToStep(int nextStep)
        {
            bool forward = nextStep > dlgStep;
            dlgStep = nextStep;
            // The indicator is one-based over two steps, so dlgStep 1 shows step 2 of 2.
            stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", new object[] { dlgStep + 1, 2 });
            dlg.SecondaryButtonText = dlgStep == 1 ? LocalizationService.GetString("Acc_WizardBackBtn") : string.Empty;
            // Step 1 always enables the Save button. UpdateCooldownUi, which runs next, only
            // updates resend there. Going back to step 0 lets UpdateCooldownUi restore the send
            // button's text and state from the cooldown.
            if (dlgStep == 1)
            {
                dlg.PrimaryButtonText = LocalizationService.GetString("Acc_SaveBtn");
                dlg.IsPrimaryButtonEnabled = true;
            }
            UpdateCooldownUi();

            // The lambdas below capture this gen. Each returns false once a later GoToStep has
            // incremented dlgAnimGen.
            int gen = ++dlgAnimGen;
            if (dlgStep == 1)
            {
                // The outgoing panel and its transform come first and the incoming ones second.
                // The code-box focus is queued on the page's dispatcher, so it runs after this
                // method returns.
                AnimateHorizontalSwap(step0Panel, step0Transform, step1Panel, step1Transform, forward, () => gen == dlgAnimGen, 44d);
                page.DispatcherQueue.TryEnqueue(() => otpBox.Focus(FocusState.Programmatic));
                return;
            }
            AnimateHorizontalSwap(step1Panel, step1Transform, step0Panel, step0Transform, forward, () => gen == dlgAnimGen, 44d);
        }

        /// <summary>
        /// Clears old messages, such as a send error, before moving on without sending.
        /// </summary>
        internal void OnHaveCodeClicked(object sender, RoutedEventArgs e)
        {
            feedbackText.Text = string.Empty;
            GoToStep(1);
        }

        /// <summary>
        /// Returns true when the dialog may move to step 1: after a captcha that sent the code, or
        /// when the start request reports a cooldown. False keeps the dialog on its step with a
        /// message in feedbackText. The email check only requires trimmed, non-blank text
        /// containing '@'.
        /// </summary>
        internal async Task<bool> SendCodeAsync()
        {
            string email = confirmEmailBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrInvalidEmail");
                return false;
            }

            AccountApiResult<AccountChallengeInfo> start = await acc.StartSetPasswordSendCodeAsync(email);
            if (start.Code == OsmiumErrorCode.OtpCooldown)
            {
                // A positive RetryAfter from the server sets the wait. A missing or zero value
                // falls back to 60 s, so for example a 0 s RetryAfter still blocks sending for a
                // minute.
                TimeSpan delay = start.RetryAfter is { TotalSeconds: > 0d } retry ? retry : TimeSpan.FromSeconds(60d);
                dlgCooldownUntil = DateTimeOffset.UtcNow.Add(delay);
                UpdateCooldownUi();
                feedbackText.Text = acc.FormatFriendlyError(start.Code, start.HttpStatusCode, null);
                return true;
            }
            // Continues only when the server asks for a captcha and supplies a challenge. Every
            // other start result is shown through FormatFriendlyError and returns false.
            if (!start.RequiresCaptcha || start.Challenge is null)
            {
                feedbackText.Text = acc.FormatFriendlyError(start.Code, start.HttpStatusCode, start.RetryAfter);
                return false;
            }

            // A null result means the captcha window closed without an answer.
            AccountApiResult<AccountOtpSentData> sent = await CloudCaptchaWindow.ShowChallengeAsync<AccountOtpSentData>(acc, start.Challenge);
            if (sent is null)
            {
                feedbackText.Text = LocalizationService.GetString("Conn_CaptchaCancelled");
                return false;
            }
            if (sent.Ok)
            {
                // A successful send starts a local 60-second cooldown, shown on both send buttons.
                dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(60d);
                UpdateCooldownUi();
                feedbackText.Text = LocalizationService.Format("Acc_OtpSentFmt", new object[] { acc.CurrentEmail });
                return true;
            }
            // A cooldown reported after the captcha sets the deadline, but unlike the start case
            // it returns false, so the dialog stays on step 0.
            if (sent.Code == OsmiumErrorCode.OtpCooldown)
            {
                TimeSpan delay = sent.RetryAfter is { TotalSeconds: > 0d } retry ? retry : TimeSpan.FromSeconds(60d);
                dlgCooldownUntil = DateTimeOffset.UtcNow.Add(delay);
                UpdateCooldownUi();
            }
            feedbackText.Text = acc.FormatFriendlyError(sent.Code, sent.HttpStatusCode, sent.RetryAfter);
            return false;
        }

        /// <summary>
        /// Ignored while a send is in progress or the cooldown is still running. The button is
        /// disabled right away so repeat clicks cannot start a second send. The bool result is not
        /// used because the button sits on step 1, so no step change follows.
        /// </summary>
        internal async void OnResendClicked(object sender, RoutedEventArgs e)
        {
            if (dlgSending || dlgCooldownUntil > DateTimeOffset.UtcNow)
            {
                return;
            }
            dlgSending = true;
            resendBtn.IsEnabled = false;
            try
            {
                await SendCodeAsync();
            }
            finally
            {
                dlgSending = false;
                UpdateCooldownUi();
            }
        }

        /// <summary>
        /// The Back button has text only on step 1. Setting Cancel keeps the dialog open, because a
        /// ContentDialog button click otherwise closes it.
        /// </summary>
        internal void OnSecondaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (dlgStep == 1)
            {
                args.Cancel = true;
                GoToStep(0);
            }
        }

        /// <summary>
        /// The deferral holds the dialog open until the async checks finish. Every failing path
        /// sets Cancel so the dialog stays open; only a successful submit leaves Cancel false, and
        /// the dialog then closes when the deferral completes.
        /// </summary>
        internal async void OnPrimaryButtonClick(ContentDialog dialog, ContentDialogButtonClickEventArgs args)
        {
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                if (dlgStep == 0)
                {
                    args.Cancel = true;
                    if (await SendCodeAsync())
                    {
                        GoToStep(1);
                    }
                    return;
                }

                string otp = otpBox.Text.Trim();
                // The code must be exactly six characters after trimming, and each must pass
                // char.IsDigit, which accepts any Unicode decimal digit.
                if (otp.Length != 6 || !otp.All(char.IsDigit))
                {
                    args.Cancel = true;
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrEnterOtpFirst");
                    return;
                }

                string password = newPwdBox.Password;
                // The length must be 8 to 128 characters inclusive. For example, 7 characters is
                // rejected and 128 is accepted.
                if (string.IsNullOrEmpty(password) || password.Length < 8 || password.Length > 128)
                {
                    args.Cancel = true;
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordLength");
                    return;
                }
                if (password != confirmPwdBox.Password)
                {
                    args.Cancel = true;
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordMismatch");
                    return;
                }

                // Sends the code and the new password. On failure the dialog stays open with the
                // server's message, so the user can fix the input and try again.
                AccountApiResult<AccountPasswordSetData> result = await acc.ConfirmSetPasswordAsync(otp, password);
                if (!result.Ok)
                {
                    args.Cancel = true;
                    feedbackText.Text = acc.FormatFriendlyError(result.Code, result.HttpStatusCode, result.RetryAfter);
                }
                else
                {
                    page.ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgPasswordSetSuccess"));
                    page.RefreshViewState();
                    // Starts the signaling status sync and does not wait for it, so the dialog can
                    // close immediately.
                    _ = App.Engine.SyncSignalingStatusAsync();
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>
    /// State and controls for the recovery-email dialog. It keeps the same cooldown and sending
    /// rules as SetPasswordWizard but switches steps by Visibility, without animation or a
    /// generation counter.
    /// </summary>
    private sealed class BindRecoveryEmailWizard
    {
        public DateTimeOffset dlgCooldownUntil;
        public DispatcherTimer dlgCooldownTimer;
        public Button resendBtn;
        public int dlgStep;
        public ContentDialog dlg;
        public bool dlgSending;
        public Controls.TogglePasswordBox pwdBox;
        public TextBox currentEmailBox;
        public TextBox recoveryEmailBox;
        public TextBlock feedbackText;
        public AccountService acc;
        public TextBlock stepIndicator;
        public StackPanel step0Panel;
        public StackPanel step1Panel;
        public TextBlock otpSummaryText;
        public AccountPage page;
        public TextBox otpBox;

        internal void UpdateCooldownUi()
        {
            int remaining = (int)Math.Max(0d, Math.Ceiling((dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds));
            if (remaining > 0)
            {
                if (!dlgCooldownTimer.IsEnabled)
                {
                    dlgCooldownTimer.Start();
                }
                resendBtn.IsEnabled = false;
                resendBtn.Content = LocalizationService.Format("Acc_OtpResendCooldownFmt", new object[] { remaining });
                if (dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.Format("Acc_OtpSendCooldownFmt", new object[] { remaining });
                    dlg.IsPrimaryButtonEnabled = false;
                }
            }
            else
            {
                if (dlgCooldownTimer.IsEnabled)
                {
                    dlgCooldownTimer.Stop();
                }
                resendBtn.IsEnabled = !dlgSending;
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                if (dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
                    dlg.IsPrimaryButtonEnabled = !dlgSending;
                }
            }
        }

        internal void OnCooldownTimerTick(object sender, object e)
        {
            UpdateCooldownUi();
        }

        internal async Task<bool> SendCodeAsync()
        {
            string password = pwdBox.Password;
            string currentEmail = currentEmailBox.Text.Trim();
            string recMail = recoveryEmailBox.Text.Trim();
            // Only a minimum length of 8 is checked here. The server judges whether the password
            // is correct.
            if (string.IsNullOrEmpty(password) || password.Length < 8)
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordLength");
                return false;
            }
            // Both the current and the recovery address need trimmed, non-blank text containing
            // '@'. Either one failing shows the same message.
            if (string.IsNullOrWhiteSpace(currentEmail) || !currentEmail.Contains('@') || string.IsNullOrWhiteSpace(recMail) || !recMail.Contains('@'))
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrInvalidEmail");
                return false;
            }

            AccountApiResult<AccountChallengeInfo> start = await acc.StartBindRecoveryEmailSendCodeAsync(password, currentEmail, recMail);
            if (start.Code == OsmiumErrorCode.OtpCooldown)
            {
                // Same rule as the set-password wizard: a positive RetryAfter sets the wait,
                // otherwise 60 s. The dialog may still move to step 1.
                TimeSpan delay = start.RetryAfter is { TotalSeconds: > 0d } retry ? retry : TimeSpan.FromSeconds(60d);
                dlgCooldownUntil = DateTimeOffset.UtcNow.Add(delay);
                UpdateCooldownUi();
                feedbackText.Text = acc.FormatFriendlyError(start.Code, start.HttpStatusCode, null);
                return true;
            }
            if (!start.RequiresCaptcha || start.Challenge is null)
            {
                feedbackText.Text = acc.FormatFriendlyError(start.Code, start.HttpStatusCode, start.RetryAfter);
                return false;
            }

            AccountApiResult<AccountOtpSentData> sent = await CloudCaptchaWindow.ShowChallengeAsync<AccountOtpSentData>(acc, start.Challenge);
            if (sent is null)
            {
                feedbackText.Text = LocalizationService.GetString("Conn_CaptchaCancelled");
                return false;
            }
            // The sent message names the recovery address, which is where this code goes.
            if (sent.Ok)
            {
                dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(60d);
                UpdateCooldownUi();
                feedbackText.Text = LocalizationService.Format("Acc_OtpSentFmt", new object[] { recMail });
                return true;
            }
            // Any failed captcha result is reported and the dialog stays on step 0.
            feedbackText.Text = acc.FormatFriendlyError(sent.Code, sent.HttpStatusCode, sent.RetryAfter);
            return false;
        }

        internal async void OnResendClicked(object sender, RoutedEventArgs e)
        {
            if (dlgSending || dlgCooldownUntil > DateTimeOffset.UtcNow)
            {
                return;
            }
            dlgSending = true;
            resendBtn.IsEnabled = false;
            try
            {
                await SendCodeAsync();
            }
            finally
            {
                dlgSending = false;
                UpdateCooldownUi();
            }
        }

        /// <summary>
        /// Back undoes the step-1 changes made in OnPrimaryButtonClick. UpdateCooldownUi then sets
        /// the step-0 primary text and enabled state from the remaining cooldown.
        /// </summary>
        internal void OnSecondaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (dlgStep == 1)
            {
                args.Cancel = true;
                dlgStep = 0;
                stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", new object[] { 1, 2 });
                step0Panel.Visibility = Visibility.Visible;
                step1Panel.Visibility = Visibility.Collapsed;
                dlg.SecondaryButtonText = string.Empty;
                UpdateCooldownUi();
            }
        }

        /// <summary>
        /// Same deferral and Cancel pattern as the set-password dialog. A successful step-0 send
        /// switches to step 1 here, without GoToStep.
        /// </summary>
        internal async void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                if (dlgStep == 0)
                {
                    args.Cancel = true;
                    if (await SendCodeAsync())
                    {
                        dlgStep = 1;
                        stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", new object[] { 2, 2 });
                        // Reads the recovery address again from its box, which keeps its text
                        // while collapsed. It is the same trimmed value SendCodeAsync used unless
                        // the user goes Back and edits it.
                        otpSummaryText.Text = LocalizationService.Format("Acc_OtpSentFmt", new object[] { recoveryEmailBox.Text.Trim() });
                        step0Panel.Visibility = Visibility.Collapsed;
                        step1Panel.Visibility = Visibility.Visible;
                        dlg.SecondaryButtonText = LocalizationService.GetString("Acc_WizardBackBtn");
                        dlg.PrimaryButtonText = LocalizationService.GetString("Acc_SaveBtn");
                        dlg.IsPrimaryButtonEnabled = true;
                        page.DispatcherQueue.TryEnqueue(() => otpBox.Focus(FocusState.Programmatic));
                    }
                    return;
                }

                string otp = otpBox.Text.Trim();
                if (otp.Length != 6 || !otp.All(char.IsDigit))
                {
                    args.Cancel = true;
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrEnterOtpFirst");
                    return;
                }

                // Sends the password and recovery address from step 0 again, together with the
                // code, instead of reusing values saved at send time.
                AccountApiResult<AccountRecoveryEmailUpdateData> result = await acc.ConfirmBindRecoveryEmailAsync(pwdBox.Password, recoveryEmailBox.Text.Trim(), otp);
                if (!result.Ok)
                {
                    args.Cancel = true;
                    feedbackText.Text = acc.FormatFriendlyError(result.Code, result.HttpStatusCode, result.RetryAfter);
                }
                else
                {
                    page.ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgRecoveryEmailUpdated"));
                    page.RefreshViewState();
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    private sealed partial class PasswordEmailWizard
    {
        /// <summary>
        /// Field set like the two wizards above: cooldown deadline, timer, step, sending flag and
        /// dialog controls.
        /// </summary>
        public DateTimeOffset dlgCooldownUntil;
        public DispatcherTimer dlgCooldownTimer;
        public Button resendBtn;
        public int dlgStep;
        public ContentDialog dlg;
        public bool dlgSending;
        public Controls.TogglePasswordBox pwdBox;
        public TextBox confirmEmailBox;
        public TextBlock feedbackText;
        public AccountService acc;
        public TextBlock stepIndicator;
        public StackPanel step0Panel;
        public StackPanel step1Panel;
        public AccountPage page;
        public TextBox otpBox;
        /// <summary>
        /// Holds a delegate of the type that DispatcherQueue.TryEnqueue accepts.
        /// </summary>
        public DispatcherQueueHandler focusOtpHandler;

        /// <summary>
        /// Same cooldown display rules as the other two wizards: whole seconds rounded up, the
        /// timer runs only while time remains, and the primary button changes only on step 0.
        /// </summary>
        internal void UpdateCooldownUi()
        {
            int remaining = (int)Math.Max(0d, Math.Ceiling((dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds));
            if (remaining > 0)
            {
                if (!dlgCooldownTimer.IsEnabled)
                {
                    dlgCooldownTimer.Start();
                }
                resendBtn.IsEnabled = false;
                resendBtn.Content = LocalizationService.Format("Acc_OtpResendCooldownFmt", new object[] { remaining });
                if (dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.Format("Acc_OtpSendCooldownFmt", new object[] { remaining });
                    dlg.IsPrimaryButtonEnabled = false;
                }
            }
            else
            {
                if (dlgCooldownTimer.IsEnabled)
                {
                    dlgCooldownTimer.Stop();
                }
                resendBtn.IsEnabled = !dlgSending;
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                if (dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
                    dlg.IsPrimaryButtonEnabled = !dlgSending;
                }
            }
        }
    }
}
