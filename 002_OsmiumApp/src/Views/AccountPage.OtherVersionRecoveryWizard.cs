/*
 * Builds a small square JPEG data URL from an image file, and runs a three-step password recovery
 * dialog for the account page. The dialog is built entirely in code. Its step number, sending
 * flag, recovery token, channel list and resend cooldown live in local variables captured by the
 * event handlers, so every handler reads and writes the same state. Step 0 looks up recovery
 * channels for an email address, step 1 sends a recovery email or an email code over the chosen
 * channel, and step 2 submits the new password. The primary button handler keeps the dialog open
 * and closes it only through Hide once it reaches an outcome, and after ShowAsync returns the page
 * acts on whichever outcome flag was set.
 */
using System.Text.RegularExpressions;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Osmium.App.Controls;
using Osmium.App.Services;
using Osmium.Core.Models;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Osmium.App.Views;

public sealed partial class AccountPage : Page
{
    /// <summary>
    /// Returns a data URL holding a square JPEG, TargetAvatarDimension pixels per side, cut from
    /// the center of the image at filePath. It returns null when the file cannot be read or
    /// decoded, has a zero dimension, or no quality setting brings the output within
    /// MaxCompressedAvatarBytes.
    /// </summary>
    private async Task<string?> TryThumbnailTailoredDataUrlAsync(string filePath)
    {
        // The catch below turns any exception from opening, decoding or encoding into a null
        // result, so callers only need to test for null.
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(filePath);
            using (var stream = await file.OpenReadAsync())
            {
                var decoder = await BitmapDecoder.CreateAsync(stream);
                var w = decoder.PixelWidth;
                var h = decoder.PixelHeight;
                // A zero width or height would make the scale below divide by zero, so such images
                // give null.
                if (w == 0 || h == 0) return null;

                // Takes the larger of the two ratios so the shorter side becomes 128 and the
                // longer side keeps the aspect ratio; for a 400x200 image the scale is max(0.32,
                // 0.64) = 0.64, giving 256x128.
                var scale = Math.Max(128d / w, 128d / h);
                // Clamping each side up to TargetAvatarDimension keeps the scaled image at least
                // as large as the crop, which also stops the unsigned subtractions for x and y
                // from wrapping below zero.
                var scaledW = Math.Max(TargetAvatarDimension, (uint)Math.Round(w * scale));
                var scaledH = Math.Max(TargetAvatarDimension, (uint)Math.Round(h * scale));
                // The offsets center the crop on the scaled image; in the 256x128 example x is
                // half of (256 - TargetAvatarDimension), and y is zero whenever the scaled height
                // equals the crop size.
                var x = (scaledW - TargetAvatarDimension) / 2;
                var y = (scaledH - TargetAvatarDimension) / 2;

                // The decoder scales first and then cuts the Bounds rectangle from the scaled
                // image, so Bounds are given in scaled coordinates.
                var transform = new BitmapTransform
                {
                    ScaledWidth      = scaledW,
                    ScaledHeight     = scaledH,
                    InterpolationMode = BitmapInterpolationMode.Fant,
                    Bounds            = new BitmapBounds
                    {
                        X = x,
                        Y = y,
                        Width  = TargetAvatarDimension,
                        Height = TargetAvatarDimension
                    }
                };

                // Pixels come out as premultiplied BGRA with EXIF rotation applied, so a photo
                // stored sideways is cropped in its displayed orientation.
                var pixelProvider = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    transform,
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.DoNotColorManage);
                // Detaching gives one byte array that every encoding attempt below reuses, so the
                // image is decoded only once.
                var pixels = pixelProvider.DetachPixelData();

                // Try progressively smaller JPEG quality until the output fits in 48 KB.
                double[] qualities = { 0.82, 0.68, 0.52 };
                // Each pass encodes into a fresh in-memory stream and returns on the first size
                // that fits; if even the lowest quality is too large, the loop ends and null is
                // returned.
                foreach (var q in qualities)
                {
                    using var output = new InMemoryRandomAccessStream();
                    // The JPEG encoder reads ImageQuality as a value between 0 and 1, stored here
                    // as a Single.
                    var propBag = new BitmapPropertySet
                    {
                        { "ImageQuality", new BitmapTypedValue(q, Windows.Foundation.PropertyType.Single) }
                    };

                    var encoder = await BitmapEncoder.CreateAsync(
                        BitmapEncoder.JpegEncoderId, output, propBag);
                    // Alpha is ignored because JPEG stores no transparency; the dimensions match
                    // the crop taken through Bounds, and the 96 DPI values are only written as
                    // metadata.
                    encoder.SetPixelData(
                        BitmapPixelFormat.Bgra8,
                        BitmapAlphaMode.Ignore,
                        TargetAvatarDimension,
                        TargetAvatarDimension,
                        96,
                        96,
                        pixels);
                    // Flushing writes the encoded data into output; its Size is only checked after
                    // this.
                    await encoder.FlushAsync();

                    if (output.Size <= MaxCompressedAvatarBytes)
                    {
                        // The cast to int stays in range because Size has just been checked
                        // against MaxCompressedAvatarBytes.
                        var bytes = new byte[(int)output.Size];
                        // Writing leaves the stream position at the end, so it is rewound before
                        // the bytes are read back.
                        output.Seek(0);
                        await output.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length,
                            InputStreamOptions.None);
                        return $"data:image/jpeg;base64,{Convert.ToBase64String(bytes)}";
                    }
                }

