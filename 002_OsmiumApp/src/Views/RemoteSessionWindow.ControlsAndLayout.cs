/*
 * Builds the remote session window's element tree in code and keeps parts of its session menu in
 * step with host reports. InitializeComponent creates every named element field, wires the menu
 * and pointer handlers, and sets Content. The other methods read those fields, so they depend on
 * it having run first. SaveSessionProfile stores the current session settings under the target
 * device id. The HDR and driver methods turn host status into menu state, and
 * OnEmbeddedStreamActive moves to the UI thread to hide the waiting overlay once video starts.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Osmium.App.Controls;
using Osmium.App.Services;
using Osmium.Core;
using Osmium.Core.Models;
using Osmium.Core.Network;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Security.Credentials;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;
using Windows.Storage.Pickers;
using Microsoft.Windows.Storage.Pickers;
using Windows.Storage;
using Microsoft.UI.Xaml.Markup;
using System.Collections.Concurrent;

namespace Osmium.App.Views;

public sealed partial class RemoteSessionWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Nothing is saved without a device id, because the profile is stored under that id. Fps is
    /// written as 0 unless the session has its own fps override. The MouseMode cast keeps the
    /// numeric value, so the window's mode numbers must match the Core enum's.
    /// </summary>
    private void SaveSessionProfile()
    {
        if (string.IsNullOrWhiteSpace(_launchArgs.TargetDeviceId))
            return;

        var profile = new Osmium.Core.Models.RemoteSessionProfile
        {
            TargetWidth = _targetCustomWidth,
            TargetHeight = _targetCustomHeight,
            ScalePercent = _targetScalePercent,
            Fps = _hasSessionFpsOverride ? _fpsPreference : 0,
            AutoAdjustBitrate = _autoAdjustBitrate,
            BitrateKbps = _preferredBitrateKbps,
            EnableHdr = _enableHdr,
            EnableYuv444 = _enableYuv444,
            EnableVsync = _enableVsync,
            MouseMode = (Osmium.Core.Models.RemoteMouseMode)_mouseMode,
            VirtualSpeaker = _virtualSpeakerEnabled,
            VirtualMic = _virtualMicEnabled,
            LocalMicDeviceId = _selectedLocalMicId,
            SharedClipboard = _sharedClipboardEnabled,
            FileTransfer = _fileTransferEnabled,
            DisplayIndex = _displayIndex,
            PrivacyScreen = _privacyScreenWanted
        };

        App.Engine.SettingsService.SaveSessionProfile(_launchArgs.TargetDeviceId, profile);
    }

    /// <summary>
    /// Records whether this is the first host HDR report and whether HDR was available before, then
    /// overwrites both fields. Each later branch depends on these captured values.
    /// </summary>
    private void SyncHdrAvailabilityFromHostStatus(bool hostHdrEnabled)
    {
        var wasFirstStatus = !_hasReceivedHostHdrStatus;
        var wasAvailable = _hostHdrAvailable;
        _hasReceivedHostHdrStatus = true;
        _hostHdrAvailable = hostHdrEnabled;

        if (!hostHdrEnabled)
        {
            HdrMenuItem.IsEnabled = false;
            HdrMenuItem.Text = LocalizationService.GetString("Session_HdrHeader") + " (" + LocalizationService.GetString("Session_HdrUnavailableShort") + ")";

            // Captured before clearing, so video parameters are re-sent only if HDR was actually
            // on. The toast shows only when HDR was available and the host later turned it off.
            // Example: the first report is false while HDR is requested, so parameters are re-sent
            // with no toast. A later change from true to false re-sends them and shows the toast.
            var wasHdrChecked = _enableHdr || HdrMenuItem.IsChecked;
            _enableHdr = false;
            // _isUpdatingUi is raised around the programmatic check change and reset in finally,
            // even if setting IsChecked throws.
            _isUpdatingUi = true;
            try { HdrMenuItem.IsChecked = false; }
            finally { _isUpdatingUi = false; }

            if (wasHdrChecked)
            {
                SendUpdatedVideoParams();
                if (!wasFirstStatus && wasAvailable)
                {
                    // Re-read host status is reasonably easy to miss; add a short top toast hint
                    ShowTopToast(LocalizationService.GetString("Session_HdrRequiresHostHint"));
                }
            }
            return;
        }

        HdrMenuItem.IsEnabled = true;
        HdrMenuItem.Text = LocalizationService.GetString("Session_HdrHeader");

        // When HDR is available, the check mark is copied from the stored preference only on the
        // first report. Later reports leave whatever the user has chosen.
        if (wasFirstStatus)
        {
            _isUpdatingUi = true;
            try { HdrMenuItem.IsChecked = _enableHdr; }
            finally { _isUpdatingUi = false; }
        }
    }

    /// <summary>
    /// A status with no displays, no USB/IP driver and no last action is treated as not yet
    /// received, so the menu shows the checking text. Install is enabled whenever host policy
    /// allows it and reads as reinstall when the driver is present. Uninstall needs both the policy
    /// and the driver.
    /// </summary>
    private void UpdateHostDriverStatusUi()
    {
        var s = _hostStatus;
        if (s.Displays.Count == 0 && !s.HasUsbIpDriver && string.IsNullOrEmpty(s.LastAction))
        {
            HostDriverStatusMenuItem.Text = LocalizationService.GetString("Session_DriverChecking");
        }
        else
        {
            var driverState = LocalizationService.GetString(s.HasUsbIpDriver ? "Session_DriverUsbReady" : "Session_DriverUsbMissing");
            var policyState = LocalizationService.GetString(s.AllowRemoteDriverMgmt ? "Session_DriverPolicyEnabled" : "Session_DriverPolicyDisabled");
            HostDriverStatusMenuItem.Text = driverState + " - " + policyState;
        }

        RemoteInstallDriversMenuItem.IsEnabled = s.AllowRemoteDriverMgmt;
        RemoteInstallDriversMenuItem.Text = LocalizationService.GetString(s.HasUsbIpDriver ? "Session_RemoteReinstallDriver" : "Session_RemoteInstallDriver");

        RemoteUninstallDriversMenuItem.IsEnabled = s.AllowRemoteDriverMgmt && s.HasUsbIpDriver;
        RemoteUninstallDriversMenuItem.Text = LocalizationService.GetString("Session_RemoteUninstallDriver");
    }

    /// <summary>
    /// Element fields with no initializers. They stay null until InitializeComponent assigns them.
    /// </summary>
    private CursorLockGrid RootSessionGrid;
    private RowDefinition TopBarRow;
    private Grid VideoStageGrid;
    private Grid AppTitleBar;
    private Border TitleBarBottomDivider;
    private StackPanel BrandChipHost;
    private Grid TitleBarCenter;
    private Border HostLockedPillBorder;
    private Button SessionMenuButton;
    private Microsoft.UI.Xaml.Shapes.Path SessionMenuTabFill;
    private Microsoft.UI.Xaml.Shapes.Path SessionMenuTabStroke;
    private TextBlock SessionMenuBtnText;
    private MenuFlyout SessionMenuFlyout;
    private MenuFlyoutSubItem MenuSubDisplay;
    private MenuFlyoutSubItem MenuSubQuality;
    private MenuFlyoutSubItem MenuSubMouse;
    private MenuFlyoutSubItem MenuSubAudio;
    private MenuFlyoutSubItem MenuSubClipboardTransfer;
    private MenuFlyoutSubItem MenuSubTools;
    private MenuFlyoutSubItem MenuSubMore;
    private MenuFlyoutItem RemoteChatMenuItem;
    private MenuFlyoutItem FullscreenMenuItem;
    private MenuFlyoutItem DisconnectMenuItem;
    private ToggleMenuFlyoutItem OsdToggleMenuItem;
    private MenuFlyoutSubItem MenuSubOsdDetail;
    private MenuFlyoutItem ViewDebugInfoMenuItem;
    private MenuFlyoutItem CopyDebugInfoMenuItem;
    private RadioMenuFlyoutItem OsdDetailCompactMenuItem;
    private RadioMenuFlyoutItem OsdDetailStandardMenuItem;
    private RadioMenuFlyoutItem OsdDetailDetailedMenuItem;
    private MenuFlyoutItem CtrlAltDelMenuItem;
    private MenuFlyoutItem TaskManagerMenuItem;
    private MenuFlyoutItem PrivacyScreenMenuItem;
    private MenuFlyoutSubItem MenuSubDrivers;
    private MenuFlyoutItem HostDriverStatusMenuItem;
    private MenuFlyoutItem RemoteInstallDriversMenuItem;
    private MenuFlyoutItem RemoteUninstallDriversMenuItem;
    private ToggleMenuFlyoutItem SharedClipboardMenuItem;
    private ToggleMenuFlyoutItem FileTransferMenuItem;
    private MenuFlyoutItem TransferStatusMenuItem;
    private ToggleMenuFlyoutItem VirtualSpeakerMenuItem;
    private ToggleMenuFlyoutItem VirtualMicMenuItem;
    private MenuFlyoutSubItem MenuSubLocalMic;
    private RadioMenuFlyoutItem MouseModeControllerMenuItem;
    private RadioMenuFlyoutItem MouseModeVirtualMenuItem;
    private RadioMenuFlyoutItem MouseModeSmartMenuItem;
    private MenuFlyoutItem ReleaseCursorLockMenuItem;
    private MenuFlyoutItem HostNativeResMenuItem;
    private MenuFlyoutSubItem MenuSubResolution;
    private MenuFlyoutSubItem MenuSubFps;
    private MenuFlyoutItem SessionBitrateMenuItem;
    private ToggleMenuFlyoutItem HdrMenuItem;
    private ToggleMenuFlyoutItem Yuv444MenuItem;
    private ToggleMenuFlyoutItem VsyncMenuItem;
    private TextBlock HostLockedPill;
    private Grid BrowserTabsArea;
    private Grid TitleNetworkPanel;
    private Microsoft.UI.Xaml.Media.RectangleGeometry TitleNetworkClip;
    private TextBlock TitleLatencyText;
    private TextBlock TitleBitrateText;
    private TextBlock TitlePacketLossText;
    private TextBlock TitleFpsText;
    private TextBlock TitleRouteText;
    private ScrollViewer DisplayTabsScrollViewer;
    private StackPanel DisplayTabsPanel;
    private TextBlock RemoteHostTitleText;
    private SwapChainPanel VideoSwapChainPanel;
    private CursorLockGrid VideoInputSurface;
    private Border WaitingVideoOverlay;
    private Border TopToastBanner;
    private Border OsdOverlayBorder;
    private Border FullscreenTopHoverTrigger;
    private StackPanel OsdShadowPanel;
    private StackPanel OsdTextPanel;
    private TextBlock OsdConnTypeText;
    private TextBlock OsdLatencyText;
    private TextBlock OsdNativeResText;
    private TextBlock OsdStreamResText;
    private TextBlock OsdFpsText;
    private TextBlock OsdBitrateText;
    private TextBlock OsdDurationText;
    private TextBlock OsdPacketLossText;
    private TextBlock OsdDecodeText;
    private TextBlock OsdCodecText;
    private TextBlock OsdMouseText;
    private TextBlock OsdPeerText;
    private Microsoft.UI.Xaml.Media.TranslateTransform TopToastTranslate;
    private TextBlock TopToastText;
    private ProgressRing WaitingProgressRing;
    private TextBlock WaitingVideoText;

    /// <summary>
    /// Children added later to a Grid are drawn above earlier ones. So the title bar sits over the
    /// video stage, and inside the stage the input surface covers the swap chain panel. The waiting
    /// overlay, toast, OSD and fullscreen hover trigger stack above that in order. The three
    /// mouse-mode items share one click handler, as do the three OSD-detail items, and they differ
    /// only by their Tag strings. Items are created without text here.
    /// </summary>
    public void InitializeComponent()
    {
        // Root layout: title bar row above the video stage
        RootSessionGrid = new CursorLockGrid();
        TopBarRow = new RowDefinition { Height = GridLength.Auto };
        RootSessionGrid.RowDefinitions.Add(TopBarRow);
        RootSessionGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        VideoStageGrid = new Grid();
        Grid.SetRow(VideoStageGrid, 1);

        AppTitleBar = new Grid();
        Grid.SetRow(AppTitleBar, 0);
        AppTitleBar.PointerEntered += AppTitleBar_PointerEntered;
        AppTitleBar.PointerExited += AppTitleBar_PointerExited;

        RootSessionGrid.Children.Add(VideoStageGrid);
        RootSessionGrid.Children.Add(AppTitleBar);

        // Title bar
        TitleBarBottomDivider = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
        BrandChipHost = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        TitleBarCenter = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        AppTitleBar.Children.Add(TitleBarBottomDivider);
        AppTitleBar.Children.Add(BrandChipHost);
        AppTitleBar.Children.Add(TitleBarCenter);

        BrowserTabsArea = new Grid();
        BrowserTabsArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        BrowserTabsArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        BrowserTabsArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        BrandChipHost.Children.Add(BrowserTabsArea);

        RemoteHostTitleText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(RemoteHostTitleText, 0);
        BrowserTabsArea.Children.Add(RemoteHostTitleText);

        DisplayTabsScrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        DisplayTabsPanel = new StackPanel { Orientation = Orientation.Horizontal };
        DisplayTabsScrollViewer.Content = DisplayTabsPanel;
        Grid.SetColumn(DisplayTabsScrollViewer, 1);
        BrowserTabsArea.Children.Add(DisplayTabsScrollViewer);

        TitleNetworkPanel = new Grid { VerticalAlignment = VerticalAlignment.Center };
        TitleNetworkClip = new Microsoft.UI.Xaml.Media.RectangleGeometry();
        TitleNetworkPanel.Clip = TitleNetworkClip;
        TitleLatencyText = new TextBlock();
        TitleBitrateText = new TextBlock();
        TitlePacketLossText = new TextBlock();
        TitleFpsText = new TextBlock();
        TitleRouteText = new TextBlock();
        var titleNetworkStack = new StackPanel { Orientation = Orientation.Horizontal };
        titleNetworkStack.Children.Add(TitleLatencyText);
        titleNetworkStack.Children.Add(TitleBitrateText);
        titleNetworkStack.Children.Add(TitlePacketLossText);
        titleNetworkStack.Children.Add(TitleFpsText);
        titleNetworkStack.Children.Add(TitleRouteText);
        TitleNetworkPanel.Children.Add(titleNetworkStack);
        Grid.SetColumn(TitleNetworkPanel, 2);
        BrowserTabsArea.Children.Add(TitleNetworkPanel);

        TitleBarCenter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TitleBarCenter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        HostLockedPillBorder = new Border { VerticalAlignment = VerticalAlignment.Center };
        HostLockedPill = new TextBlock();
        HostLockedPillBorder.Child = HostLockedPill;
        Grid.SetColumn(HostLockedPillBorder, 0);
        TitleBarCenter.Children.Add(HostLockedPillBorder);

        // Session menu button with its tab shape
        SessionMenuButton = new Button();
        Grid.SetColumn(SessionMenuButton, 1);
        TitleBarCenter.Children.Add(SessionMenuButton);

        var sessionMenuTab = new Grid();
        sessionMenuTab.SizeChanged += SessionMenuTab_SizeChanged;
        SessionMenuTabFill = new Microsoft.UI.Xaml.Shapes.Path();
        SessionMenuTabStroke = new Microsoft.UI.Xaml.Shapes.Path();
        SessionMenuBtnText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        sessionMenuTab.Children.Add(SessionMenuTabFill);
        sessionMenuTab.Children.Add(SessionMenuTabStroke);
        sessionMenuTab.Children.Add(SessionMenuBtnText);
        SessionMenuButton.Content = sessionMenuTab;

        SessionMenuFlyout = new MenuFlyout();
        SessionMenuFlyout.Opened += SessionMenuFlyout_Opened;
        SessionMenuFlyout.Closed += SettingsFlyout_Closed;
        SessionMenuButton.Flyout = SessionMenuFlyout;

        // Display
        MenuSubDisplay = new MenuFlyoutSubItem();

        // Quality
        MenuSubQuality = new MenuFlyoutSubItem();
        HostNativeResMenuItem = new MenuFlyoutItem();
        MenuSubResolution = new MenuFlyoutSubItem();
        MenuSubFps = new MenuFlyoutSubItem();
        SessionBitrateMenuItem = new MenuFlyoutItem();
        SessionBitrateMenuItem.Click += SessionBitrateMenuItem_Click;
        HdrMenuItem = new ToggleMenuFlyoutItem();
        HdrMenuItem.Click += HdrMenuItem_Click;
        Yuv444MenuItem = new ToggleMenuFlyoutItem();
        Yuv444MenuItem.Click += Yuv444MenuItem_Click;
        VsyncMenuItem = new ToggleMenuFlyoutItem();
        VsyncMenuItem.Click += VsyncMenuItem_Click;
        MenuSubQuality.Items.Add(HostNativeResMenuItem);
        MenuSubQuality.Items.Add(MenuSubResolution);
        MenuSubQuality.Items.Add(MenuSubFps);
        MenuSubQuality.Items.Add(SessionBitrateMenuItem);
        MenuSubQuality.Items.Add(HdrMenuItem);
        MenuSubQuality.Items.Add(Yuv444MenuItem);
        MenuSubQuality.Items.Add(VsyncMenuItem);

        // Mouse
        MenuSubMouse = new MenuFlyoutSubItem();
        MouseModeControllerMenuItem = new RadioMenuFlyoutItem { Tag = "0" };
        MouseModeControllerMenuItem.Click += MouseModeMenuItem_Click;
        MouseModeVirtualMenuItem = new RadioMenuFlyoutItem { Tag = "1" };
        MouseModeVirtualMenuItem.Click += MouseModeMenuItem_Click;
        MouseModeSmartMenuItem = new RadioMenuFlyoutItem { Tag = "2" };
        MouseModeSmartMenuItem.Click += MouseModeMenuItem_Click;
        ReleaseCursorLockMenuItem = new MenuFlyoutItem();
        ReleaseCursorLockMenuItem.Click += ReleaseCursorLockItem_Click;
        MenuSubMouse.Items.Add(MouseModeControllerMenuItem);
        MenuSubMouse.Items.Add(MouseModeVirtualMenuItem);
        MenuSubMouse.Items.Add(MouseModeSmartMenuItem);
        MenuSubMouse.Items.Add(ReleaseCursorLockMenuItem);

        // Audio
        MenuSubAudio = new MenuFlyoutSubItem();
        VirtualSpeakerMenuItem = new ToggleMenuFlyoutItem();
        VirtualSpeakerMenuItem.Click += VirtualAudioMenuItem_Click;
        VirtualMicMenuItem = new ToggleMenuFlyoutItem();
        VirtualMicMenuItem.Click += VirtualAudioMenuItem_Click;
        MenuSubLocalMic = new MenuFlyoutSubItem();
        MenuSubAudio.Items.Add(VirtualSpeakerMenuItem);
        MenuSubAudio.Items.Add(VirtualMicMenuItem);
        MenuSubAudio.Items.Add(MenuSubLocalMic);

        // Clipboard and file transfer
        MenuSubClipboardTransfer = new MenuFlyoutSubItem();
        SharedClipboardMenuItem = new ToggleMenuFlyoutItem();
        SharedClipboardMenuItem.Click += SharedClipboardMenuItem_Click;
        FileTransferMenuItem = new ToggleMenuFlyoutItem();
        FileTransferMenuItem.Click += FileTransferMenuItem_Click;
        TransferStatusMenuItem = new MenuFlyoutItem();
        MenuSubClipboardTransfer.Items.Add(SharedClipboardMenuItem);
        MenuSubClipboardTransfer.Items.Add(FileTransferMenuItem);
        MenuSubClipboardTransfer.Items.Add(TransferStatusMenuItem);

        // Tools
        MenuSubTools = new MenuFlyoutSubItem();
        CtrlAltDelMenuItem = new MenuFlyoutItem();
        CtrlAltDelMenuItem.Click += SendCtrlAltDel_Click;
        TaskManagerMenuItem = new MenuFlyoutItem();
        TaskManagerMenuItem.Click += OpenTaskManager_Click;
        PrivacyScreenMenuItem = new MenuFlyoutItem();
        PrivacyScreenMenuItem.Click += PrivacyScreenMenuItem_Click;
        MenuSubDrivers = new MenuFlyoutSubItem();
        HostDriverStatusMenuItem = new MenuFlyoutItem();
        RemoteInstallDriversMenuItem = new MenuFlyoutItem();
        RemoteInstallDriversMenuItem.Click += RemoteInstallDrivers_Click;
        RemoteUninstallDriversMenuItem = new MenuFlyoutItem();
        RemoteUninstallDriversMenuItem.Click += RemoteUninstallDrivers_Click;
        MenuSubDrivers.Items.Add(HostDriverStatusMenuItem);
        MenuSubDrivers.Items.Add(RemoteInstallDriversMenuItem);
        MenuSubDrivers.Items.Add(RemoteUninstallDriversMenuItem);
        MenuSubTools.Items.Add(CtrlAltDelMenuItem);
        MenuSubTools.Items.Add(TaskManagerMenuItem);
        MenuSubTools.Items.Add(PrivacyScreenMenuItem);
        MenuSubTools.Items.Add(MenuSubDrivers);

        // More
        MenuSubMore = new MenuFlyoutSubItem();
        OsdToggleMenuItem = new ToggleMenuFlyoutItem();
        OsdToggleMenuItem.Click += OsdToggleMenuItem_Click;
        MenuSubOsdDetail = new MenuFlyoutSubItem();
        OsdDetailCompactMenuItem = new RadioMenuFlyoutItem { Tag = "0" };
        OsdDetailCompactMenuItem.Click += OsdDetailMenuItem_Click;
        OsdDetailStandardMenuItem = new RadioMenuFlyoutItem { Tag = "1" };
        OsdDetailStandardMenuItem.Click += OsdDetailMenuItem_Click;
        OsdDetailDetailedMenuItem = new RadioMenuFlyoutItem { Tag = "2" };
        OsdDetailDetailedMenuItem.Click += OsdDetailMenuItem_Click;
        MenuSubOsdDetail.Items.Add(OsdDetailCompactMenuItem);
        MenuSubOsdDetail.Items.Add(OsdDetailStandardMenuItem);
        MenuSubOsdDetail.Items.Add(OsdDetailDetailedMenuItem);
        ViewDebugInfoMenuItem = new MenuFlyoutItem();
        ViewDebugInfoMenuItem.Click += ViewDebugInfo_Click;
        CopyDebugInfoMenuItem = new MenuFlyoutItem();
        CopyDebugInfoMenuItem.Click += CopyDebugInfo_Click;
        MenuSubMore.Items.Add(OsdToggleMenuItem);
        MenuSubMore.Items.Add(MenuSubOsdDetail);
        MenuSubMore.Items.Add(ViewDebugInfoMenuItem);
        MenuSubMore.Items.Add(CopyDebugInfoMenuItem);

        RemoteChatMenuItem = new MenuFlyoutItem();
        RemoteChatMenuItem.Click += RemoteChatMenuItem_Click;
        FullscreenMenuItem = new MenuFlyoutItem();
        FullscreenMenuItem.Click += FullscreenBtn_Click;
        DisconnectMenuItem = new MenuFlyoutItem();
        DisconnectMenuItem.Click += DisconnectBtn_Click;

        SessionMenuFlyout.Items.Add(MenuSubDisplay);
        SessionMenuFlyout.Items.Add(MenuSubQuality);
        SessionMenuFlyout.Items.Add(MenuSubMouse);
        SessionMenuFlyout.Items.Add(MenuSubAudio);
        SessionMenuFlyout.Items.Add(MenuSubClipboardTransfer);
        SessionMenuFlyout.Items.Add(MenuSubTools);
        SessionMenuFlyout.Items.Add(MenuSubMore);
        SessionMenuFlyout.Items.Add(RemoteChatMenuItem);
        SessionMenuFlyout.Items.Add(FullscreenMenuItem);
        SessionMenuFlyout.Items.Add(DisconnectMenuItem);

        // Video stage
        VideoSwapChainPanel = new SwapChainPanel();
        VideoStageGrid.Children.Add(VideoSwapChainPanel);

        VideoInputSurface = new CursorLockGrid();
        VideoInputSurface.PointerEntered += VideoInputSurface_PointerEntered;
        VideoInputSurface.PointerPressed += VideoInputSurface_PointerPressed;
        VideoInputSurface.PointerReleased += VideoInputSurface_PointerReleased;
        VideoInputSurface.PointerMoved += VideoInputSurface_PointerMoved;
        VideoInputSurface.PointerWheelChanged += VideoInputSurface_PointerWheelChanged;
        VideoInputSurface.PointerExited += VideoInputSurface_PointerExited;
        VideoStageGrid.Children.Add(VideoInputSurface);

        WaitingVideoOverlay = new Border();
        WaitingProgressRing = new ProgressRing { IsActive = true };
        WaitingVideoText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        var waitingStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        waitingStack.Children.Add(WaitingProgressRing);
        waitingStack.Children.Add(WaitingVideoText);
        WaitingVideoOverlay.Child = waitingStack;
        VideoStageGrid.Children.Add(WaitingVideoOverlay);

        TopToastBanner = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        TopToastTranslate = new Microsoft.UI.Xaml.Media.TranslateTransform();
        TopToastBanner.RenderTransform = TopToastTranslate;
        TopToastText = new TextBlock();
        TopToastBanner.Child = TopToastText;
        VideoStageGrid.Children.Add(TopToastBanner);

        OsdOverlayBorder = new Border { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        OsdShadowPanel = new StackPanel();
        OsdTextPanel = new StackPanel();
        OsdConnTypeText = new TextBlock();
        OsdLatencyText = new TextBlock();
        OsdNativeResText = new TextBlock();
        OsdStreamResText = new TextBlock();
        OsdFpsText = new TextBlock();
        OsdBitrateText = new TextBlock();
        OsdDurationText = new TextBlock();
        OsdPacketLossText = new TextBlock();
        OsdDecodeText = new TextBlock();
        OsdCodecText = new TextBlock();
        OsdMouseText = new TextBlock();
        OsdPeerText = new TextBlock();
        OsdTextPanel.Children.Add(OsdConnTypeText);
        OsdTextPanel.Children.Add(OsdLatencyText);
        OsdTextPanel.Children.Add(OsdNativeResText);
        OsdTextPanel.Children.Add(OsdStreamResText);
        OsdTextPanel.Children.Add(OsdFpsText);
        OsdTextPanel.Children.Add(OsdBitrateText);
        OsdTextPanel.Children.Add(OsdDurationText);
        OsdTextPanel.Children.Add(OsdPacketLossText);
        OsdTextPanel.Children.Add(OsdDecodeText);
        OsdTextPanel.Children.Add(OsdCodecText);
        OsdTextPanel.Children.Add(OsdMouseText);
        OsdTextPanel.Children.Add(OsdPeerText);
        var osdGrid = new Grid();
        osdGrid.Children.Add(OsdShadowPanel);
        osdGrid.Children.Add(OsdTextPanel);
        OsdOverlayBorder.Child = osdGrid;
        VideoStageGrid.Children.Add(OsdOverlayBorder);

        FullscreenTopHoverTrigger = new Border { VerticalAlignment = VerticalAlignment.Top };
        FullscreenTopHoverTrigger.PointerEntered += FullscreenTopHoverTrigger_PointerEntered;
        VideoStageGrid.Children.Add(FullscreenTopHoverTrigger);

        Content = RootSessionGrid;
    }

    /// <summary>
    /// Static, so all session windows share it. It is keyed by native window handle and is
    /// concurrent so it can be reached from more than one thread.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, SubclassedWindowEntry> SubclassedWindows = new();

    /// <summary>
    /// Holds the XamlRoot, the scale factor and the list of rectangles being collected. The struct
    /// is readonly, but AddElementRegion still appends to the shared list through the reference.
    /// </summary>
    private readonly struct InteractiveRegionState
    {
        public readonly Microsoft.UI.Xaml.XamlRoot root;
        public readonly double scale;
        public readonly List<Windows.Graphics.RectInt32> rects;
        public InteractiveRegionState(Microsoft.UI.Xaml.XamlRoot root, double scale, List<Windows.Graphics.RectInt32> rects)
        {
            this.root = root;
            this.scale = scale;
            this.rects = rects;
        }
    }

    /// <summary>
    /// Skips elements that are hidden or no larger than one unit in either dimension, and clamps
    /// the width to maxWidth when one is given. TransformToVisual(null) gives the element's origin
    /// relative to the window content. The origin is floored and the size is ceiled, so the pixel
    /// rectangle fully covers the element. Example: origin X 10.4 at scale 1.5 gives 15.6, floored
    /// to 15. A width of 100.2 gives 150.3, ceiled to 151.
    /// </summary>
    private static void AddElementRegion(FrameworkElement el, double? maxWidth, ref InteractiveRegionState state)
    {
        if (el.Visibility != Visibility.Visible || el.ActualWidth <= 1d || el.ActualHeight <= 1d)
            return;
        var width = maxWidth.HasValue ? Math.Min(el.ActualWidth, maxWidth.Value) : el.ActualWidth;
        if (width <= 1d)
            return;
        var origin = el.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0.0, 0.0));
        state.rects.Add(new Windows.Graphics.RectInt32((int)Math.Floor(origin.X * state.scale), (int)Math.Floor(origin.Y * state.scale), (int)Math.Ceiling(width * state.scale), (int)Math.Ceiling(el.ActualHeight * state.scale)));
    }

    /// <summary>
    /// The closed and ended flags are checked before logging and again inside the queued lambda,
    /// because the window can close between enqueueing and running. A zero width or height skips
    /// caching and window resizing, but the waiting overlay is still hidden. The third argument to
    /// TryAdaptWindowSizeToHostAspect is true only until _hasAdaptedToStreamAspect is set.
    /// </summary>
    private void OnEmbeddedStreamActive(int w, int h, string codec, string dec)
    {
        if (_isClosed || _remoteSessionEnded)
        {
            return;
        }

        Osmium.App.App.Engine.Logging.Info($"Embedded stream active: {w}x{h} {codec} via {dec}");
        base.DispatcherQueue.TryEnqueue(() =>
        {
            if (_isClosed || _remoteSessionEnded)
            {
                return;
            }

            _firstVideoFrameSeen = true;
            NotifyClientReadyForMutualConfirm();
            if (w > 0 && h > 0)
            {
                _cachedStreamWidth = w;
                _cachedStreamHeight = h;
                TryAdaptWindowSizeToHostAspect(w, h, !_hasAdaptedToStreamAspect, true);
            }
            WaitingProgressRing.IsActive = false;
            WaitingProgressRing.Visibility = Visibility.Collapsed;
            WaitingVideoOverlay.Visibility = Visibility.Collapsed;
        });
    }
}
