/*
 * Draws a QR module matrix from QrCodeEncoder into a square WriteableBitmap: dark-grey square
 * cells on opaque white, with a four-module white border.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using Osmium.Core.Helpers;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Osmium.App.Helpers;

internal static class QrCodeBitmap
{
    public static WriteableBitmap Create(string content, int targetPixels)
    {
        var modules = QrCodeEncoder.Encode(content);
        var moduleCount = modules.GetLength(0);
        var totalModules = moduleCount + 8; // 4-module quiet zone on every side
        // Integer cell size, at least 2: for 21 modules and targetPixels 200, totalModules is 29,
        // cellSize 6 and side 174; with targetPixels 40 the floor gives side 58, above the
        // request.
        var cellSize = Math.Max(2, targetPixels / totalModules);
        var side = totalModules * cellSize;

        // Opaque white everywhere, dark modules; the quiet-zone margin falls out of the cell offset.
        var pixels = new byte[side * side * 4];
        Array.Fill(pixels, (byte)0xFF);
        const byte dark = 0x11;

        for (var row = 0; row < moduleCount; row++)
        {
            for (var column = 0; column < moduleCount; column++)
            {
                if (modules[row, column] is false)
                {
                    continue;
                }

                // The 4-module offset leaves the border white, since only set modules are written.
                var startY = (row + 4) * cellSize;
                var startX = (column + 4) * cellSize;
                for (var dy = 0; dy < cellSize; dy++)
                {
                    var rowOffset = (startY + dy) * side * 4;
                    for (var dx = 0; dx < cellSize; dx++)
                    {
                        var offset = rowOffset + (startX + dx) * 4;
                        pixels[offset] = dark;
                        pixels[offset + 1] = dark;
                        pixels[offset + 2] = dark;
                        pixels[offset + 3] = 0xFF;
                    }
                }
            }
        }

        var bitmap = new WriteableBitmap(side, side);
        // All three colour bytes are equal, so channel order does not matter; Invalidate makes the
        // new pixels show.
        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            stream.Write(pixels, 0, pixels.Length);
            bitmap.Invalidate();
        }

        return bitmap;
    }
}
