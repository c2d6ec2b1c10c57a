using System;
using System.Threading;

namespace Osmium.Core.Network;

// The cloud relay has no per-socket back-pressure. This sender bounds the bytes in flight to a
// send window learned from the peer's own throughput acknowledgements.
internal sealed class RelaySendWindow
{
    private const int MinBytes = 64 * 1024;
    private const int DefaultMaxBytes = 1024 * 1024;
    private const long SampleIntervalMs = 250;

    private readonly int _maxBytes;
    private long _sent;
    private long _received;
    private long _sampleBytes;
    private long _sampleMs;
    /// <summary>
    /// Starting window of 256 KiB, used until the second accepted acknowledgement produces a
    /// measured limit.
    /// </summary>
    private int _limit = 256 * 1024;

    public RelaySendWindow(int maxBytes = DefaultMaxBytes)
    {
        // The ceiling is clamped to 256 KiB through 4 MiB, so it is never below the starting
        // window.
        this._maxBytes = Math.Clamp(maxBytes, 256 * 1024, 4 * 1024 * 1024);
    }

    public long InFlight => Math.Max(0, Interlocked.Read(ref this._sent) - Interlocked.Read(ref this._received));

    public int Available => (int)Math.Max(0, Volatile.Read(ref this._limit) - this.InFlight);

    public void Sent(int bytes)
    {
        Interlocked.Add(ref this._sent, bytes);
    }

    public bool Acknowledge(long received, long nowMs)
    {
        // Stale, duplicate or over-reported acknowledgements (more than was sent) are rejected and
        // leave the window unchanged.
        if (received <= this._received || received > Interlocked.Read(ref this._sent))
        {
            return false;
        }

        long elapsed = nowMs - this._sampleMs;
        // The first accepted acknowledgement only sets the sample baseline. Later samples are
        // taken at most every 250 ms.
        if (this._sampleMs == 0 || elapsed >= SampleIntervalMs)
        {
            if (this._sampleMs != 0 && elapsed > 0)
            {
                // The send window is one half second of the throughput measured since the last sample.
                double bytesPerSecond = (received - this._sampleBytes) * 1000.0 / elapsed;
                // Example: 100,000 bytes acknowledged over 250 ms gives 400,000 B/s, so the window
                // becomes 200,000 bytes.
                Volatile.Write(ref this._limit, (int)Math.Clamp(bytesPerSecond / 2, MinBytes, this._maxBytes));
            }

            this._sampleMs = nowMs;
            this._sampleBytes = received;
        }

        Interlocked.Exchange(ref this._received, received);
        return true;
    }
}
