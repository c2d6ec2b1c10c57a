using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using System.Text.Json;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Osmium.App.Services;
using Microsoft.UI.Dispatching;
using Osmium.App.Controls;
using Microsoft.Web.WebView2.Core;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Sockets;
using Osmium.Core.Network;
using System.Security.Cryptography;
using Windows.System;

namespace Osmium.App.Views
{
    public sealed partial class AccountPage : Page
    {
        private void RenderRemoteHistoryList(IReadOnlyList<AccountRemoteHistoryRecordDto> records)
        {
            // Returns quietly if the panel has not been created yet, since localization can call
            // this early.
            if (RemoteHistoryListPanel == null) return;
            // The list is rebuilt from scratch on every call, so calling it again after a language
            // change does not duplicate rows.
            RemoteHistoryListPanel.Children.Clear();
            if (records.Count == 0)
            {
                RemoteHistoryListPanel.Children.Add(new TextBlock
                {
                    Text = LocalizationService.GetString("Acc_RemoteHistoryEmpty"),
                    FontSize = 13,
                    Margin = new Thickness(8, 8, 0, 0),
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                });
                return;
            }

            var accentBrush = Application.Current.Resources["AccentTextFillColorPrimaryBrush"] as Brush;
            var mutedBrush = Application.Current.Resources["TextFillColorSecondaryBrush"] as Brush;
            foreach (var r in records)
            {
                // Role "host" means the remote peer was the host, so the local device was the
                // guest here; both the route and the ID line are then written peer → local.
                var localIsGuest = string.Equals(r.Role, "host", StringComparison.OrdinalIgnoreCase);
                var localName = App.Engine.AccountService.ResolveAccountDeviceName(r.LocalDeviceId, r.LocalDeviceName);
                // Only same-account peers are resolved through the account's own device names. For
                // other accounts, the name that arrived with the record is shown as-is.
                var peerName = r.SameAccount
                    ? App.Engine.AccountService.ResolveAccountDeviceName(r.PeerDeviceId, r.PeerDeviceName)
                    : r.PeerDeviceName;
                // A foreign peer's user name goes before the device name, e.g. "alice - Office
                // PC". If the peer is on the same account, or its user name is blank, only the
                // device name is shown.
                var peerUser = !r.SameAccount && !string.IsNullOrWhiteSpace(r.PeerUserName)
                    ? $"{r.PeerUserName} - {peerName}"
                    : peerName;
                var routeLine = localIsGuest
                    ? $"{peerUser} → {localName}"
                    : $"{localName} → {peerUser}";
                // A same-account session shows one role label whatever the direction. Otherwise
                // the label follows the local side: guest is shown as host-role text, anything
                // else as controller.
                var roleText = r.SameAccount
                    ? LocalizationService.GetString("Acc_RemoteRoleSameAccount")
                    : LocalizationService.GetString(localIsGuest ? "Acc_RemoteRoleHost" : "Acc_RemoteRoleController");
                var viewOnlySuffix = r.ViewOnly ? $" - {LocalizationService.GetString("Acc_RemoteViewOnlyTag")}" : string.Empty;
                var idLine = localIsGuest
                    ? $"{r.FormattedPeerDeviceId} → {r.FormattedLocalDeviceId}"
                    : $"{r.FormattedLocalDeviceId} → {r.FormattedPeerDeviceId}";
                string timeLine;
                Brush? actionForeground;
                // An in-progress session gets the accent brush, or the muted brush if the accent
                // resource is missing. A finished session shows its duration, and a record with no
                // end time and not in progress shows only its start time.
                if (r.InProgress)
                {
                    timeLine = r.LocalStartedTimeText + " - " + LocalizationService.GetString("Acc_RemoteInProgress");
                    actionForeground = accentBrush ?? mutedBrush;
                }
                else if (!string.IsNullOrWhiteSpace(r.EndedAt))
                {
                    timeLine = r.LocalStartedTimeText + " - " + FormatRemoteDuration(r.DurationSec);
                    actionForeground = mutedBrush;
                }
                else
                {
                    timeLine = r.LocalStartedTimeText;
                    actionForeground = mutedBrush;
                }
                var row = new SettingsRowCard
                {
                    Title = routeLine,
                    Description = $"{roleText}{viewOnlySuffix} - {idLine}",
                    ShowIcon = false,
                    ActionContent = new TextBlock
                    {
                        Text = timeLine,
                        FontSize = 12,
                        Foreground = actionForeground,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                RemoteHistoryListPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Formats a session length using its two largest non-zero units, and drops seconds once
        /// the length reaches an hour. Examples: 3725 → 1 h 2 min (the 5 s is dropped), 3600 → 1 h,
        /// 125 → 2 min 5 s, 120 → 2 min, 45 → 45 s.
        /// </summary>
        private static string FormatRemoteDuration(long totalSeconds)
        {
            // A negative duration is clamped to zero, so it shows as "0 s" instead of a negative
            // count.
            if (totalSeconds < 0) totalSeconds = 0;
            long hours = totalSeconds / 3600;
            long minutes = (totalSeconds % 3600) / 60;
            long seconds = totalSeconds % 60;
            if (hours > 0)
            {
                return minutes > 0
                    ? LocalizationService.Format("Acc_WaitHoursMinsFmt", hours, minutes)
                    : LocalizationService.Format("Acc_WaitHoursFmt", hours);
            }

            if (minutes > 0)
            {
                return seconds > 0
                    ? LocalizationService.Format("Acc_DurationMinsSecsFmt", minutes, seconds)
                    : LocalizationService.Format("Acc_WaitMinsFmt", minutes);
            }

            return LocalizationService.Format("Acc_WaitSecsFmt", seconds);
        }

        /// <summary>
        /// Every async action brackets its work with SetBusy(true) and then SetBusy(false) in a
        /// finally block. The skip button also depends on CanAttemptAuth, and the availability and
        /// host-lockdown rules are applied again on top of the busy state.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _isBusy = busy;
            BtnWizardBack.IsEnabled = !busy;
            BtnHaveOtpSkip.IsEnabled = !busy && CanAttemptAuth;
            BtnChangeWizardEmail.IsEnabled = !busy;
            WizardBusyRing.IsActive = busy;
            WizardBusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            ApplyAuthAvailabilityUi();
            ApplyHostSecurityLockdown();
        }
        private void ShowStatus(InfoBarSeverity severity, string message) { StatusInfoBar.Severity = severity; StatusInfoBar.Message = message; StatusInfoBar.IsOpen = true; }

        private static void CopyTextToClipboard(string text)
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        }

        /// <summary>
        /// Loops until the user verifies, cancels, or uses the secondary path. A wrong-length code
        /// or a rejected code keeps the dialog cycling with a cleared box, instead of closing it.
        /// </summary>
        private async Task ShowTwoFaVerifyDialogAsync(string email, string twoFaToken)
        {
            var acc = App.Engine.AccountService;
            var codeBox = new TextBox
            {
                PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"),
                MaxLength = 12,
                Width = 220
            };
            var feedbackText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"]
            };

            var content = new StackPanel { Spacing = 12 };
            content.Children.Add(new TextBlock
            {
                Text = LocalizationService.GetString("Acc_TwoFaDialogDesc"),
                TextWrapping = TextWrapping.Wrap,
                Width = 320
            });
            content.Children.Add(new TextBlock
            {
                Text = email,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            content.Children.Add(codeBox);
            content.Children.Add(feedbackText);

            var dialog = new ContentDialog
            {
                Title = LocalizationService.GetString("Acc_TwoFaDialogTitle"),
                PrimaryButtonText = LocalizationService.GetString("Common_Confirm"),
                CloseButtonText = LocalizationService.GetString("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                Content = content,
                XamlRoot = this.XamlRoot
            };

            // The dialog stays open on a wrong code; the state reports the outcome once it closes.
            var state = new TwoFaLoginDialogState { codeBox = codeBox, feedbackText = feedbackText, acc = acc, twoFaToken = twoFaToken, email = email };
            dialog.PrimaryButtonClick += state.TwoFaLoginDialog_PrimaryButtonClick;
            await dialog.ShowAsync();

            if (state.loggedIn)
            {
                AuthPasswordBox.Password = string.Empty;
                _wizardStep = -1;
                ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgLoginSuccess"));
                RefreshViewState();
                _ = RefreshAllAccountDataAsync();
            }
            else if (state.expired)
            {
                ShowStatus(InfoBarSeverity.Error, LocalizationService.GetString("Acc_ErrTwoFaExpired"));
            }
        }

        private async Task ShowLoginKeyLoginDialogAsync()
        {
            var keyBox = new TogglePasswordBox
            {
                PlaceholderText = LocalizationService.GetString("Acc_LoginKeyLoginPlaceholder"),
                Width = 300
            };
            var feedbackText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"]
            };
            var content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = LocalizationService.GetString("Acc_LoginKeyLoginDialogDesc"),
                        TextWrapping = TextWrapping.Wrap,
                        Width = 340
                    },
                    keyBox,
                    feedbackText
                }
            };
            var dialog = new ContentDialog
            {
                Title = LocalizationService.GetString("Acc_LoginKeyLoginDialogTitle"),
                PrimaryButtonText = LocalizationService.GetString("Common_Confirm"),
                CloseButtonText = LocalizationService.GetString("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                Content = content,
                XamlRoot = this.XamlRoot
            };

            // The key is checked and sent by the dialog state while the dialog stays open.
            var state = new LoginKeyDialogState { keyBox = keyBox, feedbackText = feedbackText, acc = App.Engine.AccountService };
            dialog.PrimaryButtonClick += state.LoginKeyDialog_PrimaryButtonClick;
            await dialog.ShowAsync();
            if (state.loggedIn)
            {
                _wizardStep = -1;
                ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_MsgLoginSuccess"));
                RefreshViewState();
                _ = RefreshAllAccountDataAsync();
            }
        }

        private async void BtnManageTwoFa_Click(object sender, RoutedEventArgs e)
        {
            // The handler does nothing while busy, while this machine is hosting a stream, or
            // before the page has a XamlRoot to attach dialogs to.
            if (_isBusy || App.Engine.Coordinator.IsHostStreaming || this.XamlRoot == null)
            {
                return;
            }

            var account = App.Engine.AccountService;
            // Two-factor management is offered only to accounts that have a password.
            if (!account.HasPassword)
            {
                return;
            }

            if (account.TwoFaEnabled)
            {
                OnRemoveTwoFaClick(sender, e);
            }
            else
            {
                await ShowEnableTwoFaDialogAsync();
            }
        }

        private async Task ShowEnableTwoFaDialogAsync()
        {
            var account = App.Engine.AccountService;
            var email = account.CurrentEmail?.Trim() ?? string.Empty;
            var pwdBox = new TogglePasswordBox
            {
                PlaceholderText = LocalizationService.GetString("Auth_PasswordPlaceholder"),
                Width = 260
            };
            var step1Panel = new StackPanel { Spacing = 12 };
            step1Panel.Children.Add(new TextBlock
            {
                Text = LocalizationService.Format("Acc_TwoFaEnableDialogDesc", email),
                TextWrapping = TextWrapping.Wrap,
                Width = 340
            });
            step1Panel.Children.Add(pwdBox);

            // Step 2: the authenticator QR code and secret, then the 6-digit code.
            var qrImage = new Image { Width = 176, Height = 176 };
            var secretBox = new TextBox { IsReadOnly = true, Width = 260 };
            var copySecretBtn = new Button { Content = LocalizationService.GetString("Acc_CopyBtn") };
            var codeBox = new TextBox { PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder"), MaxLength = 12, Width = 220 };
            var step2Panel = new StackPanel { Spacing = 12, Visibility = Visibility.Collapsed };
            step2Panel.Children.Add(qrImage);
            step2Panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { secretBox, copySecretBtn } });
            step2Panel.Children.Add(codeBox);

            var feedbackText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"]
            };
            var content = new StackPanel { Spacing = 12, Children = { step1Panel, step2Panel, feedbackText } };

