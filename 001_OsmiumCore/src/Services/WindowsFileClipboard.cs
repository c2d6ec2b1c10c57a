using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Osmium.Core.Network;

namespace Osmium.Core.Services;

/// <summary>
/// Shares copied files between the peers of a session without sending them up front.
///
/// When files are copied on one side, that side sends an offer and the other side puts a
/// placeholder format ("Osmium File Clipboard Offer") on its clipboard. Once the receiving user
/// is working outside the remote session window (on the host, at once), the receiver requests the
/// files; the sender sends them as a file batch tagged with the request ID, and the receiver puts
/// the staged copies on its clipboard as CF_HDROP, but only if the placeholder is still the
/// clipboard content.
///
/// Messages travel as FileClipboard transfers of exactly 9 bytes: kind, offer ID and request ID,
/// the IDs as little-endian uint32. Offer IDs belong to the offering side, request IDs to the
/// requesting side.
/// </summary>
internal sealed class WindowsFileClipboard : IDisposable
{
    private const byte KindOffer = 1;
    private const byte KindRequest = 2;
    private const byte KindWithdraw = 3;
    private const byte KindUnavailable = 4;
    private const int MessageLength = 9;
    private const int PollIntervalMs = 300;
    /// <summary>A request with no incoming batch for this long is given up.</summary>
    private const long RequestIdleTimeoutMs = 60_000;

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    private readonly AuxTransferChannel _channel;
    private readonly Func<long> _outgoingLimit;
    private readonly Action<uint> _clipboardWritten;
    private readonly Func<IntPtr, bool>? _isRemoteSessionWindow;
    private readonly LoggingService? _log;
    private readonly object _sync = new();
    private readonly Timer _pollTimer;
    private int _nextId;
    private bool _disposed;

    /// <summary>Files this side offered: the clipboard sequence they were read at, and their paths.</summary>
    private LocalOffer? _localOffer;
    /// <summary>The peer's offer whose placeholder this side put on its clipboard.</summary>
    private RemoteOffer? _remoteOffer;
    private PendingRequest? _pendingRequest;

