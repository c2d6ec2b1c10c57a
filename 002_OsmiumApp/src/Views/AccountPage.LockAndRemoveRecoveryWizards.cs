using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Osmium.App.Controls;
using Osmium.App.Services;
using Microsoft.UI.Dispatching;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.App.Views;

public sealed partial class AccountPage : Page
{
    private async Task ShowLockUnlockWithRecoveryWizardAsync(bool isLock)
    {
        var acc = App.Engine.AccountService;
        var lockTarget = isLock;

        string currentRecovery;
        try
        {
            currentRecovery = acc.CurrentRecoveryEmail;
        }
        catch
        {
            await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = LocalizationService.GetString("Acc_LockUnlockTitle"),
                Content = LocalizationService.GetString("Acc_ErrRecoveryLoadFailed"),
                CloseButtonText = LocalizationService.GetString("Dialog_Ok"),
                DefaultButton = ContentDialogButton.Close
            }.ShowAsync();
            return;
        }

        // The recovery channel needs both the unbound flag to be clear and a non-blank address. If
        // either check fails, only the primary channel can be chosen.
        var allowRecoveryChannel = acc.HasRecoveryEmail && !string.IsNullOrWhiteSpace(currentRecovery);

        var stepIndicator = new TextBlock
        {
            Text = LocalizationService.Format("Acc_StepProgressFmt", 1, 2),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        var identityBox = new TextBox
        {
            PlaceholderText = isLock
                ? LocalizationService.GetString("Acc_LockConfirmUsernameHint")
                : LocalizationService.GetString("Acc_UnlockConfirmUsernameHint")
        };

        var channelCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                LocalizationService.GetString("Acc_ChannelPrimary"),
                LocalizationService.GetString("Acc_ChannelRecovery")
            }
        };
        // The combo is preset to recovery whenever that channel is allowed, so
        // ResolveSelectedTarget picks recovery by default in that case.
        channelCombo.SelectedIndex = allowRecoveryChannel ? 1 : 0;

        var emailHintText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        var confirmEmailBox = new TextBox();

        // MinValue means "no cooldown". The first refresh then leaves both the resend and send
        // buttons enabled.
        var lockCooldownUntil = DateTimeOffset.MinValue;
        var lockCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // These are assigned further down. The local functions declared before them read them only
        // once they run, which happens after assignment.
        Button resendBtn = null!;
        ContentDialog dlg = null!;
        int dlgStep = 0;
        var lockSending = false;

        var feedback = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // Recovery is chosen only when the account offers a recovery channel and the combo points
        // at it. Otherwise the choice falls back to primary, whatever the combo shows. In lock
        // mode the combo is never added to the panel, so this follows its preset index.
        string ResolveSelectedTarget()
        {
            if (!allowRecoveryChannel || channelCombo.SelectedIndex != 1)
            {
                return "primary";
            }

            return "recovery";
        }

        string ResolveCurrentEmailForTarget()
        {
            return ResolveSelectedTarget() == "recovery" ? acc.CurrentRecoveryEmail : acc.CurrentEmail;
        }

        // Changing the channel clears the typed address, so an address meant for one channel is
        // never sent with the other target.
        channelCombo.SelectionChanged += (_, _) =>
        {
            emailHintText.Text = LocalizationService.Format(
                "Acc_ConfirmEmailHintFmt",
                ResolveCurrentEmailForTarget());
            confirmEmailBox.Text = string.Empty;
        };
        emailHintText.Text = LocalizationService.Format(
            "Acc_ConfirmEmailHintFmt",
            ResolveCurrentEmailForTarget());

        var codeBox = new TextBox
        {
            PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"),
            MaxLength = 6,
            InputScope = new Microsoft.UI.Xaml.Input.InputScope
            {
                Names = { new Microsoft.UI.Xaml.Input.InputScopeName(Microsoft.UI.Xaml.Input.InputScopeNameValue.Number) }
            },
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        void RefreshCooldownVisual()
        {
            // Seconds are rounded up so the label never reads 0 while the cooldown is still
            // active. For example, 0.2 s left shows 1, and a deadline already past clamps to 0.
            // MinValue, the starting deadline, always gives 0.
            var remain = (int)Math.Max(0, Math.Ceiling((lockCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds));
            if (remain > 0)
            {
                if (!lockCooldownTimer.IsEnabled)
                {
                    lockCooldownTimer.Start();
                }
                resendBtn.IsEnabled = false;
                resendBtn.Content = LocalizationService.Format("Acc_OtpResendCooldownFmt", remain);
                // The primary button doubles as "send" only on step 0. Step 1 owns its own primary
                // text, so the timer must not overwrite it there.
                if (dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.Format("Acc_OtpSendCooldownFmt", remain);
                    dlg.IsPrimaryButtonEnabled = false;
                }
            }
            else
            {
                if (lockCooldownTimer.IsEnabled)
                {
                    lockCooldownTimer.Stop();
                }
                // While a send is in flight the buttons stay disabled even after the cooldown
                // ends, so two sends cannot overlap.
                resendBtn.IsEnabled = !lockSending;
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                if (dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
                    dlg.IsPrimaryButtonEnabled = !lockSending;
                }
            }
        }

        lockCooldownTimer.Tick += (_, _) => RefreshCooldownVisual();

        // This returns true when the wizard should advance to code entry: after a successful send,
        // or after the server reports a cooldown (3010). It returns false when validation fails,
        // the captcha is cancelled, or the server returns an error.
        async Task<bool> SendLockUnlockOtpAsync()
        {
            var email = confirmEmailBox.Text.Trim();
            // This is only a basic shape check, non-blank and containing '@'. The server makes the
            // real comparison with the account's address.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                feedback.Text = LocalizationService.GetString("Acc_ErrInvalidEmail");
                return false;
            }

            var selectedTarget = ResolveSelectedTarget();
            var first = lockTarget
                ? await acc.SendLockCodeAsync(email)
                : await acc.SendUnlockCodeAsync(email, selectedTarget);
            // On code 3010 the wizard arms the cooldown and still returns true, so step 1 opens
            // and a code sent earlier can be entered. The server's RetryAfter is used when
            // positive, otherwise 60 seconds. For example, a RetryAfter of 42.3 s shows 43 on the
            // buttons, because RefreshCooldownVisual rounds up.
            if (first.Code == OsmiumErrorCode.OtpCooldown)
            {
                // A RetryAfter of null, zero or negative fails the property pattern and falls back
                // to 60 seconds, so the cooldown is always armed here.
                lockCooldownUntil = DateTimeOffset.UtcNow.Add(first.RetryAfter is { TotalSeconds: > 0 }
                    ? first.RetryAfter!.Value
                    : TimeSpan.FromSeconds(60));
                RefreshCooldownVisual();
                feedback.Text = acc.FormatFriendlyError(first.Code, first.HttpStatusCode, null);
                return true;
            }

            // Without a captcha challenge, any other result is shown as an error and the wizard
            // stays on step 0.
            if (!first.RequiresCaptcha || first.Challenge is null)
            {
                feedback.Text = acc.FormatFriendlyError(first.Code, first.HttpStatusCode, first.RetryAfter);
                return false;
            }

            // A null result means the user closed the captcha window without solving it.
            var resp = await CloudCaptchaWindow.ShowChallengeAsync<AccountOtpSentData>(acc, first.Challenge);
            if (resp is null)
            {
                feedback.Text = LocalizationService.GetString("Conn_CaptchaCancelled");
                return false;
            }
            if (resp.Ok)
            {
                // After a successful send the client enforces a fixed 60-second resend cooldown on
                // its own.
                lockCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(60);
                RefreshCooldownVisual();
                feedback.Text = LocalizationService.Format("Acc_OtpSentFmt", ResolveCurrentEmailForTarget());
                return true;
            }

            // A 3010 after the captcha arms the cooldown but still returns false, so the wizard
            // does not advance.
            if (resp.Code == OsmiumErrorCode.OtpCooldown)
            {
                lockCooldownUntil = DateTimeOffset.UtcNow.Add(resp.RetryAfter is { TotalSeconds: > 0 }
                    ? resp.RetryAfter!.Value
                    : TimeSpan.FromSeconds(60));
                RefreshCooldownVisual();
            }

            feedback.Text = acc.FormatFriendlyError(resp.Code, resp.HttpStatusCode, resp.RetryAfter);
            return false;
        }

        resendBtn = new Button
        {
            Content = LocalizationService.GetString("Acc_WizardResendBtn"),
            Margin = new Thickness(0, 8, 0, 0),
            CornerRadius = new CornerRadius(6)
        };
        // Clicks are ignored while a send is running or the cooldown is still active. Both checks
        // are needed because the button state can lag the timer by up to one tick.
        resendBtn.Click += async (_, _) =>
        {
            if (lockSending || lockCooldownUntil > DateTimeOffset.UtcNow)
            {
                return;
            }

            lockSending = true;
            resendBtn.IsEnabled = false;
            try
            {
                await SendLockUnlockOtpAsync();
            }
            finally
            {
                // The finally block always restores the button state, even if the send throws, so
                // the wizard cannot stay locked.
                lockSending = false;
                RefreshCooldownVisual();
            }
        };

        var step0Panel = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0)
        };
        step0Panel.Children.Add(identityBox);
        if (!isLock)
        {
            step0Panel.Children.Add(new TextBlock
            {
                Text = LocalizationService.GetString("Acc_OtpChannel"),
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
            step0Panel.Children.Add(channelCombo);
        }
        step0Panel.Children.Add(emailHintText);
        step0Panel.Children.Add(confirmEmailBox);
        step0Panel.Children.Add(resendBtn);

        var step1Panel = new StackPanel
        {
            Visibility = Visibility.Collapsed,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                new TextBlock
                {
                    Text = isLock
                        ? LocalizationService.GetString("Acc_OtpHintLock")
                        : LocalizationService.GetString("Acc_OtpHintUnlock"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                },
                codeBox
            }
        };

        var content = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                stepIndicator,
                step0Panel,
                step1Panel,
                feedback
            }
        };

        dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = isLock
                ? LocalizationService.GetString("Acc_LockUnlockTitle")
                : LocalizationService.GetString("Acc_UnlockUnlockTitle"),
            Content = content,
            PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        void SetStep(int step)
        {
            dlgStep = step;
            stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", step + 1, 2);
            step0Panel.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
            step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;

            if (step == 1)
            {
                dlg.SecondaryButtonText = LocalizationService.GetString("Acc_WizardBackBtn");
                dlg.PrimaryButtonText = LocalizationService.GetString("Dialog_Ok");
                dlg.IsPrimaryButtonEnabled = true;
                // Focus is queued on the dispatcher so it runs after the layout change that makes
                // step 1 visible. A collapsed box cannot take focus.
                DispatcherQueue.TryEnqueue(() => codeBox.Focus(FocusState.Programmatic));
            }
            else
            {
                // An empty SecondaryButtonText hides the Back button on step 0.
                dlg.SecondaryButtonText = string.Empty;
                RefreshCooldownVisual();
            }
        }

        dlg.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open while awaiting. It must be completed on every
            // path, which is why it sits in finally.
            var deferral = args.GetDeferral();
            try
            {
                if (dlgStep == 0)
                {
                    // Step 0 always cancels the close. A successful send only switches the dialog
                    // to step 1.
                    args.Cancel = true;
                    if (await SendLockUnlockOtpAsync())
                    {
                        SetStep(1);
                    }
                    return;
                }

                // The target is read again here, so confirmation uses the same channel the code
                // was sent to.
                var selectedTarget = ResolveSelectedTarget();
                var resp = lockTarget
                    ? await acc.ConfirmLockAsync(codeBox.Text)
                    : await acc.ConfirmUnlockAsync(codeBox.Text, selectedTarget);
                // On failure the dialog stays open with the error. On success the close proceeds
                // and the page state is refreshed.
                if (!resp.Ok)
                {
                    args.Cancel = true;
                    feedback.Text = acc.FormatFriendlyError(resp.Code, resp.HttpStatusCode, null);
                    return;
                }

                RefreshViewState();
            }
            finally
            {
                deferral.Complete();
            }
        };

        // Back on step 1 cancels the close and returns to step 0, which also restores the cooldown
        // labels.
        dlg.SecondaryButtonClick += (_, args) =>
        {
            if (dlgStep == 1)
            {
                args.Cancel = true;
                SetStep(0);
            }
        };

        feedback.Text = string.Empty;
        // SetStep(0) already calls RefreshCooldownVisual. The extra call below repeats that
        // refresh and changes nothing.
        SetStep(0);
        RefreshCooldownVisual();
        await dlg.ShowAsync();
        // The timer is stopped once the dialog closes, so Tick no longer touches the closed
        // dialog's controls.
        lockCooldownTimer.Stop();
    }

    private async Task ShowRemoveRecoveryWizardAsync()
    {
        var acc = App.Engine.AccountService;
        ContentDialog? dlg = null;
        if (!acc.HasRecoveryEmail)
        {
            await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = LocalizationService.GetString("Acc_RemoveRecoveryEmailTitle"),
                Content = LocalizationService.GetString("Acc_ErrRecoveryNotBound"),
                CloseButtonText = LocalizationService.GetString("Dialog_Ok"),
                DefaultButton = ContentDialogButton.Close
            }.ShowAsync();
            return;
        }

        var stepIndicator = new TextBlock
        {
            Text = LocalizationService.Format("Acc_StepProgressFmt", 1, 2),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        var pwdBox = new TogglePasswordBox();
        var confirmEmailBox = new TextBox
        {
            PlaceholderText = LocalizationService.Format("Acc_ConfirmRecoveryHintFmt", acc.CurrentRecoveryEmail)
        };

        var feedbackText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };

        DateTimeOffset dlgCooldownUntil = DateTimeOffset.MinValue;
        var dlgCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        Button resendBtn = null!;
        int dlgStep = 0;

        void RefreshDlgCooldown()
        {
            // The timer or SetStep may call this before resendBtn is assigned, so the null check
            // guards that case.
            if (resendBtn is null) return;
            var remain = (int)Math.Max(0, Math.Ceiling((dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds));
            if (remain > 0)
            {
                if (!dlgCooldownTimer.IsEnabled)
                {
                    dlgCooldownTimer.Start();
                }
                resendBtn.IsEnabled = false;
                resendBtn.Content = LocalizationService.Format("Acc_OtpResendCooldownFmt", remain);
                // dlg is null until the dialog is built, so only the resend button is updated
                // before then. Step 1 owns its own primary text, so the timer leaves it alone there.
                if (dlg is not null && dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.Format("Acc_OtpSendCooldownFmt", remain);
                    dlg.IsPrimaryButtonEnabled = false;
                }
            }
            else
            {
                if (dlgCooldownTimer.IsEnabled)
                {
                    dlgCooldownTimer.Stop();
                }
                resendBtn.IsEnabled = true;
                resendBtn.Content = LocalizationService.GetString("Acc_RemoveWizardResendBtn");
                if (dlg is not null && dlgStep == 0)
                {
                    dlg.PrimaryButtonText = LocalizationService.GetString("Acc_RemoveWizardSendAndNextBtn");
                    dlg.IsPrimaryButtonEnabled = true;
                }
            }
        }

        dlgCooldownTimer.Tick += (_, _) => RefreshDlgCooldown();

        async Task<bool> SendRemoveRecoveryOtpAsync()
        {
            var pwd = pwdBox.Password;
            var currentEmail = confirmEmailBox.Text.Trim();
            // The password must be at least 8 characters before a request is sent.
            if (string.IsNullOrEmpty(pwd) || pwd.Length < 8)
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordLength");
                return false;
            }
            if (string.IsNullOrWhiteSpace(currentEmail) || !currentEmail.Contains('@'))
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ErrInvalidEmail");
                return false;
            }

            var first = await acc.StartRemoveRecoveryEmailSendCodeAsync(pwd, currentEmail);
            // As in the lock wizard, code 3010 arms the cooldown and advances to code entry.
            if (first.Code == OsmiumErrorCode.OtpCooldown)
            {
                dlgCooldownUntil = DateTimeOffset.UtcNow.Add(first.RetryAfter is { TotalSeconds: > 0 }
                    ? first.RetryAfter!.Value
                    : TimeSpan.FromSeconds(60));
                RefreshDlgCooldown();
                feedbackText.Text = acc.FormatFriendlyError(first.Code, first.HttpStatusCode, null);
                return true;
            }

            if (!first.RequiresCaptcha || first.Challenge is null)
            {
                feedbackText.Text = acc.FormatFriendlyError(first.Code, first.HttpStatusCode, first.RetryAfter);
                return false;
            }

            var resp = await CloudCaptchaWindow.ShowChallengeAsync<AccountOtpSentData>(acc, first.Challenge);
            if (resp is null)
            {
                feedbackText.Text = LocalizationService.GetString("Conn_CaptchaCancelled");
                return false;
            }
            if (resp.Ok)
            {
                dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(60);
                RefreshDlgCooldown();
                feedbackText.Text = LocalizationService.Format("Acc_OtpSentFmt", acc.CurrentEmail);
                return true;
            }

            feedbackText.Text = acc.FormatFriendlyError(resp.Code, resp.HttpStatusCode, resp.RetryAfter);
            return false;
        }

        resendBtn = new Button
        {
            Content = LocalizationService.GetString("Acc_RemoveWizardResendBtn"),
            Margin = new Thickness(0, 8, 0, 0),
            CornerRadius = new CornerRadius(6)
        };
        var dlgSending = false;
        resendBtn.Click += async (_, _) =>
        {
            if (dlgSending || dlgCooldownUntil > DateTimeOffset.UtcNow)
            {
                return;
            }

            dlgSending = true;
            resendBtn.IsEnabled = false;
            try
            {
                await SendRemoveRecoveryOtpAsync();
            }
            finally
            {
                dlgSending = false;
                RefreshDlgCooldown();
            }
        };

        var step0Panel = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                new TextBlock
                {
                    Text = LocalizationService.GetString("Prof_CurrentPwd"),
                    FontSize = 12
                },
                pwdBox,
                new TextBlock
                {
                    Text = LocalizationService.GetString("Acc_ConfirmCurrEmailLabel"),
                    FontSize = 12
                },
                confirmEmailBox,
                resendBtn
            }
        };

        var otpBox = new TextBox
        {
            PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"),
            MaxLength = 6,
            InputScope = new Microsoft.UI.Xaml.Input.InputScope
            {
                Names = { new Microsoft.UI.Xaml.Input.InputScopeName(Microsoft.UI.Xaml.Input.InputScopeNameValue.Number) }
            },
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The box keeps only digits and at most 6 of them, so pasted text with spaces or dashes is
        // trimmed down. The caret moves to the end after each rewrite. Setting Text raises
        // TextChanged again, but the second pass returns the same string.
        otpBox.TextChanged += (_, _) =>
        {
            otpBox.Text = new string(otpBox.Text.Where(char.IsDigit).Take(6).ToArray());
            otpBox.SelectionStart = otpBox.Text.Length;
        };

        var step1Panel = new StackPanel
        {
            Visibility = Visibility.Collapsed,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                new TextBlock
                {
                    Text = LocalizationService.GetString("Acc_OtpHintRemoveRecovery"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                },
                otpBox
            }
        };

        var content = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                stepIndicator,
                step0Panel,
                step1Panel,
                feedbackText
            }
        };

        dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = LocalizationService.GetString("Acc_RemoveRecoveryEmailTitle"),
            Content = content,
            PrimaryButtonText = LocalizationService.GetString("Acc_RemoveWizardSendAndNextBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        void SetStep(int step)
        {
            dlgStep = step;
            stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", step + 1, 2);
            step0Panel.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
            step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;

            if (step == 1)
            {
                dlg.PrimaryButtonText = LocalizationService.GetString("Acc_RemoveRecoveryEmailBtn");
                dlg.IsPrimaryButtonEnabled = true;
                DispatcherQueue.TryEnqueue(() => otpBox.Focus(FocusState.Programmatic));
            }
            else
            {
                RefreshDlgCooldown();
            }
        }

        dlg.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                if (dlgStep == 0)
                {
                    args.Cancel = true;
                    if (await SendRemoveRecoveryOtpAsync())
                    {
                        SetStep(1);
                    }
                    return;
                }

                var otp = otpBox.Text.Trim();
                // The code must be exactly 6 digits. The filter alone allows shorter input.
                if (otp.Length != 6 || !otp.All(char.IsDigit))
                {
                    args.Cancel = true;
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrEnterOtpFirst");
                    return;
                }

                // Confirmation sends the password again, along with the code, and reads it from
                // the same box as step 0.
                var resp = await acc.ConfirmRemoveRecoveryEmailAsync(pwdBox.Password, otp);
                if (!resp.Ok)
                {
                    args.Cancel = true;
                    feedbackText.Text = acc.FormatFriendlyError(resp.Code, resp.HttpStatusCode, resp.RetryAfter);
                    return;
                }

                ShowStatus(
                    InfoBarSeverity.Success,
                    LocalizationService.GetString("Acc_MsgRecoveryEmailRemoved"));
                RefreshViewState();
            }
            finally
            {
                deferral.Complete();
            }
        };

        // The remove wizard never sets SecondaryButtonText, so no Back button is shown and this
        // handler has no visible trigger.
        dlg.SecondaryButtonClick += (_, args) =>
        {
            if (dlgStep == 1)
            {
                args.Cancel = true;
                SetStep(0);
            }
        };

        feedbackText.Text = string.Empty;
        SetStep(0);
        await dlg.ShowAsync();
    }

