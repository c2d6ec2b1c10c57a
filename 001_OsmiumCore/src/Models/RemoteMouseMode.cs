namespace Osmium.Core.Models;

/// <summary>Mouse routing mode for stream cursor/input hints.</summary>
public enum RemoteMouseMode
{
    /// <summary>
    /// ControllerMouse is zero and thus the default routing mode.
    /// </summary>
    ControllerMouse,
    VirtualMouse,
    SmartMode,
}
