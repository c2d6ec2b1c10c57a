using QRCoder;

namespace Osmium.Core.Helpers;

/// <summary>
/// Encodes text as a QR code module grid (true = dark), without the quiet zone.
/// </summary>
public static class QrCodeEncoder
{
    public static bool[,] Encode(string content)
    {
        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        // ModuleMatrix carries a 4-module quiet zone on every side; callers draw their own.
        const int quiet = 4;
        int count = data.ModuleMatrix.Count - 2 * quiet;
        var modules = new bool[count, count];
        for (int row = 0; row < count; row++)
        {
            for (int column = 0; column < count; column++)
                modules[row, column] = data.ModuleMatrix[row + quiet][column + quiet];
        }

        return modules;
    }
}
