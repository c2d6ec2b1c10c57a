using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using BitmapEncoder = Windows.Graphics.Imaging.BitmapEncoder;
using BitmapPixelFormat = Windows.Graphics.Imaging.BitmapPixelFormat;
using Microsoft.UI.Composition;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media.Imaging;
using Osmium.App.Controls;
using Osmium.App.Services;
using Osmium.Core;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using global::WinRT.Interop;

namespace Osmium.App.Views;
public sealed partial class AccountPage : Page
{
    private void UpdateOtpCooldownVisuals()
    {
        var now = DateTimeOffset.UtcNow;
        var anyActive = false;
        // The entries are copied first because expired entries are removed from the dictionary
        // while it is being walked.
        foreach (var key in _otpCooldowns.ToList())
        {
            if (key.Value <= now) _otpCooldowns.Remove(key.Key);
            else anyActive = true;
        }

        // The timer runs only while some cooldown is still active, and stops once all have
        // expired.
        if (anyActive)
        {
            if (!_otpTimer.IsEnabled) _otpTimer.Start();
        }
        else
        {
            if (_otpTimer.IsEnabled) _otpTimer.Stop();
        }

        var mode = CurrentAuthMode;
        var email = AuthEmailBox.Text.Trim();
        // Cooldowns are keyed by mode and email, so editing the email box can show a different
        // remaining time or none. Sign-in (mode 0) never has a cooldown.
        var cdSeconds = (mode == 1 || mode == 2) ? GetOtpCooldownSeconds(mode, email) : 0;

        if (cdSeconds > 0)
        {
            BtnSendAuthOtp.IsEnabled = false;
            BtnSendAuthOtp.Content = LocalizationService.Format("Acc_OtpResendCooldownFmt", cdSeconds);
        }
        else
        {
            BtnSendAuthOtp.IsEnabled = CanAttemptAuth;
            BtnSendAuthOtp.Content = LocalizationService.GetString("Acc_WizardResendBtn");
        }

        // On the first step of register or recovery, the primary button also sends the code, so it
        // is held disabled with a countdown label for as long as sending is blocked.
        if (_wizardStep == 0 && (mode == 1 || mode == 2))
        {
            if (cdSeconds > 0)
            {
                // 发送验证码冷却中 → 下一步设为等冷却归零
                BtnWizardPrimary.IsEnabled = false;
                BtnWizardPrimaryText.Text = LocalizationService.Format("Acc_OtpSendCooldownFmt", cdSeconds);
                BtnWizardPrimaryIcon.Visibility = Visibility.Collapsed;
            }
            else
            {
                // 冷却归零 → 重新赋予可用性和完整标签
                BtnWizardPrimary.IsEnabled = CanAttemptAuth;
                BtnWizardPrimaryText.Text = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
                BtnWizardPrimaryIcon.Visibility = Visibility.Visible;
            }
        }
        else if (_wizardStep >= 0)
        {
            // 其余步骤：保持主按钮可用性与全局状态一致
            BtnWizardPrimary.IsEnabled = CanAttemptAuth;
        }
    }

    private async Task<bool> SendAuthOtpCoreAsync(int mode, string email)
    {
        var acc = App.Engine!.AccountService;

        if (mode == 1)
        {
            var r = await acc.StartRegisterSendCodeAsync(email);
            // The server reports that a code was sent too recently. This still counts as success,
            // so the wizard moves on to the code step with the server's retry time as the
            // cooldown, or 60 seconds if none was given.
            if (r.Code == OsmiumErrorCode.OtpCooldown)
            {
                var cooldownSec = r.RetryAfter is { TotalSeconds: > 0 } retryAfter
                    ? retryAfter : TimeSpan.FromSeconds(60);
                SetOtpCooldown(mode, email, cooldownSec);
                ShowStatus(InfoBarSeverity.Informational,
                    acc.FormatFriendlyError(r.Code, r.HttpStatusCode));
                return true;
            }

            if (r is { Ok: true, RequiresCaptcha: false })
            {
                SetOtpCooldown(mode, email, TimeSpan.FromSeconds(60));
                ShowStatus(InfoBarSeverity.Success,
                    LocalizationService.Format("Acc_OtpSentFmt", email));
                return true;
            }

            // Any failure that does not ask for a captcha, or asks for one without a challenge,
            // ends the send here.
            if (!r.RequiresCaptcha || r.Challenge is null)
            {
                ShowStatus(InfoBarSeverity.Error,
                    acc.FormatFriendlyError(r.Code, r.HttpStatusCode, r.RetryAfter));
                return false;
            }

            // Re-Captcha 流程
            var captcha = await CloudCaptchaWindow.ShowChallengeAsync<AccountOtpSentData>(acc, r.Challenge);
            // A null result means the user closed the captcha window.
            if (captcha is null)
            {
                ShowStatus(InfoBarSeverity.Informational,
                    LocalizationService.GetString("Conn_CaptchaCancelled"));
                return false;
            }

            if (captcha.Ok)
            {
                SetOtpCooldown(mode, email, TimeSpan.FromSeconds(60));
                ShowStatus(InfoBarSeverity.Success,
                    LocalizationService.Format("Acc_OtpSentFmt", email));
                return true;
            }

            // The captcha retry can also hit the send limit. The cooldown is recorded so the
            // button stays blocked, but the step does not advance.
            if (captcha.Code == OsmiumErrorCode.OtpCooldown)
            {
                var cooldownSec = captcha.RetryAfter is { TotalSeconds: > 0 } retryAfter
                    ? retryAfter : TimeSpan.FromSeconds(60);
                SetOtpCooldown(mode, email, cooldownSec);
            }

            ShowStatus(InfoBarSeverity.Error,
                acc.FormatFriendlyError(captcha.Code, captcha.HttpStatusCode, captcha.RetryAfter));
            return false;
        }
        else
        {
            return false;
        }
    }

