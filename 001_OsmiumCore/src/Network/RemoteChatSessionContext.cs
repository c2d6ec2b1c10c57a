/*
 * Carries one chat session's identity, peer and STUN settings with its raw token and AES key byte
 * arrays. ZeroKeys overwrites those arrays with zeros in place.
 */
using System.Security.Cryptography;

namespace Osmium.Core.Network;

/// <summary>Session data and key material for the chat overlay.</summary>
public sealed class RemoteChatSessionContext
{
    public required string SessionId { get; init; }
    public required bool IsHost { get; init; }
    public required string PeerDeviceId { get; init; }
    public required string PeerName { get; init; }
    public required bool ChatSupported { get; init; }
    public required byte[] ChatSessionToken16 { get; init; }
    public required byte[] ChatAesKey32 { get; init; }
    public string StunHost { get; init; } = string.Empty;
    public ushort StunPort { get; init; }
    public bool SamePublicNetwork { get; init; }

    /// <summary>Clears the chat key material.</summary>
    public void ZeroKeys()
    {
        // Zeroing changes the arrays themselves, so any other holder of these same array
        // references also sees zeros afterwards.
        CryptographicOperations.ZeroMemory(ChatSessionToken16);
        CryptographicOperations.ZeroMemory(ChatAesKey32);
    }
}
