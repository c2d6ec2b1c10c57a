/*
 * Builds in code the account page's dialogs for removing two-factor authentication, for listing
 * and deleting login keys, and for a two-step wizard that requests an emailed one-time code and
 * then creates a login key; it also fades in the avatar image. Each dialog handler checks its
 * input locally, calls the AccountService, and writes failures into a red feedback TextBlock. On
 * failure it sets args.Cancel so the dialog stays open, holding a deferral so the awaited call
 * finishes before the dialog reads that flag. Success is passed out through captured locals that
 * are read after ShowAsync returns, and then account data is refreshed. The avatar fade keeps its
 * current storyboard in a field so that a superseded animation's completion is ignored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Osmium.App.Controls;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.App.Views
{
    public sealed partial class AccountPage : Page
    {
        /// <summary>
        /// Asks for the current password and calls RemoveTwoFaAsync; the dialog stays open after a
        /// local length error or a server error so the user can retry, and it closes only after a
        /// successful removal.
        /// </summary>
        private async void OnRemoveTwoFaClick(object sender, RoutedEventArgs e)
        {
            var acc = App.Engine.AccountService;
            var pwdBox = new Controls.TogglePasswordBox
            {
                PlaceholderText = LocalizationService.GetString("Acc_Placeholder_CurPassword"),
                Width           = 260,
                Margin          = new Thickness(0, 0, 0, 16),
            };
            // Starts empty and receives validation or server error text while the dialog stays
            // open; it is cleared before each new request.
            var feedbackText = new TextBlock
            {
                FontSize     = 13,
                Foreground   = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
                TextWrapping = TextWrapping.Wrap,
                MaxWidth     = 320,
                Text         = string.Empty,
            };
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(new TextBlock
            {
                Text         = LocalizationService.GetString("Acc_RemoveTwoFaWarn"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth     = 320,
                Margin       = new Thickness(0, 0, 0, 8),
            });
            content.Children.Add(pwdBox);
            content.Children.Add(feedbackText);

            // DefaultButton is Close, so pressing Enter cancels rather than triggering the
            // removal.
            var dialog = new ContentDialog
            {
                Title             = LocalizationService.GetString("Acc_Remove2faTitle"),
                Content           = content,
                PrimaryButtonText = LocalizationService.GetString("Acc_RemoveConfirmBtn"),
                CloseButtonText   = LocalizationService.GetString("Acc_CancelBtn"),
                DefaultButton     = ContentDialogButton.Close,
                XamlRoot          = this.XamlRoot,
            };

            // Set only inside the primary handler and read after ShowAsync returns, so the page is
            // refreshed only when the server confirmed the removal.
            bool removedOk = false;
            dialog.PrimaryButtonClick += async (sender, args) =>
            {
                string pwd = pwdBox.Password;
                // Passwords shorter than 8 characters are rejected without a network call; for
                // example a 7-character entry shows the length error and args.Cancel keeps the
                // dialog open.
                if (string.IsNullOrEmpty(pwd) || pwd.Length < 8)
                {
                    args.Cancel = true;
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrPasswordLength");
                    return;
                }

                // The deferral makes the dialog wait for the awaited removal before it checks
                // args.Cancel; without it the dialog could close before the result is known.
                var deferral = args.GetDeferral();
                try
                {
                    feedbackText.Text = string.Empty;
                    var res = await acc.RemoveTwoFaAsync(pwd);
                    if (!res.Ok)
                    {
                        args.Cancel = true;
                        // FormatFriendlyError builds the user message from the result's error
                        // code, HTTP status and retry-after value.
                        feedbackText.Text = acc.FormatFriendlyError(res.Code, res.HttpStatusCode, res.RetryAfter);
                        return;
                    }
                    removedOk = true;
                }
                finally
                {
                    // Completed in finally so that the early return on failure also releases the
                    // dialog.
                    deferral.Complete();
                }
            };

            // The button result is ignored, because the outcome is carried by removedOk.
            _ = await dialog.ShowAsync();

            if (removedOk)
            {
                // The page is redrawn at once, then the account status is fetched again so the 2FA
                // flag comes from the server. The refresh is best effort: the removal itself has
                // already succeeded.
                RefreshViewState();
                // Any failure of the refresh is swallowed.
                try
                {
                    await RefreshAllAccountDataAsync();
                }
                catch
                {
                }
            }
        }

        // ── Login Key 管理 ──────────────────────────────────────

        private async void OnManageLoginKeysClick(object sender, RoutedEventArgs e)
        {
            // Shows the login-key list in a dialog whose primary button opens the create-key
            // wizard after the list dialog has closed.
            var acc = App.Engine.AccountService;
            var content = new StackPanel { Spacing = 8, MinWidth = 360 };
            // Holds one row per key and is rebuilt on each RefreshListAsync call; feedbackText
            // sits outside it, so error text survives the rebuilds.
            var listPanel = new StackPanel { Spacing = 8 };
            var feedbackText = new TextBlock
            {
                FontSize     = 12,
                Foreground   = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
                TextWrapping = TextWrapping.Wrap,
                MaxWidth     = 360,
                Text         = string.Empty,
            };
            content.Children.Add(listPanel);
            content.Children.Add(feedbackText);

            // Shows a loading placeholder, fetches the keys, and then replaces the placeholder
            // with either an error message, an empty-list message, or one row per key. It runs
            // once when the dialog opens and again after each successful deletion.
            async Task RefreshListAsync()
            {
                listPanel.Children.Clear();
                listPanel.Children.Add(new TextBlock
                {
                    Text       = LocalizationService.GetString("Acc_Loading"),
                    FontSize   = 13,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                });

                var res = await acc.GetLoginKeysAsync();
                // Clearing here removes the placeholder before any branch, so a failed fetch
                // leaves the list empty with only the error text below it.
                listPanel.Children.Clear();
                if (!res.Ok || res.Data == null)
                {
                    feedbackText.Text = acc.FormatFriendlyError(res.Code, res.HttpStatusCode, res.RetryAfter);
                    return;
                }

                if (res.Data.Keys.Count == 0)
                {
                    listPanel.Children.Add(new TextBlock
                    {
                        Text       = LocalizationService.GetString("Acc_LoginKeysEmpty"),
                        FontSize   = 13,
                        Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                        Margin     = new Thickness(0, 8, 0, 8),
                    });
                    return;
                }
                foreach (var key in res.Data.Keys)
                {
                    var row = new Border
                    {
                        Background   = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                        BorderBrush  = (Brush)Application.Current.Resources["OsmiumDividerBrush"],
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding      = new Thickness(12, 10, 12, 10),
                    };
                    var grid = new Grid { ColumnSpacing = 12 };
                    // The name column takes the remaining width and the button column sizes to its
                    // content, so a long key name is trimmed with an ellipsis instead of pushing
                    // the button out.
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var meta = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                    meta.Children.Add(new TextBlock
                    {
                        Text        = key.Name,
                        FontSize    = 14,
                        FontWeight  = Microsoft.UI.Text.FontWeights.SemiBold,
                        TextTrimming= TextTrimming.CharacterEllipsis,
                    });
                    meta.Children.Add(new TextBlock
                    {
                        Text       = key.KeyPrefix,
                        FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                        FontSize   = 12,
                        Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                    });
                    // A positive LastUsedAt selects the format that shows both created and
                    // last-used times; zero or below selects the unused format with only the
                    // creation time.
                    string meta2 = key.LastUsedAt > 0
                        ? LocalizationService.Format("Acc_LoginKeyMetaUsedFmt", key.CreatedAtText, key.LastUsedAtText)
                        : LocalizationService.Format("Acc_LoginKeyMetaUnusedFmt", key.CreatedAtText);
                    meta.Children.Add(new TextBlock
                    {
                        Text       = meta2,
                        FontSize   = 11.5,
                        Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                    });

                    var removeBtn = new Button
                    {
                        Content      = LocalizationService.GetString("Acc_RemoveBtn"),
                        CornerRadius = new CornerRadius(6),
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground   = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
                    };
                    // The click handler captures only this row's key id.
                    var keyId = key.Id;
                    removeBtn.Click += async (sender, ev) =>
                    {
                        // Disabled during the request so repeated clicks cannot send duplicate
                        // deletes; it is re-enabled only on failure, because on success the whole
                        // list is rebuilt and this button is discarded.
                        removeBtn.IsEnabled = false;
                        feedbackText.Text = string.Empty;
                        var del = await acc.DeleteLoginKeyAsync(keyId);
                        if (!del.Ok)
                        {
                            removeBtn.IsEnabled = true;
                            feedbackText.Text = acc.FormatFriendlyError(del.Code, del.HttpStatusCode, del.RetryAfter);
                            return;
                        }
                        // Reloads from the server so the deleted row disappears and the list
                        // reflects the current key set.
                        await RefreshListAsync();
                    };

                    Grid.SetColumn(meta, 0);
                    Grid.SetColumn(removeBtn, 1);
                    grid.Children.Add(meta);
                    grid.Children.Add(removeBtn);
                    row.Child = grid;
                    listPanel.Children.Add(row);
                }
            }

            // RequestedTheme is taken from ThemeService so the dialog follows the app's current
            // theme.
            var dialog = new ContentDialog
            {
                Title                    = LocalizationService.GetString("Acc_ManageLoginKeysTitle"),
                Content                  = content,
                PrimaryButtonText        = LocalizationService.GetString("Acc_CreateLoginKeyBtn"),
                CloseButtonText          = LocalizationService.GetString("Reader_CloseLookup"),
                DefaultButton            = ContentDialogButton.Close,
                RequestedTheme           = ThemeService.GetCurrentElementTheme(),
                XamlRoot                 = this.XamlRoot,
            };

            // ShowAsync is started before the list loads, so the dialog appears at once with the
            // loading placeholder instead of waiting for the network. The task is awaited
            // afterwards; its Create button then opens the create-key wizard.
            var showTask = dialog.ShowAsync();
            await RefreshListAsync();
            // A Primary result starts the creation wizard, passing on the same sender and event
            // arguments.
            if (await showTask == ContentDialogResult.Primary) OnCreateLoginKeyClick(sender, e);
        }

        /// <summary>
        /// Runs a two-step wizard inside a single dialog. Step 0 sends a one-time code to the
        /// account email, going through a captcha challenge, and step 1 takes the 6-digit code and
        /// an optional name and creates the key. A shared cooldown disables the send buttons for a
        /// number of seconds. A successfully created key is passed to the disclosure dialog once
        /// the wizard closes.
        /// </summary>
        private async void OnCreateLoginKeyClick(object sender, RoutedEventArgs e)
        {
            var acc = App.Engine.AccountService;
            // Decides what the primary button does and whether cooldown updates may rewrite the
            // primary button, which acts as the send button only in step 0.
            int    dlgStep      = 0; // 0: confirm email, 1: enter otp + optional name
            // True while a resend request is in flight; it keeps the buttons disabled even after
            // the cooldown has run out.
            bool dlgSending = false;
            // Assigned only by a successful create call and read after the dialog closes.
            LoginKeyCreateData? createdKey = null;

            // Limited to 6 characters with a numeric input scope; non-digits are still filtered
            // out before the code is sent.
            var otpBox = new TextBox
            {
                PlaceholderText    = LocalizationService.GetString("Acc_Placeholder_OtpInput"),
                Width              = 180,
                FontSize           = 22,
                FontWeight         = Microsoft.UI.Text.FontWeights.Bold,
                CharacterCasing    = Microsoft.UI.Xaml.Controls.CharacterCasing.Lower,
                TextAlignment      = TextAlignment.Center,
                Margin             = new Thickness(0, 0, 0, 8),
                TextWrapping       = TextWrapping.NoWrap,
                MaxLength          = 6,
                InputScope = new Microsoft.UI.Xaml.Input.InputScope
                {
                    Names = { new Microsoft.UI.Xaml.Input.InputScopeName(Microsoft.UI.Xaml.Input.InputScopeNameValue.Number) }
                },
            };
            var nameBox = new TextBox
            {
                PlaceholderText = LocalizationService.GetString("Acc_Placeholder_CreateKeyName"),
                Width           = 260,
                Margin          = new Thickness(0, 8, 0, 0),
            };

            // Step 0: candidate email + send OTP
            var confirmEmailBox = new TextBox
            {
                Width           = 260,
                IsReadOnly      = true,
                Margin          = new Thickness(0, 4, 0, 0),
                Text            = acc.CurrentEmail ?? string.Empty,
            };
            var feedbackText = new TextBlock
            {
                FontSize     = 12,
                Foreground   = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
                TextWrapping = TextWrapping.Wrap,
                MaxWidth     = 260,
                Text         = string.Empty,
            };

            var step0Hint = new TextBlock
            {
                Text         = LocalizationService.GetString("Acc_WizardStep0Hint"),
                FontSize     = 12,
                Foreground   = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                TextWrapping = TextWrapping.Wrap,
                MaxWidth     = 260,
                Margin       = new Thickness(0, 0, 0, 8),
            };
            var step0Panel = new StackPanel { Spacing = 8 };
            step0Panel.Children.Add(step0Hint);
            step0Panel.Children.Add(confirmEmailBox);
            // Starts collapsed; a successful step 0 collapses step0Panel and shows this panel in
            // its place.
            var step1Panel = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
            step1Panel.Children.Add(otpBox);
            step1Panel.Children.Add(nameBox);

            var content = new StackPanel { Spacing = 0 };
            content.Children.Add(step0Panel);
            content.Children.Add(step1Panel);

            // DefaultButton is Primary, so pressing Enter advances the wizard.
            var dialog = new ContentDialog
            {
                Title                = LocalizationService.GetString("Acc_ManageEmailTitle"),
                Content              = content,
                PrimaryButtonText    = LocalizationService.GetString("Acc_WizardSendAndNextBtn"),
                CloseButtonText      = LocalizationService.GetString("Reader_CloseLookup"),
                DefaultButton        = ContentDialogButton.Primary,
                XamlRoot             = this.XamlRoot,
            };

            var resendBtn = new Button
            {
                Content = LocalizationService.GetString("Acc_WizardResendBtn"),
                CornerRadius = new CornerRadius(6),
                MinWidth = 160,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            resendBtn.Margin = new Thickness(40, 8, 40, 12);
            ToolTipService.SetToolTip(resendBtn, LocalizationService.GetString("Acc_WizardResendTooltip"));
            content.Children.Add(resendBtn);
            content.Children.Add(feedbackText);
            // MinValue means no cooldown, because the computed remaining time is then negative and
            // is clamped to 0.
            DateTimeOffset dlgCooldownUntil = DateTimeOffset.MinValue;
            // Ticks every second while a cooldown runs; UpdateDialogCooldown starts it when
            // seconds remain and stops it when none do.
            var dlgCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            void UpdateDialogCooldown()
            {
                // Remaining seconds are rounded up and clamped at 0; for example 42.3 s left shows
                // 43, and a deadline 5 s in the past shows 0.
                int sec = (int)Math.Max(0, Math.Ceiling((dlgCooldownUntil - DateTimeOffset.UtcNow).TotalSeconds));
                if (sec > 0)
                {
                    if (!dlgCooldownTimer.IsEnabled)
                    {
                        dlgCooldownTimer.Start();
                    }
                    resendBtn.IsEnabled = false;
                    resendBtn.Content = LocalizationService.Format("Acc_OtpResendCooldownFmt", sec);
                    // Only step 0 uses the primary button for sending; in step 1 it is the create
                    // button, so its text and state are left alone.
                    if (dlgStep == 0)
                    {
                        dialog.PrimaryButtonText = LocalizationService.Format("Acc_OtpSendCooldownFmt", sec);
                        dialog.IsPrimaryButtonEnabled = false;
                    }
                }
                else
                {
                    if (dlgCooldownTimer.IsEnabled)
                    {
                        dlgCooldownTimer.Stop();
                    }
                    // Once the cooldown ends, the buttons are re-enabled only if no send is still
                    // in progress.
                    resendBtn.IsEnabled = !dlgSending;
                    resendBtn.Content = LocalizationService.GetString("Acc_WizardResendBtn");
                    if (dlgStep == 0)
                    {
                        dialog.PrimaryButtonText = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
                        dialog.IsPrimaryButtonEnabled = !dlgSending;
                    }
                }
            }

            void OnDialogCooldownTick(object? s, object e)
            {
                UpdateDialogCooldown();
            }
            dlgCooldownTimer.Tick += OnDialogCooldownTick;

            // Returns true when step 0 may advance, either after a successful captcha-confirmed
            // send or when the server reports OtpCooldown; every other outcome writes an error and
            // returns false.
            async Task<bool> SendCodeAndGoAsync()
            {
                string email = confirmEmailBox.Text.Trim();
                // Only a minimal check is made locally: the email must not be blank and must
                // contain '@'.
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
                {
                    feedbackText.Text = LocalizationService.GetString("Acc_ErrInvalidEmail");
                    return false;
                }

                var startSend = await acc.StartCreateLoginKeySendCodeAsync(email);
                if (startSend.Code == OsmiumErrorCode.OtpCooldown)
                {
                    // A positive RetryAfter sets the wait; null or zero falls back to 60 s. For
                    // example, RetryAfter of 25 s locks the buttons until 25 s from now.
                    TimeSpan wait = startSend.RetryAfter != null && startSend.RetryAfter.Value.TotalSeconds > 0
                        ? startSend.RetryAfter.Value
                        : TimeSpan.FromSeconds(60);
                    dlgCooldownUntil = DateTimeOffset.UtcNow.Add(wait);
                    UpdateDialogCooldown();
                    // Retry-after is passed as null here because the button countdown already
                    // shows the remaining seconds.
                    feedbackText.Text = acc.FormatFriendlyError(startSend.Code, startSend.HttpStatusCode, null);
                    return true;
                }
                // Sending continues only through a captcha challenge; a response that neither
                // requires a captcha nor carries a challenge is reported through
                // FormatFriendlyError and returns false.
                if (!startSend.RequiresCaptcha || startSend.Challenge == null)
                {
                    feedbackText.Text = acc.FormatFriendlyError(startSend.Code, startSend.HttpStatusCode, startSend.RetryAfter);
                    return false;
                }

                var sent = await CloudCaptchaWindow.ShowChallengeAsync<AccountOtpSentData>(
                    acc,
                    startSend.Challenge);
                // A null result is reported with the captcha-cancelled message.
                if (sent == null)
                {
                    feedbackText.Text = LocalizationService.GetString("Conn_CaptchaCancelled");
                    return false;
                }
                if (sent.Ok)
                {
                    // After a successful send a fixed 60-second cooldown starts.
                    dlgCooldownUntil = DateTimeOffset.UtcNow.AddSeconds(60);
                    UpdateDialogCooldown();
                    feedbackText.Text = LocalizationService.Format("Acc_OtpSentFmt", acc.CurrentEmail);
                    return true;
                }

                feedbackText.Text = acc.FormatFriendlyError(sent.Code, sent.HttpStatusCode, sent.RetryAfter);
                return false;
            }

            // Does nothing while a send is in flight or a cooldown runs. Its return value is
            // discarded, so it never changes the wizard step, and the finally block recomputes the
            // button states.
            resendBtn.Click += async (sender, _) =>
            {
                if (dlgSending || dlgCooldownUntil > DateTimeOffset.UtcNow) return;
                dlgSending = true;
                resendBtn.IsEnabled = false;
                try
                {
                    await SendCodeAndGoAsync();
                }
                finally
                {
                    dlgSending = false;
                    UpdateDialogCooldown();
                }
            };

            dialog.PrimaryButtonClick += async (sender, args) =>
            {
                // One deferral covers both steps, so the dialog waits for whichever network call
                // runs before it checks args.Cancel.
                var deferral = args.GetDeferral();
                try
                {
                    if (dlgStep == 0)
                    {
                        // Step 0 always cancels the close, even on success, because the same
                        // dialog then switches to step 1.
                        args.Cancel = true;
                        bool ok = await SendCodeAndGoAsync();
                        if (ok)
                        {
                            dlgStep = 1;
                            step0Panel.Visibility = Visibility.Collapsed;
                            step1Panel.Visibility = Visibility.Visible;
                            dialog.PrimaryButtonText = LocalizationService.GetString("Acc_CreateLoginKeyBtn");
                            dialog.IsPrimaryButtonEnabled = true;
                            // Focus is queued on the dispatcher so it runs after this handler
                            // returns and the newly visible step 1 panel is in place.
                            this.DispatcherQueue.TryEnqueue(() => otpBox.Focus(FocusState.Programmatic));
                        }
                        return;
                    }

                    // Step 1: create login key
                    string otp = new string(otpBox.Text.Where(char.IsDigit).ToArray());
                    // Only digits count; for example "1a2345" becomes "12345", whose length of 5
                    // is rejected, and the dialog stays open.
                    if (otp.Length != 6)
                    {
                        args.Cancel = true;
                        feedbackText.Text = LocalizationService.GetString("Acc_ErrEnterOtpFirst");
                        return;
                    }

                    // A blank name uses the localized default; otherwise the trimmed text is used.
                    string keyName = string.IsNullOrWhiteSpace(nameBox.Text)
                        ? LocalizationService.GetString("Acc_LoginKeyDefaultName")
                        : nameBox.Text.Trim();

                    var resCreate = await acc.CreateLoginKeyAsync(otp, keyName);
                    // Success needs an Ok result, data, and a non-blank LoginKey; if any of these
                    // is missing the dialog stays open with an error.
                    if (!resCreate.Ok || resCreate.Data == null || string.IsNullOrWhiteSpace(resCreate.Data.LoginKey))
                    {
                        args.Cancel = true;
                        feedbackText.Text = acc.FormatFriendlyError(resCreate.Code, resCreate.HttpStatusCode, resCreate.RetryAfter);
                        return;
                    }

                    // Stored for use after the dialog closes; the handler does not cancel here, so
                    // the dialog closes.
                    createdKey = resCreate.Data;
                }
                finally
                {
                    deferral.Complete();
                }
            };

            _ = await dialog.ShowAsync();

            if (createdKey != null)
            {
                // The wizard has closed, so the one-time disclosure dialog can open (WinUI shows
                // one ContentDialog at a time).
                await ShowCreatedLoginKeyOnceDialogAsync(createdKey);
                // The refresh is best effort; its failures are swallowed because the key has
                // already been created.
                try
                {
                    await RefreshAllAccountDataAsync();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Fades the avatar in from transparent to opaque over 600 ms when animate is true;
        /// otherwise it sets full opacity at once. Any running fade is stopped first in both cases.
        /// </summary>
        private void StartAvatarLoadedFadeInAnimation(bool animate)
        {
            // Stopping the previous storyboard keeps two fades from driving the same Opacity at
            // once.
            this._avatarFadeStoryboard?.Stop();
            if (animate)
            {
                // Set to 0 before Begin so the image is hidden from the start rather than shown
                // briefly at full opacity.
                this.AvatarImage.Opacity = 0.0;
                var fade = new DoubleAnimation
                {
                    From     = 0.0,
                    To       = 1.0,
                    Duration = new Duration(TimeSpan.FromMilliseconds(600)),
                };
                Storyboard.SetTarget(fade, this.AvatarImage);
                Storyboard.SetTargetProperty(fade, "Opacity");
                Storyboard sb = new Storyboard();
                sb.Children.Add(fade);
                // A fade that a later call has replaced must not null the field or change opacity,
                // so only the current storyboard finishes the work.
                sb.Completed += (s, args) =>
                {
                    if (this._avatarFadeStoryboard != sb)
                    {
                        return;
                    }
                    this.AvatarImage.Opacity = 1.0;
                    this._avatarFadeStoryboard = null;
                };
                // The field is assigned before Begin, so the Completed check above can recognise
                // this storyboard as the current one.
                this._avatarFadeStoryboard = sb;
                sb.Begin();
            }
            else
            {
                this.AvatarImage.Opacity = 1.0;
            }
        }
    }
}