            var dialog = new ContentDialog
            {
                Title = LocalizationService.GetString("Acc_TwoFaEnableDialogTitle"),
                PrimaryButtonText = LocalizationService.GetString("Common_Confirm"),
                CloseButtonText = LocalizationService.GetString("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                Content = content,
                XamlRoot = this.XamlRoot
            };

            var state = new TwoFaSetupDialogState
            {
                copySecretBtn = copySecretBtn, feedbackText = feedbackText, pwdBox = pwdBox, acc = account,
                qrImage = qrImage, secretBox = secretBox, step1Panel = step1Panel, step2Panel = step2Panel,
                dlg = dialog, page = this, codeBox = codeBox
            };
            copySecretBtn.Click += state.CopySecretButton_Click;
            dialog.PrimaryButtonClick += state.TwoFaSetupDialog_PrimaryButtonClick;
            await dialog.ShowAsync();

            if (state.enabledOk)
            {
                ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_TwoFaEnabled"));
                RefreshViewState();
                await RefreshAllAccountDataAsync();
            }
        }

#if OSMIUM_OTHER_VERSION
        // Kept out of the build: another program version's remove-2FA and login-key dialogs
        // (ToggleTwoFaAsync, GetAccountDevicesAsync, LoginKeyRecordDto, ... exist nowhere). The page
        // uses OnRemoveTwoFaClick, OnManageLoginKeysClick and OnCreateLoginKeyClick
        // (AccountPage.LoginKeyAndRemoveTwoFaDialogs).
        private async Task ShowRemoveTwoFaDialogAsync()
        {
            var account = App.Engine.AccountService;
            var stackPanel = new StackPanel { Spacing = 12 };
            stackPanel.Children.Add(new TextBlock
            {
                Text = LocalizationService.GetString("Acc_TwoFaRemoveDialogDesc"),
                TextWrapping = TextWrapping.Wrap,
                Width = 340
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = account.CurrentUser?.Email?.Trim() ?? string.Empty,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });

            var dialog = new ContentDialog
            {
                Title = LocalizationService.GetString("Acc_TwoFaRemoveDialogTitle"),
                PrimaryButtonText = LocalizationService.GetString("Acc_RemoveTwoFaBtn"),
                SecondaryButtonText = LocalizationService.GetString("Acc_TwoFaOtpBtn"),
                CloseButtonText = LocalizationService.GetString("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                Content = stackPanel,
                XamlRoot = this.XamlRoot
            };

            var result = await dialog.ShowAsync();
            // The email is read after the dialog closes, so it reflects the session as it is at
            // that point.
            var email = account.CurrentUser?.Email?.Trim() ?? string.Empty;

            if (result == ContentDialogResult.Primary)
            {
                SetBusy(true);
                try
                {
                    // Both removal paths send an empty password. removeViaOtp decides whether
                    // removal goes through the normal path (Primary) or the emailed-code path
                    // (Secondary).
                    var reply = await account.ToggleTwoFaAsync(email, string.Empty, false, removeViaOtp: false);
                    ShowStatus(reply.IsSuccess ? InfoBarSeverity.Success : InfoBarSeverity.Warning, reply.Message);
                    if (reply.IsSuccess)
                    {
                        RefreshStatusCard();
                    }
                }
                finally
                {
                    SetBusy(false);
                }
                return;
            }

            if (result == ContentDialogResult.Secondary)
            {
                SetBusy(true);
                try
                {
                    var reply = await account.ToggleTwoFaAsync(email, string.Empty, false, removeViaOtp: true);
                    ShowStatus(reply.IsSuccess ? InfoBarSeverity.Success : InfoBarSeverity.Warning, reply.Message);
                    if (reply.IsSuccess)
                    {
                        RefreshStatusCard();
                    }
                }
                finally
                {
                    SetBusy(false);
                }
            }
        }

#endif

        private async void BtnManageLoginKeys_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || App.Engine.Coordinator.IsHostStreaming || this.XamlRoot == null)
            {
                return;
            }
            OnManageLoginKeysClick(sender, e);
        }

#if OSMIUM_OTHER_VERSION
        private async Task ShowLoginKeysDialogAsync()
        {
            var keysPanel = new StackPanel { Spacing = 8 };
            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = LocalizationService.GetString("Acc_LoginKeysDialogDesc"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Width = 360,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            };

            var createButton = new Button
            {
                Content = LocalizationService.GetString("Acc_CreateLoginKeyBtn"),
                Style = Application.Current.Resources["AccentButtonStyle"] as Style
            };

            // Local renderer, so the delete handlers can redraw the same panel in place. Each row
            // captures its own key, so deleting a row targets only that key's Id.
            void RenderKeys(IReadOnlyList<LoginKeyRecordDto> keys)
            {
                keysPanel.Children.Clear();
                if (keys.Count == 0)
                {
                    keysPanel.Children.Add(new TextBlock
                    {
                        Text = LocalizationService.GetString("Acc_LoginKeysEmpty"),
                        Opacity = 0.65
                    });
                    return;
                }

                foreach (var key in keys)
                {
                    var row = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Padding = new Thickness(0, 6, 0, 6)
                    };
                    var left = new StackPanel { Width = 360, Spacing = 2 };
                    left.Children.Add(new TextBlock
                    {
                        Text = key.Label,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                    });
                    left.Children.Add(new TextBlock
                    {
                        Text = key.Preview,
                        FontFamily = new FontFamily("Consolas"),
                        Opacity = 0.75
                    });
                    left.Children.Add(new TextBlock
                    {
                        Text = key.Warning,
                        Opacity = 0.55,
                        TextWrapping = TextWrapping.Wrap
                    });
                    row.Children.Add(left);

                    var deleteButton = new Button { Content = LocalizationService.GetString("Acc_DeleteLoginKeyBtn") };
                    deleteButton.Click += async (_, _) =>
                    {
                        SetBusy(true);
                        try
                        {
                            var reply = await App.Engine.AccountService.DeleteLoginKeyAsync(key.Id);
                            ShowStatus(reply.IsSuccess ? InfoBarSeverity.Success : InfoBarSeverity.Warning, reply.Message);
                            if (reply.IsSuccess)
                            {
                                var fresh = await App.Engine.AccountService.GetAccountDevicesAsync();
                                // Re-fetches the device list after a delete. If the fetch fails,
                                // it falls back to the old list minus the deleted Id, so the row
                                // still disappears.
                                var list = fresh.IsSuccess ? AccountService.BuildLoginKeyList(fresh.Data) : keys.Where(k => k.Id != key.Id).ToList();
                                RenderKeys(list);
                            }
                        }
                        finally
                        {
                            SetBusy(false);
                        }
                    };
                    row.Children.Add(deleteButton);
                    keysPanel.Children.Add(row);
                }
            }

