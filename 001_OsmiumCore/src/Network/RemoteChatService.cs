/*
 * Runs a peer-to-peer chat channel for each remote session. It reacts to session context changes
 * from P2PCoordinator and to chat signals from SignalingClient, probes a native transport, and
 * trades candidates through "open" and "accept" signals. It then hole-punches, turns on transport
 * encryption with the session key, and starts a receive thread and a keepalive task. Text and
 * media travel as typed frames inside chat-data packets. Media is split into 16 KiB chunks and
 * ends with a SHA-256 that the receiver checks before it marks the transfer complete. Shared state
 * is guarded by _sync, native sends are serialized by _sendLock, and connection steps drop their
 * results once teardown has bumped the generation counter.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Osmium.Core.Interop;
using Osmium.Core.Services;

namespace Osmium.Core.Network;

/// <summary>
/// Connection states reported through ConnectionStateChanged. Disabled comes only from a peer
/// reject with PEER_DISABLED. Unsupported is used when either side's context lacks chat support or
/// the peer rejects with UNSUPPORTED_PLATFORM.
/// </summary>
public enum RemoteChatConnectionState
{
    Idle,
    Connecting,
    Connected,
    Failed,
    Disabled,
    Unsupported
}

/// <summary>
/// Payload for WindowPopupRequested. TriggeredByPeer is false only when the popup comes from a
/// local OpenChatAsync call.
/// </summary>
public sealed class ChatWindowPopupEventArgs : EventArgs
{
    public bool TriggeredByPeer { get; init; }
    public string PeerName { get; init; } = string.Empty;
    public bool IsLocalHost { get; init; }
}

/// <summary>
/// Lightweight ephemeral chat orchestration: dedicated signaling-mediated P2P transport kept apart from remote desktop,
/// AES frame encryption, send-window backpressure, RAM-first (disk fallback for large objects) media transport
/// with SHA-256 verification, delivery acks, and scrub/delete cleanup bound to the session lifecycle.
/// </summary>
public sealed class RemoteChatService : IDisposable
{
    private readonly SettingsService _settings;
    private readonly SignalingClient _signaling;
    private readonly P2PCoordinator _coordinator;
    private readonly LoggingService _log;
    /// <summary>
    /// Guards context, link, generation, connection state, temp directory and the message list and
    /// index; events are raised only after this lock is released.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Serializes every native send (chat frames, pings, pongs), because the send path, the
    /// keepalive task and the receive thread can all send on one transport.
    /// </summary>
    private readonly object _sendLock = new();
    /// <summary>
    /// The whole tree under this directory is deleted at construction and on Dispose, so files from
    /// earlier runs never stay behind.
    /// </summary>
    private readonly string _ephemeralRootDir;

    private RemoteChatSessionContext? _context;
    private ActiveTransportLink? _link;
    /// <summary>
    /// Bumped by each new connection attempt, by TearDownCurrentLink and by DestroyCurrentSession;
    /// async steps compare their captured value against it to tell whether their link is still
    /// current.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Created lazily by EnsureSessionTempDir for disk-backed incoming media and deleted as a whole
    /// when the session is destroyed.
    /// </summary>
    private string? _sessionTempDir;
    private RemoteChatConnectionState _connectionState = RemoteChatConnectionState.Idle;
    private int _connectedRoute;
    private string _statusDetail = string.Empty;
    private bool _disposed;

    /// <summary>
    /// Ordered list for display plus an id index for dedupe and ack lookup; AddMessageIfNew keeps
    /// both in step under _sync.
    /// </summary>
    private readonly List<EphemeralChatMessage> _messages = [];
    private readonly Dictionary<Guid, EphemeralChatMessage> _messageById = [];
    /// <summary>
    /// In-flight incoming transfers keyed by message id; a concurrent map because the receive
    /// thread and DestroyCurrentSession both touch it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, IncomingMediaState> _incomingMedia = new();
    /// <summary>
    /// Cancellation sources for outgoing media transfers, registered for the length of a send so
    /// CancelOutgoingTransfer can reach them.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, CancellationTokenSource> _outgoingCts = new();

    // Frame type bytes (dedicated chat channel only; independent of remote-desktop input framing)
    private const byte PacketTypePing = 18;
    /// <summary>
    /// Ping and pong are sent with no body; every chat frame below travels as the body of a
    /// chat-data packet, with the frame type as its first byte.
    /// </summary>
    private const byte PacketTypePong = 19;
    private const byte PacketTypeChatData = 68;
    private const byte FrameOpenWindowNotice = 1;
    private const byte FrameTextMessage = 2;
    private const byte FrameMediaStart = 3;
    private const byte FrameMediaChunk = 4;
    private const byte FrameMediaEnd = 5;
    private const byte FrameMediaCancel = 6;
    private const byte FrameDeliveryAck = 7;

    /// <summary>
    /// A chunk frame is 21 header bytes plus at most 16 384 payload bytes, which is 16 405 bytes
    /// and well inside the 64 KiB receive buffer.
    /// </summary>
    private const int ChunkPayloadSize = 16 * 1024;
    private const int MaxPacketBodyBytes = 64 * 1024;
    private const int MaxTextChars = 16 * 1024;
    /// <summary>
    /// Size caps per kind: voice and image travel in RAM, while video and generic files are capped
    /// at 512 MiB and spooled to disk on receipt.
    /// </summary>
    private const long MaxVoiceBytes = 4L * 1024 * 1024;
    private const long MaxImageBytes = 24L * 1024 * 1024;
    private const long MaxFileOrVideoBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// Only the newest 500 messages are kept, and at most 8 incoming media transfers may be in
    /// flight; further start frames are ignored.
    /// </summary>
    private const int MaxMessagesPerSession = 500;
    private const int MaxActiveIncomingMedia = 8;

    /// <summary>
    /// These events are raised outside _sync and often from pool threads or the receive thread, so
    /// handlers must marshal to a UI thread themselves.
    /// </summary>
    public event Action<ChatWindowPopupEventArgs>? WindowPopupRequested;
    public event Action<RemoteChatConnectionState, int, string>? ConnectionStateChanged;
    public event Action<EphemeralChatMessage>? MessageAdded;
    public event Action<EphemeralChatMessage>? MessageUpdated;
    public event Action? SessionDestroyed;

    /// <summary>
    /// Sweeps leftovers under the ephemeral root before subscribing, so a context or signal cannot
    /// arrive while the sweep runs.
    /// </summary>
    public RemoteChatService(SettingsService settings, SignalingClient signaling, P2PCoordinator coordinator, LoggingService log)
    {
        _settings = settings;
        _signaling = signaling;
        _coordinator = coordinator;
        _log = log;
        _ephemeralRootDir = Path.Combine(settings.DataDirectory, "EphemeralChat");
        SweepOrphanedEphemeralDirectories();

        _coordinator.RemoteChatContextChanged += OnRemoteChatContextChanged;
        _signaling.ChatSignalReceived += OnChatSignalReceived;
    }

    /// <summary>
    /// Each getter takes _sync, so callers on any thread see a consistent context and state.
    /// </summary>
    public bool IsSessionActive { get { lock (_sync) return _context != null; } }
    public bool IsChatSupportedByPeer { get { lock (_sync) return _context?.ChatSupported == true; } }
    /// <summary>
    /// Read live from settings on each access, so toggling the setting takes effect without
    /// restarting the service.
    /// </summary>
    public bool IsEnabledLocally => _settings.Settings.EnableRemoteChat;
    /// <summary>
    /// True only when a session exists, the peer side supports chat and the local setting allows
    /// it.
    /// </summary>
    public bool CanOpenChat
    {
        get
        {
            lock (_sync)
                return _context != null && _context.ChatSupported && _settings.Settings.EnableRemoteChat;
        }
    }

    public RemoteChatConnectionState ConnectionState { get { lock (_sync) return _connectionState; } }
    public int ConnectedRoute { get { lock (_sync) return _connectedRoute; } }
    public string StatusDetail { get { lock (_sync) return _statusDetail; } }
    public string PeerName { get { lock (_sync) return _context?.PeerName ?? string.Empty; } }
    public bool IsLocalHost { get { lock (_sync) return _context?.IsHost == true; } }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while the receive thread adds messages.
    /// </summary>
    public IReadOnlyList<EphemeralChatMessage> GetMessagesSnapshot()
    {
        lock (_sync) return _messages.ToArray();
    }

    #region Context lifecycle

    /// <summary>
    /// A null context ends the session. A different session id destroys the old session, including
    /// messages and temp files, before the new one is stored. The same id keeps the link and
    /// messages but resets the reported state to Idle, or Unsupported when chat is not supported.
    /// </summary>
    private void OnRemoteChatContextChanged(RemoteChatSessionContext? context)
    {
        if (context == null)
        {
            DestroyCurrentSession();
            return;
        }

        string? priorId;
        lock (_sync) priorId = _context?.SessionId;
        if (!string.IsNullOrEmpty(priorId) && !string.Equals(priorId, context.SessionId, StringComparison.Ordinal))
        {
            DestroyCurrentSession();
        }

        lock (_sync)
        {
            _context = context;
            _connectionState = context.ChatSupported ? RemoteChatConnectionState.Idle : RemoteChatConnectionState.Unsupported;
            _statusDetail = string.Empty;
            _connectedRoute = 0;
        }

        // Listeners get route 0 and an empty detail for the fresh context.
        ConnectionStateChanged?.Invoke(_connectionState, 0, string.Empty);
    }

    #endregion

    #region Window open / connect

    /// <summary>
    /// Never awaits: every result is wrapped in Task.FromResult. Reasons are NO_SESSION,
    /// LOCAL_DISABLED or UNSUPPORTED_PLATFORM on refusal, OK when already connected, and CONNECTING
    /// when an attempt is running or has just been started in the background.
    /// </summary>
    public Task<(bool ok, string reason)> OpenChatAsync(bool forceReconnect = false)
    {
        RemoteChatSessionContext? ctx;
        ActiveTransportLink? link;
        lock (_sync)
        {
            ctx = _context;
            link = _link;
        }

        if (ctx == null)
            return Task.FromResult((false, "NO_SESSION"));
        if (!_settings.Settings.EnableRemoteChat)
            return Task.FromResult((false, "LOCAL_DISABLED"));
        if (!ctx.ChatSupported)
        {
            SetConnectionState(RemoteChatConnectionState.Unsupported, 0, "UNSUPPORTED_PLATFORM");
            return Task.FromResult((false, "UNSUPPORTED_PLATFORM"));
        }

        // The local window pops for every call that passes the three guards, before any connection
        // check.
        WindowPopupRequested?.Invoke(new ChatWindowPopupEventArgs
        {
            TriggeredByPeer = false,
            PeerName = ctx.PeerName,
            IsLocalHost = ctx.IsHost
        });

        // With forceReconnect set, an existing link is ignored and a fresh attempt replaces it.
        if (!forceReconnect && link != null)
        {
            if (link.Connected)
            {
                // Nudge peer so their chat window pops up as well.
                SendRawChatFrame(link.Transport, [FrameOpenWindowNotice]);
                return Task.FromResult((true, "OK"));
            }

            // An attempt already waiting for accept or already punching is left alone rather than
            // restarted.
            if (link.WaitingForAccept || link.PunchingStarted)
            {
                return Task.FromResult((true, "CONNECTING"));
            }
        }

        // Fire-and-forget; the outcome reaches the caller only through ConnectionStateChanged.
        _ = Task.Run(() => InitiateLocalOpenAsync(ctx));
        return Task.FromResult((true, "CONNECTING"));
    }

    /// <summary>
    /// Initiator side: probe a transport, publish it as the current link, send "open" with local
    /// candidates, then wait for the peer's "accept", which arrives through HandleChatSignalAsync.
    /// </summary>
    private async Task InitiateLocalOpenAsync(RemoteChatSessionContext ctx)
    {
        CancellationTokenSource cts;
        long gen;
        lock (_sync)
        {
            // Bails out if the session changed between OpenChatAsync and this task running.
            if (_disposed || _context == null || !string.Equals(_context.SessionId, ctx.SessionId, StringComparison.Ordinal))
                return;

            // Any previous link is torn down before the generation bump, so its pending steps see
            // a stale generation.
            TearDownLinkLocked();
            gen = ++_generation;
            cts = new CancellationTokenSource();
            _connectionState = RemoteChatConnectionState.Connecting;
            _statusDetail = string.Empty;
            _connectedRoute = 0;
        }

        ConnectionStateChanged?.Invoke(RemoteChatConnectionState.Connecting, 0, string.Empty);

        // Probing may block in native code, so it runs on a pool thread; a zero handle means both
        // the STUN-backed and the local transport failed.
        var (transport, localCandidatesJson) = await ProbeChatTransportAsync(ctx.StunHost, ctx.StunPort, cts.Token);
        if (transport == IntPtr.Zero)
        {
            cts.Dispose();
            if (IsCurrentGeneration(gen))
                SetConnectionState(RemoteChatConnectionState.Failed, 0, "BIND_FAILED");
            return;
        }

        var link = new ActiveTransportLink
        {
            Generation = gen,
            Transport = transport,
            LocalCandidatesJson = localCandidatesJson,
            Cts = cts,
            WaitingForAccept = true
        };

        // Rechecked because the session may have changed or another attempt may have started
        // during the probe. The losing transport was never published, so it is destroyed here
        // directly.
        lock (_sync)
        {
            if (_disposed || _generation != gen || _context == null || !string.Equals(_context.SessionId, ctx.SessionId, StringComparison.Ordinal))
            {
                NativeMethods.Osmium_DestroyTransport(transport);
                cts.Dispose();
                return;
            }

            _link = link;
        }

        // The peer receives these candidates with the "open" action; a false result leaves the
        // link with state Failed and detail SIGNALING_OFFLINE, if still current.
        var ok = await _signaling.SendChatSignalAsync(ctx.SessionId, "open", localCandidatesJson, ct: cts.Token);
        if (!ok)
        {
            if (IsCurrentGeneration(gen))
                TearDownCurrentLink(RemoteChatConnectionState.Failed, "SIGNALING_OFFLINE");
            return;
        }

        // Give the peer a bounded window to respond before falling back to failed
        _ = Task.Run(async () =>
        {
            try
            {
                // Teardown cancels link.Cts, which ends this 15 s wait through
                // OperationCanceledException, caught silently below.
                await Task.Delay(TimeSpan.FromSeconds(15), cts.Token);
                bool timedOut = false;
                lock (_sync)
                {
                    // Times out only if this exact link is still current, still waiting and not
                    // punching; an "accept" clears WaitingForAccept and punching sets
                    // PunchingStarted, and either one disarms it.
                    if (_generation == gen && ReferenceEquals(_link, link) && link.WaitingForAccept && !link.PunchingStarted)
                        timedOut = true;
                }

                if (timedOut)
                    TearDownCurrentLink(RemoteChatConnectionState.Failed, "ACCEPT_TIMEOUT");
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    #endregion

    #region Signaling

    /// <summary>
    /// Handling is moved off the signaling client's thread because it awaits network sends and
    /// native probes.
    /// </summary>
    private void OnChatSignalReceived(ChatSignalEventArgs args)
    {
        _ = Task.Run(() => HandleChatSignalAsync(args));
    }

    /// <summary>
    /// Responder and initiator logic for signals: signals for any session other than the current
    /// one are dropped, "reject" and "close" are handled before the support check, and "open" and
    /// "accept" both end in BeginHolePunch.
    /// </summary>
    private async Task HandleChatSignalAsync(ChatSignalEventArgs args)
    {
        RemoteChatSessionContext? ctx;
        lock (_sync) ctx = _context;
        if (ctx == null || !string.Equals(ctx.SessionId, args.SessionId, StringComparison.Ordinal))
            return;

        // Normalizes the action, so " Open " and "OPEN" both match "open".
        var action = args.Action.Trim().ToLowerInvariant();

        // Maps the peer's reject reason to a state: PEER_DISABLED gives Disabled,
        // UNSUPPORTED_PLATFORM gives Unsupported, anything else gives Failed; matching ignores
        // case.
        if (action == "reject")
        {
            var state = string.Equals(args.Reason, "PEER_DISABLED", StringComparison.OrdinalIgnoreCase)
                ? RemoteChatConnectionState.Disabled
                : string.Equals(args.Reason, "UNSUPPORTED_PLATFORM", StringComparison.OrdinalIgnoreCase)
                    ? RemoteChatConnectionState.Unsupported
                    : RemoteChatConnectionState.Failed;
            // Applied even with no current link, so the reported state always reflects the
            // rejection.
            TearDownCurrentLink(state, args.Reason);
            return;
        }

        // "close" is accepted but causes no action here.
        if (action == "close")
        {
            return;
        }

        // When this side lacks chat support, every remaining action, including "accept", is
        // answered with a reject.
        if (!ctx.ChatSupported)
        {
            await _signaling.SendChatSignalAsync(ctx.SessionId, "reject", reason: "UNSUPPORTED_PLATFORM");
            return;
        }

        if (action == "open")
        {
            // A locally disabled chat refuses the peer's open with PEER_DISABLED, which the peer
            // maps to Disabled.
            if (!_settings.Settings.EnableRemoteChat)
            {
                await _signaling.SendChatSignalAsync(ctx.SessionId, "reject", reason: "PEER_DISABLED");
                return;
            }

            WindowPopupRequested?.Invoke(new ChatWindowPopupEventArgs
            {
                TriggeredByPeer = true,
                PeerName = ctx.PeerName,
                IsLocalHost = ctx.IsHost
            });

            ActiveTransportLink? existing;
            lock (_sync) existing = _link;

            // Already connected: only nudge the peer's window through the chat link, with no new
            // signaling.
            if (existing != null && existing.Connected)
            {
                SendRawChatFrame(existing.Transport, [FrameOpenWindowNotice]);
                return;
            }

            // Both sides sent "open" at about the same time. This side answers with the candidates
            // it has already probed and starts punching without a second probe. Clearing
            // WaitingForAccept also disarms the initiator's 15 s timeout.
            if (existing != null && existing.WaitingForAccept && !existing.PunchingStarted)
            {
                existing.WaitingForAccept = false;
                await _signaling.SendChatSignalAsync(ctx.SessionId, "accept", existing.LocalCandidatesJson, ct: existing.Cts.Token);
                BeginHolePunch(ctx, existing, args.CandidatesJson, args.SamePublicNetwork, args.PunchDelayMs);
                return;
            }

            // Start our own probe after learning the peer intends to chat
            CancellationTokenSource cts;
            long gen;
            // Same guard and link replacement as InitiateLocalOpenAsync, now on the responder
            // path.
            lock (_sync)
            {
                if (_disposed || _context == null || !string.Equals(_context.SessionId, ctx.SessionId, StringComparison.Ordinal))
                    return;

                TearDownLinkLocked();
                gen = ++_generation;
                cts = new CancellationTokenSource();
                _connectionState = RemoteChatConnectionState.Connecting;
                _statusDetail = string.Empty;
                _connectedRoute = 0;
            }

            ConnectionStateChanged?.Invoke(RemoteChatConnectionState.Connecting, 0, string.Empty);

            // STUN host and port supplied in the signal take priority; empty or zero values fall
            // back to the session context's.
            var stunHost = !string.IsNullOrWhiteSpace(args.StunHost) ? args.StunHost : ctx.StunHost;
            var stunPort = args.StunPort > 0 ? args.StunPort : ctx.StunPort;
            var (transport, localCandidatesJson) = await ProbeChatTransportAsync(stunHost, stunPort, cts.Token);
            if (transport == IntPtr.Zero)
            {
                cts.Dispose();
                if (IsCurrentGeneration(gen))
                    SetConnectionState(RemoteChatConnectionState.Failed, 0, "BIND_FAILED");
                return;
            }

            // Created already answering, so no accept timeout is ever armed for this link.
            var link = new ActiveTransportLink
            {
                Generation = gen,
                Transport = transport,
                LocalCandidatesJson = localCandidatesJson,
                Cts = cts,
                WaitingForAccept = false
            };

            lock (_sync)
            {
                if (_disposed || _generation != gen || _context == null || !string.Equals(_context.SessionId, ctx.SessionId, StringComparison.Ordinal))
                {
                    NativeMethods.Osmium_DestroyTransport(transport);
                    cts.Dispose();
                    return;
                }

                _link = link;
            }

            // The "accept" carries this side's candidates, while punching uses the peer's
            // candidates from the "open" signal.
            var sent = await _signaling.SendChatSignalAsync(ctx.SessionId, "accept", localCandidatesJson, ct: cts.Token);
            if (!sent)
            {
                if (IsCurrentGeneration(gen))
                    TearDownCurrentLink(RemoteChatConnectionState.Failed, "SIGNALING_OFFLINE");
                return;
            }

            BeginHolePunch(ctx, link, args.CandidatesJson, args.SamePublicNetwork, args.PunchDelayMs);
            return;
        }

        // Initiator receiving the peer's answer; ignored when there is no link, or when punching
        // or the connection has already begun.
        if (action == "accept")
        {
            ActiveTransportLink? link;
            lock (_sync) link = _link;
            if (link == null || link.PunchingStarted || link.Connected)
                return;

            link.WaitingForAccept = false;
            BeginHolePunch(ctx, link, args.CandidatesJson, args.SamePublicNetwork, args.PunchDelayMs);
        }
    }

    /// <summary>
    /// Runs the native connect once per link: PunchingStarted is set under _sync, so only the first
    /// caller proceeds. On success it enables encryption and KCP, marks the link connected, and
    /// starts the receive thread and keepalive task.
    /// </summary>
    private void BeginHolePunch(RemoteChatSessionContext ctx, ActiveTransportLink link, string? peerCandidatesJson, bool samePublicNetwork, int punchDelayMs)
    {
        lock (_sync)
        {
            if (_disposed || !ReferenceEquals(_link, link) || link.PunchingStarted)
                return;
            link.PunchingStarted = true;
        }

        // Token and key are cloned so they can be zeroed in the finally block without touching the
        // context's own arrays.
        var tokenCopy = (byte[])ctx.ChatSessionToken16.Clone();
        var aesKeyCopy = (byte[])ctx.ChatAesKey32.Clone();
        // The host passes role 2 and the other side passes 1, so the two ends call
        // Osmium_ConnectPeerP2P with different roles.
        var localRole = ctx.IsHost ? 2 : 1;

        link.PunchTask = Task.Run(() =>
        {
            try
            {
                NativeMethods.Osmium_SetNatPunchConservative(_settings.Settings.ConservativeNatPunch ? 1 : 0);
                // The peer's punch delay is clamped to 0..300, so 1000 becomes 300 and -5 becomes
                // 0. The same-network hint is set if either the signal or the context reports it.
                NativeMethods.Osmium_SetTransportPunchHint(link.Transport, Math.Clamp(punchDelayMs, 0, 300), samePublicNetwork || ctx.SamePublicNetwork ? 1 : 0);

                // Missing peer candidates are sent as an empty JSON array rather than null.
                var candidates = string.IsNullOrWhiteSpace(peerCandidatesJson) ? "[]" : peerCandidatesJson;
                var endpoint = new StringBuilder(128);
                var rc = NativeMethods.Osmium_ConnectPeerP2P(link.Transport, tokenCopy, localRole, candidates, 12000, out var route, endpoint, endpoint.Capacity);
                // A zero result, a cancelled link or a stale generation all abort; only a
                // still-current link is torn down and reported as PUNCH_FAILED.
                if (rc == 0 || link.Cts.IsCancellationRequested || !IsCurrentGeneration(link.Generation))
                {
                    if (IsCurrentGeneration(link.Generation))
                        TearDownCurrentLink(RemoteChatConnectionState.Failed, "PUNCH_FAILED");
                    return;
                }

                // Encryption and key are applied only after a route exists; a key failure tears
                // the link down with KEY_FAILED before any chat data flows.
                NativeMethods.Osmium_SetTransportEncryption(link.Transport, 1);
                if (NativeMethods.Osmium_SetTransportKey(link.Transport, aesKeyCopy) == 0)
                {
                    if (IsCurrentGeneration(link.Generation))
                        TearDownCurrentLink(RemoteChatConnectionState.Failed, "KEY_FAILED");
                    return;
                }

                NativeMethods.Osmium_SetTransportKcpEnabled(link.Transport, 1);

                // Rechecked under _sync because teardown may have replaced or cancelled the link
                // while the native connect was blocking.
                lock (_sync)
                {
                    if (_disposed || !ReferenceEquals(_link, link) || link.Cts.IsCancellationRequested)
                        return;
                    link.Connected = true;
                    link.Route = route;
                    link.ActiveEndpoint = endpoint.ToString();
                    _connectionState = RemoteChatConnectionState.Connected;
                    _connectedRoute = route;
                    _statusDetail = string.Empty;
                }

                _log.Info($"Remote chat dedicated P2P link established (route={route})");
                // A background thread, so it does not keep the process alive; the thread handle is
                // stored so teardown can join it.
                var thread = new Thread(() => ReceiveLoop(link)) { IsBackground = true, Name = "OsmiumRemoteChatRx" };
                link.ReceiveThread = thread;
                thread.Start();
                link.KeepaliveTask = Task.Run(() => KeepaliveLoopAsync(link));

                ConnectionStateChanged?.Invoke(RemoteChatConnectionState.Connected, route, string.Empty);
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, and the link is torn down only if it is still
                // current.
                _log.Warn("Remote chat P2P punch failed: " + ex.GetType().Name);
                if (IsCurrentGeneration(link.Generation))
                    TearDownCurrentLink(RemoteChatConnectionState.Failed, "PUNCH_FAILED");
            }
            finally
            {
                // Runs on every exit path, so the cloned token and key never outlive the punch
                // attempt.
                CryptographicOperations.ZeroMemory(tokenCopy);
                CryptographicOperations.ZeroMemory(aesKeyCopy);
            }
        });
    }

    /// <summary>
    /// Tries a STUN-backed transport first, when host and port are set, and falls back to a
    /// local-only transport. Candidates default to "[]" when the native call writes nothing. The
    /// token only stops the work if it is cancelled before Task.Run starts it.
    /// </summary>
    private async Task<(IntPtr transport, string candidates)> ProbeChatTransportAsync(string stunHost, ushort stunPort, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            var probe = new StringBuilder(8192);
            IntPtr freshTransport = IntPtr.Zero;

            if (!string.IsNullOrWhiteSpace(stunHost) && stunPort > 0 &&
                NativeMethods.Osmium_CreateTransport(stunHost, stunPort, out freshTransport, probe, probe.Capacity) != 0 &&
                freshTransport != IntPtr.Zero)
            {
                return (freshTransport, probe.Length > 0 ? probe.ToString() : "[]");
            }

            probe.Clear();
            if (NativeMethods.Osmium_CreateLocalTransport(out freshTransport, probe, probe.Capacity) != 0 && freshTransport != IntPtr.Zero)
            {
                return (freshTransport, probe.Length > 0 ? probe.ToString() : "[]");
            }

            // A zero handle signals failure to both callers, which report BIND_FAILED.
            return (IntPtr.Zero, "[]");
        }, ct);
    }

    /// <summary>
    /// Sends a bodiless ping every 5 s while the link is connected; the peer's receive loop answers
    /// with a pong, which this side ignores on arrival.
    /// </summary>
    private async Task KeepaliveLoopAsync(ActiveTransportLink link)
    {
        try
        {
            while (!link.Cts.IsCancellationRequested && link.Connected)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), link.Cts.Token);
                if (link.Cts.IsCancellationRequested || !link.Connected)
                    break;

                // The flags are rechecked inside _sendLock so no ping goes out after teardown has
                // marked the link disconnected.
                lock (_sendLock)
                {
                    if (link.Connected && !link.Cts.IsCancellationRequested)
                    {
                        NativeMethods.Osmium_TransportSendPacket(link.Transport, PacketTypePing, null, 0);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    #endregion

    #region Receive path

    /// <summary>
    /// Polls the native transport until the link is cancelled, answering pings and passing
    /// chat-data bodies to HandleIncomingChatFrame. Frames are handled inline on this thread, so a
    /// slow handler delays later packets.
    /// </summary>
    private void ReceiveLoop(ActiveTransportLink link)
    {
        var buffer = new byte[MaxPacketBodyBytes];
        try
        {
            while (!link.Cts.IsCancellationRequested)
            {
                // Each call waits up to 150 ms, so a cancelled link leaves the loop within roughly
                // one receive call.
                var rc = NativeMethods.Osmium_TransportReceivePacket(link.Transport, out var type, buffer, buffer.Length, 150, out var written);
                if (rc == 0)
                    continue;
                // A negative result of -2 keeps polling, while any other negative result ends the
                // loop and falls into the LINK_LOST teardown below.
                if (rc < 0)
                {
                    if (rc != -2)
                        break;
                    continue;
                }

                if (type == PacketTypePing)
                {
                    lock (_sendLock)
                    {
                        if (link.Connected && !link.Cts.IsCancellationRequested)
                            NativeMethods.Osmium_TransportSendPacket(link.Transport, PacketTypePong, null, 0);
                    }
                    continue;
                }

                if (type == PacketTypePong)
                    continue;

                // Packet types other than chat data are ignored.
                if (type != PacketTypeChatData)
                    continue;

                // Bodies that are empty or report more bytes than the buffer holds are skipped
                // rather than parsed.
                if (written <= 0 || written > buffer.Length)
                    continue;

                HandleIncomingChatFrame(link, buffer.AsSpan(0, written));
            }
        }
        catch
        {
        }
        finally
        {
            // The buffer held decrypted chat data, so it is wiped before the thread exits.
            CryptographicOperations.ZeroMemory(buffer);
            // A loop that ended without cancellation means the link failed, so it is torn down if
            // it is still the current one.
            if (!link.Cts.IsCancellationRequested && IsCurrentGeneration(link.Generation))
                TearDownCurrentLink(RemoteChatConnectionState.Failed, "LINK_LOST");
        }
    }

    /// <summary>
    /// Dispatches on the first byte of a chat frame; unknown types and frames that are too short
    /// are ignored. The context is read once under _sync, and frames arriving after the session was
    /// cleared are dropped.
    /// </summary>
    private void HandleIncomingChatFrame(ActiveTransportLink link, ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 1)
            return;

        var frameType = frame[0];
        RemoteChatSessionContext? ctx;
        lock (_sync) ctx = _context;
        if (ctx == null)
            return;

        switch (frameType)
        {
            case FrameOpenWindowNotice:
                // The peer's nudge pops the window only while chat is enabled locally.
                if (_settings.Settings.EnableRemoteChat)
                {
                    WindowPopupRequested?.Invoke(new ChatWindowPopupEventArgs
                    {
                        TriggeredByPeer = true,
                        PeerName = ctx.PeerName,
                        IsLocalHost = ctx.IsHost
                    });
                }
                break;

            case FrameTextMessage:
                // Text layout is type(1), id(16), Unix ms little-endian(8), then UTF-8 text. A
                // frame of exactly 25 bytes gives an empty message.
                if (frame.Length < 1 + 16 + 8)
                    return;
                var msgId = new Guid(frame.Slice(1, 16));
                var unixMs = BinaryPrimitives.ReadInt64LittleEndian(frame.Slice(17, 8));
                var text = Encoding.UTF8.GetString(frame[25..]);
                // The length cap is applied after decoding, so it counts chars, not bytes.
                if (text.Length > MaxTextChars)
                    text = text[..MaxTextChars];

                var msg = new EphemeralChatMessage
                {
                    Id = msgId,
                    IsOutgoing = false,
                    Kind = ChatMessageKind.Text,
                    TimestampUtc = SafeTimestamp(unixMs),
                    SenderName = ctx.PeerName,
                    Text = text,
                    State = ChatMessageTransferState.Completed
                };
                // Only a first-seen id is acknowledged and wakes the window; a repeated id is
                // silently ignored.
                if (AddMessageIfNew(msg))
                {
                    SendDeliveryAck(link.Transport, msgId);
                    WakeWindowOnIncomingMessage(ctx);
                }
                break;

            case FrameMediaStart:
                HandleIncomingMediaStart(ctx, frame[1..]);
                break;

            case FrameMediaChunk:
                HandleIncomingMediaChunk(frame[1..]);
                break;

            case FrameMediaEnd:
                HandleIncomingMediaEnd(link, ctx, frame[1..]);
                break;

            // The peer aborted a transfer: its partial file is deleted, any buffer is released,
            // and the message becomes Canceled. Ids not in flight are ignored.
            case FrameMediaCancel:
                if (frame.Length < 1 + 16)
                    return;
                var cancelId = new Guid(frame.Slice(1, 16));
                if (_incomingMedia.TryRemove(cancelId, out var state))
                {
                    var path = state.Message.EphemeralFilePath;
                    state.Dispose();
                    TryDeleteFileSilent(path);
                    state.Message.EphemeralFilePath = null;
                    state.Message.State = ChatMessageTransferState.Canceled;
                    MessageUpdated?.Invoke(state.Message);
                }
                break;

            // Only outgoing messages still in the index flip to Delivered; acks for incoming or
            // evicted ids do nothing.
            case FrameDeliveryAck:
                if (frame.Length < 1 + 16)
                    return;
                var ackId = new Guid(frame.Slice(1, 16));
                EphemeralChatMessage? ackMsg = null;
                lock (_sync)
                {
                    if (_messageById.TryGetValue(ackId, out var m) && m.IsOutgoing)
                    {
                        m.State = ChatMessageTransferState.Delivered;
                        ackMsg = m;
                    }
                }
                if (ackMsg != null)
                    MessageUpdated?.Invoke(ackMsg);
                break;
        }
    }

    /// <summary>
    /// Validates a media start from the peer and opens the sink: a RAM buffer for voice and image,
    /// or a new file in the session temp directory for video and file. The entry is then registered
    /// in _incomingMedia so chunks can find it.
    /// </summary>
    private void HandleIncomingMediaStart(RemoteChatSessionContext ctx, ReadOnlySpan<byte> body)
    {
        // msgId(16) ts(8) kind(1) dur(4) bytes(8) nameLen(2) name mimeLen(2) mime
        if (body.Length < 16 + 8 + 1 + 4 + 8 + 2 + 2)
            return;
        // Beyond 8 concurrent incoming transfers, the start is dropped, and the later chunks and
        // end frame for that id find no state.
        if (_incomingMedia.Count >= MaxActiveIncomingMedia)
            return;

        var offset = 0;
        var msgId = new Guid(body.Slice(offset, 16)); offset += 16;
        var unixMs = BinaryPrimitives.ReadInt64LittleEndian(body.Slice(offset, 8)); offset += 8;
        var kind = (ChatMessageKind)body[offset]; offset += 1;
        var durationMs = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(offset, 4)); offset += 4;
        var totalBytes = BinaryPrimitives.ReadInt64LittleEndian(body.Slice(offset, 8)); offset += 8;
        var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(offset, 2)); offset += 2;
        // Checks that the name and the mime length prefix fit. After the fixed 39 bytes with
        // nameLen 5, the body needs at least 46 bytes.
        if (offset + nameLen + 2 > body.Length)
            return;
        var fileName = Encoding.UTF8.GetString(body.Slice(offset, nameLen)); offset += nameLen;
        var mimeLen = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(offset, 2)); offset += 2;
        if (offset + mimeLen > body.Length)
            return;
        var mimeType = Encoding.UTF8.GetString(body.Slice(offset, mimeLen));

        // The kind byte comes from the peer, so values outside the four media kinds, including
        // Text, are rejected.
        if (kind is not (ChatMessageKind.Voice or ChatMessageKind.Image or ChatMessageKind.Video or ChatMessageKind.File))
            return;

        // A voice start claiming 5 MiB exceeds the 4 MiB cap and is dropped; sizes of zero or less
        // are dropped too.
        var limit = kind == ChatMessageKind.Voice ? MaxVoiceBytes : kind == ChatMessageKind.Image ? MaxImageBytes : MaxFileOrVideoBytes;
        if (totalBytes <= 0 || totalBytes > limit)
            return;

        var safeName = SanitizeDisplayFileName(fileName, kind);
        var useMemory = kind is ChatMessageKind.Voice or ChatMessageKind.Image;

        MemoryStream? mem = null;
        FileStream? file = null;
        string? diskPath = null;
        try
        {
            if (useMemory)
            {
                // The initial capacity is at most 1 MiB, so a 24 MiB claim does not allocate its
                // full size before any data arrives; the stream grows as chunks land.
                mem = new MemoryStream(capacity: (int)Math.Min(totalBytes, 1024L * 1024L));
            }
            else
            {
                var dir = EnsureSessionTempDir();
                var ext = SanitizeExtension(Path.GetExtension(safeName));
                // The on-disk name is the message id plus a sanitized extension, so the peer's
                // file name never becomes part of the path.
                diskPath = Path.Combine(dir, $"{msgId:N}{ext}");
                // CreateNew fails if the file already exists; the catch below then releases
                // everything.
                file = new FileStream(diskPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, MaxPacketBodyBytes);
            }

            var msg = new EphemeralChatMessage
            {
                Id = msgId,
                IsOutgoing = false,
                Kind = kind,
                TimestampUtc = SafeTimestamp(unixMs),
                SenderName = ctx.PeerName,
                FileName = safeName,
                MimeType = mimeType.Length > 128 ? mimeType[..128] : mimeType,
                TotalBytes = totalBytes,
                TransferredBytes = 0,
                DurationMs = Math.Clamp(durationMs, 0, 120_000),
                EphemeralFilePath = diskPath,
                State = ChatMessageTransferState.Receiving
            };

            var state = new IncomingMediaState
            {
                Message = msg,
                MemoryBuffer = mem,
                FileStream = file
            };

            // A second start for an id already in flight is discarded along with its sink.
            if (!_incomingMedia.TryAdd(msgId, state))
            {
                state.Dispose();
                TryDeleteFileSilent(diskPath);
                return;
            }

            // The popup is raised whether or not the message was new to the list.
            AddMessageIfNew(msg);
            WakeWindowOnIncomingMessage(ctx);
        }
        catch
        {
            mem?.Dispose();
            file?.Dispose();
            TryDeleteFileSilent(diskPath);
        }
    }

    /// <summary>
    /// Appends one chunk to an in-flight transfer. Chunks must arrive in index order starting at 0,
    /// and the running SHA-256 covers exactly the bytes accepted.
    /// </summary>
    private void HandleIncomingMediaChunk(ReadOnlySpan<byte> body)
    {
        if (body.Length < 16 + 4)
            return;
        var msgId = new Guid(body.Slice(0, 16));
        var chunkIdx = BinaryPrimitives.ReadUInt32LittleEndian(body.Slice(16, 4));
        var data = body.Slice(20);

        if (!_incomingMedia.TryGetValue(msgId, out var state))
            return;

        // Out-of-order or repeated chunks are dropped; the byte count then stays short, and the
        // end frame marks the transfer Failed.
        if (chunkIdx != state.NextChunkIndex)
        {
            return;
        }

        // A chunk that would push the total past the announced size is dropped, so a sink never
        // grows beyond TotalBytes.
        if (state.ReceivedBytes + data.Length > state.Message.TotalBytes)
            return;

        try
        {
            if (state.MemoryBuffer != null)
                state.MemoryBuffer.Write(data);
            else if (state.FileStream != null)
                state.FileStream.Write(data);

            state.Hasher.AppendData(data);
            state.NextChunkIndex++;
            state.ReceivedBytes += data.Length;
            state.Message.TransferredBytes = state.ReceivedBytes;

            // Progress is raised for chunk indices 0, 8, 16 and so on, and again when the last
            // byte arrives, which limits UI updates on large transfers.
            if (state.ReceivedBytes == state.Message.TotalBytes || (chunkIdx & 0x07) == 0)
                MessageUpdated?.Invoke(state.Message);
        }
        catch
        {
            // A write failure, for example on disk, removes the transfer, deletes its partial file
            // and marks it Failed.
            if (_incomingMedia.TryRemove(msgId, out var doomed))
            {
                var path = doomed.Message.EphemeralFilePath;
                doomed.Dispose();
                TryDeleteFileSilent(path);
                doomed.Message.EphemeralFilePath = null;
                doomed.Message.State = ChatMessageTransferState.Failed;
                MessageUpdated?.Invoke(doomed.Message);
            }
        }
    }

    /// <summary>
    /// Completes a transfer: the entry is removed first, so late chunks find nothing. Success needs
    /// both the exact byte count and a SHA-256 match; only then is the message completed and
    /// acknowledged.
    /// </summary>
    private void HandleIncomingMediaEnd(ActiveTransportLink link, RemoteChatSessionContext ctx, ReadOnlySpan<byte> body)
    {
        if (body.Length < 16 + 32)
            return;
        var msgId = new Guid(body.Slice(0, 16));
        var remoteSha = body.Slice(16, 32);

        if (!_incomingMedia.TryRemove(msgId, out var state))
            return;

        bool valid = false;
        try
        {
            state.FileStream?.Flush();
            var localSha = state.Hasher.GetHashAndReset();
            // The hash comparison uses FixedTimeEquals and runs only after the byte count matches.
            valid = state.ReceivedBytes == state.Message.TotalBytes &&
                    CryptographicOperations.FixedTimeEquals(localSha.AsSpan(), remoteSha);

            // Only voice and image data is copied out of the buffer, and only when valid; disk
            // transfers keep their file at EphemeralFilePath.
            if (valid && state.MemoryBuffer != null)
                state.Message.MemoryData = state.MemoryBuffer.ToArray();
        }
        catch
        {
            valid = false;
        }
        finally
        {
            state.Dispose();
        }

        if (valid)
        {
            state.Message.TransferredBytes = state.Message.TotalBytes;
            state.Message.State = ChatMessageTransferState.Completed;
            SendDeliveryAck(link.Transport, msgId);
            MessageUpdated?.Invoke(state.Message);
            WakeWindowOnIncomingMessage(ctx);
        }
        else
        {
            // On mismatch or error, no ack is sent; the file is deleted and any memory data
            // scrubbed.
            TryDeleteFileSilent(state.Message.EphemeralFilePath);
            state.Message.EphemeralFilePath = null;
            state.Message.ScrubMemory();
            state.Message.State = ChatMessageTransferState.Failed;
            MessageUpdated?.Invoke(state.Message);
        }
    }

    #endregion

    #region Send path

    /// <summary>
    /// Sends one text frame. Input is trimmed and capped at 16 384 chars. The message is listed as
    /// Sending before the send and marked Delivered as soon as the frame is handed to the
    /// transport; the peer's ack sets Delivered again later.
    /// </summary>
    public async Task<bool> SendTextAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var trimmed = text.Trim();
        if (trimmed.Length > MaxTextChars)
            trimmed = trimmed[..MaxTextChars];

        ActiveTransportLink? link;
        lock (_sync) link = _link;
        if (link == null || !link.Connected)
            return false;

        var msgId = Guid.NewGuid();
        var ts = DateTimeOffset.UtcNow;
        var utf8 = Encoding.UTF8.GetBytes(trimmed);
        // The UTF-8 body is capped at 65 504 bytes, so the 25-byte header plus text stays inside
        // the peer's 64 KiB receive buffer.
        if (utf8.Length > MaxPacketBodyBytes - 32)
            return false;

        var frame = new byte[1 + 16 + 8 + utf8.Length];
        frame[0] = FrameTextMessage;
        msgId.TryWriteBytes(frame.AsSpan(1, 16));
        BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(17, 8), ts.ToUnixTimeMilliseconds());
        utf8.CopyTo(frame, 1 + 16 + 8);

        var msg = new EphemeralChatMessage
        {
            Id = msgId,
            IsOutgoing = true,
            Kind = ChatMessageKind.Text,
            TimestampUtc = ts,
            Text = trimmed,
            State = ChatMessageTransferState.Sending
        };
        AddMessageIfNew(msg);

        var ok = await SendFrameWithBackpressureAsync(link, frame, link.Cts.Token);
        msg.State = ok ? ChatMessageTransferState.Delivered : ChatMessageTransferState.Failed;
        MessageUpdated?.Invoke(msg);
        return ok;
    }

    /// <summary>
    /// Voice data must be 44 bytes to 4 MiB. The array is cloned so the message owns its bytes and
    /// can scrub them later. The duration is clamped to 500..60 000 ms.
    /// </summary>
    public async Task<bool> SendVoiceAsync(byte[] wavBytes, int durationMs)
    {
        if (wavBytes == null || wavBytes.Length < 44 || wavBytes.Length > MaxVoiceBytes)
            return false;
        ActiveTransportLink? link;
        lock (_sync) link = _link;
        if (link == null || !link.Connected)
            return false;

        var data = (byte[])wavBytes.Clone();
        var msg = new EphemeralChatMessage
        {
            Id = Guid.NewGuid(),
            IsOutgoing = true,
            Kind = ChatMessageKind.Voice,
            TimestampUtc = DateTimeOffset.UtcNow,
            FileName = "voice.wav",
            MimeType = "audio/wav",
            TotalBytes = data.Length,
            TransferredBytes = 0,
            DurationMs = Math.Clamp(durationMs, 500, 60_000),
            MemoryData = data,
            State = ChatMessageTransferState.Sending
        };
        AddMessageIfNew(msg);
        return await SendMemoryMediaAsync(link, msg, data);
    }

    /// <summary>
    /// Sends an image from memory; the caller's array is cloned, and the display name is sanitized
    /// with the image default "image.png".
    /// </summary>
    public async Task<bool> SendImageBytesAsync(byte[] imageBytes, string fileName, string mimeType)
    {
        if (imageBytes == null || imageBytes.Length == 0 || imageBytes.Length > MaxImageBytes)
            return false;
        ActiveTransportLink? link;
        lock (_sync) link = _link;
        if (link == null || !link.Connected)
            return false;

        var data = (byte[])imageBytes.Clone();
        var msg = new EphemeralChatMessage
        {
            Id = Guid.NewGuid(),
            IsOutgoing = true,
            Kind = ChatMessageKind.Image,
            TimestampUtc = DateTimeOffset.UtcNow,
            FileName = SanitizeDisplayFileName(fileName, ChatMessageKind.Image),
            MimeType = mimeType,
            TotalBytes = data.Length,
            TransferredBytes = 0,
            MemoryData = data,
            State = ChatMessageTransferState.Sending
        };
        AddMessageIfNew(msg);
        return await SendMemoryMediaAsync(link, msg, data);
    }

    /// <summary>
    /// Streams a file from disk without loading it whole, except for images, which go through
    /// SendImageBytesAsync. Returns a reason code; on success the reason is null.
    /// </summary>
    public async Task<(bool ok, string reason)> SendLocalFileAsync(string filePath, ChatMessageKind? forcedKind = null)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return (false, "FILE_NOT_FOUND");

        ActiveTransportLink? link;
        lock (_sync) link = _link;
        if (link == null || !link.Connected)
            return (false, "NOT_CONNECTED");

        var info = new FileInfo(filePath);
        if (info.Length <= 0)
            return (false, "EMPTY_FILE");

        var ext = info.Extension;
        // Without a forced kind, the kind comes from the extension and size, so an oversized image
        // is classified as File and gets the 512 MiB cap.
        var kind = forcedKind ?? ClassifyFileKind(ext, info.Length);
        var limit = kind == ChatMessageKind.Image ? MaxImageBytes : MaxFileOrVideoBytes;
        if (info.Length > limit)
            return (false, "FILE_TOO_LARGE");

        // Images are sent as an in-memory blob.
        if (kind == ChatMessageKind.Image)
        {
            // The read copy is zeroed after sending, because SendImageBytesAsync keeps its own
            // clone in the message.
            var imageBytes = await File.ReadAllBytesAsync(filePath, link.Cts.Token);
            var ok = await SendImageBytesAsync(imageBytes, info.Name, GuessMimeType(ext));
            CryptographicOperations.ZeroMemory(imageBytes);
            return ok ? (true, null!) : (false, "SEND_FAILED");
        }

        var msgId = Guid.NewGuid();
        // For outgoing messages EphemeralFilePath is the user's own file; eviction and session
        // cleanup never delete outgoing paths.
        var outgoingMsg = new EphemeralChatMessage
        {
            Id = msgId,
            IsOutgoing = true,
            Kind = kind,
            TimestampUtc = DateTimeOffset.UtcNow,
            FileName = SanitizeDisplayFileName(info.Name, kind),
            MimeType = GuessMimeType(ext),
            TotalBytes = info.Length,
            TransferredBytes = 0,
            EphemeralFilePath = filePath,
            State = ChatMessageTransferState.Sending
        };
        AddMessageIfNew(outgoingMsg);

        // Linked to the link's token, so either CancelOutgoingTransfer or link teardown cancels
        // the transfer.
        using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(link.Cts.Token);
        _outgoingCts[msgId] = sendCts;
        try
        {
            var startFrame = BuildMediaStartFrame(outgoingMsg);
            if (!await SendFrameWithBackpressureAsync(link, startFrame, sendCts.Token))
            {
                outgoingMsg.State = ChatMessageTransferState.Failed;
                MessageUpdated?.Invoke(outgoingMsg);
                return (false, "SEND_FAILED");
            }

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Opened with FileShare.ReadWrite, so another process may change the file mid-send.
            // Reads never ask beyond the size measured at start, and a shorter file ends in
            // READ_TRUNCATED.
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, MaxPacketBodyBytes, useAsync: true);
            var buf = new byte[ChunkPayloadSize];
            uint chunkIdx = 0;
            long offset = 0;
            // A 40 000-byte file goes out as chunks 0, 1 and 2 of 16 384, 16 384 and 7 232 bytes,
            // followed by the end frame with the hash of all three.
            while (offset < outgoingMsg.TotalBytes)
            {
                sendCts.Token.ThrowIfCancellationRequested();
                var read = await stream.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, outgoingMsg.TotalBytes - offset)), sendCts.Token);
                // A read of zero means the file ended early; the loop stops and the size check
                // below reports it.
                if (read <= 0)
                    break;
                hasher.AppendData(buf, 0, read);

                var frame = BuildMediaChunkFrame(msgId, chunkIdx, buf.AsSpan(0, read));
                if (!await SendFrameWithBackpressureAsync(link, frame, sendCts.Token))
                {
                    outgoingMsg.State = ChatMessageTransferState.Failed;
                    MessageUpdated?.Invoke(outgoingMsg);
                    return (false, "SEND_FAILED");
                }

                chunkIdx++;
                offset += read;
                outgoingMsg.TransferredBytes = offset;
                if (offset == outgoingMsg.TotalBytes || (chunkIdx & 0x07) == 0)
                    MessageUpdated?.Invoke(outgoingMsg);
            }

            // A cancel frame tells the receiver to discard its partial data instead of waiting for
            // an end frame.
            if (offset != outgoingMsg.TotalBytes)
            {
                SendCancelFrame(link.Transport, msgId);
                outgoingMsg.State = ChatMessageTransferState.Failed;
                MessageUpdated?.Invoke(outgoingMsg);
                return (false, "READ_TRUNCATED");
            }

            // The hash covers exactly the bytes sent, matching what the receiver appends chunk by
            // chunk.
            var sha = hasher.GetHashAndReset();
            var endFrame = BuildMediaEndFrame(msgId, sha);
            var endOk = await SendFrameWithBackpressureAsync(link, endFrame, sendCts.Token);
            outgoingMsg.State = endOk ? ChatMessageTransferState.Delivered : ChatMessageTransferState.Failed;
            MessageUpdated?.Invoke(outgoingMsg);
            return endOk ? (true, null!) : (false, "SEND_FAILED");
        }
        catch (OperationCanceledException)
        {
            // Reached through CancelOutgoingTransfer or link teardown. After teardown,
            // SendRawChatFrame refuses to send, so the cancel frame reaches the peer only while
            // the link is still current.
            SendCancelFrame(link.Transport, msgId);
            outgoingMsg.State = ChatMessageTransferState.Canceled;
            MessageUpdated?.Invoke(outgoingMsg);
            return (false, "CANCELED");
        }
        catch
        {
            SendCancelFrame(link.Transport, msgId);
            outgoingMsg.State = ChatMessageTransferState.Failed;
            MessageUpdated?.Invoke(outgoingMsg);
            return (false, "SEND_FAILED");
        }
        finally
        {
            // Unregistered on every exit; the using declaration then disposes the source.
            _outgoingCts.TryRemove(msgId, out _);
        }
    }

    /// <summary>
    /// Does nothing for unknown or finished ids; text messages are never registered, so they cannot
    /// be cancelled.
    /// </summary>
    public void CancelOutgoingTransfer(Guid messageId)
    {
        if (_outgoingCts.TryGetValue(messageId, out var cts))
        {
            try { cts.Cancel(); } catch { }
        }
    }

    /// <summary>
    /// Same start, chunks and end sequence as SendLocalFileAsync, but sliced from an in-memory
    /// array.
    /// </summary>
    private async Task<bool> SendMemoryMediaAsync(ActiveTransportLink link, EphemeralChatMessage msg, byte[] data)
    {
        using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(link.Cts.Token);
        _outgoingCts[msg.Id] = sendCts;
        try
        {
            var startFrame = BuildMediaStartFrame(msg);
            if (!await SendFrameWithBackpressureAsync(link, startFrame, sendCts.Token))
            {
                msg.State = ChatMessageTransferState.Failed;
                MessageUpdated?.Invoke(msg);
                return false;
            }

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var offset = 0;
            uint chunkIdx = 0;
            while (offset < data.Length)
            {
                sendCts.Token.ThrowIfCancellationRequested();
                // A 4 MiB voice clip is sent as 256 chunks of 16 384 bytes, and a 24 MiB image as
                // 1 536.
                var len = Math.Min(ChunkPayloadSize, data.Length - offset);
                hasher.AppendData(data, offset, len);

                var frame = BuildMediaChunkFrame(msg.Id, chunkIdx, data.AsSpan(offset, len));
                if (!await SendFrameWithBackpressureAsync(link, frame, sendCts.Token))
                {
                    msg.State = ChatMessageTransferState.Failed;
                    MessageUpdated?.Invoke(msg);
                    return false;
                }
                chunkIdx++;
                offset += len;
                msg.TransferredBytes = offset;
                // The index has already been incremented here, so progress fires after chunks 7,
                // 15 and so on, and after the final chunk.
                if (offset == data.Length || (chunkIdx & 0x07) == 0)
                    MessageUpdated?.Invoke(msg);
            }

            var sha = hasher.GetHashAndReset();
            var endFrame = BuildMediaEndFrame(msg.Id, sha);
            var endOk = await SendFrameWithBackpressureAsync(link, endFrame, sendCts.Token);
            msg.State = endOk ? ChatMessageTransferState.Delivered : ChatMessageTransferState.Failed;
            MessageUpdated?.Invoke(msg);
            return endOk;
        }
        catch (OperationCanceledException)
        {
            SendCancelFrame(link.Transport, msg.Id);
            msg.State = ChatMessageTransferState.Canceled;
            MessageUpdated?.Invoke(msg);
            return false;
        }
        catch
        {
            SendCancelFrame(link.Transport, msg.Id);
            msg.State = ChatMessageTransferState.Failed;
            MessageUpdated?.Invoke(msg);
            return false;
        }
        finally
        {
            _outgoingCts.TryRemove(msg.Id, out _);
        }
    }

    /// <summary>
    /// Waits while Osmium_TransportGetKcpWaitSnd reports 96 or more, checking every 8 ms. After 15
    /// 000 ms of counted waits (1 875 polls) it gives up with false. Cancellation during a wait
    /// throws from Task.Delay rather than returning false.
    /// </summary>
    private async Task<bool> SendFrameWithBackpressureAsync(ActiveTransportLink link, byte[] frame, CancellationToken ct)
    {
        // Conservative KCP send-window backpressure: avoid unbounded queue growth on slow NAT links.
        const int maxWaitMs = 15000;
        var waitedMs = 0;
        while (!ct.IsCancellationRequested && link.Connected)
        {
            var waiting = NativeMethods.Osmium_TransportGetKcpWaitSnd(link.Transport);
            if (waiting < 96)
                break;
            if (waitedMs >= maxWaitMs)
                return false;
            await Task.Delay(8, ct);
            waitedMs += 8;
        }

        // Cancellation or disconnect observed right after the wait loop also yields false.
        if (ct.IsCancellationRequested || !link.Connected)
            return false;

        return SendRawChatFrame(link.Transport, frame);
    }

    /// <summary>
    /// Sends only when the handle belongs to the current, connected link, so frames aimed at a
    /// replaced link are dropped. Returns whether the native send reported nonzero.
    /// </summary>
    private bool SendRawChatFrame(IntPtr transport, byte[] frame)
    {
        if (transport == IntPtr.Zero || frame.Length == 0)
            return false;

        lock (_sendLock)
        {
            if (_link == null || _link.Transport != transport || !_link.Connected)
                return false;
            return NativeMethods.Osmium_TransportSendPacket(transport, PacketTypeChatData, frame, frame.Length) != 0;
        }
    }

    /// <summary>
    /// The ack is 17 bytes, type plus message id; its send result is not checked.
    /// </summary>
    private void SendDeliveryAck(IntPtr transport, Guid msgId)
    {
        var frame = new byte[1 + 16];
        frame[0] = FrameDeliveryAck;
        msgId.TryWriteBytes(frame.AsSpan(1, 16));
        SendRawChatFrame(transport, frame);
    }

    private void SendCancelFrame(IntPtr transport, Guid msgId)
    {
        var frame = new byte[1 + 16];
        frame[0] = FrameMediaCancel;
        msgId.TryWriteBytes(frame.AsSpan(1, 16));
        SendRawChatFrame(transport, frame);
    }

    /// <summary>
    /// Layout matches HandleIncomingMediaStart. Name bytes are capped at 512 and mime bytes at 128.
    /// With "a.png" and "image/png" the frame is 1+16+8+1+4+8+2+5+2+9 = 56 bytes.
    /// </summary>
    private static byte[] BuildMediaStartFrame(EphemeralChatMessage msg)
    {
        var nameBytes = Encoding.UTF8.GetBytes(msg.FileName);
        if (nameBytes.Length > 512)
            nameBytes = nameBytes[..512];
        var mimeBytes = Encoding.UTF8.GetBytes(msg.MimeType);
        if (mimeBytes.Length > 128)
            mimeBytes = mimeBytes[..128];

        var total = 1 + 16 + 8 + 1 + 4 + 8 + 2 + nameBytes.Length + 2 + mimeBytes.Length;
        var frame = new byte[total];
        var o = 0;
        frame[o++] = FrameMediaStart;
        msg.Id.TryWriteBytes(frame.AsSpan(o, 16)); o += 16;
        BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(o, 8), msg.TimestampUtc.ToUnixTimeMilliseconds()); o += 8;
        frame[o++] = (byte)msg.Kind;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(o, 4), msg.DurationMs); o += 4;
        BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(o, 8), msg.TotalBytes); o += 8;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(o, 2), (ushort)nameBytes.Length); o += 2;
        nameBytes.CopyTo(frame, o); o += nameBytes.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(o, 2), (ushort)mimeBytes.Length); o += 2;
        mimeBytes.CopyTo(frame, o);
        return frame;
    }

    /// <summary>
    /// Index is little-endian at offset 17, and the payload starts at offset 21.
    /// </summary>
    private static byte[] BuildMediaChunkFrame(Guid msgId, uint chunkIdx, ReadOnlySpan<byte> data)
    {
        var frame = new byte[1 + 16 + 4 + data.Length];
        frame[0] = FrameMediaChunk;
        msgId.TryWriteBytes(frame.AsSpan(1, 16));
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(17, 4), chunkIdx);
        data.CopyTo(frame.AsSpan(21));
        return frame;
    }

    /// <summary>
    /// The end frame is 49 bytes: type, id and the 32-byte SHA-256 the receiver compares against
    /// its own.
    /// </summary>
    private static byte[] BuildMediaEndFrame(Guid msgId, byte[] sha256)
    {
        var frame = new byte[1 + 16 + 32];
        frame[0] = FrameMediaEnd;
        msgId.TryWriteBytes(frame.AsSpan(1, 16));
        sha256.AsSpan(0, 32).CopyTo(frame.AsSpan(17, 32));
        return frame;
    }

    #endregion

    #region Message bookkeeping

    /// <summary>
    /// Returns false for an id already in the index, which dedupes retransmitted frames. When the
    /// list passes 500 entries, the oldest is evicted: message 501 pushes out message 1, whose data
    /// is scrubbed, and whose file is deleted if it was incoming.
    /// </summary>
    private bool AddMessageIfNew(EphemeralChatMessage msg)
    {
        EphemeralChatMessage? evicted = null;
        lock (_sync)
        {
            if (!_messageById.TryAdd(msg.Id, msg))
                return false;
            _messages.Add(msg);

            if (_messages.Count > MaxMessagesPerSession)
            {
                evicted = _messages[0];
                _messages.RemoveAt(0);
                _messageById.Remove(evicted.Id);
            }
        }

        if (evicted != null)
        {
            // Outgoing paths point at the user's own files, so only incoming temp files are
            // deleted on eviction.
            var path = evicted.IsOutgoing ? null : evicted.EphemeralFilePath;
            evicted.ScrubMemory();
            TryDeleteFileSilent(path);
        }

        MessageAdded?.Invoke(msg);
        return true;
    }

    /// <summary>
    /// Raised for each new incoming text, each media start, and each completed media transfer, but
    /// only while chat is enabled locally.
    /// </summary>
    private void WakeWindowOnIncomingMessage(RemoteChatSessionContext ctx)
    {
        if (_settings.Settings.EnableRemoteChat)
        {
            WindowPopupRequested?.Invoke(new ChatWindowPopupEventArgs
            {
                TriggeredByPeer = true,
                PeerName = ctx.PeerName,
                IsLocalHost = ctx.IsHost
            });
        }
    }

    #endregion

    #region Teardown

    private bool IsCurrentGeneration(long gen)
    {
        // A disposed service treats every generation as stale, so pending steps stop once Dispose
        // has run.
        lock (_sync) return !_disposed && _generation == gen;
    }

    private void SetConnectionState(RemoteChatConnectionState state, int route, string detail)
    {
        lock (_sync)
        {
            _connectionState = state;
            _connectedRoute = route;
            _statusDetail = detail;
        }
        ConnectionStateChanged?.Invoke(state, route, detail);
    }

    /// <summary>
    /// The generation bump invalidates every pending step of the old link before the link is
    /// released, and the native cleanup runs outside the lock.
    /// </summary>
    private void TearDownCurrentLink(RemoteChatConnectionState nextState, string detail)
    {
        ActiveTransportLink? link;
        lock (_sync)
        {
            _generation++;
            link = _link;
            _link = null;
            _connectionState = nextState;
            _connectedRoute = 0;
            _statusDetail = detail;
        }
        DestroyTransportLinkAsync(link);
        ConnectionStateChanged?.Invoke(nextState, 0, detail);
    }

    /// <summary>
    /// Must be called with _sync held; it does not bump the generation, so callers do that
    /// themselves.
    /// </summary>
    private void TearDownLinkLocked()
    {
        var old = _link;
        _link = null;
        if (old != null)
            DestroyTransportLinkAsync(old);
    }

    /// <summary>
    /// Marks the link disconnected, cancels it and closes the transport at once. In the background
    /// it waits up to 1.5 s each for the punch task and the receive thread, then destroys the
    /// handle and disposes the token source. Destroying last keeps the handle valid while those
    /// threads may still be using it.
    /// </summary>
    private static void DestroyTransportLinkAsync(ActiveTransportLink? link)
    {
        if (link == null)
            return;

        link.Connected = false;
        try { link.Cts.Cancel(); } catch { }
        try { NativeMethods.Osmium_CloseTransport(link.Transport); } catch { }

        _ = Task.Run(() =>
        {
            try
            {
                if (link.PunchTask is { IsCompleted: false } pt)
                    pt.Wait(1500);
                // Skips the join when running on the receive thread itself, so a thread never
                // waits on itself.
                if (link.ReceiveThread is { IsAlive: true } rx && !ReferenceEquals(rx, Thread.CurrentThread))
                    rx.Join(1500);
            }
            catch
            {
            }
            finally
            {
                try { NativeMethods.Osmium_DestroyTransport(link.Transport); } catch { }
                try { link.Cts.Dispose(); } catch { }
            }
        });
    }

    /// <summary>
    /// Clears the whole session: context, link, messages, in-flight transfers and the temp
    /// directory. The state is swapped out under _sync first; the slow cleanup runs afterwards,
    /// outside the lock.
    /// </summary>
    public void DestroyCurrentSession()
    {
        ActiveTransportLink? link;
        string? tempDir;
        List<EphemeralChatMessage> staleMessages;

        lock (_sync)
        {
            _generation++;
            _context = null;
            link = _link;
            _link = null;
            tempDir = _sessionTempDir;
            _sessionTempDir = null;
            _connectionState = RemoteChatConnectionState.Idle;
            _connectedRoute = 0;
            _statusDetail = string.Empty;
            staleMessages = new List<EphemeralChatMessage>(_messages);
            _messages.Clear();
            _messageById.Clear();
        }

        // Cancels outgoing sends; each one then reports Canceled and unregisters itself.
        foreach (var kv in _outgoingCts)
        {
            try { kv.Value.Cancel(); } catch { }
        }
        _outgoingCts.Clear();

        // Incoming sinks are closed here; their files go with the temp directory deleted below.
        foreach (var kv in _incomingMedia)
        {
            if (_incomingMedia.TryRemove(kv.Key, out var st))
                st.Dispose();
        }

        // Exceptions from SessionDestroyed handlers are swallowed, so cleanup continues
        // regardless.
        try { SessionDestroyed?.Invoke(); } catch { }
        DestroyTransportLinkAsync(link);

        // Scrubs the data of messages removed from the list, so RAM-held media does not outlive
        // the session.
        foreach (var m in staleMessages)
            m.ScrubMemory();

        if (!string.IsNullOrWhiteSpace(tempDir))
            DeleteDirectoryWithRetry(tempDir);

        ConnectionStateChanged?.Invoke(RemoteChatConnectionState.Idle, 0, string.Empty);
    }

    /// <summary>
    /// Creates the directory on first use and recreates it if it was removed from outside during
    /// the session; runs under _sync so concurrent starts share one directory.
    /// </summary>
    private string EnsureSessionTempDir()
    {
        lock (_sync)
        {
            if (!string.IsNullOrWhiteSpace(_sessionTempDir) && Directory.Exists(_sessionTempDir))
                return _sessionTempDir!;

            var dir = Path.Combine(_ephemeralRootDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            _sessionTempDir = dir;
            return dir;
        }
    }

    /// <summary>
    /// Deletes the whole ephemeral root recursively and ignores any failure.
    /// </summary>
    private void SweepOrphanedEphemeralDirectories()
    {
        try
        {
            if (Directory.Exists(_ephemeralRootDir))
                Directory.Delete(_ephemeralRootDir, recursive: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Up to 12 attempts run in the background with 75 ms after each failure, about 825 ms of
    /// waiting in total. This covers deletes that throw while a file in the directory is still held
    /// open.
    /// </summary>
    private static void DeleteDirectoryWithRetry(string path)
    {
        _ = Task.Run(async () =>
        {
            for (var i = 0; i < 12; i++)
            {
                try
                {
                    if (!Directory.Exists(path))
                        break;
                    Directory.Delete(path, recursive: true);
                    break;
                }
                catch
                {
                    await Task.Delay(75);
                }
            }
        });
    }

    /// <summary>
    /// Null or blank paths are ignored, as are all delete errors.
    /// </summary>
    private static void TryDeleteFileSilent(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Peer timestamps outside the fixed open range, or any that throw on conversion, are replaced
    /// by the local current time.
    /// </summary>
    private static DateTimeOffset SafeTimestamp(long unixMs)
    {
        try
        {
            if (unixMs > 946_684_800_000L && unixMs < 4_102_444_800_000L)
                return DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
        }
        catch
        {
        }
        return DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Allows a dot followed by 1 to 8 ASCII letters or digits.
    /// </summary>
    private static readonly Regex SafeExtensionRegex = new(@"^\.[a-zA-Z0-9]{1,8}$", RegexOptions.Compiled);
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp"
    };
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".webm", ".mkv", ".avi", ".wmv", ".m4v"
    };

    /// <summary>
    /// Video extensions win regardless of size, and images count as Image only up to 24 MiB.
    /// Matching ignores case, so ".PNG" at 30 MiB becomes File.
    /// </summary>
    public static ChatMessageKind ClassifyFileKind(string extension, long fileSizeBytes)
    {
        if (VideoExtensions.Contains(extension))
            return ChatMessageKind.Video;
        if (ImageExtensions.Contains(extension) && fileSizeBytes <= MaxImageBytes)
            return ChatMessageKind.Image;
        return ChatMessageKind.File;
    }

    /// <summary>
    /// Keeps only the final path segment, drops control characters, DEL and invalid file-name
    /// characters, stops after 180 kept chars, and trims dots and spaces. A name such as "..." ends
    /// up empty and becomes the kind's default, such as "file.bin".
    /// </summary>
    private static string SanitizeDisplayFileName(string? raw, ChatMessageKind kind)
    {
        var baseName = Path.GetFileName(raw?.Trim() ?? string.Empty);
        var sb = new StringBuilder(baseName.Length);
        var invalid = Path.GetInvalidFileNameChars();
        foreach (var c in baseName)
        {
            if (c >= 32 && c != 127 && Array.IndexOf(invalid, c) < 0)
            {
                sb.Append(c);
                if (sb.Length >= 180)
                    break;
            }
        }

        var clean = sb.ToString().Trim('.', ' ');
        if (string.IsNullOrWhiteSpace(clean))
        {
            clean = kind switch
            {
                ChatMessageKind.Voice => "voice.wav",
                ChatMessageKind.Image => "image.png",
                ChatMessageKind.Video => "video.mp4",
                _ => "file.bin"
            };
        }
        return clean;
    }

    /// <summary>
    /// ".Jpeg" becomes ".jpeg", while an empty value or one failing the pattern, such as
    /// ".verylongext", becomes ".bin".
    /// </summary>
    private static string SanitizeExtension(string? ext)
    {
        if (string.IsNullOrWhiteSpace(ext))
            return ".bin";
        var e = ext.Trim();
        if (!SafeExtensionRegex.IsMatch(e))
            return ".bin";
        return e.ToLowerInvariant();
    }

    /// <summary>
    /// Case-insensitive and null-safe; unknown extensions map to application/octet-stream.
    /// </summary>
    private static string GuessMimeType(string ext)
    {
        return (ext ?? string.Empty).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".mp4" or ".m4v" => "video/mp4",
            ".mov" => "video/quicktime",
            ".webm" => "video/webm",
            ".mkv" => "video/x-matroska",
            ".avi" => "video/x-msvideo",
            ".wmv" => "video/x-ms-wmv",
            ".wav" => "audio/wav",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Per-transfer receive state. HandleIncomingMediaStart sets exactly one of the memory buffer
    /// and the file stream. Dispose closes the sinks and hasher but does not delete the file;
    /// callers do that when needed.
    /// </summary>
    private sealed class IncomingMediaState : IDisposable
    {
        public required EphemeralChatMessage Message { get; init; }
        public MemoryStream? MemoryBuffer { get; init; }
        public FileStream? FileStream { get; init; }
        /// <summary>
        /// Each transfer gets its own SHA-256, fed chunk by chunk and finished in
        /// HandleIncomingMediaEnd.
        /// </summary>
        public IncrementalHash Hasher { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public uint NextChunkIndex { get; set; }
        public long ReceivedBytes { get; set; }

        public void Dispose()
        {
            Hasher.Dispose();
            MemoryBuffer?.Dispose();
            FileStream?.Dispose();
        }
    }

    /// <summary>
    /// One transport attempt. The flags move from WaitingForAccept (initiator only) to
    /// PunchingStarted to Connected, and they are read from several threads. Route and
    /// ActiveEndpoint are set once the connection is made.
    /// </summary>
    private sealed class ActiveTransportLink
    {
        public required long Generation { get; init; }
        public required IntPtr Transport { get; init; }
        public required string LocalCandidatesJson { get; init; }
        public required CancellationTokenSource Cts { get; init; }
        public bool WaitingForAccept { get; set; }
        public bool PunchingStarted { get; set; }
        public bool Connected { get; set; }
        public int Route { get; set; }
        public string ActiveEndpoint { get; set; } = string.Empty;
        public Thread? ReceiveThread { get; set; }
        public Task? KeepaliveTask { get; set; }
        public Task? PunchTask { get; set; }
    }

    /// <summary>
    /// _disposed is set under _sync first, so pending steps see a stale generation. Then the event
    /// handlers are removed, the session is destroyed, and the ephemeral root is swept.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
        }

        _coordinator.RemoteChatContextChanged -= OnRemoteChatContextChanged;
        _signaling.ChatSignalReceived -= OnChatSignalReceived;
        DestroyCurrentSession();
        SweepOrphanedEphemeralDirectories();
    }

    #endregion
}
