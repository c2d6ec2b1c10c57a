/*
 * Wraps the Win32 clipboard through P/Invoke to read and publish Unicode text, DIB and PNG images,
 * CF_HDROP file lists and a one-byte offer marker. It also manages a temp staging folder and
 * Deflate helpers for image payloads. Each clipboard operation opens the clipboard through a
 * bounded retry loop and closes it in a finally block. Writers first empty the clipboard, then
 * copy bytes into movable global memory under GlobalLock, and free a block only when
 * SetClipboardData refuses it. The post-write sequence number goes to an onBeforeClose callback
 * while the clipboard is still open, and that number later lets ClearFileOffer and TrySetDropFiles
 * skip work when the clipboard has changed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Buffer = System.Buffer;

namespace Osmium.Core.Services
{
    /// <summary>
    /// Minimal text, image and file-drop clipboard integration for the file transfer feature.
    ///
    /// Text uses CF_UNICODETEXT. Images use CF_DIB / CF_DIBV5, with a registered "PNG" format as
    /// a fallback and companion. File drops use CF_HDROP, the same multi-select format Explorer
    /// places on the clipboard for copy/paste of files.
    /// </summary>
    public static class WindowsClipboardHelper
    {
        /// <summary>
        /// Standard clipboard format IDs. Registered formats further down get their IDs at run time
        /// instead.
        /// </summary>
        private const uint CfDib = 8;
        private const uint CfUnicodeText = 13;
        private const uint CfHDrop = 15;
        private const uint CfDibV5 = 17;
        /// <summary>
        /// GlobalAlloc flags. Blocks handed to SetClipboardData are allocated movable, and
        /// zero-init leaves any bytes not written at zero.
        /// </summary>
        private const uint GmemMoveable = 0x0002;
        private const uint GmemZeroInit = 0x0040;
        /// <summary>
        /// Written into the Preferred DropEffect format so that a paste copies the files instead of
        /// moving them.
        /// </summary>
        private const uint DropEffectCopy = 1;

        /// <summary>
        /// Root for per-Pull staging dirs.
        /// </summary>
        public static string StagingRootDir { get; } =
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OsmiumFileTransfer");

        // ------------------------------------------------------------------
        // P/Invoke declarations
        // ------------------------------------------------------------------

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        /// <summary>
        /// Used only by TryOpenClipboardForWrite to create a throwaway window that owns the
        /// clipboard during a write.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr CreateWindowExW(
            uint exStyle, string className, string? name, uint style,
            int x, int y, int width, int height,
            IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr window);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        /// <summary>
        /// The returned handle stays owned by the clipboard, so readers lock it and copy from it
        /// but never free it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetClipboardData(uint uFormat);

        /// <summary>
        /// On success the system takes ownership of hMem. Callers free the block themselves only
        /// when this returns zero.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        /// <summary>
        /// Works without opening the clipboard, which is why the Has* probes and the early checks
        /// in the readers take no clipboard lock.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        /// <summary>
        /// Registered format IDs are resolved once, in the static initializer. A zero result means
        /// registration failed, and every use of these fields checks for zero first.
        /// </summary>
        private static readonly uint CfPreferredDropEffect =
            RegisterClipboardFormatW("Preferred DropEffect");
        private static readonly uint CfPng =
            RegisterClipboardFormatW("PNG");
        /// <summary>
        /// Marker format written by SetFileOffer. It holds a single byte.
        /// </summary>
        private static readonly uint CfOsmiumFileOffer =
            RegisterClipboardFormatW("Osmium File Clipboard Offer");

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegisterClipboardFormatW(string lpszFormat);

        /// <summary>
        /// With index 0xFFFFFFFF it returns the file count. With a null buffer it returns a path's
        /// length in characters, not counting the terminator.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFileW(
            IntPtr hDrop, uint iFile, System.Text.StringBuilder? lpszFile, uint cch);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern nuint GlobalSize(IntPtr hMem);

        /// <summary>Returns the current clipboard ownership sequence, or 0 if unavailable.</summary>
        public static uint GetSequenceNumber() => GetClipboardSequenceNumber();

        /// <summary>Cheap format probe for file drops. No clipboard data is copied.</summary>
        public static bool HasDropFiles() => IsClipboardFormatAvailable(CfHDrop);

        /// <summary>
        /// A probe only. Like the other Has* methods, it never opens the clipboard.
        /// </summary>
        public static bool HasUnicodeText() => IsClipboardFormatAvailable(CfUnicodeText);

        /// <summary>Format probe for image clipboard data. No image bytes are copied.</summary>
        public static bool HasDibImage() =>
            IsClipboardFormatAvailable(CfDib) ||
            IsClipboardFormatAvailable(CfDibV5) ||
            (CfPng != 0 && IsClipboardFormatAvailable(CfPng));

        /// <summary>True when an absolute path lives in this process's managed transfer staging area.</summary>
        public static bool IsInsideStagingDir(string path)
        {
            // Blank input is rejected before any path call, so GetFullPath never sees an empty
            // string.
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // The root is normalised to end in exactly one separator, so a sibling such as
                // OsmiumFileTransferX fails the prefix test. The root itself passes only when it
                // is given with a trailing separator.
                var root = System.IO.Path.GetFullPath(StagingRootDir)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                    + System.IO.Path.DirectorySeparatorChar;
                // Relative paths resolve against the current directory and ".." segments collapse,
                // so the test runs on where the path really points.
                var full = System.IO.Path.GetFullPath(path);
                // The comparison ignores case, matching the case-insensitive file names on
                // Windows. An invalid or too-long path throws, and the catch turns that into
                // false.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Removes old staging directories below each owner folder but keeps the managed root.</summary>
        public static void CleanupOldStagingDirs(TimeSpan maxAge)
        {
            try
            {
                // Only second-level directories (root\owner\item) are aged out. The owner folders
                // themselves and any loose files are kept.
                if (!System.IO.Directory.Exists(StagingRootDir)) return;
                // Example: with maxAge of one hour, an item folder whose last write time is 90
                // minutes old falls before the cutoff and is deleted with all its contents.
                var cutoffUtc = DateTime.UtcNow - maxAge;
                foreach (var owner in System.IO.Directory.EnumerateDirectories(StagingRootDir))
                {
                    foreach (var dir in System.IO.Directory.EnumerateDirectories(owner))
                    {
                        try
                        {
                            var info = new System.IO.DirectoryInfo(dir);
                            // Each item has its own try block, so one locked or vanished folder
                            // does not stop the rest of the sweep.
                            if (info.LastWriteTimeUtc < cutoffUtc) info.Delete(recursive: true);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>Deletes every managed staging item and returns bytes found before deletion.</summary>
        public static long ClearAllStagingCache()
        {
            long bytes = 0;
            try
            {
                if (!System.IO.Directory.Exists(StagingRootDir)) return 0;
                // Sizes are summed in a separate first pass before anything is deleted. The result
                // therefore includes files that later fail to delete.
                foreach (var file in System.IO.Directory.EnumerateFiles(StagingRootDir, "*", System.IO.SearchOption.AllDirectories))
                {
                    try { bytes += new System.IO.FileInfo(file).Length; } catch { }
                }
                // Only the root's direct children are removed, which clears everything under it
                // while StagingRootDir itself stays in place.
                foreach (var entry in System.IO.Directory.EnumerateFileSystemEntries(StagingRootDir))
                {
                    try
                    {
                        if (System.IO.Directory.Exists(entry)) System.IO.Directory.Delete(entry, recursive: true);
                        else if (System.IO.File.Exists(entry)) System.IO.File.Delete(entry);
                    }
                    catch { }
                }
            }
            catch { }
            // This is 0 when the root does not exist. If enumeration throws partway through, it is
            // the partial sum counted so far.
            return bytes;
        }

        // ------------------------------------------------------------------
        // Text
        // ------------------------------------------------------------------

        /// <summary>Try to read Unicode text from the clipboard. Returns false if nothing usable is there.</summary>
        public static bool TryReadText(out string text)
        {
            text = string.Empty;
            // The format is checked before opening, so an absent format costs no clipboard lock.
            if (!IsClipboardFormatAvailable(CfUnicodeText)) return false;
            if (!TryOpenClipboardWithRetry()) return false;
            try
            {
                var handle = GetClipboardData(CfUnicodeText);
                if (handle == IntPtr.Zero) return false;

                var ptr = GlobalLock(handle);
                if (ptr == IntPtr.Zero) return false;
                try
                {
                    // PtrToStringUni reads up to the first NUL character, relying on the
                    // terminator stored in the clipboard block.
                    text = Marshal.PtrToStringUni(ptr) ?? string.Empty;
                    return true;
                }
                finally { GlobalUnlock(handle); }
            }
            catch { return false; }
            finally { CloseClipboard(); }
        }

        /// <summary>
        /// Replaces the entire clipboard contents with a single CF_UNICODETEXT entry. A null text
        /// is written as an empty string.
        /// </summary>
        public static bool TrySetText(string text, Action<uint>? onBeforeClose = null)
        {
            text ??= string.Empty;
            if (!TryOpenClipboardWithRetry()) return false;
            try
            {
                if (!EmptyClipboard()) return false;

                // The explicit NUL is part of the payload. For example, "ab" becomes 6 bytes: 2
                // per character plus 2 for the terminator.
                var bytes = Encoding.Unicode.GetBytes(text + "\0");
                var hMem = GlobalAlloc(GmemMoveable | GmemZeroInit, (nuint)bytes.Length);
                if (hMem == IntPtr.Zero) return false;

                var ptr = GlobalLock(hMem);
                // Freed here because the clipboard never took ownership of the block.
                if (ptr == IntPtr.Zero) { GlobalFree(hMem); return false; }
                try { Marshal.Copy(bytes, 0, ptr, bytes.Length); }
                finally { GlobalUnlock(hMem); }

                if (SetClipboardData(CfUnicodeText, hMem) == IntPtr.Zero)
                {
                    GlobalFree(hMem);
                    return false;
                }
                // The callback runs before CloseClipboard, so the sequence number it receives
                // belongs to this write and cannot be overtaken by another process's write before
                // the caller stores it.
                onBeforeClose?.Invoke(GetClipboardSequenceNumber());
                return true;
            }
            catch { return false; }
            finally { CloseClipboard(); }
        }

        // ------------------------------------------------------------------
        // Images — CF_DIB / CF_DIBV5, bounded and header-validated
        // ------------------------------------------------------------------

        /// <summary>
        /// Reads the clipboard's standard DIB representation without modifying the clipboard.
        /// Raw size is checked before GlobalLock; a too-large block is never copied.
        /// </summary>
        public static bool TryReadDib(int maxRawBytes, out byte[] dibBytes)
        {
            dibBytes = Array.Empty<byte>();
            // The limit never drops below 1024. For example, a maxRawBytes of 0 or -5 becomes
            // 1024.
            var limit = Math.Max(1024, maxRawBytes);
            byte[]? png = null;
            if (!HasDibImage()) return false;
            if (!TryOpenClipboardWithRetry()) return false;
            try
            {
                // Plain DIB is tried first, then DIBv5. Any block shorter than the 40-byte minimum
                // header is passed over.
                if (TryReadFormatLocked(CfDib, limit, out var dib) && dib.Length >= 40)
                {
                    dibBytes = dib;
                    return true;
                }
                if (TryReadFormatLocked(CfDibV5, limit, out dib) && dib.Length >= 40)
                {
                    dibBytes = dib;
                    return true;
                }
                // PNG bytes are only captured here. Decoding them happens after CloseClipboard, so
                // the slow codec work does not hold the clipboard open.
                if (CfPng != 0 && TryReadFormatLocked(CfPng, limit, out var p) && p.Length >= 8)
                {
                    png = p;
                }
            }
            catch { return false; }
            finally { CloseClipboard(); }

            // The PNG is decoded into a 32-bit DIB, with the same limit applied to the decoded
            // size.
            return png is not null && TryConvertPngToDib(png, limit, out dibBytes);
        }

        public static bool TrySetDib(byte[] dibBytes, Action<uint>? onBeforeClose = null)
        {
            if (dibBytes == null || dibBytes.Length < 40) return false;

            // The PNG companion is built before opening the clipboard so encoding does not hold
            // it. If conversion fails, png stays null and only the DIB is published.
            TryConvertDibToPng(dibBytes, out var png);

            // A first header field of 124 (the V5 header size) selects CF_DIBV5. Every other
            // header size goes out as CF_DIB.
            var format = BinaryPrimitives.ReadUInt32LittleEndian(dibBytes) == 124 ? CfDibV5 : CfDib;
            if (!TryOpenClipboardWithRetry()) return false;
            try
            {
                if (!EmptyClipboard()) return false;
                if (!TryWriteFormatLocked(format, dibBytes)) return false;
                // The PNG write result is ignored, because the image has already been published
                // through the DIB format.
                if (CfPng != 0 && png is not null && png.Length >= 8)
                    TryWriteFormatLocked(CfPng, png);
                onBeforeClose?.Invoke(GetClipboardSequenceNumber());
                return true;
            }
            catch { return false; }
            finally { CloseClipboard(); }
        }

        /// <summary>
        /// Must run while the clipboard is open, between a successful open and CloseClipboard. On
        /// every false return, data is left as an empty array.
        /// </summary>
        private static bool TryReadFormatLocked(uint format, int maxBytes, out byte[] data)
        {
            data = Array.Empty<byte>();
            if (!IsClipboardFormatAvailable(format)) return false;
            var handle = GetClipboardData(format);
            if (handle == IntPtr.Zero) return false;
            // GlobalSize is queried on the original handle before GlobalLock so an
            // oversized block is never copied.
            var size = GlobalSize(handle);
            // Zero-size blocks are refused, and so are blocks over the limit. For example, with
            // maxBytes 1024 a 2000-byte block is rejected without locking. Math.Min keeps the
            // bound within int range, so the checked cast below cannot throw.
            if (size == 0 || size > (nuint)Math.Min(int.MaxValue, maxBytes)) return false;
            var ptr = GlobalLock(handle);
            if (ptr == IntPtr.Zero) return false;
            try
            {
                data = new byte[checked((int)size)];
                Marshal.Copy(ptr, data, 0, data.Length);
                return true;
            }
            finally { GlobalUnlock(handle); }
        }

        /// <summary>
        /// Requires an open clipboard that the caller has normally just emptied. On success the
        /// block belongs to the clipboard; it is freed here only when SetClipboardData refuses it.
        /// </summary>
        private static bool TryWriteFormatLocked(uint format, byte[] data)
        {
            var hMem = GlobalAlloc(GmemMoveable | GmemZeroInit, (nuint)data.Length);
            if (hMem == IntPtr.Zero) return false;
            var ptr = GlobalLock(hMem);
            if (ptr == IntPtr.Zero) { GlobalFree(hMem); return false; }
            try { Marshal.Copy(data, 0, ptr, data.Length); }
            finally { GlobalUnlock(hMem); }
            if (SetClipboardData(format, hMem) == IntPtr.Zero)
            {
                GlobalFree(hMem);
                return false;
            }
            return true;
        }

        /// <summary>Wrap a validated CF_DIB payload as a BMP stream for the image decoder.</summary>
        public static byte[]? BuildBmpFromDib(byte[] dibBytes)
        {
            // Builds an in-memory BMP file by prepending a 14-byte file header, after checking
            // that the header fields and the buffer length are consistent. It returns null for any
            // DIB it rejects.
            if (dibBytes == null || dibBytes.Length < 40) return null;

            // The header size must be one of the five known info-header sizes: 40, 52, 56, 108 or
            // 124.
            var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(dibBytes.AsSpan(0, 4));
            if (headerSize != 40 && headerSize != 52 && headerSize != 56 &&
                headerSize != 108 && headerSize != 124) return null;
            // At least one byte must follow the header.
            if ((long)headerSize >= dibBytes.Length) return null;

            var width = BinaryPrimitives.ReadInt32LittleEndian(dibBytes.AsSpan(4, 4));
            var height = BinaryPrimitives.ReadInt32LittleEndian(dibBytes.AsSpan(8, 4));
            var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dibBytes.AsSpan(14, 2));
            var compression = BinaryPrimitives.ReadUInt32LittleEndian(dibBytes.AsSpan(16, 4));
            // Accept both bottom-up and top-down DIBs (negative height is valid).
            // BI_BITFIELDS/BI_ALPHABITFIELDS with a 40-byte header carry 12 or 16
            // bytes of inline masks between the header and the pixels.
            uint colorsUsed = dibBytes.Length >= 36
                ? BinaryPrimitives.ReadUInt32LittleEndian(dibBytes.AsSpan(32, 4))
                : 0;
            // Height may be negative (top-down) but not zero. Compression must be 0, 3 or 6, and
            // colorsUsed is capped at 256 so the palette size stays bounded.
            if (width <= 0 || height == 0 ||
                bitCount is not (1 or 4 or 8 or 16 or 24 or 32) ||
                compression is not (0 or 3 or 6) || colorsUsed > 256) return null;

            // Palette entry count: colorsUsed if it is set, otherwise 2^bitCount for 8 bits per
            // pixel or fewer, otherwise none. Example: 8 bpp with colorsUsed 0 gives 256 entries,
            // which is 1024 bytes.
            long paletteEntries = colorsUsed != 0 ? colorsUsed : bitCount <= 8 ? 1L << bitCount : 0;
            // Separate masks follow only a 40-byte header, because larger headers hold the masks
            // inside themselves. Compression 3 adds 12 bytes and compression 6 adds 16.
            long inlineMasks = headerSize == 40 && compression != 0 ? compression == 6 ? 16L : 12L : 0L;
            long pixelOffset = headerSize + paletteEntries * 4 + inlineMasks;
            // Rows are padded to a multiple of 4 bytes. Example: width 3 at 24 bpp gives (72 + 31)
            // / 32 * 4 = 12 bytes per row.
            long stride = ((long)width * bitCount + 31L) / 32L * 4L;
            // All arithmetic is done in long so large dimensions cannot overflow, and Abs covers
            // top-down images. Example: a 40-byte header with a 3x2 image at 24 bpp needs 40 + 12
            // * 2 = 64 bytes.
            if (pixelOffset + stride * Math.Abs((long)height) > dibBytes.Length) return null;

            // Byte layout: "BM" at offset 0, total file size at 2, reserved zeros at 6, and the
            // pixel data offset at 10, followed by the untouched DIB.
            var bmp = new byte[14 + dibBytes.Length];
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(2, 4), (uint)bmp.Length);
            // Example: an 8 bpp image with a 40-byte header and a full palette gives 14 + 40 +
            // 1024 = 1078.
            BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(10, 4), 14u + (uint)pixelOffset);
            Buffer.BlockCopy(dibBytes, 0, bmp, 14, dibBytes.Length);
            return bmp;
        }

        /// <summary>
        /// Decodes PNG bytes through the WinRT decoder into a 32-bit bottom-up DIB, refusing any
        /// image whose decoded size would exceed maxRawBytes. Any exception yields false.
        /// </summary>
        public static bool TryConvertPngToDib(byte[] pngBytes, int maxRawBytes, out byte[] dibBytes)
        {
            dibBytes = Array.Empty<byte>();
            if (pngBytes == null || pngBytes.Length < 8) return false;
            try
            {
                using var stream = new InMemoryRandomAccessStream();
                // The bytes are copied into an in-memory stream. DetachStream runs before the
                // writer is disposed, so disposing the writer does not close the stream the
                // decoder still needs.
                using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(pngBytes);
                    // Each WinRT async call is blocked on synchronously, so the whole method runs
                    // on the calling thread.
                    writer.StoreAsync().AsTask().GetAwaiter().GetResult();
                    writer.DetachStream();
                }
                stream.Seek(0);
                var decoder = BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
                var width = checked((int)decoder.PixelWidth);
                var height = checked((int)decoder.PixelHeight);
                long pixels = (long)width * height * 4;
                // Size is checked before the pixels are decoded. Example: a 1000x1000 image needs
                // 4,000,000 pixel bytes plus 40 header bytes, so maxRawBytes must be at least
                // 4,000,040.
                if (width <= 0 || height <= 0 || pixels + 40 > maxRawBytes) return false;
                var data = decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                    new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage)
                    .AsTask().GetAwaiter().GetResult().DetachPixelData();
                // Guards the row copy below against a pixel buffer shorter than width * height *
                // 4.
                if (data.Length < pixels) return false;

                // Emit a BI_RGB 32-bit bottom-up DIB. It has no color mask, so the
                // BMP wrapper remains decodable.
                var dib = new byte[40 + (int)pixels];
                // Header fields, in order: header size 40, width, positive height (marking
                // bottom-up storage), 1 plane, 32 bits per pixel, compression 0 and image byte
                // size. All other fields stay zero from the array allocation.
                BinaryPrimitives.WriteUInt32LittleEndian(dib.AsSpan(0, 4), 40);
                BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(4, 4), width);
                BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(8, 4), height);
                BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(12, 2), 1);
                BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(14, 2), 32);
                BinaryPrimitives.WriteUInt32LittleEndian(dib.AsSpan(16, 4), 0);
                BinaryPrimitives.WriteUInt32LittleEndian(dib.AsSpan(20, 4), (uint)pixels);
                int stride = width * 4;
                // Rows are flipped because the decoder returns the top row first. DIB row 0 takes
                // source row height - 1.
                for (int row = 0; row < height; row++)
                    Buffer.BlockCopy(data, (height - 1 - row) * stride, dib, 40 + row * stride, stride);
                dibBytes = dib;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reuses BuildBmpFromDib, so any DIB it rejects yields false. Otherwise the image is
        /// decoded to BGRA and re-encoded as PNG at 96 DPI.
        /// </summary>
        public static bool TryConvertDibToPng(byte[] dibBytes, out byte[] pngBytes)
        {
            // On every false return, pngBytes is null despite its non-nullable type.
            pngBytes = null!;
            var bmp = BuildBmpFromDib(dibBytes);
            if (bmp is null) return false;
            try
            {
                using var input = new InMemoryRandomAccessStream();
                using (var writer = new DataWriter(input.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(bmp);
                    writer.StoreAsync().AsTask().GetAwaiter().GetResult();
                    writer.DetachStream();
                }
                input.Seek(0);
                var decoder = BitmapDecoder.CreateAsync(input).AsTask().GetAwaiter().GetResult();
                var data = decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                    new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage)
                    .AsTask().GetAwaiter().GetResult().DetachPixelData();
                using var output = new InMemoryRandomAccessStream();
                var encoder = BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output).AsTask().GetAwaiter().GetResult();
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                    decoder.PixelWidth, decoder.PixelHeight, 96, 96, data);
                encoder.FlushAsync().AsTask().GetAwaiter().GetResult();
                // The checked cast throws if the output is larger than the uint range, and the
                // catch turns that into false.
                uint size = checked((uint)output.Size);
                // Fewer than 8 bytes cannot even hold the PNG signature.
                if (size < 8) return false;
                output.Seek(0);
                var png = new byte[size];
                // The encoded bytes are read back from the start of the output stream into an
                // exactly sized array.
                using var reader = new DataReader(output.GetInputStreamAt(0));
                reader.LoadAsync(size).AsTask().GetAwaiter().GetResult();
                reader.ReadBytes(png);
                reader.DetachStream();
                pngBytes = png;
                return true;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // Files (CF_HDROP)
        // ------------------------------------------------------------------

        public static bool TryReadDropFiles(out List<string> paths)
            => TryReadDropFiles(out paths, out _);

        internal static bool TryReadDropFiles(out List<string> paths, out uint sequence)
        {
            paths = new List<string>();
            sequence = 0;
            if (!IsClipboardFormatAvailable(CfHDrop)) return false;
            if (!TryOpenClipboardWithRetry()) return false;
            try
            {
                var hDrop = GetClipboardData(CfHDrop);
                if (hDrop == IntPtr.Zero) return false;

                // A count of zero, or more than 4096 files, fails the whole read.
                var count = DragQueryFileW(hDrop, 0xFFFFFFFF, null, 0);
                if (count == 0 || count > 4096) return false;

                var result = new List<string>((int)count);
                for (uint i = 0; i < count; i++)
                {
                    var len = DragQueryFileW(hDrop, i, null, 0);
                    // Length is in characters, not counting the terminator. Entries that report
                    // zero or more than 32767 characters are skipped rather than failing the read.
                    if (len == 0 || len > 32767) continue;
                    // Two extra characters of capacity leave room for the terminator that
                    // DragQueryFileW writes.
                    var sb = new System.Text.StringBuilder((int)len + 2);
                    if (DragQueryFileW(hDrop, i, sb, (uint)sb.Capacity) == 0) continue;
                    var p = sb.ToString();
                    // Only paths that exist right now are kept, so a list naming only deleted
                    // files returns false.
                    if (System.IO.File.Exists(p) || System.IO.Directory.Exists(p))
                        result.Add(p);
                }
                if (result.Count == 0) return false;
                paths = result;
                // Read while the clipboard is still open, so the number identifies the exact
                // contents these paths came from.
                sequence = GetClipboardSequenceNumber();
                return true;
            }
            catch { return false; }
            finally { CloseClipboard(); }
        }

        /// <summary>
        /// Replaces the clipboard with the one-byte marker and returns the post-write sequence
        /// number, or null on failure. There is no catch here, so an exception from the callback
        /// propagates after the clipboard is closed and the window destroyed.
        /// </summary>
        internal static uint? SetFileOffer(Action<uint> onBeforeClose)
        {
            if (CfOsmiumFileOffer == 0 || !TryOpenClipboardForWrite(out var owner)) return null;
            try
            {
                if (!EmptyClipboard() ||
                    !TryWriteFormatLocked(CfOsmiumFileOffer, new byte[] { 1 }))
                    return null;
                var sequence = GetClipboardSequenceNumber();
                onBeforeClose(sequence);
                return sequence;
            }
            finally
            {
                CloseClipboard();
                DestroyWindow(owner);
            }
        }

        internal static void ClearFileOffer(uint sequence, Action<uint> onBeforeClose)
        {
            // Opens with a private owner window, like SetFileOffer, and destroys that window after
            // closing.
            if (!TryOpenClipboardForWrite(out var owner)) return;
            try
            {
                // Do not clear a newer Text/Image/File offer just because an
                // older Pull failed or completed after the user changed clipboard.
                if (GetClipboardSequenceNumber() != sequence || !EmptyClipboard()) return;
                // The callback receives the sequence number produced by the empty operation
                // itself.
                onBeforeClose(GetClipboardSequenceNumber());
            }
            finally
            {
                CloseClipboard();
                DestroyWindow(owner);
            }
        }

        /// <summary>
        /// Mirrors the DROPFILES header: five 4-byte fields in sequence, 20 bytes in total. That
        /// size becomes both the list offset and the header length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DropFilesStruct
        {
            public uint PFiles;
            public int PtX;
            public int PtY;
            public int FNc;
            public int FWide;
        }

        /// <summary>
        /// Publish files to the Windows clipboard as CF_HDROP + CFSTR_PREFERREDDROPEFFECT.
        /// Accepts relative or absolute paths; each is resolved to its full path. Directories are
        /// fine too — Explorer materialises them as folders on Paste.
        /// </summary>
        public static bool TrySetDropFiles(IReadOnlyList<string> paths, Action<uint>? onBeforeClose = null,
            uint? expectedSequence = null)
        {
            if (paths == null || paths.Count == 0) return false;

            var resolved = new List<string>(paths.Count);
            foreach (var p in paths)
            {
                // Blank and nonexistent entries are skipped. If none remain, the clipboard is left
                // untouched.
                if (string.IsNullOrWhiteSpace(p)) continue;
                if (System.IO.File.Exists(p) || System.IO.Directory.Exists(p))
                    resolved.Add(System.IO.Path.GetFullPath(p));
            }
            if (resolved.Count == 0) return false;

            // CF_HDROP format:
            //   DROPFILES struct { DWORD pFiles; POINT pt; BOOL fNC; BOOL fWide; }
            //   followed by sequence of null-terminated UTF-16 file paths,
            //   terminated by an extra null (double-null at the end).
            var sb = new StringBuilder();
            // Example: "C:\a" and "C:\b" become "C:\a\0C:\b\0\0", which is 11 characters or 22
            // bytes. With the 20-byte header, the block is 42 bytes.
            foreach (var path in resolved)
            {
                sb.Append(path);
                sb.Append('\0');
            }
            sb.Append('\0');   // terminator

            var listBytes = Encoding.Unicode.GetBytes(sb.ToString());
            var headerSize = Marshal.SizeOf<DropFilesStruct>();
            var total = headerSize + listBytes.Length;

            // The list is built before the clipboard is opened, which keeps the time it is held
            // short.
            if (!TryOpenClipboardForWrite(out var owner)) return false;
            try
            {
                // When expectedSequence is given, the files are published only if no other
                // clipboard write has happened since the caller read that number.
                if (expectedSequence is not null &&
                    GetClipboardSequenceNumber() != expectedSequence.Value)
                    return false;

                if (!EmptyClipboard()) return false;

                var hMem = GlobalAlloc(GmemMoveable | GmemZeroInit, (nuint)total);
                if (hMem == IntPtr.Zero) return false;

                var ptr = GlobalLock(hMem);
                if (ptr == IntPtr.Zero) { GlobalFree(hMem); return false; }

                try
                {
                    var drop = new DropFilesStruct
                    {
                        PFiles = (uint)headerSize,
                        PtX = 0,
                        PtY = 0,
                        FNc = 0,      // 0 == client coordinates
                        FWide = 1,    // paths are UTF-16
                    };
                    // fDeleteOld is false because the target is freshly zeroed memory with no
                    // prior structure to release.
                    Marshal.StructureToPtr(drop, ptr, fDeleteOld: false);
                    Marshal.Copy(listBytes, 0, IntPtr.Add(ptr, headerSize), listBytes.Length);
                }
                finally { GlobalUnlock(hMem); }

                if (SetClipboardData(CfHDrop, hMem) == IntPtr.Zero)
                {
                    GlobalFree(hMem);
                    return false;
                }

                // Preferred DropEffect is a 4-byte value. Failures in this optional step are
                // swallowed, because the file list is already published.
                if (CfPreferredDropEffect != 0)
                {
                    var effectMem = GlobalAlloc(GmemMoveable | GmemZeroInit, 4);
                    if (effectMem != IntPtr.Zero)
                    {
                        var effectPtr = GlobalLock(effectMem);
                        if (effectPtr != IntPtr.Zero)
                        {
                            try { Marshal.WriteInt32(effectPtr, (int)DropEffectCopy); }
                            finally { GlobalUnlock(effectMem); }

                            if (SetClipboardData(CfPreferredDropEffect, effectMem) == IntPtr.Zero)
                                GlobalFree(effectMem);
                        }
                        else
                        {
                            GlobalFree(effectMem);
                        }
                    }
                }

                onBeforeClose?.Invoke(GetClipboardSequenceNumber());
                return true;
            }
            catch { return false; }
            finally
            {
                CloseClipboard();
                DestroyWindow(owner);
            }
        }

        /// <summary>
        /// Creates a STATIC window with zero size and no visible style to own the clipboard while
        /// writing. On success the caller must destroy it after CloseClipboard; on failure it is
        /// destroyed here.
        /// </summary>
        private static bool TryOpenClipboardForWrite(out IntPtr owner)
        {
            owner = CreateWindowExW(0, "STATIC", null, 0, 0, 0, 0, 0,
                new IntPtr(-3), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (owner == IntPtr.Zero) return false;
            if (TryOpenClipboardWithRetry(owner)) return true;
            DestroyWindow(owner);
            return false;
        }

        /// <summary>
        /// Ten attempts, 15 ms apart. When another process keeps holding the clipboard, this gives
        /// up after about 150 ms of sleeping.
        /// </summary>
        private static bool TryOpenClipboardWithRetry(IntPtr owner = default)
        {
            for (int i = 0; i < 10; i++)
            {
                if (OpenClipboard(owner)) return true;
                System.Threading.Thread.Sleep(15);
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Pull-side helpers
        // ------------------------------------------------------------------

        /// <summary>Deflate-compress a DIB payload for transport.</summary>
        public static byte[] CompressDib(byte[] dibBytes)
        {
            // Produces raw Deflate data with no gzip or zlib header. The initial capacity is a
            // quarter of the input, and never less than 1024 bytes.
            using var ms = new System.IO.MemoryStream(Math.Max(1024, dibBytes.Length / 4));
            // leaveOpen keeps the memory stream usable after the DeflateStream is disposed, and
            // that disposal writes the final block before ToArray runs.
            using (var gz = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            {
                gz.Write(dibBytes, 0, dibBytes.Length);
            }
            return ms.ToArray();
        }

        /// <summary>Decompress a DIB payload — guards against oversized expansion (zip-bomb).</summary>
        public static byte[]? DecompressDib(byte[] compressed, int maxOutputBytes)
        {
            if (compressed == null || compressed.Length == 0) return null;
            try
            {
                using var inMs = new System.IO.MemoryStream(compressed);
                using var gz = new System.IO.Compression.DeflateStream(inMs, System.IO.Compression.CompressionMode.Decompress);
                using var outMs = new System.IO.MemoryStream();
                var buffer = new byte[16 * 1024];
                int total = 0;
                int n;
                // The running total is checked after each read of up to 16 KB, so at most one
                // chunk past the limit is decoded before null is returned. An output of exactly
                // maxOutputBytes is accepted.
                while ((n = gz.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += n;
                    if (total > maxOutputBytes) return null;
                    outMs.Write(buffer, 0, n);
                }
                // Corrupt input throws inside the loop, and the catch turns that into null, the
                // same result as an oversized output.
                return outMs.ToArray();
            }
            catch { return null; }
        }
    }
}