            // The first render uses the service's cached list. Lists are fetched again only after
            // a create or a delete.
            RenderKeys(App.Engine.AccountService.GetLoginKeyList());

            ContentDialog? keysDialog = null;
            createButton.Click += async (_, _) =>
            {
                // Only one content dialog may be open at a time, so the list closes while the
                // create dialog is up and opens again afterwards.
                keysDialog?.Hide();
                var created = await ShowCreateLoginKeyDialogAsync();
                if (created)
                {
                    var refreshed = await App.Engine.AccountService.GetAccountDevicesAsync();
                    if (refreshed.IsSuccess)
                    {
                        RenderKeys(AccountService.BuildLoginKeyList(refreshed.Data));
                    }
                }
                if (keysDialog != null)
                {
                    await keysDialog.ShowAsync();
                    RefreshStatusCard();
                }
            };

            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(headerPanel);
            panel.Children.Add(createButton);
            panel.Children.Add(new ScrollViewer
            {
                Height = 320,
                Content = keysPanel,
                VerticalScrollMode = ScrollMode.Auto
            });

            var dialog = new ContentDialog
            {
                Title = LocalizationService.GetString("Acc_LoginKeysDialogTitle"),
                CloseButtonText = LocalizationService.GetString("Acc_LoginKeysDoneBtn"),
                Content = panel,
                XamlRoot = this.XamlRoot
            };
            keysDialog = dialog;
            await dialog.ShowAsync();
            // The status card is refreshed once the dialog closes, to pick up any change in the
            // key count.
            RefreshStatusCard();
        }

        private async Task<bool> ShowCreateLoginKeyDialogAsync()
        {
            var labelBox = new TextBox
            {
                PlaceholderText = LocalizationService.GetString("Acc_LoginKeyCreateLabelPlaceholder"),
                Width = 280
            };
            var passwordBox = new PasswordBox
            {
                PlaceholderText = LocalizationService.GetString("Acc_LoginKeyCreatePasswordPlaceholder"),
                Width = 280
            };
            var otpBox = new TextBox
            {
                PlaceholderText = LocalizationService.GetString("Acc_LoginKeyCreateOtpPlaceholder"),
                Width = 200,
                MaxLength = 6
            };
            var sendOtpButton = new Button { Content = LocalizationService.GetString("Acc_LoginKeyCreateSendOtpBtn") };
            var otpRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            otpRow.Children.Add(otpBox);
            otpRow.Children.Add(sendOtpButton);

            var twoFaBox = new PasswordBox
            {
                PlaceholderText = LocalizationService.GetString("Acc_LoginKeyCreateTwoFaPlaceholder"),
                Width = 280,
                MaxLength = 12
            };
            var forgotTwoFaButton = new HyperlinkButton
            {
                Content = new TextBlock
                {
                    Text = LocalizationService.GetString("Acc_ForgotTwoFa"),
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.DodgerBlue),
                    TextDecorations = Windows.UI.Text.TextDecorations.Underline
                },
                Padding = new Thickness(0)
            };
            var twoFaHintPanel = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Spacing = 6,
                Margin = new Thickness(0, -4, 0, 0)
            };
            twoFaHintPanel.Children.Add(twoFaBox);
            twoFaHintPanel.Children.Add(forgotTwoFaButton);

            var account = App.Engine.AccountService;
            // When switch accounts exist, the code and second-factor fields are left out entirely,
            // and an empty second-factor value is sent.
            var hasSwitchAccount = account.SwitchAccounts.Count > 0;
            var hasTwoFa = account.TwoFaEnabled;

            StackPanel? otpSectionPanel = null;
            if (!hasSwitchAccount)
            {
                otpSectionPanel = new StackPanel { Spacing = 8 };
                otpSectionPanel.Children.Add(new TextBlock { Text = LocalizationService.GetString("Acc_RowOtp") });
                otpSectionPanel.Children.Add(otpRow);
                if (hasTwoFa)
                {
                    twoFaHintPanel.Visibility = Visibility.Visible;
                    otpSectionPanel.Children.Add(twoFaHintPanel);
                }
            }

            var content = new StackPanel
            {
                Spacing = 10,
                Width = 320,
                Children =
                {
                    new TextBlock { Text = LocalizationService.GetString("Acc_LoginKeyCreateLabelPlaceholder") },
                    labelBox,
                    new TextBlock { Text = LocalizationService.GetString("Acc_LoginKeyCreatePasswordPlaceholder") },
                    passwordBox
                }
            };
            if (otpSectionPanel != null)
            {
                content.Children.Add(otpSectionPanel);
            }
            var dialog = new ContentDialog
            {
                Title = LocalizationService.GetString("Acc_CreateLoginKeyBtn"),
                PrimaryButtonText = LocalizationService.GetString("Common_Confirm"),
                CloseButtonText = LocalizationService.GetString("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                Content = content,
                XamlRoot = this.XamlRoot
            };

            var email = account.CurrentUser?.Email?.Trim() ?? string.Empty;
            // Purpose 4 is the login-key creation request. The service may choose a different
            // purpose depending on the form, and that choice also decides whether the
            // second-factor field is shown.
            var otpButtonState = new OtpButtonStateController(form =>
                account.GetPreferredOtpPurpose(form, purpose: 4));

            void UpdateTwoFaUi()
            {
                var preferred = account.GetPreferredOtpPurpose(new AuthRequestForm { Email = email }, purpose: 4);
                // The second-factor box shows only when the account has 2FA, there are no switch
                // accounts, and the preferred purpose is not 4 itself.
                var showTwoFa = !hasSwitchAccount && hasTwoFa && preferred != 4;
                twoFaHintPanel.Visibility = showTwoFa ? Visibility.Visible : Visibility.Collapsed;
            }

            void RefreshOtpButton()
            {
                // Guards the dialog.Loaded and PasswordChanged handlers against firing before both
                // objects exist.
                if (sendOtpButton == null || dialog == null)
                {
                    return;
                }
                UpdateTwoFaUi();
                otpButtonState.ApplyToButton(
                    sendOtpButton,
                    new AuthRequestForm { Email = email, Password = passwordBox.Password },
                    GetOtpCooldownSeconds);
            }

            dialog.Loaded += (_, _) => RefreshOtpButton();
            passwordBox.PasswordChanged += (_, _) => RefreshOtpButton();

            sendOtpButton.Click += async (_, _) =>
            {
                // A code cannot be sent without a current email, so the click does nothing.
                if (string.IsNullOrWhiteSpace(email))
                {
                    return;
                }
                var form = new AuthRequestForm { Email = email, Password = passwordBox.Password };
                var purpose = account.GetPreferredOtpPurpose(form, purpose: 4);
                var mode = (int)purpose;
                // The cooldown is keyed by the purpose actually chosen, so each purpose has its
                // own timer for the same email.
                var remaining = GetOtpCooldownSeconds(mode, email);
                if (remaining > 0)
                {
                    ShowStatus(InfoBarSeverity.Warning, LocalizationService.Format("Acc_CodeCooldownFmt", remaining));
                    return;
                }

                SetBusy(true);
                try
                {
                    var reply = await account.SendAccountOtpAsync(email, purpose);
                    var cooldown = account.GetOtpCooldownAfterSend(reply, purpose);
                    // A cooldown is recorded only when the service returns a positive wait after
                    // the send.
                    if (cooldown > TimeSpan.Zero)
                    {
                        SetOtpCooldown(mode, email, cooldown);
                    }
                    ShowStatus(reply.IsSuccess ? InfoBarSeverity.Success : InfoBarSeverity.Warning, reply.Message);
                }
                finally
                {
                    SetBusy(false);
                }
            };

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return false;
            }

            LoginKeyCreateData? created = null;
            SetBusy(true);
            try
            {
                var reply = await account.CreateLoginKeyAsync(
                    email,
                    passwordBox.Password,
                    otpBox.Text.Trim(),
                    labelBox.Text.Trim(),
                    !hasSwitchAccount ? twoFaBox.Password : string.Empty);
                ShowStatus(reply.IsSuccess ? InfoBarSeverity.Success : InfoBarSeverity.Warning, reply.Message);
                if (reply.IsSuccess)
                {
                    created = reply.Data;
                }
            }
            finally
            {
                SetBusy(false);
            }

            // A null result covers both a failed reply and a success reply with no data. In both
            // cases the caller is told nothing was created.
            if (created == null)
            {
                return false;
            }
            // The token is shown here and nowhere else. The key list only ever has its preview.
            await ShowCreatedLoginKeyOnceDialogAsync(created);
            return true;
        }

        private async Task ShowCreatedLoginKeyOnceDialogAsync(LoginKeyCreateData keyData)
        {
            var tokenBox = new TextBox
            {
                Text = keyData.Token,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 88
            };
            var content = new StackPanel { Spacing = 12 };
            content.Children.Add(new TextBlock
            {
                Text = LocalizationService.Format("Acc_LoginKeyCreatedOnceDesc", keyData.Record.Label),
                TextWrapping = TextWrapping.Wrap,
                Width = 360
            });
            content.Children.Add(new TextBlock
            {
                Text = keyData.Warning,
                Opacity = 0.8,
                TextWrapping = TextWrapping.Wrap,
                Width = 360
            });
            content.Children.Add(tokenBox);
            var copyButton = new Button { Content = LocalizationService.GetString("Acc_CopyLoginKeyBtn") };
            copyButton.Click += async (_, _) =>
            {
                CopyTextToClipboard(keyData.Token);
                ShowStatus(InfoBarSeverity.Success, LocalizationService.GetString("Acc_LoginKeyCopied"));
                await Task.CompletedTask;
            };
            content.Children.Add(copyButton);

            var dialog = new ContentDialog
            {
                Title = LocalizationService.GetString("Acc_LoginKeyCreatedOnceTitle"),
                CloseButtonText = LocalizationService.GetString("Common_Confirm"),
                Content = content,
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }

#endif

        private bool _registrationRequiresCode = true;
        private string _qrVisualState = "idle";
        private bool _loading = true;
        private int _wizardStep = -1;
        /// <summary>
        /// Maps "mode:email" keys to UTC expiry times. Email case is ignored, both here and in the
        /// key builder.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _otpCooldowns = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ticks once a second while any cooldown is pending, so the countdown labels stay current.
        /// </summary>
        private readonly DispatcherTimer _otpTimer = new DispatcherTimer();

        public AccountPage()
        {
            InitializeComponent();
            _otpTimer.Interval = TimeSpan.FromSeconds(1);
            _otpTimer.Tick += (_, _) => UpdateOtpCooldownVisuals();
            Loaded += AccountPage_Loaded;
            Unloaded += AccountPage_Unloaded;
            // The language event can fire from any thread, so UI work is posted to this page's
            // dispatcher.
            LocalizationService.LanguageChanged += () =>
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    ApplyLocalization();
                    RefreshViewState();
                });
            };
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is string tab && !string.IsNullOrWhiteSpace(tab))
            {
                // Unknown tab names fall back to the profile tab (index 0).
                _currentTabIndex = tab switch
                {
                    "Devices" => 1,
                    "History" => 2,
                    "RemoteHistory" => 3,
                    _ => 0
                };
            }
        }

        private void AccountPage_Loaded(object sender, RoutedEventArgs e)
        {
            var account = App.Engine.AccountService;
            var coordinator = App.Engine.Coordinator;
            // Each handler is removed before it is added, so repeated Loaded events never attach
            // the same handler twice.
            account.SessionChanged -= OnAccountSessionChanged;
            account.SessionChanged += OnAccountSessionChanged;
            account.SameAccountDevicesChanged -= OnSameAccountDevicesChanged;
            account.SameAccountDevicesChanged += OnSameAccountDevicesChanged;
            coordinator.HostSessionStarted -= OnHostSessionChanged;
            coordinator.HostSessionStarted += OnHostSessionChanged;
            coordinator.HostSessionEnded -= OnHostSessionEnded;
            coordinator.HostSessionEnded += OnHostSessionEnded;

            // _loading is raised while the initial state is applied, so change handlers can tell
            // these programmatic updates apart from user input.
            _loading = true;
            ApplyLocalization();
            RefreshViewState();
            ApplyTabSelection(_currentTabIndex, false);
            _loading = false;

            if (account.IsLoggedIn)
            {
                _ = RefreshAllAccountDataAsync();
                return;
            }
            _ = RefreshAuthAvailabilityAsync();
        }

        private void AccountPage_Unloaded(object sender, RoutedEventArgs e)
        {
            App.Engine.AccountService.SessionChanged -= OnAccountSessionChanged;
            App.Engine.AccountService.SameAccountDevicesChanged -= OnSameAccountDevicesChanged;
            App.Engine.Coordinator.HostSessionStarted -= OnHostSessionChanged;
            App.Engine.Coordinator.HostSessionEnded -= OnHostSessionEnded;
            _otpTimer.Stop();
            // QR polling and any OAuth flow are stopped on unload, so they do not outlive the
            // page.
            StopQrLoginSession(true);
            StopOAuthLoginFlow();
        }

        private void SlideHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is FrameworkElement host)
            {
                // The clip tracks the host size so sliding wizard panels are hidden outside its
                // bounds. Sizes are clamped at zero to keep the rect valid.
                host.Clip = new RectangleGeometry
                {
                    Rect = new Windows.Foundation.Rect(0, 0, Math.Max(0, e.NewSize.Width), Math.Max(0, e.NewSize.Height))
                };
            }
        }

        private void OnAccountSessionChanged()
        {
            DispatcherQueue.TryEnqueue(RefreshViewState);
        }

        private void OnSameAccountDevicesChanged(IReadOnlyList<AccountDeviceDto> devices)
        {
            DispatcherQueue.TryEnqueue(() => RenderDevicesList(devices));
        }

        /// <summary>
        /// Host session events can arrive off the UI thread, so the lockdown is re-applied through
        /// the dispatcher.
        /// </summary>
        private void OnHostSessionChanged(HostSessionActiveInfo info)
        {
            DispatcherQueue.TryEnqueue(ApplyHostSecurityLockdown);
        }

        private void OnHostSessionEnded(string reason)
        {
            DispatcherQueue.TryEnqueue(ApplyHostSecurityLockdown);
        }

        private int CurrentAuthMode => _selectedAuthMode;

        /// <summary>
        /// Mode 0 has 2 steps: identity, then password. Every other mode adds a code step in the
        /// middle, for 3 steps.
        /// </summary>
        private int TotalWizardSteps => CurrentAuthMode == 0 ? 2 : 3;

        private static string MakeOtpCooldownKey(int mode, string email)
        {
            return $"{mode}:{email.Trim().ToLowerInvariant()}";
        }

        private int GetOtpCooldownSeconds(int mode, string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return 0;
            }

            var key = MakeOtpCooldownKey(mode, email);
            if (!_otpCooldowns.TryGetValue(key, out var until))
            {
                return 0;
            }

            // Rounds up so a partial second still counts: 0.2 s left shows as 1. Expired entries
            // are removed as they are read.
            var remaining = (int)Math.Ceiling((until - DateTimeOffset.UtcNow).TotalSeconds);
            if (remaining <= 0)
            {
                _otpCooldowns.Remove(key);
                return 0;
            }
            return remaining;
        }

        private void SetOtpCooldown(int mode, string email, TimeSpan duration)
        {
            // Blank emails and non-positive durations are ignored, so no zero-length entries are
            // created.
            if (string.IsNullOrWhiteSpace(email) || duration.TotalSeconds <= 0)
            {
                return;
            }

            _otpCooldowns[MakeOtpCooldownKey(mode, email)] = DateTimeOffset.UtcNow.Add(duration);
            if (!_otpTimer.IsEnabled)
            {
                _otpTimer.Start();
            }
            UpdateOtpCooldownVisuals();
        }

        private StackPanel GetWizardPanelForStep(int mode, int step)
        {
            // A negative step means the mode selection screen, which comes before any wizard step.
            if (step < 0)
            {
                return StepPanelModeSelect;
            }

            if (mode == 0)
            {
                return step == 0 ? StepPanelIdentity : StepPanelPassword;
            }

            // For the 3-step modes, any step past 1 lands on the password panel.
            return step switch
            {
                0 => StepPanelIdentity,
                1 => StepPanelOtp,
                _ => StepPanelPassword
            };
        }

        private TranslateTransform GetWizardTransformForPanel(StackPanel panel)
        {
            if (panel == StepPanelIdentity)
            {
                return StepIdentityTransform;
            }
            if (panel == StepPanelOtp)
            {
                return StepOtpTransform;
            }
            // Any panel that is not identity or code falls through to the password transform.
            return StepPasswordTransform;
        }

        private void SnapWizardStepPanels(int mode, int step)
        {
            // With a negative step no panel matches, so all three wizard panels collapse.
            var activePanel = step >= 0 ? GetWizardPanelForStep(mode, step) : null;
            foreach (var panel in new[] { StepPanelIdentity, StepPanelOtp, StepPanelPassword })
            {
                var isActive = panel == activePanel;
                panel.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
                // Opacity, hit testing and offset are reset to resting values, which cancels any
                // state a cut-off slide animation left behind.
                panel.Opacity = 1;
                panel.IsHitTestVisible = true;
                GetWizardTransformForPanel(panel).X = 0;
            }
        }

        private void ApplyLocalization()
        {
            AccountTitleText.Text = LocalizationService.GetString("Acc_PageTitle");
            ModeLoginTitleText.Text = LocalizationService.GetString("Acc_ModeLogin");
            ModeLoginDescText.Text = LocalizationService.GetString("Acc_ModeLoginDesc");
            ModeQrLoginTitleText.Text = LocalizationService.GetString("Acc_ModeQrLogin");
            ModeQrLoginDescText.Text = LocalizationService.GetString("Acc_ModeQrLoginDesc");
            ModeLoginKeyTitleText.Text = LocalizationService.GetString("Acc_ModeLoginKey");
            ModeLoginKeyDescText.Text = LocalizationService.GetString("Acc_ModeLoginKeyDesc");
            ModeRegisterTitleText.Text = LocalizationService.GetString("Acc_ModeRegister");
            ModeRegisterDescText.Text = LocalizationService.GetString("Acc_ModeRegisterDesc");
            ModeResetTitleText.Text = LocalizationService.GetString("Acc_ModeReset");
            ModeResetDescText.Text = LocalizationService.GetString("Acc_ModeResetDesc");
            OAuthSectionTitleText.Text = LocalizationService.GetString("Acc_OAuthSectionTitle");
            OAuthGoogleBtnText.Text = LocalizationService.GetString("Acc_OAuthGoogleBtn");
            OAuthQqBtnText.Text = LocalizationService.GetString("Acc_OAuthQqBtn");
            OAuthWechatBtnText.Text = LocalizationService.GetString("Acc_OAuthWechatBtn");
            BtnQrBackText.Text = LocalizationService.GetString("Acc_WizardBackBtn");

            BtnQrRefresh.Content = LocalizationService.GetString("Acc_QrRefreshBtn");
            BtnQrOverlayRefresh.Content = LocalizationService.GetString("Acc_QrRefreshBtn");
            RefreshQrLocalization();

            RowAuthEmail.Title = LocalizationService.GetString("Acc_RowEmail");
            AuthEmailBox.PlaceholderText = LocalizationService.GetString("Acc_EmailPlaceholder");
            RowAuthUsername.Title = LocalizationService.GetString("Acc_RowUsername");
            AuthUsernameBox.PlaceholderText = LocalizationService.GetString("Acc_UsernamePlaceholder");
            BtnRandomAuthUsername.Content = LocalizationService.GetString("Acc_RandomNameBtn");
            RowOtpEmailSummary.Title = LocalizationService.GetString("Acc_WizardCurrentEmail");
            RowPwdEmailSummary.Title = LocalizationService.GetString("Acc_WizardCurrentEmail");
            BtnChangeWizardEmail.Content = LocalizationService.GetString("Acc_WizardChangeBtn");
            RowAuthPassword.Title = LocalizationService.GetString("Acc_RowPassword");
            AuthPasswordBox.PlaceholderText = LocalizationService.GetString("Acc_PasswordPlaceholder");
            RowAuthConfirmPassword.Title = LocalizationService.GetString("Acc_RowConfirmPassword");
            AuthConfirmPasswordBox.PlaceholderText = LocalizationService.GetString("Acc_ConfirmPasswordPlaceholder");
            RowAuthOtp.Title = LocalizationService.GetString("Acc_RowOtp");
            AuthOtpBox.PlaceholderText = LocalizationService.GetString("Acc_OtpPlaceholder");
            BtnWizardBackText.Text = LocalizationService.GetString("Acc_WizardBackBtn");
            BtnHaveOtpSkip.Content = LocalizationService.GetString("Acc_WizardHaveOtpBtn");

            NavTabProfile.Content = LocalizationService.GetString("Acc_TabProfile");
            NavTabDevices.Content = LocalizationService.GetString("Acc_TabDevices");
            NavTabHistory.Content = LocalizationService.GetString("Acc_TabHistory");
            NavTabRemoteHistory.Content = LocalizationService.GetString("Acc_TabRemoteHistory");

            RowProfileAvatar.Title = LocalizationService.GetString("Acc_RowAvatar");
            BtnChangeAvatar.Content = LocalizationService.GetString("Acc_ChangeAvatarBtn");
            RowProfileUsername.Title = LocalizationService.GetString("Acc_RowUsername");
            BtnRandomProfileUsername.Content = LocalizationService.GetString("Acc_RandomNameBtn");
            BtnSaveUsername.Content = LocalizationService.GetString("Acc_SaveBtn");
            RowProfileEmail.Title = LocalizationService.GetString("Acc_RowEmail");
            BtnChangeEmail.Content = LocalizationService.GetString("Acc_ChangeEmailBtn");
            RowProfileRecoveryEmail.Title = LocalizationService.GetString("Acc_RowRecoveryEmail");
            RowProfileRecoveryEmail.Description = LocalizationService.GetString("Acc_RowRecoveryEmailDesc");
            BtnRemoveRecoveryEmail.Content = LocalizationService.GetString("Acc_RemoveRecoveryEmailBtn");
            RowSetPassword.Title = LocalizationService.GetString("Acc_RowSetPassword");
            BtnSetPassword.Content = LocalizationService.GetString("Acc_SetPasswordBtn");
            RowAccountLock.Title = LocalizationService.GetString("Acc_RowAccountLock");
            BtnRefreshStatus.Content = LocalizationService.GetString("Gamepad_RefreshBtn");
            RowAccountTwoFa.Title = LocalizationService.GetString("Acc_RowTwoFa");
            RowAccountTwoFa.Description = LocalizationService.GetString("Acc_RowTwoFaDesc");
            RowAccountLoginKeys.Title = LocalizationService.GetString("Acc_RowLoginKeys");
            RowAccountLoginKeys.Description = LocalizationService.GetString("Acc_RowLoginKeysDesc");
            BtnManageLoginKeys.Content = LocalizationService.GetString("Acc_ManageLoginKeysBtn");
            RowAccountBlacklist.Title = LocalizationService.GetString("Acc_RowBlacklist");
            BtnManageBlacklist.Content = LocalizationService.GetString("Acc_ManageBlacklistBtn");
            RowAccountSession.Title = LocalizationService.GetString("Acc_RowSessionActions");
            BtnLogout.Content = LocalizationService.GetString("Acc_LogoutBtn");
            BtnDeleteAccount.Content = LocalizationService.GetString("Acc_DeleteAccountBtn");

            RowDevicesHeader.Title = LocalizationService.GetString("Acc_TabDevices");
            BtnRefreshDevices.Content = LocalizationService.GetString("Gamepad_RefreshBtn");
            RowHistoryHeader.Title = LocalizationService.GetString("Acc_TabHistory");
            BtnRefreshHistory.Content = LocalizationService.GetString("Gamepad_RefreshBtn");
            RowRemoteHistoryHeader.Title = LocalizationService.GetString("Acc_TabRemoteHistory");
            BtnRefreshRemoteHistory.Content = LocalizationService.GetString("Gamepad_RefreshBtn");

            // The remote history is rebuilt from cache, since its rows hold localized text that
            // was baked in when the list was built.
            if (_cachedRemoteHistory != null)
            {
                RenderRemoteHistoryList(_cachedRemoteHistory);
            }

            UpdateWizardUiState(true);
            ApplyAuthAvailabilityUi();
            ApplyOAuthBindingsUi();
        }
    }
}
