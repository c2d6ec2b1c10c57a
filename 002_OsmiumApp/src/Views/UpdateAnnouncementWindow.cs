/*
 * Builds a fixed-size dialog in code that shows a newer release's version, the running version and
 * the release notes, with Later closing it and Download handing the release's address to the
 * shell. The constructor does all the work. It checks the address once into _downloadUri, which
 * both the Download button's enabled state and its click handler read. It then lays out a
 * three-row grid of header, scrolling notes and buttons, sets the icon, stops maximizing and
 * resizing, sizes and centers the window, and applies the dialog frame. Failures while setting the
 * icon or the frame are swallowed, so the window still shows.
 */
using System;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Models;

namespace Osmium.App.Views;

/// <summary>
/// The notice for a newer release: its version and notes, with a button that opens the download
/// page in the browser. Nothing is downloaded or installed here.
/// </summary>
internal sealed class UpdateAnnouncementWindow : Window
{
    /// <summary>
    /// Null when the release address is not an absolute http or https address; set once in the
    /// constructor and read by both the button's IsEnabled and its click handler.
    /// </summary>
    private readonly Uri? _downloadUri;

    public UpdateAnnouncementWindow(UpdateRelease release, ElementTheme? theme)
    {
        Title = LocalizationService.GetString("Update_WindowTitle");
        // Only an absolute http or https address is opened; anything else leaves the button off.
        _downloadUri = Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri
            : null;

        // A null or Default theme falls back to the application theme, as in
        // ServerAnnouncementWindow.
        var isDark = theme == ElementTheme.Dark || (theme != ElementTheme.Light && Application.Current.RequestedTheme == ApplicationTheme.Dark);

        var titleBlock = new TextBlock
        {
            Text = LocalizationService.Format("Update_HeaderFmt", release.Version),
            FontSize = 21,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };

        var currentBlock = new TextBlock
        {
            Text = LocalizationService.Format("Update_CurrentVersionFmt", AppVersionInfo.Current),
            FontSize = 12,
            Opacity = 0.72
        };

        var headerPanel = new StackPanel { Spacing = 6 };
        headerPanel.Children.Add(titleBlock);
        headerPanel.Children.Add(currentBlock);

        // Whitespace-only notes count as missing, so notes of "  " show the localized no-notes
        // text instead.
        var notesBlock = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(release.Notes) ? LocalizationService.GetString("Update_NoNotes") : release.Notes,
            FontSize = 14,
            LineHeight = 22,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };

        // The scroll bar appears only when the notes are taller than the star row left between
        // header and footer.
        var notesScrollViewer = new ScrollViewer
        {
            Content = notesBlock,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var laterButton = new Button
        {
            MinWidth = 100,
            Content = LocalizationService.GetString("Update_Later")
        };
        laterButton.Click += (_, _) => Close();

        var downloadButton = new Button
        {
            MinWidth = 120,
            IsEnabled = _downloadUri != null,
            Content = LocalizationService.GetString("Update_Download")
        };
        // The accent look is applied only when the application resources hold that key as a Style;
        // otherwise the button keeps its default style.
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var accentStyleObj) && accentStyleObj is Style accentStyle)
        {
            downloadButton.Style = accentStyle;
        }
        downloadButton.Click += (_, _) =>
        {
            // The button starts disabled without an address, but the handler still checks before
            // using _downloadUri.
            if (_downloadUri == null)
            {
                return;
            }

            try
            {
                // UseShellExecute = true has the operating system open the URL with its default
                // handler; with it false, .NET would try to start the URL as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _downloadUri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
                // With no browser to open the page, the notice stays open so the link is not
                // lost.
                return;
            }
            // Reached only when the launch did not throw, so a failed launch leaves the notice on
            // screen.
            Close();
        };

        var footerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        footerPanel.Children.Add(laterButton);
        footerPanel.Children.Add(downloadButton);

        // A null theme becomes Default, so the grid follows the application theme. The star middle
        // row takes all height the auto-sized header and footer leave.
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
        Grid.SetRow(notesScrollViewer, 1);
        Grid.SetRow(footerPanel, 2);

        rootGrid.Children.Add(headerPanel);
        rootGrid.Children.Add(notesScrollViewer);
        rootGrid.Children.Add(footerPanel);
        Content = rootGrid;

        // The icon is optional: a missing file is skipped, and any exception from setting it is
        // ignored.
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

        // The maximize and resize flags exist only on an overlapped presenter, so other presenters
        // are left as they are.
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.IsResizable = false;
        }

        // Both helpers get the same 500 by 420 size, so the window is centered at the size it was
        // given.
        WindowManagerHelper.ResizeWithDpi(AppWindow, this, 500, 420);
        WindowManagerHelper.CenterWindowOnScreen(AppWindow, 500, 420);
        try
        {
            // isDark, computed from the theme argument or the application theme, is passed to the
            // frame; a failure here is ignored and the window keeps its default frame.
            ImmersiveWindowHelper.ApplyDialogFrame(this, isDark, subtitle: true);
        }
        catch
        {
        }
    }
}
