namespace Osmium.Core.Models;

/// <summary>Preferred top-level host/controller window presentation.</summary>
public enum UiWindowDisplayMode
{
    /// <summary>
    /// Windowed is zero here, while StreamWindowMode puts Fullscreen at zero.
    /// </summary>
    Windowed,
    Maximized,
    Fullscreen,
}
