/*
 * Switches the account page between its signed-out and signed-in views and drives the signed-out
 * authentication wizard. RefreshViewState reads AccountService flags to choose the mode-select
 * card, the wizard, the QR panel or the profile grid, then fills profile text and calls
 * ApplyHostSecurityLockdown to enable or disable each action button. The wizard position lives in
 * _wizardStep, where -1 means mode selection and 0 upward are wizard steps. TransitionWizardToStep
 * stores the new step, relabels everything through UpdateWizardUiState and then animates panels
 * with AnimateHorizontalSwap. Each transition bumps _wizardAnimGen, so an older storyboard that
 * finishes late does not overwrite the newer state.
 */
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Osmium.App.Controls;
using Osmium.App.Services;
using Osmium.Core.Services;

namespace Osmium.App.Views;

public sealed partial class AccountPage
{
    /// <summary>
    /// Rebuilds the whole page from the current AccountService state, so it can be called again
    /// after any change. When signed out it clears cached remote history and OAuth bindings, so a
    /// later sign-in fetches them again. When signed in it fills the profile, security and device
    /// sections.
    /// </summary>
    private void RefreshViewState()
    {
        AccountService account = App.Engine.AccountService;
        bool loggedIn = account.IsLoggedIn;

        UnauthScrollViewer.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        LoggedInRootGrid.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;

        if (!loggedIn)
        {
            // Nulling the bindings with both flags false is exactly the condition checked at the
            // end of the signed-in path, so the next sign-in triggers a fresh bindings fetch.
            _cachedRemoteHistory = null;
            _oauthBindings = null;
            _oauthBindingsLoading = false;
            _oauthBindingsFailed = false;
            ApplyOAuthBindingsUi();
            // While a QR login is in progress, the QR panel is set straight to its resting opacity
            // and offset rather than animated in, and the wizard and mode cards are hidden.
            if (_inQrLoginFlow)
            {
                ModeSelectCard.Visibility = Visibility.Collapsed;
                WizardFlowPanel.Visibility = Visibility.Collapsed;
                QrLoginFlowPanel.Visibility = Visibility.Visible;
                QrLoginFlowPanel.Opacity = 1;
                QrLoginFlowTransform.X = 0;
            }
            else
            {
                // A step at or beyond the wizard's length falls back to mode selection (-1) here,
                // instead of being clamped to the last step as UpdateWizardUiState would do.
                if (_wizardStep >= TotalWizardSteps)
                {
                    _wizardStep = -1;
                }

                UpdateWizardUiState(snapPanels: true);
                ApplyAuthAvailabilityUi();
                // The availability check starts only when none is running and none has finished,
                // whether it succeeded or failed, so repeated refreshes do not stack requests.
                if (!_authApiChecking && !_authApiReachable && !_authApiFailed)
                {
                    _ = RefreshAuthAvailabilityAsync();
                }
            }
            return;
        }

        // Once signed in, the QR flow is closed and its local session stopped with cancelRemote
        // set to false.
        if (_inQrLoginFlow)
        {
            _inQrLoginFlow = false;
            StopQrLoginSession(cancelRemote: false);
            QrLoginFlowPanel.Visibility = Visibility.Collapsed;
        }

        bool hasEmail = account.HasEmail;
        bool hasPassword = account.HasPassword;
        bool isProfileComplete = account.IsProfileComplete;

        // The unbound label shows both when HasEmail is false and when the stored address is
        // blank, and the button reads "add" or "change" by HasEmail alone.
        ProfileEmailText.Text = !hasEmail || string.IsNullOrWhiteSpace(account.CurrentEmail)
            ? LocalizationService.GetString("Acc_EmailUnbound")
            : account.CurrentEmail;
        BtnChangeEmail.Content = LocalizationService.GetString(hasEmail ? "Acc_ChangeEmailBtn" : "Acc_AddEmailBtn");

        // A recovery email counts only if the flag is set and the address is non-blank. That one
        // value drives the text, the manage button label and whether the remove button shows.
        bool hasRecovery = account.HasRecoveryEmail && !string.IsNullOrWhiteSpace(account.CurrentRecoveryEmail);
        ProfileRecoveryEmailText.Text = hasRecovery
            ? account.CurrentRecoveryEmail!
            : LocalizationService.GetString("Acc_RecoveryEmailUnset");
        BtnManageRecoveryEmail.Content = LocalizationService.GetString(
            hasRecovery ? "Acc_ChangeRecoveryEmailBtn" : "Acc_AddRecoveryEmailBtn");
        BtnRemoveRecoveryEmail.Visibility = hasRecovery ? Visibility.Visible : Visibility.Collapsed;

        // Visibility and IsOpen are set together so the bar is both hidden and closed once the
        // profile is complete. A missing email takes priority over a missing password in the
        // message.
        ProfileIncompleteBar.Visibility = isProfileComplete ? Visibility.Collapsed : Visibility.Visible;
        ProfileIncompleteBar.IsOpen = !isProfileComplete;
        if (!isProfileComplete)
        {
            ProfileIncompleteBar.Title = LocalizationService.GetString("Acc_ProfileIncompleteTitle");
            ProfileIncompleteBar.Message = LocalizationService.GetString(
                !hasEmail ? "Acc_ProfileIncompleteNoEmailDesc" : "Acc_ProfileIncompleteNoPasswordDesc");
        }

        // The set-password row appears only for accounts without a password. Its description asks
        // for an email first when none is bound.
        bool showSetPassword = !hasPassword;
        DividerSetPassword.Visibility = showSetPassword ? Visibility.Visible : Visibility.Collapsed;
        RowSetPassword.Visibility = showSetPassword ? Visibility.Visible : Visibility.Collapsed;
        if (showSetPassword)
        {
            RowSetPassword.Description = LocalizationService.GetString(
                hasEmail ? "Acc_SetPasswordReadyDesc" : "Acc_SetPasswordNeedEmailDesc");
        }

        // The username is overwritten only when the box lacks keyboard focus, so a refresh does
        // not replace what the user is typing. A blank stored username leaves the box as it is.
        if (!ProfileUsernameBox.FocusState.HasFlag(FocusState.Keyboard) && !string.IsNullOrWhiteSpace(account.CurrentUsername))
        {
            ProfileUsernameBox.Text = account.CurrentUsername;
        }

        bool isLocked = account.IsLocked;
        AccountLockStatusText.Text = LocalizationService.GetString(isLocked ? "Acc_StatusLocked" : "Acc_StatusNormal");
        BtnToggleLock.Content = LocalizationService.GetString(isLocked ? "Acc_UnlockBtn" : "Acc_LockBtn");

        bool twoFa = account.TwoFaEnabled;
        TwoFaStatusText.Text = LocalizationService.GetString(twoFa ? "Acc_TwoFaEnabled" : "Acc_TwoFaDisabled");
        BtnManageTwoFa.Content = LocalizationService.GetString(twoFa ? "Acc_RemoveTwoFaBtn" : "Acc_EnableTwoFaBtn");

        // The avatar loads without being awaited. The OAuth bindings are fetched only when not yet
        // loaded, not loading and not failed.
        _ = ApplyAvatarPreviewAsync(account.CurrentAvatarData);
        RenderDevicesList(account.SameAccountDevices);
        ApplyHostSecurityLockdown();
        if (_oauthBindings == null && !_oauthBindingsLoading && !_oauthBindingsFailed)
        {
            _ = RefreshOAuthBindingsAsync();
        }
    }

