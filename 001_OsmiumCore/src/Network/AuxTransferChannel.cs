/*
 * Moves clipboard text, clipboard images, desktop wallpaper, file-clipboard messages and file
 * batches between two peers over a caller-supplied packet sender, adding its own reliability:
 * start handshakes, per-chunk CRC-32, cumulative plus selective acknowledgements and timed
 * retransmission. Send methods register an outgoing transfer, and one background pump thread
 * resends config, start and chunk packets and flushes delayed receive acks. Received packets enter
 * through HandleIncomingPacket and update per-transfer state under each transfer's Sync lock.
 * Finished incoming data is delivered on the thread pool; file batches travel as a length-prefixed
 * JSON manifest followed by file contents written into a staging folder.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.Core.Network
{
    /// <summary>
    /// Values are written as the type byte of a TransferStart packet and read back with a plain
    /// cast, so both peers must use the same numbering.
    /// </summary>
    public enum AuxTransferType : byte
    {
        ClipboardText    = 1,
        ClipboardImage   = 2,
        FileBatch        = 3,
        FileClipboard    = 4,
        DesktopWallpaper = 5,
    }

    /// <summary>
    /// Sent as one byte in StartAck and Cancel packets; None (zero) means accepted. Cancelled
    /// versus any other reason decides whether progress reports show Cancelled or Failed.
    /// </summary>
    public enum AuxTransferRejectReason : byte
    {
        None           = 0,
        Disabled       = 1,
        TooLarge       = 2,
        DirectionNotAllowed = 3,
        IoError        = 4,
        Cancelled      = 5,
    }

    public sealed class AuxTransferChannel : IDisposable
    {
        /// <summary>
        /// Packet kind bytes, carried in the first byte of every packet and switched on in
        /// HandleIncomingPacket.
        /// </summary>
        private const byte KindFeatureConfig    = 1;
        private const byte KindFeatureConfigAck = 2;
        private const byte KindTransferStart    = 10;
        private const byte KindTransferStartAck = 11;
        private const byte KindTransferChunk    = 12;
        private const byte KindTransferAck      = 13;
        private const byte KindTransferCancel   = 14;

        /// <summary>
        /// Both peers derive a chunk count as ceil(totalBytes / 1160), and a start packet whose
        /// count disagrees is refused, so both sides must use the same value. Example: 2500 bytes
        /// gives 3 chunks of 1160, 1160 and 180 bytes.
        /// </summary>
        private const int ChunkPayloadSize    = 1160;
        /// <summary>
        /// Neither side handles chunks at or beyond BaseSeq + 256: the sender stops reading new
        /// chunks there and the receiver drops them.
        /// </summary>
        private const int WindowSize          = 256;
        /// <summary>
        /// Width of the selective acknowledgement mask: bit i reports chunk BaseSeq + 1 + i, so one
        /// 64-bit mask describes the 64 chunks after the cumulative base.
        /// </summary>
        private const int SackRange           = 64;
        /// <summary>
        /// Caps the serialized manifest both when a batch is built and when a receiver reads the
        /// length prefix.
        /// </summary>
        private const int MaxManifestBytes    = 4 * 1024 * 1024;
        private const int MaxDecompressedImageBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Default retransmit intervals; the constructor replaces them with 600 ms for a reliable
        /// transport. The start and idle timeouts apply unchanged in both cases.
        /// </summary>
        private const int StartRetransmitMs   = 180;
        private const int StartTimeoutMs      = 8000;
        private const int ChunkRetransmitMs   = 130;
        /// <summary>
        /// An accepted transfer in either direction fails once no packet for it has arrived for
        /// this long.
        /// </summary>
        private const int IdleTimeoutMs       = 18000;

        /// <summary>Response to one TransferStart. A transfer is accepted only after the peer's policy check.</summary>
        public Func<AuxTransferType, long, AuxTransferRejectReason>? ValidateIncomingTransfer { get; set; }

        /// <summary>
        /// Raised only for a config whose sequence number is newer than the last one seen; handler
        /// exceptions are swallowed.
        /// </summary>
        public event Action<AuxFeatureConfig>? RemoteFeatureConfigReceived;
        /// <summary>
        /// Raised on every config acknowledgement, including ones for superseded sequence numbers,
        /// with the peer's file transfer permission.
        /// </summary>
        public event Action<bool>? HostFileTransferPolicyReceived;
        public event Action<string>? ClipboardTextReceived;
        public event Action<byte[]>? ClipboardImageReceived;
        public event Action<byte[]>? DesktopWallpaperReceived;
        /// <summary>
        /// Arguments are the staged root paths, the sender's item count and the byte count of the
        /// whole batch stream.
        /// </summary>
        public event Action<IReadOnlyList<string>, int, long>? FilesReceived;
        /// <summary>Whether this node allows file transfer; reported back in the feature config acknowledgement.</summary>
        public Func<bool>? GetHostAllowsFileTransfer { get; set; }
        /// <summary>
        /// Raised for FileBatch transfers on start, progress, completion and failure, and for other
        /// types mainly when a send is rejected as too large; handler exceptions are swallowed.
        /// </summary>
        public event Action<AuxTransferProgress>? TransferProgressChanged;

        private readonly bool _isController;
        /// <summary>
        /// ClientIn on the controller and HostIn otherwise, used as the staging subfolder for
        /// incoming file batches.
        /// </summary>
        private readonly string _stagingSubDir;
        /// <summary>
        /// Sends one packet given buffer and length; its result and exceptions are ignored by
        /// SafeSendRaw, so delivery relies on the retransmit timers.
        /// </summary>
        private readonly Func<byte[], int, bool> _sendRaw;
        private readonly LoggingService _log;
        private readonly int _startRetransmitMs;
        private readonly int _chunkRetransmitMs;
        /// <summary>
        /// Upper bound on chunk packets, retransmits plus new ones, sent per transfer in one pump
        /// tick.
        /// </summary>
        private readonly int _maxBurst;

        private readonly CancellationTokenSource _disposeCts = new();
        private readonly object _configLock = new();
        private readonly ConcurrentDictionary<uint, OutgoingTransfer> _outgoing = new();
        private readonly ConcurrentDictionary<uint, IncomingTransfer> _incoming = new();
        /// <summary>
        /// Ids of incoming transfers finalized in the last 30 seconds with their chunk count, so
        /// late duplicate start or chunk packets get a completion ack instead of being treated as
        /// new.
        /// </summary>
        private readonly ConcurrentDictionary<uint, (uint TotalChunks, long CompletedAtMs)> _recentlyCompletedIncoming = new();
        /// <summary>
        /// Guards the three lane ids below, each holding the single outgoing transfer allowed in
        /// that lane.
        /// </summary>
        private readonly object _laneLock = new();
        /// <summary>
        /// Set whenever new work appears so the pump does not wait out its 20 ms idle wait.
        /// </summary>
        private readonly AutoResetEvent _pumpWake = new(false);
        private readonly Thread _pumpThread;

        private static readonly uint[] Crc32Table = BuildCrc32Table();
        /// <summary>
        /// Seeded with 1 on the controller and 2 on the other side and advanced by 2, so controller
        /// ids stay odd, peer ids stay even, and the two never collide.
        /// </summary>
        private int _nextTransferSeq;
        private volatile bool _disposed;

        /// <summary>
        /// Latest sequence given to SendFeatureConfig; the pump resends _pendingConfig until
        /// _ackedConfigSeq equals it.
        /// </summary>
        private uint _pendingConfigSeq;
        private uint _ackedConfigSeq;
        private AuxFeatureConfig? _pendingConfig;
        private long _lastConfigSendMs;
        /// <summary>
        /// Highest config sequence accepted from the peer, compared by wraparound-aware
        /// subtraction.
        /// </summary>
        private uint _lastRecvConfigSeq;

        /// <summary>
        /// Lane ids, zero meaning idle. Clipboard text and images share one lane, file batches and
        /// wallpaper each have their own, and FileClipboard messages have none.
        /// </summary>
        private uint _activeClipboardOutId;
        private uint _activeFileOutId;
        private uint _activeWallpaperOutId;

        private WindowsFileClipboard? _fileClipboard;

        /// <summary>
        /// Starts the pump thread at once. With reliableUnderlyingTransport, start and chunk
        /// retransmit intervals rise to 600 ms and the per-tick burst drops from 24 to 20.
        /// </summary>
        public AuxTransferChannel(
            bool isController,
            Func<byte[], int, bool> sendRaw,
            LoggingService? log = null,
            bool reliableUnderlyingTransport = false)
        {
            _isController   = isController;
            _stagingSubDir  = isController ? "ClientIn" : "HostIn";
            _sendRaw        = sendRaw;
            _log            = log!;
            _startRetransmitMs = reliableUnderlyingTransport ? 600 : StartRetransmitMs;
            _chunkRetransmitMs = reliableUnderlyingTransport ? 600 : ChunkRetransmitMs;
            _maxBurst = reliableUnderlyingTransport ? 20 : 24;
            // Interlocked.Add returns the incremented value, so the first ids are 3, 5, 7 on the
            // controller and 4, 6, 8 on the peer.
            _nextTransferSeq = isController ? 1 : 2;

            _pumpThread = new Thread(PumpLoop)
            {
                IsBackground = true,
                Name         = isController ? "OsmiumAuxClientPump" : "OsmiumAuxHostPump"
            };
            _pumpThread.Start();
        }

        /// <summary>
        /// Incoming FileClipboard transfers are rejected as Disabled until this has been called.
        /// </summary>
        public void AttachWindowsFileClipboard(Func<long> outgoingLimit, Action<uint> clipboardWritten, Func<IntPtr, bool>? isRemoteSessionWindow = null)
            => _fileClipboard = new WindowsFileClipboard(this, outgoingLimit, clipboardWritten, isRemoteSessionWindow, _log);

        public bool PublishWindowsFileClipboard() => _fileClipboard?.PublishSelection() == true;

        /// <summary>
        /// True only while a file batch lane id is set and that transfer is still in the outgoing
        /// table.
        /// </summary>
        public bool HasActiveOutgoingFileTransfer
        {
            get
            {
                var id = Volatile.Read(ref _activeFileOutId);
                return id != 0 && _outgoing.ContainsKey(id);
            }
        }

        /// <summary>
        /// Sends the config once right away and records it as pending; the pump resends it every
        /// 250 ms until an ack with the same sequence arrives. A later call supersedes an
        /// unacknowledged earlier one.
        /// </summary>
        public void SendFeatureConfig(AuxFeatureConfig config)
        {
            if (_disposed) return;
            uint seq;
            lock (_configLock)
            {
                _pendingConfigSeq++;
                // Zero is skipped on wraparound, so a sent sequence never equals the initial zero
                // of _ackedConfigSeq or of the peer's _lastRecvConfigSeq.
                if (_pendingConfigSeq == 0)
                    _pendingConfigSeq = 1;
                seq             = _pendingConfigSeq;
                _pendingConfig  = config;
                _lastConfigSendMs = Environment.TickCount64;
            }
            TransmitFeatureConfigPacket(seq, config);
            _pumpWake.Set();
        }

        /// <summary>
        /// The UTF-8 encoded size is measured against maxBytes; oversized text raises a local
        /// Rejected progress event and nothing is sent.
        /// </summary>
        public bool SendClipboardText(string text, long maxBytes)
        {
            if (_disposed || text == null) return false;
            var payload = Encoding.UTF8.GetBytes(text);
            if (payload.Length > maxBytes)
            {
                RaiseProgress(new AuxTransferProgress(
                    true, AuxTransferType.ClipboardText, string.Empty, 1, 0, payload.Length,
                    AuxTransferState.Rejected, AuxTransferRejectReason.TooLarge, null));
                return false;
            }
            return StartOutgoingMemoryTransfer(AuxTransferType.ClipboardText, payload, 1, "Clipboard");
        }

        /// <summary>
        /// Input under 40 bytes is refused. The limit applies to the compressed size, so a large
        /// but compressible image can still be sent.
        /// </summary>
        public bool SendClipboardImageDib(byte[] dibBytes, long maxCompressedBytes)
        {
            if (_disposed || dibBytes == null || dibBytes.Length < 40) return false;
            var compressed = WindowsClipboardHelper.CompressDib(dibBytes);
            if (compressed.Length > maxCompressedBytes)
            {
                RaiseProgress(new AuxTransferProgress(
                    true, AuxTransferType.ClipboardImage, string.Empty, 1, 0, compressed.Length,
                    AuxTransferState.Rejected, AuxTransferRejectReason.TooLarge, null));
                return false;
            }
            return StartOutgoingMemoryTransfer(AuxTransferType.ClipboardImage, compressed, 1, "Image");
        }

        /// <summary>
        /// Empty or oversized wallpaper is refused silently, without a progress event.
        /// </summary>
        public bool SendDesktopWallpaper(byte[] imageBytes, long maxBytes = 524288L)
        {
            if (_disposed || imageBytes == null || imageBytes.Length == 0 || imageBytes.Length > maxBytes) return false;
            return StartOutgoingMemoryTransfer(AuxTransferType.DesktopWallpaper, imageBytes, 1, "wallpaper.jpg");
        }

        internal bool SendFileClipboardMessage(byte[] message)
            => !_disposed && StartOutgoingMemoryTransfer(AuxTransferType.FileClipboard, message, 1, string.Empty);

        /// <summary>
        /// Linear scan of current incoming transfers; finalized ones are already removed from the
        /// table, so a match is still in progress.
        /// </summary>
        internal bool HasIncomingFileRequest(uint requestId)
            => _incoming.Any(item => item.Value.ClipboardRequestId == requestId);

        public Task<bool> StartSendFilesAsync(IReadOnlyList<string> sourcePaths, long maxTotalBytes)
            => StartSendFilesAsync(sourcePaths, maxTotalBytes, 0, null);

        /// <summary>
        /// Builds the manifest on the thread pool and returns whether the transfer was queued, not
        /// whether it finished. canStart is checked after the build, which can take a while for
        /// large trees; if it declines, the built stream is disposed unsent.
        /// </summary>
        internal Task<bool> StartSendFilesAsync(IReadOnlyList<string> sourcePaths, long maxTotalBytes, uint clipboardRequestId, Func<bool>? canStart = null)
        {
            if (_disposed || sourcePaths == null || sourcePaths.Count == 0) return Task.FromResult(false);

            return Task.Run(() =>
            {
                if (_disposed) return false;
                try
                {
                    var build = BuildFileBatch(sourcePaths, maxTotalBytes);
                    if (build.RejectReason != AuxTransferRejectReason.None || build.Stream == null)
                    {
                        RaiseProgress(new AuxTransferProgress(
                            true, AuxTransferType.FileBatch, build.SummaryName, build.ItemCount, 0,
                            build.TotalFileBytes, AuxTransferState.Rejected, build.RejectReason, null));
                        return false;
                    }
                    if (_disposed || canStart?.Invoke() == false)
                    {
                        build.Stream.Dispose();
                        return false;
                    }
                    StartOutgoingStreamTransfer(AuxTransferType.FileBatch, build.Stream,
                        build.Stream.Length, build.ItemCount, build.SummaryName, clipboardRequestId);
                    return true;
                }
                catch (Exception ex)
                {
                    _log?.Warn($"StartSendFilesAsync failed: {ex.Message}");
                    // The requested path count is reported here because the built item count is
                    // not known after an exception.
                    RaiseProgress(new AuxTransferProgress(
                        true, AuxTransferType.FileBatch, string.Empty, sourcePaths.Count, 0, 0,
                        AuxTransferState.Failed, AuxTransferRejectReason.IoError, ex.Message));
                    return false;
                }
            });
        }

        /// <summary>
        /// Cancels file batches in both directions and tells the peer about each; clipboard and
        /// wallpaper transfers keep running.
        /// </summary>
        public void CancelAllFileTransfers()
        {
            foreach (var kvp in _outgoing)
            {
                if (kvp.Value.TransferType == AuxTransferType.FileBatch)
                    CancelOutgoing(kvp.Key, AuxTransferRejectReason.Cancelled, true);
            }
            foreach (var kvp in _incoming)
            {
                if (kvp.Value.TransferType == AuxTransferType.FileBatch)
                    CancelIncoming(kvp.Key, AuxTransferRejectReason.Cancelled, true);
            }
        }

        /// <summary>
        /// Entry point for every received packet: the first byte selects the handler, unknown kinds
        /// are ignored and packets under two bytes are dropped. Each handler checks its own minimum
        /// length.
        /// </summary>
        public void HandleIncomingPacket(ReadOnlySpan<byte> data)
        {
            if (_disposed || data.Length < 2) return;

            switch (data[0])
            {
                case KindFeatureConfig:    HandleFeatureConfigPacket(data);    break;
                case KindFeatureConfigAck: HandleFeatureConfigAckPacket(data); break;
                case KindTransferStart:    HandleTransferStartPacket(data);    break;
                case KindTransferStartAck: HandleTransferStartAckPacket(data); break;
                case KindTransferChunk:    HandleTransferChunkPacket(data);    break;
                case KindTransferAck:      HandleTransferAckPacket(data);      break;
                case KindTransferCancel:   HandleTransferCancelPacket(data);   break;
            }
        }

        private uint AllocateTransferId()
            => (uint)Interlocked.Add(ref _nextTransferSeq, 2);

        /// <summary>
        /// Wraps the array in a read-only MemoryStream so memory and file transfers share the
        /// streaming path.
        /// </summary>
        private bool StartOutgoingMemoryTransfer(AuxTransferType type, byte[] data, int itemCount, string summaryName)
        {
            var ms = new MemoryStream(data, writable: false);
            StartOutgoingStreamTransfer(type, ms, data.Length, itemCount, summaryName);
            return true;
        }

        /// <summary>
        /// Registers an outgoing transfer and sends its first start packet. A new transfer in an
        /// occupied lane cancels the previous one there, notifying the peer, before the new one is
        /// added.
        /// </summary>
        private void StartOutgoingStreamTransfer(
            AuxTransferType type,
            Stream stream,
            long totalBytes,
            int itemCount,
            string? summaryName,
            uint clipboardRequestId = 0)
        {
            var transferId = AllocateTransferId();
            // Ceiling division; an empty payload has zero chunks, and the receiver finalizes it as
            // soon as it accepts the start.
            var totalChunks = totalBytes <= 0
                ? 0u
                : (uint)((totalBytes + ChunkPayloadSize - 1) / ChunkPayloadSize);
            // Capped at 200 UTF-8 bytes so the name fits the start packet's 16-bit length field.
            var safeSummary = TruncateUtf8(summaryName ?? string.Empty, 200);

            uint supersedeId = 0;
            lock (_laneLock)
            {
                if (type == AuxTransferType.FileBatch)
                {
                    supersedeId = _activeFileOutId;
                    _activeFileOutId = transferId;
                }
                else if (type == AuxTransferType.DesktopWallpaper)
                {
                    supersedeId = _activeWallpaperOutId;
                    _activeWallpaperOutId = transferId;
                }
                else if (type != AuxTransferType.FileClipboard)
                {
                    supersedeId = _activeClipboardOutId;
                    _activeClipboardOutId = transferId;
                }
            }
            // The lane already points at the new id, so ClearLaneIdIfMatch inside CancelOutgoing
            // leaves the new transfer's lane entry in place.
            if (supersedeId != 0)
                CancelOutgoing(supersedeId, AuxTransferRejectReason.Cancelled, true);

            var tr = new OutgoingTransfer(transferId, type, stream, totalBytes, totalChunks, itemCount, safeSummary)
            {
                ClipboardRequestId = clipboardRequestId
            };
            // Added before the start packet goes out so a fast StartAck finds the transfer.
            _outgoing[transferId] = tr;

            if (type == AuxTransferType.FileBatch)
            {
                RaiseProgress(new AuxTransferProgress(
                    true, type, safeSummary, itemCount, 0, totalBytes,
                    AuxTransferState.Started, AuxTransferRejectReason.None, null));
            }
            TransmitTransferStartPacket(tr);
            _pumpWake.Set();
        }

        /// <summary>
        /// Drives all timed work: config resends, start retransmits and timeouts, chunk retransmits
        /// and new chunk reads for outgoing transfers, delayed acks and idle timeouts for incoming
        /// ones, and expiry of the recently completed table. After a tick that sent something it
        /// sleeps 2 ms; otherwise it waits up to 20 ms or until _pumpWake is set.
        /// </summary>
        private void PumpLoop()
        {
            while (!_disposed && !_disposeCts.IsCancellationRequested)
            {
                var workDone = false;
                var now = Environment.TickCount64;

                AuxFeatureConfig? cfgToSend = null;
                uint cfgSeq = 0;
                lock (_configLock)
                {
                    // Resends at most once every 250 ms and stops once the pending sequence has
                    // been acknowledged.
                    if (_pendingConfig != null &&
                        _ackedConfigSeq != _pendingConfigSeq &&
                        (now - _lastConfigSendMs) >= 250)
                    {
                        cfgToSend = _pendingConfig;
                        cfgSeq    = _pendingConfigSeq;
                        _lastConfigSendMs = now;
                    }
                }

                if (cfgToSend != null)
                {
                    TransmitFeatureConfigPacket(cfgSeq, cfgToSend);
                    workDone = true;
                }

                foreach (var kvp in _outgoing)
                {
                    var tr = kvp.Value;
                    // IsDone is checked again inside the lock because a handler on another thread
                    // may have finished the transfer in between.
                    if (tr.IsDone) continue;

                    lock (tr.Sync)
                    {
                        if (tr.IsDone) continue;

                        // Until the peer accepts, only the start packet is resent; after 8 s
                        // without acceptance the transfer fails and the peer gets a cancel.
                        if (!tr.StartAccepted)
                        {
                            if ((now - tr.CreatedMs) >= StartTimeoutMs)
                            {
                                FailOutgoingLocked(tr, AuxTransferRejectReason.IoError, "Start ACK timed out");
                                continue;
                            }
                            if ((now - tr.LastStartSendMs) >= _startRetransmitMs)
                            {
                                tr.LastStartSendMs = now;
                                TransmitTransferStartPacket(tr);
                                workDone = true;
                            }
                            continue;
                        }

                        // LastActivityMs is refreshed by start acks and acks, so this fires once
                        // the peer has been silent for 18 s.
                        if ((now - tr.LastActivityMs) >= IdleTimeoutMs)
                        {
                            FailOutgoingLocked(tr, AuxTransferRejectReason.IoError, "Transfer timed out");
                            continue;
                        }

                        var sentThisTick = 0;
                        var maxBurstPerTransferTick = _maxBurst;

                        // New chunks may be read up to BaseSeq + 256 or the end, whichever is
                        // smaller. Example: BaseSeq 100 with 300 total chunks gives 300; with 1000
                        // total chunks it gives 356.
                        var windowEndExclusive =
                            (uint)Math.Min(tr.TotalChunks, (long)tr.BaseSeq + WindowSize);
                        // Retransmits cover BaseSeq and the 64 chunks the SACK mask can describe,
                        // limited to what has been read. Example: BaseSeq 100 and NextReadSeq 400
                        // scan chunks 100 through 164.
                        var retransmitEndExclusive =
                            (uint)Math.Min(tr.NextReadSeq, (long)tr.BaseSeq + SackRange + 1);
                        // Retransmits run before new reads so they use the burst budget first; a
                        // chunk is resent only when unacknowledged and its last send is at least
                        // one retransmit interval old.
                        for (var candidate = tr.BaseSeq;
                             candidate < retransmitEndExclusive && sentThisTick < maxBurstPerTransferTick;
                             candidate++)
                        {
                            if (tr.InFlight.TryGetValue(candidate, out var inFlight)
                                && !inFlight.Acked
                                && (now - inFlight.LastSentMs) >= _chunkRetransmitMs)
                            {
                                inFlight.LastSentMs = now;
                                TransmitTransferChunkPacket(tr.TransferId, candidate, inFlight.Crc32, inFlight.Payload);
                                sentThisTick++;
                                workDone = true;
                            }
                        }

                        // Chunks are read in order and kept in InFlight until acknowledged,
                        // because retransmits are served from InFlight rather than from the
                        // stream.
                        while (tr.NextReadSeq < windowEndExclusive && sentThisTick < maxBurstPerTransferTick)
                        {
                            var seq = tr.NextReadSeq;
                            byte[]? chunk;
                            try { chunk = ReadNextChunkFromStream(tr.SourceStream, ChunkPayloadSize); }
                            catch (Exception ex)
                            {
                                FailOutgoingLocked(tr, AuxTransferRejectReason.IoError, ex.Message);
                                break;
                            }
                            // A stream that ends before TotalChunks have been read fails the
                            // transfer instead of sending a short one.
                            if (chunk == null || chunk.Length == 0)
                            {
                                FailOutgoingLocked(tr, AuxTransferRejectReason.IoError, "Unexpected end of stream");
                                break;
                            }
                            var crc = ComputeCrc32(chunk);
                            tr.InFlight[seq] = new SentChunkEntry(chunk, crc, now);
                            tr.NextReadSeq++;
                            TransmitTransferChunkPacket(tr.TransferId, seq, crc, chunk);
                            sentThisTick++;
                            workDone = true;
                        }
                    }
                }

                foreach (var kvp in _incoming)
                {
                    var inc = kvp.Value;
                    // Decisions are made under the transfer lock, while the ack packet or cancel
                    // is sent after it is released.
                    var shouldSendAck = false;
                    uint ackBase = 0;
                    ulong ackMask = 0;
                    var timeout = false;

                    lock (inc.Sync)
                    {
                        if (inc.IsDone) continue;
                        if ((now - inc.LastActivityMs) >= IdleTimeoutMs)
                        {
                            timeout = true;
                        }
                        else if (inc.AckDirty && (now - inc.LastAckSentMs) >= 25)
                        {
                            // Acks held back by batching in the chunk handler go out here once 25
                            // ms have passed since the last one.
                            shouldSendAck = true;
                            ackBase = inc.BaseSeq;
                            ackMask = BuildSackMaskLocked(inc);
                            inc.AckDirty = false;
                            inc.ChunksSinceLastAck = 0;
                            inc.LastAckSentMs = now;
                        }
                    }
                    if (timeout)
                    {
                        // An incoming transfer silent for 18 s is cancelled, its staging data
                        // deleted and the sender told IoError.
                        CancelIncoming(inc.TransferId, AuxTransferRejectReason.IoError, true);
                        continue;
                    }
                    if (shouldSendAck)
                    {
                        TransmitTransferAckPacket(inc.TransferId, ackBase, ackMask, false);
                        workDone = true;
                    }
                }

                // Entries older than 30 s are dropped; after that, stray packets for that id are
                // no longer answered with a completion ack.
                foreach (var kvp in _recentlyCompletedIncoming)
                {
                    if ((now - kvp.Value.CompletedAtMs) > 30_000)
                        _recentlyCompletedIncoming.TryRemove(kvp.Key, out _);
                }

                if (workDone)
                    Thread.Sleep(2);
                else
                    _pumpWake.WaitOne(20);
            }
        }

        /// <summary>
        /// Layout: kind, seq u32, clipboard flag, files flag, direction, max file MB u16, max
        /// clipboard MB u16, little-endian, 12 bytes. Out-of-range values are clamped rather than
        /// rejected.
        /// </summary>
        private void HandleFeatureConfigPacket(ReadOnlySpan<byte> data)
        {
            if (data.Length < 12) return;
            var seq = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
            var shareClipboard = data[5] != 0;
            var shareFiles = data[6] != 0;
            var dir = (FileTransferDirection)Math.Clamp((int)data[7], 0, 2);
            var maxFilesMb = Math.Clamp((int)BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(8, 2)), 1, 8192);
            var maxClipMb = Math.Clamp((int)BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(10, 2)), 1, 64);

            // Wraparound-aware comparison: with last seen 0xFFFFFFFF and seq 1 the difference is
            // 2, so the config counts as newer; a replayed older seq gives a negative difference
            // and is ignored.
            if ((int)(seq - _lastRecvConfigSeq) > 0)
            {
                _lastRecvConfigSeq = seq;
                var cfg = new AuxFeatureConfig(shareClipboard, shareFiles, dir, maxFilesMb, maxClipMb);
                try { RemoteFeatureConfigReceived?.Invoke(cfg); } catch { }
            }

            // The ack is sent even for stale or repeated configs so the sender can stop resending.
            // A missing GetHostAllowsFileTransfer counts as allowed.
            var effFile = GetHostAllowsFileTransfer?.Invoke() != false;
            TransmitFeatureConfigAckPacket(seq, effFile);
        }

        private void HandleFeatureConfigAckPacket(ReadOnlySpan<byte> data)
        {
            if (data.Length < 6) return;
            var seq     = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
            var effFile = data[5] != 0;
            lock (_configLock)
            {
                // An ack for an older sequence leaves a newer pending config unacknowledged, so
                // the pump keeps resending it.
                if (seq == _pendingConfigSeq)
                    _ackedConfigSeq = seq;
            }
            try { HostFileTransferPolicyReceived?.Invoke(effFile); } catch { }
        }

        /// <summary>
        /// Repeated starts are answered with acceptance again, and starts for recently completed
        /// transfers also get a completion ack so the sender can finish. New transfers need
        /// non-negative sizes, a chunk count matching the byte count and policy approval before
        /// staging state is created.
        /// </summary>
        private void HandleTransferStartPacket(ReadOnlySpan<byte> data)
        {
            if (data.Length < 24) return;
            var transferId  = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
            var type        = (AuxTransferType)data[5];
            var totalBytes  = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(6, 8));
            var totalChunks = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(14, 4));
            var itemCount   = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(18, 4));
            var nameLen     = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(22, 2));
            // nameLen comes from the packet, so it is checked against the real length before
            // slicing.
            if (24 + nameLen > data.Length) return;

            var summaryName = nameLen > 0
                ? Encoding.UTF8.GetString(data.Slice(24, nameLen))
                : string.Empty;
            var extensionOffset = 24 + nameLen;
            // A trailing 4-byte clipboard request id is read only for FileBatch starts that carry
            // one; otherwise it is zero.
            var clipboardRequestId = (type == AuxTransferType.FileBatch && data.Length >= extensionOffset + 4)
                ? BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(extensionOffset))
                : 0;

            if (_recentlyCompletedIncoming.TryGetValue(transferId, out var completed))
            {
                TransmitTransferStartAckPacket(transferId, true, AuxTransferRejectReason.None);
                TransmitTransferAckPacket(transferId, completed.TotalChunks, 0, true);
                return;
            }
            if (_incoming.ContainsKey(transferId))
            {
                TransmitTransferStartAckPacket(transferId, true, AuxTransferRejectReason.None);
                return;
            }
            if (totalBytes < 0 || itemCount < 0)
            {
                TransmitTransferStartAckPacket(transferId, false, AuxTransferRejectReason.IoError);
                return;
            }

            var expectedChunks = totalBytes == 0
                ? 0u
                : (uint)((totalBytes + ChunkPayloadSize - 1) / ChunkPayloadSize);
            // The chunk size is implied, so a count differing from ceil(totalBytes / 1160) means
            // the peers disagree and the start is refused.
            if (totalChunks != expectedChunks)
            {
                TransmitTransferStartAckPacket(transferId, false, AuxTransferRejectReason.IoError);
                return;
            }

            // FileClipboard messages bypass ValidateIncomingTransfer: they need an attached file
            // clipboard and must be exactly 9 bytes. Other types go to the callback, and no
            // callback means accept.
            var reason = type == AuxTransferType.FileClipboard
                ? (_fileClipboard != null && totalBytes == 9
                    ? AuxTransferRejectReason.None
                    : AuxTransferRejectReason.Disabled)
                : ValidateIncomingTransfer?.Invoke(type, totalBytes) ?? AuxTransferRejectReason.None;
            // A batch tied to a clipboard request is accepted only if the file clipboard still
            // expects that request id.
            if (reason == AuxTransferRejectReason.None && clipboardRequestId != 0
                && _fileClipboard?.IsExpectedRequest(clipboardRequestId) != true)
            {
                reason = AuxTransferRejectReason.Cancelled;
            }
            if (reason != AuxTransferRejectReason.None)
            {
                TransmitTransferStartAckPacket(transferId, false, reason);
                if (type == AuxTransferType.FileBatch)
                {
                    RaiseProgress(new AuxTransferProgress(
                        false, type, summaryName, itemCount, 0, totalBytes,
                        AuxTransferState.Rejected, reason, null));
                }
                return;
            }

            IncomingTransfer inc;
            try
            {
                inc = new IncomingTransfer(
                    transferId, type, totalBytes, totalChunks, itemCount, summaryName, _stagingSubDir)
                { ClipboardRequestId = clipboardRequestId };
            }
            catch (Exception ex)
            {
                _log?.Warn($"Create IncomingTransfer failed: {ex.Message}");
                TransmitTransferStartAckPacket(transferId, false, AuxTransferRejectReason.IoError);
                return;
            }

            // Another thread may have added the same id since the ContainsKey check; the loser
            // discards its staging and re-accepts.
            if (!_incoming.TryAdd(transferId, inc))
            {
                inc.DisposeAndCleanup(deleteStaging: true);
                TransmitTransferStartAckPacket(transferId, true, AuxTransferRejectReason.None);
                return;
            }

            TransmitTransferStartAckPacket(transferId, true, AuxTransferRejectReason.None);
            if (type == AuxTransferType.FileBatch)
            {
                RaiseProgress(new AuxTransferProgress(
                    false, type, summaryName, itemCount, 0, totalBytes,
                    AuxTransferState.Started, AuxTransferRejectReason.None, null));
            }

            // With zero chunks no chunk packet will arrive, so the empty payload is finalized at
            // once.
            if (totalChunks == 0)
                FinalizeIncomingTransfer(inc);
        }

        /// <summary>
        /// A rejection ends the outgoing transfer without sending a cancel back. Rejection progress
        /// is raised for file batches and for TooLarge on clipboard types, never for wallpaper.
        /// </summary>
        private void HandleTransferStartAckPacket(ReadOnlySpan<byte> data)
        {
            if (data.Length < 7) return;
            var transferId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
            var accepted   = data[5] != 0;
            var reason     = (AuxTransferRejectReason)data[6];

            if (!_outgoing.TryGetValue(transferId, out var tr)) return;

            lock (tr.Sync)
            {
                if (tr.IsDone) return;
                tr.LastActivityMs = Environment.TickCount64;
                if (!accepted)
                {
                    tr.IsDone = true;
                    _outgoing.TryRemove(transferId, out _);
                    ClearLaneIdIfMatch(transferId);
                    tr.Dispose();
                    if (tr.TransferType != AuxTransferType.DesktopWallpaper &&
                        (tr.TransferType == AuxTransferType.FileBatch || reason == AuxTransferRejectReason.TooLarge))
                    {
                        RaiseProgress(new AuxTransferProgress(
                            true, tr.TransferType, tr.SummaryName, tr.ItemCount,
                            0, tr.TotalBytes, AuxTransferState.Rejected, reason, null));
                    }
                    return;
                }
                // Waking the pump lets chunk sending start without waiting out the idle wait.
                tr.StartAccepted = true;
            }
            _pumpWake.Set();
        }

        /// <summary>
        /// Layout: kind, transfer id, chunk index, CRC-32 of the payload, payload. Chunks failing
        /// the CRC are dropped silently and recovered by sender retransmit. In-window chunks are
        /// buffered in OutOfOrder, and the contiguous run from BaseSeq is written to the
        /// destination in order.
        /// </summary>
        private void HandleTransferChunkPacket(ReadOnlySpan<byte> data)
        {
            // 13 header bytes plus at least one payload byte.
            if (data.Length < 14) return;
            var transferId  = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
            var chunkIndex  = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, 4));
            var crc         = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(9, 4));
            var payload     = data.Slice(13);

            if (ComputeCrc32(payload) != crc) return;

            if (_recentlyCompletedIncoming.TryGetValue(transferId, out var completed))
            {
                TransmitTransferAckPacket(transferId, completed.TotalChunks, 0, true);
                return;
            }
            if (!_incoming.TryGetValue(transferId, out var inc)) return;

            var completedFlag = false;
            var writeFailed = false;
            string? errorMsg = null;
            var shouldSendAck = false;
            uint ackBase = 0;
            ulong ackMask = 0;
            long progressToReport = -1;

            lock (inc.Sync)
            {
                if (inc.IsDone) return;
                var now = Environment.TickCount64;
                inc.LastActivityMs = now;
                // Indexes past the declared end are ignored, though they still count as activity.
                if (chunkIndex >= inc.TotalChunks) return;

                // A chunk below BaseSeq was already written; only an ack refresh is scheduled,
                // which the pump sends within about 25 ms.
                if (chunkIndex < inc.BaseSeq)
                {
                    inc.AckDirty = true;
                    inc.ChunksSinceLastAck++;
                }
                else if (chunkIndex < inc.BaseSeq + WindowSize)
                {
                    // A chunk ahead of BaseSeq means a gap, which forces an immediate ack so the
                    // sender sees the SACK bits sooner.
                    var hadHole = chunkIndex > inc.BaseSeq;
                    if (!inc.OutOfOrder.ContainsKey(chunkIndex))
                        inc.OutOfOrder[chunkIndex] = payload.ToArray();

                    try
                    {
                        // Drains every consecutive buffered chunk. Example: BaseSeq 5 with 6 and 7
                        // buffered; the arrival of 5 writes 5, 6 and 7 and leaves BaseSeq at 8.
                        while (inc.OutOfOrder.Remove(inc.BaseSeq, out var next))
                        {
                            inc.WriteSequential(next);
                            inc.BaseSeq++;
                            inc.ReceivedBytes += next.Length;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from the file sink's manifest and path checks or from I/O are
                        // handled after the lock by cancelling with IoError.
                        writeFailed    = true;
                        errorMsg       = ex.Message;
                    }

                    if (!writeFailed)
                    {
                        inc.AckDirty = true;
                        inc.ChunksSinceLastAck++;

                        // Acks are batched: one goes out at once after 8 chunks, 25 ms since the
                        // last ack, or a gap; otherwise AckDirty leaves it to the pump.
                        if (inc.BaseSeq >= inc.TotalChunks)
                            completedFlag = true;
                        else if (hadHole ||
                                 inc.ChunksSinceLastAck >= 8 ||
                                 (now - inc.LastAckSentMs) >= 25)
                        {
                            shouldSendAck = true;
                            ackBase = inc.BaseSeq;
                            ackMask = BuildSackMaskLocked(inc);
                            inc.AckDirty = false;
                            inc.ChunksSinceLastAck = 0;
                            inc.LastAckSentMs = now;
                        }

                        // File batch progress is limited to one report per 160 ms.
                        if (inc.TransferType == AuxTransferType.FileBatch &&
                            (now - inc.LastProgressReportMs) >= 160)
                        {
                            inc.LastProgressReportMs = now;
                            progressToReport = inc.ReceivedBytes;
                        }
                    }
                }
            }

            if (writeFailed)
            {
                _log?.Warn($"Incoming transfer {transferId} write error: {errorMsg}");
                CancelIncoming(transferId, AuxTransferRejectReason.IoError, true);
                return;
            }
            // Completion skips the regular ack because FinalizeIncomingTransfer sends completion
            // acks.
            if (completedFlag)
            {
                FinalizeIncomingTransfer(inc);
                return;
            }
            if (shouldSendAck)
                TransmitTransferAckPacket(transferId, ackBase, ackMask, false);

            if (progressToReport >= 0)
            {
                RaiseProgress(new AuxTransferProgress(
                    false, inc.TransferType, inc.SummaryName, inc.ItemCount,
                    progressToReport, inc.TotalBytes, AuxTransferState.Progress,
                    AuxTransferRejectReason.None, null));
            }
        }

        /// <summary>
        /// Layout: kind, transfer id, cumulative base (all chunks below it received), 64-bit SACK
        /// mask, complete flag; 18 bytes. Any ack also counts as start acceptance, covering a lost
        /// StartAck.
        /// </summary>
        private void HandleTransferAckPacket(ReadOnlySpan<byte> data)
        {
            if (data.Length < 18) return;
            var transferId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
            var baseSeq    = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, 4));
            var sackMask   = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(9, 8));
            var complete   = (data[17] & 0x01) != 0;

            if (!_outgoing.TryGetValue(transferId, out var tr)) return;

            var completedFlag = false;
            long progressToReport = -1;

            lock (tr.Sync)
            {
                if (tr.IsDone) return;
                var now = Environment.TickCount64;
                tr.LastActivityMs = now;
                tr.StartAccepted = true;

                // Chunks below the new base leave InFlight and their bytes count as acknowledged.
                if (baseSeq > tr.BaseSeq)
                {
                    for (var s = tr.BaseSeq; s < baseSeq; s++)
                    {
                        if (tr.InFlight.Remove(s, out var acked))
                            tr.AckedBytes += acked.Payload.Length;
                    }
                    tr.BaseSeq = baseSeq;
                }
                // SACKed chunks are only flagged so the retransmit loop skips them; they stay in
                // InFlight until the cumulative base passes them.
                if (sackMask != 0)
                {
                    for (var i = 0; i < SackRange; i++)
                    {
                        if ((sackMask & (1UL << i)) == 0) continue;
                        var seq = baseSeq + 1 + (uint)i;
                        if (tr.InFlight.TryGetValue(seq, out var entry) && !entry.Acked)
                        {
                            entry.Acked = true;
                            tr.AckedBytes += entry.Payload.Length;
                        }
                    }
                }

                // The complete flag or a base at the chunk total ends the transfer and releases
                // its source stream.
                if (complete || tr.BaseSeq >= tr.TotalChunks)
                {
                    tr.IsDone = true;
                    completedFlag = true;
                    _outgoing.TryRemove(transferId, out _);
                    ClearLaneIdIfMatch(transferId);
                    tr.Dispose();
                }
                else if (tr.TransferType == AuxTransferType.FileBatch &&
                         (now - tr.LastProgressReportMs) >= 160)
                {
                    tr.LastProgressReportMs = now;
                    progressToReport = Math.Min(tr.TotalBytes, tr.AckedBytes);
                }
            }

            if (completedFlag)
            {
                if (tr.TransferType == AuxTransferType.FileBatch)
                {
                    RaiseProgress(new AuxTransferProgress(
                        true, tr.TransferType, tr.SummaryName, tr.ItemCount,
                        tr.TotalBytes, tr.TotalBytes, AuxTransferState.Completed,
                        AuxTransferRejectReason.None, null));
                }
                return;
            }
            if (progressToReport >= 0)
            {
                RaiseProgress(new AuxTransferProgress(
                    true, tr.TransferType, tr.SummaryName, tr.ItemCount,
                    progressToReport, tr.TotalBytes, AuxTransferState.Progress,
                    AuxTransferRejectReason.None, null));
            }
            _pumpWake.Set();
        }

        /// <summary>
        /// The peer's cancel is applied to whichever table holds the id, without sending a cancel
        /// back.
        /// </summary>
        private void HandleTransferCancelPacket(ReadOnlySpan<byte> data)
        {
            if (data.Length < 6) return;
            var transferId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
            var reason     = (AuxTransferRejectReason)data[5];

            if (_outgoing.ContainsKey(transferId))
                CancelOutgoing(transferId, reason, false);
            if (_incoming.ContainsKey(transferId))
                CancelIncoming(transferId, reason, false);
        }

        /// <summary>
        /// Marks the transfer done, removes it and requires that exactly TotalBytes arrived before
        /// taking the memory buffer or staged roots. Success is recorded in the recently completed
        /// table and announced with completion acks; failure sends a cancel and deletes staging.
        /// Event delivery runs on the thread pool, off the receive path.
        /// </summary>
        private void FinalizeIncomingTransfer(IncomingTransfer inc)
        {
            byte[]? memBytes = null;
            IReadOnlyList<string>? stagedRoots = null;
            var ok = false;

            lock (inc.Sync)
            {
                if (inc.IsDone) return;
                inc.IsDone = true;
                _incoming.TryRemove(inc.TransferId, out _);
                try
                {
                    if (inc.ReceivedBytes != inc.TotalBytes)
                        throw new InvalidDataException($"Byte count mismatch ({inc.ReceivedBytes} != {inc.TotalBytes})");

                    if (inc.TransferType == AuxTransferType.FileBatch)
                    {
                        stagedRoots = inc.CompleteFileBatch();
                        // A batch counts as failed when none of its manifest roots exist on disk.
                        ok = stagedRoots != null && stagedRoots.Count > 0;
                    }
                    else
                    {
                        memBytes = inc.CompleteMemory();
                        ok = memBytes != null;
                    }
                }
                catch (Exception ex)
                {
                    _log?.Warn($"FinalizeIncomingTransfer({inc.TransferId}) failed: {ex.Message}");
                    inc.DisposeAndCleanup(deleteStaging: true);
                    ok = false;
                }
            }

            if (!ok)
            {
                TransmitTransferCancelPacket(inc.TransferId, AuxTransferRejectReason.IoError);
                if (inc.TransferType == AuxTransferType.FileBatch)
                {
                    RaiseProgress(new AuxTransferProgress(
                        false, inc.TransferType, inc.SummaryName, inc.ItemCount,
                        inc.ReceivedBytes, inc.TotalBytes, AuxTransferState.Failed,
                        AuxTransferRejectReason.IoError, null));
                }
                return;
            }

            _recentlyCompletedIncoming[inc.TransferId] = (inc.TotalChunks, Environment.TickCount64);
            // The completion ack is sent three times at once; later duplicates are answered from
            // _recentlyCompletedIncoming.
            for (var attempt = 0; attempt < 3; attempt++)
                TransmitTransferAckPacket(inc.TransferId, inc.TotalChunks, 0, true);

            Task.Run(() =>
            {
                // Nothing is delivered after disposal.
                if (_disposed) return;
                try
                {
                    if (inc.TransferType == AuxTransferType.ClipboardText && memBytes != null)
                    {
                        var text = Encoding.UTF8.GetString(memBytes);
                        ClipboardTextReceived?.Invoke(text);
                    }
                    else if (inc.TransferType == AuxTransferType.ClipboardImage && memBytes != null)
                    {
                        // Decompression is capped at 64 MiB and the result must again be at least
                        // 40 bytes, the same minimum the send side checks.
                        var dib = WindowsClipboardHelper.DecompressDib(memBytes, MaxDecompressedImageBytes);
                        if (dib != null && dib.Length >= 40)
                            ClipboardImageReceived?.Invoke(dib);
                    }
                    else if (inc.TransferType == AuxTransferType.DesktopWallpaper && memBytes != null)
                        DesktopWallpaperReceived?.Invoke(memBytes);
                    else if (inc.TransferType == AuxTransferType.FileClipboard && memBytes != null)
                        _fileClipboard?.HandleMessage(memBytes);
                    else if (inc.TransferType == AuxTransferType.FileBatch && stagedRoots != null)
                    {
                        // The file clipboard gets the roots first; whether it placed them on the
                        // clipboard is passed in the Completed progress event raised after
                        // FilesReceived.
                        var placedOnClipboard = _fileClipboard?.ReceiveFiles(stagedRoots, inc.ClipboardRequestId) == true;
                        FilesReceived?.Invoke(stagedRoots, inc.ItemCount, inc.TotalBytes);
                        RaiseProgress(new AuxTransferProgress(
                            false, AuxTransferType.FileBatch, inc.SummaryName, inc.ItemCount,
                            inc.TotalBytes, inc.TotalBytes, AuxTransferState.Completed,
                            AuxTransferRejectReason.None, null, placedOnClipboard));
                    }
                }
                catch (Exception ex)
                {
                    _log?.Warn($"Aux transfer delivery callback error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Must be called with tr.Sync held. Unlike a peer rejection, a local failure always sends
        /// a cancel so the peer drops its staging.
        /// </summary>
        private void FailOutgoingLocked(OutgoingTransfer tr, AuxTransferRejectReason reason, string? message)
        {
            if (tr.IsDone) return;
            tr.IsDone = true;
            _outgoing.TryRemove(tr.TransferId, out _);
            ClearLaneIdIfMatch(tr.TransferId);
            tr.Dispose();
            TransmitTransferCancelPacket(tr.TransferId, reason);
            if (tr.TransferType == AuxTransferType.FileBatch)
            {
                RaiseProgress(new AuxTransferProgress(
                    true, tr.TransferType, tr.SummaryName, tr.ItemCount,
                    tr.AckedBytes, tr.TotalBytes, AuxTransferState.Failed, reason, message));
            }
        }

        /// <summary>
        /// Removal from _outgoing decides which caller does the work, and wasDone stops a second
        /// cancel or progress event for a transfer another path already finished.
        /// </summary>
        private void CancelOutgoing(uint transferId, AuxTransferRejectReason reason, bool notifyPeer)
        {
            if (!_outgoing.TryRemove(transferId, out var tr)) return;
            bool wasDone;
            lock (tr.Sync)
            {
                wasDone = tr.IsDone;
                tr.IsDone = true;
                tr.Dispose();
            }
            ClearLaneIdIfMatch(transferId);
            if (notifyPeer && !wasDone)
                TransmitTransferCancelPacket(transferId, reason);
            if (!wasDone && tr.TransferType == AuxTransferType.FileBatch)
            {
                RaiseProgress(new AuxTransferProgress(
                    true, tr.TransferType, tr.SummaryName, tr.ItemCount,
                    tr.AckedBytes, tr.TotalBytes,
                    reason == AuxTransferRejectReason.Cancelled ? AuxTransferState.Cancelled : AuxTransferState.Failed,
                    reason, null));
            }
        }

        /// <summary>
        /// Same pattern as CancelOutgoing; staging files of an incoming batch are deleted.
        /// </summary>
        private void CancelIncoming(uint transferId, AuxTransferRejectReason reason, bool notifyPeer)
        {
            if (!_incoming.TryRemove(transferId, out var inc)) return;
            bool wasDone;
            lock (inc.Sync)
            {
                wasDone = inc.IsDone;
                inc.IsDone = true;
                inc.DisposeAndCleanup(deleteStaging: true);
            }
            if (notifyPeer && !wasDone)
                TransmitTransferCancelPacket(transferId, reason);
            if (!wasDone && inc.TransferType == AuxTransferType.FileBatch)
            {
                RaiseProgress(new AuxTransferProgress(
                    false, inc.TransferType, inc.SummaryName, inc.ItemCount,
                    inc.ReceivedBytes, inc.TotalBytes,
                    reason == AuxTransferRejectReason.Cancelled ? AuxTransferState.Cancelled : AuxTransferState.Failed,
                    reason, null));
            }
        }

        /// <summary>
        /// Clears only lanes still pointing at this id, so a superseded transfer cannot reset its
        /// successor's lane.
        /// </summary>
        private void ClearLaneIdIfMatch(uint transferId)
        {
            lock (_laneLock)
            {
                if (_activeClipboardOutId == transferId) _activeClipboardOutId = 0;
                if (_activeFileOutId == transferId) _activeFileOutId = 0;
                if (_activeWallpaperOutId == transferId) _activeWallpaperOutId = 0;
            }
        }

        private void RaiseProgress(AuxTransferProgress progress)
        {
            try { TransferProgressChanged?.Invoke(progress); } catch { /* host UI errors don't kill transfer */ }
        }

        /// <summary>
        /// Caller holds inc.Sync. Example: BaseSeq 10 with chunks 11 and 14 buffered sets bits 0
        /// and 3, giving mask 0x9.
        /// </summary>
        private static ulong BuildSackMaskLocked(IncomingTransfer inc)
        {
            ulong mask = 0UL;
            for (var i = 0; i < SackRange; i++)
            {
                var seq = inc.BaseSeq + 1 + (uint)i;
                if (inc.OutOfOrder.ContainsKey(seq))
                    mask |= 1UL << i;
            }
            return mask;
        }

        private void TransmitFeatureConfigPacket(uint seq, AuxFeatureConfig cfg)
        {
            // 12 bytes, the minimum HandleFeatureConfigPacket accepts.
            var b = new byte[1 + 4 + 1 + 1 + 1 + 2 + 2];
            b[0] = KindFeatureConfig;
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(1, 4), seq);
            b[5] = (byte)(cfg.SharedClipboardEnabled ? 1 : 0);
            b[6] = (byte)(cfg.FileTransferEnabled ? 1 : 0);
            b[7] = (byte)cfg.FileTransferDirection;
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(8, 2), (ushort)Math.Clamp(cfg.MaxFileTransferMb, 1, 8192));
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(10, 2), (ushort)Math.Clamp(cfg.MaxClipboardMb, 1, 64));
            SafeSendRaw(b, b.Length);
        }

        private void TransmitFeatureConfigAckPacket(uint seq, bool hostAllowsFileTransfer)
        {
            var b = new byte[6];
            b[0] = KindFeatureConfigAck;
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(1, 4), seq);
            b[5] = (byte)(hostAllowsFileTransfer ? 1 : 0);
            SafeSendRaw(b, b.Length);
        }

        private void TransmitTransferStartPacket(OutgoingTransfer tr)
        {
            var nameBytes = Encoding.UTF8.GetBytes(tr.SummaryName);
            // 24 header bytes precede the name; a nonzero clipboard request id is appended after
            // the name.
            var baseLength = 1 + 4 + 1 + 8 + 4 + 4 + 2 + nameBytes.Length;
            var packet = new byte[baseLength + (tr.ClipboardRequestId == 0 ? 0 : 4)];
            packet[0] = KindTransferStart;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1, 4), tr.TransferId);
            packet[5] = (byte)tr.TransferType;
            BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(6, 8), tr.TotalBytes);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(14, 4), tr.TotalChunks);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(18, 4), tr.ItemCount);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(22, 2), (ushort)nameBytes.Length);
            if (nameBytes.Length > 0)
                Buffer.BlockCopy(nameBytes, 0, packet, 24, nameBytes.Length);
            if (tr.ClipboardRequestId != 0)
                BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(baseLength), tr.ClipboardRequestId);
            SafeSendRaw(packet, packet.Length);
        }

        private void TransmitTransferStartAckPacket(uint transferId, bool accepted, AuxTransferRejectReason reason)
        {
            var packet = new byte[7];
            packet[0] = KindTransferStartAck;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1, 4), transferId);
            packet[5] = (byte)(accepted ? 1 : 0);
            packet[6] = (byte)reason;
            SafeSendRaw(packet, packet.Length);
        }

        private void TransmitTransferChunkPacket(uint transferId, uint chunkIndex, uint crc32, byte[] payload)
        {
            var packet = new byte[13 + payload.Length];
            packet[0] = KindTransferChunk;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1, 4), transferId);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(5, 4), chunkIndex);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(9, 4), crc32);
            Buffer.BlockCopy(payload, 0, packet, 13, payload.Length);
            SafeSendRaw(packet, packet.Length);
        }

        /// <summary>
        /// 18 bytes; the complete flag is the only bit used in the last byte.
        /// </summary>
        private void TransmitTransferAckPacket(uint transferId, uint baseSeq, ulong sackMask, bool complete)
        {
            var packet = new byte[1 + 4 + 4 + 8 + 1];
            packet[0] = KindTransferAck;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1, 4), transferId);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(5, 4), baseSeq);
            BinaryPrimitives.WriteUInt64LittleEndian(packet.AsSpan(9, 8), sackMask);
            packet[17] = (byte)(complete ? 1 : 0);
            SafeSendRaw(packet, packet.Length);
        }

        private void TransmitTransferCancelPacket(uint transferId, AuxTransferRejectReason reason)
        {
            var packet = new byte[6];
            packet[0] = KindTransferCancel;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1, 4), transferId);
            packet[5] = (byte)reason;
            SafeSendRaw(packet, packet.Length);
        }

        /// <summary>
        /// Every transmit goes through here: nothing is sent after disposal, and the send result
        /// and exceptions are ignored.
        /// </summary>
        private void SafeSendRaw(byte[] data, int length)
        {
            if (_disposed) return;
            try { _sendRaw(data, length); } catch { }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so reading repeats until the chunk is
        /// full or the stream ends. Returns null at end of stream and a shortened array for a final
        /// partial chunk.
        /// </summary>
        private static byte[]? ReadNextChunkFromStream(Stream stream, int maxLen)
        {
            var buf = new byte[maxLen];
            var total = 0;
            while (total < maxLen)
            {
                var n = stream.Read(buf, total, maxLen - total);
                if (n <= 0) break;
                total += n;
            }
            if (total == 0) return null;
            if (total == maxLen) return buf;
            Array.Resize(ref buf, total);
            return buf;
        }

        /// <summary>
        /// Cuts on whole code points so no UTF-8 sequence is split. Example: "héllo" with maxBytes
        /// 2 gives "h", since é needs two bytes and 1 + 2 exceeds 2.
        /// </summary>
        private static string TruncateUtf8(string text, int maxBytes)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;
            var sb = new StringBuilder();
            var total = 0;
            foreach (var rune in text.EnumerateRunes())
            {
                var len = rune.Utf8SequenceLength;
                if (total + len > maxBytes) break;
                sb.Append(rune.ToString());
                total += len;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lookup table for the standard reflected CRC-32 polynomial, built once per process.
        /// </summary>
        private static uint[] BuildCrc32Table()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var c = i;
                for (var j = 0; j < 8; j++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// <summary>
        /// Table-driven CRC-32 with the usual all-ones start value and final inversion; sender and
        /// receiver both compute it over the chunk payload only.
        /// </summary>
        private static uint ComputeCrc32(ReadOnlySpan<byte> data)
        {
            var crc = 0xFFFFFFFFu;
            for (var i = 0; i < data.Length; i++)
                crc = Crc32Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }

        /// <summary>
        /// Stops the pump, waiting up to 500 ms unless called from the pump itself, then marks
        /// every transfer done, closes streams and deletes incoming staging folders. No cancel
        /// packets go out because _disposed already mutes SafeSendRaw.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _fileClipboard?.Dispose();
            try { _disposeCts.Cancel(); } catch { }
            _pumpWake.Set();
            if (_pumpThread.IsAlive && !ReferenceEquals(Thread.CurrentThread, _pumpThread))
                _pumpThread.Join(500);

            foreach (var kvp in _outgoing)
            {
                lock (kvp.Value.Sync)
                {
                    kvp.Value.IsDone = true;
                    kvp.Value.Dispose();
                }
            }
            _outgoing.Clear();

            foreach (var kvp in _incoming)
            {
                lock (kvp.Value.Sync)
                {
                    kvp.Value.IsDone = true;
                    kvp.Value.DisposeAndCleanup(deleteStaging: true);
                }
            }
            _incoming.Clear();

            _pumpWake.Dispose();
            _disposeCts.Dispose();
        }

        /// <summary>
        /// One sent chunk kept for retransmission; Acked is set from a SACK bit.
        /// </summary>
        private sealed class SentChunkEntry
        {
            public byte[] Payload { get; }
            public uint Crc32 { get; }
            public long LastSentMs { get; set; }
            public bool Acked { get; set; }
            public SentChunkEntry(byte[] payload, uint crc32, long lastSentMs)
            {
                Payload = payload;
                Crc32   = crc32;
                LastSentMs = lastSentMs;
            }
        }

        /// <summary>
        /// State of one send, changed under Sync. BaseSeq is the lowest unacknowledged chunk and
        /// NextReadSeq the next chunk to read from SourceStream; InFlight holds the chunks between
        /// them.
        /// </summary>
        private sealed class OutgoingTransfer : IDisposable
        {
            public uint TransferId { get; }
            public AuxTransferType TransferType { get; }
            public Stream SourceStream { get; }
            public long TotalBytes { get; }
            public uint TotalChunks { get; }
            public int ItemCount { get; }
            public string SummaryName { get; }
            public long CreatedMs { get; }
            public long LastStartSendMs { get; set; }
            public long LastActivityMs { get; set; }
            public long LastProgressReportMs { get; set; }
            public bool StartAccepted { get; set; }
            public bool IsDone { get; set; }
            public uint BaseSeq { get; set; }
            public uint NextReadSeq { get; set; }
            public long AckedBytes { get; set; }
            public object Sync { get; } = new();
            public Dictionary<uint, SentChunkEntry> InFlight { get; } = new();
            public uint ClipboardRequestId { get; init; }

            public OutgoingTransfer(uint transferId, AuxTransferType transferType, Stream sourceStream,
                long totalBytes, uint totalChunks, int itemCount, string summaryName)
            {
                TransferId    = transferId;
                TransferType  = transferType;
                SourceStream  = sourceStream;
                TotalBytes    = totalBytes;
                TotalChunks   = totalChunks;
                ItemCount     = itemCount;
                SummaryName   = summaryName;
                var now       = Environment.TickCount64;
                CreatedMs     = now;
                LastStartSendMs = now;
                LastActivityMs  = now;
                LastProgressReportMs = now;
            }

            /// <summary>
            /// Disposing the source stream also closes any file a batch reader has open.
            /// </summary>
            public void Dispose()
            {
                InFlight.Clear();
                try { SourceStream.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// State of one receive. BaseSeq is the next chunk to write and later chunks wait in
        /// OutOfOrder. Data goes to a file sink in a fresh staging folder for FileBatch and to a
        /// memory buffer for every other type.
        /// </summary>
        private sealed class IncomingTransfer
        {
            private MemoryStream? _memoryDest;
            private FileBatchWriteSink? _fileSink;

            public uint TransferId { get; }
            public AuxTransferType TransferType { get; }
            public long TotalBytes { get; }
            public uint TotalChunks { get; }
            public int ItemCount { get; }
            public string SummaryName { get; }
            public long LastActivityMs { get; set; }
            public long LastAckSentMs { get; set; }
            public long LastProgressReportMs { get; set; }
            public bool AckDirty { get; set; }
            public int ChunksSinceLastAck { get; set; }
            public bool IsDone { get; set; }
            public uint BaseSeq { get; set; }
            public long ReceivedBytes { get; set; }
            public object Sync { get; } = new();
            public Dictionary<uint, byte[]> OutOfOrder { get; } = new();
            public uint ClipboardRequestId { get; init; }

            public IncomingTransfer(
                uint transferId, AuxTransferType transferType, long totalBytes, uint totalChunks,
                int itemCount, string summaryName, string stagingSubDir)
            {
                TransferId    = transferId;
                TransferType  = transferType;
                TotalBytes    = totalBytes;
                TotalChunks   = totalChunks;
                ItemCount     = itemCount;
                SummaryName   = summaryName;
                var now       = Environment.TickCount64;
                LastActivityMs = now;
                LastAckSentMs = now;
                LastProgressReportMs = now;

                if (transferType == AuxTransferType.FileBatch)
                {
                    var root = WindowsClipboardHelper.StagingRootDir;
                    // The name combines UTC time, transfer id and six random hex characters,
                    // giving a new folder per transfer even if an id repeats.
                    var dir  = Path.Combine(root, stagingSubDir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{transferId}_{Guid.NewGuid().ToString("N")[..6]}");
                    _fileSink = new FileBatchWriteSink(dir, totalBytes);
                }
                else
                    _memoryDest = new MemoryStream((int)Math.Min(totalBytes, 1024L * 1024));
            }

            /// <summary>
            /// Called only with chunks in sequence order, so the file sink sees the batch stream
            /// from its start.
            /// </summary>
            public void WriteSequential(byte[] data)
            {
                if (_fileSink != null) _fileSink.Write(data);
                else _memoryDest?.Write(data, 0, data.Length);
            }

            /// <summary>
            /// Copies the buffered bytes out and frees the buffer; returns null for a file batch.
            /// </summary>
            public byte[]? CompleteMemory()
            {
                if (_memoryDest == null) return null;
                var bytes = _memoryDest.ToArray();
                _memoryDest.Dispose();
                _memoryDest = null;
                OutOfOrder.Clear();
                return bytes;
            }

            public IReadOnlyList<string>? CompleteFileBatch()
            {
                if (_fileSink == null) return null;
                var roots = _fileSink.FinalizeAndGetRoots();
                _fileSink.Dispose();
                _fileSink = null;
                OutOfOrder.Clear();
                return roots;
            }

            /// <summary>
            /// Can be called repeatedly, since each resource is nulled after disposal. Staging
            /// deletion errors are ignored.
            /// </summary>
            public void DisposeAndCleanup(bool deleteStaging)
            {
                OutOfOrder.Clear();
                try { _memoryDest?.Dispose(); } catch { }
                _memoryDest = null;
                if (_fileSink != null)
                {
                    var dir = _fileSink.BatchRootDir;
                    try { _fileSink.Dispose(); } catch { }
                    _fileSink = null;
                    if (deleteStaging)
                    {
                        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
                        catch { }
                    }
                }
            }
        }

        // ---- file batch (folders + multi-select) ----

        private sealed record FileBatchBuildResult(
            FileBatchReadStream? Stream,
            int ItemCount,
            long TotalFileBytes,
            string SummaryName,
            AuxTransferRejectReason RejectReason);

        /// <summary>
        /// JSON manifest at the front of a batch: Roots lists top-level names in order, Items every
        /// directory and file with a slash-separated path relative to the batch root.
        /// </summary>
        private sealed class FileBatchManifest
        {
            [JsonPropertyName("roots")]
            public List<string> Roots { get; set; } = new();

            [JsonPropertyName("items")]
            public List<FileBatchItem> Items { get; set; } = new();
        }

        private sealed class FileBatchItem
        {
            [JsonPropertyName("rel")]
            public string RelPath { get; set; } = string.Empty;

            [JsonPropertyName("size")]
            public long Size { get; set; }

            [JsonPropertyName("dir")]
            public bool IsDirectory { get; set; }
        }

        /// <summary>
        /// Walks the sources into a manifest and a file list in matching order. Each source becomes
        /// a uniquely named root; directories are walked depth-first without following reparse
        /// points, skipping entries that cannot be read. The running total is checked after each
        /// file, so an oversized selection stops early with TooLarge.
        /// </summary>
        private static FileBatchBuildResult BuildFileBatch(IReadOnlyList<string> sourcePaths, long maxTotalBytes)
        {
            var manifest = new FileBatchManifest();
            var files = new List<(string FullPath, long Size)>();
            var usedRootNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long totalFileBytes = 0;
            var itemCount = 0;
            string firstRoot = string.Empty;

            var enumOpts = new EnumerationOptions
            {
                IgnoreInaccessible    = true,
                RecurseSubdirectories = false,
                AttributesToSkip      = FileAttributes.ReparsePoint
            };

            foreach (var raw in sourcePaths)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;

                string full;
                try { full = Path.GetFullPath(raw); }
                catch { continue; }

                var isFile = File.Exists(full);
                var isDir  = !isFile && Directory.Exists(full);
                if (!isFile && !isDir) continue;

                // Trailing separators are trimmed so a folder path ending in a separator still
                // yields its folder name; a name that comes out empty is skipped.
                var rootName = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(rootName)) continue;
                // Collisions are resolved case-insensitively. Example: sources a.txt, Docs and
                // another a.txt become roots a.txt, Docs and a (2).txt.
                rootName = MakeUniqueName(rootName, usedRootNames);
                manifest.Roots.Add(rootName);
                itemCount++;
                if (firstRoot.Length == 0) firstRoot = rootName;

                if (isFile)
                {
                    var fi = new FileInfo(full);
                    totalFileBytes += fi.Length;
                    if (totalFileBytes > maxTotalBytes)
                        return new FileBatchBuildResult(null, itemCount, totalFileBytes, firstRoot, AuxTransferRejectReason.TooLarge);

                    manifest.Items.Add(new FileBatchItem { RelPath = rootName, Size = fi.Length, IsDirectory = false });
                    files.Add((full, fi.Length));
                    continue;
                }

                manifest.Items.Add(new FileBatchItem { RelPath = rootName, Size = 0, IsDirectory = true });

                // Explicit stack instead of recursion; each subdirectory is listed in the manifest
                // before its contents.
                var stack = new Stack<(string FullDir, string RelDir)>();
                stack.Push((full, rootName));

                while (stack.Count > 0)
                {
                    var (curFull, curRel) = stack.Pop();

                    IEnumerable<string> subDirs;
                    IEnumerable<string> subFiles;
                    try
                    {
                        subDirs  = Directory.EnumerateDirectories(curFull, "*", enumOpts);
                        subFiles = Directory.EnumerateFiles(curFull, "*", enumOpts);
                    }
                    catch { continue; }

                    foreach (var dirPath in subDirs)
                    {
                        var name = Path.GetFileName(dirPath);
                        if (string.IsNullOrEmpty(name)) continue;
                        var relDir = curRel + "/" + name;
                        manifest.Items.Add(new FileBatchItem { RelPath = relDir, Size = 0, IsDirectory = true });
                        stack.Push((dirPath, relDir));
                    }

                    foreach (var filePath in subFiles)
                    {
                        var name = Path.GetFileName(filePath);
                        if (string.IsNullOrEmpty(name)) continue;
                        long fileSize;
                        try { fileSize = new FileInfo(filePath).Length; }
                        catch { continue; }

                        totalFileBytes += fileSize;
                        if (totalFileBytes > maxTotalBytes)
                            return new FileBatchBuildResult(null, itemCount, totalFileBytes, firstRoot, AuxTransferRejectReason.TooLarge);

                        var relFile = curRel + "/" + name;
                        manifest.Items.Add(new FileBatchItem { RelPath = relFile, Size = fileSize, IsDirectory = false });
                        files.Add((filePath, fileSize));
                    }
                }
            }

            // Nothing usable was found, which is reported as IoError.
            if (manifest.Items.Count == 0)
                return new FileBatchBuildResult(null, 0, 0, string.Empty, AuxTransferRejectReason.IoError);

            var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
            if (manifestBytes.Length > MaxManifestBytes)
                return new FileBatchBuildResult(null, itemCount, totalFileBytes, firstRoot, AuxTransferRejectReason.TooLarge);

            // Example: three roots starting with a.txt give the summary "a.txt (+2)".
            var summary = itemCount <= 1 ? firstRoot : $"{firstRoot} (+{itemCount - 1})";
            return new FileBatchBuildResult(
                new FileBatchReadStream(manifestBytes, files, totalFileBytes),
                itemCount, totalFileBytes, summary, AuxTransferRejectReason.None);
        }

        /// <summary>
        /// Tries "stem (n)ext" for n from 2 to 9999, then falls back to a GUID suffix.
        /// </summary>
        private static string MakeUniqueName(string name, HashSet<string> used)
        {
            if (used.Add(name)) return name;
            var stem = Path.GetFileNameWithoutExtension(name);
            var ext  = Path.GetExtension(name);
            for (var suffix = 2; suffix < 10000; suffix++)
            {
                var candidate = $"{stem} ({suffix}){ext}";
                if (used.Add(candidate)) return candidate;
            }
            var fallback = $"{stem}_{Guid.NewGuid():N}{ext}";
            used.Add(fallback);
            return fallback;
        }

        /// <summary>
        /// Forward-only stream presenting a batch as a 4-byte little-endian manifest length, the
        /// manifest, then the contents of every non-empty file in list order; Length is fixed from
        /// the sizes recorded at build time.
        /// </summary>
        private sealed class FileBatchReadStream : Stream
        {
            private readonly byte[] _headerAndManifest;
            private readonly List<(string Path, long Size)> _files;
            private readonly long _totalLength;
            private int _headerPos;
            private int _fileIndex;
            private FileStream? _currentFileStream;
            private long _currentFileRemaining;
            private long _position;

            public FileBatchReadStream(byte[] manifestBytes, List<(string, long)> files, long totalFileBytes)
            {
                _headerAndManifest = new byte[4 + manifestBytes.Length];
                BinaryPrimitives.WriteInt32LittleEndian(_headerAndManifest.AsSpan(0, 4), manifestBytes.Length);
                Buffer.BlockCopy(manifestBytes, 0, _headerAndManifest, 4, manifestBytes.Length);
                _files       = files;
                _totalLength = _headerAndManifest.Length + totalFileBytes;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => _totalLength;
            public override long Position
            {
                get => _position;
                set => throw new NotSupportedException();
            }

            /// <summary>
            /// Fills the buffer fully unless the batch is exhausted, moving from header bytes to
            /// file after file. Zero-size entries are skipped, matching the writer, which creates
            /// those files from the manifest.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                var total = 0;
                while (total < count)
                {
                    if (_headerPos < _headerAndManifest.Length)
                    {
                        var n = Math.Min(count - total, _headerAndManifest.Length - _headerPos);
                        Buffer.BlockCopy(_headerAndManifest, _headerPos, buffer, offset + total, n);
                        _headerPos += n;
                        total      += n;
                        _position  += n;
                        continue;
                    }

                    if (_currentFileStream == null)
                    {
                        while (_fileIndex < _files.Count && _files[_fileIndex].Size == 0)
                            _fileIndex++;

                        if (_fileIndex >= _files.Count)
                            break;

                        var (path, size) = _files[_fileIndex];
                        _currentFileStream = new FileStream(
                            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
                        _currentFileRemaining = size;
                    }

                    // Reads never pass the size recorded at build time, so a file that has grown
                    // is cut at that size.
                    var toRead = (int)Math.Min(count - total, _currentFileRemaining);
                    var r = _currentFileStream.Read(buffer, offset + total, toRead);
                    // If a file ends early, the missing part is zero-filled and counted, so the
                    // stream still yields exactly Length bytes.
                    if (r <= 0)
                    {
                        Array.Clear(buffer, offset + total, toRead);
                        r = toRead;
                    }
                    total              += r;
                    _position          += r;
                    _currentFileRemaining -= r;

                    if (_currentFileRemaining <= 0)
                    {
                        _currentFileStream.Dispose();
                        _currentFileStream = null;
                        _fileIndex++;
                    }
                }
                return total;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _currentFileStream?.Dispose();
                    _currentFileStream = null;
                }
                base.Dispose(disposing);
            }

            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }

        /// <summary>
        /// Receiving end of the batch format: a state machine that gathers the length prefix and
        /// manifest across chunk boundaries, creates the directory tree and empty files, then
        /// streams each non-empty file in manifest order.
        /// </summary>
        private sealed class FileBatchWriteSink : IDisposable
        {
            private readonly string _batchRootPrefix;
            private readonly long _expectedTotalBytes;
            private readonly byte[] _lenBuf = new byte[4];
            private int _lenBufPos;
            private byte[]? _manifestBuf;
            private int _manifestPos;
            private bool _manifestParsed;
            private FileBatchManifest? _manifest;
            private readonly List<(string FullPath, long FileSize)> _nonEmptyFiles = new();
            private int _fileIndex;
            private FileStream? _currentOut;
            private long _currentRemaining;

            public string BatchRootDir { get; }

            public FileBatchWriteSink(string batchRootDir, long expectedTotalBytes)
            {
                BatchRootDir      = Path.GetFullPath(batchRootDir);
                _batchRootPrefix  = BatchRootDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                _expectedTotalBytes = expectedTotalBytes;
                Directory.CreateDirectory(BatchRootDir);
            }

            /// <summary>
            /// Any slice of the stream may arrive, including a split length prefix; each pass
            /// consumes as much as the current state needs.
            /// </summary>
            public void Write(ReadOnlySpan<byte> data)
            {
                var offset = 0;
                while (offset < data.Length)
                {
                    if (!_manifestParsed)
                    {
                        if (_lenBufPos < 4)
                        {
                            var n = Math.Min(4 - _lenBufPos, data.Length - offset);
                            data.Slice(offset, n).CopyTo(_lenBuf.AsSpan(_lenBufPos));
                            _lenBufPos += n;
                            offset     += n;
                            if (_lenBufPos != 4) continue;

                            var manifestLen = BinaryPrimitives.ReadInt32LittleEndian(_lenBuf);
                            // The length must be positive, within 4 MiB and fit the announced
                            // total; anything else throws, which cancels the transfer.
                            if (manifestLen <= 0 || manifestLen > MaxManifestBytes || 4L + manifestLen > _expectedTotalBytes)
                                throw new InvalidDataException("Invalid file batch manifest length");
                            _manifestBuf = new byte[manifestLen];
                            continue;
                        }

                        if (_manifestBuf != null && _manifestPos < _manifestBuf.Length)
                        {
                            var n = Math.Min(_manifestBuf.Length - _manifestPos, data.Length - offset);
                            data.Slice(offset, n).CopyTo(_manifestBuf.AsSpan(_manifestPos));
                            _manifestPos += n;
                            offset       += n;
                            if (_manifestPos != _manifestBuf.Length) continue;
                            ParseAndPrepareManifest();
                            continue;
                        }
                    }

                    if (_currentOut == null)
                    {
                        // Bytes beyond the last declared file throw instead of being discarded.
                        if (_fileIndex >= _nonEmptyFiles.Count)
                            throw new InvalidDataException("Received excess bytes past end of file batch");
                        var (path, size) = _nonEmptyFiles[_fileIndex];
                        var parent = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(parent))
                            Directory.CreateDirectory(parent);
                        // FileMode.Create truncates any file already at the path.
                        _currentOut = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
                        _currentRemaining = size;
                    }

                    var toWrite = (int)Math.Min(data.Length - offset, _currentRemaining);
                    _currentOut.Write(data.Slice(offset, toWrite));
                    offset          += toWrite;
                    _currentRemaining -= toWrite;
                    if (_currentRemaining <= 0)
                    {
                        _currentOut.Flush();
                        _currentOut.Dispose();
                        _currentOut = null;
                        _fileIndex++;
                    }
                }
            }

            /// <summary>
            /// Resolves every item path inside the staging folder, creates directories and empty
            /// files right away and queues non-empty files. Declared sizes must add up to the total
            /// minus the prefix and manifest, so the following data fills the files exactly.
            /// </summary>
            private void ParseAndPrepareManifest()
            {
                var manifest = JsonSerializer.Deserialize<FileBatchManifest>(_manifestBuf!)
                               ?? throw new InvalidDataException("Empty file batch manifest");
                if (manifest.Items.Count == 0 || manifest.Roots.Count == 0)
                    throw new InvalidDataException("Manifest has no items");

                long declaredFileBytes  = 0;
                foreach (var item in manifest.Items)
                {
                    if (item.Size < 0)
                        throw new InvalidDataException("Negative file size");
                    var path = ResolveSafePath(item.RelPath);
                    if (item.IsDirectory)
                        Directory.CreateDirectory(path);
                    else
                    {
                        declaredFileBytes += item.Size;
                        var parent = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(parent))
                            Directory.CreateDirectory(parent);

                        if (item.Size == 0)
                        {
                            using var _ = File.Create(path);
                        }
                        else
                            _nonEmptyFiles.Add((path, item.Size));
                    }
                }

                // Example: a total of 5000 bytes with a 96-byte manifest leaves 4900 bytes that
                // the declared file sizes must sum to.
                var expectedFileBytes = _expectedTotalBytes - 4 - _manifestBuf!.Length;
                if (declaredFileBytes != expectedFileBytes)
                    throw new InvalidDataException("Declared file size mismatch");

                _manifest       = manifest;
                _manifestBuf    = null;
                _manifestParsed = true;
            }

            /// <summary>
            /// Fails unless the manifest was parsed and every non-empty file fully written; returns
            /// full paths only for roots present on disk.
            /// </summary>
            public IReadOnlyList<string> FinalizeAndGetRoots()
            {
                if (!_manifestParsed || _manifest == null)
                    throw new InvalidDataException("File batch incomplete");
                if (_currentOut != null || _fileIndex != _nonEmptyFiles.Count)
                    throw new InvalidDataException("Not all files finished writing");

                var roots = new List<string>(_manifest.Roots.Count);
                foreach (var root in _manifest.Roots)
                {
                    var full = ResolveSafePath(root);
                    if (File.Exists(full) || Directory.Exists(full))
                        roots.Add(full);
                }
                return roots;
            }

            /// <summary>
            /// Maps a manifest path into the staging folder. Colons, NUL characters and . or ..
            /// segments are refused, and the result must start with the root plus a separator, so a
            /// path under Batch10 cannot match a root named Batch1.
            /// </summary>
            private string ResolveSafePath(string relPath)
            {
                if (string.IsNullOrWhiteSpace(relPath))
                    throw new InvalidDataException("Empty relative path");
                if (relPath.Contains(':') || relPath.Contains('\0'))
                    throw new InvalidDataException("Forbidden character in path");

                var normalized = relPath.Replace('/', Path.DirectorySeparatorChar)
                                        .TrimStart(Path.DirectorySeparatorChar);
                foreach (var seg in normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (seg == "." || seg == "..")
                        throw new InvalidDataException("Path traversal detected");
                }

                var combined = Path.GetFullPath(Path.Combine(BatchRootDir, normalized));
                if (!combined.StartsWith(_batchRootPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Path escaped staging directory");
                return combined;
            }

            /// <summary>
            /// Closes a partly written file; the staging folder is left for DisposeAndCleanup to
            /// delete.
            /// </summary>
            public void Dispose()
            {
                try { _currentOut?.Dispose(); } catch { }
                _currentOut = null;
            }
        }
    }
}
