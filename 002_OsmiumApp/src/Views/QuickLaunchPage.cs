/*
 * Runs a page that shows an account's quick-launch applications as icon tiles and hosts a
 * three-step wizard for adding a new one. Loading fetches the app list from the account service
 * into _apps. That list feeds both the device filter combo and the tile grid, while live device
 * status from the account and coordinator decides each tile's dimming, status dot and grayscale
 * icon. The wizard moves from host selection through remote folder browsing and executable
 * validation to a confirm step; _wizardBusy guards every request and slide swaps are tied to
 * _wizardAnimGen. Clicking a tile either launches locally after a prompt or runs a remote
 * start-then-connect flow inside a cancellable progress dialog, and coordinator stage events reach
 * that dialog through temporary sink delegates. Service events are attached on Loaded, detached on
 * Unloaded, and marshalled onto the page's dispatcher queue before they touch controls.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;

namespace Osmium.App.Views
{
    public sealed partial class QuickLaunchPage : Page
    {
        /// <summary>
        /// One selectable host row in the wizard's first step. BuildEligibleHostList fills it with
        /// a normalized device id, the title shown on the row and a formatted id used as the
        /// subtitle; SelectWizardHost copies the id and title into the wizard fields.
        /// </summary>
        private sealed class SelectableHostPc
        {
            public required string DeviceId { get; init; }
            public required string DisplayName { get; init; }
            public required string Subtitle { get; init; }
        }

        /// <summary>
        /// Payload for one row of the wizard's folder browser. BuildBrowserRow stores it in the
        /// row's Tag, and WizardBrowserList_ItemClick reads it back to decide whether a click
        /// browses into a folder or validates the executable at FullPath.
        /// </summary>
        private sealed class BrowserListItem
        {
            public required string Name { get; init; }
            public required string FullPath { get; init; }
            public required bool IsDirectory { get; init; }
        }

        /// <summary>
        /// True from OpenAddWizard until CloseAddWizard or a logout snap. Theme, language, device
        /// and session handlers branch on it to decide whether to redraw the wizard or the launcher
        /// grid.
        /// </summary>
        private bool _inAddWizard;
        /// <summary>
        /// Current wizard step: 0 chooses a host, 1 browses for a path, 2 confirms the name.
        /// TransitionWizardStep clamps it to that range, and button visibility, busy visuals and
        /// the primary button's enabled state all read it.
        /// </summary>
        private int _wizardStep;
        /// <summary>
        /// Generation counter shared by every slide animation on the page. Each swap increments it
        /// and captures the new value, and a storyboard's completion pins final values only when
        /// its captured value still matches. A quick Back then Next therefore cannot let the older
        /// animation finish over the newer one.
        /// </summary>
        private int _wizardAnimGen;
        /// <summary>
        /// Set while a browse, validate or add request is in flight. Every wizard action checks it
        /// first and returns, so only one request runs at a time; SetWizardBusy also updates the
        /// controls to match.
        /// </summary>
        private bool _wizardBusy;
        /// <summary>
        /// Executable path returned by a successful validation. It is cleared whenever the wizard
        /// opens or a host is chosen, and both step 2's primary button and SubmitWizardAddAsync
        /// refuse to proceed while it is blank.
        /// </summary>
        private string? _wizardValidatedExePath;
        /// <summary>
        /// Icon data URI from the same validation, sent along with the add request; it stays null
        /// when validation returned none.
        /// </summary>
        private string? _wizardValidatedIconData;
        /// <summary>
        /// Guards LoadAppsAsync against overlapping fetches. RenderLauncherGrid shows the loading
        /// panel only while this is set and _apps is still empty.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set during RefreshAllAsync and during the local toggle's signaling sync. Device-change
        /// and app-sync events are ignored while it is set, and the running operation finishes by
        /// redrawing the grid itself.
        /// </summary>
        private bool _isRefreshingAll;
        private bool _isLaunching;
        /// <summary>
        /// Raised while code sets the toggle so that the resulting Toggled event is not treated as
        /// user input.
        /// </summary>
        private bool _suppressToggle;
        /// <summary>
        /// Same role for the filter combo: raised during RebuildDeviceFilterCombo so the
        /// SelectionChanged events from clearing and refilling its items are ignored.
        /// </summary>
        private bool _suppressFilter;
        /// <summary>
        /// These delegates exist only while HandleAppTileClickedAsync shows its progress dialog.
        /// OnClientStageUpdated and OnClientStreamStarted forward coordinator events into them, and
        /// when they are null those events are dropped.
        /// </summary>
        private Action<string>? _activeStageSink;
        private Action? _activeStreamStartedSink;

        /// <summary>
        /// Host chosen in step 0, plus the parent path reported by the last successful browse,
        /// which the Up button browses to. Empty strings mean none has been set yet.
        /// </summary>
        private string _wizardHostDeviceId = string.Empty;
        private string _wizardHostDisplayName = string.Empty;
        private string _wizardParentPath = string.Empty;

        /// <summary>
        /// App list from the last successful fetch. It is the only source for the filter entries
        /// and the tiles, and a delete removes entries from it directly instead of fetching again.
        /// </summary>
        private readonly List<QuickLaunchAppDto> _apps = new List<QuickLaunchAppDto>();
        /// <summary>
        /// Decoded icons keyed by the full data URI string with ordinal comparison. One cache holds
        /// normal icons and the other the grayscale ones shown on unavailable tiles, so redrawing
        /// the grid does not decode the same icon again.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _iconCache = new Dictionary<string, BitmapImage>(StringComparer.Ordinal);
        private readonly Dictionary<string, BitmapImage> _grayIconCache = new Dictionary<string, BitmapImage>(StringComparer.Ordinal);
        /// <summary>
        /// Holds either the literal "ALL" or a normalized device id. RebuildDeviceFilterCombo
        /// resets it to "ALL" when the saved device no longer owns any app.
        /// </summary>
        private string _selectedDeviceFilter = "ALL";

        /// <summary>
        /// Path-markup strings that CreateGeometry turns into Geometry for browser rows and tile
        /// fallbacks. BuildBrowserRow picks one per row depending on whether the item is a drive,
        /// another directory or a file.
        /// </summary>
        private const string DriveIconGeometry = "M2,5.5 A1.5,1.5 0 0 1 3.5,4 H16.5 A1.5,1.5 0 0 1 18,5.5 V14.5 A1.5,1.5 0 0 1 16.5,16 H3.5 A1.5,1.5 0 0 1 2,14.5 Z M3.5,5.5 V11.5 H16.5 V5.5 Z M14,13.75 A0.85,0.85 0 1 0 15.7,13.75 A0.85,0.85 0 1 0 14,13.75 Z";
        private const string FolderIconGeometry = "M2,4.5 A1.5,1.5 0 0 1 3.5,3 H7.6 A1.5,1.5 0 0 1 8.8,3.6 L10,5 H16.5 A1.5,1.5 0 0 1 18,6.5 V15.5 A1.5,1.5 0 0 1 16.5,17 H3.5 A1.5,1.5 0 0 1 2,15.5 Z";
        private const string AppWindowIconGeometry = "M2,4.5 A1.5,1.5 0 0 1 3.5,3 H16.5 A1.5,1.5 0 0 1 18,4.5 V15.5 A1.5,1.5 0 0 1 16.5,17 H3.5 A1.5,1.5 0 0 1 2,15.5 Z M3.5,7 V15.5 H16.5 V7 Z";

        private static Microsoft.UI.Xaml.Media.Geometry CreateGeometry(string pathData)
        {
            // Parses path-markup text into a Geometry through the XAML binding helper's type
            // conversion, the same conversion XAML applies to a Data attribute written in markup.
            // It is called every time a browser row or tile is built.
            return (Microsoft.UI.Xaml.Media.Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(
                typeof(Microsoft.UI.Xaml.Media.Geometry),
                pathData);
        }

        // Clip the slide hosts (RootSlideHost / WizardSlideHost) to their current bounds.
        private void SlideHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only positive sizes replace the clip; a zero width or height leaves the previous
            // clip in place instead of installing an empty rectangle. The clip keeps a view that
            // the slide animation has offset by up to 48 px from drawing outside its host.
            if (sender is FrameworkElement fe)
            {
                double w = e.NewSize.Width;
                double h = e.NewSize.Height;
                if (w > 0 && h > 0)
                {
                    fe.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, w, h) };
                }
            }
        }

        // ── Slide host swap between main view and add wizard view ──────────────

        private void SnapToLauncherMainImmediate()
        {
            // Resets the view swap without animation: the launcher view is shown at full opacity
            // with no offset and the wizard is collapsed. It runs on page load and when a logout
            // happens mid-wizard, so the page never starts halfway through a slide or still inside
            // the wizard.
            _inAddWizard = false;
            _wizardStep = 0;
            _wizardBusy = false;
            HideWizardError();
            LauncherMainView.Visibility = Visibility.Visible;
            LauncherMainView.Opacity = 1;
            LauncherMainTransform.X = 0;
            AddWizardView.Visibility = Visibility.Collapsed;
            AddWizardView.Opacity = 1;
            AddWizardTransform.X = 0;
        }

        private void AddAppBtn_Click(object sender, RoutedEventArgs e)
        {
            // Adding needs a signed-in account, and a second click while the wizard is already
            // open is ignored.
            if (!App.Engine.AccountService.IsLoggedIn) return;
            if (_inAddWizard) return;
            OpenAddWizard();
        }

        private void OpenAddWizard()
        {
            // All state from a previous wizard run is cleared before the host list is rebuilt, so
            // a reopened wizard carries over no host, path, validated executable or name.
            _inAddWizard = true;
            _wizardStep = 0;
            _wizardHostDeviceId = string.Empty;
            _wizardHostDisplayName = string.Empty;
            _wizardParentPath = string.Empty;
            _wizardValidatedExePath = null;
            _wizardValidatedIconData = null;
            WizardPathBox.Text = string.Empty;
            WizardAppNameBox.Text = string.Empty;
            WizardBrowserList.Items.Clear();
            WizardCandidateHintText.Visibility = Visibility.Collapsed;
            HideWizardError();
            // SetWizardBusy(false) returns the busy rings and inputs to their idle state together
            // with the flag.
            SetWizardBusy(false);
            PopulateWizardHostChoices();
            // The step panels snap to step 0 before the view slides in, so no step transition
            // plays inside the incoming view. UpdateWizardStepVisuals then hides the primary
            // button, because step 0 advances when a host row is clicked.
            SnapWizardStepPanelsImmediate(0);
            UpdateWizardStepVisuals();
            // Taking a new generation here cancels the final-value pinning of any swap still
            // running, such as a close animation that has not finished.
            int gen = ++_wizardAnimGen;
            AnimateHorizontalSwap(
                LauncherMainView,
                LauncherMainTransform,
                AddWizardView,
                AddWizardTransform,
                forward: true,
                isStillCurrent: () => gen == _wizardAnimGen);
        }

        private void CloseAddWizard(bool reloadApps)
        {
            // Closing twice does nothing. _wizardBusy is cleared directly and SetWizardBusy is not
            // called, so the wizard's busy controls keep their last state until OpenAddWizard
            // resets them.
            if (!_inAddWizard) return;
            _inAddWizard = false;
            _wizardBusy = false;
            HideWizardError();
            int gen = ++_wizardAnimGen;
            AnimateHorizontalSwap(
                AddWizardView,
                AddWizardTransform,
                LauncherMainView,
                LauncherMainTransform,
                forward: false,
                isStillCurrent: () => gen == _wizardAnimGen);
            // reloadApps is true only after a successful add, so the new app is fetched; Back from
            // step 0 closes without a reload.
            if (reloadApps)
            {
                _ = LoadAppsAsync();
            }
        }

        private void PopulateWizardHostChoices()
        {
            // The list is rebuilt from scratch on open, on Back to step 0, and on language or
            // device changes while step 0 shows, so host online state and permissions are current
            // whenever the list is visible.
            WizardHostListPanel.Children.Clear();
            List<SelectableHostPc> eligible = BuildEligibleHostList();
            // With no eligible host the explanatory panel is shown and the list stays empty, which
            // leaves Back as the only way out of step 0.
            if (eligible.Count == 0)
            {
                WizardNoHostPanel.Visibility = Visibility.Visible;
                return;
            }

            WizardNoHostPanel.Visibility = Visibility.Collapsed;
            for (int i = 0; i < eligible.Count; i++)
            {
                // A divider goes before every row except the first, so n hosts produce n-1
                // dividers.
                if (i > 0)
                {
                    WizardHostListPanel.Children.Add(new Border
                    {
                        Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["OsmiumHorizontalDividerStyle"]
                    });
                }

                SelectableHostPc host = eligible[i];
                Grid rowGrid = new Grid
                {
                    ColumnSpacing = 14,
                    MinHeight = 38
                };
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                FontIcon pcIcon = new FontIcon
                {
                    Glyph = "\uF35A",
                    FontSize = 22,
                    Width = 28,
                    Height = 28,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // The icon font resource is optional; when it is missing or not a FontFamily, both
                // the row icon and the chevron keep the default font. iconFont stays in scope so
                // the chevron below reuses the same lookup.
                if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("FluentIconsFont", out object iconFont) &&
                    iconFont is FontFamily iconFontFamily)
                {
                    pcIcon.FontFamily = iconFontFamily;
                }

                StackPanel nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
                nameStack.Children.Add(new TextBlock { Text = host.DisplayName, FontSize = 14, FontWeight = FontWeights.Medium });
                nameStack.Children.Add(new TextBlock
                {
                    Text = host.Subtitle,
                    FontSize = 12,
                    Foreground = Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"] as Brush
                });

                FontIcon chevron = new FontIcon { Glyph = "\uF2AF", FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                chevron.Foreground = Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"] as Brush;
                if (iconFont is FontFamily chevronFontFamily)
                {
                    chevron.FontFamily = chevronFontFamily;
                }

                Grid.SetColumn(pcIcon, 0);
                Grid.SetColumn(nameStack, 1);
                Grid.SetColumn(chevron, 2);
                rowGrid.Children.Add(pcIcon);
                rowGrid.Children.Add(nameStack);
                rowGrid.Children.Add(chevron);

                Button rowButton = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(0),
                    Padding = new Thickness(18, 14, 18, 14),
                    Content = rowGrid
                };
                // host is declared inside the loop, so each button's handler captures its own
                // row's host rather than the last one.
                rowButton.Click += (_, _) => SelectWizardHost(host);
                WizardHostListPanel.Children.Add(rowButton);
            }
        }

        private void SelectWizardHost(SelectableHostPc host)
        {
            // Ignored while a request runs, so a late click cannot switch hosts under an in-flight
            // browse.
            if (_wizardBusy) return;
            // Choosing a host discards the previous host's path, parent and validation, because
            // those came from another machine's file system.
            _wizardHostDeviceId = host.DeviceId;
            _wizardHostDisplayName = host.DisplayName;
            _wizardParentPath = string.Empty;
            _wizardValidatedExePath = null;
            _wizardValidatedIconData = null;
            WizardPathBox.Text = string.Empty;
            WizardSelectedHostCaption.Text = host.DisplayName;
            WizardCandidateHintText.Visibility = Visibility.Collapsed;
            HideWizardError();
            // The step is switched before browsing so that _wizardStep is already 1 when
            // BrowseWizardPathAsync calls SetWizardBusy, which shows the browser ring only on step
            // 1. The empty path is the same request the Drives button sends.
            TransitionWizardStep(targetStep: 1, forward: true);
            _ = BrowseWizardPathAsync(string.Empty);
        }

        private void TransitionWizardStep(int targetStep, bool forward)
        {
            // targetStep is clamped to 0..2, so 3 becomes 2 and -1 becomes 0. Step visuals update
            // before the animation starts, so badges and buttons reflect the new step at once.
            int fromStep = _wizardStep;
            _wizardStep = Math.Clamp(targetStep, 0, 2);
            UpdateWizardStepVisuals();

            StackPanel outgoing = GetWizardStepPanel(fromStep);
            StackPanel incoming = GetWizardStepPanel(_wizardStep);
            // When the clamped step maps to the panel already shown, nothing slides and the panels
            // are just snapped to that step.
            if (ReferenceEquals(outgoing, incoming))
            {
                SnapWizardStepPanelsImmediate(_wizardStep);
                return;
            }

            // Collapse every panel except the incoming one
            foreach (StackPanel sp in new[] { StepPanelSelectHost, StepPanelSelectPath, StepPanelConfirmAdd })
            {
                // Offset and opacity are also reset on every collapsed panel, the outgoing one
                // included, so a panel interrupted mid-slide starts clean the next time it comes
                // in.
                if (ReferenceEquals(sp, incoming)) continue;
                sp.Visibility = Visibility.Collapsed;
                sp.Opacity = 1;
                GetWizardStepTransform(sp).X = 0;
            }

            // This is the same counter as the main/wizard swap, so a step slide also cancels the
            // pinning of a view swap still in progress, and the other way round.
            int gen = ++_wizardAnimGen;
            AnimateHorizontalSwap(
                outgoing,
                GetWizardStepTransform(outgoing),
                incoming,
                GetWizardStepTransform(incoming),
                forward,
                isStillCurrent: () => gen == _wizardAnimGen);
        }

        private void SnapWizardStepPanelsImmediate(int step)
        {
            // Exactly one panel is visible, and all three get zero offset and full opacity, which
            // clears any partial state left by an interrupted slide.
            StepPanelSelectHost.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
            StepPanelSelectPath.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            StepPanelConfirmAdd.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            StepSelectHostTransform.X = 0;
            StepSelectPathTransform.X = 0;
            StepConfirmAddTransform.X = 0;
            StepPanelSelectHost.Opacity = 1;
            StepPanelSelectPath.Opacity = 1;
            StepPanelConfirmAdd.Opacity = 1;
        }

        private StackPanel GetWizardStepPanel(int step)
        {
            // Any step other than 0 or 1 maps to the confirm panel; callers pass the clamped
            // _wizardStep, which makes that case step 2.
            return step switch
            {
                0 => StepPanelSelectHost,
                1 => StepPanelSelectPath,
                _ => StepPanelConfirmAdd
            };
        }

        private TranslateTransform GetWizardStepTransform(StackPanel panel)
        {
            // Panels are compared by reference, and any panel other than the first two falls
            // through to the confirm panel's transform.
            if (ReferenceEquals(panel, StepPanelSelectHost)) return StepSelectHostTransform;
            if (ReferenceEquals(panel, StepPanelSelectPath)) return StepSelectPathTransform;
            return StepConfirmAddTransform;
        }

        private void UpdateWizardStepVisuals()
        {
            // Each node is styled by comparing its index with the active step, so at step 2 nodes
            // 0 and 1 show check marks and node 2 is the active one.
            ApplyWizardStepNode(QlStepBadge1, QlStepNum1, QlStepCheck1, QlStepLabel1, 0, _wizardStep);
            ApplyWizardStepNode(QlStepBadge2, QlStepNum2, QlStepCheck2, QlStepLabel2, 1, _wizardStep);
            ApplyWizardStepNode(QlStepBadge3, QlStepNum3, QlStepCheck3, QlStepLabel3, 2, _wizardStep);

            // Resource lookups can yield null; if either brush is missing, the connectors keep
            // their current background. Connector 1 lights from step 1 and connector 2 from step
            // 2.
            Brush accentBrush = Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"] as Brush;
            Brush dividerBrush = Microsoft.UI.Xaml.Application.Current.Resources["OsmiumDividerBrush"] as Brush;
            if (accentBrush is not null && dividerBrush is not null)
            {
                QlStepConnector1.Background = _wizardStep >= 1 ? accentBrush : dividerBrush;
                QlStepConnector2.Background = _wizardStep >= 2 ? accentBrush : dividerBrush;
            }

            // Shows the one-based step, for example "2 / 3" while browsing at step 1.
            QlStepProgressText.Text = $"{_wizardStep + 1} / 3";

            // Step 0 hides the primary button because choosing a host row advances on its own;
            // step 1 shows the next label with its icon, and step 2 shows the confirm label
            // without it.
            if (_wizardStep == 0)
            {
                BtnQlWizardPrimary.Visibility = Visibility.Collapsed;
            }
            else if (_wizardStep == 1)
            {
                BtnQlWizardPrimary.Visibility = Visibility.Visible;
                BtnQlWizardPrimaryText.Text = LocalizationService.GetString("QL_StepNextBtn");
                BtnQlWizardPrimaryIcon.Visibility = Visibility.Visible;
            }
            else
            {
                BtnQlWizardPrimary.Visibility = Visibility.Visible;
                BtnQlWizardPrimaryText.Text = LocalizationService.GetString("QL_ConfirmAddBtn");
                BtnQlWizardPrimaryIcon.Visibility = Visibility.Collapsed;
            }

            // The enabled state is recomputed last, after the visibility and text for the new step
            // are set.
            UpdateWizardPrimaryEnabled();
        }

        private static void ApplyWizardStepNode(
            Border badge,
            TextBlock numText,
            FontIcon checkIcon,
            TextBlock label,
            int nodeIndex,
            int activeStep)
        {
            // done and active never hold together: a node below the active step is done, one equal
            // to it is active, one above it is pending. With activeStep 1, node 0 is done, node 1
            // active and node 2 pending.
            bool done = activeStep > nodeIndex;
            bool active = activeStep == nodeIndex;

            Brush accentBrush = Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"] as Brush;
            Brush subtleBrush = Microsoft.UI.Xaml.Application.Current.Resources["OsmiumSubtlePillBrush"] as Brush;
            Brush onAccentBrush = Microsoft.UI.Xaml.Application.Current.Resources["TextOnAccentFillColorPrimaryBrush"] as Brush;
            Brush primaryTextBrush = Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorPrimaryBrush"] as Brush;
            Brush secondaryTextBrush = Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"] as Brush;

            // Done and active nodes share the accent badge, while pending ones get the subtle pill
            // brush. Each brush is applied only if its resource resolved; otherwise the previous
            // value stays.
            if (done || active)
            {
                if (accentBrush is not null)
                {
                    badge.Background = accentBrush;
                }
                if (onAccentBrush is not null)
                {
                    numText.Foreground = onAccentBrush;
                }
            }
            else
            {
                if (subtleBrush is not null)
                {
                    badge.Background = subtleBrush;
                }
                if (secondaryTextBrush is not null)
                {
                    numText.Foreground = secondaryTextBrush;
                }
            }

            // A done node swaps its number for the check icon, and only the active node gets the
            // semibold label.
            numText.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
            checkIcon.Visibility = done ? Visibility.Visible : Visibility.Collapsed;

            label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            if (active || done)
            {
                if (primaryTextBrush is not null)
                {
                    label.Foreground = primaryTextBrush;
                }
            }
            else if (secondaryTextBrush is not null)
            {
                label.Foreground = secondaryTextBrush;
            }
        }

        // ── Wizard shell interactions ──────────────────────────────────────────

        private void ShowWizardError(string message)
        {
            // Both IsOpen and Visibility are set, because HideWizardError and the Closed handler
            // collapse the bar and opening it alone would leave it collapsed.
            WizardErrorBar.Message = message;
            WizardErrorBar.IsOpen = true;
            WizardErrorBar.Visibility = Visibility.Visible;
        }

        private void HideWizardError()
        {
            WizardErrorBar.IsOpen = false;
            WizardErrorBar.Visibility = Visibility.Collapsed;
        }

        private void WizardErrorBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
        {
            // When the user dismisses the bar, its Visibility is collapsed to match, so it takes
            // no layout space until ShowWizardError opens it again.
            WizardErrorBar.Visibility = Visibility.Collapsed;
        }

        private void SetWizardBusy(bool busy)
        {
            // The browser ring and the dimmed list appear only on step 1, where the folder list is
            // shown; on step 2 a busy state shows only the main ring. Up also needs a non-empty
            // path box, so it stays disabled while the box is empty.
            _wizardBusy = busy;
            WizardBusyRing.IsActive = busy;
            WizardBusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            WizardBrowserRing.IsActive = busy && _wizardStep == 1;
            WizardBrowserRing.Visibility = (busy && _wizardStep == 1) ? Visibility.Visible : Visibility.Collapsed;
            WizardBrowserList.Opacity = (busy && _wizardStep == 1) ? 0.45 : 1.0;
            BtnQlWizardBack.IsEnabled = !busy;
            WizardDrivesBtn.IsEnabled = !busy;
            WizardOpenPathBtn.IsEnabled = !busy;
            WizardUpBtn.IsEnabled = !busy && !string.IsNullOrEmpty(WizardPathBox.Text);
            WizardPathBox.IsEnabled = !busy;
            WizardAppNameBox.IsEnabled = !busy;
            UpdateWizardPrimaryEnabled();
        }

        private void UpdateWizardPrimaryEnabled()
        {
            // Step 1 needs only the idle state, since the typed path is checked on click; step 2
            // also needs a validated executable and a non-blank name. Step 0 leaves the button
            // untouched because it is hidden there.
            if (_wizardStep == 1)
            {
                BtnQlWizardPrimary.IsEnabled = !_wizardBusy;
            }
            else if (_wizardStep == 2)
            {
                BtnQlWizardPrimary.IsEnabled = !_wizardBusy
                    && !string.IsNullOrWhiteSpace(_wizardValidatedExePath)
                    && !string.IsNullOrWhiteSpace(WizardAppNameBox.Text);
            }
        }

        private void BtnQlWizardBack_Click(object sender, RoutedEventArgs e)
        {
            // Back is ignored while a request runs. Step 0 leaves the wizard without reloading
            // apps, and step 2 returns to browsing with the current list intact.
            if (_wizardBusy) return;
            HideWizardError();
            if (_wizardStep <= 0)
            {
                CloseAddWizard(reloadApps: false);
                return;
            }
            if (_wizardStep == 2)
            {
                TransitionWizardStep(targetStep: 1, forward: false);
                return;
            }
            // Going back to host selection rebuilds the host list first, because OnDevicesChanged
            // refreshes that list only while step 0 is showing.
            PopulateWizardHostChoices();
            TransitionWizardStep(targetStep: 0, forward: false);
        }

        private void BtnQlWizardPrimary_Click(object sender, RoutedEventArgs e)
        {
            if (_wizardBusy) return;
            // Step 1 validates whatever is in the path box, trimmed, and step 2 submits. At step 0
            // the button is hidden, so nothing happens.
            if (_wizardStep == 1)
            {
                _ = ValidateAndAdvanceAsync(WizardPathBox.Text.Trim());
            }
            else if (_wizardStep == 2)
            {
                _ = SubmitWizardAddAsync();
            }
        }

        private void WizardDrivesBtn_Click(object sender, RoutedEventArgs e)
        {
            // Requests the empty path, the same browse SelectWizardHost starts with.
            _ = BrowseWizardPathAsync(string.Empty);
        }

        private void WizardUpBtn_Click(object sender, RoutedEventArgs e)
        {
            // Uses the parent reported by the last successful browse, not a path derived from the
            // text box.
            _ = BrowseWizardPathAsync(_wizardParentPath);
        }

        private void WizardOpenPathBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = BrowseWizardPathAsync(WizardPathBox.Text.Trim());
        }

        private void WizardPathBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Enter is consumed even when the text is then handled as a browse. A path ending in
            // ".exe" in any case, such as "D:\Tools\app.EXE", goes straight to validation;
            // anything else, a blank box included, is browsed.
            if (e.Key != VirtualKey.Enter || _wizardBusy) return;
            e.Handled = true;
            string typed = WizardPathBox.Text.Trim();
            if (typed.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
            {
                _ = ValidateAndAdvanceAsync(typed);
            }
            else
            {
                _ = BrowseWizardPathAsync(typed);
            }
        }

        private void WizardAppNameBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            // Keeps step 2's primary button in step with the name text as the user types.
            UpdateWizardPrimaryEnabled();
        }

        private void WizardAppNameBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Enter submits only when the primary button is already enabled, which at step 2 means
            // a validated path and a non-blank name.
            if (e.Key == VirtualKey.Enter && !_wizardBusy && BtnQlWizardPrimary.IsEnabled)
            {
                e.Handled = true;
                _ = SubmitWizardAddAsync();
            }
        }

        private void WizardBrowserList_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            if (_wizardBusy) return;
            // Items are the row elements built by BuildBrowserRow, so the clicked item is a
            // FrameworkElement whose Tag holds the BrowserListItem. Folders browse deeper; an
            // executable fills the path box and is validated, which moves to step 2 on success.
            if (e.ClickedItem is FrameworkElement fe && fe.Tag is BrowserListItem item)
            {
                if (item.IsDirectory)
                {
                    _ = BrowseWizardPathAsync(item.FullPath);
                }
                else
                {
                    WizardPathBox.Text = item.FullPath;
                    _ = ValidateAndAdvanceAsync(item.FullPath);
                }
            }
        }

        private async Task BrowseWizardPathAsync(string targetPath)
        {
            // Because of the early busy return, a browse requested during another request is
            // dropped, not queued.
            if (_wizardBusy) return;
            HideWizardError();
            WizardCandidateHintText.Visibility = Visibility.Collapsed;
            SetWizardBusy(true);
            try
            {
                // On failure the error bar shows, and the path box, parent path and list keep
                // their previous contents.
                QuickLaunchBrowseResult result = await App.Engine.QuickLaunch.BrowseAsync(_wizardHostDeviceId, targetPath);
                if (!result.Ok)
                {
                    ShowWizardError(FormatQuickLaunchError(result.Code, result.Reason));
                    return;
                }

                // The path box takes the current path the host reports rather than what was typed.
                // The list is then rebuilt with all directories first and executables after, each
                // in the order the host returned them.
                WizardPathBox.Text = result.CurrentPath;
                _wizardParentPath = result.ParentPath;
                WizardBrowserList.Items.Clear();
                foreach (QuickLaunchBrowseEntry folder in result.Directories)
                {
                    WizardBrowserList.Items.Add(BuildBrowserRow(new BrowserListItem
                    {
                        Name = folder.Name,
                        FullPath = folder.Path,
                        IsDirectory = true
                    }));
                }
                foreach (QuickLaunchBrowseEntry exe in result.Executables)
                {
                    WizardBrowserList.Items.Add(BuildBrowserRow(new BrowserListItem
                    {
                        Name = exe.Name,
                        FullPath = exe.Path,
                        IsDirectory = false
                    }));
                }
            }
            finally
            {
                // Busy is cleared in finally, so the controls are re-enabled even when the request
                // throws.
                SetWizardBusy(false);
            }
        }

        private async Task ValidateAndAdvanceAsync(string targetPath)
        {
            // A blank path shows the enter-a-path message without contacting the host.
            if (_wizardBusy) return;
            HideWizardError();
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                ShowWizardError(LocalizationService.GetString("QL_ErrEnterPath"));
                return;
            }

            SetWizardBusy(true);
            try
            {
                // The host may ask for a choice instead of resolving one executable. When
                // NeedsExeSelection is set and at least one candidate came back, the list is
                // replaced with those executables and the wizard stays on step 1.
                QuickLaunchValidateResult res = await App.Engine.QuickLaunch.ValidateAsync(_wizardHostDeviceId, targetPath);
                if (!res.Ok)
                {
                    ShowWizardError(FormatQuickLaunchError(res.Code, res.Reason));
                    return;
                }

                if (res.NeedsExeSelection && res.Candidates.Count > 0)
                {
                    WizardCandidateHintText.Text = LocalizationService.GetString("QL_SelectExeCandidateLabel");
                    WizardCandidateHintText.Visibility = Visibility.Visible;
                    WizardBrowserList.Items.Clear();
                    // Clicking one of these candidates calls this method again with its full path.
                    foreach (QuickLaunchBrowseEntry candidate in res.Candidates)
                    {
                        WizardBrowserList.Items.Add(BuildBrowserRow(new BrowserListItem
                        {
                            Name = candidate.Name,
                            FullPath = candidate.Path,
                            IsDirectory = false
                        }));
                    }
                    return;
                }

                // Only this branch sets the validated path and icon data that step 2 and the add
                // request depend on.
                WizardCandidateHintText.Visibility = Visibility.Collapsed;
                _wizardValidatedExePath = res.ResolvedExePath;
                _wizardValidatedIconData = res.IconData;
                WizardConfirmHostText.Text = _wizardHostDisplayName;
                WizardConfirmPathText.Text = res.ResolvedExePath;
                // The host's suggested name wins; otherwise the file name without its extension is
                // used, so a resolved path ending in "Editor.exe" yields "Editor".
                WizardAppNameBox.Text = string.IsNullOrWhiteSpace(res.SuggestedName)
                    ? System.IO.Path.GetFileNameWithoutExtension(res.ResolvedExePath)
                    : res.SuggestedName;
                // The fallback icon stays visible unless the icon data decodes. A decoded icon
                // also goes into _iconCache under the same data URI, so the tile later built for
                // this app reuses it without decoding again.
                WizardPreviewIcon.Source = null;
                WizardPreviewFallback.Visibility = Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(res.IconData))
                {
                    BitmapImage? decoded = await DecodeDataUriToBitmapAsync(res.IconData);
                    if (decoded is not null)
                    {
                        _iconCache[res.IconData] = decoded;
                        WizardPreviewIcon.Source = decoded;
                        WizardPreviewFallback.Visibility = Visibility.Collapsed;
                    }
                }

                // Focus is requested through the dispatcher queue, after the transition has made
                // the confirm panel visible.
                TransitionWizardStep(targetStep: 2, forward: true);
                DispatcherQueue.TryEnqueue(() => WizardAppNameBox.Focus(FocusState.Programmatic));
            }
            finally
            {
                // SetWizardBusy(false) runs after the step change, so at step 2 it leaves the
                // browser ring hidden and updates the primary button for the confirm step.
                SetWizardBusy(false);
            }
        }

        private async Task SubmitWizardAddAsync()
        {
            if (_wizardBusy) return;
            // Returns silently without a validated path and a name; the primary button is disabled
            // in that state anyway.
            if (string.IsNullOrWhiteSpace(_wizardValidatedExePath) || string.IsNullOrWhiteSpace(WizardAppNameBox.Text))
            {
                return;
            }

            HideWizardError();
            SetWizardBusy(true);
            try
            {
                // The name is trimmed before sending; the host id, path and icon data are the
                // values captured at selection and validation time.
                AccountApiResult<QuickLaunchAddResultData> res = await App.Engine.AccountService.AddQuickLaunchAppAsync(
                    _wizardHostDeviceId,
                    WizardAppNameBox.Text.Trim(),
                    _wizardValidatedExePath,
                    _wizardValidatedIconData);

                if (!res.Ok)
                {
                    // Only the numeric code is available here, so the reason is passed empty and
                    // FormatQuickLaunchError goes straight to its code mapping.
                    ShowWizardError(FormatQuickLaunchError(res.Code, string.Empty));
                    return;
                }

                // Success closes the wizard with a reload so the new app appears among the tiles.
                CloseAddWizard(reloadApps: true);
            }
            finally
            {
                // On success CloseAddWizard has already cleared _inAddWizard and _wizardBusy, so
                // the control reset here runs only when the wizard stays open after a failure or
                // exception.
                if (_inAddWizard) SetWizardBusy(false);
            }
        }

        // ── Eligible host list (this PC + same-account PC peers) ───────────────

        private List<SelectableHostPc> BuildEligibleHostList()
        {
            List<SelectableHostPc> list = new List<SelectableHostPc>();
            // This PC is listed first, and only when its own setting allows quick launch.
            string localDevice = DeviceIdentity.NormalizeDeviceId(App.Engine.SettingsService.Identity.DeviceId);
            if (App.Engine.SettingsService.Settings.HostAllowQuickLaunch)
            {
                string localName = App.Engine.AccountService.GetEffectiveLocalDeviceName();
                list.Add(new SelectableHostPc
                {
                    DeviceId = localDevice,
                    DisplayName = $"{localName} ({LocalizationService.GetString("QL_ThisPcTag")})",
                    Subtitle = DeviceIdentity.FormatDeviceId(localDevice)
                });
            }

            foreach (AccountDeviceDto peer in App.Engine.AccountService.SameAccountDevices)
            {
                // A peer is skipped when its id is empty or equals this PC's id, or it is not a
                // computer, is offline or has quick launch off; it must pass all five checks. Ids
                // are normalized before the comparison, so a different spelling of the local id
                // does not add a second local entry.
                string target = DeviceIdentity.NormalizeDeviceId(peer.DeviceId);
                if (string.IsNullOrEmpty(target)
                    || string.Equals(target, localDevice, System.StringComparison.Ordinal)
                    || !peer.IsComputerDevice
                    || !peer.IsOnline
                    || !peer.AllowQuickLaunch)
                {
                    continue;
                }

                // A peer without a name shows its formatted id as both title and subtitle.
                list.Add(new SelectableHostPc
                {
                    DeviceId = target,
                    DisplayName = string.IsNullOrWhiteSpace(peer.DeviceName)
                        ? DeviceIdentity.FormatDeviceId(target)
                        : peer.DeviceName,
                    Subtitle = DeviceIdentity.FormatDeviceId(target)
                });
            }

            return list;
        }

        // ── Folder browser row construction ────────────────────────────────────

        private static FrameworkElement BuildBrowserRow(BrowserListItem item)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Padding = new Thickness(6, 5, 6, 5),
                Tag = item
            };

            // A drive root is a directory path of at most three characters ending in ":\", so
            // "C:\" is a drive while "C:\Games" and any file path are not.
            bool isDrive = item.IsDirectory && item.FullPath.Length <= 3 &&
                           item.FullPath.EndsWith(":\\", System.StringComparison.Ordinal);

            string geometry = isDrive ? DriveIconGeometry
                : item.IsDirectory ? FolderIconGeometry
                : AppWindowIconGeometry;

            var pathIcon = new PathIcon
            {
                Data = CreateGeometry(geometry),
                Width = 20,
                Height = 20
            };

            // Only ordinary folders get the fixed custom foreground; drives and executables keep
            // the inherited one.
            if (item.IsDirectory && !isDrive)
            {
                pathIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 229, 169, 60));
            }

            // The Viewbox scales the 20x20 icon down into a 17x17 box.
            var iconWrapper = new Viewbox
            {
                Width = 17,
                Height = 17,
                VerticalAlignment = VerticalAlignment.Center,
                Child = pathIcon
            };

            var nameText = new TextBlock
            {
                Text = item.Name,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            row.Children.Add(iconWrapper);
            row.Children.Add(nameText);
            return row;
        }

        // ── Wizard slide animation ─────────────────────────────────────────────

        private static void AnimateHorizontalSwap(
            UIElement outgoing,
            TranslateTransform outgoingTransform,
            UIElement incoming,
            TranslateTransform incomingTransform,
            bool forward,
            Func<bool> isStillCurrent,
            double slideDistance = 48)
        {
            // With the default distance of 48, forward brings the incoming view in from +48 px
            // (the right) and backward from -48 px (the left), both ending at 0.
            double sign = forward ? 1.0 : -1.0;
            double fromX = sign * slideDistance;

            // The outgoing element is collapsed and reset at once, so only the incoming element
            // moves and there is no exit motion.
            outgoing.Visibility = Visibility.Collapsed;
            outgoing.Opacity = 1;
            outgoing.IsHitTestVisible = true;
            outgoingTransform.X = 0;
            // The incoming element is placed at the offset and made fully transparent before it
            // becomes visible, so its first frame does not flash at the final position.
            incoming.IsHitTestVisible = true;
            incomingTransform.X = fromX;
            incoming.Opacity = 0;
            incoming.Visibility = Visibility.Visible;

            var sb = new Storyboard();

            // The slide runs 260 ms with a steep exponential ease-out and the fade 210 ms, so the
            // view is fully opaque before it stops moving.
            var slide = new DoubleAnimation
            {
                From = fromX,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(260)),
                EasingFunction = new ExponentialEase { Exponent = 5, EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(slide, incomingTransform);
            Storyboard.SetTargetProperty(slide, "X");

            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(210)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, incoming);
            Storyboard.SetTargetProperty(fade, "Opacity");

            sb.Children.Add(slide);
            sb.Children.Add(fade);

            sb.Completed += (_, _) =>
            {
                // Final values are pinned after the storyboard ends only when isStillCurrent
                // reports that no newer swap has started; otherwise the newer swap has already
                // reset these elements and they are left alone.
                if (!isStillCurrent()) return;
                incomingTransform.X = 0;
                incoming.Opacity = 1;
            };
            sb.Begin();
        }

        // ── Launcher page lifecycle ────────────────────────────────────────────

        public QuickLaunchPage()
        {
            // The theme and language handlers are attached here, once per instance, rather than in
            // Loaded.
            InitializeComponent();
            Loaded += QuickLaunchPage_Loaded;
            Unloaded += QuickLaunchPage_Unloaded;
            // Tile colors are fixed from the dark/light flag when each tile is built, so a theme
            // change rebuilds the grid; in the wizard the step nodes re-read their brushes
            // instead.
            ActualThemeChanged += (_, _) =>
            {
                if (!_inAddWizard)
                {
                    RenderLauncherGrid();
                }
                else
                {
                    UpdateWizardStepVisuals();
                }
            };

            // The language event is handled on the dispatcher queue. Texts, combo entries and the
            // active view are rebuilt, and host rows are regenerated only at step 0, since their
            // this-PC tag is localized when a row is built.
            LocalizationService.LanguageChanged += () =>
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    ApplyLocalization();
                    RebuildDeviceFilterCombo();
                    if (_inAddWizard)
                    {
                        UpdateWizardStepVisuals();
                        if (_wizardStep == 0)
                        {
                            PopulateWizardHostChoices();
                        }
                    }
                    else
                    {
                        RenderLauncherGrid();
                    }
                });
            };
        }

        private void QuickLaunchPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a handler from being attached twice if Loaded fires
            // again without an Unloaded in between.
            App.Engine.AccountService.SessionChanged -= OnSessionChanged;
            App.Engine.AccountService.SessionChanged += OnSessionChanged;
            App.Engine.AccountService.SameAccountDevicesChanged -= OnDevicesChanged;
            App.Engine.AccountService.SameAccountDevicesChanged += OnDevicesChanged;
            App.Engine.Signaling.QuickLaunchAppsSyncReceived -= OnAppsSyncReceived;
            App.Engine.Signaling.QuickLaunchAppsSyncReceived += OnAppsSyncReceived;
            App.Engine.Coordinator.HostSessionStarted -= OnHostSessionChanged;
            App.Engine.Coordinator.HostSessionStarted += OnHostSessionChanged;
            App.Engine.Coordinator.HostSessionEnded -= OnHostSessionEnded;
            App.Engine.Coordinator.HostSessionEnded += OnHostSessionEnded;
            App.Engine.Coordinator.ClientStageUpdated += OnClientStageUpdated;
            App.Engine.Coordinator.ClientStreamStarted += OnClientStreamStarted;

            // Every load starts on the launcher view with current texts, toggle state and filter,
            // then fetches apps in the background.
            SnapToLauncherMainImmediate();
            ApplyLocalization();
            SyncLocalHostToggle();
            RebuildDeviceFilterCombo();
            _ = LoadAppsAsync();
        }

        private void QuickLaunchPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Every service handler attached in Loaded is detached here, so an unloaded page stops
            // reacting to account, signaling and coordinator events.
            App.Engine.AccountService.SessionChanged -= OnSessionChanged;
            App.Engine.AccountService.SameAccountDevicesChanged -= OnDevicesChanged;
            App.Engine.Signaling.QuickLaunchAppsSyncReceived -= OnAppsSyncReceived;
            App.Engine.Coordinator.HostSessionStarted -= OnHostSessionChanged;
            App.Engine.Coordinator.HostSessionEnded -= OnHostSessionEnded;
            App.Engine.Coordinator.ClientStageUpdated -= OnClientStageUpdated;
            App.Engine.Coordinator.ClientStreamStarted -= OnClientStreamStarted;
        }

        // ── Event handlers ──────────────────────────────────────────────────────

        private void OnSessionChanged()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // On logout during the wizard the view snaps back without animation. The reload
                // then shows the logged-out panel, because LoadAppsAsync checks the session first.
                if (!App.Engine.AccountService.IsLoggedIn && _inAddWizard)
                {
                    SnapToLauncherMainImmediate();
                }
                SyncLocalHostToggle();
                RebuildDeviceFilterCombo();
                _ = LoadAppsAsync();
            });
        }

        private void OnDevicesChanged(IReadOnlyList<AccountDeviceDto> _)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Skipped during a full refresh, which redraws the filter and grid when it
                // finishes. In the wizard only the host list at step 0 is refreshed; otherwise the
                // launcher is redrawn because tile status comes from the device list.
                if (_isRefreshingAll) return;
                if (_inAddWizard)
                {
                    if (_wizardStep == 0)
                    {
                        PopulateWizardHostChoices();
                    }
                    return;
                }
                RebuildDeviceFilterCombo();
                RenderLauncherGrid();
            });
        }

        private void OnAppsSyncReceived()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // An app sync during a full refresh is dropped, since the refresh ends with its
                // own LoadAppsAsync.
                if (!_isRefreshingAll)
                {
                    _ = LoadAppsAsync();
                }
            });
        }

        private void OnHostSessionChanged(HostSessionActiveInfo _)
        {
            // Host session start and end both just re-sync the toggle, which is disabled while
            // this PC streams as host.
            DispatcherQueue.TryEnqueue(SyncLocalHostToggle);
        }

        private void OnHostSessionEnded(string _)
        {
            DispatcherQueue.TryEnqueue(SyncLocalHostToggle);
        }

        private void OnClientStageUpdated(string stage)
        {
            // Stage text reaches the progress dialog only while a remote launch has installed a
            // sink; otherwise the stage is discarded.
            DispatcherQueue.TryEnqueue(() => _activeStageSink?.Invoke(stage));
        }

        private void OnClientStreamStarted()
        {
            DispatcherQueue.TryEnqueue(() => _activeStreamStartedSink?.Invoke());
        }

        // ── Localization ────────────────────────────────────────────────────────

        private void ApplyLocalization()
        {
            // All page strings are reapplied from the localization service on load and on every
            // language change.
            PageTitleText.Text = LocalizationService.GetString("QL_PageTitle");
            RefreshBtnText.Text = LocalizationService.GetString("Gamepad_RefreshBtn");
            AddAppBtnText.Text = LocalizationService.GetString("QL_AddAppBtn");
            HostToggleTitleText.Text = LocalizationService.GetString("Host_RowAllowQuickLaunch");
            HostToggleDescText.Text = LocalizationService.GetString("Host_RowAllowQuickLaunchDesc");
            LoggedOutTitleText.Text = LocalizationService.GetString("QL_LoggedOutTitle");
            LoggedOutDescText.Text = LocalizationService.GetString("QL_LoggedOutDesc");
            GoLoginBtn.Content = LocalizationService.GetString("QL_GoLoginBtn");
            LoadingText.Text = LocalizationService.GetString("QL_Loading");
            EmptyTitleText.Text = LocalizationService.GetString("QL_EmptyTitle");
            EmptyDescText.Text = LocalizationService.GetString("QL_EmptyDesc");
            EmptyAddBtn.Content = LocalizationService.GetString("QL_AddAppBtn");

            WizardPageTitleText.Text = LocalizationService.GetString("QL_AddDialogTitle");
            QlStepLabel1.Text = LocalizationService.GetString("QL_StepSelectHost");
            QlStepLabel2.Text = LocalizationService.GetString("QL_StepSelectDir");
            QlStepLabel3.Text = LocalizationService.GetString("QL_StepConfirm");
            WizardDrivesBtn.Content = LocalizationService.GetString("QL_DrivesBtn");
            WizardUpBtn.Content = LocalizationService.GetString("QL_UpBtn");
            WizardOpenPathBtn.Content = LocalizationService.GetString("QL_BrowseBtn");
            WizardPathBox.PlaceholderText = LocalizationService.GetString("QL_PathPlaceholder");
            WizardNoHostText.Text = LocalizationService.GetString("QL_NoEligibleHostDesc");
            WizardAppNameLabel.Text = LocalizationService.GetString("QL_AppNameLabel");
            BtnQlWizardBackText.Text = LocalizationService.GetString("QL_StepBackBtn");
            // The primary button's label is set inside UpdateWizardStepVisuals, so calling it here
            // localizes that label too.
            UpdateWizardStepVisuals();
        }

        private void SyncLocalHostToggle()
        {
            // The previous suppression value is restored rather than cleared, so a call made while
            // suppression is already on does not switch it off early.
            bool old = _suppressToggle;
            _suppressToggle = true;
            LocalQuickLaunchToggle.IsOn = App.Engine.SettingsService.Settings.HostAllowQuickLaunch;
            // Changing quick launch on this PC is locked while it streams as host.
            LocalQuickLaunchToggle.IsEnabled = !App.Engine.Coordinator.IsHostStreaming;
            _suppressToggle = old;
        }

        private async void LocalQuickLaunchToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // Programmatic changes and changes made while hosting are ignored.
            if (_suppressToggle || App.Engine.Coordinator.IsHostStreaming) return;
            // The setting is saved first, then signaling status is synced with _isRefreshingAll
            // raised, so device and app events that arrive meanwhile are ignored. The grid is
            // redrawn at the end because this PC's tiles read HostAllowQuickLaunch.
            App.Engine.SettingsService.Settings.HostAllowQuickLaunch = LocalQuickLaunchToggle.IsOn;
            App.Engine.SettingsService.SaveSettings();
            _isRefreshingAll = true;
            try
            {
                await App.Engine.SyncSignalingStatusAsync();
            }
            finally
            {
                _isRefreshingAll = false;
            }
            RenderLauncherGrid();
        }

        private void RebuildDeviceFilterCombo()
        {
            // Changing items programmatically raises SelectionChanged, so suppression is held for
            // the whole rebuild and restored in finally.
            bool old = _suppressFilter;
            _suppressFilter = true;
            try
            {
                string selectedTag = _selectedDeviceFilter;
                DeviceFilterCombo.Items.Clear();
                // "ALL" is always the first entry, followed by one entry per distinct normalized
                // device id that owns an app, in the order its first app appears in _apps. Apps
                // with an empty device id get no entry.
                DeviceFilterCombo.Items.Add(new ComboBoxItem
                {
                    Content = LocalizationService.GetString("QL_FilterAllDevices"),
                    Tag = "ALL"
                });

                HashSet<string> seenDevices = new HashSet<string>(StringComparer.Ordinal);
                string localDevice = DeviceIdentity.NormalizeDeviceId(App.Engine.SettingsService.Identity.DeviceId);
                foreach (QuickLaunchAppDto app in _apps)
                {
                    string appDevice = DeviceIdentity.NormalizeDeviceId(app.DeviceId);
                    if (string.IsNullOrEmpty(appDevice) || !seenDevices.Add(appDevice))
                    {
                        continue;
                    }

                    // The label comes from the live device name when one is known, falling back to
                    // the name stored with the app, and the this-PC tag is appended for the local
                    // device.
                    string label = ResolveDeviceDisplayName(appDevice, app.DeviceName);
                    if (string.Equals(appDevice, localDevice, System.StringComparison.Ordinal))
                    {
                        label += $" ({LocalizationService.GetString("QL_ThisPcTag")})";
                    }

                    DeviceFilterCombo.Items.Add(new ComboBoxItem { Content = label, Tag = appDevice });
                }

                // The previous selection is restored by tag. If that device no longer has an app,
                // no entry matches, index 0 ("ALL") is chosen and _selectedDeviceFilter is reset
                // to match.
                int selectedIndex = 0;
                for (int i = 0; i < DeviceFilterCombo.Items.Count; i++)
                {
                    if (DeviceFilterCombo.Items[i] is ComboBoxItem item
                        && string.Equals(item.Tag?.ToString(), selectedTag, System.StringComparison.Ordinal))
                    {
                        selectedIndex = i;
                        break;
                    }
                }

                DeviceFilterCombo.SelectedIndex = selectedIndex;
                _selectedDeviceFilter = (DeviceFilterCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
            }
            finally
            {
                _suppressFilter = old;
            }
        }

        private void DeviceFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only user selections change the filter, and each change redraws the grid without
            // fetching again.
            if (_suppressFilter) return;
            if (DeviceFilterCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                _selectedDeviceFilter = tag;
                RenderLauncherGrid();
            }
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = RefreshAllAsync();
        }

        private async Task RefreshAllAsync()
        {
            // A refresh is refused while another refresh or an app load is running.
            if (_isRefreshingAll || _isLoading) return;
            _isRefreshingAll = true;
            RefreshBtn.IsEnabled = false;
            try
            {
                // Devices are refreshed before apps, so tile status uses current device data when
                // the grid renders.
                if (App.Engine.AccountService.IsLoggedIn)
                {
                    await App.Engine.AccountService.RefreshDevicesAsync();
                }
                await LoadAppsAsync();
            }
            finally
            {
                _isRefreshingAll = false;
                // The button stays disabled afterwards when the session ended during the refresh.
                RefreshBtn.IsEnabled = App.Engine.AccountService.IsLoggedIn;
            }
        }

        private void GoLoginBtn_Click(object sender, RoutedEventArgs e)
        {
            App.MainWindowInstance?.NavigateToAccount();
        }

        private async Task LoadAppsAsync()
        {
            // Logged out: the cached list is emptied, the controls are disabled and only the
            // logged-out panel shows. This branch does not touch _isLoading.
            if (!App.Engine.AccountService.IsLoggedIn)
            {
                _apps.Clear();
                AddAppBtn.IsEnabled = false;
                DeviceFilterCombo.IsEnabled = false;
                RefreshBtn.IsEnabled = false;
                LoggedOutStatePanel.Visibility = Visibility.Visible;
                LoadingPanelRing.IsActive = false;
                LoadingPanel.Visibility = Visibility.Collapsed;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                AppsScrollViewer.Visibility = Visibility.Collapsed;
                return;
            }

            AddAppBtn.IsEnabled = true;
            DeviceFilterCombo.IsEnabled = true;
            RefreshBtn.IsEnabled = !_isRefreshingAll;
            LoggedOutStatePanel.Visibility = Visibility.Collapsed;

            // A second load while one is running returns after updating the control states above,
            // without fetching again.
            if (_isLoading) return;
            _isLoading = true;
            // With nothing cached yet, rendering now shows the loading panel; when apps are
            // already shown, the old tiles stay up during the fetch.
            if (_apps.Count == 0)
            {
                RenderLauncherGrid();
            }

            try
            {
                AccountApiResult<QuickLaunchAppsListData> result = await App.Engine.AccountService.GetQuickLaunchAppsAsync();
                // A failed fetch, or one without data, keeps the previous list; finally redraws in
                // either case, which also clears the loading panel.
                if (result.Ok && result.Data is not null)
                {
                    _apps.Clear();
                    _apps.AddRange(result.Data.Apps);
                }
            }
            finally
            {
                _isLoading = false;
                RebuildDeviceFilterCombo();
                RenderLauncherGrid();
            }
        }

        private string ResolveDeviceDisplayName(string deviceId, string fallback)
        {
            // Order of preference: this PC's effective name, then a named peer from the account's
            // device list, then the name stored with the app, then the formatted id.
            string normalized = DeviceIdentity.NormalizeDeviceId(deviceId);
            string localDevice = DeviceIdentity.NormalizeDeviceId(App.Engine.SettingsService.Identity.DeviceId);
            if (string.Equals(normalized, localDevice, System.StringComparison.Ordinal))
            {
                return App.Engine.AccountService.GetEffectiveLocalDeviceName();
            }

            AccountDeviceDto? peer = App.Engine.AccountService.FindPeerDevice(normalized);
            if (peer is not null && !string.IsNullOrWhiteSpace(peer.DeviceName))
            {
                return peer.DeviceName;
            }

            return string.IsNullOrWhiteSpace(fallback) ? DeviceIdentity.FormatDeviceId(normalized) : fallback;
        }

        private (bool IsLocal, bool NameResolved, bool IsOnline, bool AllowQuickLaunch, bool AllowRemote, bool Busy) GetLiveDeviceStatus(QuickLaunchAppDto app)
        {
            string normalized = DeviceIdentity.NormalizeDeviceId(app.DeviceId);
            string localDevice = DeviceIdentity.NormalizeDeviceId(App.Engine.SettingsService.Identity.DeviceId);
            // This PC is always resolved and online. Its permissions and busy flag come from local
            // settings and the coordinator, where busy means it is streaming as host.
            if (string.Equals(normalized, localDevice, System.StringComparison.Ordinal))
            {
                bool allow = App.Engine.SettingsService.Settings.HostAllowQuickLaunch;
                bool remote = App.Engine.Coordinator.EffectiveAllowRemoteControl;
                bool streaming = App.Engine.Coordinator.IsHostStreaming;
                return (true, true, true, allow, remote, streaming);
            }

            AccountDeviceDto? peer = App.Engine.AccountService.FindPeerDevice(normalized);
            if (peer is not null)
            {
                // A known peer supplies all flags itself, where busy means it is being controlled.
                return (false, true, peer.IsOnline, peer.AllowQuickLaunch, peer.AllowRemote, peer.IsBeingControlled);
            }

            // For a device missing from the peer list, the cached app fields are used only when
            // that list is empty. If the list holds two other devices, for example, the result is
            // (false, false, false, false, false, false).
            bool listAvailable = App.Engine.AccountService.SameAccountDevices.Count > 0;
            bool resolved = !listAvailable && app.DeviceCached;
            return (
                false,
                resolved,
                resolved && app.DeviceOnline,
                resolved && app.AllowQuickLaunch,
                resolved && app.AllowRemote,
                false);
        }

        private void RenderLauncherGrid()
        {
            // Four states, checked in this order: logged out, loading with nothing cached, no apps
            // for the current filter, and the tile grid.
            if (!App.Engine.AccountService.IsLoggedIn)
            {
                LoggedOutStatePanel.Visibility = Visibility.Visible;
                LoadingPanelRing.IsActive = false;
                LoadingPanel.Visibility = Visibility.Collapsed;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                AppsScrollViewer.Visibility = Visibility.Collapsed;
                return;
            }

            LoggedOutStatePanel.Visibility = Visibility.Collapsed;

            if (_isLoading && _apps.Count == 0)
            {
                LoadingPanel.Visibility = Visibility.Visible;
                LoadingPanelRing.IsActive = true;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                AppsScrollViewer.Visibility = Visibility.Collapsed;
                return;
            }

            LoadingPanelRing.IsActive = false;
            LoadingPanel.Visibility = Visibility.Collapsed;

            // The filter compares normalized ids, which are the same values
            // RebuildDeviceFilterCombo stores as tags.
            IEnumerable<QuickLaunchAppDto> filtered = _selectedDeviceFilter == "ALL"
                ? _apps
                : _apps.Where(a => string.Equals(DeviceIdentity.NormalizeDeviceId(a.DeviceId), _selectedDeviceFilter, System.StringComparison.Ordinal));

            List<QuickLaunchAppDto> orderedApps = filtered.ToList();
            // Tiles are rebuilt from scratch on every render, so status, theme and language
            // changes all pass through this one path.
            AppsGridView.Items.Clear();

            if (orderedApps.Count == 0)
            {
                AppsScrollViewer.Visibility = Visibility.Collapsed;
                EmptyStatePanel.Visibility = Visibility.Visible;
                return;
            }

            EmptyStatePanel.Visibility = Visibility.Collapsed;
            AppsScrollViewer.Visibility = Visibility.Visible;

            // The theme is sampled once per render and built into the tile brushes.
            bool isDark = this.ActualTheme == ElementTheme.Dark;
            foreach (QuickLaunchAppDto appItem in orderedApps)
            {
                AppsGridView.Items.Add(BuildAppIconTile(appItem, isDark));
            }
        }

        private UIElement BuildAppIconTile(QuickLaunchAppDto app, bool isDark)
        {
            // Status is read live from the account and coordinator each time a tile is built; the
            // app record's own flags matter only for devices the peer list does not contain.
            var (isLocal, nameResolved, isOnline, allowQuickLaunch, allowRemote, busy) = GetLiveDeviceStatus(app);
            // unavailable means offline and not resolved at all. launchable needs the device
            // online with quick launch allowed, and for peers also remote control allowed and not
            // busy. An online peer that allows both but is being controlled is therefore not
            // launchable, and its label dims to 0.68.
            bool unavailable = !isOnline && !nameResolved;
            bool launchable = isOnline && allowQuickLaunch && ((isLocal) || (allowRemote && !busy));

            // Local tiles show only the this-PC tag instead of a device name.
            string deviceLabel = isLocal
                ? LocalizationService.GetString("QL_ThisPcTag")
                : ResolveDeviceDisplayName(app.DeviceId, app.DeviceName);

            var outerBorder = new Border
            {
                Width = 68,
                Height = 68,
                CornerRadius = new CornerRadius(18),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(isDark ? Color.FromArgb(255, 43, 43, 46) : Color.FromArgb(255, 255, 255, 255)),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(isDark ? Color.FromArgb(40, 255, 255, 255) : Color.FromArgb(24, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var innerGrid = new Grid();

            // The fallback app-window icon is always added underneath and hidden once a real icon
            // loads; on unavailable tiles it is slightly more opaque and has a fixed foreground.
            var fallbackIcon = new PathIcon
            {
                Data = CreateGeometry(AppWindowIconGeometry),
                Width = 20,
                Height = 20,
                Opacity = unavailable ? 0.85 : 0.72
            };
            if (unavailable)
            {
                fallbackIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(isDark ? Color.FromArgb(255, 212, 212, 216) : Color.FromArgb(255, 75, 75, 79));
            }

            var fallbackWrapper = new Viewbox
            {
                Width = 28,
                Height = 28,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = fallbackIcon
            };
            innerGrid.Children.Add(fallbackWrapper);

            if (!string.IsNullOrWhiteSpace(app.IconData))
            {
                var iconImage = new Microsoft.UI.Xaml.Controls.Image
                {
                    Width = 46,
                    Height = 46,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                innerGrid.Children.Add(iconImage);

                // Unavailable tiles use the grayscale cache and decoder, the others the color
                // ones. A cache hit hides the fallback at once, while a miss decodes in the
                // background.
                Dictionary<string, BitmapImage> cache = unavailable ? _grayIconCache : _iconCache;
                if (cache.TryGetValue(app.IconData, out BitmapImage? cached))
                {
                    iconImage.Source = cached;
                    fallbackWrapper.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _ = LoadIconIntoImageAsync(app.IconData, iconImage, fallbackWrapper, unavailable);
                }
            }

            outerBorder.Child = innerGrid;

            // The dot has three states: offline or quick launch off, otherwise busy, otherwise
            // ready. Remote-control permission does not affect its color.
            Color statusColor = !isOnline || !allowQuickLaunch
                ? Color.FromArgb(255, 142, 142, 147)
                : busy ? Color.FromArgb(255, 245, 158, 11) : Color.FromArgb(255, 34, 197, 94);

            var statusDot = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(6),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(statusColor),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(isDark ? Color.FromArgb(255, 32, 32, 34) : Color.FromArgb(255, 246, 246, 248)),
                BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -2, -2)
            };

            var tileHost = new Grid
            {
                Width = 68,
                Height = 68,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            tileHost.Children.Add(outerBorder);
            tileHost.Children.Add(statusDot);

            var nameText = new TextBlock
            {
                Text = app.Name,
                FontSize = 12.5,
                FontWeight = FontWeights.Medium,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.WrapWholeWords,
                MaxLines = 2,
                MaxWidth = 92,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var deviceText = new TextBlock
            {
                Text = deviceLabel,
                FontSize = 10.5,
                Opacity = 0.62,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
                MaxWidth = 92,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Unavailable tiles keep full opacity and rely on the grayscale icon; only reachable
            // but non-launchable tiles are dimmed to 0.68.
            var label = new StackPanel
            {
                Spacing = 6,
                Width = 96,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = unavailable ? 1.0 : launchable ? 1.0 : 0.68
            };
            label.Children.Add(tileHost);
            label.Children.Add(nameText);
            label.Children.Add(deviceText);

            var tileButton = new Button
            {
                Content = label,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(6, 8, 6, 8),
                Width = 108,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Top
            };

            // The menu offers the same launch as a plain click, plus delete, with a different
            // launch label for local and remote apps. Non-launchable tiles can still be clicked;
            // HandleAppTileClickedAsync then reports the reason.
            var contextMenu = new MenuFlyout();
            var launchItem = new MenuFlyoutItem
            {
                Text = LocalizationService.GetString(isLocal ? "QL_MenuLaunchLocal" : "QL_MenuLaunchRemote")
            };
            launchItem.Click += (_, _) => _ = HandleAppTileClickedAsync(app);
            var deleteItem = new MenuFlyoutItem { Text = LocalizationService.GetString("QL_MenuDelete") };
            deleteItem.Click += (_, _) => _ = ConfirmDeleteAppAsync(app);
            contextMenu.Items.Add(launchItem);
            contextMenu.Items.Add(new MenuFlyoutSeparator());
            contextMenu.Items.Add(deleteItem);
            tileButton.ContextFlyout = contextMenu;
            PopupCornerHelper.AttachMenuFlyout(contextMenu, tileButton);

            // The tooltip lists name, device label and executable path on three lines.
            string tooltip = $"{app.Name}\n{deviceLabel}\n{app.ExePath}";
            ToolTipService.SetToolTip(tileButton, tooltip);

            tileButton.Click += (_, _) => _ = HandleAppTileClickedAsync(app);

            return tileButton;
        }

        private async Task LoadIconIntoImageAsync(
            string dataUri,
            Microsoft.UI.Xaml.Controls.Image target,
            UIElement fallback,
            bool grayscale = false)
        {
            // Tiles built before the first decode of an icon finishes each start their own decode,
            // and the last one to finish fills the cache slot. When decoding fails, the fallback
            // stays visible and nothing is cached.
            BitmapImage? bitmap = grayscale
                ? await DecodeGrayscaleDataUriToBitmapAsync(dataUri)
                : await DecodeDataUriToBitmapAsync(dataUri);
            if (bitmap is null) return;

            if (grayscale)
            {
                _grayIconCache[dataUri] = bitmap;
            }
            else
            {
                _iconCache[dataUri] = bitmap;
            }
            target.Source = bitmap;
            fallback.Visibility = Visibility.Collapsed;
        }

        private static async Task<BitmapImage?> DecodeGrayscaleDataUriToBitmapAsync(string dataUri)
        {
            // Only the text after the first comma is decoded as Base64, and the prefix before it
            // is not inspected. A missing comma, a comma at position 0 or nothing after the comma
            // returns null.
            if (string.IsNullOrWhiteSpace(dataUri)) return null;
            int comma = dataUri.IndexOf(',');
            if (comma <= 0 || comma >= dataUri.Length - 1) return null;

            try
            {
                // Any failure from here on, such as invalid Base64 or an image that cannot be
                // decoded, is caught and yields null.
                byte[] bytes = Convert.FromBase64String(dataUri.Substring(comma + 1));
                if (bytes.Length == 0) return null;

                using var inputStream = new InMemoryRandomAccessStream();
                await inputStream.WriteAsync(bytes.AsBuffer());
                inputStream.Seek(0);

                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(inputStream);
                uint width = decoder.PixelWidth;
                uint height = decoder.PixelHeight;
                if (width == 0 || height == 0) return null;

                // Pixels come back as BGRA8 with straight alpha, unrotated and without color
                // management, so the loop below can read bytes in B, G, R, A order.
                PixelDataProvider pixelData = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Straight,
                    new BitmapTransform(),
                    ExifOrientationMode.IgnoreExifOrientation,
                    ColorManagementMode.DoNotColorManage);
                byte[] pixels = pixelData.DetachPixelData();

                // Each pixel's blue, green and red bytes are replaced by one weighted gray value,
                // and alpha is kept. For r=200, g=100, b=50 that is 42.52+71.52+3.61=117.65,
                // rounded to 118.
                for (int i = 0; i + 3 < pixels.Length; i += 4)
                {
                    byte b = pixels[i];
                    byte g = pixels[i + 1];
                    byte r = pixels[i + 2];
                    byte gray = (byte)Math.Clamp((int)Math.Round(0.2126 * r + 0.7152 * g + 0.0722 * b), 0, 255);
                    pixels[i] = gray;
                    pixels[i + 1] = gray;
                    pixels[i + 2] = gray;
                }

                // The gray pixels are re-encoded as PNG at 96 DPI in memory and loaded into a
                // BitmapImage, since BitmapImage reads an encoded image stream rather than raw
                // pixels.
                using var outputStream = new InMemoryRandomAccessStream();
                BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outputStream);
                encoder.SetPixelData(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Straight,
                    width,
                    height,
                    96,
                    96,
                    pixels);
                await encoder.FlushAsync();
                outputStream.Seek(0);

                var image = new BitmapImage();
                await image.SetSourceAsync(outputStream);
                return image;
            }
            catch
            {
                return null;
            }
        }

        internal static async Task<BitmapImage?> DecodeDataUriToBitmapAsync(string dataUri)
        {
            // Same data-URI handling as the grayscale variant, but the decoded bytes go straight
            // into a BitmapImage, and any failure returns null instead of throwing.
            if (string.IsNullOrWhiteSpace(dataUri)) return null;
            int comma = dataUri.IndexOf(',');
            if (comma <= 0 || comma >= dataUri.Length - 1) return null;

            try
            {
                byte[] bytes = Convert.FromBase64String(dataUri.Substring(comma + 1));
                if (bytes.Length == 0) return null;

                using var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(bytes.AsBuffer());
                stream.Seek(0);

                var image = new BitmapImage();
                await image.SetSourceAsync(stream);
                return image;
            }
            catch
            {
                return null;
            }
        }

        // ── App actions ────────────────────────────────────────────────────────

        private async Task HandleAppTileClickedAsync(QuickLaunchAppDto app)
        {
            // One launch runs at a time, and XamlRoot is required because every path shows a
            // dialog.
            if (_isLaunching || XamlRoot is null) return;
            if (!App.Engine.AccountService.IsLoggedIn) return;

            string targetId = DeviceIdentity.NormalizeDeviceId(app.DeviceId);
            string localDevice = DeviceIdentity.NormalizeDeviceId(App.Engine.SettingsService.Identity.DeviceId);

            // Apps on this PC are started locally after a confirmation, not through the remote
            // flow.
            if (string.Equals(targetId, localDevice, System.StringComparison.Ordinal))
            {
                var confirm = new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    RequestedTheme = this.ActualTheme,
                    Title = app.Name,
                    Content = new TextBlock
                    {
                        Text = LocalizationService.GetString("QL_SelfDevicePrompt"),
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 400
                    },
                    PrimaryButtonText = LocalizationService.GetString("QL_MenuLaunchLocal"),
                    CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                    DefaultButton = ContentDialogButton.Primary
                };
                ContentDialogResult choice = await confirm.ShowAsync();
                // Only the primary button launches; closing the dialog ends without action.
                if (choice == ContentDialogResult.Primary)
                {
                    if (!App.Engine.QuickLaunch.TryLaunchLocalExecutable(app.ExePath, out string localError, app.Name))
                    {
                        // QuickLaunchNotFound is passed so that a local failure with an
                        // unrecognised reason still maps to the binary-not-found message rather
                        // than the generic one.
                        await ShowMessageDialogAsync(LocalizationService.GetString("Assist_ErrorTitle"),
                            FormatQuickLaunchError(OsmiumErrorCode.QuickLaunchNotFound, localError));
                    }
                }
                return;
            }

            // Remote launches are refused while this PC streams as host.
            if (App.Engine.Coordinator.IsHostStreaming)
            {
                await ShowMessageDialogAsync(LocalizationService.GetString("Assist_ErrorTitle"),
                    LocalizationService.GetString("QL_ErrLocalHosting"));
                return;
            }

            int remainingCooldownMs = App.Engine.Coordinator.RemainingConnectCooldownMs;
            if (remainingCooldownMs > 0)
            {
                // Cooldown seconds are rounded up with a minimum of 1, so 1200 ms shows 2 and 300
                // ms shows 1.
                int secs = Math.Max(1, (int)Math.Ceiling(remainingCooldownMs / 1000.0));
                await ShowMessageDialogAsync(LocalizationService.GetString("Assist_ErrorTitle"),
                    LocalizationService.Format("Assist_ConnectCooldownFmt", secs));
                return;
            }

            // Checks run in a fixed order with one message each: unknown device, offline, quick
            // launch off, remote control off. Busy state is not checked here.
            AccountDeviceDto? peer = App.Engine.AccountService.FindPeerDevice(targetId);
            if (peer is null)
            {
                await ShowMessageDialogAsync(LocalizationService.GetString("Assist_ErrorTitle"),
                    LocalizationService.GetString("QL_ErrNotOwnDevice"));
                return;
            }
            if (!peer.IsOnline)
            {
                await ShowMessageDialogAsync(LocalizationService.GetString("Assist_ErrorTitle"),
                    LocalizationService.GetString("QL_ErrDeviceOffline"));
                return;
            }
            if (!peer.AllowQuickLaunch)
            {
                await ShowMessageDialogAsync(LocalizationService.GetString("Assist_ErrorTitle"),
                    LocalizationService.GetString("QL_ErrDisabled"));
                return;
            }
            if (!peer.AllowRemote)
            {
                await ShowMessageDialogAsync(LocalizationService.GetString("Assist_ErrorTitle"),
                    LocalizationService.GetString("QL_ErrRemoteDisabled"));
                return;
            }

            _isLaunching = true;
            // flowCts is disposed when the method exits, after finally has cleared the sinks.
            using var flowCts = new CancellationTokenSource();
            try
            {
                ProgressRing busy = new ProgressRing
                {
                    IsActive = true,
                    Width = 22,
                    Height = 22,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var stageText = new TextBlock
                {
                    Text = LocalizationService.GetString("QL_StageChecking"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var panel = new Grid { ColumnSpacing = 12, MinWidth = 320, MaxWidth = 420 };
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(busy, 0);
                Grid.SetColumn(stageText, 1);
                panel.Children.Add(busy);
                panel.Children.Add(stageText);

                var progressDialog = new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    RequestedTheme = this.ActualTheme,
                    Title = LocalizationService.Format("QL_LaunchingTitleFmt", app.Name),
                    Content = panel,
                    CloseButtonText = LocalizationService.GetString("Assist_CancelBtn"),
                    DefaultButton = ContentDialogButton.Close
                };

                // Three flags decide how a dialog close is read: closedForStream when the stream
                // started or the flow finished, switchedToError when the dialog became an error
                // display, and userCanceled for any other close.
                bool switchedToError = false;
                bool closedForStream = false;
                bool userCanceled = false;

                // The sinks are installed before the flow starts, so early stage events already
                // update the dialog; both stop acting once the dialog has switched to an error or
                // closed for the stream.
                _activeStageSink = stage =>
                {
                    if (switchedToError || closedForStream) return;
                    stageText.Text = stage;
                };
                _activeStreamStartedSink = () =>
                {
                    if (closedForStream || switchedToError) return;
                    closedForStream = true;
                    progressDialog.Hide();
                };

                // Any close not caused by the stream or by the error state counts as a cancel and
                // cancels the flow's token.
                progressDialog.Closing += (_, args) =>
                {
                    if (closedForStream || switchedToError) return;
                    userCanceled = true;
                    flowCts.Cancel();
                };

                // The flow and the dialog run side by side, and whichever task finishes first
                // selects the branch below.
                Task<(bool Succeeded, string Error)> flow = RunQuickLaunchFlowAsync(
                    app,
                    targetId,
                    flowCts.Token);

                Task<ContentDialogResult> dialogTask = progressDialog.ShowAsync().AsTask();
                Task winner = await Task.WhenAny(flow, dialogTask);

                // Here the flow finished first and the dialog is still open. An exception other
                // than cancellation becomes the error text, while a cancellation escapes to the
                // outer catch.
                if (ReferenceEquals(winner, flow))
                {
                    bool ok;
                    string errorMsg;
                    try
                    {
                        (ok, errorMsg) = await flow;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The progress dialog is still open, so the error is shown in it below
                        // instead of in a second dialog.
                        ok = false;
                        errorMsg = ex.Message;
                    }
                    // On success or an already requested cancel, closedForStream is set before
                    // Hide so the Closing handler does not read the close as a user cancel.
                    if (ok || userCanceled || closedForStream)
                    {
                        closedForStream = true;
                        progressDialog.Hide();
                        await dialogTask;
                    }
                    else
                    {
                        // On failure, the open progress dialog is turned into an error message
                        // with an OK button, and the method waits until the user closes it.
                        switchedToError = true;
                        busy.IsActive = false;
                        busy.Visibility = Visibility.Collapsed;
                        panel.ColumnSpacing = 0;
                        progressDialog.Title = LocalizationService.GetString("Assist_ErrorTitle");
                        stageText.Text = errorMsg;
                        progressDialog.CloseButtonText = LocalizationService.GetString("Assist_OkBtn");
                        await dialogTask;
                    }
                }
                else
                {
                    // Here the dialog closed first, either by the user or because the stream
                    // started. The flow is still awaited so its result is seen, and a failure is
                    // shown in a new dialog unless the user canceled.
                    await dialogTask;
                    try
                    {
                        (bool Succeeded, string Error) resolved = await flow;
                        if (!resolved.Succeeded && !userCanceled)
                        {
                            await ShowMessageDialogAsync(LocalizationService.GetString("Assist_ErrorTitle"), resolved.Error);
                        }
                    }
                    catch (OperationCanceledException) { }
                }
            }
            catch (OperationCanceledException)
            {
                // silent during cancellation
            }
            catch (Exception ex)
            {
                await ShowMessageDialogAsync(LocalizationService.GetString("Assist_ErrorTitle"), ex.Message);
            }
            finally
            {
                // Sinks are cleared on every exit, so later coordinator events no longer reach a
                // closed dialog.
                _activeStageSink = null;
                _activeStreamStartedSink = null;
                _isLaunching = false;
            }
        }

        private async Task<(bool Succeeded, string Error)> RunQuickLaunchFlowAsync(
            QuickLaunchAppDto app,
            string targetId,
            CancellationToken cancellationToken)
        {
            // Two phases: ask the host to start the app, then connect to it. The stage callback
            // reacts only to "launching" in any case, and it marshals onto the dispatcher because
            // the dialog text is a UI element.
            QuickLaunchStartResponse startResult = await App.Engine.QuickLaunch.StartRemoteAppAsync(
                targetId,
                app.Id,
                app.ExePath,
                app.Name,
                stage =>
                {
                    if (string.Equals(stage, "launching", System.StringComparison.OrdinalIgnoreCase))
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            _activeStageSink?.Invoke(LocalizationService.GetString("QL_StageWaitingForeground"));
                        });
                    }
                },
                cancellationToken);

            // Anything other than an Ok result with status "ready" (any case) ends the flow with a
            // formatted error, and the connect step is not attempted.
            if (!startResult.Ok || !string.Equals(startResult.Status, "ready", System.StringComparison.OrdinalIgnoreCase))
            {
                return (false, FormatQuickLaunchError(startResult.Code, startResult.Reason));
            }

            DispatcherQueue.TryEnqueue(() =>
            {
                _activeStageSink?.Invoke(LocalizationService.GetString("QL_StageStartingRemote"));
            });

            // The connect call's (Succeeded, Error) tuple is returned unchanged. The same
            // cancellation token is passed to both phases, so a dialog cancel can stop either one.
            return await App.Engine.Coordinator.ConnectToSameAccountDeviceAsync(
                targetId,
                false,
                cancellationToken);
        }

        private async Task ConfirmDeleteAppAsync(QuickLaunchAppDto app)
        {
            // Cancel is the default button, so pressing Enter does not delete.
            if (XamlRoot is null) return;
            var confirm = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                RequestedTheme = this.ActualTheme,
                Title = LocalizationService.GetString("QL_DeleteTitle"),
                Content = new TextBlock
                {
                    Text = LocalizationService.Format("QL_DeleteConfirmFmt", app.Name),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 380
                },
                PrimaryButtonText = LocalizationService.GetString("QL_MenuDelete"),
                CloseButtonText = LocalizationService.GetString("Dialog_Cancel"),
                DefaultButton = ContentDialogButton.Close
            };

            ContentDialogResult result = await confirm.ShowAsync();
            if (result != ContentDialogResult.Primary) return;

            AccountApiResult<object> deleteResult = await App.Engine.AccountService.DeleteQuickLaunchAppAsync(app.Id);
            if (deleteResult.Ok)
            {
                // The local list is updated directly instead of fetching again: every entry with
                // that Id is removed, then the filter is rebuilt in case that device has no apps
                // left.
                _apps.RemoveAll(a => string.Equals(a.Id, app.Id, System.StringComparison.Ordinal));
                RebuildDeviceFilterCombo();
                RenderLauncherGrid();
            }
            else
            {
                await ShowMessageDialogAsync(
                    LocalizationService.GetString("Assist_ErrorTitle"),
                    FormatQuickLaunchError(deleteResult.Code, string.Empty));
            }
        }

        // ── Error + dialog helpers ──────────────────────────────────────────────

        private string FormatQuickLaunchError(int code, string reason)
        {
            // The reason string is checked first, case-insensitively, and overrides the numeric
            // code; an unmatched or empty reason falls through to the code. For example, code
            // DeviceOffline with reason "HOST_BUSY" yields the host-busy message.
            if (string.Equals(reason, "DIRECTORY_NOT_FOUND", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "PATH_NOT_FOUND", System.StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationService.GetString("QL_ErrDirNotFound");
            }
            if (string.Equals(reason, "BINARY_NOT_FOUND", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "NO_EXECUTABLE_IN_DIR", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "NOT_VALID_EXE", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "INVALID_EXECUTABLE", System.StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationService.GetString("QL_ErrBinaryNotFound");
            }
            if (string.Equals(reason, "PROCESS_EXITED_EARLY", System.StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationService.GetString("QL_ErrExitedEarly");
            }
            if (string.Equals(reason, "FOREGROUND_TIMEOUT", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "LAUNCH_TIMEOUT", System.StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationService.GetString("QL_ErrForegroundTimeout");
            }
            if (string.Equals(reason, "HOST_BUSY", System.StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationService.GetString("QL_ErrHostBusy");
            }
            if (string.Equals(reason, "ACCESS_DENIED", System.StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationService.GetString("QL_ErrAccessDenied");
            }
            // Codes without a specific message map to the generic error text.
            return code switch
            {
                OsmiumErrorCode.DeviceOffline => LocalizationService.GetString("QL_ErrDeviceOffline"),
                OsmiumErrorCode.Forbidden => LocalizationService.GetString("QL_ErrNotOwnDevice"),
                OsmiumErrorCode.QuickLaunchDisabled => LocalizationService.GetString("QL_ErrDisabled"),
                OsmiumErrorCode.RemoteDisabled => LocalizationService.GetString("QL_ErrRemoteDisabled"),
                OsmiumErrorCode.ConcurrentOperation => LocalizationService.GetString("QL_ErrHostBusy"),
                OsmiumErrorCode.QuickLaunchNotFound => LocalizationService.GetString("QL_ErrBinaryNotFound"),
                OsmiumErrorCode.QuickLaunchLimitExceeded => LocalizationService.GetString("QL_ErrLimitExceeded"),
                OsmiumErrorCode.SelfConnect => LocalizationService.GetString("QL_SelfDevicePrompt"),
                _ => LocalizationService.GetString("QL_ErrGeneric")
            };
        }

        private async Task ShowMessageDialogAsync(string title, string message)
        {
            // Nothing is shown when the page is not attached to a visual tree.
            if (XamlRoot is null) return;
            var dialog = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                RequestedTheme = this.ActualTheme,
                Title = title,
                Content = new TextBlock
                {
                    Text = message,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420
                },
                CloseButtonText = LocalizationService.GetString("Assist_OkBtn"),
                DefaultButton = ContentDialogButton.Close
            };
            await dialog.ShowAsync();
        }
    }
}