    private async void BtnSendAuthOtp_Click(object sender, RoutedEventArgs e)
    {
        if (!CanAttemptAuth) return;
        var email = AuthEmailBox.Text.Trim();
        var mode = CurrentAuthMode;
        if (mode != 1 && mode != 2) return;

        // The button may still be clicked through Enter or timing while a cooldown runs, so the
        // cooldown is rechecked here.
        if (GetOtpCooldownSeconds(mode, email) > 0) return;

        // The email check only requires a non-blank value containing '@'.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_ErrInvalidEmail"));
            return;
        }

        SetBusy(true);
        try
        {
            if (await SendAuthOtpCoreAsync(mode, email))
            {
                AuthOtpBox.Focus(FocusState.Programmatic);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void BtnHaveOtpSkip_Click(object sender, RoutedEventArgs e)
    {
        // Skipping to code entry is allowed only from the first step, and only for register or
        // recovery.
        if (_isBusy || _wizardStep != 0) return;
        var mode = CurrentAuthMode;
        if (mode != 1 && mode != 2) return;

        var email = AuthEmailBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_ErrInvalidEmail"));
            AuthEmailBox.Focus(FocusState.Programmatic);
            return;
        }
        
        // Registration needs a username, so a random one is filled in when the box is empty, and
        // the user can still edit it.
        if (CurrentAuthMode == 1 && string.IsNullOrWhiteSpace(AuthUsernameBox.Text))
        {
            AuthUsernameBox.Text = AccountService.GenerateRandomUsername();
        }
        StatusInfoBar.IsOpen = false;
        TransitionWizardToStep(1, true);
    }

    private void BtnWizardBack_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _wizardStep < 0) return;
        StatusInfoBar.IsOpen = false;
        // When registration skips the emailed code, step 1 was never shown, so going back from
        // step 2 jumps straight to step 0 instead of landing on an empty code step.
        var newStep = (CurrentAuthMode == 1 && !_registrationRequiresCode && _wizardStep == 2) ? 0 : _wizardStep - 1;
        TransitionWizardToStep(newStep, false);
    }

    private void BtnChangeWizardEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy) return;
        TransitionWizardToStep(0, false);
    }

    private void AuthInput_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter is always consumed while the wizard is open. It acts as the primary button only
        // when that button is enabled, so Enter obeys the same cooldown and busy rules.
        if (e.Key == Windows.System.VirtualKey.Enter && !_isBusy && _wizardStep >= 0)
        {
            e.Handled = true;
            if (BtnWizardPrimary.IsEnabled)
            {
                BtnWizardPrimary_Click(sender, new RoutedEventArgs());
            }
        }
    }

    private async void BtnWizardPrimary_Click(object sender, RoutedEventArgs e)
    {
        if (!CanAttemptAuth || _wizardStep < 0) return;
        var mode = CurrentAuthMode;
        var email = AuthEmailBox.Text.Trim();

        if (_wizardStep == 0)
        {
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_ErrInvalidEmail"));
                AuthEmailBox.Focus(FocusState.Programmatic);
                return;
            }

            // Sign-in needs no code, so step 0 just advances to the password step.
            if (mode == 0)
            {
                StatusInfoBar.IsOpen = false;
                TransitionWizardToStep(1, true);
                return;
            }
            
            if (mode == 1 && string.IsNullOrWhiteSpace(AuthUsernameBox.Text))
            {
                AuthUsernameBox.Text = AccountService.GenerateRandomUsername();
            }

            // While the cooldown runs, the labels are only refreshed and nothing is sent.
            if (GetOtpCooldownSeconds(mode, email) > 0)
            {
                UpdateOtpCooldownVisuals();
                return;
            }

            SetBusy(true);
            try
            {
                if (mode == 1)
                {
                    // 发送验证码前刷新后端开放开关
                    var config = await App.Engine!.AccountService.GetRegistrationConfigAsync();
                    // 后端未返回配置时默认需要邮箱验证码
                    _registrationRequiresCode = config.Data?.VerifyEmail ?? true;
                    // Registration is turned off on the server side, so the wizard stays on the
                    // first step.
                    if (config.Data != null && !config.Data.Enabled)
                    {
                        ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_RegistrationDisabled"));
                        return; // 停留在第一步，点击不跳转
                    }
                    
                    // No code is required, so the code step is skipped and the flow goes straight
                    // to the password step without sending anything.
                    if (!_registrationRequiresCode)
                    {
                        TransitionWizardToStep(2, true);
                        return;
                    }
                }

                // The wizard advances only when sending succeeded or the server reported an
                // existing cooldown.
                if (await SendAuthOtpCoreAsync(mode, email))
                {
                    TransitionWizardToStep(1, true);
                }
            }
            finally
            {
                SetBusy(false);
            }
        }
        else
        {
            if (mode == 1 || mode == 2)
            {
                if (_wizardStep == 1)
                {
                    var otp = AuthOtpBox.Text.Trim();
                    // A code must be exactly six digits before the password step is shown.
                    if (otp.Length != 6 || !otp.All(char.IsDigit))
                    {
                        ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_ErrEnterOtpFirst"));
                        AuthOtpBox.Focus(FocusState.Programmatic);
                        return;
                    }
                    StatusInfoBar.IsOpen = false;
                    TransitionWizardToStep(2, true);
                    return;
                }
            }

            var password = AuthPasswordBox.Password;
            // Passwords must be 8 to 128 characters long, the same rule the recovery dialog
            // applies.
            if (string.IsNullOrEmpty(password) || password.Length < 8 || password.Length > 128)
            {
                ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_ErrPasswordLength"));
                AuthPasswordBox.Focus(FocusState.Programmatic);
                return;
            }

            if (mode == 1 || mode == 2)
            {
                if (password != AuthConfirmPasswordBox.Password)
                {
                    ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_ErrPasswordMismatch"));
                    AuthConfirmPasswordBox.Focus(FocusState.Programmatic);
                    return;
                }

                // 如果按照新的开关机制要求了验证码，则必须有OTP
                if (mode != 1 || _registrationRequiresCode)
                {
                    if (string.IsNullOrWhiteSpace(AuthOtpBox.Text))
                    {
                        ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_ErrEnterOtpFirst"));
                        TransitionWizardToStep(1, false);
                        return;
                    }
                }
            }

            var acc = App.Engine!.AccountService;
            SetBusy(true);
            try
            {
                if (mode == 0)
                {
                    var r = await acc.StartLoginAsync(email, password);
                    // When a captcha is required, its result replaces the first response, and null
                    // means the user cancelled.
                    var finalR = r.RequiresCaptcha && r.Challenge is not null
                        ? await CloudCaptchaWindow.ShowChallengeAsync<AccountLoginSessionData>(acc, r.Challenge)
                        : r;

                    if (finalR is null)
                    {
                        ShowStatus(InfoBarSeverity.Informational,
                            LocalizationService.GetString("Conn_CaptchaCancelled"));
                        return;
                    }

                    // Two-step verification is handed to its own dialog, which finishes the
                    // sign-in itself.
                    if (finalR.RequiresTwoFa && finalR.TwoFaChallenge is not null)
                    {
                        await ShowTwoFaVerifyDialogAsync(email, finalR.TwoFaChallenge.TwoFaToken);
                        return;
                    }

                    if (finalR is { Ok: true, Data: not null })
                    {
                        acc.ApplyLoginSession(email, finalR.Data);
                        AuthPasswordBox.Password = string.Empty;
                        // Setting the step to -1 leaves the wizard before the view state is
                        // refreshed.
                        _wizardStep = -1;
                        ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgLoginSuccess"));
                        RefreshViewState();
                        // Account data is loaded in the background without being awaited, so the
                        // busy state clears right away.
                        _ = RefreshAllAccountDataAsync();
                    }
                    else
                    {
                        ShowStatus(InfoBarSeverity.Error, acc.FormatFriendlyError(finalR.Code, finalR.HttpStatusCode));
                    }
                    return;
                }

                if (mode == 1)
                {
                    var username = string.IsNullOrWhiteSpace(AuthUsernameBox.Text) 
                        ? AccountService.GenerateRandomUsername()
                        : AuthUsernameBox.Text.Trim();
                        
                    var r = await acc.ConfirmRegisterAsync(email, username, password, AuthOtpBox.Text);

                    if (r.RequiresCaptcha && r.Challenge is not null)
                    {
                        var captcha = await CloudCaptchaWindow.ShowChallengeAsync<AccountLoginSessionData>(acc, r.Challenge);
                        // A cancelled captcha ends the attempt silently and keeps the entered
                        // fields.
                        if (captcha is null) return;
                        r = captcha;
                        // Captcha may also return a login session so the user stays logged in
                        if (r is { Ok: true, Data: { } captchaSession } && !string.IsNullOrWhiteSpace(captchaSession.Stoken))
                            acc.ApplyLoginSession(email, captchaSession);
                    }

                    // Success counts only when a session token came back; without one the result
                    // is treated as an error.
                    if (r is { Ok: true, Data: { } session } && !string.IsNullOrWhiteSpace(session.Stoken))
                    {
                        AuthPasswordBox.Password = string.Empty;
                        AuthConfirmPasswordBox.Password = string.Empty;
                        AuthOtpBox.Text = string.Empty;
                        _wizardStep = -1; // Exit flow
                        ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgRegisterSuccess"));
                        RefreshViewState();
                        _ = RefreshAllAccountDataAsync();
                    }
                    else
                    {
                        ShowStatus(InfoBarSeverity.Error, acc.FormatFriendlyError(r.Code, r.HttpStatusCode));
                        // These codes send the user back to the code step to fix the code, keeping
                        // the email and password that were entered.
                        if (r.Code == OsmiumErrorCode.InvalidOtpFormat ||
                            (r.Code >= OsmiumErrorCode.OtpExpired && r.Code <= OsmiumErrorCode.OtpTooManyAttempts))
                        {
                            TransitionWizardToStep(1, false); // go back to OTP step instead of the start
                        }
                    }
                }
            }
            finally
            {
                SetBusy(false);
            }
        }
    }

