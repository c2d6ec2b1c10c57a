/*
 * Runs two modal two-step wizards on the account page, plus a helper that turns an image file into
 * base64 JPEG text for an avatar. The first wizard sets a first password after an emailed code,
 * and the second locks or unlocks the account with a code. Each wizard builds its controls in
 * code. Each keeps its step, sending flag and resend deadline in local variables that its nested
 * functions capture. Each reuses the dialog's primary button: on step 0 it cancels the close and
 * requests a code, and on step 1 it submits under a deferral. A one-second DispatcherTimer drives
 * the resend countdown and is stopped once ShowAsync ends.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Osmium.App.Controls;
using Osmium.App.Services;
using System.Runtime.CompilerServices;
using WinRT;

namespace Osmium.App.Views;

public sealed partial class AccountPage : Page, IComponentConnector
{
    /// <summary>
    /// Shows a two-step dialog for setting a password: step 0 confirms the account email and
    /// requests a code, and step 1 takes the code and the new password twice. Nothing is shown
    /// while the page is busy, the host is streaming, there is no XamlRoot, or the account has no
    /// email or already has a password.
    /// </summary>
    private async void SetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming)
            return;
        if (XamlRoot is null)
            return;

        var account = App.Engine.AccountService;
        if (!account.HasEmail || account.HasPassword)
            return;

        // State shared by the nested functions below. dlgStep is 0 for email confirmation and 1
        // for code entry, and dlgSending blocks a second request while one is in flight.
        // dlgCooldownUntil starts at MinValue, so resend counts as allowed until the first
        // successful send.
        int dlgStep = 0;
        int dlgAnimGen = 0;
        bool dlgSending = false;
        DateTimeOffset dlgCooldownUntil = DateTimeOffset.MinValue;
        // Started after a successful send, and stopped by RefreshCooldownHint when the deadline
        // passes and by the finally block after the dialog closes.
        var dlgCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        var stepIndicator = new TextBlock
        {
            Text = LocalizationService.Format("Acc_StepProgressFmt", 1, 2),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        var step0Transform = new TranslateTransform();

        // Starts empty; SendCodeAsync compares its trimmed text with the stored email, and
        // RefreshFooter disables it outside step 0 or while a request runs.
        var confirmEmailBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_ConfirmEmailHeader"),
            PlaceholderText = LocalizationService.GetString("Acc_ConfirmEmailPlaceholder"),
        };

        var confirmEmailHintText = new TextBlock
        {
            Text = LocalizationService.Format("Acc_ConfirmEmailHintFmt", account.CurrentEmail),
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };

        // 已有验证码时直接进入第二步，不重新发送。
        var haveOtpBtn = new Button
        {
            Content = LocalizationService.GetString("Acc_WizardHaveOtpBtn"),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Height = 28,
            Padding = new Thickness(4, 2, 4, 2),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        // MaxLength caps the raw typing at 12 characters; the text still goes through
        // NormalizeOtpInput before it is submitted.
        var otpBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_RowOtp"),
            PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"),
            MaxLength = 12,
        };

        var newPwdBox = new TogglePasswordBox
        {
            Header = LocalizationService.GetString("Acc_RowPassword"),
            PlaceholderText = LocalizationService.GetString("Acc_PasswordPlaceholder"),
        };

        var confirmPwdBox = new TogglePasswordBox
        {
            Header = LocalizationService.GetString("Acc_RowConfirmPassword"),
            PlaceholderText = LocalizationService.GetString("Acc_ConfirmPasswordPlaceholder"),
        };

        var step0Panel = new StackPanel
        {
            Spacing = 10,
            RenderTransform = step0Transform,
        };
        step0Panel.Children.Add(confirmEmailHintText);
        step0Panel.Children.Add(confirmEmailBox);
        step0Panel.Children.Add(haveOtpBtn);

        var step1Transform = new TranslateTransform();

        // Collapsed at first, so the dialog opens on step 0; step 1 is reached through
        // SendCodeAsync or the have-code button.
        var step1Panel = new StackPanel
        {
            Spacing = 10,
            Visibility = Visibility.Collapsed,
            RenderTransform = step1Transform,
        };
        step1Panel.Children.Add(otpBox);
        step1Panel.Children.Add(newPwdBox);
        step1Panel.Children.Add(confirmPwdBox);

        var resendBtn = new Button
        {
            Content = LocalizationService.GetString("Acc_WizardResendBtn"),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        step1Panel.Children.Add(resendBtn);

        // Both step panels are children of one Grid with no rows or columns, so they overlap in
        // the same cell, each with its own TranslateTransform; size changes go to
        // SlideHost_SizeChanged.
        var slideHost = new Grid { MinWidth = 340, MaxWidth = 400 };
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

        var panel = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400 };
        panel.Children.Add(stepIndicator);
        panel.Children.Add(slideHost);
        panel.Children.Add(feedbackText);

        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Acc_RowSetPassword"),
            Content = panel,
            PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };

        // Recomputes everything that depends on step and sending state: the indicator (1/2 or
        // 2/2), the primary label (send, sending or set password), whether the email box is
        // editable, and whether resend is allowed. It is called after each state change and on
        // each timer tick.
        void RefreshFooter()
        {
            bool step0 = dlgStep == 0;
            stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", step0 ? 1 : 2, 2);
            dlg.PrimaryButtonText = step0
                ? LocalizationService.GetString(dlgSending ? "Acc_WizardSending" : "Acc_WizardSendAndNextBtn")
                : LocalizationService.GetString("Acc_WizardSetPwdBtn");
            confirmEmailBox.IsEnabled = step0 && !dlgSending;
            // Resend stays disabled while a request is in flight or while the cooldown deadline is
            // still in the future.
            resendBtn.IsEnabled = !dlgSending && dlgCooldownUntil <= DateTimeOffset.Now;
            // The primary button is always left enabled; a repeated click during a send is turned
            // away by the dlgSending check in SendCodeAsync instead.
            dlg.IsPrimaryButtonEnabled = true;
        }

        // Shows the remaining seconds on the resend button, or restores the plain label and stops
        // the timer once the deadline has passed.
        void RefreshCooldownHint()
        {
            if (dlgCooldownUntil <= DateTimeOffset.Now)
            {
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                // Resend is re-enabled here only on step 1, because the button lives in the step 1
                // panel.
                resendBtn.IsEnabled = !dlgSending && dlgStep == 1;
                dlgCooldownTimer.Stop();
                return;
            }

            // Rounds up, so the label never shows 0 while time remains: 59.2 seconds left shows
            // 60, and 0.3 seconds left shows 1.
            int s = (int)Math.Ceiling((dlgCooldownUntil - DateTimeOffset.Now).TotalSeconds);
            resendBtn.Content = LocalizationService.Format("Acc_WizardResendCountdownFmt", s);
            resendBtn.IsEnabled = false;
        }

        // RefreshFooter runs after RefreshCooldownHint, so its resend enablement is the value that
        // stands after each tick.
        dlgCooldownTimer.Tick += (_, _) =>
        {
            RefreshCooldownHint();
            RefreshFooter();
        };

        // Requests a code for the account's current email and, on success, moves to step 1 and
        // starts a 60-second resend cooldown. It returns false with no request when a send is
        // already running or when the typed confirmation does not match.
        async Task<bool> SendCodeAsync()
        {
            if (dlgSending) return false;
            var targetEmail = account.CurrentEmail.Trim();
            var typed = (confirmEmailBox.Text ?? string.Empty).Trim();
            if (!string.Equals(typed, targetEmail, StringComparison.OrdinalIgnoreCase))
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrConfirmEmailMismatch");
                return false;
            }

            // Set before the first await, so a second click during the request returns false at
            // once. It is cleared after both awaits and before either outcome is shown.
            dlgSending = true;
            feedbackText.Text = LocalizationService.Format("Profile_Sending_Fmt", targetEmail);
            RefreshFooter();

            string? err = null;
            bool alreadyBoundHint = false;
            // A null result from EnsureBusMetadataAsync counts as failure, and no code is
            // requested in that case.
            if (await EnsureBusMetadataAsync(feedbackText) is null)
                err = LocalizationService.GetString("Acc_ErrAuthMetaFetchFailed");
            else
            {
                var sig = await App.Engine.ApiService.RequestEmailOtpAsync(targetEmail, captcha: null, ownerSign: null);
                // A cash token from a successful response is stored on the account service before
                // the wizard changes step.
                if (sig.Ok && sig.CashToken is not null) account.SetActiveCashToken(sig.CashToken);
                if (!sig.Ok)
                {
                    err = sig.Error ?? LocalizationService.GetString("Acc_ErrOtpRequestFailed");
                    // The error text is swapped for the already-bound hint when the response flags
                    // an existing account, or when its error text contains a fixed marker phrase.
                    alreadyBoundHint = sig.IsAccountExists
                        || (err is not null && err.Contains("尚未绑定", StringComparison.OrdinalIgnoreCase));
                }
            }

            dlgSending = false;
            if (err is not null)
            {
                feedbackText.Text = alreadyBoundHint
                    ? LocalizationService.GetString("Acc_ErrEmailAlreadyBoundHint")
                    : err;
                RefreshFooter();
                return false;
            }

            // Only a successful send reaches this point. The step changes before the timer starts,
            // so RefreshCooldownHint and RefreshFooter both see step 1.
            dlgStep = 1;
            // Sets the resend deadline 60 seconds ahead; the timer then counts it down once a
            // second.
            dlgCooldownUntil = DateTimeOffset.Now.AddSeconds(60);
            dlgCooldownTimer.Start();
            feedbackText.Text = LocalizationService.Format("Acc_OtpSentToFmt", targetEmail);
            RefreshCooldownHint();
            // The footer is refreshed only after the slide has been awaited, so the 2/2 indicator
            // and the set-password label follow the animation.
            await PlaySlideAsync(toStep1: true);
            RefreshFooter();
            return true;
        }

        // Moves to step 1 without requesting a code, for a user who already has one. The cooldown
        // is untouched, so with no earlier send the deadline is still MinValue and resend is
        // enabled at once.
        async void HaveOtp_Click(object s, RoutedEventArgs ev)
        {
            if (dlgSending || dlgStep == 1)
                return;
            dlgStep = 1;
            feedbackText.Text = string.Empty;
            RefreshCooldownHint();
            await PlaySlideAsync(toStep1: true);
            RefreshFooter();
        }

        // Checks both the cooldown and an in-flight request, then calls SendCodeAsync, which
        // checks the step 0 email box again.
        async void Resend_Click(object s, RoutedEventArgs ev)
        {
            if (dlgCooldownUntil > DateTimeOffset.Now || dlgSending)
                return;
            await SendCodeAsync();
        }

        haveOtpBtn.Click += HaveOtp_Click;
        resendBtn.Click += Resend_Click;

        // On step 1 this keeps the dialog open, clears the code, both password fields and the
        // feedback, and slides the panels back toward step 0; on step 0 the click is not
        // cancelled.
        void Dlg_SecondaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (dlgStep == 1)
            {
                args.Cancel = true;
                otpBox.Text = string.Empty;
                newPwdBox.Password = string.Empty;
                confirmPwdBox.Password = string.Empty;
                feedbackText.Text = string.Empty;
                _ = PlaySlideAsync(toStep1: false);
            }
        }

        // On step 0 this cancels the close and starts SendCodeAsync without awaiting it, so the
        // dialog stays open while the request runs. On step 1 it takes a deferral, so the dialog
        // waits for the password request before deciding whether to close.
        async void Dlg_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (dlgStep == 0)
            {
                args.Cancel = true;
                _ = SendCodeAsync();
                return;
            }

            // The finally block completes the deferral whatever the outcome, including an
            // exception, so the dialog is released from waiting.
            var deferral = args.GetDeferral();
            try
            {
                string? otp = NormalizeOtpInput(otpBox.Text);
                string? pwd = SetPasswordViewModel.CoerceWhenAllEmpty(newPwdBox.Password);
                string? pwdConfirm = SetPasswordViewModel.CoerceWhenAllEmpty(confirmPwdBox.Password);

                // SetPasswordAsync returns the flow it reached together with the result; on
                // failure, the flow picks the fallback error text below.
                var (target, result) = await account.SetPasswordAsync(otp, pwd, pwdConfirm);
                if (result.Success)
                {
                    if (account.Email != null) _viewModel.UpdateEmail(account.Email);
                    // The username is updated only when the payload is a string-keyed dictionary
                    // with a string "username" entry; any other shape leaves it as it was.
                    if (result.PayloadObject is Dictionary<string, object?> dict
                        && dict.TryGetValue("username", out var usernameObj)
                        && usernameObj is string username)
                    {
                        _viewModel.Username = username;
                    }

                    // 设置成功后立即刷新状态
                    _hasPasswordState = true;
                    await RefreshStatusAsync();

                    args.Cancel = false;
                    feedbackText.Text = string.Empty;
                    // The wizard is hidden before ShowMessageAsync, because WinUI allows only one
                    // open ContentDialog at a time.
                    dlg.Hide();

                    await ShowMessageAsync(
                        LocalizationService.GetString("Acc_RowSetPassword"),
                        result.UserMessage ?? LocalizationService.GetString("Profile_RequestSuccess"));

                    // After the success message call returns, a restart is queued only when
                    // HostService.IsBoundByAnyOrOldApp is true.
                    if (App.Engine.HostService.IsBoundByAnyOrOldApp)
                        App.Engine.HostService.QueueRestart();

                    return;
                }

                // Any failure keeps the wizard open. The message prefers the result's user
                // message, then its error, then a fallback chosen by whether the flow stopped at
                // SendOtp.
                args.Cancel = true;
                feedbackText.Text = result.UserMessage ?? result.Error
                    ?? LocalizationService.GetString(
                        target == AccountPasswordFlow.SendOtp ? "Acc_ErrOtpRequestFailed" : "Acc_ErrBindFailed");
            }
            finally
            {
                deferral.Complete();
            }
        }

        dlg.SecondaryButtonClick += Dlg_SecondaryButtonClick;
        // 首屏主按钮不直接关闭：用 PrimaryButtonClick + 阻止关闭 + 手动切 UI。
        dlg.PrimaryButtonClick += Dlg_PrimaryButtonClick;

        // 对话框关闭（包括异常退出）时终止计时器。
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
    /// Shows a two-step code dialog that flips the account's current IsLocked state. The same busy,
    /// streaming and XamlRoot guards apply as for setting a password.
    /// </summary>
    private async void EmailLockToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming)
            return;
        if (XamlRoot is null)
            return;

        var account = App.Engine.AccountService;

        // True means this dialog locks the account; for example, an unlocked account gives true,
        // and the title, labels, confirmation check and final call all follow from it.
        bool lockTarget = !account.IsLocked;
        // The recovery channel is offered only when unlocking and a recovery email is flagged and
        // is not blank.
        bool allowRecoveryChannel = !lockTarget
            && account.HasRecoveryEmail
            && !string.IsNullOrWhiteSpace(account.CurrentRecoveryEmail);

        int dlgStep = 0;
        bool lockSending = false;
        DateTimeOffset lockCooldownUntil = DateTimeOffset.MinValue;
        var lockCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        var stepIndicator = new TextBlock
        {
            Text = LocalizationService.Format("Acc_StepProgressFmt", 1, 2),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        // 通道选择：只有在已绑定找回邮箱且要解锁时才会显示。
        var channelCombo = new ComboBox
        {
            Header = LocalizationService.GetString("Acc_UnlockChannelHeader"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = allowRecoveryChannel ? Visibility.Visible : Visibility.Collapsed,
        };

        // Index 0 is the primary address and index 1 the recovery address, which is the order
        // ActiveEmail relies on.
        if (allowRecoveryChannel)
        {
            channelCombo.Items.Add(LocalizationService.Format("Acc_RecoveryChannelPrimaryFmt", account.CurrentEmail));
            channelCombo.Items.Add(LocalizationService.Format("Acc_RecoveryChannelRecoveryFmt", account.CurrentRecoveryEmail));
            channelCombo.SelectedIndex = 0;
        }

        // Returns the address the code goes to. It is read again at send time and at submit time,
        // so the channel chosen on step 0 decides both.
        string ActiveEmail() =>
            allowRecoveryChannel && channelCombo.SelectedIndex == 1
                ? account.CurrentRecoveryEmail
                : account.CurrentEmail;

        var emailHintText = new TextBlock
        {
            Text = LocalizationService.Format("Acc_ConfirmEmailHintFmt", ActiveEmail()),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        var confirmEmailBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_ConfirmEmailHeader"),
            PlaceholderText = LocalizationService.GetString("Acc_ConfirmEmailPlaceholder"),
        };

        // Keeps the hint showing the address of the channel now selected.
        channelCombo.SelectionChanged += (_, _) =>
        {
            emailHintText.Text = LocalizationService.Format("Acc_ConfirmEmailHintFmt", ActiveEmail());
        };

        // Unlike the password wizard, the steps here are swapped by toggling Visibility, with no
        // transforms or slide.
        var step0Panel = new StackPanel { Spacing = 10 };
        if (allowRecoveryChannel)
            step0Panel.Children.Add(channelCombo);
        step0Panel.Children.Add(emailHintText);
        step0Panel.Children.Add(confirmEmailBox);

        var codeBox = new TextBox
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
        };
        step1Panel.Children.Add(codeBox);
        step1Panel.Children.Add(resendBtn);

        var feedback = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        var panel = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400 };
        panel.Children.Add(stepIndicator);
        panel.Children.Add(step0Panel);
        panel.Children.Add(step1Panel);
        panel.Children.Add(feedback);

        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString(lockTarget ? "Acc_LockBtn" : "Acc_UnlockBtn"),
            Content = panel,
            PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };

        // Works like the password wizard's footer. In addition it freezes the channel combo
        // outside step 0 or while sending, and names the lock or unlock action on step 1.
        void RefreshFooter()
        {
            bool step0 = dlgStep == 0;
            stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", step0 ? 1 : 2, 2);
            dlg.PrimaryButtonText = step0
                ? LocalizationService.GetString(lockSending ? "Acc_WizardSending" : "Acc_WizardSendAndNextBtn")
                : LocalizationService.GetString(lockTarget ? "Acc_LockBtn" : "Acc_UnlockBtn");
            channelCombo.IsEnabled = step0 && !lockSending;
            confirmEmailBox.IsEnabled = step0 && !lockSending;
            resendBtn.IsEnabled = !lockSending && lockCooldownUntil <= DateTimeOffset.Now;
            dlg.IsPrimaryButtonEnabled = true;
        }

        void RefreshCooldownHint()
        {
            if (lockCooldownUntil <= DateTimeOffset.Now)
            {
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                resendBtn.IsEnabled = !lockSending && dlgStep == 1;
                lockCooldownTimer.Stop();
                return;
            }

            int s = (int)Math.Ceiling((lockCooldownUntil - DateTimeOffset.Now).TotalSeconds);
            resendBtn.Content = LocalizationService.Format("Acc_WizardResendCountdownFmt", s);
            resendBtn.IsEnabled = false;
        }

        lockCooldownTimer.Tick += (_, _) =>
        {
            RefreshCooldownHint();
            RefreshFooter();
        };

        // Requests a code for ActiveEmail(). Locking first requires the typed email to match the
        // primary or the recovery address; unlocking does no check of the typed text here.
        async Task<bool> SendCodeAsync()
        {
            if (lockSending) return false;

            // 加锁时二次确认邮箱必须命中任一已绑定邮箱。
            var typed = (confirmEmailBox.Text ?? string.Empty).Trim();
            if (lockTarget)
            {
                typed = typed.Trim();
                var primary = account.CurrentEmail.Trim();
                var recovery = (account.CurrentRecoveryEmail ?? string.Empty).Trim();
                // A blank recovery address is excluded, so a blank entry cannot match it through
                // the recovery side.
                bool match = string.Equals(typed, primary, StringComparison.OrdinalIgnoreCase)
                          || (!string.IsNullOrEmpty(recovery)
                              && string.Equals(typed, recovery, StringComparison.OrdinalIgnoreCase));
                if (!match)
                {
                    feedback.Text = LocalizationService.GetString("Acc_ErrConfirmEmailMismatch");
                    return false;
                }
            }

            lockSending = true;
            // The message key differs by direction, but both messages show the address the code is
            // sent to.
            feedback.Text = LocalizationService.Format(
                lockTarget ? "Profile_Sending_Fmt" : "Profile_Unlocking_Fmt",
                ActiveEmail());
            RefreshFooter();

            string? err = null;
            if (await EnsureBusMetadataAsync(feedback) is null)
                err = LocalizationService.GetString("Acc_ErrAuthMetaFetchFailed");
            else
            {
                var sig = await App.Engine.ApiService.RequestEmailOtpAsync(ActiveEmail(), captcha: null, ownerSign: null);
                if (sig.Ok && sig.CashToken is not null) account.SetActiveCashToken(sig.CashToken);
                if (!sig.Ok) err = sig.Error ?? LocalizationService.GetString("Acc_ErrOtpRequestFailed");
            }

            lockSending = false;
            if (err is not null)
            {
                feedback.Text = err;
                RefreshFooter();
                return false;
            }

            dlgStep = 1;
            lockCooldownUntil = DateTimeOffset.Now.AddSeconds(60);
            lockCooldownTimer.Start();
            // Step 1 is shown by swapping visibility. The confirmation box keeps its text, which
            // submit reads again for the lock check or for sign-in.
            step0Panel.Visibility = Visibility.Collapsed;
            step1Panel.Visibility = Visibility.Visible;
            feedback.Text = LocalizationService.Format("Acc_OtpSentToFmt", ActiveEmail());
            RefreshCooldownHint();
            RefreshFooter();
            return true;
        }

        async void Resend_Click(object s, RoutedEventArgs ev)
        {
            if (lockCooldownUntil > DateTimeOffset.Now || lockSending)
                return;
            await SendCodeAsync();
        }

        resendBtn.Click += Resend_Click;

        // Returns from step 1 to step 0 with the dialog kept open, clearing the code and the
        // feedback; a running cooldown keeps counting.
        void Dlg_SecondaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (dlgStep == 1)
            {
                args.Cancel = true;
                dlgStep--;
                step1Panel.Visibility = Visibility.Collapsed;
                step0Panel.Visibility = Visibility.Visible;
                codeBox.Text = string.Empty;
                feedback.Text = string.Empty;
                RefreshFooter();
            }
        }

        // Step 0 behaves as in the password wizard. Step 1 rejects an empty normalized code before
        // any request, then either locks or signs in.
        async void Dlg_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (dlgStep == 0)
            {
                args.Cancel = true;
                _ = SendCodeAsync();
                return;
            }

            var deferral = args.GetDeferral();
            try
            {
                string? otp = NormalizeOtpInput(codeBox.Text);
                // A null or empty normalized code stops here with the dialog still open and an
                // error shown.
                if (string.IsNullOrEmpty(otp))
                {
                    args.Cancel = true;
                    feedback.Text = LocalizationService.GetString("Acc_ErrOtpEmpty");
                    return;
                }

                bool ok;
                string? err;

                if (lockTarget)
                {
                    // Locking repeats the primary-or-recovery match on the box's current text
                    // before LockAsync is called with the code.
                    var typed = (confirmEmailBox.Text ?? string.Empty).Trim();
                    var primary = account.CurrentEmail.Trim();
                    var recovery = (account.CurrentRecoveryEmail ?? string.Empty).Trim();
                    bool match = string.Equals(typed, primary, StringComparison.OrdinalIgnoreCase)
                              || (!string.IsNullOrEmpty(recovery)
                                  && string.Equals(typed, recovery, StringComparison.OrdinalIgnoreCase));
                    if (!match)
                    {
                        args.Cancel = true;
                        feedback.Text = LocalizationService.GetString("Acc_ErrConfirmEmailMismatch");
                        return;
                    }
                    (ok, err) = await account.LockAsync(otp);
                }
                else
                {
                    // Unlocking passes the chosen address, the typed confirmation text and the
                    // code to SignInAsync, and uses the ok and error pair it returns.
                    var typed = (confirmEmailBox.Text ?? string.Empty).Trim();
                    (ok, err) = await account.SignInAsync(ActiveEmail(), typed, otp);
                }
                if (ok)
                {
                    // A restart is queued only after a successful unlock, and only when
                    // IsBoundByAnyOrOldApp is true; a successful lock does not queue one here.
                    if (!lockTarget && App.Engine.HostService.IsBoundByAnyOrOldApp)
                        App.Engine.HostService.QueueRestart();

                    // Resets the panels to step 0 before hiding the dialog and showing the success
                    // message.
                    dlgStep = 0;
                    step1Panel.Visibility = Visibility.Collapsed;
                    step0Panel.Visibility = Visibility.Visible;
                    dlg.Hide();
                    await ShowMessageAsync(
                        LocalizationService.GetString(lockTarget ? "Acc_LockBtn" : "Acc_UnlockBtn"),
                        LocalizationService.GetString("Profile_RequestSuccess"));
                    return;
                }

                args.Cancel = true;
                // When the service returns no error text, the fallback message depends on whether
                // this was a lock or an unlock.
                feedback.Text = err ?? LocalizationService.GetString(
                    lockTarget ? "Acc_ErrBindFailed" : "Acc_ErrUnbindFailed");
            }
            finally
            {
                deferral.Complete();
            }
        }

        dlg.SecondaryButtonClick += Dlg_SecondaryButtonClick;
        dlg.PrimaryButtonClick += Dlg_PrimaryButtonClick;

        try
        {
            await dlg.ShowAsync();
        }
        finally
        {
            lockCooldownTimer.Stop();
        }
    }

    /// <summary>
    /// Loads the file as a resized JPEG and returns it base64-encoded. ConfigureAwait(false) lets
    /// the encoding run off the caller's context. Any exception is logged under the method tag and
    /// then rethrown, so callers still receive the original exception.
    /// </summary>
    private static async Task<string?> LoadAndResizeAvatarAsync(string filePath)
    {
        try
        {
            var jpegBytes = await ImageResizerService
                .LoadAndResizeAvatarAsJpegAsync(filePath)
                .ConfigureAwait(false);
            return ImageResizerService.JpegBytesToBase64(jpegBytes);
        }
        catch (Exception ex)
        {
            LogService.Write($"[AccountPage.LoadAndResizeAvatarAsync] {ex.Message}");
            throw;
        }
    }
}
