using System.Linq;

namespace Osmium.Core.Models;

public sealed partial class DeviceIdentity
{
    /// <summary>
    /// Keeps only ASCII letters and digits, so grouped or pasted forms such as "123 456 789" or
    /// "123-456-789" become "123456789". Case is kept. Null gives an empty string.
    /// </summary>
    public static string NormalizeDeviceId(string? raw)
    {
        return raw is null ? string.Empty : string.Concat(raw.Where(char.IsAsciiLetterOrDigit));
    }
}
