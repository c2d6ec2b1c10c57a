using Microsoft.UI.Xaml;

namespace Osmium.App.Services;

internal static class ThemeService
{
    /// <summary>The theme the main window shows, for dialogs and windows opened from it.</summary>
    public static ElementTheme GetCurrentElementTheme() =>
        (App.MainWindowInstance?.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;
}
