/*
 * Finds a stock Windows wallpaper file for a light or dark theme and turns it into XAML
 * BitmapImage objects, optionally grayscaled, blurred or both. Public callers pick a path from
 * fixed candidate lists, then LoadHeroWallpaperVariantFromPathAsync builds a cache key from the
 * file's identity, the width and the effects. A plain image is decoded straight from the file
 * bytes, while an effect variant goes through a managed pipeline (decode, scale, grayscale, box
 * blur) that re-encodes PNG bytes. Three static dictionaries hold results: decoded variant images,
 * variant PNG bytes, and URI-backed images for the synchronous path. The two variant caches are
 * emptied whole at 48 entries instead of evicting single items.
 */
using System.Collections.Concurrent;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Osmium.App.Helpers
{
    public static class WallpaperHelper
    {
        /// <summary>
        /// Images from GetWallpaperImage, keyed "path|decodeWidth". Keys compare
        /// case-insensitively, so paths that differ only in letter case share one entry.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> Cache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Decoded variant images keyed by the full variant key from
        /// LoadHeroWallpaperVariantFromPathAsync; PutVariantCache empties it at MaxCacheEntries.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> VariantCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Encoded PNG bytes for grayscale or blurred variants under the same keys as VariantCache,
        /// so a clear of VariantCache only costs a re-decode of the PNG, not a rebuild of the
        /// pixels.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> VariantPngCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 64 MiB, that is 67,108,864 bytes; ReadFileBytesSafeAsync returns null for larger files.
        /// </summary>
        private const long MaxSourceFileBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Applies separately to VariantCache and VariantPngCache; reaching it clears the whole
        /// dictionary.
        /// </summary>
        private const int MaxCacheEntries = 48;

        /// <summary>
        /// The key joins path, last-write ticks and length as "path|ticks|length", so rewriting a
        /// file at the same path yields a new key and skips stale cache entries. An empty result
        /// stands for a blank path, a missing or zero-length file, or any exception, and callers
        /// treat it as failure.
        /// </summary>
        public static string GetWallpaperIdentityKey(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length <= 0)
                {
                    return string.Empty;
                }

                return $"{path}|{fi.LastWriteTimeUtc.Ticks}|{fi.Length}";
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string? ResolveDefaultWindowsWallpaperPath(bool isDarkTheme, bool preferSecondary = false)
        {
            var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windowsDir))
            {
                // Used only when the special-folder lookup gives an empty string.
                windowsDir = @"C:\Windows";
            }

            // With preferSecondary, theme-folder images come ahead of the standard img0 image;
            // without it, the order is reversed.
            var lightPaths = preferSecondary
                ? new[]
                {
                    Path.Combine(windowsDir, @"Web\Wallpaper\ThemeA\img20.jpg"),
                    Path.Combine(windowsDir, @"Web\Wallpaper\ThemeB\img24.jpg"),
                    Path.Combine(windowsDir, @"Web\Screen\img100.jpg"),
                    Path.Combine(windowsDir, @"Web\Wallpaper\Windows\img0.jpg"),
                    Path.Combine(windowsDir, @"Web\4K\Wallpaper\Windows\img0_1920x1200.jpg")
                }
                : new[]
                {
                    Path.Combine(windowsDir, @"Web\Wallpaper\Windows\img0.jpg"),
                    Path.Combine(windowsDir, @"Web\4K\Wallpaper\Windows\img0_1920x1200.jpg"),
                    Path.Combine(windowsDir, @"Web\Wallpaper\ThemeA\img20.jpg"),
                    Path.Combine(windowsDir, @"Web\Screen\img100.jpg")
                };

            var darkPaths = preferSecondary
                ? new[]
                {
                    Path.Combine(windowsDir, @"Web\Wallpaper\ThemeD\img32.jpg"),
                    Path.Combine(windowsDir, @"Web\Wallpaper\Windows\img19.jpg"),
                    Path.Combine(windowsDir, @"Web\4K\Wallpaper\Windows\img19_1920x1200.jpg"),
                    Path.Combine(windowsDir, @"Web\Wallpaper\Windows\img0.jpg")
                }
                : new[]
                {
                    Path.Combine(windowsDir, @"Web\Wallpaper\Windows\img19.jpg"),
                    Path.Combine(windowsDir, @"Web\4K\Wallpaper\Windows\img19_1920x1200.jpg"),
                    Path.Combine(windowsDir, @"Web\Wallpaper\Windows\img0.jpg"),
                    Path.Combine(windowsDir, @"Web\Screen\img100.jpg")
                };

            // Candidates are tried in array order and the first existing file wins.
            var orderedCandidates = isDarkTheme ? darkPaths : lightPaths;

            foreach (var candidate in orderedCandidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            try
            {
                var wallpaperDir = Path.Combine(windowsDir, @"Web\Wallpaper");
                if (Directory.Exists(wallpaperDir))
                {
                    // The pick depends on the order the file system enumerates, across all
                    // subfolders. An access error is caught below and the method then returns
                    // null.
                    var first = Directory.EnumerateFiles(wallpaperDir, "*.jpg", SearchOption.AllDirectories).FirstOrDefault();
                    if (!string.IsNullOrEmpty(first))
                    {
                        return first;
                    }
                }
            }
            catch
            {
                // Ignore directory access issues and use fallback
            }

            return null;
        }

        /// <summary>
        /// Same as GetHeroWallpaperVariantAsync with grayscale on and blur off.
        /// </summary>
        public static Task<BitmapImage?> GetGrayscaleWallpaperAsync(
            bool isDarkTheme,
            bool preferSecondary = false,
            int decodeWidth = 1280)
        {
            return GetHeroWallpaperVariantAsync(isDarkTheme, grayscale: true, blur: false, preferSecondary, decodeWidth);
        }

        /// <summary>
        /// Tries the custom image first, if its path is non-blank and exists, then the resolved
        /// default wallpaper. Only a plain variant (no grayscale, no blur) finally falls back to
        /// the URI-based GetWallpaperImage; an effect request that fails returns null instead of an
        /// unprocessed image. ConfigureAwait(true) returns each continuation to the caller's
        /// context, where the BitmapImage objects get created.
        /// </summary>
        public static async Task<BitmapImage?> GetHeroWallpaperVariantAsync(
            bool isDarkTheme,
            bool grayscale,
            bool blur,
            bool preferSecondary = false,
            int decodeWidth = 1280,
            string? customImagePath = null)
        {
            if (!string.IsNullOrWhiteSpace(customImagePath) && File.Exists(customImagePath))
            {
                var custom = await LoadHeroWallpaperVariantFromPathAsync(customImagePath, grayscale, blur, decodeWidth).ConfigureAwait(true);
                if (custom is not null)
                {
                    return custom;
                }
            }

            var path = ResolveDefaultWindowsWallpaperPath(isDarkTheme, preferSecondary);
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var fromDisk = await LoadHeroWallpaperVariantFromPathAsync(path, grayscale, blur, decodeWidth).ConfigureAwait(true);
            if (fromDisk is not null)
            {
                return fromDisk;
            }

            return (!grayscale && !blur)
                ? GetWallpaperImage(isDarkTheme, preferSecondary, decodeWidth)
                : null;
        }

        private static async Task<BitmapImage?> LoadHeroWallpaperVariantFromPathAsync(
            string path,
            bool grayscale,
            bool blur,
            int decodeWidth)
        {
            var identity = GetWallpaperIdentityKey(path);
            if (string.IsNullOrEmpty(identity))
            {
                return null;
            }

            // Blurred variants are at most 640 px wide, which bounds the per-pixel blur cost; for
            // example, decodeWidth 1280 with blur gives 640, while grayscale alone keeps 1280.
            var effectiveWidth = blur ? Math.Min(decodeWidth, 640) : decodeWidth;
            var blurRadius = blur ? 14 : 0;

            // Example keys: "identity|640|bw|b14" for grayscale plus blur, "identity|1280|c|s" for
            // a plain colour image.
            var cacheKey = $"{identity}|{effectiveWidth}|{(grayscale ? "bw" : "c")}|{(blur ? $"b{blurRadius}" : "s")}";
            if (VariantCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            // The plain variant skips pixel work: the raw file bytes go to BitmapImage, and
            // DecodePixelWidth lets the decoder scale.
            if (!grayscale && !blur)
            {
                try
                {
                    var fileBytes = await ReadFileBytesSafeAsync(path).ConfigureAwait(true);
                    if (fileBytes is not null && fileBytes.Length > 0)
                    {
                        using var ras = new InMemoryRandomAccessStream();
                        using (var writer = new DataWriter(ras))
                        {
                            writer.WriteBytes(fileBytes);
                            await writer.StoreAsync();
                            await writer.FlushAsync();
                            // Detaching before the writer is disposed keeps disposal of the writer
                            // from closing ras, which is still read below.
                            writer.DetachStream();
                        }

                        // The write left the position at the end; without the rewind,
                        // SetSourceAsync would find no data.
                        ras.Seek(0);
                        var bmp = new BitmapImage { DecodePixelWidth = effectiveWidth };
                        await bmp.SetSourceAsync(ras);
                        PutVariantCache(cacheKey, bmp);
                        return bmp;
                    }
                }
                catch
                {
                    return null;
                }

                // Reached when the file read gave null or no bytes.
                return null;
            }

            try
            {
                // A PNG hit skips the file read, decode and pixel processing, leaving only the
                // BitmapImage decode below.
                if (!VariantPngCache.TryGetValue(cacheKey, out var bytes))
                {
                    // The lambda returns a Task, which Task.Run unwraps, so the decode and pixel
                    // loops run on a pool thread.
                    bytes = await Task.Run(() => BuildVariantPngAsync(path, effectiveWidth, grayscale, blurRadius));
                    if (bytes is null || bytes.Length == 0)
                    {
                        return null;
                    }

                    // Clears everything rather than evicting one entry, so the count stays at or
                    // below MaxCacheEntries after this insert.
                    if (VariantPngCache.Count >= MaxCacheEntries)
                    {
                        VariantPngCache.Clear();
                    }

                    VariantPngCache[cacheKey] = bytes;
                }

                using var ras = new InMemoryRandomAccessStream();
                using (var writer = new DataWriter(ras))
                {
                    writer.WriteBytes(bytes);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    writer.DetachStream();
                }

                ras.Seek(0);
                // No DecodePixelWidth is set here because the PNG was already encoded at
                // effectiveWidth.
                var imageSource = new BitmapImage();
                await imageSource.SetSourceAsync(ras);
                PutVariantCache(cacheKey, imageSource);
                return imageSource;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same clear-all-at-limit rule as the PNG cache, applied to the decoded images.
        /// </summary>
        private static void PutVariantCache(string key, BitmapImage bmp)
        {
            if (VariantCache.Count >= MaxCacheEntries)
            {
                VariantCache.Clear();
            }

            VariantCache[key] = bmp;
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite and Delete so a file another process holds open can still
        /// be read. Returns null for empty or over-64-MiB files, for zero bytes read, and for any
        /// exception.
        /// </summary>
        private static async Task<byte[]?> ReadFileBytesSafeAsync(string path)
        {
            try
            {
                await using var fs = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);

                if (fs.Length <= 0 || fs.Length > MaxSourceFileBytes)
                {
                    return null;
                }

                var buffer = new byte[fs.Length];
                var offset = 0;

                // ReadAsync can return fewer bytes than asked, so reading repeats until the buffer
                // is full or a read returns 0.
                while (offset < buffer.Length)
                {
                    var read = await fs.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset)).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    offset += read;
                }

                if (offset <= 0)
                {
                    return null;
                }

                // Example: a length of 1000 but only 800 bytes read gives a buffer trimmed to 800.
                if (offset != buffer.Length)
                {
                    Array.Resize(ref buffer, offset);
                }

                return buffer;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>WIC decode + scale + optional grayscale/blur in managed code, encode PNG. No GPU XAML effects.</summary>
        private static async Task<byte[]?> BuildVariantPngAsync(
            string path,
            int decodeWidth,
            bool grayscale,
            int blurRadius)
        {
            // Everything below up to the return runs on the pool thread started by Task.Run.
            var fileBytes = await ReadFileBytesSafeAsync(path).ConfigureAwait(false);
            if (fileBytes is null || fileBytes.Length == 0)
            {
                return null;
            }

            using var decodeStream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(decodeStream))
            {
                writer.WriteBytes(fileBytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                writer.DetachStream();
            }

            decodeStream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(decodeStream);

            // Oriented sizes already account for EXIF rotation, matching RespectExifOrientation in
            // the pixel request below.
            var oriW = decoder.OrientedPixelWidth;
            var oriH = decoder.OrientedPixelHeight;
            if (oriW == 0 || oriH == 0)
            {
                return null;
            }

            // The width is held between 64 and the source width, so the image is never upscaled,
            // and the height keeps the aspect ratio. Example: a 3840x2160 source at 640 gives
            // w=640 and h=round(2160*640/3840)=360.
            var w = Math.Clamp(decodeWidth, 64, (int)oriW);
            var h = Math.Max(1, (int)Math.Round(oriH * (w / (double)oriW)));

            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)w,
                ScaledHeight = (uint)h,
                InterpolationMode = BitmapInterpolationMode.Linear
            };

            var pixelProvider = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                transform,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage);

            var pixels = pixelProvider.DetachPixelData();
            var pixelCount = w * h;
            // Checks for the full w*h*4 bytes of BGRA data before the effect loops index into the
            // array.
            if (pixels.Length < pixelCount * 4)
            {
                return null;
            }

            if (grayscale)
            {
                ApplyGrayscale(pixels, pixelCount);
            }

            if (blurRadius > 0)
            {
                // Three box passes are applied; repeated box blurs approach a Gaussian.
                ApplySeparableBoxBlur(pixels, w, h, blurRadius, passes: 3);
            }

            using var outStream = new InMemoryRandomAccessStream();
            // PNG is lossless, so the processed pixels reach the cache unchanged.
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outStream);
            encoder.SetPixelData(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                (uint)w,
                (uint)h,
                96,
                96,
                pixels);
            await encoder.FlushAsync();

            outStream.Seek(0);
            var size = (uint)outStream.Size;
            if (size == 0)
            {
                return null;
            }

            var result = new byte[size];
            // Reads from position 0 of the encoded output; result is exactly Size bytes long.
            using var reader = new DataReader(outStream.GetInputStreamAt(0));
            await reader.LoadAsync(size);
            reader.ReadBytes(result);
            return result;
        }

        /// <summary>
        /// Writes the same value into B, G and R from the BT.601 luma weights and makes every pixel
        /// opaque. Example: r=200, g=100, b=50 gives 59.8+58.7+5.7=124.2, truncated to 124.
        /// </summary>
        private static void ApplyGrayscale(byte[] pixels, int pixelCount)
        {
            for (var i = 0; i < pixelCount; i++)
            {
                var p = i * 4;
                var b = pixels[p];
                var g = pixels[p + 1];
                var r = pixels[p + 2];
                var lum = (byte)Math.Clamp((int)(0.299 * r + 0.587 * g + 0.114 * b), 0, 255);
                pixels[p] = lum;
                pixels[p + 1] = lum;
                pixels[p + 2] = lum;
                pixels[p + 3] = 255;
            }
        }

        /// <summary>
        /// Each pass blurs rows from pixels into temp, then blurs columns from temp back into
        /// pixels, so the result is in pixels after every pass. Running sums make the cost
        /// independent of radius: each output is the mean of window=2*radius+1 samples, and sliding
        /// one step adds the entering sample and subtracts the leaving one. Samples past an edge
        /// are clamped to the edge pixel, and alpha is forced to 255. Example: radius 14 gives a
        /// window of 29.
        /// </summary>
        private static void ApplySeparableBoxBlur(
            byte[] pixels,
            int width,
            int height,
            int radius,
            int passes)
        {
            // With a single row or column there is nothing to blend along one axis, so the image
            // is returned unchanged.
            if (width <= 1 || height <= 1 || radius <= 0)
            {
                return;
            }

            var window = radius * 2 + 1;
            var temp = new byte[pixels.Length];

            for (var pass = 0; pass < passes; pass++)
            {
                // Horizontal
                for (var y = 0; y < height; y++)
                {
                    var rowBase = y * width;
                    long sumB = 0, sumG = 0, sumR = 0;

                    // The first window spans -radius..radius; negative offsets clamp to column 0,
                    // so the left edge pixel counts radius+1 times.
                    for (var dx = -radius; dx <= radius; dx++)
                    {
                        var nx = Math.Clamp(dx, 0, width - 1);
                        var ix = (rowBase + nx) * 4;
                        sumB += pixels[ix];
                        sumG += pixels[ix + 1];
                        sumR += pixels[ix + 2];
                    }

                    for (var x = 0; x < width; x++)
                    {
                        var outIdx = (rowBase + x) * 4;
                        // The integer division truncates, so each pass can darken a channel
                        // slightly.
                        temp[outIdx] = (byte)(sumB / window);
                        temp[outIdx + 1] = (byte)(sumG / window);
                        temp[outIdx + 2] = (byte)(sumR / window);
                        temp[outIdx + 3] = 255;

                        // This prepares the window for x+1: column x+radius+1 enters, clamped to
                        // the last column, and column x-radius leaves, clamped to 0.
                        var addX = Math.Min(x + radius + 1, width - 1);
                        var remX = Math.Max(x - radius, 0);
                        var addIx = (rowBase + addX) * 4;
                        var remIx = (rowBase + remX) * 4;
                        sumB += pixels[addIx] - pixels[remIx];
                        sumG += pixels[addIx + 1] - pixels[remIx + 1];
                        sumR += pixels[addIx + 2] - pixels[remIx + 2];
                    }
                }

                // Vertical
                for (var x = 0; x < width; x++)
                {
                    // Same running-sum scheme down each column, reading the row-blurred temp and
                    // writing back into pixels.
                    long sumB = 0, sumG = 0, sumR = 0;

                    for (var dy = -radius; dy <= radius; dy++)
                    {
                        var ny = Math.Clamp(dy, 0, height - 1);
                        var ix = (ny * width + x) * 4;
                        sumB += temp[ix];
                        sumG += temp[ix + 1];
                        sumR += temp[ix + 2];
                    }

                    for (var y = 0; y < height; y++)
                    {
                        var outIdx = (y * width + x) * 4;
                        pixels[outIdx] = (byte)(sumB / window);
                        pixels[outIdx + 1] = (byte)(sumG / window);
                        pixels[outIdx + 2] = (byte)(sumR / window);
                        pixels[outIdx + 3] = 255;

                        // This prepares the window for y+1: row y+radius+1 enters, clamped to the
                        // last row, and row y-radius leaves, clamped to 0.
                        var addY = Math.Min(y + radius + 1, height - 1);
                        var remY = Math.Max(y - radius, 0);
                        var addIx = (addY * width + x) * 4;
                        var remIx = (remY * width + x) * 4;
                        sumB += temp[addIx] - temp[remIx];
                        sumG += temp[addIx + 1] - temp[remIx + 1];
                        sumR += temp[addIx + 2] - temp[remIx + 2];
                    }
                }
            }
        }

        /// <summary>
        /// The synchronous path sets UriSource instead of reading bytes, so decoding is left to the
        /// image itself. Its cache key is only path and width, without the file identity used by
        /// the variant caches. The default width here is 1080, unlike the 1280 of the async
        /// methods.
        /// </summary>
        public static BitmapImage? GetWallpaperImage(
            bool isDarkTheme,
            bool preferSecondary = false,
            int decodeWidth = 1080)
        {
            var path = ResolveDefaultWindowsWallpaperPath(isDarkTheme, preferSecondary);
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var cacheKey = $"{path}|{decodeWidth}";
            if (Cache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            try
            {
                var image = new BitmapImage
                {
                    DecodePixelWidth = decodeWidth,
                    UriSource = new Uri(path, UriKind.Absolute)
                };

                Cache[cacheKey] = image;
                return image;
            }
            catch
            {
                // Any exception while building the image, such as from the Uri constructor, gives
                // null and nothing is cached.
                return null;
            }
        }
    }
}
