namespace Osmium.Core.Network;

/// <summary>
/// Description of the relay the local node is currently connected to: its
/// endpoint, a human-readable location, the relay node's label and the ISP.
/// </summary>
public sealed record RelayConnectionInfo(
    string Endpoint,
    string Location,
    string NodeLabel,
    string Isp);
