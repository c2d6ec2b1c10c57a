namespace Osmium.Core.Models;

/// <summary>Allowed file transfer direction.</summary>
public enum FileTransferDirection
{
    /// <summary>
    /// Bidirectional is zero, so an unset field allows both directions.
    /// </summary>
    Bidirectional,
    ControllerToHostOnly,
    HostToControllerOnly,
}