    /// <summary>
    /// Every button here requires that the host is not streaming and the page is not busy, and most
    /// also require an unlocked account. For example, a locked account with an email can still
    /// toggle the lock, manage the blacklist and log out, but cannot change its avatar or username.
    /// </summary>
    private void ApplyHostSecurityLockdown()
    {
        bool isStreaming = App.Engine.Coordinator.IsHostStreaming;
        AccountService acc = App.Engine.AccountService;
        bool locked = acc.IsLocked;
        bool profileComplete = acc.IsProfileComplete;
        bool hasEmail = acc.HasEmail;
        bool hasPassword = acc.HasPassword;

        BtnChangeAvatar.IsEnabled = !isStreaming && !locked && profileComplete && !_isBusy;
        ProfileUsernameBox.IsEnabled = !isStreaming && !locked && profileComplete && !_isBusy;
        BtnRandomProfileUsername.IsEnabled = !isStreaming && !locked && profileComplete && !_isBusy;
        BtnSaveUsername.IsEnabled = !isStreaming && !locked && profileComplete && !_isBusy;
        // Without an email the user may add one even if the profile is incomplete. Changing an
        // existing email needs a complete profile.
        BtnChangeEmail.IsEnabled = !isStreaming && !locked && (!hasEmail || profileComplete) && !_isBusy;
        BtnManageRecoveryEmail.IsEnabled = !isStreaming && !locked && profileComplete && !_isBusy;
        BtnRemoveRecoveryEmail.IsEnabled =
            !isStreaming && !locked && profileComplete && acc.HasRecoveryEmail && !_isBusy;
        BtnSetPassword.IsEnabled = !isStreaming && !locked && hasEmail && !hasPassword && !_isBusy;
        // The lock toggle ignores the locked flag, so a locked account can still be unlocked. It
        // needs a bound email.
        BtnToggleLock.IsEnabled = !isStreaming && hasEmail && !_isBusy;
        BtnManageTwoFa.IsEnabled = !isStreaming && !locked && hasPassword && !_isBusy;
        BtnManageLoginKeys.IsEnabled = !isStreaming && !locked && !_isBusy;
        BtnManageBlacklist.IsEnabled = !isStreaming && !_isBusy;
        BtnLogout.IsEnabled = !isStreaming && !_isBusy;
        BtnDeleteAccount.IsEnabled = !isStreaming && !locked && hasPassword && !_isBusy;
        ApplyOAuthBindingsUi();
    }