#if OSMIUM_OTHER_VERSION
    // Kept out of the build: a one-step removal through RemoveRecoveryEmailAsync, which exists
    // nowhere; the page removes the recovery email with ShowRemoveRecoveryWizardAsync.
    /// <summary>
    /// This one-step variant removes the recovery email with the current password alone, with no
    /// email confirmation and no code.
    /// </summary>
    private async Task ShowRemoveRecoveryConfirmDialogAsync()
    {
        var acc = App.Engine.AccountService;
        var pwdBox = new TogglePasswordBox();
        var errText = new TextBlock
        {
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Microsoft.UI.ColorHelper.FromArgb(255, 255, 120, 120)),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = LocalizationService.GetString("Acc_RemoveRecoveryEmailTitle"),
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = LocalizationService.GetString("Prof_CurrentPwd"),
                        FontSize = 12
                    },
                    pwdBox,
                    errText
                }
            },
            PrimaryButtonText = LocalizationService.GetString("Acc_RemoveRecoveryEmailBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Close
        };

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                var password = pwdBox.Password;
                // Only emptiness is checked here. Length and correctness are left to the server.
                if (string.IsNullOrEmpty(password))
                {
                    args.Cancel = true;
                    errText.Text = LocalizationService.GetString("Acc_ErrCurrentPwdRequired");
                    return;
                }

                var resp = await acc.RemoveRecoveryEmailAsync(password);
                if (!resp.Ok)
                {
                    args.Cancel = true;
                    errText.Text = acc.FormatFriendlyError(resp.Code, resp.HttpStatusCode, resp.RetryAfter);
                    return;
                }

                ShowStatus(
                    InfoBarSeverity.Success,
                    LocalizationService.GetString("Acc_MsgRecoveryEmailRemoved"));
                RefreshViewState();
            }
            finally
            {
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
    }

