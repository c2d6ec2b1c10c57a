/*
 * Builds and restyles the row of host-display tabs in the session title bar, the matching radio
 * items in the display submenu, and the title bar chrome colours. RebuildDisplayTabsIfChanged
 * compares _hostStatus.Displays with the cached _renderedTabs and recreates the tab elements only
 * when something differs. Otherwise it just restyles. UpdateTabSelectionStyles is the shared
 * restyle step: from _hostStatus.ActiveDisplayIndex and _isFullscreen it sets each tab's height,
 * fill, stroke, text and z-order, hides the dividers beside the selected tab, and syncs the menu
 * checks. Tab outlines come from BuildTopHangingTabGeometry and are rebuilt whenever a tab's size
 * or height changes.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Osmium.App.Views;

public sealed partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Balances _openFlyoutCount, which is clamped at zero so an extra Closed event cannot drive it
    /// negative. Focus, the bar timer and input capture are re-evaluated only when the last open
    /// flyout has closed.
    /// </summary>
    private void SettingsFlyout_Closed(object sender, object e) {
        if (_openFlyoutCount > 0)
            _openFlyoutCount--;
        if (_openFlyoutCount == 0) {
            // Focus becomes true only when the foreground window is this session's own handle, and
            // false when the window is minimized or hidden. In any other case _isWindowFocused
            // keeps its previous value.
            if (IsSessionWindowForeground(out nint hwndFore) && hwndFore == _hwnd)
                _isWindowFocused = true;
            else if (IsWindowMinimizedOrHidden()) _isWindowFocused = false;
            // In fullscreen the auto-hide timer restarts only when the pointer is outside the top
            // bar, so the bar stays up while hovered.
            if (_isFullscreen && !_pointerInTopBar) {
                _fullscreenBarHideTimer.Start();
            }
            if (_isWindowFocused && !IsWindowMinimizedOrHidden())
                VideoInputSurface.Focus(FocusState.Programmatic);
            // Runs after the focus flag is settled, so the keyboard hook and cursor capture follow
            // the updated _isWindowFocused.
            SyncKeyboardHookAndCursorCapture();
        }
    }
    private void DisconnectBtn_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>多显示器列表变化时重建标签（支持动态新增/移除显示器）。</summary>
    private void RebuildDisplayTabsIfChanged() {
        var displays = _hostStatus.Displays;
        // The comparison is positional and field by field, so the same displays in a new order
        // count as a change and trigger a full rebuild.
        bool same = displays.Count == _renderedTabs.Count;
        if (same) {
            for (int i = 0; i < displays.Count; i++) {
                var a = displays[i];
                var b = _renderedTabs[i];
                if (a.Index != b.Index
                    || a.Width != b.Width || a.Height != b.Height || a.RefreshRate != b.RefreshRate
                    || a.IsPrimary != b.IsPrimary
                    || !string.Equals(a.Name, b.Name, StringComparison.Ordinal)
                    || !string.Equals(a.DeviceName, b.DeviceName, StringComparison.Ordinal)) {
                    same = false;
                    break;
                }
            }
        }
        // When nothing changed, the menu is refilled only if it currently has no items, and the
        // existing tabs are just restyled.
        if (same) {
            if (MenuSubDisplay.Items.Count == 0) RebuildDisplayMenuItems();
            UpdateTabSelectionStyles();
            return;
        }

        // The displays are copied into a new list here, and later change checks compare against
        // this list rather than the live collection.
        _renderedTabs = displays.ToList();
        // _tabVisuals and the panel are cleared together so both stay in step with _renderedTabs.
        _tabVisuals.Clear();
        DisplayTabsPanel.Children.Clear();

        var transparent = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        string primaryTag = LocalizationService.GetString("Session_PrimaryDisplayTag");
        foreach (var t in _renderedTabs) {
            // The negative right margin makes neighbouring tabs overlap by 4px, so their outlines
            // meet at the seams. The Tag holds the host display index.
            var root = new Grid {
                Tag                 = t.Index,
                Height              = 32,
                Margin              = new Thickness(0, 0, -4, 0),
                VerticalAlignment   = VerticalAlignment.Top,
                Background          = transparent
            };

            // Fill and stroke are separate paths that ignore hit testing, so clicks pass through
            // to the button layered above them. Their geometry is assigned later in
            // UpdateTabPathGeometries.
            var pillBg = new Path {
                StrokeThickness = 0,
                IsHitTestVisible = false
            };

            var pillStroke = new Path {
                StrokeThickness = 1.0,
                IsHitTestVisible = false
            };

            var stack = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            var icon = new FontIcon {
                FontFamily = (FontFamily)Application.Current.Resources["FluentIconsFont"],
                Glyph = "\uF35A",
                FontSize = 13
            };
            stack.Children.Add(icon);

            // The label falls back from DeviceName to Name to a generated name. For example, index
            // 0 with both names blank gives "DISPLAY1".
            var labelText = !string.IsNullOrWhiteSpace(t.DeviceName)
                ? t.DeviceName.Trim()
                : !string.IsNullOrWhiteSpace(t.Name)
                    ? t.Name.Trim()
                    : $"DISPLAY{t.Index + 1}";
            // The one-based number prefix is added only when there are several tabs. For example,
            // index 1 labelled "Monitor" becomes "2. Monitor", and such tabs also get the narrower
            // 150 MaxWidth.
            var title = _renderedTabs.Count > 1 ? $"{t.Index + 1}. {labelText}" : labelText;
            var suffix = t.IsPrimary ? $" ({primaryTag})" : string.Empty;
            var titleBlock = new TextBlock {
                Text = title,
                FontSize = 12,
                MaxWidth = _renderedTabs.Count > 1 ? 150 : 185,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            stack.Children.Add(titleBlock);

            // Per-tab switch button: ToolbarButtonStyle (1px accent border + white bg) conflicts with
            // tab fill/stroke and mismatches web tabs. Transparent host + Path visuals match session UI.
            var switchBtn = new Button {
                Content = stack,
                Tag = t.Index,
                Background = transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                Padding = new Thickness(16, 0, 16, 2),
                MinWidth = 0,
                MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsTabStop = false,
                UseSystemFocusVisuals = false
            };
            // 悬浮/按下不改变标签尺寸（避免接缝处出现细长隆起条）
            switchBtn.Resources["ButtonBackgroundPointerOver"] = transparent;
            switchBtn.Resources["ButtonBackgroundPressed"] = transparent;
            switchBtn.Resources["ButtonBorderBrushPointerOver"] = transparent;
            switchBtn.Resources["ButtonBorderBrushPressed"] = transparent;
            switchBtn.Click += DisplayTabSwitch_Click;
            // Example tooltip: "2. Monitor (primary tag) - 1920×1080 @ 60Hz"; the suffix is
            // present only for the primary display.
            ToolTipService.SetToolTip(switchBtn, $"{title}{suffix} - {t.Width}×{t.Height} @ {t.RefreshRate}Hz");

            root.Children.Add(pillBg);
            root.Children.Add(pillStroke);
            root.Children.Add(switchBtn);
            // Groups the per-tab elements that UpdateTabSelectionStyles restyles and that the
            // geometry update redraws.
            var visual = new DisplayTabVisual {
                DisplayIndex = t.Index,
                RootGrid = root,
                FillPath = pillBg,
                StrokePath = pillStroke,
                SwitchButton = switchBtn,
                Icon = icon,
                TitleBlock = titleBlock
            };
            // Geometry follows layout size. Hover changes trigger a full restyle because hover
            // affects fill, text colour and z-order.
            root.SizeChanged += (_, _) => UpdateTabPathGeometries(visual);
            root.PointerEntered += (_, _) => { visual.IsHovered = true; UpdateTabSelectionStyles(); };
            root.PointerExited += (_, _) => { visual.IsHovered = false; UpdateTabSelectionStyles(); };
            _tabVisuals.Add(visual);
            DisplayTabsPanel.Children.Add(root);

            // Slim divider matching web (1px, 14px, top-aligned).
            var divider = new Border {
                Tag = ("sep", t.Index),
                Width = 1,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(3.0, 9, -1, 0),
                Background = ResolveDividerBrush(),
                IsHitTestVisible = false
            };
            DisplayTabsPanel.Children.Add(divider);
        }

        RebuildDisplayMenuItems();
        UpdateTabSelectionStyles();
        // The passthrough regions are computed twice: once at normal priority, and again at low
        // priority, which runs after any higher-priority dispatcher work queued ahead of it.
        DispatcherQueue.TryEnqueue(UpdateTitleBarPassthroughRegions);
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, UpdateTitleBarPassthroughRegions);
    }

    /// <summary>
    /// Builds the menu from _renderedTabs rather than the live list, so the menu and the tabs
    /// describe the same displays. An empty list yields a single disabled placeholder.
    /// </summary>
    private void RebuildDisplayMenuItems() {
        MenuSubDisplay.Items.Clear();
        if (_renderedTabs.Count == 0) {
            MenuSubDisplay.Items.Add(new MenuFlyoutItem {
                Text = LocalizationService.GetString("Session_NoDisplays"),
                IsEnabled = false
            });
            return;
        }

        var primaryTag = LocalizationService.GetString("Session_PrimaryDisplayTag");
        var activeIdx = _hostStatus.ActiveDisplayIndex;
        foreach (var t in _renderedTabs) {
            var devLabel = !string.IsNullOrWhiteSpace(t.DeviceName)
                ? t.DeviceName.Trim()
                : !string.IsNullOrWhiteSpace(t.Name)
                    ? t.Name.Trim()
                    : $"DISPLAY{t.Index + 1}";
            var nameSuffix = _renderedTabs.Count > 1 ? $"{t.Index + 1}. " : string.Empty;
            var suffix = t.IsPrimary ? $" [{primaryTag}]" : string.Empty;
            // Example text: "2. Monitor [primary tag] (1920×1080 @ 60Hz)". The shared GroupName
            // makes the radio items mutually exclusive.
            var mi = new RadioMenuFlyoutItem {
                Text = $"{nameSuffix}{devLabel}{suffix} ({t.Width}×{t.Height} @ {t.RefreshRate}Hz)",
                Tag = t.Index,
                IsChecked = t.Index == activeIdx,
                GroupName = "HostDisplayGroup"
            };
            mi.Click += DisplayMenuItem_Click;
            MenuSubDisplay.Items.Add(mi);
        }
    }

    /// <summary>
    /// Updates the checks in place without rebuilding. Items that are not radio items or have no
    /// int Tag, such as the placeholder, are skipped.
    /// </summary>
    private void UpdateDisplayMenuSelection() {
        var active = _hostStatus.ActiveDisplayIndex;
        foreach (var menuItem in MenuSubDisplay.Items) {
            if (menuItem is RadioMenuFlyoutItem ri && ri.Tag is int idx)
                ri.IsChecked = idx == active;
        }
    }

    private static void UpdateTabPathGeometries(DisplayTabVisual visual) {
        // Prefers the explicit Height, because UpdateTabSelectionStyles changes Height before
        // layout has refreshed ActualHeight. ActualHeight is used only when Height is NaN (auto).
        var h = double.IsNaN(visual.RootGrid.Height) ? visual.RootGrid.ActualHeight : visual.RootGrid.Height;
        UpdateTopHangingTabPaths(
            visual.FillPath,
            visual.StrokePath,
            visual.RootGrid.ActualWidth,
            h);
    }

    private void SessionMenuTab_SizeChanged(object sender, SizeChangedEventArgs args) =>
        UpdateTopHangingTabPaths(
            SessionMenuTabFill,
            SessionMenuTabStroke,
            args.NewSize.Width,
            args.NewSize.Height);

    /// <summary>
    /// Sizes under 24×16, such as the zero size before the first layout, leave the previous
    /// geometry untouched. The fill is a closed shape with no inset; the stroke is open and inset
    /// by 0.5, which keeps the 1px line inside the element's bounds.
    /// </summary>
    private static void UpdateTopHangingTabPaths(Path fillPath, Path strokePath, double w, double h) {
        if (w < 24.0 || h < 16.0) return;
        fillPath.Data = BuildTopHangingTabGeometry(w, h, 8.0, 8.0, true, 0.0);
        strokePath.Data = BuildTopHangingTabGeometry(w, h, 8.0, 8.0, false, 0.5);
    }

    /// <summary>
    /// Traces the tab outline from the top-left: a skirt arc curving out to (left+skirt,
    /// top+skirt), down the left side, a rounded bottom-left corner, along the bottom, the
    /// bottom-right corner, up the right side, and a skirt arc back to the top-right. The open
    /// variant leaves the top edge unpainted.
    /// </summary>
    private static Geometry BuildTopHangingTabGeometry(double w, double h, double skirtR, double cornerR, bool closed, double inset) {
        var left = inset;
        var top = closed ? 0.0 : inset;
        // Right is kept at least 28 past left, so the figure never inverts on very narrow widths.
        var right = Math.Max(left + 28, w - inset);
        var bottom = h - inset;
        // The radii are clamped to proportions of the box. At w=100, h=32 both stay 8, because
        // 100×0.16=16 and 32×0.35=11.2 exceed 8. At w=30, h=20 the skirt becomes 4.8 (30×0.16) and
        // the corner 6.6 (30×0.22).
        var skirt = Math.Min(skirtR, Math.Min((right - left) * 0.16, (bottom - top) * 0.35));
        var corner = Math.Min(cornerR, Math.Min((right - left) * 0.22, (bottom - top) * 0.45));

        var fig = new PathFigure {
            StartPoint = new Windows.Foundation.Point(left, top),
            IsClosed = closed,
            IsFilled = closed,
        };

        fig.Segments.Add(new ArcSegment {
            Point = new Windows.Foundation.Point(left + skirt, top + skirt),
            Size = new Windows.Foundation.Size(skirt, skirt),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = false
        });
        fig.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(left + skirt, bottom - corner) });
        // The corner arcs sweep counterclockwise while the skirt arcs sweep clockwise, giving
        // convex bottom corners and flared top edges.
        fig.Segments.Add(new ArcSegment {
            Point = new Windows.Foundation.Point(left + skirt + corner, bottom),
            Size = new Windows.Foundation.Size(corner, corner),
            SweepDirection = SweepDirection.Counterclockwise,
            IsLargeArc = false
        });
        fig.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(right - skirt - corner, bottom) });
        fig.Segments.Add(new ArcSegment {
            Point = new Windows.Foundation.Point(right - skirt, bottom - corner),
            Size = new Windows.Foundation.Size(corner, corner),
            SweepDirection = SweepDirection.Counterclockwise,
            IsLargeArc = false
        });
        fig.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(right - skirt, top + skirt) });
        fig.Segments.Add(new ArcSegment {
            Point = new Windows.Foundation.Point(right, top),
            Size = new Windows.Foundation.Size(skirt, skirt),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = false
        });

        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        return geo;
    }

    private Brush ResolveDividerBrush() =>
        ResolveThemeBrush(
            "OsmiumDividerBrush",
            Color.FromArgb(16, 0, 0, 0),
            Color.FromArgb(24, 255, 255, 255));

    /// <summary>
    /// The theme is taken from RootSessionGrid.ActualTheme. Each merged dictionary's theme
    /// dictionary is searched in order and the first Brush found wins. Then the app-level resources
    /// are tried, and a new solid brush from the fallback colour is returned last.
    /// </summary>
    private Brush ResolveThemeBrush(string key, Color fallbackLight, Color fallbackDark) {
        var isDark = (RootSessionGrid.ActualTheme == ElementTheme.Dark);
        var themeKey = isDark ? "Dark" : "Light";

        foreach (var merged in Application.Current.Resources.MergedDictionaries) {
            if (merged.ThemeDictionaries.TryGetValue(themeKey, out var themeObj)
                && themeObj is ResourceDictionary themeDict
                && themeDict.TryGetValue(key, out var res)
                && res is Brush b) {
                return b;
            }
        }
        if (Application.Current.Resources.TryGetValue(key, out var appRes) && appRes is Brush appBrush)
            return appBrush;

        return new SolidColorBrush(isDark ? fallbackDark : fallbackLight);
    }

    /// <summary>
    /// Fullscreen uses fixed colours whatever the theme, while windowed mode resolves theme
    /// brushes. Both end by restyling the tabs so they match the chrome.
    /// </summary>
    private void ApplyTitleBarChromeTheme() {
        if (_isFullscreen) {
            AppTitleBar.Background = new SolidColorBrush(Color.FromArgb(140, 20, 24, 33));
            TitleBarBottomDivider.Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
            RemoteHostTitleText.Foreground = new SolidColorBrush(Color.FromArgb(242, 248, 250, 252));
        } else {
            AppTitleBar.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            TitleBarBottomDivider.Background = ResolveDividerBrush();
            RemoteHostTitleText.Foreground = ResolveThemeBrush(
                "TextFillColorPrimaryBrush",
                Color.FromArgb(255, 24, 28, 36),
                Color.FromArgb(255, 243, 246, 250));
        }
        UpdateTabSelectionStyles();
    }

    /// <summary>
    /// All brushes are created anew on each call. The selected tab gets height 38 with fill and
    /// stroke; a hovered unselected tab gets the hover fill and no stroke; other tabs are
    /// transparent.
    /// </summary>
    private void UpdateTabSelectionStyles() {
        var isDark = (RootSessionGrid.ActualTheme == ElementTheme.Dark);
        Brush tabFill, tabFillHovered, tabStroke, topTabDivider, selectedText, hoverText, idleText;

        if (_isFullscreen) {
            tabFill = new SolidColorBrush(Color.FromArgb(0x88, 0x24, 0x2c, 0x3a));
            tabFillHovered = new SolidColorBrush(Color.FromArgb(0x2c, 0, 0, 0));
            tabStroke = new SolidColorBrush(Color.FromArgb(0x44, 0xff, 0xff, 0xff));
            topTabDivider = new SolidColorBrush(Color.FromArgb(0x30, 0xff, 0xff, 0xff));
            selectedText = new SolidColorBrush(Color.FromArgb(255, 0xf8, 0xfa, 0xfc));
            hoverText = new SolidColorBrush(Color.FromArgb(0xf5, 0xff, 0xff, 0xff));
            idleText = new SolidColorBrush(Color.FromArgb(0xd8, 0xe2, 0xe8, 0xf0));
        } else {
            tabFill = new SolidColorBrush(isDark
                ? Color.FromArgb(0x26, 0xff, 0xff, 0xff)
                : Color.FromArgb(0xdc, 0xff, 0xff, 0xff));
            tabFillHovered = new SolidColorBrush(isDark
                ? Color.FromArgb(0x18, 0xff, 0xff, 0xff)
                : Color.FromArgb(0x12, 0x00, 0x00, 0x00));
            tabStroke = new SolidColorBrush(isDark
                ? Color.FromArgb(0x30, 0xff, 0xff, 0xff)
                : Color.FromArgb(0x22, 0x00, 0x00, 0x00));
            topTabDivider = ResolveDividerBrush();
            selectedText = new SolidColorBrush(isDark ? Color.FromArgb(255, 0xf8, 0xfa, 0xfc) : Color.FromArgb(255, 0x0f, 0x17, 0x2a));
            hoverText = new SolidColorBrush(isDark ? Color.FromArgb(0xf0, 0xff, 0xff, 0xff) : Color.FromArgb(0xe6, 0x0f, 0x17, 0x2a));
            idleText = new SolidColorBrush(isDark ? Color.FromArgb(0xb8, 0xe2, 0xe8, 0xf0) : Color.FromArgb(0xb8, 0x33, 0x41, 0x55));
        }

        SessionMenuTabFill.Fill = tabFill;
        SessionMenuTabStroke.Stroke = tabStroke;
        SessionMenuButton.Foreground = selectedText;
        var tabTransparent = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        var activeIndex = _hostStatus.ActiveDisplayIndex;

        foreach (var tv in _tabVisuals) {
            bool isTabSelect = tv.DisplayIndex == activeIndex;
            var targetHeight = isTabSelect ? 38d : 32d;
            // Height is written, and the geometry rebuilt, only when it differs by more than 0.1.
            // This way, hover-only restyles do not rebuild every path.
            bool heightChanged = Math.Abs(tv.RootGrid.Height - targetHeight) > 0.1;
            if (heightChanged) tv.RootGrid.Height = targetHeight;
            tv.FillPath.Fill = isTabSelect ? tabFill : (tv.IsHovered ? tabFillHovered : tabTransparent);
            tv.StrokePath.Stroke = isTabSelect ? tabStroke : tabTransparent;
            var fg = isTabSelect ? selectedText : (tv.IsHovered ? hoverText : idleText);
            tv.Icon.Foreground = fg;
            tv.TitleBlock.Foreground = fg;
            tv.TitleBlock.FontWeight = isTabSelect ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
            // 选中标签内层可点区比未选中多压 2px，使「光标落在接缝」时 Z 次序优先命中左侧已选标签（见 BeginWindowMove）
            tv.SwitchButton.Padding = isTabSelect ? new Thickness(16, 0, 16, 0) : new Thickness(16, 0, 16, 2);
            // Z-order is 5 for the selected tab, 2 for a hovered one and 1 otherwise, so the
            // selected tab draws over its overlapping neighbours.
            Canvas.SetZIndex(tv.RootGrid, isTabSelect ? 5 : tv.IsHovered ? 2 : 1);
            if (heightChanged) UpdateTabPathGeometries(tv);
        }

        // 分隔线：与选中标签相邻（左侧或右侧）时隐藏，其余显示。
        foreach (var item in DisplayTabsPanel.Children) {
            // Only Border children carrying the ("sep", index) tag are processed; the tab grids
            // are skipped.
            if (item is not Border b || b.Tag is not ValueTuple<string, int> sepTag || sepTag.Item1 != "sep") continue;
            var leftIdx = sepTag.Item2;  // divider sits BETWEEN tab[i] and tab[i+1]
            var pos = _renderedTabs.FindIndex(rt => rt.Index == leftIdx);
            // A divider is hidden when its left tab is active or the next tab in _renderedTabs is
            // active. With tabs 0, 1, 2 and tab 1 active, dividers 0 and 1 are hidden and divider
            // 2 stays visible.
            bool isAbutt = pos >= 0 && pos + 1 < _renderedTabs.Count && _renderedTabs[pos + 1].Index == activeIndex;
            b.Background = topTabDivider;
            b.Visibility = (leftIdx == activeIndex || isAbutt)
                ? Visibility.Collapsed : Visibility.Visible;
        }
        UpdateDisplayMenuSelection();
    }

    private bool RestoreRememberedWindowSize(RemoteSessionWindowSize? remembered, bool recenter = true) {
        // A missing size or one under 360×320 is rejected, leaving the window as it is, and the
        // method returns false.
        if (_appWindow is null || remembered is null || remembered.Width < 360 || remembered.Height < 320)
            return false;

        var area = DisplayArea.GetFromWindowId(_appWindow.Id, DisplayAreaFallback.Primary);
        if (area is null) return false;

        var work = area.WorkArea;
        var dpi = GetDpiForWindow(_hwnd);
        // The saved size is scaled by the window's DPI, and a reported DPI of 0 is treated as
        // scale 1. For example, 1200×800 at 144 dpi becomes 1800×1200, then each side is clamped
        // to the work area.
        var scale = dpi > 0 ? dpi / 96.0 : 1.0;
        var width = (int)Math.Min(work.Width, Math.Round(remembered.Width * scale));
        var height = (int)Math.Min(work.Height, Math.Round(remembered.Height * scale));
        if (width <= 0 || height <= 0) return false;

        _appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        // Centring is optional so callers can resize without moving the window. The method reports
        // true once the resize has been applied.
        if (recenter) Osmium.App.Helpers.WindowManagerHelper.CenterWindowOnScreen(_appWindow, width, height);
        return true;
    }
}
