/*
 * Decodes base64 image data URIs into bitmaps for the account avatar and the QR-scanned avatar,
 * and runs a multi-step password recovery dialog. Each avatar method takes the payload after the
 * first comma, loads it into a BitmapImage through an in-memory stream, and remembers the last
 * applied URI so a repeat call can skip decoding; the main avatar also fades in through a
 * storyboard. The recovery dialog is built in code and driven by a step counter: 0 asks for the
 * email, 1 picks a channel and action, 2 takes the code plus either a new password or a login. The
 * primary button handler moves between steps by cancelling the close, and sets flags that are read
 * after the dialog returns to show success, refresh login state or open a two-factor prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Osmium.App.Controls;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Windows.Storage.Streams;

namespace Osmium.App.Views
{
    public sealed partial class AccountPage : Page
    {
        /// <summary>
        /// Fade-in animation currently running on the avatar, held so a newer load or a reset can
        /// stop it first.
        /// </summary>
        private Storyboard? _avatarFadeStoryboard;
        /// <summary>
        /// Data URI last decoded into AvatarImageBrush; null whenever the fallback icon is showing,
        /// so the next valid URI is always decoded again.
        /// </summary>
        private string? _appliedAvatarDataUri;
        /// <summary>
        /// Data URI last decoded into QrScannedAvatarBrush; null when the overlay icon is showing.
        /// </summary>
        private string? _appliedQrAvatarUri;

        private async Task ReloadAvatarFromDtoAsync(string? dataUri)
        {
            // Null, whitespace or any string not starting with "data:image/" (case-insensitive)
            // resets to the fallback icon and clears the cached URI.
            if (string.IsNullOrWhiteSpace(dataUri) || !dataUri.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                _avatarFadeStoryboard?.Stop();
                _avatarFadeStoryboard = null;
                _appliedAvatarDataUri = null;
                AvatarEllipse.Opacity = 0;
                AvatarEllipse.Visibility = Visibility.Collapsed;
                AvatarFallbackIcon.Visibility = Visibility.Visible;
                return;
            }

            // Skips work only when the same URI is already fully shown; if a fade was interrupted
            // below 0.99 opacity or the ellipse is hidden, the image is decoded and faded in
            // again.
            if (string.Equals(_appliedAvatarDataUri, dataUri, StringComparison.Ordinal)
                && AvatarEllipse.Visibility == Visibility.Visible
                && AvatarEllipse.Opacity >= 0.99)
                return;

            try
            {
                // The base64 payload starts after the first comma, e.g.
                // "data:image/png;base64,AAAA" gives "AAAA". With no comma the method returns and
                // leaves the current display and cache as they are.
                var comma = dataUri.IndexOf(',');
                if (comma < 0) return;
                // A malformed payload throws here and ends in the catch block's fallback state.
                var bytes = Convert.FromBase64String(dataUri[(comma + 1)..]);
                using var ms = new InMemoryRandomAccessStream();
                await ms.WriteAsync(bytes.AsBuffer());
                // Writing leaves the stream position at its end, so it is rewound for the bitmap
                // decoder to read from the start.
                ms.Seek(0);
                var bmp = new BitmapImage();
                await bmp.SetSourceAsync(ms);

                // The cache is set only after decoding succeeds, so a failed decode never counts
                // as applied.
                _appliedAvatarDataUri = dataUri;

                // Stops any earlier fade so it cannot keep driving Opacity while the new image
                // fades in.
                _avatarFadeStoryboard?.Stop();
                AvatarImageBrush.ImageSource = bmp;

                // Opacity is zeroed before the ellipse becomes visible so the new image does not
                // flash at full strength before the storyboard starts.
                AvatarEllipse.Opacity = 0;
                AvatarEllipse.Visibility = Visibility.Visible;
                AvatarFallbackIcon.Visibility = Visibility.Collapsed;

                // A 280 ms ease-out fade from 0 to 1 on AvatarEllipse.Opacity.
                var sb = new Storyboard();
                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = new Duration(TimeSpan.FromMilliseconds(280)),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(fadeIn, AvatarEllipse);
                Storyboard.SetTargetProperty(fadeIn, "Opacity");
                sb.Children.Add(fadeIn);
                _avatarFadeStoryboard = sb;
                // Clears the field only if it still holds this storyboard; a later load may
                // already have stored a newer one, which must stay stoppable.
                sb.Completed += (_, _) =>
                {
                    if (ReferenceEquals(_avatarFadeStoryboard, sb))
                        _avatarFadeStoryboard = null;
                };
                sb.Begin();
            }
            catch
            {
                // Any failure while decoding or setting the source leaves the same fallback state
                // as invalid input.
                _avatarFadeStoryboard?.Stop();
                _avatarFadeStoryboard = null;
                _appliedAvatarDataUri = null;
                AvatarEllipse.Opacity = 0;
                AvatarEllipse.Visibility = Visibility.Collapsed;
                AvatarFallbackIcon.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Same decoding as the main avatar but without an animation; the cache check does not look
        /// at visibility.
        /// </summary>
        private async Task ApplyQrScannedAvatarAsync(string? dataUri)
        {
            if (string.IsNullOrWhiteSpace(dataUri) || !dataUri.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                _appliedQrAvatarUri = null;
                QrScannedAvatarEllipse.Visibility = Visibility.Collapsed;
                QrOverlayIcon.Visibility = Visibility.Visible;
                return;
            }

            // The same URI as last applied returns without decoding.
            if (string.Equals(_appliedQrAvatarUri, dataUri, StringComparison.Ordinal))
                return;

            try
            {
                var comma = dataUri.IndexOf(',');
                // With no comma the previous image and cache are left unchanged.
                if (comma < 0) return;
                var bytes = Convert.FromBase64String(dataUri[(comma + 1)..]);
                using var ms = new InMemoryRandomAccessStream();
                await ms.WriteAsync(bytes.AsBuffer());
                ms.Seek(0);
                var bmp = new BitmapImage();
                await bmp.SetSourceAsync(ms);

                _appliedQrAvatarUri = dataUri;
                QrScannedAvatarBrush.ImageSource = bmp;
                QrScannedAvatarEllipse.Visibility = Visibility.Visible;
                QrOverlayIcon.Visibility = Visibility.Collapsed;
            }
            catch
            {
                _appliedQrAvatarUri = null;
                QrScannedAvatarEllipse.Visibility = Visibility.Collapsed;
                QrOverlayIcon.Visibility = Visibility.Visible;
            }
        }

        private async Task ShowForgotPasswordDialogAsync()
        {
            var acc = AccountService.Instance;
            // ConfigureAwait(true) keeps the rest on the UI context, which the XAML controls
            // created below need.
            await acc.TryRefreshLocalAccountCacheFromServerAsync().ConfigureAwait(true);

            var dlgStack = new StackPanel { Spacing = 10, MinWidth = 380 };
            var hintText = new TextBlock
            {
                Text = LocalizationService.GetString("Acc_RecoverDlgHint"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                FontSize = 12
            };
            var lookupEmailBox = new TextBox
            {
                Header = LocalizationService.GetString("Acc_RecoverEmailHeader"),
                PlaceholderText = LocalizationService.GetString("Acc_RecoverEmailPlaceholder"),
                MaxLength = 120
            };
            var channelCombo = new ComboBox { Header = LocalizationService.GetString("Acc_RecoveryChannelHeader"), MinWidth = 340 };
            var actionCombo = new ComboBox { Header = LocalizationService.GetString("Acc_RecoveryActionHeader"), MinWidth = 340 };
            // Second email box shown in step 2; its trimmed text is what the confirm calls send,
            // separate from the lookup email.
            var confirmEmailBox = new TextBox
            {
                Header = LocalizationService.GetString("Acc_RecoverEmailHeader"),
                PlaceholderText = LocalizationService.GetString("Acc_RecoverEmailPlaceholder"),
                MaxLength = 120
            };
            // MaxLength of 6 matches the six-digit check in the primary button handler.
            var otpBox = new TextBox
            {
                Header = LocalizationService.GetString("Acc_RecoverOtpHeader"),
                PlaceholderText = LocalizationService.GetString("Acc_RecoverOtpPlaceholder"),
                MaxLength = 6
            };
            var newPwdBox = new TogglePasswordBox
            {
                Header = LocalizationService.GetString("Acc_LblNewPassword"),
                PlaceholderText = LocalizationService.GetString("Acc_PhNewPwd")
            };
            var confirmPwdBox = new TogglePasswordBox
            {
                Header = LocalizationService.GetString("Acc_LblNewPassword2"),
                PlaceholderText = LocalizationService.GetString("Acc_PhConfirmPwd")
            };
            var feedbackText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"]
            };

            dlgStack.Children.Add(hintText);
            dlgStack.Children.Add(lookupEmailBox);
            dlgStack.Children.Add(channelCombo);
            dlgStack.Children.Add(actionCombo);
            dlgStack.Children.Add(confirmEmailBox);
            dlgStack.Children.Add(otpBox);
            dlgStack.Children.Add(newPwdBox);
            dlgStack.Children.Add(confirmPwdBox);
            dlgStack.Children.Add(feedbackText);

            var dlg = new ContentDialog
            {
                Title = LocalizationService.GetString("Acc_RecoverDlgTitle"),
                Content = dlgStack,
                PrimaryButtonText = LocalizationService.GetString("Acc_BtnNextStep"),
                CloseButtonText = LocalizationService.GetString("Btn_Cancel"),
                XamlRoot = XamlRoot,
                DefaultButton = ContentDialogButton.Primary
            };

            // State shared by the closures below: the token and channels from the lookup, the
            // current step, and outcome flags read after ShowAsync returns.
            string recoveryToken = string.Empty;
            List<RecoveryChannelDto> channels = new();
            int dlgStep = 0;
            bool loginSucceeded = false;
            bool resetSucceeded = false;
            string pendingTwoFaToken = string.Empty;

            // Shows only the controls of the given step. The password boxes appear only in step 2
            // with action index 0. For example, step 2 with action index 1 shows the email and
            // code boxes, hides both password boxes and labels the button with
            // Acc_BtnRecoveryLogin.
            void SetStep(int step)
            {
                dlgStep = step;
                lookupEmailBox.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
                channelCombo.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
                actionCombo.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
                confirmEmailBox.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
                otpBox.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
                var showPwd = step == 2 && actionCombo.SelectedIndex == 0;
                newPwdBox.Visibility = showPwd ? Visibility.Visible : Visibility.Collapsed;
                confirmPwdBox.Visibility = showPwd ? Visibility.Visible : Visibility.Collapsed;
                dlg.PrimaryButtonText = step == 2
                    ? (actionCombo.SelectedIndex == 1
                        ? LocalizationService.GetString("Acc_BtnRecoveryLogin")
                        : LocalizationService.GetString("Acc_BtnSaveNewPassword"))
                    : LocalizationService.GetString("Acc_BtnNextStep");
            }

            // Switching the action during step 2 reapplies the step to toggle the password boxes
            // and button text; in earlier steps it has no effect.
            actionCombo.SelectionChanged += (_, _) =>
            {
                if (dlgStep == 2)
                    SetStep(2);
            };

            // The deferral makes the dialog wait for this async handler, and it is completed in
            // finally so every early return or exception still releases it. Setting args.Cancel
            // keeps the dialog open; leaving it false lets the dialog close.
            dlg.PrimaryButtonClick += async (_, args) =>
            {
                var deferral = args.GetDeferral();
                try
                {
                    feedbackText.Text = string.Empty;
                    if (dlgStep == 0)
                    {
                        // Cancelled so the dialog stays open to show the next step or an error.
                        args.Cancel = true;
                        var lookupEmail = lookupEmailBox.Text.Trim();
                        // The only format check is a non-blank value containing '@'.
                        if (string.IsNullOrWhiteSpace(lookupEmail) || !lookupEmail.Contains('@'))
                        {
                            feedbackText.Text = LocalizationService.GetString("Acc_ErrInvalidEmail");
                            return;
                        }

                        var lookupResult = await acc.LookupAccountRecoveryAsync(lookupEmail);
                        // A lookup that succeeds but returns no channels is treated as a failure
                        // as well.
                        if (!lookupResult.Ok || lookupResult.Data == null || lookupResult.Data.Channels.Count == 0)
                        {
                            feedbackText.Text = acc.FormatFriendlyError(lookupResult.Code, lookupResult.HttpStatusCode, lookupResult.RetryAfter);
                            return;
                        }

                        recoveryToken = lookupResult.Data.RecoveryToken;
                        channels = lookupResult.Data.Channels;
                        channelCombo.Items.Clear();
                        // A channel named "recovery" (any case) uses the recovery label format and
                        // any other name the primary one; labels are added in the same order as
                        // the channel list.
                        foreach (var ch in channels)
                        {
                            var label = string.Equals(ch.Channel, "recovery", StringComparison.OrdinalIgnoreCase)
                                ? LocalizationService.Format("Acc_RecoveryChannelRecoveryFmt", ch.Masked)
                                : LocalizationService.Format("Acc_RecoveryChannelPrimaryFmt", ch.Masked);
                            channelCombo.Items.Add(label);
                        }
                        actionCombo.Items.Clear();
                        actionCombo.Items.Add(LocalizationService.GetString("Acc_RecoveryActionReset"));
                        actionCombo.Items.Add(LocalizationService.GetString("Acc_RecoveryActionLogin"));
                        // Defaults to the first action and first channel before showing step 1.
                        actionCombo.SelectedIndex = 0;
                        channelCombo.SelectedIndex = 0;
                        UpdateConfirmEmail();
                        SetStep(1);
                        return;
                    }

                    if (dlgStep == 1)
                    {
                        args.Cancel = true;
                        // Step 1 moves to step 2 only when sending reports success; otherwise the
                        // dialog stays on step 1.
                        var sent = await SendRecoverySelectionOtpAsync();
                        if (sent)
                            SetStep(2);
                        return;
                    }

                    var otp = otpBox.Text.Trim();
                    // Requires exactly six digits, so "12345" or "12a456" is rejected before any
                    // request.
                    if (otp.Length != 6 || !otp.All(char.IsDigit))
                    {
                        args.Cancel = true;
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrEnterOtpFirst");
                        return;
                    }

                    var selected = GetSelectedRecoveryChannel();
                    // A missing channel or token sends the user back to the email lookup.
                    if (selected == null || string.IsNullOrWhiteSpace(recoveryToken))
                    {
                        args.Cancel = true;
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrRecoverySessionExpired");
                        SetStep(0);
                        return;
                    }

                    var confirmEmail = confirmEmailBox.Text.Trim();
                    if (IsLoginRecoveryAction())
                    {
                        var loginResult = await acc.ConfirmRecoveryLoginAsync(recoveryToken, confirmEmail, otp);
                        // For a two-factor challenge args.Cancel stays false, so the dialog closes
                        // and the saved token is handled after ShowAsync.
                        if (loginResult.RequiresTwoFa && loginResult.TwoFaChallenge != null)
                        {
                            pendingTwoFaToken = loginResult.TwoFaChallenge.TwoFaToken;
                            return;
                        }

                        // Success needs both an Ok result and the service reporting a logged-in
                        // state.
                        if (loginResult.Ok && acc.IsLoggedIn)
                        {
                            loginSucceeded = true;
                            return;
                        }

                        args.Cancel = true;
                        feedbackText.Text = acc.FormatFriendlyError(loginResult.Code, loginResult.HttpStatusCode, loginResult.RetryAfter);
                        // An expired recovery session clears the token and restarts at the lookup;
                        // other errors stay on step 2 for another try.
                        if (loginResult.Code == OsmiumErrorCode.RecoverySessionExpired)
                        {
                            recoveryToken = string.Empty;
                            SetStep(0);
                        }
                        return;
                    }

                    string newPwd = newPwdBox.Password;
                    // Accepts passwords of 8 to 128 characters inclusive.
                    if (string.IsNullOrEmpty(newPwd) || newPwd.Length < 8 || newPwd.Length > 128)
                    {
                        args.Cancel = true;
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordLength");
                        return;
                    }

                    if (newPwd != confirmPwdBox.Password)
                    {
                        args.Cancel = true;
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordMismatch");
                        return;
                    }

                    // The reset call sends the selected channel name; the login call does not.
                    var resetResult = await acc.ConfirmResetPasswordAsync(
                        recoveryToken, selected.Channel, confirmEmail, otp, newPwd);
                    if (!resetResult.Ok)
                    {
                        args.Cancel = true;
                        feedbackText.Text = acc.FormatFriendlyError(resetResult.Code, resetResult.HttpStatusCode, resetResult.RetryAfter);
                        if (resetResult.Code == OsmiumErrorCode.RecoverySessionExpired)
                        {
                            recoveryToken = string.Empty;
                            SetStep(0);
                        }
                        return;
                    }

                    // args.Cancel stays false here, so the dialog closes.
                    resetSucceeded = true;
                }
                finally
                {
                    deferral.Complete();
                }
            };

            // Returns once the dialog closes, either by Cancel or by a primary click that was not
            // cancelled.
            await dlg.ShowAsync();

            // Recovery login shows the success dialog and refreshes the page's account state; a
            // reset only shows the success dialog.
            if (loginSucceeded)
            {
                await LocalizedWindowContentDialog.ShowFixedAsync(
                    LocalizationService.GetString("Acc_DialogDoneTitle"),
                    LocalizationService.GetString("Acc_DialogDoneBody"),
                    MainWindow.Instance.MainXamlRoot,
                    ContentDialogColorMode.Success);
                await RefreshAccountAndLoginStateAsync();
            }
            else if (resetSucceeded)
            {
                await LocalizedWindowContentDialog.ShowFixedAsync(
                    LocalizationService.GetString("Acc_DialogDoneTitle"),
                    LocalizationService.GetString("Acc_DialogDoneBody"),
                    MainWindow.Instance.MainXamlRoot,
                    ContentDialogColorMode.Success);
            }

            // Runs only after the recovery dialog has closed; in this case neither success flag is
            // set, so no success dialog comes before it.
            if (!string.IsNullOrWhiteSpace(pendingTwoFaToken))
            {
                await OpenForcedTwoFaFromRecoveryAsync(pendingTwoFaToken);
            }
        }
    }
}
