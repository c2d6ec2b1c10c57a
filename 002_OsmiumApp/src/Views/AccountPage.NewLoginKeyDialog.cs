using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Osmium.Core.Models;
using Osmium.App.Services;

namespace Osmium.App.Views;

public sealed partial class AccountPage : Page
{
#if OSMIUM_OTHER_VERSION
    // Kept out of the build: another version's create-key wizard through App.Engine.Cloud and the
    // results' IsSuccess and Message, which exist nowhere; the page creates keys with the wizard
    // of AccountPage.LoginKeyAndRemoveTwoFaDialogs (OnCreateLoginKeyClick), which shows the key with
    // the dialog below.
    /// <summary>
    /// Two-step wizard. Step 0 checks the key name and the confirmation email, then emails a
    /// one-time code. Step 1 sends that code with the name to create the key. Returns true only
    /// when a key was created and its one-time disclosure dialog was shown. Returns false with no
    /// XamlRoot, with no email on the account, or when the user cancels.
    /// </summary>
    private async Task<bool> ShowCreateLoginKeyWizardDialogAsync()
    {
        if (XamlRoot is null)
        {
            return false;
        }

        var acc = App.Engine.AccountService;
        if (!acc.HasEmail)
        {
            return false;
        }

        // These locals are shared by the timer, resend and primary-button closures. dlgStep is 0
        // for the name/email form and 1 for code entry.
        int dlgStep = 0;
        bool dlgSending = false;
        DateTimeOffset dlgCooldownUntil = DateTimeOffset.MinValue;
        DispatcherTimer dlgCooldownTimer = new()
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        var nameBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_LoginKeyNameLabel"),
            PlaceholderText = LocalizationService.GetString("Acc_LoginKeyNamePlaceholder"),
            MaxLength = 40
        };
        var emailHint = new TextBlock
        {
            Text = LocalizationService.Format("Acc_ConfirmEmailHintFmt", acc.CurrentEmail),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        var confirmEmailBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_ConfirmEmailHeader"),
            PlaceholderText = LocalizationService.GetString("Acc_ConfirmEmailPlaceholder")
        };
        var step0Panel = new StackPanel { Spacing = 10 };
        step0Panel.Children.Add(nameBox);
        step0Panel.Children.Add(emailHint);
        step0Panel.Children.Add(confirmEmailBox);

