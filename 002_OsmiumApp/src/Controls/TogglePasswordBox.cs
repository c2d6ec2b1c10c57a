using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Osmium.App.Controls;

/// <summary>A PasswordBox with a button beside it that shows or hides the password.</summary>
public sealed partial class TogglePasswordBox : UserControl
{
    private const string GlyphShow = "\uE7B3";
    private const string GlyphHide = "\uED1A";

    private readonly PasswordBox _box;
    private readonly FontIcon _toggleIcon;
    private readonly Button _toggle;

    public TogglePasswordBox()
    {
        _box = new PasswordBox { PasswordRevealMode = PasswordRevealMode.Hidden };
        _box.PasswordChanged += (_, e) => PasswordChanged?.Invoke(this, e);

        _toggleIcon = new FontIcon { Glyph = GlyphShow, FontSize = 14 };
        var toggle = _toggle = new Button
        {
            Content = _toggleIcon,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(6, 0, 0, 0),
            IsTabStop = false,
        };
        toggle.Click += (_, _) => IsPasswordRevealed = !IsPasswordRevealed;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(_box);
        grid.Children.Add(toggle);
        Content = grid;
    }

    /// <summary>Raised when the password text changes.</summary>
    public event RoutedEventHandler? PasswordChanged;

    public string Password
    {
        get => _box.Password;
        set => _box.Password = value ?? string.Empty;
    }

    public object? Header
    {
        get => _box.Header;
        set => _box.Header = value;
    }

    public string PlaceholderText
    {
        get => _box.PlaceholderText;
        set => _box.PlaceholderText = value;
    }

    public bool IsPasswordRevealed
    {
        get => _box.PasswordRevealMode == PasswordRevealMode.Visible;
        set
        {
            _box.PasswordRevealMode = value ? PasswordRevealMode.Visible : PasswordRevealMode.Hidden;
            _toggleIcon.Glyph = value ? GlyphHide : GlyphShow;
        }
    }

    /// <summary>When false the reveal button is hidden and the password stays masked.</summary>
    public bool AllowReveal
    {
        get => _toggle.Visibility == Visibility.Visible;
        set
        {
            _toggle.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            if (!value)
                IsPasswordRevealed = false;
        }
    }

    /// <summary>Focuses the password field itself rather than the wrapper.</summary>
    public new bool Focus(FocusState value) => _box.Focus(value);
}