#if OSMIUM_OTHER_VERSION
    // Kept out of the build: a recovery by security code or POS ID through GetProfileAsync,
    // ClipboardScanner, Presets and RetrieveAccountStep2Async, which exist nowhere; the version
    // below drives RecoveryWizardState (AccountPage.DialogStates) on the recovery endpoints.
    private async Task ShowAccountRecoveryDialogAsync()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = LocalizationService.GetString("Acc_RecoveryDesc") });
        var input = new TextBox { PlaceholderText = LocalizationService.GetString("Acc_RecoveryPlaceholder"), MinWidth = 320 };
        panel.Children.Add(input);

        var dlg = new ContentDialog
        {
            Title = LocalizationService.GetString("Acc_RecoveryGenDiagTitle"),
            Content = panel,
            PrimaryButtonText = LocalizationService.GetString("Dlg_OkBtn"),
            CloseButtonText = LocalizationService.GetString("Dlg_CancelBtn"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        string? prefillEmail = null;
        string? prefillId = null;
        // A signed-in user's email is preferred for the prefill, and the username is used only
        // when there is no email.
        if (App.Engine?.AccountService.IsLoggedIn == true)
        {
            var profile = await App.Engine!.AccountService.GetProfileAsync();
            if (profile.Ok && profile.Data is { } u)
            {
                if (!string.IsNullOrWhiteSpace(u.Email)) prefillEmail = u.Email;
                else if (!string.IsNullOrWhiteSpace(u.Username)) prefillId = u.Username;
            }
        }

        // 剪贴板中可能是安全码或 POS ID
        if (prefillEmail is null && prefillId is null)
        {
            var paste = await ClipboardScanner.TryReadClipboardAsync();
            if (paste is not null)
            {
                if (paste.Kind == ClipboardHitKind.SecurityCode && paste.SecurityCode is { } sc)
                    prefillId = sc;
                else if (paste.Kind == ClipboardHitKind.Pos && paste.Pos is { Length: 19 } px && px.All(char.IsAsciiDigit))
                    prefillId = px;
            }
        }

        if (prefillEmail is not null) input.Text = prefillEmail;
        else if (prefillId is not null) input.Text = prefillId;

        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;

        var value = input.Text.Trim();
        if (string.IsNullOrEmpty(value))
        {
            ShowStatus(InfoBarSeverity.Warning, LocalizationService.Format("Acc_RecoveryErrNumberOrPos"));
            return;
        }

        var acc = App.Engine!.AccountService;
        SetBusy(true);
        try
        {
            // A POS ID is the preset prefix followed by exactly the preset number of digits.
            var posPattern = new Regex($@"^\{Presets.IdPrefix}\d{{{Presets.IdLength}}}$");
            // An email or a security code is checked first. A value that is none of an email, a
            // security code or a POS ID sends no request and gets the same error as empty input.
            var r = acc.IsSecurityCode(value) || value.Contains('@')
                ? await acc.StartRecoverySendCodeEmailOrNumberAsync(value)
                : posPattern.IsMatch(value)
                    ? await acc.StartRecoverySendCodeEmailOrPosAsync(value)
                    : null;
            if (r is null)
            {
                ShowStatus(InfoBarSeverity.Error, LocalizationService.Format("Acc_RecoveryErrNumberOrPos"));
                return;
            }

            if (r.RequiresCaptcha && r.Challenge is not null)
            {
                var captcha = await CloudCaptchaWindow.ShowChallengeAsync(acc, r.Challenge);
                if (captcha is null) return;
                r = captcha;
            }

            if (r.Ok)
            {
                ShowStatus(InfoBarSeverity.Success,
                    LocalizationService.Format("Acc_RecoveryCodeSentFmt", value));

                var extraInput = new PasswordBox { PlaceholderText = LocalizationService.GetString("Acc_RecoveryCommentPlaceholder"), MinWidth = 320 };
                var otpDlg = new ContentDialog
                {
                    Title = LocalizationService.GetString("Acc_RecoveryVerifyDiagTitle"),
                    Content = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = LocalizationService.GetString("Acc_RecoveryVerifyDesc") },
                            new TextBlock { Text = LocalizationService.GetString("Acc_RecoveryBindEmailHint"), Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] },
                            new TextBox { PlaceholderText = LocalizationService.GetString("Acc_RecoveryAccountPlaceholder"), Text = value, IsReadOnly = true, MinWidth = 320 },
                            new TextBox { PlaceholderText = LocalizationService.GetString("Acc_RecoveryCodePlaceholder"), MinWidth = 320+0,
                                          InputScope = new Microsoft.UI.Xaml.Input.InputScope {
                                              Names = { new Microsoft.UI.Xaml.Input.InputScopeName(
                                                  Microsoft.UI.Xaml.Input.InputScopeNameValue.NumericCode) } } },
                            extraInput,
                            new TextBox { PlaceholderText = LocalizationService.GetString("Acc_RecoveryNewPasswordPlaceholder"), Header = "", MinWidth = 320, AcceptsReturn = false },
                        }
                    },
                    PrimaryButtonText = LocalizationService.GetString("Dlg_OkBtn"),
                    CloseButtonText = LocalizationService.GetString("Dlg_CancelBtn"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRoot
                };
                // The code box and the new-password box are found by position in the dialog's
                // child list. Index 3 is the code TextBox and index 5 is the new-password TextBox.
                // Adding, removing or reordering children above breaks these casts.
                var stackKids = ((StackPanel)otpDlg.Content).Children;
                var codeBox = (TextBox)stackKids[3];
                var newPwdBox = (TextBox)stackKids[5];

                if (await otpDlg.ShowAsync() != ContentDialogResult.Primary) return;

                var otp = codeBox.Text.Trim();
                var newPass = newPwdBox.Text;
                // Recovery codes are only checked to be digits, not for length.
                if (string.IsNullOrWhiteSpace(otp) || !otp.All(char.IsDigit))
                {
                    ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_RecoveryErrInvalidCode"));
                    return;
                }

                if (string.IsNullOrWhiteSpace(newPass) || newPass.Length < 8 || newPass.Length > 128)
                {
                    ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_RecoveryErrPasswordLength"));
                    return;
                }

                var change = await acc.RetrieveAccountStep2Async(extraInput.Password, otp, newPass);
                if (change.RequiresCaptcha && change.Challenge is not null)
                {
                    var captcha = await CloudCaptchaWindow.ShowChallengeAsync(acc, change.Challenge);
                    if (captcha is null) return;
                    change = captcha;
                }

                if (change.Ok)
                {
                    // A "success" status means the password was reset immediately. Any other
                    // status on success means the request was only submitted.
                    var isPass = change.Data?.Status == "success";
                    ShowStatus(InfoBarSeverity.Success,
                        isPass
                            ? LocalizationService.Format("Acc_RecoveryPwdResetSuccessFmt", value)
                            : LocalizationService.Format("Acc_RecoverySubmittedFmt"));
                }
                else
                {
                    ShowStatus(InfoBarSeverity.Error, acc.FormatFriendlyError(change.Code, change.HttpStatusCode));
                }
            }
            else
            {
                ShowStatus(InfoBarSeverity.Error, acc.FormatFriendlyError(r.Code, r.HttpStatusCode));
            }
        }
        finally
        {
            SetBusy(false);
        }
    }