        var otpBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_RowOtp"),
            PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"),
            MaxLength = 6
        };
        var resendBtn = new Button
        {
            Content = LocalizationService.GetString("Acc_WizardResendBtn"),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var step1Panel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
        step1Panel.Children.Add(otpBox);
        step1Panel.Children.Add(resendBtn);

        var feedbackText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        var stack = new StackPanel
        {
            Spacing = 10,
            MinWidth = 360,
            MaxWidth = 420
        };
        stack.Children.Add(step0Panel);
        stack.Children.Add(step1Panel);
        stack.Children.Add(feedbackText);

        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Acc_CreateLoginKeyBtn"),
            Content = stack,
            PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        // Ticks once a second and shows the whole seconds left, rounded up. For example, 59.2 s
        // left shows 60, and 0.4 s shows 1. The timer stops on its own once the wizard is no
        // longer on step 1 or the cooldown has run out.
        dlgCooldownTimer.Tick += (_, _) =>
        {
            if (dlgStep != 1)
            {
                dlgCooldownTimer.Stop();
                return;
            }

            var remaining = dlgCooldownUntil - DateTimeOffset.Now;
            if (remaining > TimeSpan.Zero)
            {
                resendBtn.Content = LocalizationService.Format(
                    "Acc_WizardResendWithSecondsFmt",
                    Math.Ceiling(remaining.TotalSeconds));
                resendBtn.IsEnabled = false;
            }
            else
            {
                resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                // When the cooldown ends during a send, the button stays disabled.
                resendBtn.IsEnabled = !dlgSending;
                dlgCooldownTimer.Stop();
            }
        };

        resendBtn.Click += (_, _) =>
        {
            // Every resend click starts a fresh 60-second cooldown, which the Tick handler then
            // counts down.
            dlgCooldownUntil = DateTimeOffset.Now + TimeSpan.FromSeconds(60);
            dlgCooldownTimer.Start();
        };

        LoginKeyCreateData? createdKey = null;
        dlg.PrimaryButtonClick += async (_, args) =>
        {
            // Cancel is set before anything else. The step-0 path takes no deferral, so the dialog
            // reads Cancel as soon as the handler reaches its first await. Without this line the
            // dialog would close while the code is still being sent. Only the successful key
            // creation below sets it back to false.
            args.Cancel = true;
            // Guards against a second primary click while the send request is still awaiting.
            // Without it, a second click could send a second code or run the step change twice.
            if (dlgSending)
            {
                return;
            }

            if (dlgStep == 0)
            {
                var name = (nameBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrLoginKeyNameRequired");
                    return;
                }

                // The TextBox MaxLength also caps input at 40. This check runs on the trimmed
                // name, so it matches that same limit.
                if (name.Length > 40)
                {
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrLoginKeyNameTooLong");
                    return;
                }

                var confirm = (confirmEmailBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(confirm))
                {
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrConfirmEmailRequired");
                    return;
                }

                dlgSending = true;
                args.Cancel = true;
                dlg.IsPrimaryButtonEnabled = false;
                dlg.IsSecondaryButtonEnabled = false;
                resendBtn.IsEnabled = false;
                feedbackText.Text = string.Empty;
                try
                {
                    // The code always goes to the account's current email, not to the text typed
                    // in the confirmation box.
                    var resp = await App.Engine.Cloud.SendOtpAsync(acc.CurrentEmail, "login_key_create");
                    if (!resp.IsSuccess)
                    {
                        feedbackText.Text = resp.Message;
                        return;
                    }

                    dlgStep = 1;
                    step0Panel.Visibility = Visibility.Collapsed;
                    step1Panel.Visibility = Visibility.Visible;
                    dlg.Title = LocalizationService.GetString("Acc_WizardVerifyOtpTitle");
                    dlg.PrimaryButtonText = LocalizationService.GetString("Acc_CreateLoginKeyBtn");

                    // The button label is set to 60 right away. Otherwise the plain resend label
                    // would show until the first tick, one second later.
                    dlgCooldownUntil = DateTimeOffset.Now + TimeSpan.FromSeconds(60);
                    dlgCooldownTimer.Start();
                    resendBtn.IsEnabled = false;
                    resendBtn.Content = LocalizationService.Format(
                        "Acc_WizardResendWithSecondsFmt",
                        60);
                    otpBox.Focus(FocusState.Programmatic);
                }
                catch (Exception ex)
                {
                    feedbackText.Text = ex.Message;
                }
                finally
                {
                    // Both buttons are turned back on after success as well as failure. On success
                    // the primary button now reads as the create action for step 1.
                    dlgSending = false;
                    dlg.IsPrimaryButtonEnabled = true;
                    dlg.IsSecondaryButtonEnabled = true;
                }
                return;
            }

            // The deferral makes the dialog wait for the create call before it reads Cancel.
            // Cancel is still true from the top of the handler, so any failure or exception keeps
            // the wizard open on the code step.
            var deferral = args.GetDeferral();
            try
            {
                var otp = (otpBox.Text ?? string.Empty).Trim();

                var apiResp = await App.Engine.Cloud.CreateLoginKeyAsync(
                    (nameBox.Text ?? string.Empty).Trim(),
                    acc.CurrentEmail,
                    otp);
                if (!apiResp.IsSuccess)
                {
                    feedbackText.Text = apiResp.Message;
                    return;
                }

                createdKey = apiResp.Data;
                // This is the only path that lets the dialog close with a result. Cancel and
                // Escape leave createdKey null.
                args.Cancel = false;
            }
            catch (Exception ex)
            {
                feedbackText.Text = ex.Message;
            }
            finally
            {
                deferral.Complete();
            }
        };

        // The timer is stopped however the dialog ends, so it does not keep ticking against
        // controls that are no longer shown.
        try
        {
            await dlg.ShowAsync();
        }
        finally
        {
            dlgCooldownTimer.Stop();
        }

        if (createdKey is null)
        {
            return false;
        }

        // This runs only after the wizard has closed. WinUI allows just one ContentDialog open at
        // a time, so the disclosure dialog cannot open while the wizard is still showing.
        await ShowCreatedLoginKeyOnceDialogAsync(createdKey);
        return true;
    }
