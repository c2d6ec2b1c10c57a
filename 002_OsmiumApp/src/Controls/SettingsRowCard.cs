using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Osmium.App.Controls;

/// <summary>
/// A settings row: an icon, a title with an optional description, and the row's control
/// (ActionContent, also the XAML content) on the right.
/// </summary>
[ContentProperty(Name = nameof(ActionContent))]
public sealed partial class SettingsRowCard : UserControl
{
    private readonly FontIcon _icon;
    private readonly TextBlock _title;
    private readonly TextBlock _description;
    private readonly ContentPresenter _action;
    private bool _showIcon = true;

    public SettingsRowCard()
    {
        _icon = new FontIcon
        {
            FontSize = 18,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        _title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _description = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        if (TryGetResource("TextFillColorSecondaryBrush") is Brush secondary)
            _description.Foreground = secondary;
        _action = new ContentPresenter
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(_title);
        text.Children.Add(_description);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 1);
        Grid.SetColumn(_action, 2);
        grid.Children.Add(_icon);
        grid.Children.Add(text);
        grid.Children.Add(_action);

        var card = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = grid,
        };
        if (TryGetResource("CardBackgroundFillColorDefaultBrush") is Brush background)
            card.Background = background;
        if (TryGetResource("CardStrokeColorDefaultBrush") is Brush stroke)
            card.BorderBrush = stroke;
        Content = card;
    }

    public string Title
    {
        get => _title.Text;
        set => _title.Text = value ?? string.Empty;
    }

    /// <summary>Hidden while empty.</summary>
    public string Description
    {
        get => _description.Text;
        set
        {
            _description.Text = value ?? string.Empty;
            _description.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Segoe Fluent Icons glyph; shown once set, unless ShowIcon is false.</summary>
    public string Glyph
    {
        get => _icon.Glyph;
        set
        {
            _icon.Glyph = value ?? string.Empty;
            UpdateIconVisibility();
        }
    }

    public bool ShowIcon
    {
        get => _showIcon;
        set
        {
            _showIcon = value;
            UpdateIconVisibility();
        }
    }

    public object? ActionContent
    {
        get => _action.Content;
        set => _action.Content = value;
    }

    private void UpdateIconVisibility() =>
        _icon.Visibility = _showIcon && !string.IsNullOrEmpty(_icon.Glyph) ? Visibility.Visible : Visibility.Collapsed;

    private static object? TryGetResource(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value : null;
}