    /// <summary>
    /// Shows the default icon first, so an empty, undecodable or failing avatar leaves the default
    /// in place. Any exception also resets to the default.
    /// </summary>
    private async Task ApplyAvatarPreviewAsync(string? dataUri)
    {
        try
        {
            AvatarImage.ProfilePicture = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/icon.png"));

            // Only a base64 data URI is decoded; anything else keeps the default icon.
            if (!string.IsNullOrWhiteSpace(dataUri) && await QuickLaunchPage.DecodeDataUriToBitmapAsync(dataUri) is { } bitmap)
            {
                AvatarImage.ProfilePicture = bitmap;
                // The fade-in runs only after a decoded bitmap has replaced the default icon.
                StartAvatarLoadedFadeInAnimation(animate: true);
            }
        }
        catch
        {
            AvatarImage.ProfilePicture = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/icon.png"));
        }
    }

    /// <summary>
    /// The button Tag is parsed as an integer mode. 2 opens the recovery dialog, 3 enters the QR
    /// flow and 4 opens the login-key dialog. Any other number becomes the selected auth mode and
    /// starts the wizard at step 0 with password, confirm and OTP fields cleared, while the email
    /// and username boxes keep their text.
    /// </summary>
    private void ModeChoiceButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanAttemptAuth)
        {
            return;
        }

        // Only a Button with a non-null Tag gets through. A Tag that does not parse as an integer
        // is also ignored.
        if (sender is not Button { Tag: { } tag })
        {
            return;
        }

        if (!int.TryParse(tag.ToString(), out int mode))
        {
            return;
        }

        if (mode == 2)
        {
            StatusInfoBar.IsOpen = false;
            _ = ShowAccountRecoveryDialogAsync();
            return;
        }

        if (mode == 3)
        {
            StatusInfoBar.IsOpen = false;
            EnterQrLoginFlow();
            return;
        }

        if (mode == 4)
        {
            StatusInfoBar.IsOpen = false;
            _ = ShowLoginKeyLoginDialogAsync();
            return;
        }

        _selectedAuthMode = mode;
        AuthPasswordBox.Password = string.Empty;
        AuthConfirmPasswordBox.Password = string.Empty;
        AuthPasswordBox.IsPasswordRevealed = false;
        AuthConfirmPasswordBox.IsPasswordRevealed = false;
        AuthOtpBox.Text = string.Empty;
        StatusInfoBar.IsOpen = false;

        TransitionWizardToStep(0, forward: true);
    }

    /// <summary>
    /// Reacts only on the first wizard step and not while _loading, refreshing the email summaries
    /// and OTP cooldown visuals as the address changes.
    /// </summary>
    private void AuthEmailBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        if (_loading || _wizardStep != 0)
            return;

        UpdateWizardUiState(snapPanels: false);
        UpdateOtpCooldownVisuals();
    }

    /// <summary>
    /// Mode 0 is login with a two-node stepper, mode 1 is register and mode 2 is reset, and both of
    /// those use three nodes. The step is clamped into range before use. At -1 (mode select) all
    /// labels are skipped, and with snapPanels true the containers and step panels are set directly
    /// without animation.
    /// </summary>
    private void UpdateWizardUiState(bool snapPanels)
    {
        int mode = CurrentAuthMode;
        bool isLogin = mode == 0;
        bool isRegister = mode == 1;
        bool isResetFlow = mode == 2;

        int totalSteps = TotalWizardSteps;
        // Clamping example: with three steps, a stored step of 5 becomes 2, and anything below -1
        // becomes -1.
        if (_wizardStep >= totalSteps)
            _wizardStep = totalSteps - 1;
        if (_wizardStep < -1)
            _wizardStep = -1;

        bool isModeSelect = _wizardStep < 0;

        if (!isModeSelect)
        {
            DividerAuthUsername.Visibility = isRegister ? Visibility.Visible : Visibility.Collapsed;
            RowAuthUsername.Visibility = isRegister ? Visibility.Visible : Visibility.Collapsed;
            // A random username is filled in only when the register box is blank, so a name the
            // user typed survives later refreshes.
            if (isRegister && string.IsNullOrWhiteSpace(AuthUsernameBox.Text))
            {
                AuthUsernameBox.Text = AccountService.GenerateRandomUsername();
            }

            DividerAuthConfirmPwd.Visibility = (isRegister || isResetFlow) ? Visibility.Visible : Visibility.Collapsed;
            RowAuthConfirmPassword.Visibility = (isRegister || isResetFlow) ? Visibility.Visible : Visibility.Collapsed;

            string mail = AuthEmailBox.Text.Trim();
            OtpEmailSummaryText.Text = string.IsNullOrEmpty(mail) ? "-" : mail;
            PwdEmailSummaryText.Text = isRegister && !string.IsNullOrWhiteSpace(AuthUsernameBox.Text)
                ? $"{mail} - {AuthUsernameBox.Text.Trim()}"
                : (string.IsNullOrEmpty(mail) ? "-" : mail);

            StepLabel1.Text = LocalizationService.GetString("Acc_StepAccount");
            if (isLogin)
            {
                StepLabel2.Text = LocalizationService.GetString("Acc_StepPassword");
                StepConnector2.Visibility = Visibility.Collapsed;
                StepNode3.Visibility = Visibility.Collapsed;
            }
            else
            {
                StepLabel2.Text = LocalizationService.GetString("Acc_StepVerify");
                StepLabel3.Text = LocalizationService.GetString(
                    isRegister ? "Acc_StepSetPassword" : "Acc_StepNewPassword");
                StepConnector2.Visibility = Visibility.Visible;
                StepNode3.Visibility = Visibility.Visible;
            }

            // The step is shown 1-based: step index 1 with three steps passes 2 and 3 to the
            // format string.
            StepProgressText.Text = LocalizationService.Format("Acc_StepProgressFmt", _wizardStep + 1, totalSteps);

            ApplyStepNodeStyle(StepBadge1, StepNum1, StepCheck1, StepLabel1, 0, _wizardStep);
            ApplyStepNodeStyle(StepBadge2, StepNum2, StepCheck2, StepLabel2, 1, _wizardStep);
            ApplyStepNodeStyle(StepBadge3, StepNum3, StepCheck3, StepLabel3, 2, _wizardStep);

            // Connectors are recolored only when both brushes resolve. The first turns accent from
            // step 1, the second from step 2.
            if (Application.Current.Resources["AccentFillColorDefaultBrush"] is Microsoft.UI.Xaml.Media.Brush accentBrush
                && Application.Current.Resources["OsmiumDividerBrush"] is Microsoft.UI.Xaml.Media.Brush dividerBrush)
            {
                StepConnector1.Background = _wizardStep >= 1 ? accentBrush : dividerBrush;
                StepConnector2.Background = _wizardStep >= 2 ? accentBrush : dividerBrush;
            }

            BtnWizardBack.Visibility = Visibility.Visible;

            // The "already have a code" shortcut appears only on the first step of register or
            // reset.
            bool showSkipHint = (isRegister || isResetFlow) && _wizardStep == 0;
            BtnHaveOtpSkip.Visibility = showSkipHint ? Visibility.Visible : Visibility.Collapsed;
            BtnHaveOtpSkip.IsEnabled = !_isBusy;

            // The arrow icon is hidden on the last step, where the button submits instead of
            // advancing.
            bool onFinalStep = _wizardStep == totalSteps - 1;
            BtnWizardPrimaryIcon.Visibility = onFinalStep ? Visibility.Collapsed : Visibility.Visible;

            // Login reads Next then Submit. Register and reset read Send and Next, then Next, then
            // Submit on the final step.
            if (isLogin)
            {
                BtnWizardPrimaryText.Text = LocalizationService.GetString(
                    _wizardStep == 0 ? "Acc_WizardNextBtn" : "Acc_SubmitLogin");
            }
            else
            {
                if (_wizardStep == 0)
                {
                    BtnWizardPrimaryText.Text = LocalizationService.GetString("Acc_WizardSendAndNextBtn");
                }
                else if (_wizardStep == 1)
                {
                    BtnWizardPrimaryText.Text = LocalizationService.GetString("Acc_WizardNextBtn");
                }
                else
                {
                    BtnWizardPrimaryText.Text = LocalizationService.GetString(
                        isRegister ? "Acc_SubmitRegister" : "Acc_SubmitReset");
                }
            }
        }

        if (snapPanels)
        {
            ModeSelectCard.Visibility = isModeSelect ? Visibility.Visible : Visibility.Collapsed;
            ModeSelectCard.Opacity = 1;
            ModeSelectCard.IsHitTestVisible = true;
            ModeSelectCardTransform.X = 0;

            WizardFlowPanel.Visibility = !isModeSelect ? Visibility.Visible : Visibility.Collapsed;
            WizardFlowPanel.Opacity = 1;
            WizardFlowPanel.IsHitTestVisible = true;
            WizardFlowTransform.X = 0;

            SnapWizardStepPanels(mode, _wizardStep);
        }
    }

    /// <summary>
    /// Nodes before the active step count as completed and show a check instead of their number,
    /// the active node gets a semibold label, and later nodes use idle colors. Example: with
    /// activeStep 1, node 0 is completed, node 1 is active and node 2 is idle. Any brush missing
    /// from resources leaves that property unchanged.
    /// </summary>
    private void ApplyStepNodeStyle(
        Microsoft.UI.Xaml.Controls.Border badge,
        Microsoft.UI.Xaml.Controls.TextBlock numText,
        Microsoft.UI.Xaml.Controls.FontIcon checkIcon,
        Microsoft.UI.Xaml.Controls.TextBlock label,
        int nodeIndex,
        int activeStep)
    {
        bool completed = activeStep > nodeIndex;
        bool isActive = activeStep == nodeIndex;

        var accentBrush = Application.Current.Resources["AccentFillColorDefaultBrush"] as Microsoft.UI.Xaml.Media.Brush;
        var idleFillBrush = Application.Current.Resources["OsmiumSubtlePillBrush"] as Microsoft.UI.Xaml.Media.Brush;
        var onAccentBrush = Application.Current.Resources["TextOnAccentFillColorPrimaryBrush"] as Microsoft.UI.Xaml.Media.Brush;
        var primaryText = Application.Current.Resources["TextFillColorPrimaryBrush"] as Microsoft.UI.Xaml.Media.Brush;
        var secondaryText = Application.Current.Resources["TextFillColorSecondaryBrush"] as Microsoft.UI.Xaml.Media.Brush;

        if (completed || isActive)
        {
            if (accentBrush != null)
                badge.Background = accentBrush;
            if (onAccentBrush != null)
                numText.Foreground = onAccentBrush;
        }
        else
        {
            if (idleFillBrush != null)
                badge.Background = idleFillBrush;
            if (secondaryText != null)
                numText.Foreground = secondaryText;
        }

        numText.Visibility = completed ? Visibility.Collapsed : Visibility.Visible;
        checkIcon.Visibility = completed ? Visibility.Visible : Visibility.Collapsed;

        label.FontWeight = isActive ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
        if (isActive || completed)
        {
            if (primaryText != null)
                label.Foreground = primaryText;
        }
        else if (secondaryText != null)
            label.Foreground = secondaryText;
    }

    /// <summary>
    /// Handles three cases. Crossing between mode select and the wizard slides one container over
    /// the other. Moving to mode select from mode select snaps. Moving within the wizard slides
    /// between step panels, or snaps when both steps use the same panel.
    /// </summary>
    private void TransitionWizardToStep(int targetStep, bool forward)
    {
        int mode = CurrentAuthMode;
        int oldStep = _wizardStep;
        int newStep = Math.Clamp(targetStep, -1, TotalWizardSteps - 1);

        bool oldModeSelect = oldStep < 0;
        bool newModeSelect = newStep < 0;

        _wizardStep = newStep;
        UpdateWizardUiState(snapPanels: false);
        UpdateOtpCooldownVisuals();

        // Every transition takes a new generation number. Completion callbacks from earlier
        // storyboards compare against it and do nothing once superseded.
        int gen = ++_wizardAnimGen;

        if (oldModeSelect != newModeSelect)
        {
            // The inner step panels are snapped to the new step before the container slides in, so
            // the correct step is already showing as it appears.
            SnapWizardStepPanels(mode, newStep);

            UIElement outgoing = oldModeSelect ? ModeSelectCard : WizardFlowPanel;
            TranslateTransform outgoingT = oldModeSelect ? ModeSelectCardTransform : WizardFlowTransform;
            UIElement incoming = newModeSelect ? ModeSelectCard : WizardFlowPanel;
            TranslateTransform incomingT = newModeSelect ? ModeSelectCardTransform : WizardFlowTransform;

            AnimateHorizontalSwap(
                outgoing,
                outgoingT,
                incoming,
                incomingT,
                forward,
                () => gen == _wizardAnimGen);

            if (!newModeSelect)
            {
                // Focus is queued on the dispatcher rather than set immediately, so it runs after
                // the newly visible panel has been applied.
                DispatcherQueue.TryEnqueue(FocusActiveWizardControl);
            }

            return;
        }

        // Reached only when both old and new steps are mode select, so the card is simply set to
        // rest with no animation.
        if (newModeSelect)
        {
            ModeSelectCard.Visibility = Visibility.Visible;
            ModeSelectCard.Opacity = 1;
            ModeSelectCardTransform.X = 0;
            WizardFlowPanel.Visibility = Visibility.Collapsed;
            return;
        }

        ModeSelectCard.Visibility = Visibility.Collapsed;
        WizardFlowPanel.Visibility = Visibility.Visible;
        WizardFlowPanel.Opacity = 1;
        WizardFlowTransform.X = 0;

        StackPanel outgoingPanel = GetWizardPanelForStep(mode, oldStep);
        StackPanel incomingPanel = GetWizardPanelForStep(mode, newStep);

        // When both steps resolve to the same panel there is nothing to slide, so the panels snap
        // and focus moves at once.
        if (ReferenceEquals(outgoingPanel, incomingPanel))
        {
            SnapWizardStepPanels(mode, newStep);
            FocusActiveWizardControl();
            return;
        }

        // Every panel except the incoming one is collapsed and reset, because an interrupted swap
        // has its completion skipped by the generation check and could otherwise leave stale
        // opacity or offset.
        StackPanel[] allPanels = new[] { StepPanelIdentity, StepPanelOtp, StepPanelPassword };
        foreach (var panel in allPanels)
        {
            if (ReferenceEquals(panel, incomingPanel))
                continue;

            panel.Visibility = Visibility.Collapsed;
            panel.Opacity = 1;
            panel.IsHitTestVisible = true;
            GetWizardTransformForPanel(panel).X = 0;
        }

        AnimateHorizontalSwap(
            outgoingPanel,
            GetWizardTransformForPanel(outgoingPanel),
            incomingPanel,
            GetWizardTransformForPanel(incomingPanel),
            forward,
            () => gen == _wizardAnimGen);

        DispatcherQueue.TryEnqueue(FocusActiveWizardControl);
    }

    /// <summary>
    /// The outgoing element is hidden at once with no exit animation. The incoming one starts 48
    /// units to the right when moving forward (left when going back) and fully transparent, then
    /// slides to 0 over 260 ms and fades in over 210 ms.
    /// </summary>
    private static void AnimateHorizontalSwap(
        UIElement outgoing,
        TranslateTransform outgoingTransform,
        UIElement incoming,
        TranslateTransform incomingTransform,
        bool forward,
        Func<bool> isStillCurrent,
        double slideDistance = 48)
    {
        double slideOut = forward ? slideDistance : -slideDistance;

        outgoing.Visibility = Visibility.Collapsed;
        outgoing.Opacity = 1;
        outgoing.IsHitTestVisible = true;
        outgoingTransform.X = 0;

        incoming.IsHitTestVisible = true;
        incomingTransform.X = slideOut;
        incoming.Opacity = 0;
        incoming.Visibility = Visibility.Visible;

        var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();

        var slide = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = slideOut,
            To = 0,
            Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(260)),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.ExponentialEase
            {
                Exponent = 5,
                EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
            }
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(slide, incomingTransform);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(slide, "X");

        var fade = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(210)),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
            {
                EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
            }
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(fade, incoming);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(fade, "Opacity");

        storyboard.Children.Add(slide);
        storyboard.Children.Add(fade);

        // Final values are applied only if this swap is still the current one, so a newer
        // transition is not overwritten.
        storyboard.Completed += (_, _) =>
        {
            if (!isStillCurrent())
                return;

            incoming.Opacity = 1;
            incoming.IsHitTestVisible = true;
            incomingTransform.X = 0;
        };

        storyboard.Begin();
    }

    /// <summary>
    /// Focuses the first input of whichever step panel is active. At mode select none of the three
    /// panels matches, so nothing receives focus.
    /// </summary>
    private void FocusActiveWizardControl()
    {
        StackPanel activePanel = GetWizardPanelForStep(CurrentAuthMode, _wizardStep);
        if (ReferenceEquals(activePanel, StepPanelIdentity))
        {
            AuthEmailBox.Focus(FocusState.Programmatic);
        }
        else if (ReferenceEquals(activePanel, StepPanelOtp))
        {
            AuthOtpBox.Focus(FocusState.Programmatic);
        }
        else if (ReferenceEquals(activePanel, StepPanelPassword))
        {
            AuthPasswordBox.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Both random-username buttons replace the box text outright, discarding whatever was typed.
    /// </summary>
    private void BtnRandomAuthUsername_Click(object sender, RoutedEventArgs e) =>
        AuthUsernameBox.Text = AccountService.GenerateRandomUsername();

    private void BtnRandomProfileUsername_Click(object sender, RoutedEventArgs e) =>
        ProfileUsernameBox.Text = AccountService.GenerateRandomUsername();
}