#endif

    /// <summary>
    /// Shows the one-time login key disclosure dialog with a copy-and-close
    /// action.
    /// </summary>
    private async Task ShowCreatedLoginKeyOnceDialogAsync(LoginKeyCreateData keyData)
    {
        if (XamlRoot is null)
        {
            return;
        }

        var hintText = new TextBlock
        {
            Text = LocalizationService.GetString("Acc_LoginKeyCreatedOnceHint"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        var keyBox = new TextBox
        {
            Text = keyData.LoginKey,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap
        };

        var stack = new StackPanel { Spacing = 10, MinWidth = 380, MaxWidth = 440 };
        stack.Children.Add(hintText);
        stack.Children.Add(keyBox);

        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Acc_LoginKeyCreatedTitle"),
            Content = stack,
            PrimaryButtonText = LocalizationService.GetString("Acc_CopyAndCloseBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Close"),
            DefaultButton = ContentDialogButton.Primary
        };

        // Only the primary button copies the key. Closing any other way leaves the clipboard
        // unchanged, and this method never shows the key again.
        var res = await dlg.ShowAsync();
        if (res == ContentDialogResult.Primary)
        {
            CopyTextToClipboard(keyData.LoginKey);
            ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgLoginKeyCopied"));
        }
    }

#if OSMIUM_OTHER_VERSION
    // Kept out of the build: another version's enable-2FA wizard through App.Engine.Cloud and
    // AccountId, which exist nowhere; the page enables 2FA with ShowEnableTwoFaDialogAsync
    // (AccountPage.LifecycleAndTwoFaDialogs).
    /// <summary>
    /// Interactive wizard that initializes TOTP two-factor authentication,
    /// verifies the code, and activates the option.
    /// </summary>
    private async Task AddTwoFaAsync()
    {
        if (XamlRoot is null)
        {
            return;
        }

        var acc = App.Engine.AccountService;
        int step = 0;
        Core.Models.TwoFaSetupData? setupData = null;

        var step1Panel = new StackPanel { Spacing = 10 };
        var desc1 = new TextBlock
        {
            Text = LocalizationService.GetString("Acc_TwoFaVerifyPasswordDesc"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        var pwdBox = new Osmium.App.Controls.TogglePasswordBox
        {
            Header = LocalizationService.GetString("Acc_RowPassword"),
            PlaceholderText = LocalizationService.GetString("Acc_PasswordPlaceholder")
        };
        step1Panel.Children.Add(desc1);
        step1Panel.Children.Add(pwdBox);

        var step2Panel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
        var desc2 = new TextBlock
        {
            Text = LocalizationService.GetString("Acc_TwoFaScanQrDesc"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        var qrImage = new Image
        {
            Width = 176,
            Height = 176,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
        };
        var qrBorder = new Border
        {
            Width = 192,
            Height = 192,
            CornerRadius = new CornerRadius(10),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["OsmiumDividerBrush"],
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = qrImage
        };
        var secretBox = new TextBox
        {
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Header = LocalizationService.GetString("Acc_TwoFaSecretLabel")
        };
        var copySecretBtn = new Button
        {
            Content = LocalizationService.GetString("Acc_CopyBtn"),
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // Empty or whitespace text copies nothing. After a copy, the button shows the copied label
        // for 1.5 s and is disabled during that time, so repeated clicks cannot capture the copied
        // label as the text to restore.
        copySecretBtn.Click += async (_, _) =>
        {
            var secret = (secretBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(secret))
            {
                return;
            }

            CopyTextToClipboard(secret);
            var prevText = (copySecretBtn.Content as string) ?? LocalizationService.GetString("Acc_CopyBtn");
            copySecretBtn.Content = LocalizationService.GetString("Acc_CopiedBtn");
            copySecretBtn.IsEnabled = false;
            await Task.Delay(1500);
            copySecretBtn.Content = prevText;
            copySecretBtn.IsEnabled = true;
        };

        var secretGridBorder = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 8
        };
        Grid.SetColumn(secretBox, 0);
        Grid.SetColumn(copySecretBtn, 1);
        secretGridBorder.Children.Add(secretBox);
        secretGridBorder.Children.Add(copySecretBtn);

        var codeBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_TwoFaCodeLabel"),
            PlaceholderText = LocalizationService.GetString("Acc_TwoFaCodePlaceholder"),
            MaxLength = 6
        };

        step2Panel.Children.Add(desc2);
        step2Panel.Children.Add(qrBorder);
        step2Panel.Children.Add(secretGridBorder);
        step2Panel.Children.Add(codeBox);

        var feedbackText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"]
        };

        var stack = new StackPanel
        {
            Spacing = 10,
            MinWidth = 360,
            MaxWidth = 420
        };
        stack.Children.Add(step1Panel);
        stack.Children.Add(step2Panel);
        stack.Children.Add(feedbackText);

        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Acc_EnableTwoFaTitle"),
            Content = stack,
            PrimaryButtonText = LocalizationService.GetString("Acc_WizardNextBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        bool enabledOk = false;
        // The deferral covers the whole handler, so the dialog waits for each await before it
        // reads Cancel. Every path except a successful enable sets Cancel to true, and that keeps
        // the dialog open.
        dlg.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                if (step == 0)
                {
                    var password = pwdBox.Password ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(password))
                    {
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordRequired");
                        args.Cancel = true;
                        return;
                    }

                    var apiResp = await App.Engine.Cloud.SetupTwoFaAsync(acc.AccountId, password);
                    if (!apiResp.IsSuccess)
                    {
                        feedbackText.Text = apiResp.Message;
                        args.Cancel = true;
                        return;
                    }

                    setupData = apiResp.Data;
                    // step is advanced only after setup succeeds. A failed password attempt stays
                    // on step 0 and can be retried.
                    step = 1;
                    step1Panel.Visibility = Visibility.Collapsed;
                    step2Panel.Visibility = Visibility.Visible;
                    dlg.PrimaryButtonText = LocalizationService.GetString("Acc_EnableTwoFaConfirmBtn");

                    secretBox.Text = setupData.Secret;
                    qrImage.Source = Osmium.App.Helpers.QrCodeBitmap.Create(setupData.OtpAuthUri, 352);

                    // A successful setup still cancels the close, so the user stays in the dialog
                    // to enter the authenticator code.
                    args.Cancel = true;
                    codeBox.Focus(FocusState.Programmatic);
                    return;
                }

                // An empty code is not checked here. It goes to the service, and its error message
                // is shown.
                var codeText = (codeBox.Text ?? string.Empty).Trim();
                var apiResp2 = await App.Engine.Cloud.EnableTwoFaAsync(acc.AccountId, codeText);
                if (!apiResp2.IsSuccess)
                {
                    feedbackText.Text = apiResp2.Message;
                    args.Cancel = true;
                    return;
                }

                enabledOk = true;
            }
            catch (Exception ex)
            {
                // Exceptions from either step appear in the feedback line and keep the dialog
                // open, so the step can be retried.
                feedbackText.Text = ex.Message;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        await dlg.ShowAsync();
        // enabledOk is set only after EnableTwoFaAsync succeeds. Cancelling at either step skips
        // the status message and the view refresh.
        if (enabledOk)
        {
            ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgTwoFaEnabled"));
            RefreshViewState();
        }
    }
#endif
}