                // Reached only when all three quality settings produced output that was too large.
                return null;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shows the recovery wizard. After it closes, depending on how it ended, the method opens
    /// two-factor verification, finishes a login, or returns the page to its sign-in state.
    /// </summary>
    private async Task LaunchRecoveryWizardAsync()
    {
        // No dialog is shown when there is no XamlRoot to host it, while another operation is
        // running, or when authentication attempts are not currently allowed.
        if (XamlRoot == null || _isBusy || !CanAttemptAuth) return;

        var svc = App.Engine.AccountService;

        // dlgStep is 0, 1 or 2 and selects both the visible panel and what the primary button
        // does; dlgSending blocks a second request while one is in flight.
        int dlgStep = 0;
        bool dlgSending = false;
        // recoveryToken holds the token returned by a recovery email send; step 2 sends it as
        // MsgCode in the branch for channel type 0.
        string recoveryToken = string.Empty;
        List<RecoveryChannelDto> channels = [];
        // MinValue means no cooldown is active until a send sets the deadline 60 seconds ahead;
        // the one-second timer then counts down the resend button text.
        DateTimeOffset dlgCooldownUntil = DateTimeOffset.MinValue;
        DispatcherTimer dlgCooldownTimer = new() { Interval = TimeSpan.FromSeconds(1) };

        // ── Step indicator ──
        var stepIndicator = new TextBlock
        {
            Text = LocalizationService.Format("Acc_StepProgressFmt", 1, 3),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        // ── Step 0 content ──
        var step0Desc = new TextBlock
        {
            Text = LocalizationService.GetString("Acc_RecoveryStep0Desc"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        // This box is visible only on step 0; its trimmed text must match a simple address pattern
        // before the lookup runs.
        var lookupEmailBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_RowEmail"),
            PlaceholderText = LocalizationService.GetString("Acc_EmailPlaceholder"),
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) } }
        };
        var step0Panel = new StackPanel { Spacing = 10 };
        step0Panel.Children.Add(step0Desc);
        step0Panel.Children.Add(lookupEmailBox);

