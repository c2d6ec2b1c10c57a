namespace Osmium.Core.Models;

/// <summary>Controller-local presentation; does not change stream capture semantics.</summary>
public enum StreamWindowMode
{
    /// <summary>
    /// Fullscreen is zero here but two in UiWindowDisplayMode; don't cast between them.
    /// </summary>
    Fullscreen,
    BorderlessWindowed,
    Windowed,
}
