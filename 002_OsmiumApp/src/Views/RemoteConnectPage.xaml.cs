/*
 * A WinUI page for remote assist. It shows this device's ID, access code and verification mode,
 * takes a partner's ID and code to start a connection, and lists recent sessions. Coordinator
 * events are attached once in the constructor and marshalled onto the page's dispatcher. While a
 * connect flow runs, stage and stream events reach its progress dialog through two sink delegates
 * that StartConnectAsync installs and clears. Service events are attached in Loaded and detached
 * in Unloaded. `_isInitializing` stops the switch and combo handlers from writing settings while
 * the page itself sets those controls.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Network;

namespace Osmium.App.Views;

public sealed partial class RemoteConnectPage : Page
{
    /// <summary>
    /// Set just before the coordinator connect call and cleared in StartConnectAsync's finally
    /// block, so only one connect flow can run and the ready button state stays disabled meanwhile.
    /// </summary>
    private bool _isConnecting;
    /// <summary>
    /// Incremented on each copy click, so only the delayed reset belonging to the latest click
    /// restores the button label.
    /// </summary>
    private int _copyFeedbackVersion;

    /// <summary>
    /// 连接对话框的阶段文本 / 出流回调：仅在 StartConnectAsync 期间有效，流程结束时清空。
    /// Coordinator 事件经 DispatcherQueue 回到 UI 线程后路由至此。
    /// </summary>
    private Action<string>? _activeStageSink;
    /// <summary>
    /// Besides ClientStreamStarted, ClientStatsUpdated also invokes this sink, so the first stats
    /// report closes the progress dialog too.
    /// </summary>
    private Action? _activeStreamStartedSink;
    /// <summary>
    /// Polls the cooldown every 200 ms so the seconds shown on the button count down;
    /// UpdateConnectButtonState starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _cooldownTimer;
    /// <summary>
    /// Starts true so that nothing the page sets before Loaded finishes is treated as a user change
    /// to the switch or combo.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// The access code is masked by default until the user toggles visibility.
    /// </summary>
    private bool _hideAccessCode = true;

    public RemoteConnectPage()
    {
        this.InitializeComponent();

        _cooldownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        // Each tick re-reads RemainingConnectCooldownMs, and UpdateConnectButtonState stops the
        // timer once the cooldown reaches zero or connecting is blocked.
        _cooldownTimer.Tick += (_, _) => UpdateConnectButtonState();

        Loaded += RemoteConnectPage_Loaded;
        Unloaded += RemoteConnectPage_Unloaded;
        // Relabelling is queued onto this page's dispatcher rather than run inside the event
        // raise.
        Services.LocalizationService.LanguageChanged += () =>
            DispatcherQueue.TryEnqueue(ApplyLocalization);

        var coordinator = App.Engine.Coordinator;

        coordinator.ClientStageUpdated += (stage) =>
        {
            // A stage that arrives while no connect flow has installed a sink is dropped.
            DispatcherQueue.TryEnqueue(() => _activeStageSink?.Invoke(stage));
        };

        coordinator.ClientStreamStarted += () =>
        {
            DispatcherQueue.TryEnqueue(() => _activeStreamStartedSink?.Invoke());
        };

        coordinator.ClientStatsUpdated += (stats) =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Stats mean video is flowing, so this closes the progress dialog if it is still
                // open; the sink's own flags turn repeated calls into no-ops.
                _activeStreamStartedSink?.Invoke();
                ClientLiveStatsCard.Visibility = Visibility.Visible;
                // Renders e.g. "1920×1080 @ 59.9 FPS - 12.34 Mbps - <decoder> - 3.21 ms - RTT 18
                // ms".
                ClientLiveStatsText.Text =
                    $"{stats.VideoWidth}×{stats.VideoHeight} @ {stats.Fps:F1} FPS - " +
                    $"{stats.BitrateMbps:F2} Mbps - {stats.DecoderName} - " +
                    $"{stats.DecodeLatencyMs:F2} ms - RTT {stats.RttMs} ms";
            });
        };

        coordinator.ClientSessionEnded += (_) =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Hides the stats card and recomputes the button, since the cooldown and hosting
                // state may have changed.
                ClientLiveStatsCard.Visibility = Visibility.Collapsed;
                UpdateConnectButtonState();
            });
        };

        coordinator.HostSessionStarted += (_) =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Hosting start and end change whether the credential controls are frozen and the
                // code is masked, so both handlers refresh credentials and the button.
                RefreshLocalDeviceCredentials();
                UpdateConnectButtonState();
            });
        };

        coordinator.HostSessionEnded += (_) =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                RefreshLocalDeviceCredentials();
                UpdateConnectButtonState();
            });
        };

        coordinator.RemoteSessionStateChanged += () =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                RefreshLocalDeviceCredentials();
                UpdateConnectButtonState();
            });
        };
    }

    /// <summary>
    /// Marshalled to the dispatcher before touching any control.
    /// </summary>
    private void OnConnectCooldownChanged(int remainingMs)
    {
        DispatcherQueue.TryEnqueue(UpdateConnectButtonState);
    }

    /// <summary>
    /// 当前是否可发起远控：已登录账号，或服务端允许访客发起控制。
    /// </summary>
    private bool CanInitiateRemote =>
        App.Engine.AccountService.IsLoggedIn ||
        App.Engine.Signaling.GuestControllerEnabled;

    /// <summary>
    /// Shared by account session changes and signaling policy changes, because both can flip
    /// CanInitiateRemote and change which recent sessions are filtered out.
    /// </summary>
    private void OnAccountSessionChanged()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateConnectButtonState();
            RefreshRecentSessions();
        });
    }

    /// <summary>
    /// The list argument is ignored; RefreshRecentSessions re-reads
    /// AccountService.SameAccountDevices itself.
    /// </summary>
    private void OnSameAccountDevicesChanged(System.Collections.Generic.IReadOnlyList<AccountDeviceDto> _)
    {
        DispatcherQueue.TryEnqueue(RefreshRecentSessions);
    }

    /// <summary>
    /// Picks one of three button states. Blocked (not allowed, or hosting) gives a disabled plain
    /// label. Cooldown gives a disabled countdown label with the timer running. Ready is enabled
    /// unless a flow is in progress. The input boxes and recent grid follow the same
    /// allowed-and-not-hosting rule.
    /// </summary>
    private void UpdateConnectButtonState()
    {
        var canConnect = CanInitiateRemote;
        var hosting = App.Engine.Coordinator.IsHostStreaming;
        var canStart = canConnect && !hosting;
        TargetDeviceIdBox.IsEnabled = canStart;
        TargetAccessCodeBox.IsEnabled = canStart;
        RecentSessionsGrid.IsEnabled = canStart;
        // Clearing history is blocked only by hosting, not by login state.
        ClearHistoryBtn.IsEnabled = !hosting;
        PartnerLoginHintPanel.Visibility = canConnect ? Visibility.Collapsed : Visibility.Visible;

        if (!canConnect || hosting)
        {
            if (_cooldownTimer.IsEnabled) _cooldownTimer.Stop();
            ConnectButton.Content = LocalizationService.GetString("Assist_ConnectBtn");
            ConnectButton.IsEnabled = false;
            return;
        }

        var remaining = App.Engine.Coordinator.RemainingConnectCooldownMs;
        if (remaining > 0)
        {
            // Rounds up to whole seconds, e.g. 2300 ms gives 3 and 50 ms gives 1, so the label
            // never shows 0 while the cooldown is still active.
            var sec = Math.Max(1, (int)Math.Ceiling(remaining / 1000.0));
            ConnectButton.IsEnabled = false;
            ConnectButton.Content = LocalizationService.Format("Assist_ConnectCooldownFmt", sec);
            if (!_cooldownTimer.IsEnabled) _cooldownTimer.Start();
            return;
        }

        if (_cooldownTimer.IsEnabled) _cooldownTimer.Stop();
        ConnectButton.Content = LocalizationService.GetString("Assist_ConnectBtn");
        // Even after the cooldown ends, the button stays disabled while `_isConnecting` is true.
        ConnectButton.IsEnabled = !_isConnecting;
    }

    /// <summary>
    /// Serves both TemporaryAccessCodeChanged and DeviceIdChanged; the string is ignored. It is
    /// skipped during Loaded's initial pass, which refreshes the credentials itself.
    /// </summary>
    private void OnTemporaryAccessCodeChanged(string _)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!_isInitializing)
            {
                RefreshLocalDeviceCredentials();
            }
        });
    }

    private void RemoteConnectPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Each handler is removed before it is added, so a page loaded more than once never holds
        // duplicate subscriptions; removing a handler that is not attached does nothing.
        App.Engine.Coordinator.ConnectCooldownChanged -= OnConnectCooldownChanged;
        App.Engine.Coordinator.ConnectCooldownChanged += OnConnectCooldownChanged;

        App.Engine.SettingsService.TemporaryAccessCodeChanged -= OnTemporaryAccessCodeChanged;
        App.Engine.SettingsService.TemporaryAccessCodeChanged += OnTemporaryAccessCodeChanged;
        App.Engine.SettingsService.DeviceIdChanged -= OnTemporaryAccessCodeChanged;
        App.Engine.SettingsService.DeviceIdChanged += OnTemporaryAccessCodeChanged;

        App.Engine.AccountService.SessionChanged -= OnAccountSessionChanged;
        App.Engine.AccountService.SameAccountDevicesChanged -= OnSameAccountDevicesChanged;
        App.Engine.Signaling.ServicePolicyChanged -= OnAccountSessionChanged;
        App.Engine.AccountService.SessionChanged += OnAccountSessionChanged;
        App.Engine.AccountService.SameAccountDevicesChanged += OnSameAccountDevicesChanged;
        App.Engine.Signaling.ServicePolicyChanged += OnAccountSessionChanged;

        // The flag covers the first population of the switch and combo; it is cleared before the
        // button update, which touches neither.
        _isInitializing = true;
        ApplyLocalization();
        RefreshLocalDeviceCredentials();
        RefreshRecentSessions();
        _isInitializing = false;
        UpdateConnectButtonState();
    }

    /// <summary>
    /// Detaches exactly the handlers Loaded attached and stops the timer; the constructor's
    /// coordinator and language handlers are not touched here.
    /// </summary>
    private void RemoteConnectPage_Unloaded(object sender, RoutedEventArgs e)
    {
        App.Engine.Coordinator.ConnectCooldownChanged -= OnConnectCooldownChanged;
        App.Engine.SettingsService.TemporaryAccessCodeChanged -= OnTemporaryAccessCodeChanged;
        App.Engine.SettingsService.DeviceIdChanged -= OnTemporaryAccessCodeChanged;
        App.Engine.AccountService.SessionChanged -= OnAccountSessionChanged;
        App.Engine.AccountService.SameAccountDevicesChanged -= OnSameAccountDevicesChanged;
        App.Engine.Signaling.ServicePolicyChanged -= OnAccountSessionChanged;
        _cooldownTimer.Stop();
    }

    /// <summary>
    /// Saves and restores the flag instead of clearing it, so a call from Loaded keeps the guard
    /// on. Rebuilding the combo and refreshing its selection then cannot be mistaken for a user
    /// choice.
    /// </summary>
    private void ApplyLocalization()
    {
        var wasInit = _isInitializing;
        _isInitializing = true;

        AssistPageTitle.Text = LocalizationService.GetString("Assist_PageTitle");
        ThisDeviceHeader.Text = LocalizationService.GetString("Assist_ThisDevice");
        AllowAssistLabel.Text = LocalizationService.GetString("Assist_AllowRemote");
        MyDeviceIdLabel.Text = LocalizationService.GetString("Assist_MyDeviceId");
        VerifyMethodLabel.Text = LocalizationService.GetString("Assist_VerifyMethod");
        AccessCodePrefixText.Text = LocalizationService.GetString("Assist_CodePrefix");
        CopyShareButton.Content = LocalizationService.GetString("Assist_CopyShare");

        // Item order must match the mode indexes 0/1/2 that RefreshLocalDeviceCredentials selects
        // and VerifyMethodCombo_SelectionChanged switches on.
        LocalizationService.SetComboItems(VerifyMethodCombo,
            ("Assist_OptTemp", "0"),
            ("Assist_OptTempConfirm", "1"),
            ("Assist_OptFixed", "2"));

        PartnerHeader.Text = LocalizationService.GetString("Assist_PartnerHeader");
        PartnerLoginHintText.Text = LocalizationService.GetString("Assist_LoginRequiredHint");
        PartnerGoLoginBtn.Content = LocalizationService.GetString("Assist_GoLoginBtn");
        PartnerIdLabel.Text = LocalizationService.GetString("Assist_PartnerId");
        PartnerCodeLabel.Text = LocalizationService.GetString("Assist_PartnerCode");
        TargetDeviceIdBox.PlaceholderText = LocalizationService.GetString("Assist_PartnerIdPlaceholder");
        TargetAccessCodeBox.PlaceholderText = LocalizationService.GetString("Assist_PartnerCodePlaceholder");
        UpdateConnectButtonState();

        RecentTitleText.Text = LocalizationService.GetString("Assist_RecentTitle");
        ClearHistoryText.Text = LocalizationService.GetString("Assist_ClearHistory");
        NoRecentText.Text = LocalizationService.GetString("Assist_NoRecent");
        StopSessionBtn.Content = LocalizationService.GetString("Assist_EndSession");

        // Re-applies the selected mode and code display after the combo items were rebuilt.
        RefreshLocalDeviceCredentials();
        _isInitializing = wasInit;
    }

    /// <summary>
    /// Rebuilds this device's panel from settings, identity and session state. The guard is
    /// restored in finally, so an exception cannot leave the switch and combo handlers permanently
    /// suppressed.
    /// </summary>
    private void RefreshLocalDeviceCredentials()
    {
        var wasInit = _isInitializing;
        _isInitializing = true;
        try
        {
            var settings = App.Engine.SettingsService.Settings;
            var id = App.Engine.SettingsService.Identity;
            var hosting = App.Engine.Coordinator.IsHostStreaming;
            var client = App.Engine.Coordinator.IsClientSessionActive;

            // 会话进行中只读展示当前值；空闲时可切换，作用于下次会话。
            AllowRemoteSwitch.IsOn = App.Engine.Coordinator.EffectiveAllowRemoteControl;
            // The switch only reflects the effective value during a host or client session and can
            // be changed only when both are idle.
            AllowRemoteSwitch.IsEnabled = !hosting && !client;

            MyDeviceIdText.Text = id.FormattedDeviceId;

            // Mode 2 needs the fixed code enabled and non-blank. Otherwise RequireApprovalDialog
            // true or null gives 1, and only an explicit false gives 0. For example,
            // UseFixedAccessCode true with a blank fixed code falls back to 1 or 0.
            var mode = id.UseFixedAccessCode && !string.IsNullOrWhiteSpace(id.FixedAccessCode) ? 2
                : (settings.RequireApprovalDialog != false ? 1 : 0);
            // Protects against an empty or short item list, where setting this index would be out
            // of range.
            if (VerifyMethodCombo.Items.Count > mode)
            {
                VerifyMethodCombo.SelectedIndex = mode;
            }
            // 宿主会话期间冻结验证方式与临时码，保证对外码稳定至会话结束
            VerifyMethodCombo.IsEnabled = !hosting;

            // The code shown follows the same fixed-versus-temporary choice as the mode.
            var displayCode = mode == 2 && !string.IsNullOrWhiteSpace(id.FixedAccessCode)
                ? id.FixedAccessCode
                : id.TemporaryAccessCode;

            // Hosting always masks the code, whatever the user's toggle says.
            bool shouldHideCode = hosting || _hideAccessCode;
            MyAccessCodeText.Text = shouldHideCode ? "••••••" : displayCode;
            MyAccessCodeText.IsTextSelectionEnabled = !shouldHideCode;

            // Uses the same two glyphs as ToggleCodeVisibility_Click for the masked and shown
            // states.
            CodeVisibilityIcon.Glyph = shouldHideCode ? "\uE5F6" : "\uE5F3";
            ToggleCodeVisibilityBtn.IsEnabled = !hosting;
            RefreshAccessCodeBtn.IsEnabled = !hosting;
            CopyShareButton.IsEnabled = !hosting;
        }
        finally
        {
            _isInitializing = wasInit;
        }
    }

    /// <summary>
    /// Lists remembered sessions after dropping records whose ID normalizes to empty, this device's
    /// own ID, and, when logged in, any same-account device ID. All comparisons are ordinal on
    /// normalized IDs.
    /// </summary>
    private void RefreshRecentSessions()
    {
        var account = App.Engine.AccountService;
        var localId = DeviceIdentity.NormalizeDeviceId(App.Engine.SettingsService.Identity.DeviceId);

        // 登录态：同账号设备一览已单独列出，这里只保留登录前从本机记住的连接
        System.Collections.Generic.HashSet<string>? sameAccountIds = null;
        if (account.IsLoggedIn)
        {
            // Blank device IDs are skipped before normalizing, so they never enter the exclusion
            // set.
            sameAccountIds = new System.Collections.Generic.HashSet<string>(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(account.SameAccountDevices, d => !string.IsNullOrWhiteSpace(d.DeviceId)),
                    d => DeviceIdentity.NormalizeDeviceId(d.DeviceId)),
                StringComparer.Ordinal);
        }

        var recent = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Where(
                App.Engine.SettingsService.Settings.RecentSessions,
                r =>
                {
                    var norm = DeviceIdentity.NormalizeDeviceId(r.DeviceId);
                    // Example: a record whose ID normalizes to the local ID is hidden, so the
                    // device never offers to connect to itself.
                    if (string.IsNullOrEmpty(norm)) return false;
                    if (!string.IsNullOrEmpty(localId) && string.Equals(norm, localId, StringComparison.Ordinal)) return false;
                    return sameAccountIds == null || !sameAccountIds.Contains(norm);
                }));

        // A fresh list is assigned each time, so the grid rebinds without needing change
        // notification.
        RecentSessionsGrid.ItemsSource = recent;
        bool hasRecentSessions = recent.Count > 0;
        RecentSessionsGrid.Visibility = hasRecentSessions ? Visibility.Visible : Visibility.Collapsed;
        ClearHistoryBtn.Visibility = hasRecentSessions ? Visibility.Visible : Visibility.Collapsed;
        NoRecentText.Visibility = hasRecentSessions ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Clicking a record fills only the ID and moves focus to the code box; the code is never
    /// prefilled.
    /// </summary>
    private void RecentSessionsGrid_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (!CanInitiateRemote || App.Engine.Coordinator.IsHostStreaming) return;

        if (e.ClickedItem is RecentSessionRecord record)
        {
            TargetDeviceIdBox.Text = record.FormattedId;
            TargetAccessCodeBox.Focus(FocusState.Programmatic);
        }
    }

    // 菜单项文案在 Opening 时本地化。
    private void RecentSessionMenu_Opening(object sender, object e)
    {
        // Expects the remark item to be the flyout's first entry.
        if (sender is MenuFlyout flyout && flyout.Items[0] is MenuFlyoutItem item)
        {
            item.Text = LocalizationService.GetString("Assist_RecentRemark");
        }
    }

    /// <summary>
    /// 设/改备注：ContentDialog 内置输入框；取消则保持现状，备注仅作本机标签。
    /// </summary>
    private async void EditRecentRemark_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag must carry the record; anything else is ignored.
        if (sender is not MenuFlyoutItem item || item.Tag is not RecentSessionRecord record) return;

        // The placeholder shows the alias, or the formatted ID when there is no alias; input is
        // capped at 24 characters.
        var box = new TextBox
        {
            PlaceholderText = string.IsNullOrWhiteSpace(record.Alias) ? record.FormattedId : record.Alias,
            Text = record.Remark ?? string.Empty,
            MaxLength = 24
        };

        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            RequestedTheme = this.ActualTheme,
            Title = LocalizationService.GetString("Assist_RecentRemark"),
            Content = box,
            PrimaryButtonText = LocalizationService.GetString("Acc_SaveBtn"),
            CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        // Cancel, Escape or any other close leaves the remark unchanged.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var input = box.Text.Trim();
        // A trimmed empty input is passed as null, which clears the remark; the record is looked
        // up by DeviceId.
        App.Engine.SettingsService.SetRecentSessionRemark(record.DeviceId, input.Length > 0 ? input : null);
        RefreshRecentSessions();
    }

    private void RemoveRecentItem_Click(object sender, RoutedEventArgs e)
    {
        // Blocked while hosting, in line with the disabled recent grid.
        if (App.Engine.Coordinator.IsHostStreaming) return;

        // Button.Tag 绑定为记录的 DeviceId，此处必须按 DeviceId 删除——
        // 改备注会变更 DisplayName，按显示名回查会匹配失败。
        if (sender is Button button && button.Tag is string deviceId)
        {
            App.Engine.SettingsService.RemoveRecentSession(deviceId);
            RefreshRecentSessions();
        }
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (App.Engine.Coordinator.IsHostStreaming) return;

        App.Engine.SettingsService.ClearRecentSessions();
        RefreshRecentSessions();
    }

    /// <summary>
    /// Enter applies the same gates as the button, so a disabled button cannot be bypassed from the
    /// keyboard; StartConnectAsync checks them again.
    /// </summary>
    private void ConnectInput_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter && CanInitiateRemote && !App.Engine.Coordinator.IsHostStreaming && App.Engine.Coordinator.RemainingConnectCooldownMs <= 0)
        {
            // The task is discarded; StartConnectAsync catches its own exceptions and shows them.
            _ = StartConnectAsync();
        }
    }

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        _ = StartConnectAsync();
    }

    /// <summary>
    /// 远控连接编排（本页私有逻辑，线程：UI）。
    /// 竞态防护：`_isConnecting`（同一时刻仅一个连接流程）+ Coordinator 连接冷却；
    /// 点击后立即禁用连接按钮，流程结束后由 UpdateConnectButtonState 恢复。
    /// 连接进行中显示阶段对话框；关闭对话框即取消连接，出视频流时自动关闭。
    /// </summary>
    private async System.Threading.Tasks.Task StartConnectAsync()
    {
        // A repeated click, hosting or an active cooldown only resyncs the button.
        if (_isConnecting || App.Engine.Coordinator.IsHostStreaming || App.Engine.Coordinator.RemainingConnectCooldownMs > 0)
        {
            UpdateConnectButtonState();
            return;
        }

        // A locked account is refused even when guests may control.
        if (!CanInitiateRemote || App.Engine.AccountService.IsLocked)
        {
            // 未登录或账号锁定时禁止远控入口，引导至账号页
            if (XamlRoot != null)
            {
                var lockedDialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    RequestedTheme = ActualTheme,
                    Title = LocalizationService.GetString("Assist_ErrorTitle"),
#pragma warning disable MVVM
                    Content = new TextBlock
                    {
                        Text = LocalizationService.GetString("Conn_AccountRequired"),
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 420
                    },
#pragma warning restore MVVM
                    PrimaryButtonText = LocalizationService.GetString("Nav_Account"),
                    CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                    DefaultButton = ContentDialogButton.Primary
                };

                if (await lockedDialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    App.MainWindowInstance?.NavigateToAccount();
                }
            }
            return;
        }

        // Set before the first await, so a second click or Enter during the flow is rejected by
        // the check above.
        _isConnecting = true;
        ConnectButton.IsEnabled = false;

        // 连接对话框：实时阶段 + 进度环；用户关闭对话框时经 cts 取消连接
        using var cts = new System.Threading.CancellationTokenSource();

        try
        {
            // The normalized ID is used only for the dialog label; the coordinator receives the
            // raw box text.
            var normalizedTargetId = DeviceIdentity.FormatDeviceId(
                DeviceIdentity.NormalizeDeviceId(TargetDeviceIdBox.Text));

            // The token is cancelled only from the dialog's Closing handler.
            var connectTask = App.Engine.Coordinator.ConnectToRemoteAsync(
                TargetDeviceIdBox.Text,
                TargetAccessCodeBox.Password,
                cts.Token);

            // If the task has already finished, no progress dialog is shown; the result is
            // reported directly.
            if (connectTask.IsCompleted)
            {
                var (ok, failMsg) = await connectTask;
                // Refreshed after every attempt, so any recent-session change made during it
                // appears.
                RefreshRecentSessions();

                if (!ok)
                {
                    await ShowErrorDialogAsync(failMsg);
                }
                return;
            }

            var targetLabel = new TextBlock
            {
                Text = LocalizationService.Format("Assist_TargetLabel",
                    string.IsNullOrEmpty(normalizedTargetId) ? TargetDeviceIdBox.Text.Trim() : normalizedTargetId),
                FontSize = 12,
                Opacity = 0.72,
                TextWrapping = TextWrapping.Wrap
            };

            var progressRing = new ProgressRing
            {
                IsActive = true,
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center
            };

            // 阶段文本：出错时就地切换为可完整选择复制的多行文本。
            var stageText = new TextBlock
            {
                Text = LocalizationService.GetString("Assist_Connecting"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var stageViewer = new ScrollViewer
            {
                MaxHeight = 260,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalAlignment = VerticalAlignment.Center,
                Content = stageText
            };

            var progressGrid = new Grid { ColumnSpacing = 12 };
            progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(progressRing, 0);
            Grid.SetColumn(stageViewer, 1);
            progressGrid.Children.Add(progressRing);
            progressGrid.Children.Add(stageViewer);

            var content = new StackPanel
            {
                Spacing = 12,
                MinWidth = 320,
                MaxWidth = 420
            };
            content.Children.Add(targetLabel);
            content.Children.Add(progressGrid);

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = LocalizationService.GetString("Assist_ConnectingTitle"),
                Content = content,
                CloseButtonText = LocalizationService.GetString("Assist_CancelBtn"),
                DefaultButton = ContentDialogButton.Close
            };

            // These three flags decide how a dialog close is read: stream started, turned into an
            // error view, or cancelled by the user.
            bool userCanceled = false;
            bool closedForStream = false;
            bool switchedToError = false;

            // Stages arriving after the dialog became an error view or closed for the stream are
            // ignored.
            _activeStageSink = stage =>
            {
                if (!switchedToError && !closedForStream)
                {
                    stageText.Text = stage;
                }
            };

            // The flag is set before Hide, so the Closing handler does not read this close as a
            // user cancel.
            _activeStreamStartedSink = () =>
            {
                if (!closedForStream && !switchedToError)
                {
                    closedForStream = true;
                    dialog.Hide();
                }
            };

            // Any close not caused by the stream or by the error view counts as a user cancel and
            // cancels the connect token.
            dialog.Closing += (_, _) =>
            {
                if (!closedForStream && !switchedToError)
                {
                    userCanceled = true;
                    cts.Cancel();
                }
            };

            var dialogTask = dialog.ShowAsync().AsTask();
            // Races the connect task against the dialog closing.
            var finishedTask = await System.Threading.Tasks.Task.WhenAny(connectTask, dialogTask);

            if (finishedTask == connectTask)
            {
                var (okAfter, failMsgAfter) = await connectTask;
                RefreshRecentSessions();

                // A failure while the dialog is still open turns the same dialog into the error
                // view, because WinUI allows only one open ContentDialog at a time. The method
                // then waits for the user to dismiss it.
                if (!okAfter && !userCanceled && !closedForStream)
                {
                    switchedToError = true;
                    progressRing.IsActive = false;
                    progressRing.Visibility = Visibility.Collapsed;
                    progressGrid.ColumnSpacing = 0;
                    stageText.IsTextSelectionEnabled = true;
                    dialog.Title = LocalizationService.GetString("Assist_ErrorTitle");
                    stageText.Text = failMsgAfter;
                    dialog.CloseButtonText = LocalizationService.GetString("Assist_OkBtn");
                    await dialogTask;
                    return;
                }

                // On success, or after a cancel already requested, the dialog is closed as if for
                // the stream, so Closing does not cancel again.
                closedForStream = true;
                dialog.Hide();
                await dialogTask;
                return;
            }

            // The dialog closed first, either for the stream or by user cancel. The connect task
            // is still awaited, and its failure is reported only if the user did not cancel.
            await dialogTask;
            var (okFinal, failMsgFinal) = await connectTask;
            RefreshRecentSessions();

            if (!okFinal && !userCanceled)
            {
                await ShowErrorDialogAsync(failMsgFinal);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the connect task or from dialog code end up here as a plain message.
            await ShowErrorDialogAsync(ex.Message);
        }
        finally
        {
            // Clearing the sinks makes later coordinator stage and stream events no-ops. The stats
            // card is collapsed even after a successful connect, and the next stats update shows
            // it again.
            _activeStageSink = null;
            _activeStreamStartedSink = null;
            _isConnecting = false;
            UpdateConnectButtonState();
            ClientLiveStatsCard.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Shows a scrollable, selectable error message; it does nothing when the page has no XamlRoot.
    /// </summary>
    private async System.Threading.Tasks.Task ShowErrorDialogAsync(string message)
    {
        if (XamlRoot == null) return;

#pragma warning disable MVVM
        var errorDialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = LocalizationService.GetString("Assist_ErrorTitle"),
            Content = new ScrollViewer
            {
                MaxHeight = 260,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new TextBlock
                {
                    Text = message,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    MinWidth = 300,
                    MaxWidth = 420
                }
            },
            CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
            DefaultButton = ContentDialogButton.Close
        };
#pragma warning restore MVVM

        await errorDialog.ShowAsync();
    }

    private async void AllowRemoteSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores toggles made by the page itself and any toggle during a session, since the
        // switch then only reflects the effective value.
        if (_isInitializing || App.Engine.Coordinator.IsHostStreaming || App.Engine.Coordinator.IsClientSessionActive)
        {
            return;
        }

        // The setting is saved before signaling sync, so the synced status reads the new value.
        App.Engine.SettingsService.Settings.AllowRemoteControl = AllowRemoteSwitch.IsOn;
        App.Engine.SettingsService.SaveSettings();
        await App.Engine.SyncSignalingStatusAsync();
    }

    /// <summary>
    /// 「限制链接验证方式」三态写入：
    /// 0 临时访问码 / 1 临时码+本机弹窗确认 / 2 固定访问码。固定码未设置时拦截并跳后台控制页。
    /// </summary>
    private void VerifyMethodCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by RefreshLocalDeviceCredentials or ApplyLocalization, and any
        // change while hosting.
        if (_isInitializing || App.Engine.Coordinator.IsHostStreaming)
        {
            return;
        }

        var settings = App.Engine.SettingsService.Settings;
        var id = App.Engine.SettingsService.Identity;

        // A SelectedIndex of -1 matches no case; settings are still saved and the panel is
        // refreshed.
        switch (VerifyMethodCombo.SelectedIndex)
        {
            case 0: // 临时访问码
                settings.RequireApprovalDialog = false;
                id.UseFixedAccessCode = false;
                break;
            case 1: // 临时访问码 + 弹窗确认
                settings.RequireApprovalDialog = true;
                id.UseFixedAccessCode = false;
                break;
            case 2: // 固定访问码
                // With no fixed code set, the method navigates away and returns before saving
                // anything.
                if (string.IsNullOrWhiteSpace(id.FixedAccessCode))
                {
                    App.MainWindowInstance?.NavigateToHostControl();
                    return;
                }
                settings.RequireApprovalDialog = false;
                id.UseFixedAccessCode = true;
                break;
        }

        // The mode spans both stores, so settings and identity are both saved.
        App.Engine.SettingsService.SaveSettings();
        App.Engine.SettingsService.SaveIdentity();
        RefreshLocalDeviceCredentials();
    }

    /// <summary>
    /// Blocked while hosting, when the code must stay masked.
    /// </summary>
    private void ToggleCodeVisibility_Click(object sender, RoutedEventArgs e)
    {
        if (App.Engine.Coordinator.IsHostStreaming) return;
        _hideAccessCode = !_hideAccessCode;
        CodeVisibilityIcon.Glyph = _hideAccessCode ? "\uE5F6" : "\uE5F3";
        // The refresh recomputes the mask and glyph from the new flag.
        RefreshLocalDeviceCredentials();
    }

    /// <summary>刷新临时访问码：重生成后刷新页面显示。</summary>
    private void RefreshAccessCode_Click(object sender, RoutedEventArgs e)
    {
        // Blocked while hosting, which keeps the code stable for the active session.
        if (App.Engine.Coordinator.IsHostStreaming) return;
        App.Engine.SettingsService.RefreshTemporaryAccessCode();
        RefreshLocalDeviceCredentials();
    }

    private async void CopyInviteBundle_Click(object sender, RoutedEventArgs e)
    {
        if (App.Engine.Coordinator.IsHostStreaming) return;

        var id = App.Engine.SettingsService.Identity;
        // Copies the same code the panel would display: fixed when enabled and non-blank,
        // otherwise the temporary one.
        var code = id.UseFixedAccessCode && !string.IsNullOrWhiteSpace(id.FixedAccessCode)
            ? id.FixedAccessCode
            : id.TemporaryAccessCode;

        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(LocalizationService.Format("Assist_ShareClipboardFmt", id.FormattedDeviceId, code));
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);

        // Example: two clicks 1 s apart give versions 1 and 2. When the first delay ends, the
        // version is 2, not 1, so "Copied" stays until the second delay ends.
        var ver = ++_copyFeedbackVersion;
        CopyShareButton.Content = LocalizationService.GetString("Assist_CopiedBtn");
        await System.Threading.Tasks.Task.Delay(1800);
        if (ver == _copyFeedbackVersion)
        {
            CopyShareButton.Content = LocalizationService.GetString("Assist_CopyShare");
        }
    }

    private void StopClientSession_Click(object sender, RoutedEventArgs e)
    {
        // The stats card and button are updated through the ClientSessionEnded handler.
        App.Engine.Coordinator.StopClientSession();
    }

    /// <summary>
    /// 「未登录」引导条 → 直达账号登录页。
    /// </summary>
    private void PartnerGoLoginBtn_Click(object sender, RoutedEventArgs e)
    {
        // Shown when CanInitiateRemote is false; it navigates straight to the account page.
        App.MainWindowInstance?.NavigateToAccount();
    }
}
