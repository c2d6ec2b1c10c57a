namespace Osmium.Core.Network;

/// <summary>Kind of a chat message row.</summary>
public enum ChatMessageKind : byte
{
    /// <summary>
    /// Byte values start at one; zero matches no defined kind.
    /// </summary>
    Text = 1,
    Voice = 2,
    Image = 3,
    Video = 4,
    File = 5,
    SystemNotice = 6,
}
