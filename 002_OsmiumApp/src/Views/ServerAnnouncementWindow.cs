/*
 * Shows a server announcement in a fixed-size, centred window, and holds it open for a reading
 * countdown when the announcement is important. The constructor builds the whole UI in code and
 * sets presenter options. When a countdown applies, it starts a one-second DispatcherTimer that
 * lowers _remainingSeconds and updates the button label and hint. The button handler and the
 * AppWindow.Closing handler both refuse to close while seconds remain, unless ForceClose has set
 * _forceClosing first. CompletedByUser lets the caller tell a user dismissal from a forced close.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Osmium.App.Helpers;
using Osmium.Core.Models;
using Windows.UI;

namespace Osmium.App.Views;

internal sealed class ServerAnnouncementWindow : Window
{
    private readonly DispatcherTimer _countdownTimer;
    private readonly Button _closeButton;
    private readonly TextBlock _countdownHint;
    /// <summary>
    /// Seconds left before closing is allowed. It is zero for a non-important announcement, so the
    /// button starts enabled and no timer is created.
    /// </summary>
    private int _remainingSeconds;
    /// <summary>
    /// Set only by ForceClose. It lets Closing go through during the countdown and keeps
    /// CompletedByUser false.
    /// </summary>
    private bool _forceClosing;

    /// <summary>
    /// True once the user closes through the button, or through any other close that is not forced
    /// after the countdown.
    /// </summary>
    public bool CompletedByUser { get; private set; }

    public ServerAnnouncementWindow(ServerAnnouncement announcement, ElementTheme? theme)
    {
        // An announcement counts as important only when it has both the flag and a positive delay.
        // The delay is clamped to 1..60, so 90 becomes 60, and a non-important one gets 0.
        var isImportant = announcement.Important && announcement.CloseDelaySec > 0;
        _remainingSeconds = isImportant ? Math.Clamp(announcement.CloseDelaySec, 1, 60) : 0;
        Title = isImportant ? "Osmium - 重要公告" : "Osmium - 系统公告";

        // An explicit Dark or Light theme wins. Null or Default falls back to the application's
        // requested theme.
        var isDark = theme == ElementTheme.Dark || (theme != ElementTheme.Light && Application.Current.RequestedTheme == ApplicationTheme.Dark);
        var badgeBackground = isImportant
            ? new SolidColorBrush(Color.FromArgb(40, 232, 65, 66))
            : new SolidColorBrush(Color.FromArgb(36, 0, 120, 212));
        var badgeForeground = isImportant
            ? new SolidColorBrush(isDark ? Color.FromArgb(255, 255, 138, 128) : Color.FromArgb(255, 198, 40, 40))
            : new SolidColorBrush(isDark ? Color.FromArgb(255, 118, 199, 255) : Color.FromArgb(255, 0, 95, 184));

        var badge = new Border
        {
            Background = badgeBackground,
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 3, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = isImportant ? "重要公告" : "系统公告",
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = badgeForeground
            }
        };

        var titleBlock = new TextBlock
        {
            Text = announcement.Title,
            FontSize = 21,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };

        var headerPanel = new StackPanel { Spacing = 8 };
        headerPanel.Children.Add(badge);
        headerPanel.Children.Add(titleBlock);

        var contentBlock = new TextBlock
        {
            Text = announcement.Content,
            FontSize = 14,
            LineHeight = 22,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };

        var contentScrollViewer = new ScrollViewer
        {
            Content = contentBlock,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        _closeButton = new Button
        {
            MinWidth = 120,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsEnabled = _remainingSeconds <= 0,
            Content = FormatCloseLabel(_remainingSeconds)
        };
        // The accent style is applied only when the app resources define it as a Style. Otherwise
        // the default button look stays.
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var accentStyleObj) && accentStyleObj is Style accentStyle)
        {
            _closeButton.Style = accentStyle;
        }
        // The click handler repeats the countdown check as well as the disabled state, so an early
        // click never closes the window.
        _closeButton.Click += (_, _) =>
        {
            if (_remainingSeconds > 0)
            {
                return;
            }

            CompletedByUser = true;
            Close();
        };

        var footerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        // The hint exists only for important announcements. Otherwise _countdownHint stays null,
        // which is why the Tick handler checks it.
        if (isImportant)
        {
            _countdownHint = new TextBlock
            {
                Text = $"请先阅读此重要公告，{_remainingSeconds} 秒后可关闭",
                FontSize = 12,
                Opacity = 0.72,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            footerGrid.Children.Add(_countdownHint);
        }

        Grid.SetColumn(_closeButton, 1);
        footerGrid.Children.Add(_closeButton);

        var rootGrid = new Grid
        {
            RequestedTheme = theme ?? ElementTheme.Default,
            Padding = new Thickness(24),
            RowSpacing = 14,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto }
            }
        };

        Grid.SetRow(headerPanel, 0);
        Grid.SetRow(contentScrollViewer, 1);
        Grid.SetRow(footerGrid, 2);

        rootGrid.Children.Add(headerPanel);
        rootGrid.Children.Add(contentScrollViewer);
        rootGrid.Children.Add(footerGrid);
        Content = rootGrid;

        // Any failure while finding or setting the icon is swallowed, and the window shows without
        // it.
        try
        {
            var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "osmium.ico");
            if (System.IO.File.Exists(iconPath))
            {
                AppWindow.SetIcon(iconPath);
            }
        }
        catch
        {
        }

        // Size is fixed. An important announcement also cannot be minimised and stays above other
        // windows.
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = !isImportant;
            presenter.IsResizable = false;
            if (isImportant)
            {
                presenter.IsAlwaysOnTop = true;
            }
        }

        // Sizing and centring both use the same 500 by 400 figures.
        WindowManagerHelper.ResizeWithDpi(AppWindow, this, 500, 400);
        WindowManagerHelper.CenterWindowOnScreen(AppWindow, 500, 400);
        try
        {
            ImmersiveWindowHelper.ApplyDialogFrame(this, isDark, subtitle: true);
        }
        catch
        {
        }

        // This covers closes that bypass the button, such as the title-bar close. With 5 seconds
        // left, args.Cancel keeps the window open.
        AppWindow.Closing += (_, args) =>
        {
            if (_remainingSeconds > 0 && !_forceClosing)
            {
                args.Cancel = true;
                return;
            }

            // Any close that passes and was not forced counts as the user finishing the
            // announcement.
            if (!_forceClosing)
            {
                CompletedByUser = true;
            }
        };

        // The timer is stopped on close, so Tick no longer updates controls of a closed window.
        Closed += (_, _) =>
        {
            _countdownTimer?.Stop();
        };

        // The timer exists only when a countdown applies. That is why it is accessed with ?.
        // elsewhere.
        if (_remainingSeconds > 0)
        {
            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _countdownTimer.Tick += (_, _) =>
            {
                // Math.Max keeps the count from going below zero.
                _remainingSeconds = Math.Max(0, _remainingSeconds - 1);
                _closeButton.Content = FormatCloseLabel(_remainingSeconds);
                if (_remainingSeconds <= 0)
                {
                    // At zero the timer stops and the button is enabled. From then on, Closing is
                    // no longer cancelled.
                    _countdownTimer.Stop();
                    _closeButton.IsEnabled = true;
                    if (_countdownHint != null)
                    {
                        _countdownHint.Text = "阅读倒计时已结束，现在可以关闭公告";
                    }
                }
                else if (_countdownHint != null)
                {
                    _countdownHint.Text = $"请先阅读此重要公告，{_remainingSeconds} 秒后可关闭";
                }
            };
            _countdownTimer.Start();
        }
    }

    /// <summary>
    /// Sets the flag before Close, so the Closing handler lets the close through during a countdown
    /// and leaves CompletedByUser false. Exceptions from Close are swallowed.
    /// </summary>
    public void ForceClose()
    {
        _forceClosing = true;
        _countdownTimer?.Stop();
        try
        {
            Close();
        }
        catch
        {
        }
    }

    /// <summary>
    /// While counting, the label shows the seconds left, for example 3 gives "(3s)". At zero or
    /// below it shows the acknowledgement text.
    /// </summary>
    private static string FormatCloseLabel(int remainingSeconds)
    {
        return remainingSeconds > 0 ? $"关闭 ({remainingSeconds}s)" : "我知道了";
    }

}