        // ── Step 1 content ──
        var channelCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = LocalizationService.GetString("Acc_RecoveryChannelHeader")
        };
        // The action combo starts collapsed and is filled and selected by the channel
        // SelectionChanged handler, so the chosen action follows the chosen channel.
        var actionCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = LocalizationService.GetString("Acc_RecoveryActionHeader"),
            Visibility = Visibility.Collapsed
        };
        // Holds the text SystemProperties produces from the default action's ContactInfo;
        // ApplyPreActionValidation matches this same text against MaskedContactRegex.
        var maskedHintText = new TextBlock
        {
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // For Email channels, step 1 requires this text to equal the action's ContactInfo,
        // ignoring case, before anything is sent.
        var confirmEmailBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_ConfirmEmailHeader"),
            PlaceholderText = LocalizationService.GetString("Acc_ConfirmEmailPlaceholder"),
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) } }
        };
        // Steps 1 and 2 start collapsed; UpdateStepUi switches visibility as dlgStep changes.
        var step1Panel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
        step1Panel.Children.Add(channelCombo);
        step1Panel.Children.Add(actionCombo);
        step1Panel.Children.Add(maskedHintText);
        step1Panel.Children.Add(confirmEmailBox);

        // ── Step 2 content ──
        var otpSummaryText = new TextBlock
        {
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap
        };
        // MaxLength caps the code at 12 characters; the code is trimmed before it is sent.
        var otpBox = new TextBox
        {
            Header = LocalizationService.GetString("Acc_RowOtp"),
            PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"),
            MaxLength = 12
        };
        var newPwdBox = new TogglePasswordBox
        {
            Header = LocalizationService.GetString("Acc_RowPassword"),
            PlaceholderText = LocalizationService.GetString("Acc_PasswordPlaceholder")
        };
        var confirmPwdBox = new TogglePasswordBox
        {
            Header = LocalizationService.GetString("Acc_RowConfirmPassword"),
            PlaceholderText = LocalizationService.GetString("Acc_ConfirmPasswordPlaceholder")
        };
        // Resends over the current channel; its enabled state and text are driven by the cooldown
        // timer and UpdateResendCooldownState.
        var resendBtn = new Button
        {
            Content = LocalizationService.GetString("Acc_WizardResendBtn"),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var step2Panel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
        step2Panel.Children.Add(otpSummaryText);
        step2Panel.Children.Add(otpBox);
        step2Panel.Children.Add(newPwdBox);
        step2Panel.Children.Add(confirmPwdBox);
        step2Panel.Children.Add(resendBtn);

        // ── Validation feedback ──
        var feedbackText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380,
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"]
        };

        var outerPanel = new StackPanel { Spacing = 10, MinWidth = 360, MaxWidth = 420 };
        outerPanel.Children.Add(stepIndicator);
        outerPanel.Children.Add(step0Panel);
        outerPanel.Children.Add(step1Panel);
        outerPanel.Children.Add(step2Panel);
        outerPanel.Children.Add(feedbackText);

        // The button texts set here match step 0; UpdateStepUi replaces them on each step change,
        // and DefaultButton lets Enter trigger the current step's action.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Acc_RecoveryTitle"),
            Content = outerPanel,
            PrimaryButtonText = LocalizationService.GetString("Acc_RecoveryLookupBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        // ── Helper: update step visibility & chrome ──
        void UpdateStepUi()
        {
            // Exactly one panel is visible for dlgStep 0, 1 or 2; any other value would hide all
            // three.
            step0Panel.Visibility = dlgStep == 0 ? Visibility.Visible : Visibility.Collapsed;
            step1Panel.Visibility = dlgStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            step2Panel.Visibility = dlgStep == 2 ? Visibility.Visible : Visibility.Collapsed;

            // The indicator shows dlgStep + 1 of 3, so step 0 reads as step 1 of 3.
            stepIndicator.Text = LocalizationService.Format("Acc_StepProgressFmt", dlgStep + 1, 3);

            // Buttons reflect current step.
            dlg.PrimaryButtonText = dlgStep switch
            {
                0 => LocalizationService.GetString("Acc_RecoveryLookupBtn"),
                1 => LocalizationService.GetString("Acc_WizardSendCodeBtn"),
                _ => LocalizationService.GetString("Acc_RecoveryResetBtn")
            };
            // An empty SecondaryButtonText hides the Back button, so step 0 has no Back button
            // while steps 1 and 2 show it.
            dlg.SecondaryButtonText = dlgStep switch
            {
                0 => string.Empty,
                _ => LocalizationService.GetString("Acc_WizardBackBtn")
            };

            // Feedback is cleared on every step change, so a message from one step does not carry
            // over to the next.
            feedbackText.Text = string.Empty;
        }

        // ── Action validation (Step 2 submit) ──
        bool ApplyPreActionValidation(string actionType, AccountRecoveryChannelAllowedActionDto action)
        {
            // When both the action's ContactInfo and the displayed hint match MaskedContactRegex,
            // numeric groups 2 and 3 of the contact match must equal the lengths of the matching
            // groups in the hint; otherwise validation stops with a message.
            var reg = MaskedContactRegex.Match(action.ContactInfo ?? string.Empty);
            if (reg.Success && MaskedContactRegex.Match(maskedHintText.Text ?? string.Empty) is { Success: true } m)
            {
                // The length compared is that of the "mp" group when it has at least two
                // characters, else the "kp" group. For example, a parsed 3 passes against a
                // three-character "mp" and fails against a four-character one. A group 2 value
                // that does not parse as an integer skips this check.
                if (int.TryParse(reg.Groups[2].Value, out var rp) &&
                    rp != ((m.Groups["mp"].Value.Length >= 2 ? m.Groups["mp"].Value : m.Groups["kp"].Value).Length))
                {
                    feedbackText.Text = "Hint info does not match channel value.";
                    return false;
                }
                // The same rule applies to the trailing part: group 3 is compared against "ms", or
                // against "ks" when "ms" is shorter than two characters.
                if (int.TryParse(reg.Groups[3].Value, out var rs) &&
                    rs != ((m.Groups["ms"].Value.Length >= 2 ? m.Groups["ms"].Value : m.Groups["ks"].Value).Length))
                {
                    feedbackText.Text = "Hint info does not match channel value.";
                    return false;
                }
            }

            // Reset-with-code actions need a typed code; every other action type needs the token
            // stored from the recovery email send.
            bool hasMatchOtp;
            if (actionType.Equals(Const.Account.RecoveryActionResetPasswordWithCode, StringComparison.OrdinalIgnoreCase))
            {
                hasMatchOtp = !string.IsNullOrWhiteSpace(otpBox.Text);
            }
            else
            {
                hasMatchOtp = !string.IsNullOrWhiteSpace(recoveryToken);
            }

            if (!hasMatchOtp) { feedbackText.Text = LocalizationService.GetString("Acc_ValidationOtpMin"); return false; }
            // The length limits are inclusive: a password of exactly MinPasswordLength or
            // MaxPasswordLength characters is accepted.
            if (string.IsNullOrWhiteSpace(newPwdBox.Password) ||
                newPwdBox.Password.Length < Const.Account.MinPasswordLength ||
                newPwdBox.Password.Length > Const.Account.MaxPasswordLength)
            {
                feedbackText.Text = LocalizationService.GetString("Acc_ValidationNewPwdLengthFmt");
                return false;
            }
            // Ordinal comparison makes the confirmation case-sensitive and independent of culture.
            if (!string.Equals(newPwdBox.Password, confirmPwdBox.Password, StringComparison.Ordinal))
            { feedbackText.Text = LocalizationService.GetString("Acc_ValidationPwdMismatch"); return false; }
            return true;
        }

        // ── Channel selection change ──
        channelCombo.SelectionChanged += (_, _) =>
        {
            // Returns when the selection is not a RecoveryChannelDto, including when nothing is
            // selected.
            if (channelCombo.SelectedItem is not RecoveryChannelDto ch) return;
            // For both channel types, the default is the first allowed action of the
            // reset-with-code type, then the first reset-direct action, and null if neither exists
            // or Allowed is null.
            var defaultAction = ch.Type == AccountRecoveryChannelType.EmailOtp
                ? ch.Allowed?.FirstOrDefault(a =>
                    string.Equals(a.ActionType, Const.Account.RecoveryActionResetPasswordWithCode,
                        StringComparison.OrdinalIgnoreCase)) ??
                  ch.Allowed?.FirstOrDefault(a =>
                    string.Equals(a.ActionType, Const.Account.RecoveryActionResetPasswordWithDirect,
                        StringComparison.OrdinalIgnoreCase))
                : ch.Allowed?.FirstOrDefault(a =>
                    string.Equals(a.ActionType, Const.Account.RecoveryActionResetPasswordWithCode,
                        StringComparison.OrdinalIgnoreCase)) ??
                  ch.Allowed?.FirstOrDefault(a =>
                    string.Equals(a.ActionType, Const.Account.RecoveryActionResetPasswordWithDirect,
                        StringComparison.OrdinalIgnoreCase));

            // The action list is rebuilt from the new channel's Allowed list, so no action from a
            // previously selected channel remains.
            actionCombo.Items.Clear();
            if (ch.Allowed != null)
                foreach (var allowedAction in ch.Allowed) actionCombo.Items.Add(allowedAction);
            // A null default clears the selection, and step 1 then reports missing recovery
            // options.
            actionCombo.SelectedItem = defaultAction;

            if (defaultAction != null)
            {
                // The hint always follows the default action picked here; no handler updates it
                // when actionCombo changes.
                maskedHintText.Text = SystemProperties(defaultAction.ContactInfo);
            }
            else
            {
                maskedHintText.Text = string.Empty;
            }
        };

        // ── Cooldown timer tick ──
        dlgCooldownTimer.Tick += (_, _) =>
        {
            // Remaining time is recomputed from the clock on each tick, so a late tick does not
            // lengthen the cooldown.
            var remaining = dlgCooldownUntil - DateTimeOffset.UtcNow;
            // Once the deadline passes, the timer stops and UpdateResendCooldownState restores the
            // button.
            if (remaining.TotalSeconds <= 0)
            {
                dlgCooldownTimer.Stop();
                UpdateResendCooldownState(resendBtn, ref dlgCooldownUntil);
            }
            else
            {
                // Adding one rounds the whole seconds up: 59.4 seconds left shows 60 and 0.3 shows
                // 1, so the label never reads 0 while the button is disabled.
                resendBtn.Content = LocalizationService.Format(
                    "Acc_WizardResendCooldownFmt", (int)remaining.TotalSeconds + 1);
                resendBtn.IsEnabled = false;
            }
        };

        // ── Resend button ──
        resendBtn.Click += async (_, _) =>
        {
            // Shares dlgSending with the primary button, so a resend cannot overlap a step
            // request.
            if (dlgSending) return;
            if (channelCombo.SelectedItem is not RecoveryChannelDto ch ||
                actionCombo.SelectedItem is not AccountRecoveryChannelAllowedActionDto action) return;

            dlgSending = true;
            resendBtn.IsEnabled = false;
            feedbackText.Text = string.Empty;

            try
            {
                // Only Email and EmailOtp channels send anything; any other type goes straight to
                // the finally block, which still starts the cooldown.
                if (ch.Type == AccountRecoveryChannelType.Email)
                {
                    var result = await svc.SendRecoveryEmailAsync(
                        new SendRecoveryEmailRequestDto
                        {
                            CommunicationChannelType = true,
                            ChallengeType = action.ChallengeType ?? string.Empty,
                            ContactInfo = action.ContactInfo ?? string.Empty,
                            Language = LocalizationService.GetCurrentLanguage()
                        }, CancellationToken.None);
                    if (result.IsSuccess)
                    {
                        // A resend replaces recoveryToken, so step 2 submits the token from the
                        // latest successful send.
                        recoveryToken = result.Value?.Token ?? string.Empty;
                    }
                    else
                    {
                        feedbackText.Text = result.Message;
                    }
                }
                else if (ch.Type == AccountRecoveryChannelType.EmailOtp)
                {
                    var result = await svc.SendRecoveryEmailWithOtpAsync(
                        new SendRecoveryEmailWithOtpRequestDto
                        {
                            ChallengeType = action.ChallengeType ?? string.Empty,
                            ContactInfo = action.ContactInfo ?? string.Empty,
                            Language = LocalizationService.GetCurrentLanguage()
                        }, CancellationToken.None);
                    if (result.IsSuccess)
                    {
                        otpSummaryText.Text = LocalizationService.GetString("Acc_WizardOtpSent");
                    }
                    else
                    {
                        feedbackText.Text = result.Message;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation is shown as a timeout message, and any other exception as a
                // generic failure; neither closes the dialog.
                feedbackText.Text = LocalizationService.GetString("Exception_TimeOut");
            }
            catch (Exception)
            {
                feedbackText.Text = LocalizationService.GetString("Acc_OperationFailed");
            }
            finally
            {
                // The finally block clears dlgSending and starts a new 60-second cooldown after
                // every attempt, whether it succeeded or not.
                dlgSending = false;
                dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(60);
                UpdateResendCooldownState(resendBtn, ref dlgCooldownUntil);
                dlgCooldownTimer.Start();
            }
        };

        // ── Back button ──
        dlg.SecondaryButtonClick += (_, e) =>
        {
            // Cancelling the close keeps the dialog open while it steps back one step; at step 0
            // the Back button is hidden, so this branch is not reached there.
            if (dlgStep > 0)
            {
                e.Cancel = true;
                dlgStep--;
                UpdateStepUi();
                // Stopping the timer leaves dlgCooldownUntil as it is; UpdateResendCooldownState
                // receives it by ref and sets the button for the current deadline.
                dlgCooldownTimer.Stop();
                UpdateResendCooldownState(resendBtn, ref dlgCooldownUntil);
            }
        };

        // ── Primary button ──
        bool resetSucceeded = false;
        // These outcome flags are set inside the primary button handler and read after ShowAsync
        // returns; pendingTwoFaToken wins over loginSucceeded, which wins over resetSucceeded.
        bool loginSucceeded = false;
        string? pendingTwoFaToken = null;

        dlg.PrimaryButtonClick += async (_, e) =>
        {
            // A click that arrives while a request is in flight is ignored, and the dialog stays
            // open.
            if (dlgSending)
            {
                e.Cancel = true;
                return;
            }

            dlgSending = true;
            // Setting Cancel before the first await keeps the dialog open; it closes only through
            // dlg.Hide once an outcome is reached.
            e.Cancel = true;
            feedbackText.Text = string.Empty;

            try
            {
                if (dlgStep == 0)
                {
                    // The text is trimmed first, so leading or trailing spaces do not fail the
                    // pattern.
                    var email = lookupEmailBox.Text.Trim();
                    if (string.IsNullOrWhiteSpace(email) ||
                        !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                    {
                        feedbackText.Text = LocalizationService.GetString("Acc_ValidationEmailFormat");
                        return;
                    }

                    try
                    {
                        // An unsuccessful lookup, a null value and an empty channel list all give
                        // the same generic message and leave the wizard on step 0.
                        var result = await svc.LookupForgotPasswordAccountByContactAsync(email, CancellationToken.None);
                        if (!result.IsSuccess || result.Value == null || result.Value.Channels == null ||
                            result.Value.Channels.Count == 0)
                        {
                            feedbackText.Text = LocalizationService.GetString("Acc_MsgLoginResultUnknown");
                            return;
                        }
                        channels = result.Value.Channels;
                        step1Panel.Visibility = Visibility.Visible;
                    }
                    catch (OperationCanceledException)
                    {
                        feedbackText.Text = LocalizationService.GetString("Exception_TimeOut");
                        return;
                    }
                    catch (Exception)
                    {
                        feedbackText.Text = LocalizationService.GetString("Acc_OperationFailed");
                        return;
                    }

                    // Populate channel combo.
                    channelCombo.Items.Clear();
                    // Each channel is copied into a new RecoveryChannelDto, with null ActionType
                    // and MaskedValue replaced by empty strings and EmbeddedHtml taken from
                    // Attributes along the VerificationResult, CommunicationChannel, ShowMessage
                    // path.
                    foreach (var ch in channels)
                    {
                        var embeddedHtml = GetNestedJson(ch.Attributes,
                            "VerificationResult", "CommunicationChannel", "ShowMessage");
                        // Every listed channel keeps its own type, which the branches below
                        // test for.
                        channelCombo.Items.Add(new RecoveryChannelDto
                        {
                            Type = ch.Type,
                            Allowed = ch.Allowed,
                            ActionType = ch.ActionType ?? string.Empty,
                            MaskedValue = ch.MaskedValue ?? string.Empty,
                            ChannelDescription = ch.ChannelDescription,
                            EmbeddedHtml = embeddedHtml,
                            Attributes = ch.Attributes
                        });
                    }

                    // Selecting the first channel raises SelectionChanged, which fills actionCombo
                    // and the hint before step 1 is shown.
                    if (channelCombo.Items.Count > 0)
                        channelCombo.SelectedIndex = 0;
                    dlgStep = 1;
                    UpdateStepUi();
                }
                else if (dlgStep == 1)
                {
                    // Both a channel and an action must be selected; a channel whose Allowed list
                    // has neither reset action leaves no action selected and stops here with a
                    // message.
                    if (channelCombo.SelectedItem is not RecoveryChannelDto ch ||
                        actionCombo.SelectedItem is not AccountRecoveryChannelAllowedActionDto action)
                    {
                        feedbackText.Text = LocalizationService.GetString("Acc_ValidationMissingRecoveryOptions");
                        return;
                    }

                    // Channel types other than Email and EmailOtp do nothing here, so the wizard
                    // stays on step 1 with no message.
                    if (ch.Type == AccountRecoveryChannelType.Email)
                    {
                        // Ask for matching email confirmation before firing the request.
                        if (!string.Equals(confirmEmailBox.Text, action.ContactInfo, StringComparison.OrdinalIgnoreCase))
                        {
                            feedbackText.Text = LocalizationService.GetString("Acc_ValidationConfirmEmail");
                            return;
                        }

                        dlgSending = true;
                        var result = await svc.SendRecoveryEmailAsync(
                            new SendRecoveryEmailRequestDto
                            {
                                CommunicationChannelType = true,
                                ChallengeType = action.ChallengeType ?? string.Empty,
                                ContactInfo = action.ContactInfo ?? string.Empty,
                                Language = LocalizationService.GetCurrentLanguage()
                            }, CancellationToken.None);

                        if (result.IsSuccess)
                        {
                            // Email sends return a token that is stored for step 2; an empty
                            // string is stored when the result has no value.
                            recoveryToken = result.Value?.Token ?? string.Empty;
                            // A successful send starts the 60-second resend cooldown before the
                            // wizard moves to step 2.
                            dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(60);
                            UpdateResendCooldownState(resendBtn, ref dlgCooldownUntil);
                            dlgCooldownTimer.Start();
                            feedbackText.Text = LocalizationService.GetString("Acc_WizardEmailSent");
                            dlgSending = false;
                            dlgStep = 2;
                            UpdateStepUi();
                        }
                        else
                        {
                            // On failure the server message is shown, and the wizard stays on step
                            // 1.
                            feedbackText.Text = result.Message;
                        }
                    }
                    else if (ch.Type == AccountRecoveryChannelType.EmailOtp)
                    {
                        dlgSending = true;
                        var result = await svc.SendRecoveryEmailWithOtpAsync(
                            new SendRecoveryEmailWithOtpRequestDto
                            {
                                ChallengeType = action.ChallengeType ?? string.Empty,
                                ContactInfo = action.ContactInfo ?? string.Empty,
                                Language = LocalizationService.GetCurrentLanguage()
                            }, CancellationToken.None);

                        // No code comes back from this call; the user types the received code into
                        // otpBox on step 2.
                        if (result.IsSuccess)
                        {
                            dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(60);
                            UpdateResendCooldownState(resendBtn, ref dlgCooldownUntil);
                            dlgCooldownTimer.Start();
                            otpSummaryText.Text = LocalizationService.GetString("Acc_WizardOtpSent");
                            dlgSending = false;
                            dlgStep = 2;
                            UpdateStepUi();
                        }
                        else
                        {
                            feedbackText.Text = result.Message;
                        }
                    }
                }
                else // dlgStep == 2 — submit reset
                {
                    // Without both selections the submit returns silently; the finally block still
                    // clears dlgSending.
                    if (channelCombo.SelectedItem is not RecoveryChannelDto ch ||
                        actionCombo.SelectedItem is not AccountRecoveryChannelAllowedActionDto action) return;

                    // Validation writes its own message to feedbackText, so a false result simply
                    // ends the handler.
                    if (!ApplyPreActionValidation(
                            action.ActionType ?? string.Empty, action))
                        return;

                    dlgSending = true;
                    var actionType = action.ActionType ?? string.Empty;
                    var actionContactInfo = action.ContactInfo ?? string.Empty;

                    var lang = LocalizationService.GetCurrentLanguage();
                    OperationResult<RawJsonResponse> serverResult;
                    // Type 0 channels send recoveryToken as MsgCode and the contact as userName,
                    // with no cancellation token. Other types send the trimmed code as both
                    // verifyCode and MsgCode. ActionSource comes from the channel attributes and
                    // defaults to 1 in the first branch and 2 in the second.
                    if (ch.Type == 0)
                    {
                        var emailResult = await svc.ForgotPasswordAsync(new ForgotPasswordRequestDto
                        {
                            ActionType = actionType,
                            ActionParams = new { userName = actionContactInfo },
                            NewPassword = newPwdBox.Password,
                            Token = actionContactInfo,
                            MsgCode = recoveryToken.Trim(),
                            Language = lang,
                            ActionSource = (int)GetAttributesInt(ch, "ActionSource", 1)
                        });
                        // The first overload's result is rewrapped as an
                        // OperationResult<RawJsonResponse>; a failure or a null value becomes a
                        // Failure holding a RawJsonResponse with success false, plus the original
                        // message and exception.
                        serverResult = emailResult.IsSuccess && emailResult.Value != null
                            ? OperationResult<RawJsonResponse>.Success(emailResult.Value, emailResult.Message)
                            : OperationResult<RawJsonResponse>.Failure(new RawJsonResponse { success = false, message = emailResult.Message }, emailResult.Message, emailResult.Exception);
                    }
                    else
                    {
                        serverResult = await svc.ForgotPasswordAsync(new ForgotPasswordRequestDto
                        {
                            ActionType = actionType,
                            ActionParams = new { contactInfo = actionContactInfo, verifyCode = otpBox.Text.Trim() },
                            NewPassword = newPwdBox.Password,
                            Token = actionContactInfo,
                            MsgCode = otpBox.Text.Trim(),
                            Language = lang,
                            ActionSource = (int)GetAttributesInt(ch, "ActionSource", 2)
                        }, CancellationToken.None);
                    }

                    // A null result shows a missing-data message and keeps the dialog open.
                    if (serverResult == null)
                    {
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrorDataMissing");
                        return;
                    }

                    // A successful result with an inner Value is the direct reset path: the inner
                    // success flag decides between closing with resetSucceeded and showing the
                    // server's message.
                    if (serverResult.IsSuccess &&
                        serverResult.Value?.Value != null)
                    {
                        var resetResp = serverResult.Value.Value;
                        if (resetResp.success == true)
                        {
                            resetSucceeded = true;
                            dlg.Hide();
                        }
                        else
                        {
                            // Falls back from the response message to the operation message, and
                            // then to a localized text.
                            feedbackText.Text = resetResp.message ?? serverResult.Message ??
                                LocalizationService.GetString("Acc_RecoveryResetNotAllowed");
                        }
                    }
                    else if (serverResult.Value != null && serverResult.Value.success == true)
                    {
                        OperationResult<AccountCheckLoginSmsResponseDto?>
                            pwdCheck = await svc.CheckLoginSmsAsync(AccountCheckLoginSmsMode.Password, newPwdBox.Password, "", CancellationToken.None);

                        // There are three outcomes: a successful check closes the dialog with
                        // loginSucceeded, a missing value or missing two-factor token shows a
                        // message and stays open, and a two-factor token is kept for the
                        // verification dialog shown after closing.
                        if (pwdCheck.IsSuccess && pwdCheck.Value != null &&
                            pwdCheck.Value.Success)
                        {
                            loginSucceeded = true;
                            dlg.Hide();
                        }
                        else if (pwdCheck.Value == null || string.IsNullOrWhiteSpace(pwdCheck.Value.TwoFaToken))
                        {
                            feedbackText.Text = string.IsNullOrWhiteSpace(pwdCheck.Value?.TwoFaMessage)
                                ? LocalizationService.GetString("Acc_MsgLoginResultUnknown")
                                : pwdCheck.Value.TwoFaMessage;
                        }
                        else
                        {
                            pendingTwoFaToken = pwdCheck.Value.TwoFaToken;
                            dlg.Hide();
                        }
                    }
                    else
                    {
                        // Any other result shows the operation message or a localized failure
                        // text.
                        feedbackText.Text = serverResult.Message ??
                            LocalizationService.GetString("Acc_RecoveryResetFailed");
                    }
                }
            }
            finally
            {
                // dlgSending is cleared on every path, including early returns, so the next click
                // is handled.
                dlgSending = false;
            }
        };

        // ── Show dialog ──
        try
        {
            // ShowAsync completes when the dialog closes, whether through the close button or
            // through Hide.
            await dlg.ShowAsync();
        }
        finally
        {
            // The timer is stopped even if ShowAsync throws, so it does not keep ticking against a
            // closed dialog.
            dlgCooldownTimer.Stop();
        }

        // ── Post-dialog: wizard completion ──
        if (!string.IsNullOrWhiteSpace(pendingTwoFaToken))
        {
            // A pending two-factor token takes priority over the other outcomes and opens the
            // verification dialog with an empty first argument.
            await ShowTwoFaVerifyDialogAsync(string.Empty, pendingTwoFaToken);
        }
        else if (loginSucceeded)
        {
            // After a login, the wizard step is set to -1 and the view is refreshed; the account
            // data refresh is started without being awaited.
            _wizardStep = -1;
            ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgLoginSuccess"));
            RefreshViewState();
            _ = RefreshAllAccountDataAsync();
        }
        else if (resetSucceeded)
        {
            // After a reset, the page returns to auth mode 0 at wizard step 0 and shows a success
            // status.
            _selectedAuthMode = 0;
            _wizardStep = 0;
            UpdateWizardUiState(true);
            ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgResetSuccess"));
        }
    }
}
