/*
 * Holds the settings page's tab state: a count of ten tabs, fixed indices for five of them, the
 * current tab index, an optional transition storyboard and three boolean flags.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Osmium.App.Services;

namespace Osmium.App.Views;

/// <summary>
/// Settings page using a NavigationView on the left side instead of Tabs.
/// </summary>
public sealed partial class SettingsPage : Page
{
    private const int TabCount = 10;
    private const int CaptureSecurityTabIndex = 1;
    private const int RemotePowerTabIndex = 2;
    private const int VideoTabIndex = 3;
    private const int DevicesTabIndex = 6;
    private const int SponsorTabIndex = 8;

    private bool _suppressNavSelection;
    /// <summary>
    /// Starts at 0, the field default, until something assigns it.
    /// </summary>
    private int _currentTabIndex;
    private Storyboard? _tabTransitionStoryboard;
    private bool _showingAdvancedUnlockDialog;
    private bool _selectingPrivacyWallpaper;
}
