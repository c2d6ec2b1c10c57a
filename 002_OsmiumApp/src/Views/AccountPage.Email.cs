/*
 * Runs a two-step modal dialog that adds or changes the account e-mail. Step 0 collects the new
 * address, plus the current address and password when changing, and requests a verification code.
 * A captcha window opens when the server asks for one. Step 1 takes the code and confirms. Local
 * functions share closure state: the current step, a sending flag, a cooldown deadline and a
 * one-second timer that keeps the resend button and the step-0 primary button labels current. The
 * primary button advances from step 0 only when a send succeeds or is on cooldown, and the dialog
 * closes only when confirmation succeeds. Closing the dialog stops and unhooks the timer.
 */
using System;
using System.Runtime.CompilerServices;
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
    // Email edit flow (current password + new email)
    // ─────────────────────────────────────────────────────────

    private async System.Threading.Tasks.Task ShowEmailDialogAsync(bool isAddEmail)
    {
        // The same dialog serves both modes; only the title resource and the step-0 fields differ.
        var titleRes = isAddEmail ? "Acc_SectionBindEmail" : "Acc_SectionChangeEmail";
        // All dialog content is added to dlgStack, which CreateModalCard hands back through its
        // out parameter.
        var dlgCard = CreateModalCard(titleRes, out var dlgStack);

        var dlg = new ContentDialog
        {
            Content = dlgCard,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        // The step panels and transforms are assigned just below, before any step change;
        // applyStep relies on that when it uses the `!` operator on them.
        StackPanel? step0Panel = null;
        Microsoft.UI.Xaml.Media.TranslateTransform? step0Transform = null;
        StackPanel? step1Panel = null;
        Microsoft.UI.Xaml.Media.TranslateTransform? step1Transform = null;

        // This caption is rewritten by applyStep as "step N of 2".
        var stepIndicator = AddStepProgressCaption(dlgStack);

        step0Panel = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Spacing = 0 };
        step0Transform = new Microsoft.UI.Xaml.Media.TranslateTransform { X = 0 };
        step0Panel.RenderTransform = step0Transform;

        // In add mode the current-account label, its box and the password field are never added,
        // so step 0 shows only the new-address field.
        if (!isAddEmail)
            step0Panel.Children.Add(new TextBlock { Text = LocalizationService.GetString("Acc_CurrentAccount"), Style = (Style)Application.Current.Resources["OsmiumLabelStyle"] });
        // The box is created in both modes because SendChangeEmailOtpAsync reads it whenever the
        // mode is change.
        var currentEmailBox = new TextBox
        {
            Text = isAddEmail ? "" : _session.Email,
            IsReadOnly = !isAddEmail,
            Foreground = isAddEmail 
                ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["OsmiumTerminalAmberBrush"] 
                : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["OsmiumTerminalTextSecondaryBrush"],
            VerticalAlignment = VerticalAlignment.Top,
            MinHeight = OsmiumCompactControlMetrics.SingleLineTextBoxMinHeight,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 8)
        };
        TerminalControlAutomation.SetLogicalText(currentEmailBox, isAddEmail ? "" : _session.Email);
        if (!isAddEmail)
        {
            step0Panel.Children.Add(currentEmailBox);
        }

        if (!isAddEmail)
            step0Panel.Children.Add(new TextBlock { Text = LocalizationService.GetString("Acc_CurrentPassword"), Style = (Style)Application.Current.Resources["OsmiumLabelStyle"] });
        // Created in both modes; its Password is read only when changing, and null is sent when
        // adding.
        var pwdBox = new TogglePasswordBox { Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 12) };
        if (!isAddEmail)
        {
            step0Panel.Children.Add(pwdBox);
        }

        step0Panel.Children.Add(new TextBlock { Text = LocalizationService.GetString("Acc_NextEmail"), Style = (Style)Application.Current.Resources["OsmiumLabelStyle"] });
        var newEmailBox = new TextBox 
        { 
            VerticalAlignment = VerticalAlignment.Top,
            MinHeight = OsmiumCompactControlMetrics.SingleLineTextBoxMinHeight,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 0)
        };
        step0Panel.Children.Add(newEmailBox);
        dlgStack.Children.Add(step0Panel);

        // Step 1 starts collapsed and offset 44 px to the right so the horizontal swap can slide
        // it in; the finally block puts X back to 44.
        step1Panel = new StackPanel { Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Top, Spacing = 6 };
        step1Transform = new Microsoft.UI.Xaml.Media.TranslateTransform { X = 44 };
        step1Panel.RenderTransform = step1Transform;

        var dlgTargetHeader = new TextBlock { Text = LocalizationService.GetString(isAddEmail ? "Acc_BindEmailHeader" : "Acc_WizardNewEmail"), Style = (Style)Application.Current.Resources["OsmiumLabelStyle"] };
        var targetEmailSummary = new TextBlock { Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["OsmiumTerminalTextSecondaryBrush"] };
        var otpBox = new TextBox
        {
            PlaceholderText = LocalizationService.GetString("Acc_EmailCodePh"),
            VerticalAlignment = VerticalAlignment.Top,
            MinHeight = OsmiumCompactControlMetrics.SingleLineTextBoxMinHeight,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 4)
        };

        step1Panel.Children.Add(dlgTargetHeader);
        step1Panel.Children.Add(targetEmailSummary);
        step1Panel.Children.Add(otpBox);
        var feedbackText = new TextBlock { Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["OsmiumTerminalErrorBrush"], TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        var resendBtn = new Button
        {
            Style = (Style)Application.Current.Resources["OsmiumBracketLinkButtonStyle"],
            Tag = "SmallButton",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        ToolTipService.SetToolTip(resendBtn, LocalizationService.GetString("Acc_WizardResendHint"));
        AutomationProperties.SetName(resendBtn, LocalizationService.GetString("Acc_EmailResend"));
        step1Panel.Children.Add(resendBtn);

        dlgStack.Children.Add(step1Panel);
        // Feedback sits outside both step panels so it stays visible on either step.
        dlgStack.Children.Add(feedbackText);

        // MinValue means no cooldown, so refreshResendLabel computes zero seconds left and shows
        // the normal labels.
        var dlgCooldownUntil = DateTimeOffset.MinValue;
        var dlgCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // dlgStep is 0 or 1; dlgSending blocks a second send from the resend button while one is
        // in flight.
        int dlgStep = 0;
        bool dlgSending = false;
        EventHandler<object>? tickHandler = null;
        // Stops the timer and removes its tick handler so that no tick refreshes the labels after
        // the dialog has closed.
        void stopCooldownTimer()
        {
            if (dlgCooldownTimer.IsEnabled)
                dlgCooldownTimer.Stop();
            if (tickHandler != null)
                dlgCooldownTimer.Tick -= tickHandler;
            tickHandler = null;
        }

        void refreshResendLabel()
        {
            // Ceiling rounds a partial second up, so 59.2 s left shows 60 and 0.3 s shows 1. A
            // deadline already passed gives a negative span, which Max clamps to 0.
            var leftSec = (int)Math.Max(0, Math.Ceiling((dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds));
            if (leftSec > 0)
            {
                // The timer starts only while a countdown is running, and this method stops it
                // once the countdown reaches zero.
                if (!dlgCooldownTimer.IsEnabled)
                    dlgCooldownTimer.Start();
                resendBtn.IsEnabled = false;
                resendBtn.Content = LocalizationService.Format("Acc_OtpResendCooldownFmt", leftSec);
                // Only the step-0 primary button follows the cooldown; on step 1 that button is
                // Save, set by applyStep.
                if (dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.Format("Acc_OtpSendCooldownFmt", leftSec);
                    dlg.IsPrimaryButtonEnabled = false;
                }
                return;
            }

            if (dlgCooldownTimer.IsEnabled)
                dlgCooldownTimer.Stop();
            // After the cooldown, resend is re-enabled unless a send is still in progress.
            resendBtn.IsEnabled = !dlgSending;
            resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
            if (dlgStep == 0)
            {
                dlg.PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
                dlg.IsPrimaryButtonEnabled = !dlgSending;
            }
        }

        tickHandler = (_, _) => refreshResendLabel();
        dlgCooldownTimer.Tick += tickHandler;
        // Sets the initial labels before the dialog is shown; with the MinValue deadline the
        // primary button reads send-and-next.
        refreshResendLabel();

        // Each applyStep increments this counter. The predicate given to AnimateHorizontalSwap
        // compares it with the captured value, so it reports whether this swap is still the latest
        // step change.
        int dlgAnimGen = 0;

        void applyStep(int nextStep)
        {
            // Computed before dlgStep is overwritten; 0→1 is forward and 1→0 is backward.
            var forward = nextStep > dlgStep;
            dlgStep = nextStep;

            stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", dlgStep + 1, 2);

            // An empty text hides the ContentDialog secondary button, so Back exists only on step
            // 1.
            dlg.SecondaryButtonText = dlgStep == 1 ? LocalizationService.GetString("Acc_WizardBackBtn") : string.Empty;
            if (dlgStep == 1)
            {
                // Save is enabled whatever the cooldown state, since refreshResendLabel touches
                // the primary button only on step 0.
                dlg.PrimaryButtonText = LocalizationService.GetString("Acc_SaveBtn");
                dlg.IsPrimaryButtonEnabled = true;
            }
            // Returning to step 0 during a cooldown makes this call show the disabled countdown on
            // the primary button.
            refreshResendLabel();

            var animGeneration = ++dlgAnimGen;

            if (dlgStep == 1)
            {
                // The summary captures the trimmed new address at the moment of advancing.
                targetEmailSummary.Text = LocalizationService.GetString(isAddEmail ? "Acc_BindEmailHeader" : "Acc_WizardNewEmail") + ": " + newEmailBox.Text.Trim();
                AnimateHorizontalSwap(step0Panel!, step0Transform!, step1Panel, step1Transform, forward,
                    () => animGeneration == dlgAnimGen);
                // Focus is queued on the dispatcher so it runs after the current handler has
                // finished.
                DispatcherQueue.TryEnqueue(() => otpBox.Focus(FocusState.Programmatic));
            }
            else
            {
                AnimateHorizontalSwap(step1Panel, step1Transform, step0Panel!, step0Transform!, forward,
                    () => animGeneration == dlgAnimGen);
                DispatcherQueue.TryEnqueue(() => newEmailBox.Focus(FocusState.Programmatic));
            }
        }

        /// Validates the step-0 input, then requests the e-mail code (with a captcha when required).
        /// Returns true when a code was sent or sending is on cooldown.
        async System.Threading.Tasks.Task<bool> SendChangeEmailOtpAsync()
        {
            // In add mode the password and current address are null and are passed on as null.
            var pwd = isAddEmail ? null : pwdBox.Password;
            var currentEmail = isAddEmail ? null : currentEmailBox.Text.Trim();
            var nextMail = newEmailBox.Text.Trim();

            // The eight-character minimum is checked only when changing, because add mode sends no
            // password.
            if (!isAddEmail && (string.IsNullOrEmpty(pwd) || pwd.Length < 8))
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordLength");
                return false;
            }
            // Address validation only requires non-blank text containing '@'.
            if (!isAddEmail && (string.IsNullOrWhiteSpace(currentEmail) || !currentEmail.Contains('@')))
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrInvalidEmail");
                return false;
            }
            if (string.IsNullOrWhiteSpace(nextMail) || !nextMail.Contains('@'))
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrInvalidEmail");
                return false;
            }

            var r = await _acc.StartChangeEmailSendCodeAsync(pwd, currentEmail, nextMail);
            // A cooldown counts as success so the wizard can move on to entering a code already
            // sent. The server's RetryAfter is used when it is positive, otherwise 60 s; for
            // example, 45 s gives a 45-second countdown.
            if (r.Code == OsmiumErrorCode.OtpCooldown)
            {
                dlgCooldownUntil = DateTimeOffset.UtcNow.Add(
                    r.RetryAfter is { TotalSeconds: > 0 } ra ? ra : TimeSpan.FromSeconds(60));
                refreshResendLabel();
                feedbackText.Text = _acc.FormatFriendlyError(r.Code, r.HttpStatusCode);
                return true;
            }
            // Only the captcha path can lead to a sent code here; any other result is shown as an
            // error and keeps step 0.
            if (!r.RequiresCaptcha || r.Challenge == null)
            {
                feedbackText.Text = _acc.FormatFriendlyError(r.Code, r.HttpStatusCode, r.RetryAfter);
                return false;
            }

            var send = await CloudCaptchaWindow.ShowChallengeAsync<AccountOtpSentData>(_acc, r.Challenge);
            // A null result from the captcha window is reported as a cancelled captcha.
            if (send == null)
            {
                feedbackText.Text = LocalizationService.GetString("Conn_CaptchaCancelled");
                return false;
            }
            if (send.Ok)
            {
                // A successful send starts a fixed 60-second client-side cooldown before
                // resending.
                dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(60);
                refreshResendLabel();
                feedbackText.Text = LocalizationService.Format("Acc_OtpSentFmt", nextMail);
                return true;
            }
            // Unlike a cooldown on the first request, a cooldown after the captcha returns false,
            // so the wizard stays on step 0 while the countdown runs.
            if (send.Code == OsmiumErrorCode.OtpCooldown)
            {
                dlgCooldownUntil = DateTimeOffset.UtcNow.Add(
                    send.RetryAfter is { TotalSeconds: > 0 } ra2 ? ra2 : TimeSpan.FromSeconds(60));
                refreshResendLabel();
            }
            feedbackText.Text = _acc.FormatFriendlyError(send.Code, send.HttpStatusCode, send.RetryAfter);
            return false;
        }

        resendBtn.Click += async (_, __) =>
        {
            // Ignores repeated clicks while a send is running or the countdown is active.
            if (dlgSending || dlgCooldownUntil > DateTimeOffset.UtcNow)
                return;
            dlgSending = true;
            resendBtn.IsEnabled = false;
            try
            {
                // The bool result is ignored here; the outcome reaches the user through
                // feedbackText, and the finally block re-enables the button or shows the
                // countdown.
                await SendChangeEmailOtpAsync();
            }
            finally
            {
                dlgSending = false;
                refreshResendLabel();
            }
        };

        dlg.SecondaryButtonClick += (_, args) =>
        {
            // Cancelling keeps the dialog open, so Back returns to step 0 instead of closing.
            if (dlgStep == 1)
            {
                args.Cancel = true;
                applyStep(0);
            }
        };

        dlg.PrimaryButtonClick += async (dialog, args) =>
        {
            // The deferral makes the dialog wait for this async handler before acting on
            // args.Cancel.
            var deferral = args.GetDeferral();
            try
            {
                if (dlgStep == 0)
                {
                    // Cancel is set before the await, so the dialog stays open on step 0 whatever
                    // the send returns.
                    args.Cancel = true;
                    var ok = await SendChangeEmailOtpAsync();
                    if (ok)
                        applyStep(1);
                    return;
                }

                // On step 1 the code is confirmed; when it succeeds, args.Cancel stays false and
                // the dialog closes.
                var res = await _acc.ConfirmChangeEmailAsync(
                    isAddEmail ? null : pwdBox.Password,
                    newEmailBox.Text,
                    otpBox.Text);
                if (res.Ok)
                {
                    ShowStatus(InfoBarSeverity.Success,
                        LocalizationService.GetString(isAddEmail ? "Acc_MsgEmailAddedNeedPwd" : "Acc_MsgEmailUpdated"));
                    RefreshViewState();
                    // The signaling status sync is started without awaiting it.
                    _ = App.Engine.SyncSignalingStatusAsync();
                }
                else
                {
                    // A failed confirmation keeps the dialog open on step 1 with the error shown.
                    args.Cancel = true;
                    feedbackText.Text = _acc.FormatFriendlyError(res.Code, res.HttpStatusCode, res.RetryAfter);
                }
            }
            finally
            {
                deferral.Complete();
            }
        };

        try
        {
            // ShowAsync completes when the dialog closes through any button.
            await dlg.ShowAsync();
        }
        finally
        {
            // Runs however the dialog closed: clears the flag, unhooks the timer and resets the
            // step-1 offset.
            dlgSending = false;
            stopCooldownTimer();
            if (step1Transform is not null)
                step1Transform.X = 44d;
        }
    }
}
