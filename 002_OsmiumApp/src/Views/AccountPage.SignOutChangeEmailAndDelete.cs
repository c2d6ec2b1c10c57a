/*
 * Account-page button handlers for signing out, adding or changing the sign-in email, deleting the
 * account and managing the blacklist. Each handler first does nothing while the page is busy, the
 * host is streaming or the page has no XamlRoot, then builds its ContentDialog in code with the
 * page's XamlRoot and theme. Sign-out wraps the service call in SetBusy. The email wizard keeps
 * its state in local variables that its nested functions and event lambdas capture. Deletion hands
 * the primary-button logic to a separate state object, and the blacklist is rendered before its
 * dialog opens.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Osmium.App.Controls;
using Osmium.App.Services;
using Osmium.Core.Models;

namespace Osmium.App.Views;
/// <summary>
/// 账户页。
/// </summary>
public sealed partial class AccountPage : Page
{
    /// <summary>
    /// 登出（走页面私有 _isBusy 单飞 + 忙碌态）。
    /// </summary>
    private async void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        // A ContentDialog cannot be shown without a XamlRoot, so a page outside the visual tree
        // returns here, as do busy and streaming states, without any message.
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot == null) return;
        // Starts unchecked, so a plain confirm signs out without the extra option the checkbox
        // offers.
        var check = new CheckBox
        {
            Content = LocalizationService.GetString("Acc_LogoutRevokeAllCheck"),
            IsChecked = false,
        };
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Acc_LogoutBtn"),
            Content = check,
            PrimaryButtonText = LocalizationService.GetString("Acc_LogoutBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        var confirmResult = await confirm.ShowAsync();
        // Cancel, Escape or any other non-primary close leaves before the busy state is set, so
        // nothing is changed.
        if (confirmResult != ContentDialogResult.Primary) return;

        SetBusy(true);
        try
        {
            // `== true` maps an unchecked or indeterminate (null) checkbox to false.
            await App.Engine.AccountService.LogoutAsync(check.IsChecked == true);
            // Reset before RefreshViewState so the refresh reads the new wizard step value.
            _wizardStep = -1;
            RefreshViewState();
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Two-step dialog: step 0 collects the address (plus password and current email when
    /// changing), and step 1 takes the emailed code. Adding applies only when the account has
    /// neither email nor password. An account with an email but no password returns at once. Every
    /// other case uses the change flow.
    /// </summary>
    private async void OnWizardChangeEmailClick(object sender, RoutedEventArgs e)
    {
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot == null) return;
        var acc = App.Engine.AccountService;
        bool isAddEmail = !acc.HasEmail && !acc.HasPassword;
        if (acc.HasEmail && !acc.HasPassword)
        {
            return;
        }
        // 0 is the address step and 1 is the code step. GoToStep and the primary-button handler
        // both branch on this value.
        int dlgStep = 0;
        // This generation counter lets a newer slide replace one still running.
        int dlgAnimGen = 0;
        // Set while a send is in flight so the resend button cannot start a second request.
        bool dlgSending = false;
        // MinValue means no cooldown, so the resend check passes until a send succeeds.
        DateTimeOffset dlgCooldownUntil = DateTimeOffset.MinValue;
        // Ticks once a second only after a successful send, to count down the resend label. It is
        // stopped when the dialog closes.
        var dlgCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        var stepIndicator = new TextBlock
        {
            Text = LocalizationService.Format("Acc_StepProgressFmt", 1, 2),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };
        var step0Transform = new TranslateTransform();
        var pwdBox = new TogglePasswordBox
        {
            Header = LocalizationService.GetString("Acc_RowPassword"),
            PlaceholderText = LocalizationService.GetString("Acc_PasswordPlaceholder"),
            Visibility = isAddEmail ? Visibility.Collapsed : Visibility.Visible,
        };
        var pwdHintText = new TextBlock
        {
            Text = LocalizationService.Format("Acc_ConfirmPrimaryEmailHintFmt", acc.CurrentEmail),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            Visibility = isAddEmail ? Visibility.Collapsed : Visibility.Visible,
        };
        var currentEmailBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_ConfirmCurrentEmailHeader"),
            PlaceholderText = LocalizationService.GetString("Acc_ConfirmEmailPlaceholder"),
            Visibility = isAddEmail ? Visibility.Collapsed : Visibility.Visible,
        };
        var newEmailBox = new TextBox
        {
            Header = LocalizationService.GetString(isAddEmail ? "Acc_BindEmailHeader" : "Acc_NewEmailHeader"),
            PlaceholderText = LocalizationService.GetString("Acc_EmailPlaceholder"),
        };
        var btnHaveOtp = new Button
        {
            Content = LocalizationService.GetString("Acc_WizardHaveOtpBtn"),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Height = 28,
            Padding = new Thickness(4,2,4,2),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Both step panels sit in the same Grid cell and overlap. Their TranslateTransforms are
        // what AnimateHorizontalSwap moves, and step 1 starts collapsed.
        var step0Panel = new StackPanel
        {
            Spacing = 10,
            RenderTransform = step0Transform,
        };
        // In add mode the password and current-email controls are never added, so step 0 shows
        // only the new address and the skip button.
        if (!isAddEmail)
        {
            step0Panel.Children.Add(pwdBox);
            step0Panel.Children.Add(pwdHintText);
            step0Panel.Children.Add(currentEmailBox);
        }
        step0Panel.Children.Add(newEmailBox);
        step0Panel.Children.Add(btnHaveOtp);
        var step1Transform = new TranslateTransform();
        var targetEmailSummary = new TextBlock
        {
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
        };
        // MaxLength allows 12 characters, but confirming still requires exactly six digits after
        // trimming.
        var otpBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_RowOtp"),
            PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"),
            MaxLength = 12,
        };
        var resendBtn = new Button
        {
            Content = LocalizationService.GetString("Acc_WizardResendBtn"),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var step1Panel = new StackPanel
        {
            Spacing = 10,
            Visibility = Visibility.Collapsed,
            RenderTransform = step1Transform,
        };
        step1Panel.Children.Add(targetEmailSummary);
        step1Panel.Children.Add(otpBox);
        step1Panel.Children.Add(resendBtn);
        var slideHost = new Grid
        {
            MinWidth = 340,
            MaxWidth = 400,
        };
        slideHost.SizeChanged += SlideHost_SizeChanged;
        slideHost.Children.Add(step0Panel);
        slideHost.Children.Add(step1Panel);

        var feedbackText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };
        var contentPanel = new StackPanel
        {
            Spacing = 10,
            MinWidth = 340,
            MaxWidth = 400,
        };
        contentPanel.Children.Add(stepIndicator);
        contentPanel.Children.Add(slideHost);
        contentPanel.Children.Add(feedbackText);

        // The primary and secondary button texts are rewritten by GoToStep. An empty
        // SecondaryButtonText keeps the Back button hidden on step 0.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString(isAddEmail ? "Acc_AddEmailBtn" : "Acc_ChangeEmailBtn"),
            Content = contentPanel,
            PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        dlgCooldownTimer.Tick += (_, _) =>
        {
            // Rounds up so the label never shows 0 while time remains. For example, 59.3 s left
            // shows 60, and 0.2 s shows 1. Once the deadline passes, the timer stops and the label
            // is restored.
            int remainSec = (int)Math.Ceiling((dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds);
            if (remainSec <= 0)
            {
                dlgCooldownTimer.Stop();
                resendBtn.IsEnabled = true;
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
            }
            else
            {
                resendBtn.Content = LocalizationService.Format("Acc_ResendCooldownFmt", remainSec);
            }
        };
        // Slides between the address step and the code step; the generation check lets a newer
        // slide replace one still running.
        void GoToStep(int step)
        {
            // Direction is computed before dlgStep is overwritten. Going from 0 to 1 gives true,
            // and Back from 1 to 0 gives false.
            bool forward = step > dlgStep;
            dlgStep = step;
            // Each slide captures its own generation. The predicate turns false for an older slide
            // once a newer GoToStep increments the counter.
            int gen = ++dlgAnimGen;
            stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", step + 1, 2);
            dlg.SecondaryButtonText = step == 1 ? LocalizationService.GetString("Acc_WizardBackBtn") : string.Empty;
            dlg.PrimaryButtonText = LocalizationService.GetString(step == 1 ? "Acc_SaveBtn" : "Acc_WizardSendAndNextBtn");
            if (step == 0)
            {
                AnimateHorizontalSwap(step1Panel, step1Transform, step0Panel, step0Transform, forward, () => gen == dlgAnimGen);
                return;
            }
            // Rebuilt on every entry to step 1 from the current box text, so an address edited
            // after going Back is shown.
            targetEmailSummary.Text = isAddEmail
                ? LocalizationService.Format("Acc_TargetBindSummaryFmt", newEmailBox.Text.Trim())
                : LocalizationService.Format("Acc_TargetReplaceSummaryFmt", acc.CurrentEmail, newEmailBox.Text.Trim());
            AnimateHorizontalSwap(step0Panel, step0Transform, step1Panel, step1Transform, forward, () => gen == dlgAnimGen);
            // Focus is queued on the dispatcher rather than set now, so it runs after the current
            // handler finishes.
            DispatcherQueue.TryEnqueue(() => otpBox.Focus(FocusState.Programmatic));
        }
        // Asks for the code to the new address; the send itself happens once the captcha is
        // solved. A rate limit (3010) still counts as sent so an earlier code can be entered.
        async System.Threading.Tasks.Task<bool> SendCodeAsync()
        {
            // Add mode sends null for the password and current email. The change flow sends the
            // raw password and the trimmed current email.
            string newEmail = newEmailBox.Text.Trim();
            var start = await acc.StartChangeEmailSendCodeAsync(
                isAddEmail ? null : pwdBox.Password, isAddEmail ? null : currentEmailBox.Text.Trim(), newEmail);
            // sent stays null when no captcha was required. It also stays null when the captcha
            // window returns null.
            var sent = start.RequiresCaptcha && start.Challenge is not null
                ? await CloudCaptchaWindow.ShowChallengeAsync<AccountOtpSentData>(acc, start.Challenge)
                : null;
            // Any non-cooldown result without a captcha payload fails. A result that required a
            // captcha is reported as cancelled, even when no challenge object was supplied.
            if (start.Code != OsmiumErrorCode.OtpCooldown && sent is null)
            {
                feedbackText.Text = start.RequiresCaptcha
                    ? LocalizationService.GetString("Conn_CaptchaCancelled")
                    : acc.FormatFriendlyError(start.Code, start.HttpStatusCode, start.RetryAfter);
                return false;
            }
            // The captcha was solved but the send itself was rejected.
            if (sent is { Ok: false })
            {
                feedbackText.Text = acc.FormatFriendlyError(sent.Code, sent.HttpStatusCode, sent.RetryAfter);
                return false;
            }
            // On the cooldown path a positive RetryAfter sets the wait. For example, RetryAfter 25
            // s locks resend for 25 s. A captcha success, or a missing or zero RetryAfter, uses 60
            // s.
            dlgCooldownUntil = DateTimeOffset.UtcNow.Add(sent is null && start.RetryAfter is { TotalSeconds: > 0 } ra ? ra : TimeSpan.FromSeconds(60));
            resendBtn.IsEnabled = false;
            dlgCooldownTimer.Start();
            // On the cooldown path the friendly error for the start code is shown with no retry
            // time, while the method still returns true and the wizard advances.
            feedbackText.Text = sent is null
                ? acc.FormatFriendlyError(start.Code, start.HttpStatusCode, null)
                : LocalizationService.Format("Acc_OtpSentFmt", newEmail);
            return true;
        }
        // A code already received skips the send; the new address is still needed to confirm.
        btnHaveOtp.Click += (_, _) =>
        {
            string newEmail = newEmailBox.Text.Trim();
            // Uses the same minimal check as the primary button: non-empty and containing '@'. The
            // empty feedback text then serves as the pass flag.
            feedbackText.Text = string.IsNullOrEmpty(newEmail) || !newEmail.Contains("@") ? LocalizationService.GetString("Acc_GotchaEmailInvalid") : string.Empty;
            if (feedbackText.Text.Length == 0) GoToStep(1);
        };
        resendBtn.Click += async (_, _) =>
        {
            // Resend is ignored while a send is running or before the cooldown deadline.
            if (dlgSending || DateTimeOffset.UtcNow < dlgCooldownUntil) return;
            dlgSending = true;
            await SendCodeAsync();
            dlgSending = false;
        };
        // Cancel keeps the dialog open. The boxes keep their text, so going forward again reuses
        // the entered values.
        dlg.SecondaryButtonClick += (_, ce) => { ce.Cancel = true; GoToStep(0); };
        // The dialog does not wait for this async handler. Each path therefore sets ce.Cancel
        // before its first await to keep the dialog open, and a successful confirm closes it with
        // Hide.
        dlg.PrimaryButtonClick += async (dialog, ce) =>
        {
            if (dlgStep == 0)
            {
                // The trimmed password is used only for the emptiness test. The untrimmed Password
                // is what gets sent.
                string pwdTrim = pwdBox.Password.Trim();
                string origEmail = currentEmailBox.Text.Trim();
                string newEmail = newEmailBox.Text.Trim();
                if (!isAddEmail && string.IsNullOrEmpty(pwdTrim))
                {
                    feedbackText.Text = LocalizationService.GetString("Acc_GotchaPasswordRequired");
                    ce.Cancel = true;
                    return;
                }
                bool origMatch = !isAddEmail &&
                    (origEmail == (acc.CurrentEmail ?? string.Empty).Trim() ||
                     (acc.HasPassword != true && pwdBox.Password.Length == 0));
                if (!isAddEmail && !origMatch)
                {
                    feedbackText.Text = LocalizationService.GetString("Acc_GotchaOriginalEmailMismatch");
                    ce.Cancel = true;
                    return;
                }
                // Only non-empty text containing '@' passes, so "a@" is accepted and "ax.com" is
                // rejected.
                if (string.IsNullOrEmpty(newEmail) || !newEmail.Contains("@"))
                {
                    feedbackText.Text = LocalizationService.GetString("Acc_GotchaEmailInvalid");
                    ce.Cancel = true;
                    return;
                }
                ce.Cancel = true;
                dlgSending = true;
                // The primary button is disabled during the send so repeated clicks cannot start
                // parallel requests. It is re-enabled whether or not the send succeeded.
                dlg.IsPrimaryButtonEnabled = false;
                bool sentOk = await SendCodeAsync();
                dlgSending = false;
                dlg.IsPrimaryButtonEnabled = true;
                if (sentOk) GoToStep(1);
            }
            else
            {
                ce.Cancel = true;
                string code = otpBox.Text.Trim();
                // After trimming, the code must be exactly six digit characters. " 123456 "
                // passes, while "12345" and "12a456" are rejected. char.IsDigit also accepts
                // non-ASCII decimal digits.
                if (string.IsNullOrEmpty(code) || code.Length != 6 || !code.All(char.IsDigit))
                {
                    feedbackText.Text = LocalizationService.GetString("Acc_GotchaOtpInvalid");
                    return;
                }
                dlg.IsPrimaryButtonEnabled = false;
                string newBindEmail = newEmailBox.Text.Trim();
                // The change flow re-sends the step-0 password with the code. Add mode sends null.
                var confirmed = await acc.ConfirmChangeEmailAsync(isAddEmail ? null : pwdBox.Password, newBindEmail, code);
                dlg.IsPrimaryButtonEnabled = true;
                if (confirmed.Ok)
                {
                    // Hide is required because Cancel was set earlier in this handler.
                    dlg.Hide();
                    RefreshViewState();
                    ShowStatus(InfoBarSeverity.Success, LocalizationService.Format("Acc_BindSuccessHintFmt", newBindEmail));
                    // Not awaited. The dialog is already closed and the status shown before the
                    // sync finishes.
                    _ = App.Engine.SyncSignalingStatusAsync();
                }
                else
                {
                    feedbackText.Text = acc.FormatFriendlyError(confirmed.Code, confirmed.HttpStatusCode, confirmed.RetryAfter);
                }
            }
        };
        // The finally block stops the countdown timer however the dialog ends, so no ticks update
        // controls of a closed dialog.
        try
        {
            await dlg.ShowAsync();
        }
        finally
        {
            dlgCooldownTimer.Stop();
        }
    }

    /// <summary>
    /// Unlike sign-out, this dialog does not set the busy state. The password check and deletion
    /// run in DeleteAccountDialogState's primary handler.
    /// </summary>
    private async void OnDisableAccountClick(object sender, RoutedEventArgs e)
    {
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot == null) return;
        var acc = App.Engine.AccountService;
        var pwdBox = new TogglePasswordBox
        {
            Header = LocalizationService.GetString("Acc_RowPassword"),
            PlaceholderText = LocalizationService.GetString("Acc_PasswordPlaceholder"),
        };
        var errText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380,
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
        };
        var panel = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400 };
        panel.Children.Add(pwdBox);
        panel.Children.Add(errText);
        // DefaultButton is Close, so pressing Enter cancels the deletion instead of confirming it.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Acc_DeleteAccountBtn"),
            Content = panel,
            PrimaryButtonText = LocalizationService.GetString("Dialog_Ok"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        // Carries the service, the input boxes and the page into the handler object, because the
        // handler is a method on that object rather than a lambda.
        var state = new DeleteAccountDialogState { acc = acc, pwdBox = pwdBox, errText = errText, page = this };
        dlg.PrimaryButtonClick += state.DeleteAccountDialog_PrimaryButtonClick;
        await dlg.ShowAsync();
    }

    private async void OnManageBlacklistClick(object sender, RoutedEventArgs e)
    {
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot == null) return;
        var acc = App.Engine.AccountService;
        var listPanel = new StackPanel { Spacing = 8, MinWidth = 340, MaxWidth = 420 };
        // The list is rendered before the dialog opens, so the dialog's first frame already shows
        // the entries.
        await RenderBlacklistAsync(listPanel);
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Acc_ManageBlacklistBtn"),
            Content = new ScrollViewer { Content = listPanel, MaxHeight = 320, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
            DefaultButton = ContentDialogButton.Close,
        };
        await dlg.ShowAsync();
    }
}
