/*
 * Plays a WAV byte array through the Windows waveOut API, one message at a time, and reports
 * starts and stops through PlaybackStateChanged. TogglePlay stops any current playback and parses
 * the WAV header to find a PCM format and data chunk. It copies the samples and hands them to a
 * background task that opens the device, submits one pinned buffer and polls until the driver
 * marks it done or the token is cancelled. The lock guards the token source, device handle and
 * message id, which the caller, the task and Stop all share. A task clears that state only while
 * its own token source is still current, so an older task finishing late leaves a newer playback
 * alone.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Osmium.App.Helpers;

internal sealed class ChatVoicePlayer : IDisposable
{
    private readonly object _lock = new();
    private CancellationTokenSource? _playCts;
    private nint _hWaveOut = IntPtr.Zero;
    /// <summary>
    /// Id of the message whose playback is active, or null when idle; TogglePlay compares against
    /// it to choose between stopping and restarting.
    /// </summary>
    private Guid? _currentId;

    /// <summary>
    /// Raised with (id, true) on the caller's thread when playback starts, and with (null, false)
    /// when it ends, either from Stop or from the background task's thread.
    /// </summary>
    public event Action<Guid?, bool>? PlaybackStateChanged;

    public Guid? CurrentlyPlayingId
    {
        get
        {
            lock (_lock)
                return _currentId;
        }
    }

    public void TogglePlay(Guid messageId, byte[] wavBytes)
    {
        // A second toggle on the same message only stops it; any other id stops the current
        // playback first and then starts the new one.
        if (CurrentlyPlayingId == messageId)
        {
            Stop();
            return;
        }

        // Stopping comes before parsing, so an unreadable WAV still stops the current playback and
        // then returns without raising a start event.
        Stop();

        if (!TryParseWav(wavBytes, out var format, out var dataOffset, out var dataLen))
            return;

        // The samples are copied into a private array so the caller's array is not pinned or read
        // by the driver; the copy is wiped in the task's finally block.
        var pcmCopy = new byte[dataLen];
        Buffer.BlockCopy(wavBytes, dataOffset, pcmCopy, 0, dataLen);

        // Each playback gets its own token source, and the task compares it to _playCts to tell
        // whether it is still the current playback.
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            _playCts = cts;
            _currentId = messageId;
        }

        PlaybackStateChanged?.Invoke(messageId, true);

        _ = Task.Run(() =>
        {
            nint hOut = IntPtr.Zero;
            var ev = new AutoResetEvent(false);
            GCHandle pinHandle = default;
            nint hdrPtr = IntPtr.Zero;
            var hdrSize = Marshal.SizeOf<ChatVoiceRecorder.WaveHdr>();
            try
            {
                // Event callback mode makes the driver signal ev when the buffer completes. A
                // non-zero result or a null handle ends the task, and finally still reports (null,
                // false) if this playback is current.
                var rc = waveOutOpen(out hOut, WaveMapper, ref format, ev.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CallbackEvent);
                if (rc != 0 || hOut == IntPtr.Zero) return;

                // This check shares Stop's lock. If Stop ran before the handle was published, it
                // saw a zero handle and could not reset the device, so the task closes the device
                // itself here instead.
                lock (_lock)
                {
                    if (cts.IsCancellationRequested)
                    {
                        waveOutClose(hOut);
                        hOut = IntPtr.Zero;
                        return;
                    }
                    _hWaveOut = hOut;
                }

                // The driver keeps both the data address and the header address while playing and
                // writes the header flags, so the array stays pinned and the header sits in
                // unmanaged memory until finally releases them.
                pinHandle = GCHandle.Alloc(pcmCopy, GCHandleType.Pinned);
                hdrPtr = Marshal.AllocHGlobal(hdrSize);
                var hdr = new ChatVoiceRecorder.WaveHdr
                {
                    lpData = pinHandle.AddrOfPinnedObject(),
                    dwBufferLength = (uint)pcmCopy.Length
                };
                Marshal.StructureToPtr(hdr, hdrPtr, false);

                if (waveOutPrepareHeader(hOut, hdrPtr, (uint)hdrSize) != 0) return;
                if (waveOutWrite(hOut, hdrPtr, (uint)hdrSize) != 0) return;

                // The 60 ms timeout bounds how long a cancel can go unseen. The done flag is read
                // back from unmanaged memory because the driver updates it there, not in the
                // managed hdr copy.
                while (!cts.IsCancellationRequested)
                {
                    ev.WaitOne(60);
                    var cur = Marshal.PtrToStructure<ChatVoiceRecorder.WaveHdr>(hdrPtr);
                    if ((cur.dwFlags & WhdrDone) != 0) break;
                }
            }
            catch { }
            finally
            {
                // Reset hands the buffer back from the driver; only then can the header be
                // unprepared, and only after close are the header memory and pin released.
                if (hOut != IntPtr.Zero)
                {
                    try { waveOutReset(hOut); } catch { }
                    if (hdrPtr != IntPtr.Zero)
                    {
                        try { waveOutUnprepareHeader(hOut, hdrPtr, (uint)hdrSize); } catch { }
                    }
                    try { waveOutClose(hOut); } catch { }
                }
                if (hdrPtr != IntPtr.Zero) Marshal.FreeHGlobal(hdrPtr);
                if (pinHandle.IsAllocated) pinHandle.Free();
                CryptographicOperations.ZeroMemory(pcmCopy);
                ev.Dispose();

                var wasCurrent = false;
                lock (_lock)
                {
                    if (_playCts == cts)
                    {
                        _hWaveOut = IntPtr.Zero;
                        _currentId = null;
                        _playCts = null;
                        wasCurrent = true;
                    }
                }
                // The token source is disposed here rather than in Stop, which only cancels it, so
                // the loop can still read it safely after a Stop.
                cts.Dispose();
                if (wasCurrent)
                    PlaybackStateChanged?.Invoke(null, false);
            }
        });
    }

    /// <summary>
    /// Takes and clears all shared state in one lock, so a running task then sees it is no longer
    /// current. Cancel and reset happen outside the lock. Calling Stop while idle, or twice, raises
    /// no event.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? cts;
        nint h;
        bool hadPlay;
        lock (_lock)
        {
            cts = _playCts;
            h = _hWaveOut;
            hadPlay = _currentId is not null;
            _playCts = null;
            _hWaveOut = IntPtr.Zero;
            _currentId = null;
        }

        if (cts is not null)
        {
            try { cts.Cancel(); } catch { }
        }
        // The handle is zero when the task has not yet published it; the task's own cancellation
        // check after opening then closes the device.
        if (h != IntPtr.Zero)
        {
            try { waveOutReset(h); } catch { }
        }

        if (hadPlay)
            PlaybackStateChanged?.Invoke(null, false);
    }

    /// <summary>
    /// Requires four-byte tags at offsets 0 and 8, then walks chunks from offset 12: a four-byte
    /// id, a little-endian 32-bit size, and a body padded to even length. Only tag 1 PCM, one or
    /// two channels, 8000 to 48000 Hz and 8 or 16 bits is accepted, and the format chunk must come
    /// before a non-empty data chunk.
    /// </summary>
    private static bool TryParseWav(byte[] wav, out ChatVoiceRecorder.WaveFormatEx format, out int dataOffset, out int dataLen)
    {
        format = default;
        dataOffset = 0;
        dataLen = 0;
        // 44 bytes is the header size that BuildWavFromPcm16Mono writes: a 12-byte outer header, a
        // 24-byte format chunk and an 8-byte data chunk header.
        if (wav is null || wav.Length < 44) return false;
        if (wav[0] != 0x52 || wav[1] != 0x49 || wav[2] != 0x46 || wav[3] != 0x46) return false;
        if (wav[8] != 0x57 || wav[9] != 0x41 || wav[10] != 0x56 || wav[11] != 0x45) return false;

        var foundFmt = false;
        var pos = 12;
        while (pos + 8 <= wav.Length)
        {
            var id = $"{(char)wav[pos]}{(char)wav[pos + 1]}{(char)wav[pos + 2]}{(char)wav[pos + 3]}";
            var sz = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(pos + 4, 4));
            pos += 8;
            // A negative size, or one running past the array end, ends the walk and fails the
            // parse. This keeps the format reads and the later copy inside the array.
            if (sz < 0 || sz > wav.Length - pos) break;
            if (id == "fmt " && sz >= 16)
            {
                format = new ChatVoiceRecorder.WaveFormatEx
                {
                    wFormatTag = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(pos, 2)),
                    nChannels = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(pos + 2, 2)),
                    nSamplesPerSec = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(pos + 4, 4)),
                    nAvgBytesPerSec = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(pos + 8, 4)),
                    nBlockAlign = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(pos + 12, 2)),
                    wBitsPerSample = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(pos + 14, 2)),
                    cbSize = 0
                };
                foundFmt = format.wFormatTag == 1
                    && format.nChannels is 1 or 2
                    && format.nSamplesPerSec is >= 8000 and <= 48000
                    && format.wBitsPerSample is 8 or 16;
            }
            else if (id == "data" && foundFmt && sz > 0)
            {
                dataOffset = pos;
                dataLen = sz;
                return true;
            }
            // Odd sizes skip one pad byte; for example, a 7-byte chunk whose body starts at 100
            // moves pos to 108.
            pos += sz + (sz & 1);
        }
        return false;
    }

    /// <summary>
    /// WaveMapper lets winmm choose the default device, CallbackEvent makes the driver signal the
    /// event handle, and WhdrDone is the header flag the driver sets when a buffer is finished.
    /// </summary>
    private const uint WaveMapper = 0xFFFFFFFF;
    private const uint CallbackEvent = 0x00050000;
    private const uint WhdrDone = 0x00000001;

    [DllImport("winmm.dll")]
    private static extern uint waveOutOpen(out nint hWaveOut, uint uDeviceId, ref ChatVoiceRecorder.WaveFormatEx lpFormat, nint dwCallback, nint dwInstance, uint fdwOpen);

    [DllImport("winmm.dll")]
    private static extern uint waveOutPrepareHeader(nint hWaveOut, nint lpWaveOutHdr, uint uSize);

    [DllImport("winmm.dll")]
    private static extern uint waveOutUnprepareHeader(nint hWaveOut, nint lpWaveOutHdr, uint uSize);

    [DllImport("winmm.dll")]
    private static extern uint waveOutWrite(nint hWaveOut, nint lpWaveOutHdr, uint uSize);

    [DllImport("winmm.dll")]
    private static extern uint waveOutReset(nint hWaveOut);

    [DllImport("winmm.dll")]
    private static extern uint waveOutClose(nint hWaveOut);

    /// <summary>
    /// Dispose only stops playback; the background task releases the device and its memory itself.
    /// </summary>
    public void Dispose() => Stop();
}