#endif

    /// <summary>
    /// Three-step recovery wizard: look up the account email, send a code to a chosen channel,
    /// then reset the password or sign in with the code. The steps are run by RecoveryWizardState.
    /// </summary>
    private async Task ShowAccountRecoveryDialogAsync()
    {
        var acc = App.Engine.AccountService;
        var w = new RecoveryWizardState
        {
            acc = acc,
            page = this,
            channels = new(),
            dlgCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) },
            stepIndicator = new TextBlock { FontSize = 12 },
            lookupEmailBox = new TextBox { Header = LocalizationService.GetString("Acc_RecoverEmailHeader"), PlaceholderText = LocalizationService.GetString("Acc_RecoverEmailPlaceholder") },
            channelCombo = new ComboBox { Header = LocalizationService.GetString("Acc_RecoveryChannelHeader"), HorizontalAlignment = HorizontalAlignment.Stretch },
            actionCombo = new ComboBox
            {
                Header = LocalizationService.GetString("Acc_RecoveryActionHeader"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Items = { LocalizationService.GetString("Acc_RecoveryActionReset"), LocalizationService.GetString("Acc_RecoveryActionLogin") },
                SelectedIndex = 0,
            },
            maskedHintText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap },
            confirmEmailBox = new TextBox { PlaceholderText = LocalizationService.GetString("Acc_ConfirmEmailPlaceholder") },
            otpSummaryText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap },
            otpBox = new TextBox { Header = LocalizationService.GetString("Acc_RecoverOtpHeader"), PlaceholderText = LocalizationService.GetString("Acc_RecoverOtpPlaceholder"), MaxLength = 6 },
            newPwdBox = new TogglePasswordBox { Header = LocalizationService.GetString("Acc_LblNewPassword"), PlaceholderText = LocalizationService.GetString("Acc_PhNewPwd") },
            confirmPwdBox = new TogglePasswordBox { Header = LocalizationService.GetString("Acc_LblNewPassword2"), PlaceholderText = LocalizationService.GetString("Acc_PhConfirmPwd") },
            resendBtn = new Button { Content = LocalizationService.GetString("Acc_WizardResendBtn") },
            feedbackText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap },
        };
        w.step0Panel = new StackPanel { Spacing = 10, Children = { new TextBlock { Text = LocalizationService.GetString("Acc_RecoverDlgHint"), TextWrapping = TextWrapping.Wrap }, w.lookupEmailBox } };
        w.step1Panel = new StackPanel { Spacing = 10, Children = { w.channelCombo, w.actionCombo, w.maskedHintText, w.confirmEmailBox } };
        w.step2Panel = new StackPanel { Spacing = 10, Children = { w.otpSummaryText, w.otpBox, w.newPwdBox, w.confirmPwdBox, w.resendBtn } };
        w.dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = LocalizationService.GetString("Acc_RecoverDlgTitle"),
            Content = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400, Children = { w.stepIndicator, w.step0Panel, w.step1Panel, w.step2Panel, w.feedbackText } },
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        w.channelCombo.SelectionChanged += w.ChannelCombo_SelectionChanged;
        w.dlgCooldownTimer.Tick += w.CooldownTimer_Tick;
        w.resendBtn.Click += w.ResendButton_Click;
        w.dlg.PrimaryButtonClick += w.Dialog_PrimaryButtonClick;
        w.dlg.SecondaryButtonClick += w.Dialog_SecondaryButtonClick;
        w.ShowStep(0);
        try
        {
            await w.dlg.ShowAsync();
        }
        finally
        {
            w.dlgCooldownTimer.Stop();
        }

        if (w.loginSucceeded)
        {
            _wizardStep = -1;
            ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgLoginSuccess"));
            RefreshViewState();
            _ = RefreshAllAccountDataAsync();
        }
        else if (w.resetSucceeded)
        {
            ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgResetSuccess"));
        }
        else if (!string.IsNullOrWhiteSpace(w.pendingTwoFaToken))
        {
            await ShowTwoFaVerifyDialogAsync(w.lookupEmailBox.Text.Trim(), w.pendingTwoFaToken);
        }
    }

    #region Settings & Account Management

    /// <summary>Switches the settings pivot tab from outside (e.g., navigation parameter).</summary>
    public void SelectTab(string tab)
    {
        // An unknown tab name falls back to the profile tab.
        var idx = tab switch
        {
            "Devices" => 1,
            "History" => 2,
            "RemoteHistory" => 3,
            _ => 0
        };
        ApplyTabSelection(idx, animate: true);
    }

    private void AccountNavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Selection changes made while the page is loading are ignored, so setting SelectedItem
        // during setup does not start animations or loads.
        if (_loading) return;
        if (args.SelectedItem is NavigationViewItem item && item.Tag is string tag)
        {
            var index = tag switch
            {
                "Devices" => 1,
                "History" => 2,
                "RemoteHistory" => 3,
                _ => 0
            };
            ApplyTabSelection(index, animate: true);
        }
    }

    private StackPanel GetTabPanel(int index) => index switch
    {
        1 => PanelDevices,
        2 => PanelHistory,
        3 => PanelRemoteHistory,
        _ => PanelProfile
    };

    private TranslateTransform GetTabTransform(int index) => index switch
    {
        1 => PanelDevicesTransform,
        2 => PanelHistoryTransform,
        3 => PanelRemoteHistoryTransform,
        _ => PanelProfileTransform
    };

    private void ApplyTabSelection(int index, bool animate)
    {
        var oldIndex = _currentTabIndex;
        _currentTabIndex = index;

        var nav = index switch
        {
            1 => NavTabDevices,
            2 => NavTabHistory,
            3 => NavTabRemoteHistory,
            _ => NavTabProfile
        };

        // The nav selection is set only when it differs, so SelectionChanged does not re-enter
        // when this method is called from that handler.
        if (!ReferenceEquals(AccountNavView.SelectedItem, nav))
            AccountNavView.SelectedItem = nav;

        // The swap is animated only when the tab really changes and the signed-in view is visible.
        // Otherwise the panels are snapped into their final state.
        if (animate && oldIndex != index && LoggedInRootGrid.Visibility == Visibility.Visible)
        {
            // Each animated switch gets a new generation number. The lambda reports the animation
            // as stale once a later switch has bumped _tabAnimGen, so rapid clicks don't leave an
            // older swap finishing on top of a newer one.
            var gen = ++_tabAnimGen;
            var outgoing = GetTabPanel(oldIndex);
            var incoming = GetTabPanel(index);
            const double tabSlidePx = 36;
            // Panels that are not part of the swap are reset, so a panel left mid-slide by an
            // interrupted animation does not stay visible or offset.
            for (int i = 0; i < 4; i++)
            {
                if (i == oldIndex || i == index) continue;
                var p = GetTabPanel(i);
                p.Visibility = Visibility.Collapsed;
                p.Opacity = 1;
                GetTabTransform(i).X = 0;
            }
            AnimateHorizontalSwap(outgoing, GetTabTransform(oldIndex),
                incoming, GetTabTransform(index), index > oldIndex,
                () => gen == _tabAnimGen, slideDistance: tabSlidePx);
        }
        else
        {
            for (int i = 0; i < 4; i++)
            {
                var p = GetTabPanel(i);
                p.Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
                p.Opacity = 1;
                GetTabTransform(i).X = 0;
            }
        }

        // Tab data loads lazily when its tab is shown, and only while signed in. The profile tab
        // needs no load here.
        if (App.Engine!.AccountService.IsLoggedIn)
        {
            if (index == 1) _ = LoadDevicesTabAsync();
            else if (index == 2) _ = LoadHistoryTabAsync();
            else if (index == 3) _ = LoadRemoteHistoryTabAsync();
        }
    }

    private async Task RefreshAllAccountDataAsync()
    {
        // The account status is refreshed before bindings and devices, which are loaded one after
        // another.
        await App.Engine!.AccountService.GetAccountStatusAsync();
        await RefreshOAuthBindingsAsync();
        await LoadDevicesTabAsync();
        if (_currentTabIndex == 2) await LoadHistoryTabAsync();
        else if (_currentTabIndex == 3) await LoadRemoteHistoryTabAsync();
    }

    private async void BtnChangeAvatar_Click(object sender, RoutedEventArgs e)
    {
        // Profile changes are blocked while the host is streaming.
        if (_isBusy || App.Engine!.Coordinator.IsHostStreaming) return;

        var path = PickImageFileWin32();
        // A cancelled picker, or a path that no longer exists, exits before the busy state is set.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        SetBusy(true);
        try
        {
            string? compressedDataUri;
            try
            {
                compressedDataUri = await CompressAvatarToDataUriAsync(path);
            }
            catch (Exception)
            {
                compressedDataUri = null;
            }
            if (string.IsNullOrEmpty(compressedDataUri))
            {
                ShowStatus(InfoBarSeverity.Error, LocalizationService.GetString("Acc_ErrInvalidAvatar"));
                return;
            }

            var acc = App.Engine.AccountService;
            var r = await acc.UpdateProfileAsync(acc.CurrentUsername, compressedDataUri);
            if (r.Ok)
            {
                // The preview is updated only after the server accepted the new avatar.
                await ApplyAvatarPreviewAsync(compressedDataUri);
                ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgProfileUpdated"));
            }
            else
            {
                ShowStatus(InfoBarSeverity.Error, acc.FormatFriendlyError(r.Code, r.HttpStatusCode, r.RetryAfter));
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private static async Task<string?> CompressAvatarToDataUriAsync(string filePath)
    {
        const uint targetPixels = 512u * 512u;
        const long targetBytes = 200L * 1024;

        using var srcStream = await OpenSourceStreamForAvatarDecodeAsync(filePath);
        var decoder = await BitmapDecoder.CreateAsync(srcStream);

        var origW = decoder.PixelWidth;
        var origH = decoder.PixelHeight;
        // A zero dimension would divide by zero in the aspect calculation.
        if (origW == 0 || origH == 0) return null;

        // The target size keeps the aspect ratio while aiming at an area of about 512×512 pixels.
        // For a 1024×512 image the aspect is 2, so W = round(sqrt(262144×2)) = 724 and H =
        // round(724/2) = 362, giving 262088 pixels. A 512×1024 image gives 362×724. Smaller images
        // are scaled up to this area as well.
        var aspect = (double)origW / origH;
        uint targetW, targetH;
        if (aspect >= 1.0)
        {
            targetW = (uint)Math.Round(Math.Sqrt(targetPixels * aspect));
            targetH = (uint)Math.Round(targetW / aspect);
        }
        else
        {
            targetH = (uint)Math.Round(Math.Sqrt(targetPixels / aspect));
            targetW = (uint)Math.Round(targetH * aspect);
        }

        var converted = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            new Windows.Graphics.Imaging.BitmapTransform
            {
                ScaledWidth = targetW,
                ScaledHeight = targetH,
                InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant
            },
            Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb);

        var jpegEncoding = new Windows.Graphics.Imaging.BitmapPropertySet
        {
            { "ImageQuality", new Windows.Graphics.Imaging.BitmapTypedValue((float)0.92, Windows.Foundation.PropertyType.Single) }
        };

        InMemoryRandomAccessStream? ms = null;
        byte[]? bytes = null;
        try
        {
            ms = new InMemoryRandomAccessStream();
            BitmapEncoder encoder;
            try
            {
                // If the encoder does not accept the quality property set, the image is encoded
                // again with default JPEG settings rather than failing.
                encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, ms, jpegEncoding);
            }
            catch
            {
                encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, ms);
            }

            encoder.SetSoftwareBitmap(converted);
            await encoder.FlushAsync();
            // An encoded result of 200 KiB or more is rejected as a whole, with no retry at lower
            // quality. The caller then shows the invalid-avatar message.
            if (ms.Size >= (ulong)targetBytes) return null;

            bytes = new byte[(int)ms.Size];
            ms.Seek(0);
            var rdr = new Windows.Storage.Streams.DataReader(ms.GetInputStreamAt(0))
            {
                UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8,
                ByteOrder = Windows.Storage.Streams.ByteOrder.LittleEndian
            };
            await rdr.LoadAsync((uint)ms.Size);
            rdr.ReadBytes(bytes);
        }
        finally
        {
            ms?.Dispose();
        }
        return $"data:image/jpeg;base64,{Convert.ToBase64String(bytes)}";
    }

    private static string? PickImageFileWin32()
    {
        var owner = App.MainWindowInstance is { } w ? WindowNative.GetWindowHandle(w) : IntPtr.Zero;
        var ofn = new OpenFileName
        {
            lStructSize = Marshal.SizeOf<OpenFileName>(),
            hwndOwner = owner,
            lpstrFilter = "Images\0*.png;*.jpg;*.jpeg;*.webp;*.bmp\0\0",
            lpstrFile = new string('\0', 520),
            nMaxFile = 520,
            Flags = OFN_PATHMUSTEXIST | OFN_FILEMUSTEXIST | OFN_EXPLORER | OFN_NOCHANGEDIR
        };

        if (GetOpenFileNameW(ref ofn))
        {
            // Only the text before the first NUL is the path; the rest is unused buffer.
            var ix = ofn.lpstrFile.IndexOf('\0');
            return ix < 0 ? ofn.lpstrFile : ofn.lpstrFile[..ix];
        }
        return null;
    }

    private async void BtnSaveUsername_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || App.Engine!.Coordinator.IsHostStreaming) return;

        var nextName = ProfileUsernameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(nextName))
        {
            ShowStatus(InfoBarSeverity.Warning, LocalizationService.GetString("Acc_ErrInvalidUsername"));
            return;
        }

        SetBusy(true);
        try
        {
            var acc = App.Engine!.AccountService;
            // The current avatar is sent back unchanged, since the update call takes both fields.
            var r = await acc.UpdateProfileAsync(nextName, acc.CurrentAvatarData);
            if (r.Ok)
            {
                ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgProfileUpdated"));
                RefreshViewState();
            }
            else
            {
                ShowStatus(InfoBarSeverity.Error, acc.FormatFriendlyError(r.Code, r.HttpStatusCode, r.RetryAfter));
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Sign-in actions need the account API to have been confirmed reachable, with no probe running
    /// and nothing busy.
    /// </summary>
    private bool CanAttemptAuth => !_isBusy && _authApiReachable && !_authApiChecking;

    private bool IsOAuthProviderAvailable(string provider) =>
        provider switch
        {
            "google" => _oauthGoogleEnabled,
            "qq" => _oauthQqEnabled,
            "wechat" => _oauthWechatEnabled,
            _ => false
        };

    private void BtnRetryAuthApi_Click(object sender, RoutedEventArgs e)
    {
        if (_authApiChecking || _isBusy) return;
        _ = RefreshAuthAvailabilityAsync();
    }

    /// <summary>Checks whether the cloud account API is reachable and which OAuth providers are enabled; driven by Loaded and retry.</summary>
    private async Task RefreshAuthAvailabilityAsync()
    {
        // A signed-in user does not need the availability probe.
        if (App.Engine!.AccountService.IsLoggedIn)
            return;

        // The generation number lets a slow probe that was overtaken by a retry drop its result,
        // instead of overwriting the newer state.
        var gen = ++_oauthProbeGen;
        _authApiChecking = true;
        // All flags are cleared before the request, so every option appears unavailable while the
        // check runs.
        _authApiReachable = false;
        _authApiFailed = false;
        _oauthGoogleEnabled = false;
        _oauthQqEnabled = false;
        _oauthWechatEnabled = false;
        ApplyAuthAvailabilityUi();

        var config = await App.Engine!.AccountService.GetOAuthProvidersAsync();
        // A newer probe started while this one awaited, so this result is stale and is dropped.
        if (gen != _oauthProbeGen) return;

        _authApiChecking = false;
        if (config.Ok && config.Data is not null)
        {
            _authApiReachable = true;
            _authApiFailed = false;
            _oauthGoogleEnabled = config.Data.Google;
            _oauthQqEnabled = config.Data.Qq;
            _oauthWechatEnabled = config.Data.Wechat;
        }
        else
        {
            _authApiReachable = false;
            _authApiFailed = true;
            _oauthGoogleEnabled = false;
            _oauthQqEnabled = false;
            _oauthWechatEnabled = false;

            // On a failed probe, any QR sign-in in progress and any open wizard are closed,
            // because they cannot continue without the API.
            if (_inQrLoginFlow)
            {
                _inQrLoginFlow = false;
                StopQrLoginSession(cancelRemote: false);
                QrLoginFlowPanel.Visibility = Visibility.Collapsed;
            }
            if (_wizardStep >= 0)
            {
                _wizardStep = -1; // Escape wizard on net error
                UpdateWizardUiState(true);
            }
        }
        ApplyAuthAvailabilityUi();
    }

    #endregion
}