#endif

    private async Task RenderBlacklistAsync(StackPanel listPanel)
    {
        var acc = App.Engine.AccountService;

        async Task RenderAsync()
        {
            // The panel is cleared before the await, so it stays empty while the list loads.
            listPanel.Children.Clear();
            var resp = await acc.GetBlacklistAsync();
            // A failed or empty response is treated as an empty list, so the empty-state text is
            // shown instead of an error.
            var items = resp.Data?.Items ?? new List<AccountBlacklistItemDto>();
            if (items.Count == 0)
            {
                listPanel.Children.Add(new TextBlock
                {
                    Text = LocalizationService.GetString("Acc_BlacklistEmpty"),
                    FontSize = 13,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                });
                return;
            }

            foreach (var item in items)
            {
                var row = new Grid
                {
                    ColumnSpacing = 12,
                    Padding = new Thickness(0, 4, 0, 4)
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var title = new TextBlock
                {
                    Text = item.BlockedUsername + " - " + item.LocalTimeText,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                var unblockBtn = new Button { Content = LocalizationService.GetString("Acc_UnblockBtn"), CornerRadius = new CornerRadius(6) };
                // The id is copied into a local, so each button's closure holds its own row's id.
                var blockedId = item.BlockedUserId;
                unblockBtn.Click += async (_, _) =>
                {
                    // The button is disabled right away, so repeated clicks cannot send duplicate
                    // unblock requests before the list is rebuilt.
                    unblockBtn.IsEnabled = false;
                    await acc.RemoveBlacklistUserAsync(blockedId);
                    // The list is rebuilt after every unblock, whether it succeeded or not, so the
                    // rows match the server's current list.
                    await RenderAsync();
                };

                Grid.SetColumn(title, 0);
                Grid.SetColumn(unblockBtn, 1);
                row.Children.Add(title);
                row.Children.Add(unblockBtn);
                listPanel.Children.Add(row);
            }
        }

        await RenderAsync();
    }
}