    public WindowsFileClipboard(
        AuxTransferChannel channel,
        Func<long> outgoingLimit,
        Action<uint> clipboardWritten,
        Func<IntPtr, bool>? isRemoteSessionWindow,
        LoggingService? log)
    {
        _channel = channel;
        _outgoingLimit = outgoingLimit;
        _clipboardWritten = clipboardWritten;
        _isRemoteSessionWindow = isRemoteSessionWindow;
        _log = log;
        _pollTimer = new Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Offers the files on the local clipboard to the peer. True when the clipboard holds files,
    /// so the caller skips text and image sync for it, even when sending files is not allowed now
    /// (limit 0) or the files are copies received from the peer; neither is offered. A clipboard
    /// without files withdraws an earlier offer and returns false.
    /// </summary>
    public bool PublishSelection()
    {
        if (!WindowsClipboardHelper.TryReadDropFiles(out var paths, out uint sequence))
        {
            WithdrawLocalOffer();
            return false;
        }
        if (paths.All(WindowsClipboardHelper.IsInsideStagingDir) || _outgoingLimit() <= 0)
        {
            WithdrawLocalOffer();
            return true;
        }

        LocalOffer offer;
        lock (_sync)
        {
            if (_disposed)
                return true;
            // The same clipboard content is offered once; a repeated publish keeps that offer.
            if (_localOffer is { } current && current.Sequence == sequence)
                return true;
            offer = new LocalOffer(NextId(), sequence, paths);
            _localOffer = offer;
        }
        Send(KindOffer, offer.OfferId, 0);
        return true;
    }

    /// <summary>True while this side waits for the file batch answering requestId.</summary>
    public bool IsExpectedRequest(uint requestId)
    {
        lock (_sync)
            return requestId != 0 && _pendingRequest?.RequestId == requestId;
    }

    public void HandleMessage(byte[] message)
    {
        if (message is null || message.Length != MessageLength)
            return;
        byte kind = message[0];
        uint offerId = BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(1, 4));
        uint requestId = BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(5, 4));
        switch (kind)
        {
            case KindOffer: OnRemoteOffer(offerId); break;
            case KindRequest: OnRequest(offerId, requestId); break;
            case KindWithdraw: DropRemoteOffer(offerId, 0); break;
            case KindUnavailable: DropRemoteOffer(offerId, requestId); break;
        }
    }

    /// <summary>
    /// Puts the staged copies of a requested batch on the clipboard. False for a batch that
    /// answers no pending request, or when the clipboard changed since the placeholder was set.
    /// </summary>
    public bool ReceiveFiles(IReadOnlyList<string> stagedRoots, uint requestId)
    {
        uint placeholderSequence;
        lock (_sync)
        {
            if (requestId == 0 || _pendingRequest?.RequestId != requestId || _remoteOffer is null)
                return false;
            placeholderSequence = _remoteOffer.Sequence;
            _pendingRequest = null;
            _remoteOffer = null;
        }
        bool set = WindowsClipboardHelper.TrySetDropFiles(stagedRoots, _clipboardWritten, placeholderSequence);
        if (!set)
            _log?.Info("File clipboard: received files were not put on the clipboard, which changed meanwhile");
        return set;
    }

    private void OnRemoteOffer(uint offerId)
    {
        uint? sequence = WindowsClipboardHelper.SetFileOffer(_clipboardWritten);
        if (sequence is null)
            return;
        lock (_sync)
        {
            if (_disposed)
                return;
            // The placeholder replaced whatever this side had offered.
            _localOffer = null;
            _remoteOffer = new RemoteOffer(offerId, sequence.Value);
            _pendingRequest = null;
        }
        _pollTimer.Change(0, PollIntervalMs);
    }

    private void OnRequest(uint offerId, uint requestId)
    {
        LocalOffer? offer;
        lock (_sync)
            offer = _localOffer is { } o && o.OfferId == offerId ? o : null;
        long limit = offer is null ? 0 : _outgoingLimit();
        if (offer is null || limit <= 0)
        {
            Send(KindUnavailable, offerId, requestId);
            return;
        }

        // The batch starts only if the offer is still current once it has been built.
        _channel.StartSendFilesAsync(offer.Paths, limit, requestId, () =>
            {
                lock (_sync)
                    return !_disposed && ReferenceEquals(_localOffer, offer);
            })
            .ContinueWith(t =>
            {
                if (t.Status != TaskStatus.RanToCompletion || !t.Result)
                    Send(KindUnavailable, offerId, requestId);
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Forgets the peer's offer (for Unavailable, only if requestId is the pending request) and
    /// removes its placeholder if that is still the clipboard content.
    /// </summary>
    private void DropRemoteOffer(uint offerId, uint requestId)
    {
        uint sequence;
        lock (_sync)
        {
            if (_remoteOffer is null || _remoteOffer.OfferId != offerId)
                return;
            if (requestId != 0 && _pendingRequest?.RequestId != requestId)
                return;
            sequence = _remoteOffer.Sequence;
            _remoteOffer = null;
            _pendingRequest = null;
        }
        WindowsClipboardHelper.ClearFileOffer(sequence, _clipboardWritten);
    }

    private void WithdrawLocalOffer()
    {
        LocalOffer? offer;
        lock (_sync)
        {
            offer = _localOffer;
            _localOffer = null;
        }
        if (offer is not null)
            Send(KindWithdraw, offer.OfferId, 0);
    }

    /// <summary>
    /// Runs while the peer's offer is pending: drops it once the user copied something else,
    /// requests the files once the foreground window is not the remote session window, and gives
    /// a request up when no batch for it has been seen for a minute.
    /// </summary>
    private void Poll()
    {
        try
        {
            RemoteOffer? offer;
            PendingRequest? request;
            lock (_sync)
            {
                offer = _remoteOffer;
                request = _pendingRequest;
                if (_disposed || offer is null)
                {
                    if (!_disposed)
                        _pollTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }
            }

            long now = Environment.TickCount64;
            if (request is not null)
            {
                if (_channel.HasIncomingFileRequest(request.RequestId))
                {
                    request.LastActiveMs = now;
                }
                else if (now - request.LastActiveMs > RequestIdleTimeoutMs)
                {
                    lock (_sync)
                    {
                        if (ReferenceEquals(_pendingRequest, request))
                        {
                            _pendingRequest = null;
                            _remoteOffer = null;
                        }
                    }
                    _log?.Warn($"File clipboard: request {request.RequestId} got no files, giving up");
                }
                return;
            }

            if (WindowsClipboardHelper.GetSequenceNumber() != offer.Sequence)
            {
                lock (_sync)
                {
                    if (ReferenceEquals(_remoteOffer, offer))
                        _remoteOffer = null;
                }
                return;
            }
            if (_isRemoteSessionWindow?.Invoke(GetForegroundWindow()) == true)
                return;

            PendingRequest newRequest;
            lock (_sync)
            {
                if (!ReferenceEquals(_remoteOffer, offer) || _pendingRequest is not null)
                    return;
                newRequest = new PendingRequest(NextId(), now);
                _pendingRequest = newRequest;
            }
            Send(KindRequest, offer.OfferId, newRequest.RequestId);
        }
        catch (Exception ex)
        {
            _log?.Warn($"File clipboard poll failed: {ex.Message}");
        }
    }

    private void Send(byte kind, uint offerId, uint requestId)
    {
        var message = new byte[MessageLength];
        message[0] = kind;
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(1, 4), offerId);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(5, 4), requestId);
        _channel.SendFileClipboardMessage(message);
    }

    /// <summary>Non-zero IDs, since 0 means "no request" on the wire.</summary>
    private uint NextId()
    {
        uint id;
        do
        {
            id = (uint)Interlocked.Increment(ref _nextId);
        } while (id == 0);
        return id;
    }

    /// <summary>Stops polling and removes a placeholder that is still on the clipboard.</summary>
    public void Dispose()
    {
        RemoteOffer? offer;
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            offer = _remoteOffer;
            _remoteOffer = null;
            _pendingRequest = null;
            _localOffer = null;
        }
        _pollTimer.Dispose();
        if (offer is not null)
        {
            try
            {
                WindowsClipboardHelper.ClearFileOffer(offer.Sequence, _clipboardWritten);
            }
            catch (Exception ex)
            {
                _log?.Warn($"File clipboard: clearing the offer failed: {ex.Message}");
            }
        }
    }

    private sealed record LocalOffer(uint OfferId, uint Sequence, IReadOnlyList<string> Paths);

    private sealed record RemoteOffer(uint OfferId, uint Sequence);

    private sealed class PendingRequest
    {
        public PendingRequest(uint requestId, long lastActiveMs)
        {
            RequestId = requestId;
            LastActiveMs = lastActiveMs;
        }

        public uint RequestId { get; }
        public long LastActiveMs { get; set; }
    }
}
