/*
 * Builds and runs the account page's modal dialogs for signing in with a login key, listing and
 * creating login keys, removing two-factor authentication, and entering a two-factor code at
 * sign-in. Each dialog is assembled in code from a description, an input box and a feedback line.
 * Its primary-button handler keeps the dialog open while it calls the account service, then closes
 * it with Hide once the call succeeds. A local flag records the outcome, and page-level updates
 * such as status messages and refreshes run only after ShowAsync returns. When the server asks for
 * a second factor, the first dialog is hidden before the two-factor dialog is awaited, because
 * WinUI allows only one ContentDialog open at a time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Osmium.App.Controls;
using Osmium.App.Services;
using Osmium.Core.Models;
using System;
using System.Threading.Tasks;
using Windows.Security.Credentials;
using Windows.System;

namespace Osmium.App.Views;

public sealed partial class AccountPage : Page
{
    /// <summary>
    /// Signs in with a login key; the two-factor dialog is opened from inside this dialog's click
    /// handler when the server requires it.
    /// </summary>
    private async Task ShowLoginKeyDialogAsync()
    {
        // Besides a missing XamlRoot, the dialog is not offered while the page is busy or when
        // CanAttemptAuth is false.
        if (XamlRoot == null || _isBusy || !CanAttemptAuth) return;

        var acc = App.Engine.AccountService;

        var descText = new TextBlock
        {
            Text         = LocalizationService.GetString("Acc_LoginKeyDialogDesc"),
            FontSize     = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground   = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        var keyBox = new TogglePasswordBox
        {
            Header          = LocalizationService.GetString("Acc_LoginKeyInputLabel"),
            PlaceholderText = LocalizationService.GetString("Acc_LoginKeyInputPlaceholder"),
        };

        var feedbackText = new TextBlock
        {
            FontSize     = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground   = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
        };

        // The feedback line sits below the input and starts empty; it holds validation or server
        // errors in the critical colour.
        var panel = new StackPanel { Spacing = 10, MinWidth = 360, MaxWidth = 420 };
        panel.Children.Add(descText);
        panel.Children.Add(keyBox);
        panel.Children.Add(feedbackText);

        var dialog = new ContentDialog
        {
            XamlRoot          = XamlRoot,
            RequestedTheme    = ActualTheme,
            Title             = LocalizationService.GetString("Acc_ModeLoginKey"),
            Content           = panel,
            PrimaryButtonText = LocalizationService.GetString("Acc_SubmitLogin"),
            CloseButtonText   = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton     = ContentDialogButton.Primary,
        };

        // Set only from the click handler, and read once ShowAsync has returned, so page updates
        // happen after the dialog is gone.
        bool loggedIn = false;

        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            var feedbackMsg = string.Empty;
            if (string.IsNullOrWhiteSpace(keyBox.Password))
                feedbackMsg = LocalizationService.GetString("Acc_ErrLoginKeyRequired");

            // Validation failures set args.Cancel before returning, so the dialog stays open and
            // the message can be read.
            if (!string.IsNullOrEmpty(feedbackMsg))
            {
                args.Cancel = true;
                feedbackText.Text = feedbackMsg;
                SpeakA11y(feedbackMsg);
                return;
            }

            // Cancel must be set before the first await, because the handler returns to the dialog
            // at that point; the dialog then stays open and is closed explicitly with Hide.
            // Disabling the button stops a second submit while the request is pending.
            args.Cancel = true;
            sender.IsPrimaryButtonEnabled = false;

            var apiResult = await acc.LoginLoginKeyAsync(keyBox.Password);
            // Hide comes before the second dialog opens because only one ContentDialog can be
            // shown at a time. loggedIn stays false, so this method shows no success message; the
            // two-factor dialog reports the result itself. A missing token is passed as an empty
            // string.
            if (apiResult.ErrorCode == AccountErrorCode.TwoFaRequired)
            {
                sender.Hide();
                loggedIn = false;
                keyBox.Password = string.Empty;
                await ShowTwoFaLoginDialogAsync(apiResult.TwoFaToken ?? string.Empty, string.Empty);
                return;
            }

            // On failure the key is cleared and the button is re-enabled, so the user can try
            // again in the same dialog.
            if (!apiResult.Success)
            {
                var message = MapError(apiResult.ErrorCode);
                feedbackText.Text = message;
                keyBox.Password = string.Empty;
                SpeakA11y(message);
                sender.IsPrimaryButtonEnabled = true;
                return;
            }

            keyBox.Password = string.Empty;
            loggedIn        = true;
            sender.Hide();
        };

        await dialog.ShowAsync();

        if (loggedIn)
        {
            // A wizard step of -1 is assigned on every successful sign-in in this file, before the
            // view state is refreshed.
            _wizardStep = -1;
            ShowStatus(Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success,
                       LocalizationService.GetString("Acc_MsgLoginSuccess"));
            RefreshViewState();
            // The account data refresh is started but not awaited, so the status message and view
            // update appear without waiting for it.
            _ = RefreshAllAccountDataAsync();
        }
    }

    /// <summary>
    /// Shows the login-key list and loops: when the create dialog returns true, a fresh list dialog
    /// is built and shown again, so a new key appears in a newly fetched list.
    /// </summary>
    private async Task ShowLoginKeysDialogAsync()
    {
        if (XamlRoot == null) return;

        var acc = App.Engine.AccountService;
        bool showCreateLoginKeyDialog = false;

        do
        {
            // Reset at the top of each pass, so closing the list or a create dialog that returns
            // false ends the loop.
            showCreateLoginKeyDialog = false;

            var listPanel = new StackPanel { Spacing = 8, MinWidth = 380 };
            var feedbackText = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            };

            var scrollViewer = new ScrollViewer
            {
                MaxHeight = 320,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = listPanel,
            };

            var panel = new StackPanel { Spacing = 10, MinWidth = 400, MaxWidth = 460 };
            panel.Children.Add(scrollViewer);
            panel.Children.Add(feedbackText);

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Acc_RowLoginKeys"),
                Content = panel,
                PrimaryButtonText = LocalizationService.GetString("Acc_CreateLoginKeyBtn"),
                CloseButtonText = LocalizationService.GetString("Dialog_Close"),
                DefaultButton = ContentDialogButton.Close,
                IsPrimaryButtonEnabled = acc.HasEmail,
            };

            if (!acc.HasEmail)
                feedbackText.Text = LocalizationService.GetString("Acc_ErrEmailRequired");

            // Clears the rows, then fetches the list. On a fetch error or an empty result the
            // feedback line explains why and no rows are added; otherwise one row is built for
            // each active key.
            async Task RenderListAsync()
            {
                listPanel.Children.Clear();

                var result = await acc.FetchLoginKeysListAsync();
                if (!result.Success)
                {
                    feedbackText.Text = MapError(result.ErrorCode);
                    return;
                }

                if (result.Data.Length == 0)
                {
                    feedbackText.Text = LocalizationService.GetString("Acc_SubmitsListEmpty");
                    return;
                }

                feedbackText.Text = string.Empty;
                foreach (var entry in acc.ActiveLoginKeys)
                    listPanel.Children.Add(BuildLoginKeyRow(acc, entry, () =>
                    {
                        // The row's callback re-runs the whole render, so the list is fetched
                        // again rather than edited in place.
                        _ = RenderListAsync();
                    }));
            }

            // Started without await so ShowAsync opens the dialog right away; the rows fill in
            // once the fetch completes.
            _ = RenderListAsync();

            var result = await dialog.ShowAsync();
            // Only the primary (create) button leads on to the create dialog; Close ends the
            // method after this pass.
            if (result == ContentDialogResult.Primary)
                showCreateLoginKeyDialog = await ShowCreateLoginKeyDialogAsync();
        }
        while (showCreateLoginKeyDialog);
    }

    /// <summary>
    /// Removes two-factor authentication after the current password is confirmed; a required code
    /// is sent to the generic two-factor dialog with the remove endpoint path.
    /// </summary>
    private async Task ShowRemoveTwoFaDialogAsync()
    {
        if (XamlRoot == null) return;

        var acc = App.Engine.AccountService;

        var descText = new TextBlock
        {
            Text         = LocalizationService.GetString("Acc_RemoveTwoFaDesc"),
            FontSize     = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground   = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        var pwdBox = new TogglePasswordBox
        {
            Header          = LocalizationService.GetString("Acc_RowPassword"),
            PlaceholderText = LocalizationService.GetString("Acc_PasswordPlaceholder"),
        };

        var feedbackText = new TextBlock
        {
            FontSize     = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground   = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
        };

        var panel = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400 };
        panel.Children.Add(descText);
        panel.Children.Add(pwdBox);
        panel.Children.Add(feedbackText);

        var dialog = new ContentDialog
        {
            XamlRoot          = XamlRoot,
            RequestedTheme    = ActualTheme,
            Title             = LocalizationService.GetString("Acc_RemoveTwoFaTitle"),
            Content           = panel,
            PrimaryButtonText = LocalizationService.GetString("Acc_RemoveTwoFaBtn"),
            CloseButtonText   = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton     = ContentDialogButton.Close,
        };

        // Stays false on the two-factor path, so the success status is shown only when removal
        // completes directly in this dialog.
        bool removedOk = false;

        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            var feedbackMsg = string.Empty;
            if (string.IsNullOrWhiteSpace(pwdBox.Password))
                feedbackMsg = LocalizationService.GetString("Acc_ErrCurPwdRequired");

            if (!string.IsNullOrEmpty(feedbackMsg))
            {
                args.Cancel = true;
                feedbackText.Text = feedbackMsg;
                SpeakA11y(feedbackMsg);
                return;
            }

            // As in the other dialogs, the close is cancelled before awaiting, and Hide is called
            // only on success or when handing off to the code dialog.
            args.Cancel                    = true;
            sender.IsPrimaryButtonEnabled  = false;

            var result = await acc.RemoveTwoFaAsync(pwdBox.Password);
            if (result.ErrorCode == AccountErrorCode.TwoFaRequired)
            {
                sender.Hide();
                // The first dialog is hidden before the code dialog is awaited, because only one
                // ContentDialog can be open at once.
                await ShowTwoFaDialogAsync("/api/user/account/2fa/remove");
                return;
            }

            if (!result.Success)
            {
                var message = MapError(result.ErrorCode);
                feedbackText.Text = message;
                SpeakA11y(message);
                sender.IsPrimaryButtonEnabled = true;
                return;
            }

            removedOk = true;
            sender.Hide();
        };

        await dialog.ShowAsync();

        if (removedOk)
        {
            ShowStatus(Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success,
                       LocalizationService.GetString("Acc_MsgTwoFaRemoved"));
            RefreshViewState();
        }
    }

    /// <summary>
    /// Completes a sign-in that needs a second factor, using the token from the first step and an
    /// email that may be empty. The login-key path passes an empty email.
    /// </summary>
    private async Task ShowTwoFaLoginDialogAsync(string twoFaToken, string email)
    {
        if (XamlRoot == null) return;

        var acc = App.Engine.AccountService;

        var descText = new TextBlock
        {
            Text         = LocalizationService.GetString("Acc_TwoFaLoginDesc"),
            FontSize     = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground   = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        // MaxLength caps typed input at 6 characters; the handler trims the text before sending it
        // and does not check it locally.
        var codeBox = new TextBox
        {
            Header          = LocalizationService.GetString("Acc_TwoFaCodeLabel"),
            PlaceholderText = LocalizationService.GetString("Acc_TwoFaCodePlaceholder"),
            MaxLength       = 6,
        };

        var feedbackText = new TextBlock
        {
            FontSize     = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground   = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
        };

        var panel = new StackPanel { Spacing = 10, MinWidth = 340, MaxWidth = 400 };
        panel.Children.Add(descText);
        panel.Children.Add(codeBox);
        panel.Children.Add(feedbackText);

        var dialog = new ContentDialog
        {
            XamlRoot          = XamlRoot,
            RequestedTheme    = ActualTheme,
            Title             = LocalizationService.GetString("Acc_TwoFaLoginTitle"),
            Content           = panel,
            PrimaryButtonText = LocalizationService.GetString("Acc_TwoFaVerifyBtn"),
            CloseButtonText   = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton     = ContentDialogButton.Primary,
        };

        bool loggedIn = false;
        // Two outcome flags: expired closes the dialog and reports after it is gone, while other
        // failures keep the dialog open for another try.
        bool expired  = false;

        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            // No empty-input check here, unlike the other dialogs; every click goes straight to
            // the service.
            args.Cancel                   = true;
            sender.IsPrimaryButtonEnabled = false;

            var result = await acc.LoginTwoFaAsync(twoFaToken, codeBox.Text.Trim(), email);
            // An expired token cannot be retried with a new code, so the dialog closes and the
            // error status is shown after ShowAsync returns.
            if (result.ErrorCode == AccountErrorCode.TwoFaExpired)
            {
                expired = true;
                sender.Hide();
                return;
            }

            if (!result.Success)
            {
                var message = MapError(result.ErrorCode);
                feedbackText.Text = message;
                // A wrong code clears the box and re-enables the button, so another code can be
                // entered without reopening the dialog.
                codeBox.Text = string.Empty;
                SpeakA11y(message);
                sender.IsPrimaryButtonEnabled = true;
                return;
            }

            loggedIn = true;
            sender.Hide();
        };

        await dialog.ShowAsync();

        if (loggedIn)
        {
            // Clears the page's password box too, because the first step of a password sign-in may
            // have left text there.
            AuthPasswordBox.Password = string.Empty;
            _wizardStep = -1;
            // An incomplete profile gives a warning rather than success, and the text depends on
            // HasEmail: with an email only a password is asked for, without one both.
            if (!acc.IsProfileComplete)
                ShowStatus(Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning,
                           LocalizationService.GetString(acc.HasEmail ? "Acc_OAuthNeedPwdToast" : "Acc_OAuthNeedEmailPwdToast"));
            else
                ShowStatus(Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success,
                           LocalizationService.GetString("Acc_MsgLoginSuccess"));
            RefreshViewState();
            _ = RefreshAllAccountDataAsync();
            // Both refreshes are fire-and-forget. Signaling status is synced only on this path,
            // after the two-factor sign-in completes.
            _ = App.Engine.SyncSignalingStatusAsync();
        }
        else if (expired)
        {
            // Cancel leaves both flags false, so closing the dialog shows no status at all.
            ShowStatus(Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error,
                       LocalizationService.GetString("Acc_ErrTwoFaExpired"));
        }
    }
}
