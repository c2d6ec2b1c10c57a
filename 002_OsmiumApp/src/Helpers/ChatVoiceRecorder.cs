/*
 * Records 16 kHz 16-bit mono audio from the default input device through winmm and turns it into a
 * WAV byte array. Start opens the device, queues a ring of four pinned 3200-byte buffers and
 * starts a capture thread. That thread waits on the driver's event, appends each finished buffer
 * to a memory stream, requeues it, and reports level and elapsed time, stopping after one minute.
 * StopAndBuildWav or Cancel take every handle under the lock, stop the device, join the thread,
 * collect the last partial buffers, free unmanaged memory and wipe the intermediate audio. The
 * lock guards the state shared with the capture thread.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace Osmium.App.Helpers;

internal sealed class ChatVoiceRecorder : IDisposable
{
    private readonly object _lock = new();

    /// <summary>
    /// Raised on the capture thread once per finished buffer, with an RMS level from 0 to 1 and the
    /// elapsed milliseconds capped at MaxDurationMs.
    /// </summary>
    public event Action<double, int>? ProgressUpdated;

    public bool IsRecording
    {
        get
        {
            return _recording;
        }
    }
    /// <summary>
    /// Raised once on the capture thread when elapsed time reaches MaxDurationMs. The thread then
    /// exits, but the session stays open until StopAndBuildWav or Cancel is called.
    /// </summary>
    public event Action? MaxDurationReached;

    private nint _hWaveIn = IntPtr.Zero;
    private AutoResetEvent? _waveEvent;
    private Thread? _captureThread;
    /// <summary>
    /// Volatile because the capture thread reads these flags outside the lock; _stopping also tells
    /// it to stop handing buffers back to the driver.
    /// </summary>
    private volatile bool _recording;
    private volatile bool _stopping;
    private MemoryStream? _pcmStream;
    private long _startTickMs;
    /// <summary>
    /// These three arrays are indexed by buffer slot: the managed buffer, its pin handle, and its
    /// header in unmanaged memory.
    /// </summary>
    private byte[][]? _buffers;
    private GCHandle[]? _bufferHandles;
    private nint[]? _headerPtrs;

    /// <summary>
    /// Pack = 1 gives winmm's 18-byte WAVEFORMATEX layout; the player also uses it to open output.
    /// A cbSize of zero means no extra format bytes follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    /// <summary>
    /// Mirrors winmm's WAVEHDR. The driver writes dwBytesRecorded and dwFlags into the unmanaged
    /// copy, so the code always re-reads it with PtrToStructure.
    /// </summary>
    internal struct WaveHdr
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    private const uint WaveMapper = 0xFFFFFFFF;
    private const uint CallbackEvent = 0x00050000;
    private const uint WhdrDone = 0x00000001;

    private const int BufferCount = 4;
    private const int BufferBytes = 3200; // 100ms @ 16kHz 16-bit mono

    public const int SampleRate = 16000;
    public const short BitsPerSample = 16;
    public const short Channels = 1;
    public const int MaxDurationMs = 60_000;

    /// <summary>
    /// Returns true without reopening if a session is already running. On failure it returns false
    /// with a message and releases everything allocated, because fields are only assigned after
    /// every buffer is queued and the device has started.
    /// </summary>
    public bool Start(out string? errorMessage)
    {
        errorMessage = null;
        lock (_lock)
        {
            if (_recording) return true;
            // Clearing the flag left by the previous stop matters; otherwise the new capture
            // thread would exit at once.
            _stopping = false;

            // For mono 16-bit audio this gives a block align of 1 × 16 / 8 = 2 bytes and an
            // average of 16000 × 2 = 32 000 bytes per second.
            var format = new WaveFormatEx
            {
                wFormatTag = 1,
                nChannels = Channels,
                nSamplesPerSec = SampleRate,
                wBitsPerSample = BitsPerSample,
                nBlockAlign = (short)(Channels * BitsPerSample / 8),
                nAvgBytesPerSec = SampleRate * Channels * BitsPerSample / 8,
                cbSize = 0
            };

            var ev = new AutoResetEvent(false);
            var rc = waveInOpen(out var h, WaveMapper, ref format, ev.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CallbackEvent);
            if (rc != 0 || h == IntPtr.Zero)
            {
                ev.Dispose();
                errorMessage = $"waveInOpen failed ({rc})";
                return false;
            }

            var buffers = new byte[BufferCount][];
            var handles = new GCHandle[BufferCount];
            var ptrs = new nint[BufferCount];
            var hdrSize = Marshal.SizeOf<WaveHdr>();
            bool allPrepared = true;
            for (var i = 0; i < BufferCount; i++)
            {
                buffers[i] = new byte[BufferBytes];
                handles[i] = GCHandle.Alloc(buffers[i], GCHandleType.Pinned);
                ptrs[i] = Marshal.AllocHGlobal(hdrSize);
                var hdr = new WaveHdr
                {
                    lpData = handles[i].AddrOfPinnedObject(),
                    dwBufferLength = BufferBytes
                };
                Marshal.StructureToPtr(hdr, ptrs[i], false);
                // Each header must be prepared before it is queued. On the first failure the loop
                // stops, leaving later header slots zero, which CleanupResources skips.
                if (waveInPrepareHeader(h, ptrs[i], (uint)hdrSize) != 0 ||
                    waveInAddBuffer(h, ptrs[i], (uint)hdrSize) != 0)
                {
                    allPrepared = false;
                    break;
                }
            }

            if (!allPrepared || waveInStart(h) != 0)
            {
                CleanupResources(h, ev, buffers, handles, ptrs);
                errorMessage = "Microphone initialization failed";
                return false;
            }

            _hWaveIn = h;
            _waveEvent = ev;
            _buffers = buffers;
            _bufferHandles = handles;
            _headerPtrs = ptrs;
            _pcmStream = new MemoryStream(64 * 1024);
            _startTickMs = Environment.TickCount64;
            _recording = true;

            _captureThread = new Thread(CaptureLoop)
            {
                IsBackground = true,
                Name = "OsmiumChatVoiceRec"
            };
            _captureThread.Start();
            return true;
        }
    }

    /// <summary>
    /// Runs until _stopping is set, the shared fields are cleared, or the duration limit fires.
    /// </summary>
    private void CaptureLoop()
    {
        var hdrSize = Marshal.SizeOf<WaveHdr>();
        var limitReachedFired = false;

        while (!_stopping)
        {
            var ev = _waveEvent;
            if (ev is null) break;
            // The 80 ms timeout keeps _stopping checked even when no buffer completes. One wake
            // can find several buffers done, so all four slots are scanned.
            ev.WaitOne(80);
            if (_stopping) break;

            nint h;
            byte[][]? buffers;
            nint[]? headers;
            // Takes a snapshot under the lock; StopAndDrainPcm nulls these fields, so a null or
            // zero snapshot ends the loop.
            lock (_lock)
            {
                h = _hWaveIn;
                buffers = _buffers;
                headers = _headerPtrs;
            }
            if (h == IntPtr.Zero || buffers is null || headers is null) break;

            for (var i = 0; i < BufferCount; i++)
            {
                if (headers[i] == IntPtr.Zero) continue;
                var hdr = Marshal.PtrToStructure<WaveHdr>(headers[i]);
                if ((hdr.dwFlags & WhdrDone) == 0) continue;

                var count = (int)Math.Min(hdr.dwBytesRecorded, (uint)buffers[i].Length);
                double level = 0;
                int elapsedMs = 0;
                if (count > 0)
                {
                    level = ComputeRmsLevel(buffers[i], count);
                    lock (_lock)
                    {
                        // The cap is 60 × 16000 × 2 = 1 920 000 bytes, which is 60 s of audio.
                        // Bytes past it are dropped while the elapsed time keeps advancing.
                        if (_pcmStream is not null && _pcmStream.Length + count <= 60 * SampleRate * 2)
                            _pcmStream.Write(buffers[i], 0, count);
                        elapsedMs = (int)Math.Max(0, Environment.TickCount64 - _startTickMs);
                    }
                }
                else
                {
                    elapsedMs = (int)Math.Max(0, Environment.TickCount64 - _startTickMs);
                }

                if (!_stopping)
                {
                    // Clearing the done flag and byte count lets the next scan tell when a buffer
                    // completes again. Requeuing is skipped while stopping so nothing goes back to
                    // a device being reset.
                    hdr.dwFlags &= ~WhdrDone;
                    hdr.dwBytesRecorded = 0;
                    Marshal.StructureToPtr(hdr, headers[i], false);
                    waveInAddBuffer(h, headers[i], (uint)hdrSize);
                }

                ProgressUpdated?.Invoke(level, Math.Min(elapsedMs, MaxDurationMs));

                // After firing, the loop returns, so no more buffers are requeued and no more
                // progress is reported.
                if (!limitReachedFired && elapsedMs >= MaxDurationMs)
                {
                    limitReachedFired = true;
                    MaxDurationReached?.Invoke();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Under 1600 bytes (800 samples, 50 ms) returns (null, 0). Duration is the larger of
    /// wall-clock and sample-derived time, clamped to 500 to 60000 ms; 48 000 bytes gives 48000 /
    /// 32000 × 1000 = 1500 ms.
    /// </summary>
    public (byte[]? wav, int durationMs) StopAndBuildWav()
    {
        var pcm = StopAndDrainPcm(keepData: true, out var durationMs);
        if (pcm is null || pcm.Length < 1600)
        {
            if (pcm is not null) CryptographicOperations.ZeroMemory(pcm);
            return (null, 0);
        }

        try
        {
            var wav = BuildWavFromPcm16Mono(pcm, SampleRate);
            var dms = Math.Max(durationMs, (int)Math.Round(pcm.Length / (double)(SampleRate * 2) * 1000));
            return (wav, Math.Clamp(dms, 500, MaxDurationMs));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pcm);
        }
    }

    /// <summary>
    /// Stops and throws the audio away, wiping any bytes collected.
    /// </summary>
    public void Cancel()
    {
        var pcm = StopAndDrainPcm(keepData: false, out _);
        if (pcm is not null)
            CryptographicOperations.ZeroMemory(pcm);
    }

    /// <summary>
    /// Returns null when no session is open, so a second stop does nothing. All shared fields are
    /// taken and nulled in one lock so the capture thread and later calls see none of them.
    /// </summary>
    private byte[]? StopAndDrainPcm(bool keepData, out int durationMs)
    {
        nint h;
        AutoResetEvent? ev;
        Thread? captureThread;
        byte[][]? buffers;
        GCHandle[]? handles;
        nint[]? headerPtrs;
        MemoryStream? pcm;

        lock (_lock)
        {
            if (!_recording && _hWaveIn == IntPtr.Zero)
            {
                durationMs = 0;
                return null;
            }
            _stopping = true;
            _recording = false;
            h = _hWaveIn;
            ev = _waveEvent;
            captureThread = _captureThread;
            buffers = _buffers;
            handles = _bufferHandles;
            headerPtrs = _headerPtrs;
            pcm = _pcmStream;
            durationMs = (int)Math.Max(0, Environment.TickCount64 - _startTickMs);
            _hWaveIn = IntPtr.Zero;
            _waveEvent = null;
            _captureThread = null;
            _buffers = null;
            _bufferHandles = null;
            _headerPtrs = null;
            _pcmStream = null;
        }

        // Setting the event wakes the capture thread from its wait, so it sees _stopping at once
        // instead of after the timeout.
        try { ev?.Set(); } catch { }

        if (h != IntPtr.Zero)
        {
            try
            {
                // Reset returns pending buffers to the application marked done with whatever bytes
                // they hold, and the drain below reads those bytes.
                waveInStop(h);
                waveInReset(h);
            }
            catch { }
        }

        // Join is skipped on the capture thread itself, as when a MaxDurationReached handler stops
        // recording, since a thread cannot wait for itself; the wait is bounded at 1200 ms.
        if (captureThread is not null && captureThread.IsAlive && captureThread != Thread.CurrentThread)
            captureThread.Join(1200);

        // Partial buffers returned by the reset are appended under the same 1 920 000-byte cap.
        if (keepData && pcm is not null && buffers is not null && headerPtrs is not null)
        {
            for (var i = 0; i < headerPtrs.Length; i++)
            {
                if (headerPtrs[i] == IntPtr.Zero) continue;
                var hdr = Marshal.PtrToStructure<WaveHdr>(headerPtrs[i]);
                var count = (int)Math.Min(hdr.dwBytesRecorded, (uint)buffers[i].Length);
                if (count > 0 && pcm.Length + count <= 60 * SampleRate * 2)
                    pcm.Write(buffers[i], 0, count);
            }
        }

        // Cleanup runs after the drain because it wipes the buffers being read.
        CleanupResources(h, ev, buffers, handles, headerPtrs);

        byte[]? bytes = null;
        if (pcm is not null)
        {
            if (keepData && pcm.Length > 0) bytes = pcm.ToArray();
            // The backing array can be larger than the data, so the whole array is wiped, unused
            // capacity included, after ToArray has taken its copy.
            if (pcm.TryGetBuffer(out var span) && span.Array is not null)
                CryptographicOperations.ZeroMemory(span.Array);
            pcm.Dispose();
        }

        return bytes;
    }

    /// <summary>
    /// Unprepares each header while the device is still open, closes the device, then frees the
    /// headers, unpins and wipes the buffers, and disposes the event. It also handles the partly
    /// built sets from a failed Start.
    /// </summary>
    private static void CleanupResources(nint hWaveIn, AutoResetEvent? ev, byte[][]? buffers, GCHandle[]? handles, nint[]? headerPtrs)
    {
        var hdrSize = Marshal.SizeOf<WaveHdr>();
        if (hWaveIn != IntPtr.Zero && headerPtrs is not null)
        {
            for (var i = 0; i < headerPtrs.Length; i++)
            {
                if (headerPtrs[i] == IntPtr.Zero) continue;
                try { waveInUnprepareHeader(hWaveIn, headerPtrs[i], (uint)hdrSize); } catch { }
            }
        }
        if (hWaveIn != IntPtr.Zero)
        {
            try { waveInClose(hWaveIn); } catch { }
        }

        if (headerPtrs is not null)
        {
            for (var i = 0; i < headerPtrs.Length; i++)
            {
                if (headerPtrs[i] != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(headerPtrs[i]);
                    headerPtrs[i] = IntPtr.Zero;
                }
            }
        }

        if (handles is not null)
        {
            for (var i = 0; i < handles.Length; i++)
            {
                if (handles[i].IsAllocated) handles[i].Free();
            }
        }

        if (buffers is not null)
        {
            for (var i = 0; i < buffers.Length; i++)
            {
                if (buffers[i] is not null)
                    CryptographicOperations.ZeroMemory(buffers[i]);
            }
        }

        ev?.Dispose();
    }

    /// <summary>
    /// Normalises each little-endian sample to -1..1, takes the root mean square, scales it by 3.5
    /// and clamps it to 1. For example, every sample at 4096 gives an RMS of 0.125 and a level of
    /// 0.4375.
    /// </summary>
    private static double ComputeRmsLevel(byte[] pcm16, int count)
    {
        var samples = count / 2;
        if (samples <= 0) return 0;
        double sum = 0;
        for (var i = 0; i + 1 < count; i += 2)
        {
            var s = BinaryPrimitives.ReadInt16LittleEndian(pcm16.AsSpan(i, 2)) / 32768.0;
            sum += s * s;
        }
        var rms = Math.Sqrt(sum / samples);
        return Math.Clamp(rms * 3.5, 0, 1);
    }

    /// <summary>
    /// Writes the 44-byte header before the samples. The size field at offset 4 is the total minus
    /// 8; for example, 32 000 PCM bytes give a 32 044-byte array with 32 036 at offset 4.
    /// </summary>
    private static byte[] BuildWavFromPcm16Mono(byte[] pcm, int sampleRate)
    {
        var wav = new byte[44 + pcm.Length];
        // RIFF
        wav[0] = 0x52; wav[1] = 0x49; wav[2] = 0x46; wav[3] = 0x46;
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4, 4), 36 + pcm.Length);
        wav[8] = 0x57; wav[9] = 0x41; wav[10] = 0x56; wav[11] = 0x45;
        // fmt
        wav[12] = 0x66; wav[13] = 0x6D; wav[14] = 0x74; wav[15] = 0x20;
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16, 4), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20, 2), 1);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22, 2), Channels);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24, 4), sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28, 4), sampleRate * Channels * (BitsPerSample / 8));
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32, 2), (short)(Channels * BitsPerSample / 8));
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34, 2), BitsPerSample);
        // data
        wav[36] = 0x64; wav[37] = 0x61; wav[38] = 0x74; wav[39] = 0x61;
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40, 4), pcm.Length);
        Buffer.BlockCopy(pcm, 0, wav, 44, pcm.Length);
        return wav;
    }

    /// <summary>
    /// Disposing cancels, so any audio not yet taken through StopAndBuildWav is discarded.
    /// </summary>
    public void Dispose() => Cancel();

    [DllImport("winmm.dll")]
    private static extern uint waveInOpen(out nint hWaveIn, uint uDeviceId, ref WaveFormatEx lpFormat, nint dwCallback, nint dwInstance, uint fdwOpen);

    [DllImport("winmm.dll")]
    private static extern uint waveInPrepareHeader(nint hWaveIn, nint lpWaveInHdr, uint uSize);

    [DllImport("winmm.dll")]
    private static extern uint waveInUnprepareHeader(nint hWaveIn, nint lpWaveInHdr, uint uSize);

    [DllImport("winmm.dll")]
    private static extern uint waveInAddBuffer(nint hWaveIn, nint lpWaveInHdr, uint uSize);

    [DllImport("winmm.dll")]
    private static extern uint waveInStart(nint hWaveIn);

    [DllImport("winmm.dll")]
    private static extern uint waveInStop(nint hWaveIn);

    [DllImport("winmm.dll")]
    private static extern uint waveInReset(nint hWaveIn);

    [DllImport("winmm.dll")]
    private static extern uint waveInClose(nint hWaveIn);
}
