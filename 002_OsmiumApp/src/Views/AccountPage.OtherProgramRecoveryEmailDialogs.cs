/*
 * Two page methods each open a modal two-step dialog: one adds or replaces the account's recovery
 * email, the other removes it. In step 0 the user enters a password and confirms their primary
 * email, and the dialog asks AccountService to send a one-time code to the stored primary address.
 * In step 1 the user enters the code, and UpdateRecoveryEmailAsync is called with the values from
 * both steps. Each method builds its controls in code and shares a step index, a sending flag, a
 * cooldown deadline and a one-second timer through local closures. The primary-button handlers use
 * deferrals and e.Cancel to keep the dialog open between steps and after failures; on success the
 * dialog closes and the page's account state is refreshed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Osmium.App.Services;
using Windows.Foundation;
using KeyboardAccelerator = Microsoft.UI.Xaml.Input.KeyboardAccelerator;
using VirtualKey = Windows.System.VirtualKey;
using Osmium.App.Badges;
using Osmium.ProductDatabase;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Osmium.App.Views;

public sealed partial class AccountPage : Page
{
    /// <summary>
    /// Runs as async void from UI code, so it returns at the first await while the dialog stays
    /// open; all later work happens in the dialog's event handlers.
    /// </summary>
    private async void OpenRecoveryEmailDialog()
    {
        // No dialog opens while the page is busy or the host is streaming. A ContentDialog also
        // cannot be shown without a XamlRoot, so a page that is not in a visual tree is skipped.
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot == null) return;
        // A recovery email can only be added once the profile is complete.
        if (!App.Engine.AccountService.IsProfileComplete) return;

        // Read once when the dialog opens, so the title and the step-1 button stay on Change or
        // Add for the dialog's whole lifetime, even after a successful update.
        var hadRecoveryEmail = App.Engine.AccountService.HasRecoveryEmail;

        // Shared state across step 0 (password + OTP request) and step 1 (OTP submit).
        int dlgStep = 0;
        // Acts as a reentrancy guard: it is true while a send or submit is running.
        // UpdateResendState also reads it to keep the resend button disabled during a send.
        bool dlgSending = false;
        // MinValue means no cooldown is active. A deadline is set only by applySendResult.
        DateTimeOffset dlgCooldownUntil = DateTimeOffset.MinValue;
        // Ticks on the UI thread, so the tick handler can update the resend button directly. The
        // finally block after ShowAsync stops it.
        var dlgCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Declared before the handlers are wired so that the closures capture the variable; the
        // handlers themselves use the sender cast to ContentDialog.
        ContentDialog? dlg = null;

        // ---- Build UI ----

        var stepIndicator = new TextBlock
        {
            Text = LocalizationService.Format("Acc_StepProgressFmt", 1, 2),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        // Its Password is read again at step-1 submit, so whatever was typed in step 0 is sent
        // with the code.
        var pwdBox = new Controls.TogglePasswordBox
        {
            Header = LocalizationService.GetString("Acc_RowPassword"),
            PlaceholderText = LocalizationService.GetString("Acc_PasswordPlaceholder"),
        };

        // Shows the primary email stored on the account. That stored address, not the typed one,
        // receives the code.
        var primaryEmailHint = new TextBlock
        {
            Text = LocalizationService.Format("Acc_ConfirmPrimaryEmailHintFmt", App.Engine.AccountService.CurrentEmail),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        // Recipient of the OTP = the user's CURRENT primary email. They have to
        // prove ownership of it before swapping in a replacement.
        var currentEmailBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_ConfirmCurrentEmailHeader"),
            PlaceholderText = LocalizationService.GetString("Acc_ConfirmEmailPlaceholder"),
        };

        // New recovery address — no OTP required (the current email already proved
        // the user controls the account).
        var recoveryEmailBox = new TextBox
        {
            Header      = LocalizationService.GetString("Acc_RecoveryEmailHeader"),
            PlaceholderText = LocalizationService.GetString("Acc_RecoveryEmailPlaceholder"),
        };

        // Step-0 controls. The panel is only collapsed when moving to step 1, so the typed values
        // remain available for the final submit.
        var step0Panel = new StackPanel { Spacing = 10 };
        step0Panel.Children.Add(pwdBox);
        step0Panel.Children.Add(primaryEmailHint);
        step0Panel.Children.Add(currentEmailBox);
        step0Panel.Children.Add(recoveryEmailBox);

        var otpSummaryText = new TextBlock
        {
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
        };

        // MaxLength 12 caps the input. The code is trimmed and passed to the service as-is, with
        // no format check.
        var otpBox = new TextBox
        {
            Header          = LocalizationService.GetString("Acc_RowOtp"),
            PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"),
            MaxLength       = 12,
        };

        var resendBtn = new Button
        {
            Content            = LocalizationService.GetString("Acc_WizardResendBtn"),
            CornerRadius       = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        // Starts collapsed; it is swapped with step0Panel when a send succeeds and swapped back by
        // the Back button.
        var step1Panel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
        step1Panel.Children.Add(otpSummaryText);
        step1Panel.Children.Add(otpBox);
        step1Panel.Children.Add(resendBtn);

        // One feedback line serves both steps, and each handler clears it before it starts new
        // work.
        var feedbackText = new TextBlock
        {
            FontSize     = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth     = 380,
            Foreground   = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        // Children are added in display order: step indicator, the two step panels (only one
        // visible at a time), then feedback.
        var container = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400 };
        container.Children.Add(stepIndicator);
        container.Children.Add(step0Panel);
        container.Children.Add(step1Panel);
        container.Children.Add(feedbackText);

        // No SecondaryButtonText is set here, so the Back button is hidden until step 1 gives it
        // text. The dialog's theme follows the page's ActualTheme.
        dlg = new ContentDialog
        {
            XamlRoot          = XamlRoot,
            RequestedTheme    = ActualTheme,
            Title             = LocalizationService.GetString(hadRecoveryEmail ? "Acc_RecoveryEmailChangeTitle" : "Acc_RecoveryEmailAddTitle"),
            Content           = container,
            PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn"),
            CloseButtonText   = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton     = ContentDialogButton.Primary,
        };

        // ---- Helper functions (closures over step state + controls) ----

        System.Threading.Tasks.Task<API.EmailOtpSendResult> doSendOtpForCurrentEmail() =>
            App.Engine.AccountService.SendVerificationEmailAsync(App.Engine.AccountService.CurrentEmail);

        // Turns a send result into a resend deadline. CooldownSecondsRemaining takes priority over
        // ThresholdSecondsRemaining; for example, a cooldown of 0 and a threshold of 30 sets the
        // deadline to now + 30 s. When both are 0 the deadline is left as it was.
        void applySendResult(API.EmailOtpSendResult r)
        {
            if (r.CooldownSecondsRemaining > 0)
            {
                dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(r.CooldownSecondsRemaining);
                UpdateResendState();
                dlgCooldownTimer.Start();
            }
            else if (r.ThresholdSecondsRemaining > 0)
            {
                dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(r.ThresholdSecondsRemaining);
                UpdateResendState();
                dlgCooldownTimer.Start();
            }
        }

        // Truncates the seconds left to whole seconds, so 44.7 s shows 44. While the value is
        // above zero the button shows the countdown and stays disabled. Once it reaches zero the
        // normal label returns, and the button is enabled only if no send is running.
        void UpdateResendState()
        {
            var secs = (int)(dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds;
            if (secs > 0)
            {
                resendBtn.Content = LocalizationService.Format("Acc_WizardResendCooldownFmt", secs);
                resendBtn.IsEnabled = false;
            }
            else
            {
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                resendBtn.IsEnabled = !dlgSending;
            }
        }

        // Both error helpers write to the same feedbackText and switch it to the critical brush.
        // The step-0 and step-1 names only mark where each is called.
        void ShowStep0FeedbackError(string msg)
        {
            feedbackText.Text       = msg;
            feedbackText.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
        }

        void ShowStep1FeedbackError(string msg)
        {
            feedbackText.Text       = msg;
            feedbackText.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
        }

        // ---- Event wiring ----

        dlgCooldownTimer.Tick += (_, _) =>
        {
            // Refreshes the countdown every second and stops the timer once the deadline has
            // passed, so an idle dialog does no repeated work.
            UpdateResendState();
            if ((dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds <= 0)
                dlgCooldownTimer.Stop();
        };

        // Resend works only on step 1, where the button is visible. Setting dlgSending first
        // blocks double clicks and, through UpdateResendState, disables the button while the
        // request is in flight.
        resendBtn.Click += async (_, _) =>
        {
            if (dlgSending) return;
            dlgSending = true;
            UpdateResendState();
            feedbackText.Text = LocalizationService.GetString("Acc_WizardOtpSending");
            try
            {
                // Like every send here, this goes to the account's stored primary email.
                var sendRes = await doSendOtpForCurrentEmail();
                applySendResult(sendRes);
                if (sendRes.Ok)
                {
                    // When a successful result still carries a cooldown, the
                    // Acc_WizardEmailAlreadyVerified text is shown; otherwise Acc_WizardOtpSent is
                    // shown.
                    feedbackText.Text = sendRes.CooldownSecondsRemaining > 0
                        ? LocalizationService.GetString("Acc_WizardEmailAlreadyVerified")
                        : LocalizationService.GetString("Acc_WizardOtpSent");
                }
                else
                {
                    ShowStep1FeedbackError(sendRes.FriendlyMessage());
                }
            }
            finally
            {
                // Runs even if the send throws, so the button is not left disabled. If
                // applySendResult set a deadline, UpdateResendState keeps the button disabled with
                // the countdown.
                dlgSending = false;
                UpdateResendState();
            }
        };

        // The Back button only has text on step 1. Cancelling the event keeps the dialog open
        // instead of letting the secondary button close it.
        dlg.SecondaryButtonClick += (s, e) =>
        {
            // Back from the code step to the details step; the dialog stays open.
            e.Cancel = true;
            // Ignored during a send, so the step cannot be switched while a submit is still
            // awaiting its result.
            if (dlgStep != 1 || dlgSending) return;

            var d = (ContentDialog)s;
            dlgStep = 0;
            stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", 1, 2);
            step1Panel.Visibility = Visibility.Collapsed;
            step0Panel.Visibility = Visibility.Visible;
            d.Title = LocalizationService.GetString(hadRecoveryEmail ? "Acc_RecoveryEmailChangeTitle" : "Acc_RecoveryEmailAddTitle");
            d.PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
            // An empty text hides the Back button again on step 0.
            d.SecondaryButtonText = string.Empty;
            feedbackText.Text = string.Empty;
        };

        // One handler serves both steps, and dlgStep chooses the branch. Deferrals make the dialog
        // wait for the awaits before it acts on e.Cancel.
        dlg.PrimaryButtonClick += async (s, e) =>
        {
            var d = (ContentDialog)s;

            if (dlgStep == 0)
            {
                // Step 0 only requests the code; the dialog stays open for step 1.
                e.Cancel = true;
                if (dlgSending) return;
                // The deferral is taken after the dlgSending check. Each early return below
                // completes it only after the error has been shown for two seconds.
                var def = e.GetDeferral();
                dlgSending = true;
                feedbackText.Text = string.Empty;

                // The password is trimmed, so a password made only of spaces counts as empty and
                // fails the next check.
                var pwd            = pwdBox.Password.Trim();
                var currentEmail   = (currentEmailBox.Text ?? string.Empty).Trim();
                var recoveryEmail  = (recoveryEmailBox.Text ?? string.Empty).Trim();

                // Checks run in order and stop at the first failure: password present, typed
                // current email valid, new recovery email valid, and the two addresses different.
                if (string.IsNullOrEmpty(pwd))
                {
                    ShowStep0FeedbackError(LocalizationService.GetString("Acc_WizardPasswordEmpty"));
                    dlgSending = false;
                    await Task.Delay(2000); feedbackText.Text = string.Empty;
                    def.Complete(); return;
                }

                if (!API.AccountService.IsValidEmail(currentEmail))
                {
                    ShowStep0FeedbackError(LocalizationService.GetString("Acc_WizardCurrentEmailInvalid"));
                    dlgSending = false;
                    await Task.Delay(2000); feedbackText.Text = string.Empty;
                    def.Complete(); return;
                }

                if (!API.AccountService.IsValidEmail(recoveryEmail))
                {
                    ShowStep0FeedbackError(LocalizationService.GetString("Acc_WizardEmailInvalid"));
                    dlgSending = false;
                    await Task.Delay(2000); feedbackText.Text = string.Empty;
                    def.Complete(); return;
                }

                // Compares against the typed current email, ignoring case, so entering the same
                // address twice with different capitals is also rejected.
                if (string.Equals(currentEmail, recoveryEmail, StringComparison.OrdinalIgnoreCase))
                {
                    ShowStep0FeedbackError(LocalizationService.GetString("Acc_RecoveryEmailSameAsPrimary"));
                    dlgSending = false;
                    await Task.Delay(2000); feedbackText.Text = string.Empty;
                    def.Complete(); return;
                }

                // The OTP always goes to the account's primary email on record.
                var otpTarget = App.Engine.AccountService.CurrentEmail;

                // Set again here because the validation branches reset it to false before
                // returning.
                dlgSending = true;
                feedbackText.Text = LocalizationService.GetString("Acc_WizardOtpSending");
                try
                {
                    // The code is requested only after every input check has passed; the new
                    // recovery address itself gets no code.
                    var sendRes = await App.Engine.AccountService.SendVerificationEmailAsync(otpTarget);
                    applySendResult(sendRes);
                    if (sendRes.Ok)
                    {
                        otpBox.Text = string.Empty;
                        // Names the address the code was sent to, so the user knows which inbox to
                        // check on step 1.
                        otpSummaryText.Text = LocalizationService.Format("Acc_WizardOtpSentMultiFmt", otpTarget);
                        dlgStep = 1;
                        stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", 2, 2);
                        step0Panel.Visibility = Visibility.Collapsed;
                        step1Panel.Visibility = Visibility.Visible;
                        d.Title = LocalizationService.GetString("Acc_WizardOtpStepTitle");
                        // On step 1 the primary button becomes the final Change or Add action,
                        // chosen by the snapshot taken when the dialog opened.
                        d.PrimaryButtonText = LocalizationService.GetString(hadRecoveryEmail ? "Acc_ChangeBtn" : "Acc_AddBtn");
                        d.SecondaryButtonText = LocalizationService.GetString("Acc_WizardBackBtn");
                        feedbackText.Text = string.Empty;
                    }
                    else
                    {
                        ShowStep0FeedbackError(sendRes.FriendlyMessage());
                        // After a failed send the dialog stays on step 0. The service's message
                        // stays for 2.5 seconds, then the feedback line is cleared.
                        await Task.Delay(2500); feedbackText.Text = string.Empty;
                    }
                }
                finally
                {
                    // Cleared in a finally so a throwing send does not leave the dialog stuck in
                    // its busy state.
                    dlgSending = false;
                }

                // Completed only after the send and any error pause, so the dialog applies
                // e.Cancel = true and stays open.
                def.Complete();
            }
            else
            {
                // Step 1 Primary = Add → submit with current values.
                var def = e.GetDeferral();
                // Step 1 reads the step-0 controls again, so edits made after going Back are
                // included in this submit.
                var pwd = pwdBox.Password.Trim();          // carry over from step 0
                var code = otpBox.Text.Trim();
                var currentEmail = (currentEmailBox.Text ?? string.Empty).Trim();
                var recoveryEmail = (recoveryEmailBox.Text ?? string.Empty).Trim();
                feedbackText.Text = string.Empty;

                dlgSending = true;
                try
                {
                    // Sends the new address, the password, the typed current email and the code
                    // together in one call.
                    var result = await App.Engine.AccountService.UpdateRecoveryEmailAsync(
                        email:               recoveryEmail,
                        password:            pwd,
                        currentEmail:        currentEmail,
                        verificationCode:    code,
                        ct:                  default);

                    // On success e.Cancel is left false and the deferral completes, so the dialog
                    // closes. The timer is stopped in the finally around ShowAsync.
                    if (result == UpdateAccountResult.Success)
                    {
                        var coordinator = App.Engine.Coordinator;
                        // Closes the page's info bars that the account update makes stale before
                        // the page state is recomputed.
                        UpdateApiKeyInfoBar.IsOpen       = false;
                        AddRemoteClientInfoBar.IsOpen    = false;
                        PasswordInfoBar.IsOpen           = false;
                        ProfilePictureInfoBar.IsOpen     = false;
                        BigPictureShortcutInfoBar.IsOpen = false;
                        LinkedProdNoteBorder.Visibility  = Visibility.Collapsed;
                        LinkedProdIdCard.Visibility      = Visibility.Visible;
                        // The linked ID text is built from the coordinator's app state as UserId
                        // and UserEmailHash joined by a hyphen.
                        LinkedProdIdText.Text            =
                            $"{coordinator.AppStateManager.AppState.UserId}-{coordinator.AppStateManager.AppState.UserEmailHash}";
                        RecoveryEmailHintText.Visibility = Visibility.Visible;
                        SupportNoteBorder.Visibility     = Visibility.Visible;
                        // Any theme other than Light picks the lighter blue. Both colours have
                        // alpha 200 of 255, so they are slightly see-through.
                        var darkHint = Application.Current.RequestedTheme != ApplicationTheme.Light;
                        RecoveryEmailHintText.Foreground = new SolidColorBrush(darkHint
                            ? Windows.UI.Color.FromArgb(200, 90, 160, 255)
                            : Windows.UI.Color.FromArgb(200, 0, 95, 184));
                        // The page's hints, mandatory items, save button, warnings and account
                        // badge are refreshed in this order after every change to the recovery
                        // email.
                        UpdateHintMessages();
                        RefreshMandatoryItems();
                        UpdateSaveButtonState();
                        UpdateWarnings();
                        BadgeRefreshTrigger.Notify(BadgeCategory.Account);
                        def.Complete();
                        return;
                    }
                    else if (result == UpdateAccountResult.InvalidCredentials)
                    {
                        ShowStep1FeedbackError(LocalizationService.GetString("Acc_WizardOtpInvalid"));
                        // A rejected code shows its error for two seconds and then clears it. The
                        // dialog stays on step 1 so the user can retry or resend.
                        await Task.Delay(2000); feedbackText.Text = string.Empty;
                    }
                    else if (result == UpdateAccountResult.EmailNotVerified)
                    {
                        // Unlike the other failures, this message is not cleared on a timer; it
                        // stays until the next action clears the feedback line.
                        ShowStep1FeedbackError(LocalizationService.GetString("Acc_WizardOtpExpired"));
                    }
                    else
                    {
                        // Any other result shows a generic failure message for 2.5 seconds.
                        ShowStep1FeedbackError(LocalizationService.GetString("Acc_WizardUpdateFailed"));
                        await Task.Delay(2500); feedbackText.Text = string.Empty;
                    }
                }
                finally
                {
                    dlgSending = false;
                }

                // Every failed submit keeps the dialog open. The deferral completes only after the
                // error pause has finished.
                e.Cancel = true;
                def.Complete();
            }
        };

        try
        {
            // Awaits until the dialog closes, either through Cancel or through a successful
            // submit.
            await dlg.ShowAsync();
        }
        finally
        {
            // Stops the cooldown timer however the dialog closed, so it does not keep updating
            // controls that are no longer shown.
            dlgCooldownTimer.Stop();
        }
    }

    /// <summary>
    /// Same two-step pattern as the add dialog, but without a new address and without a Back
    /// button. Step 1 submits an empty recovery email.
    /// </summary>
    private async void OpenRemoveRecoveryEmailDialog()
    {
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot == null) return;
        // Does nothing unless the profile is complete and a recovery email is currently on record.
        if (!App.Engine.AccountService.IsProfileComplete            // wizard hasn't run yet
            || !App.Engine.AccountService.HasRecoveryEmail) return;  // nothing to remove

        // Same shared state as the add dialog: step index, busy flag, cooldown deadline and timer.
        var dlgStep = 0;
        bool dlgSending = false;
        DateTimeOffset dlgCooldownUntil = DateTimeOffset.MinValue;
        var dlgCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        ContentDialog? dlg = null;

        // ---- Build UI ----

        var stepIndicator = new TextBlock
        {
            Text = LocalizationService.Format("Acc_StepProgressFmt", 1, 2),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        var pwdBox = new Controls.TogglePasswordBox
        {
            Header = LocalizationService.GetString("Acc_RowPassword"),
            PlaceholderText = LocalizationService.GetString("Acc_PasswordPlaceholder"),
        };

        var primaryEmailHint = new TextBlock
        {
            Text = LocalizationService.Format("Acc_ConfirmPrimaryEmailHintFmt", App.Engine.AccountService.CurrentEmail),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        // confirm email — current primary. Server uses this for both password authN
        // and OTP verificationContact (must be the user's primary email).
        var confirmEmailBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_ConfirmEmailHeader"),
            PlaceholderText = LocalizationService.GetString("Acc_ConfirmEmailPlaceholder"),
        };

        // Step 0 asks only for the password and the typed primary email; no new address is entered
        // here.
        var step0Panel = new StackPanel { Spacing = 10 };
        step0Panel.Children.Add(pwdBox);
        step0Panel.Children.Add(primaryEmailHint);
        step0Panel.Children.Add(confirmEmailBox);

        var otpBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_RowOtp"),
            PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"),
            MaxLength       = 12,
        };

        var resendBtn = new Button
        {
            Content = LocalizationService.GetString("Acc_WizardResendBtn"),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        // Unlike the add dialog, step 1 has no summary line naming the address the code went to.
        var step1Panel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
        step1Panel.Children.Add(otpBox);
        step1Panel.Children.Add(resendBtn);

        var feedbackText = new TextBlock
        {
            FontSize     = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth     = 380,
            Foreground   = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        var container = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400 };
        container.Children.Add(stepIndicator);
        container.Children.Add(step0Panel);
        container.Children.Add(step1Panel);
        container.Children.Add(feedbackText);

        // SecondaryButtonText is never set in this method, so there is no Back button on either
        // step.
        dlg = new ContentDialog
        {
            XamlRoot          = XamlRoot,
            RequestedTheme    = ActualTheme,
            Title             = LocalizationService.GetString("Acc_RecoveryEmailRemoveTitle"),
            Content           = container,
            PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn"),
            CloseButtonText   = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton     = ContentDialogButton.Primary,
        };

        // Always sends to the stored primary email, not to the address typed in confirmEmailBox.
        System.Threading.Tasks.Task<API.EmailOtpSendResult> doSendOtp() =>
            App.Engine.AccountService.SendVerificationEmailAsync(App.Engine.AccountService.CurrentEmail);

        // Same rule as in the add dialog: the cooldown takes priority over the threshold, and when
        // both are 0 the deadline is unchanged.
        void applySendResult(API.EmailOtpSendResult r)
        {
            if (r.CooldownSecondsRemaining > 0)
            {
                dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(r.CooldownSecondsRemaining);
                UpdateResendState();
                dlgCooldownTimer.Start();
            }
            else if (r.ThresholdSecondsRemaining > 0)
            {
                dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(r.ThresholdSecondsRemaining);
                UpdateResendState();
                dlgCooldownTimer.Start();
            }
        }

        // Same countdown logic as the add dialog. The value is truncated to whole seconds, and the
        // button is re-enabled only when no send is running.
        void UpdateResendState()
        {
            var secs = (int)(dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds;
            if (secs > 0)
            {
                resendBtn.Content = LocalizationService.Format("Acc_WizardResendCooldownFmt", secs);
                resendBtn.IsEnabled = false;
            }
            else
            {
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                resendBtn.IsEnabled = !dlgSending;
            }
        }

        void ShowStep0FeedbackError(string msg)
        {
            feedbackText.Text       = msg;
            feedbackText.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
        }

        void ShowStep1FeedbackError(string msg)
        {
            feedbackText.Text       = msg;
            feedbackText.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
        }

        // Refreshes the countdown each second and stops the timer once the deadline has passed.
        dlgCooldownTimer.Tick += (_, _) =>
        {
            UpdateResendState();
            if ((dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds <= 0)
                dlgCooldownTimer.Stop();
        };

        // Same resend flow as the add dialog. The busy flag blocks double clicks and is cleared in
        // the finally.
        resendBtn.Click += async (_, _) =>
        {
            if (dlgSending) return;
            dlgSending = true;
            UpdateResendState();
            feedbackText.Text = LocalizationService.GetString("Acc_WizardOtpSending");
            try
            {
                var sendRes = await doSendOtp();
                applySendResult(sendRes);
                if (sendRes.Ok)
                {
                    feedbackText.Text = sendRes.CooldownSecondsRemaining > 0
                        ? LocalizationService.GetString("Acc_WizardEmailAlreadyVerified")
                        : LocalizationService.GetString("Acc_WizardOtpSent");
                }
                else
                {
                    ShowStep1FeedbackError(sendRes.FriendlyMessage());
                }
            }
            finally
            {
                dlgSending = false;
                UpdateResendState();
            }
        };

        // Here the deferral is taken before branching, so every path in both steps must complete
        // it, including the busy early return.
        dlg.PrimaryButtonClick += async (s, e) =>
        {
            var def = e.GetDeferral();
            ContentDialog d = (ContentDialog)s;

            if (dlgStep == 0)
            {
                // Step 0 only requests the code; the dialog stays open for step 1.
                e.Cancel = true;
                // A second click during a send completes the deferral at once, and the dialog
                // stays open because e.Cancel is already true.
                if (dlgSending) { def.Complete(); return; }
                dlgSending = true;
                feedbackText.Text = string.Empty;

                var pwd = pwdBox.Password.Trim();
                var confirmEmail = (confirmEmailBox.Text ?? string.Empty).Trim();

                if (string.IsNullOrEmpty(pwd))
                {
                    ShowStep0FeedbackError(LocalizationService.GetString("Acc_WizardPasswordEmpty"));
                    dlgSending = false;
                    await Task.Delay(2000); feedbackText.Text = string.Empty;
                    def.Complete(); return;
                }

                // Only the format of the typed email is checked here; whether it matches the
                // account is left to the submit call.
                if (!API.AccountService.IsValidEmail(confirmEmail))
                {
                    ShowStep0FeedbackError(LocalizationService.GetString("Acc_WizardEmailInvalid"));
                    dlgSending = false;
                    await Task.Delay(2000); feedbackText.Text = string.Empty;
                    def.Complete(); return;
                }

                // Send OTP to the user's CURRENT primary email.
                feedbackText.Text = LocalizationService.GetString("Acc_WizardOtpSending");

                // The step-0 send is not wrapped in try/finally, unlike the add dialog's.
                var sendRes = await doSendOtp();
                applySendResult(sendRes);
                if (sendRes.Ok)
                {
                    otpBox.Text = string.Empty;
                    step0Panel.Visibility = Visibility.Collapsed;
                    step1Panel.Visibility = Visibility.Visible;
                    dlgStep = 1;
                    stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", 2, 2);
                    // Switches the title and primary button to the remove action; the Cancel
                    // button is still the only way back out.
                    d.Title = LocalizationService.GetString("Acc_RemoveRecoveryEmailTitle");
                    d.PrimaryButtonText = LocalizationService.GetString("Acc_RemoveRecoveryEmailBtn");
                    feedbackText.Text = string.Empty;
                }
                else
                {
                    ShowStep0FeedbackError(sendRes.FriendlyMessage());
                    await Task.Delay(2500); feedbackText.Text = string.Empty;
                }

                // Cleared on both outcomes before the deferral completes, so the next click is
                // accepted.
                dlgSending = false;
                def.Complete();
            }
            else
            {
                // Step 1 — verify email confirm + OTP, then remove recovery email.
                var submitDef = def; // already captured
                // Reads the step-0 controls again at submit time; confirmEmail is sent as the
                // current email.
                var pwd = pwdBox.Password.Trim();
                var code = otpBox.Text.Trim();
                var confirmEmail = (confirmEmailBox.Text ?? string.Empty).Trim();
                feedbackText.Text = string.Empty;
                dlgSending = true;

                try
                {
                    // An empty string is passed as the recovery address, along with the password,
                    // the typed current email and the code.
                    var result = await App.Engine.AccountService.UpdateRecoveryEmailAsync(
                        email:            string.Empty,
                        password:         pwd,
                        currentEmail:     confirmEmail,
                        verificationCode: code,
                        ct:               default);

                    if (result == UpdateAccountResult.Success)
                    {
                        // On success the page's own recovery email field is emptied and its hint
                        // is hidden before the shared refresh sequence runs.
                        RecoveryEmailBox.Password = string.Empty;
                        RecoveryEmailHintText.Visibility = Visibility.Collapsed;
                        UpdateHintMessages();
                        RefreshMandatoryItems();
                        UpdateSaveButtonState();
                        UpdateWarnings();
                        BadgeRefreshTrigger.Notify(BadgeCategory.Account);
                        // Leaving e.Cancel false lets the dialog close once this deferral
                        // completes.
                        submitDef.Complete();
                        return;
                    }
                    else if (result == UpdateAccountResult.InvalidCredentials)
                    {
                        ShowStep1FeedbackError(LocalizationService.GetString("Acc_WizardOtpInvalid"));
                        await Task.Delay(2000); feedbackText.Text = string.Empty;
                    }
                    else if (result == UpdateAccountResult.EmailNotVerified)
                    {
                        ShowStep1FeedbackError(LocalizationService.GetString("Acc_WizardOtpExpired"));
                    }
                    else
                    {
                        ShowStep1FeedbackError(LocalizationService.GetString("Acc_WizardUpdateFailed"));
                        await Task.Delay(2500); feedbackText.Text = string.Empty;
                    }
                }
                finally
                {
                    dlgSending = false;
                }

                // Failure path — keep dialog open so user can retry
                e.Cancel = true;
                // Completed after e.Cancel is set and any error pause has finished, so the dialog
                // stays on step 1 for another try.
                submitDef.Complete();
            }
        };

        try
        {
            // Awaits until the dialog closes through Cancel or a successful removal.
            await dlg.ShowAsync();
        }
        finally
        {
            // Stops the cooldown timer however the dialog closed.
            dlgCooldownTimer.Stop();
        }
    }
}
