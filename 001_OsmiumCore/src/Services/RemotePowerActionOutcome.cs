/*
 * Immutable result of a remote power request: success flag, error code and friendly message,
 * normalized action, server relay counts, and local Wake-on-LAN packets sent.
 */
namespace Osmium.Core.Services;

public sealed class RemotePowerActionOutcome
{
    public bool Ok { get; init; }
    public int Code { get; init; }
    public bool AlreadyOnline { get; init; }
    public int DelaySeconds { get; init; }
    public int RelayedCount { get; init; }
    public int SameSubnetRelayedCount { get; init; }
    public int LocalPacketsSent { get; init; }
    public string Action { get; init; } = string.Empty;
    public string ErrorMessage { get; init; } = string.Empty;
}
