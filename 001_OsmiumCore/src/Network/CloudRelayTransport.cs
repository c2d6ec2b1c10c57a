/*
 * Tunnels the native transport's packets over a WebSocket relay. The native layer hands each
 * outgoing packet to OnNativeSendRelay, which copies it into a control, audio or video queue, and
 * a single send loop drains those queues in that priority order into length-prefixed binary
 * batches. A receive loop reassembles incoming messages, pushes binary batches straight into the
 * native transport, and handles JSON text for peer readiness and flow-control acks. When signaling
 * supplies a route allocation, FollowAllocationsAsync owns the connection: it verifies each node,
 * watches for silence or a newer route, and rebuilds the socket and per-route state before moving
 * on. Dispose cancels everything, waits briefly for the tasks and returns pooled buffers.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Osmium.Core.Interop;
using Osmium.Core.Services;

namespace Osmium.Core.Network;

/// <summary>
/// Native-to-native ciphertext tunnelled through osmium-relay (raw WebSocket path).
/// </summary>
public sealed class CloudRelayTransport : IDisposable
{
    /// <summary>
    /// Seconds that RecoverRelayAsync keeps re-sending failure and fallback signals before it gives
    /// up and returns null.
    /// </summary>
    public const int RecoveryTimeoutSeconds = 30;
    /// <summary>
    /// Largest packet OnNativeSendRelay accepts; bigger ones return 0 to the native caller. It must
    /// stay at or below 65535 because every packet is framed with a 16-bit length prefix.
    /// </summary>
    const int MaxPacketBytes = 32 * 1024;
    /// <summary>
    /// A packet is added to the current batch only while the batch stays within this size. A 32 KiB
    /// packet plus its 2-byte prefix always fits into an empty batch, so no packet is ever refused
    /// for size here.
    /// </summary>
    const int MaxBatchPayloadBytes = MaxPacketBytes + 3 * 1024;
    /// <summary>
    /// Default video queue budget. Input-priority chunks are allowed twice whatever budget is
    /// currently configured.
    /// </summary>
    const int DefaultMaxQueuedVideoBytes = 512 * 1024;        // ~0.25 s at 16 Mbps
    /// <summary>
    /// Starting window for RelaySendWindow, which only the host consults and only while the relay
    /// reports flow control.
    /// </summary>
    const int DefaultMaxSendWindowBytes = 1024 * 1024;        // bufferbloat ceiling; input latency is controlled by dropping old video
    /// <summary>
    /// Default time WaitForRelaySilenceAsync tolerates with no incoming message before the current
    /// route is abandoned.
    /// </summary>
    const int DefaultSilenceTimeoutMs = 4000;
    const int MaxQueuedAudioPackets = 8;                       // ~160 ms
    /// <summary>
    /// Reassembled multi-part messages larger than this are discarded whole and counted as
    /// overflows.
    /// </summary>
    const int MaxIncomingFrameBytes = 128 * 1024;
    /// <summary>
    /// Send and receive buffer size for every TCP socket the connect callback creates.
    /// </summary>
    const int SocketBufferBytes = 1024 * 1024;
    /// <summary>
    /// The localRole value that makes this side the host; any other value is treated as a client.
    /// </summary>
    const int RelayRoleHost = 2;
    /// <summary>
    /// dropGroupId values from native: 0 means control, -1 audio, -2 or lower input priority, and
    /// positive values are video groups.
    /// </summary>
    const int DropGroupControl = 0;
    const int DropGroupAudio = -1;
    const int DropGroupInputPriority = -2;
    /// <summary>
    /// Process-wide tuning values, read with Volatile when used. A new send window is only built
    /// per route, so a changed window limit applies from the next route onward, while the queue
    /// budget and silence timeout apply on their next read.
    /// </summary>
    private static int s_maxQueuedVideoBytes = DefaultMaxQueuedVideoBytes;
    private static int s_maxSendWindowBytes = DefaultMaxSendWindowBytes;
    private static int s_silenceTimeoutMs = DefaultSilenceTimeoutMs;
    /// <summary>
    /// Maps host names to IPv4 addresses and is shared by all instances. Entries expire 300,000 ms
    /// (five minutes) after a lookup, and host names compare case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (IPAddress[] Addresses, long ExpiresTick)> RelayDnsCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Takes kilobytes for both byte limits and clamps all three values. For example, 64 KB of
    /// video becomes 128 * 1024 = 131072 bytes, and a 20000 ms silence timeout becomes 15000.
    /// </summary>
    public static void ConfigureAdvancedTuning(int maxQueuedVideoKb, int maxSendWindowKb, int silenceTimeoutMs)
    {
        Volatile.Write(ref s_maxQueuedVideoBytes, Math.Clamp(maxQueuedVideoKb, 128, 2048) * 1024);
        Volatile.Write(ref s_maxSendWindowBytes, Math.Clamp(maxSendWindowKb, 256, 4096) * 1024);
        Volatile.Write(ref s_silenceTimeoutMs, Math.Clamp(silenceTimeoutMs, 2000, 15000));
    }

    /// <summary>
    /// Opaque native handle passed to every Osmium_* call; it is never released here.
    /// </summary>
    readonly nint _nativeTransport;
    readonly LoggingService _log;
    readonly string _relayLabel;
    /// <summary>
    /// Replaced with a fresh socket on each route change in FollowAllocationsAsync, because a
    /// ClientWebSocket can only be connected once.
    /// </summary>
    ClientWebSocket _ws = CreateSocket();
    /// <summary>
    /// Cancelled only by Dispose, and linked into every connection and route token.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Completes true once the relay path is bound to native, and false on close, timeout or
    /// dispose. It is recreated per route because a completed source cannot be reset.
    /// </summary>
    TaskCompletionSource<bool> _peerReadyTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Control packets are never dropped, unlike audio and video. The concurrent queue lets the
    /// native thread enqueue without a lock.
    /// </summary>
    readonly ConcurrentQueue<(byte[] Data, int Length)> _ctrlQueue = new();
    readonly object _audioQueueLock = new();
    readonly Queue<(byte[] Data, int Length)> _audioQueue = new();
    readonly object _videoQueueLock = new();
    /// <summary>
    /// Each chunk records its group id and enqueue tick, so whole groups can be dropped together
    /// and stale video skipped under flow control.
    /// </summary>
    readonly Queue<(byte[] Data, int Length, int GroupId, long EnqueueTick)> _videoQueue = new();
    /// <summary>
    /// Host-side byte window. Sent is charged for each batch, and Acknowledge from relay_ack
    /// messages reopens it.
    /// </summary>
    RelaySendWindow _sendWindow = new(Volatile.Read(ref s_maxSendWindowBytes));
    /// <summary>
    /// Its maximum count of 1 collapses pending work into one wake-up. _signalPending prevents a
    /// second Release, which would throw on a full semaphore.
    /// </summary>
    readonly SemaphoreSlim _sendSignal = new(0, 1);
    /// <summary>
    /// Set after AuthenticateNodeAsync succeeds. While set, peer-ready messages must carry this
    /// routeId, and binary data before readiness ends the receive loop.
    /// </summary>
    string? _authenticatedRouteId;
    /// <summary>
    /// Mirrors _audioQueue.Count so the send loop can test for audio without taking the lock.
    /// </summary>
    int _queuedAudioCount;
    /// <summary>
    /// Set from each relay_peer_ready message. It enables acks on the client, window checks on the
    /// host, and the 300 ms age limit for video.
    /// </summary>
    bool _flowControl;
    bool _isHost;
    /// <summary>
    /// Ack bookkeeping counted from _receivedAtRouteStart, so each route's acknowledged totals
    /// start at zero.
    /// </summary>
    long _lastAckBytes, _lastAckMs, _pendingAckBytes, _receivedAtRouteStart;
    /// <summary>
    /// 1 while a send-loop wake-up is outstanding, and reset by the loop when it wakes.
    /// </summary>
    int _signalPending;
    int _queuedVideoBytes;
    /// <summary>
    /// Id of the video group most recently dropped; later chunks with this id are discarded. Only
    /// the latest such group is remembered.
    /// </summary>
    int _droppedVideoGroupId;
    int _disposed;
    /// <summary>
    /// Held in a field so the delegate handed to native code stays reachable and is not collected
    /// while native may still call it.
    /// </summary>
    Interop.OsmiumRelaySendDelegate? _sendDelegate;
    Task? _sendTask, _recvTask, _routeTask;
    RelayConnectionInfo? _connectionInfo;

    // Batching diagnostics (logged every ~2 s).
    long _diagTxBytes, _diagDropPFrames, _diagEvictKeyframes, _diagRxBatches, _diagRxBytes, _diagRxOverflows, _diagPushFails, _diagMaxSendMs, _diagLastLogMs;
    /// <summary>
    /// Tick of the last WebSocket receive, compared against by WaitForRelaySilenceAsync.
    /// </summary>
    long _lastRelayReceiveMs;

    /// <summary>Connection metadata reported by the node, or null when unavailable.</summary>
    public RelayConnectionInfo? ConnectionInfo => Volatile.Read(ref _disposed) == 0 ? Volatile.Read(ref _connectionInfo) : null;

    /// <summary>
    /// True only while not disposed and the current socket is open. After a route change this
    /// reflects the new socket.
    /// </summary>
    public bool IsConnected => Volatile.Read(ref _disposed) == 0 && _ws.State == WebSocketState.Open;

    /// <summary>
    /// Received relay batches go straight to the native transport (Osmium_PushTransportRelayBatch),
    /// so no audio packet is ever held here to be read.
    /// </summary>
    public bool TryReadAudio(out byte[] packet)
    {
        packet = Array.Empty<byte>();
        return false;
    }

    /// <summary>Label used in logs: node metadata when available, otherwise the configured path.</summary>
    public string EndpointLabel
    {
        get
        {
            RelayConnectionInfo? info = ConnectionInfo;
            // Example: a location "X" with label "Relay" gives "X (Relay)", while an empty or
            // missing location gives just "Relay".
            return info?.Location is { Length: > 0 } location
                ? $"{location} ({_relayLabel})"
                : _relayLabel;
        }
    }

    public CloudRelayTransport(nint nativeTransport, string endpointLabel, LoggingService log)
    {
        _nativeTransport = nativeTransport;
        // A blank label falls back to "Relay" so log lines always name the endpoint.
        _relayLabel = string.IsNullOrWhiteSpace(endpointLabel) ? "Relay" : endpointLabel;
        _log = log;
    }

    static ClientWebSocket CreateSocket()
    {
        ClientWebSocket socket = new();
        // Client pings every 15 seconds keep idle relay connections alive.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        // Forces exactly HTTP/1.1, the version that carries the classic WebSocket upgrade
        // handshake.
        socket.Options.HttpVersion = HttpVersion.Version11;
        socket.Options.HttpVersionPolicy = HttpVersionPolicy.RequestVersionExact;
        socket.Options.DangerousDeflateOptions = null;  // no compression – payload is already encrypted
        // Keeps the status code and headers after a failed handshake so failure logs can include
        // them.
        socket.Options.CollectHttpResponseDetails = true;
        return socket;
    }

    /// <summary>Builds <c>wss://host/relay?sessionId=&amp;role=&amp;token=&amp;flow=1</c> (or <c>routeId=</c> instead of <c>token=</c>).</summary>
    public static Uri BuildRelayUri(string signalingServerUrl, string relayPath, string sessionId, string role, string relayToken, string? routeId = null)
    {
        // A blank path falls back to /relay.
        string path = string.IsNullOrWhiteSpace(relayPath) ? "/relay" : relayPath.Trim();
        // When a route id is given it replaces the token parameter. All values are URL-escaped, so
        // a route "r1" for role host yields sessionId=...&role=host&routeId=r1&flow=1.
        string authParam = routeId is null ? $"token={Uri.EscapeDataString(relayToken)}" : $"routeId={Uri.EscapeDataString(routeId)}";
        string query = $"sessionId={Uri.EscapeDataString(sessionId)}&role={Uri.EscapeDataString(role)}&{authParam}&flow=1";

        // An absolute path with a web or WebSocket scheme is used as the full relay address, and
        // the signaling URL is ignored.
        if (Uri.TryCreate(path, UriKind.Absolute, out Uri? absolute)
            && (string.Equals(absolute.Scheme, "ws", StringComparison.OrdinalIgnoreCase)
                || string.Equals(absolute.Scheme, "wss", StringComparison.OrdinalIgnoreCase)
                || string.Equals(absolute.Scheme, "http", StringComparison.OrdinalIgnoreCase)
                || string.Equals(absolute.Scheme, "https", StringComparison.OrdinalIgnoreCase)))
        {
            // http and ws map to ws, while https and wss map to wss.
            string scheme = string.Equals(absolute.Scheme, "http", StringComparison.OrdinalIgnoreCase)
                || string.Equals(absolute.Scheme, "ws", StringComparison.OrdinalIgnoreCase) ? "ws" : "wss";
            UriBuilder builder = new(absolute)
            {
                Scheme = scheme,
                Path = string.IsNullOrWhiteSpace(absolute.AbsolutePath) || absolute.AbsolutePath == "/" ? "/relay" : absolute.AbsolutePath,
                Query = query,
            };
            // A port of -1 drops the explicit port, so a default port of the source scheme is not
            // written into the WebSocket address.
            if (absolute.IsDefaultPort) builder.Port = -1;
            return builder.Uri;
        }

        // Relative paths replace the path and query of the normalized signaling URL, which
        // supplies the scheme, host and port.
        Uri signaling = new(SignalingClient.NormalizeServerUrl(signalingServerUrl));
        // Ensures the relative path starts with a slash, so "relay" becomes "/relay".
        string relativePath = path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
        return new UriBuilder(signaling)
        {
            Path = relativePath,
            Query = query
        }.Uri;
    }

    /// <summary>
    /// Without a complete allocation it connects once to relayUri for the object's lifetime. With a
    /// route, FollowAllocationsAsync runs in the background and this call returns once the first
    /// route is ready or startup fails. Later routes are then followed without involving the
    /// caller.
    /// </summary>
    public async Task<bool> ConnectAndBindAsync(
        Uri relayUri,
        byte[] sessionToken16,
        int localRole,
        int peerReadyTimeoutMs,
        CancellationToken ct,
        SignalingClient? signaling = null,
        RelayFallbackEventArgs? allocation = null)
    {
        if (signaling is null || allocation is null || string.IsNullOrEmpty(allocation.RouteId))
            return await ConnectPathAsync(relayUri, sessionToken16, localRole, peerReadyTimeoutMs, ct, _cts.Token);

        // RunContinuationsAsynchronously keeps the caller's continuation off the route loop's
        // thread.
        TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _routeTask = FollowAllocationsAsync(signaling, allocation, sessionToken16, localRole, peerReadyTimeoutMs, ready, ct);
        // _routeTask keeps running after this await returns, and Dispose waits on it.
        return await ready.Task;
    }

    /// <summary>
    /// Tries routes one after another until the session ends, a route id repeats, or no replacement
    /// arrives. Each route gets its own linked token that is cancelled before the socket is
    /// rebuilt.
    /// </summary>
    async Task FollowAllocationsAsync(SignalingClient signaling, RelayFallbackEventArgs first, byte[] sessionToken, int localRole, int timeoutMs, TaskCompletionSource<bool> ready, CancellationToken startup)
    {
        // Holds at most 8 pending updates and drops the oldest when full. NextRouteAsync is its
        // only reader.
        Channel<RelayFallbackEventArgs> updates = Channel.CreateBounded<RelayFallbackEventArgs>(new BoundedChannelOptions(8) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        void Handler(RelayFallbackEventArgs update)
        {
            // Only updates for the same session and channel as the first allocation are followed.
            if (update.SessionId.Equals(first.SessionId, StringComparison.OrdinalIgnoreCase) && update.Channel == first.Channel)
                updates.Writer.TryWrite(update);
        }
        signaling.RelayFallbackReceived += Handler;
        using CancellationTokenSource sessionLifetime = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        void EndedHandler(string sessionId, string reason, string message)
        {
            if (!sessionId.Equals(first.SessionId, StringComparison.OrdinalIgnoreCase)) return;
            try { sessionLifetime.Cancel(); } catch (ObjectDisposedException) { }
        }
        signaling.SessionEnded += EndedHandler;
        try
        {
            using CancellationTokenRegistration initialCancellation = startup.Register(() => ready.TrySetResult(false));
            // Route ids already tried. A repeated id makes seen.Add return false, which ends the
            // loop, so no route is tried twice.
            HashSet<string> seen = [];
            RelayFallbackEventArgs route = signaling.LatestRelayRoute(first);
            bool wasConnected = false;
            while (!sessionLifetime.IsCancellationRequested && !route.Unavailable && seen.Add(route.RouteId))
            {
                using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(sessionLifetime.Token);
                // The audio channel uses the audio path and token; any other channel uses the main
                // ones.
                string? path = route.Channel == "audio" ? route.AudioRelayPath : route.RelayPath;
                string? token = route.Channel == "audio" ? route.AudioRelayToken : route.RelayToken;
                // Started before connecting, so an update that arrives during the handshake can
                // pre-empt this route.
                Task<RelayFallbackEventArgs?> next = NextRouteAsync(updates.Reader, seen, lifetime.Token);
                // Only wss routes with a token are attempted; anything else goes straight to
                // waiting for the next route.
                if (Uri.TryCreate(path, UriKind.Absolute, out Uri? absolute) && absolute.Scheme == "wss" && !string.IsNullOrEmpty(token))
                {
                    Uri uri = BuildRelayUri("", path, route.SessionId, localRole == RelayRoleHost ? "host" : "client", token, route.RouteId);
                    // lifetime.Token serves as both the connect token and the connection lifetime,
                    // and the route token doubles as the Bearer ticket.
                    Task<bool> opening = ConnectPathAsync(uri, sessionToken, localRole, timeoutMs, lifetime.Token, lifetime.Token, signaling, route, token);

                    // Proceeds only if the connect finishes first and succeeds. A newer route that
                    // arrives first abandons this attempt.
                    if (await Task.WhenAny(opening, next) == opening && await opening)
                    {
                        wasConnected = true;
                        ready.TrySetResult(true);
                        await ReportRouteAsync(signaling, route, "ready");
                        Task silence = WaitForRelaySilenceAsync(lifetime.Token);
                        // Stays on this route until either loop ends, a newer route arrives, or
                        // the relay goes silent.
                        await Task.WhenAny(_recvTask!, _sendTask!, next, silence);
                    }
                    // Teardown order matters: cancel, abort the socket to unblock pending I/O,
                    // then await the connect and both loops so none of them touches the socket
                    // after it is replaced.
                    lifetime.Cancel();
                    _ws.Abort();
                    await opening;
                    Volatile.Write(ref _connectionInfo, null);
                    if (_recvTask is not null && _sendTask is not null)
                        await Task.WhenAll(_recvTask, _sendTask);
                }
                lifetime.Cancel();
                // next yields null once lifetime is cancelled with nothing queued.
                RelayFallbackEventArgs? queued = await next;
                // A route that once worked triggers active recovery. One that never connected
                // reports failure and waits for signaling's next allocation.
                if (wasConnected && (queued is null || queued.Unavailable) && !sessionLifetime.IsCancellationRequested)
                    queued = await RecoverRelayAsync(signaling, route, updates.Reader, seen, sessionLifetime.Token);
                else if (queued is null && !sessionLifetime.IsCancellationRequested)
                {
                    await ReportRouteAsync(signaling, route, "failed");
                    using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(sessionLifetime.Token);
                    try
                    {
                        // A timeout leaves queued null, which ends the loop below.
                        queued = await signaling.WaitForRelayAllocationAsync(NextRouteAsync(updates.Reader, seen, wait.Token), route.SessionId, route.Channel, wait.Token);
                    }
                    catch (TimeoutException) { }
                    finally
                    {
                        wait.Cancel();
                    }
                }
                // No replacement ends the loop, leaving the transport disconnected.
                if (queued is null) return;
                // Resets per-route state: a fresh socket and readiness source, flow control off, a
                // new window, and ack totals measured from the current received byte count.
                _ws.Dispose();
                _ws = CreateSocket();
                _recvTask = _sendTask = null;
                _authenticatedRouteId = null;
                _peerReadyTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
                Volatile.Write(ref _flowControl, false);
                _sendWindow = new(Volatile.Read(ref s_maxSendWindowBytes));
                _lastAckMs = _lastAckBytes = 0;
                _receivedAtRouteStart = Interlocked.Read(ref _diagRxBytes);
                Interlocked.Exchange(ref _pendingAckBytes, 0);
                // Packets queued for the old route are discarded rather than sent on the new one.
                DrainAndReturnPooledQueues();
                route = queued;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            Volatile.Write(ref _connectionInfo, null);
            signaling.SessionEnded -= EndedHandler;
            signaling.RelayFallbackReceived -= Handler;
            // Completes ready with false if nothing set it earlier, so ConnectAndBindAsync cannot
            // wait forever.
            ready.TrySetResult(false);
        }
    }

    /// <summary>
    /// Polls every 500 ms and completes once no message has arrived for the timeout, 4000 ms by
    /// default. Cancellation faults the task, which Task.WhenAny in the caller tolerates.
    /// </summary>
    async Task WaitForRelaySilenceAsync(CancellationToken ct)
    {
        int silenceTimeoutMs = Volatile.Read(ref s_silenceTimeoutMs);
        while (Environment.TickCount64 - Interlocked.Read(ref _lastRelayReceiveMs) < silenceTimeoutMs)
            await Task.Delay(500, ct);
        _log.Warn("Cloud relay is no longer receiving data (" + _relayLabel + "); requesting a replacement.");
    }

    /// <summary>
    /// While signaling is connected, re-reports the failed route and asks for a fallback every 2.5
    /// s for up to 30 s. It returns the first unseen route, or null on timeout or cancellation.
    /// </summary>
    static async Task<RelayFallbackEventArgs?> RecoverRelayAsync(SignalingClient signaling, RelayFallbackEventArgs failed,
        ChannelReader<RelayFallbackEventArgs> updates, HashSet<string> seen, CancellationToken ct)
    {
        using CancellationTokenSource recovery = CancellationTokenSource.CreateLinkedTokenSource(ct);
        recovery.CancelAfter(TimeSpan.FromSeconds(RecoveryTimeoutSeconds));
        // ignoreUnavailable is true so an unavailable notice does not end recovery early.
        Task<RelayFallbackEventArgs?> next = NextRouteAsync(updates, seen, recovery.Token, true);
        while (!next.IsCompleted && !recovery.IsCancellationRequested)
        {
            // Repeat the idempotent signals until a new route arrives or the
            // 30-second recovery budget expires.
            if (signaling.State == SignalingConnectionState.Connected)
            {
                await signaling.SendRelayRouteStatusAsync(failed, "failed", recovery.Token);
                if (!next.IsCompleted)
                    await signaling.SendRelayFallbackAsync(failed.SessionId, failed.Channel, recovery.Token);
            }
            await Task.WhenAny(next, Task.Delay(2500, recovery.Token));
        }
        return await next;
    }

    /// <summary>
    /// Returns the first update that is either an unavailable notice, unless ignored, or carries a
    /// non-empty unseen route id. Other updates are consumed and discarded, and cancellation
    /// returns null instead of throwing.
    /// </summary>
    static async Task<RelayFallbackEventArgs?> NextRouteAsync(ChannelReader<RelayFallbackEventArgs> updates, HashSet<string> seen, CancellationToken ct,
        bool ignoreUnavailable = false)
    {
        try
        {
            while (await updates.WaitToReadAsync(ct))
                while (updates.TryRead(out RelayFallbackEventArgs? route))
                    if (route.Unavailable ? !ignoreUnavailable : !string.IsNullOrEmpty(route.RouteId) && !seen.Contains(route.RouteId))
                        return route;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        return null;
    }

    /// <summary>
    /// Best effort: it waits at most 2 seconds and swallows any failure, so reporting never blocks
    /// a route change.
    /// </summary>
    static async Task ReportRouteAsync(SignalingClient signaling, RelayFallbackEventArgs route, string status)
    {
        try { await signaling.SendRelayRouteStatusAsync(route, status).WaitAsync(TimeSpan.FromSeconds(2)); }
        catch { }
    }

    /// <summary>
    /// Opens the WebSocket, verifies the node when an allocation is given, starts the receive and
    /// send loops, then waits for peer readiness. ct limits the attempt, while connectionLifetime
    /// bounds the loops. Any exception is logged with handshake diagnostics and returns false.
    /// </summary>
    async Task<bool> ConnectPathAsync(
        Uri relayUri,
        byte[] sessionToken16,
        int localRole,
        int peerReadyTimeoutMs,
        CancellationToken ct,
        CancellationToken connectionLifetime,
        SignalingClient? signaling = null,
        RelayFallbackEventArgs? allocation = null,
        string? ticket = null)
    {
        try
        {
            using CancellationTokenSource linked =
                CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
            using CancellationTokenSource connectTimeout = new(TimeSpan.FromSeconds(8));
            using CancellationTokenSource connectLinked = CancellationTokenSource.CreateLinkedTokenSource(linked.Token, connectTimeout.Token);

            SocketsHttpHandler handler = new()
            {
                Proxy = LocalProxyPolicy.Instance,
                AllowAutoRedirect = allocation is null, // the physical route is pinned
                ConnectCallback = async (context, token) =>
                {
                    string host = context.DnsEndPoint.Host;
                    int port = context.DnsEndPoint.Port;
                    try
                    {
                        IPAddress[] remoteAddresses;
                        if (IPAddress.TryParse(host, out IPAddress? literal))
                        {
                            remoteAddresses = literal.AddressFamily == AddressFamily.InterNetwork
                                ? [literal]
                                : Array.Empty<IPAddress>();
                        }
                        else if (RelayDnsCache.TryGetValue(host, out (IPAddress[] Addresses, long ExpiresTick) cached)
                            && Environment.TickCount64 < cached.ExpiresTick)
                        {
                            remoteAddresses = cached.Addresses;
                        }
                        else
                        {
                            remoteAddresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, token);
                            // Only non-empty results are cached, each for 300,000 ms.
                            if (remoteAddresses.Length > 0)
                                RelayDnsCache[host] = (remoteAddresses, Environment.TickCount64 + 300_000);
                        }
                        if (remoteAddresses.Length > 0)
                        {
                            Socket staggeredSocket = await StaggeredTcpConnect.ConnectAsync(remoteAddresses, port, static () =>
                                new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                                {
                                    NoDelay = true,
                                    SendBufferSize = SocketBufferBytes,
                                    ReceiveBufferSize = SocketBufferBytes
                                }, token);
                            return new NetworkStream(staggeredSocket, ownsSocket: true);
                        }
                    }
                    catch when (!token.IsCancellationRequested) { }
                    Socket socket = new(SocketType.Stream, ProtocolType.Tcp)
                    {
                        NoDelay = true,
                        SendBufferSize = SocketBufferBytes,
                        ReceiveBufferSize = SocketBufferBytes
                    };
                    try
                    {
                        await socket.ConnectAsync(context.DnsEndPoint, token); // NetworkStream owns the socket and disposes it with the HTTP connection.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch { socket.Dispose(); throw; }
                }
            };
            using HttpMessageInvoker invoker = new(handler);

            // Decides whether this side enforces the send window or sends acks.
            _isHost = localRole == RelayRoleHost;
            if (allocation is not null)
                _ws.Options.SetRequestHeader("Authorization", "Bearer " + ticket);
            await _ws.ConnectAsync(relayUri, invoker, connectLinked.Token);
            if (allocation is not null)
            {
                // Complete the physical node's application-layer challenge before launching relay workers.
                using CancellationTokenSource verification = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
                verification.CancelAfter(TimeSpan.FromSeconds(15));
                // Node verification gets 15 s. A rejected challenge returns false before any
                // worker starts, and a timeout throws into the catch below.
                if (!await AuthenticateNodeAsync(signaling!, allocation, verification.Token)) return false;
                _authenticatedRouteId = allocation.RouteId;
            }

            // Binding to native is deferred. The receive loop runs this lambda on the first
            // peer-ready message or binary batch, and once _sendDelegate is set, later calls
            // return true without binding again.
            _recvTask = Task.Run(
                () => ReceiveLoopAsync(() =>
                {
                    if (_sendDelegate is not null)
                        return true;

                    _sendDelegate = OnNativeSendRelay;
                    // Registers OnNativeSendRelay as the native send callback. A 0 result clears
                    // the delegate so a later call can retry.
                    if (NativeMethods.Osmium_EnableTransportRelay(
                            _nativeTransport,
                            sessionToken16,
                            localRole,
                            _sendDelegate!,
                            _relayLabel) == 0)
                    {
                        _sendDelegate = null;
                        _log.Warn("Osmium_EnableTransportRelay returned 0");
                        return false;
                    }

                    return true;
                }, connectionLifetime),
                CancellationToken.None);

            _sendTask = Task.Run(async () =>
            {
                try
                {
                    // On route connections nothing is sent until the peer is ready; the plain path
                    // starts sending at once.
                    bool peerIsReady = allocation is null || await _peerReadyTcs.Task.WaitAsync(connectionLifetime);
                    if (peerIsReady)
                        await SendLoopAsync(connectionLifetime);
                }
                catch (OperationCanceledException) when (connectionLifetime.IsCancellationRequested) { }
            }, CancellationToken.None);
            // Initial wake-up, so packets queued before the loop started get sent.
            SignalSendLoop();

            using CancellationTokenSource peerTimeout = new(TimeSpan.FromMilliseconds(Math.Max(2000, peerReadyTimeoutMs)));
            using CancellationTokenSource waitLinked = CancellationTokenSource.CreateLinkedTokenSource(linked.Token, peerTimeout.Token);
            using CancellationTokenRegistration reg = waitLinked.Token.Register(() => _peerReadyTcs.TrySetResult(false));
            bool ok = await _peerReadyTcs.Task;
            if (!ok)
            {
                _log.Warn(RelayDiagnostics.FormatFailure(
                    relayUri, localRole, "peer_ready_timeout",
                    _ws.HttpStatusCode, _ws.HttpResponseHeaders, null));
            }
            if (ok)
            {
                RelayNodeInfo? node = allocation?.Node;
                // Includes the port explicitly, so a default wss port shows as 443.
                string endpoint = $"{relayUri.Scheme}://{relayUri.Host}:{relayUri.Port}";
                RelayConnectionInfo info = new(endpoint, node?.Location ?? string.Empty, node?.Label ?? string.Empty, node?.Isp ?? string.Empty);
                Volatile.Write(ref _connectionInfo, info);
                _log.Info($"CloudRelayTransport connected ({(localRole == RelayRoleHost ? "host" : "client")}): {EndpointLabel}, endpoint={info.Endpoint}, node={info.NodeLabel}, isp={info.Isp}");
            }
            return ok;
        }
        catch (Exception ex)
        {
            _log.Warn(RelayDiagnostics.FormatFailure(
                relayUri, localRole, "connect", _ws.HttpStatusCode, _ws.HttpResponseHeaders, ex));
            return false;
        }
    }

    /// <summary>
    /// Reads one text message of at most 512 bytes, which must be JSON with type
    /// relay_auth_challenge, this route's id, and a 64-character proof that signaling confirms. A
    /// binary message, a wrong type or route, or 512 bytes without an end of message returns false.
    /// </summary>
    async Task<bool> AuthenticateNodeAsync(SignalingClient signaling, RelayFallbackEventArgs route, CancellationToken ct)
    {
        byte[] challenge = new byte[512];
        int length = 0;
        while (length < challenge.Length)
        {
            ValueWebSocketReceiveResult result = await _ws.ReceiveAsync(challenge.AsMemory(length), ct);
            if (result.MessageType != WebSocketMessageType.Text) return false;
            length += result.Count;
            // Keeps reading into the rest of the buffer until the message ends.
            if (!result.EndOfMessage) continue;
            using JsonDocument json = JsonDocument.Parse(challenge.AsMemory(0, length));
            JsonElement root = json.RootElement;
            // GetProperty throws when a field is missing, and the exception reaches
            // ConnectPathAsync's catch.
            if (root.GetProperty("type").GetString() != "relay_auth_challenge") return false;
            if (root.GetProperty("routeId").GetString() != route.RouteId) return false;
            string? proof = root.GetProperty("proof").GetString();
            return proof?.Length == 64 && await signaling.VerifyRelayProofAsync(route, proof, ct);
        }
        return false;
    }

    /// <summary>Called on osmium worker thread; must not block.</summary>
    int OnNativeSendRelay(nint dataPtr, int length, int dropGroupId)
    {
        if (Volatile.Read(ref _disposed) != 0 || dataPtr == nint.Zero || length is <= 0 or > MaxPacketBytes) return 0;
        if (_ws.State != WebSocketState.Open) return 0;

        if (dropGroupId == DropGroupControl)
        {
            byte[] copy = ArrayPool<byte>.Shared.Rent(length);
            Marshal.Copy(dataPtr, copy, 0, length);
            _ctrlQueue.Enqueue((copy, length));
        }
        else if (dropGroupId == DropGroupAudio)
        {
            byte[] copy = ArrayPool<byte>.Shared.Rent(length);
            Marshal.Copy(dataPtr, copy, 0, length);
            lock (_audioQueueLock)
            {
                // Audio keeps only the newest 8 packets; a ninth arrival evicts and returns the
                // oldest.
                while (_audioQueue.Count >= MaxQueuedAudioPackets)
                {
                    (byte[] old, _) = _audioQueue.Dequeue();
                    ArrayPool<byte>.Shared.Return(old);
                }
                _audioQueue.Enqueue((copy, length));
                Volatile.Write(ref _queuedAudioCount, _audioQueue.Count);
            }
        }
        else
        {
            // Positive ids are video groups; <= -2 marks input-priority groups.
            bool inputPriority = dropGroupId <= DropGroupInputPriority;
            // A lock-free check first, repeated under the lock because the field can change in
            // between.
            if (!inputPriority && dropGroupId == Volatile.Read(ref _droppedVideoGroupId))
                return 1; // Group was dropped before we started queueing it; discard this continuation.
            lock (_videoQueueLock)
            {
                if (!inputPriority && dropGroupId == _droppedVideoGroupId)
                    return 1;
                int maxQueuedVideoBytes = Volatile.Read(ref s_maxQueuedVideoBytes);
                // Input-priority chunks may fill twice the budget, for example 1 MiB when the
                // video budget is 512 KiB.
                int budget = inputPriority ? maxQueuedVideoBytes * 2 : maxQueuedVideoBytes;
                // Evicts from the head, one whole group at a time, until the new chunk fits. A
                // chunk larger than the budget is still accepted once the queue is empty.
                while (_queuedVideoBytes + length > budget && _videoQueue.Count > 0)
                {
                    int queuedGroupId = _videoQueue.Peek().GroupId;
                    bool queuedIsInput = queuedGroupId <= DropGroupInputPriority;
                    // When input heads the queue, a new video chunk is dropped and its group
                    // marked. A chunk of the same input group stops evicting and queues over
                    // budget, and a different, older input group is evicted below.
                    if (queuedIsInput && (!inputPriority || queuedGroupId == dropGroupId))
                    {
                        if (inputPriority) break; // Latest input remains ahead of cancellable video.
                        Volatile.Write(ref _droppedVideoGroupId, dropGroupId);
                        return 1;
                    }
                    if (!queuedIsInput)
                    {
                        // Mark the evicted video group so its remaining chunks are discarded too.
                        Volatile.Write(ref _droppedVideoGroupId, queuedGroupId);
                        Interlocked.Increment(ref _diagDropPFrames);
                    }
                    else
                    {
                        long evicts = Interlocked.Increment(ref _diagEvictKeyframes);
                        // Logs the first 5 evictions and then every 20th, such as 20 and 40.
                        if (evicts <= 5 || evicts % 20 == 0)
                            _log.Warn($"CloudRelayTransport evicted queued keyframe group={queuedGroupId} for incoming group={dropGroupId} (evicts={evicts}, queuedBytes={_queuedVideoBytes})");
                    }
                    while (true)
                    {
                        (byte[] oldData, int oldLength, _, long _) = _videoQueue.Dequeue();
                        _queuedVideoBytes -= oldLength;
                        ArrayPool<byte>.Shared.Return(oldData);
                        // Stop once the next queued chunk belongs to a different group.
                        if (_videoQueue.Count == 0 || _videoQueue.Peek().GroupId != queuedGroupId) break;
                    }
                    // If the evicted group is this chunk's own group, the chunk is discarded too.
                    if (queuedGroupId == dropGroupId)
                        return 1;
                }
                byte[] copy = ArrayPool<byte>.Shared.Rent(length);
                Marshal.Copy(dataPtr, copy, 0, length);
                _queuedVideoBytes += length;
                _videoQueue.Enqueue((copy, length, dropGroupId, Environment.TickCount64));
            }
        }
        SignalSendLoop();
        return 1;
    }

    /// <summary>
    /// Only the first caller since the loop last woke releases the semaphore. An
    /// ObjectDisposedException after Dispose is ignored.
    /// </summary>
    void SignalSendLoop()
    {
        if (Interlocked.Exchange(ref _signalPending, 1) != 0) return;
        try { _sendSignal.Release(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The fast path skips the lock when the mirrored count is zero. The count may be stale, so it
    /// is checked again under the lock.
    /// </summary>
    bool TryDequeueAudioPacket(out (byte[] Data, int Length) item)
    {
        if (Volatile.Read(ref _queuedAudioCount) == 0) { item = default; return false; }
        lock (_audioQueueLock)
        {
            if (_audioQueue.Count > 0) { item = _audioQueue.Dequeue(); Volatile.Write(ref _queuedAudioCount, _audioQueue.Count); return true; }
            Volatile.Write(ref _queuedAudioCount, 0);
        }
        item = default; return false;
    }

    /// <summary>
    /// available is the room left in the batch. A chunk is taken only if it fits with its 2-byte
    /// prefix, so 1000 bytes needs 1002. Otherwise the head stays queued and chunk order is kept.
    /// </summary>
    bool TryDequeueVideoChunk(int available, out (byte[] Data, int Length) item)
    {
        lock (_videoQueueLock)
        {
            while (_videoQueue.TryPeek(out var head))
            {
                // Discard chunks of dropped video groups, and video older than 300 ms while flow control is active.
                if (head.GroupId > 0 && (head.GroupId == _droppedVideoGroupId || (Volatile.Read(ref _flowControl)
                    && Environment.TickCount64 - head.EnqueueTick > 300)))
                {
                    // Only positive video groups are dropped here; input-priority chunks never
                    // expire by age.
                    _videoQueue.Dequeue();
                    _queuedVideoBytes -= head.Length;
                    // The first stale chunk marks its group, so that group's later chunks are
                    // dropped even when they are fresh.
                    if (head.GroupId != _droppedVideoGroupId) { Volatile.Write(ref _droppedVideoGroupId, head.GroupId); Interlocked.Increment(ref _diagDropPFrames); }
                    ArrayPool<byte>.Shared.Return(head.Data);
                    continue;
                }
                if (head.Length + 2 <= available)
                {
                    _videoQueue.Dequeue();
                    _queuedVideoBytes -= head.Length;
                    item = (head.Data, head.Length);
                    return true;
                }
                break;
            }
        }
        item = default;
        return false;
    }

    /// <summary>
    /// Each wake-up drains until nothing is left: a pending ack text first, then control, then
    /// audio, then video only when control and audio are empty. Each packet is packed as a 2-byte
    /// little-endian length followed by its bytes. The loop ends on cancellation, socket close or a
    /// send error.
    /// </summary>
    async Task SendLoopAsync(CancellationToken ct)
    {
        byte[] batchBuf = new byte[MaxBatchPayloadBytes + MaxPacketBytes + 16];  // a batch may exceed the payload limit by one framed packet.
        try
        {
            while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                await _sendSignal.WaitAsync(ct);
                Interlocked.Exchange(ref _signalPending, 0);
                while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
                {
                    // Only the latest cumulative ack total is sent; earlier unsent values are
                    // superseded.
                    long ackBytes = Interlocked.Exchange(ref _pendingAckBytes, 0);
                    if (ackBytes != 0)
                    {
                        byte[] ack = Encoding.UTF8.GetBytes(FormattableString.Invariant(
                            $"{{\"type\":\"relay_ack\",\"bytes\":{ackBytes}}}"));
                        await _ws.SendAsync(new ArraySegment<byte>(ack), WebSocketMessageType.Text, endOfMessage: true, ct);
                    }
                    int offset = 0;
                    while (_ctrlQueue.TryDequeue(out var ctrlItem))
                    {
                        try
                        {
                            int need = 2 + ctrlItem.Length;
                            // Flushes the current batch before a packet that would push it past
                            // the limit.
                            if (offset > 0 && offset + need > MaxBatchPayloadBytes)
                            {
                                await SendBatchAsync(batchBuf, offset, ct);
                                offset = 0;
                            }
                            BinaryPrimitives.WriteUInt16LittleEndian(batchBuf.AsSpan(offset, 2), (ushort)ctrlItem.Length);
                            Buffer.BlockCopy(ctrlItem.Data, 0, batchBuf, offset + 2, ctrlItem.Length);
                            offset += need;
                        }
                        finally
                        {
                            // The pooled buffer is returned even if the send above throws.
                            ArrayPool<byte>.Shared.Return(ctrlItem.Data);
                        }
                        // At the limit, control packing stops; the audio and video loops are
                        // skipped and the batch is sent.
                        if (offset >= MaxBatchPayloadBytes) break;
                    }
                    while (offset < MaxBatchPayloadBytes && TryDequeueAudioPacket(out var audioItem))
                    {
                        try
                        {
                            int need = 2 + audioItem.Length;
                            if (offset > 0 && offset + need > MaxBatchPayloadBytes)
                            {
                                await SendBatchAsync(batchBuf, offset, ct);
                                offset = 0;
                            }
                            BinaryPrimitives.WriteUInt16LittleEndian(batchBuf.AsSpan(offset, 2), (ushort)audioItem.Length);
                            Buffer.BlockCopy(audioItem.Data, 0, batchBuf, offset + 2, audioItem.Length);
                            offset += need;
                        }
                        finally
                        {
                            ArrayPool<byte>.Shared.Return(audioItem.Data);
                        }
                    }
                    // On a flow-controlled host, the room for video is the smaller of the batch
                    // limit and the window, minus what the batch already holds. A window of 10000
                    // with offset 2000 leaves 8000, and a room of zero or less holds video until
                    // an ack arrives.
                    while (offset < MaxBatchPayloadBytes && _ctrlQueue.IsEmpty && Volatile.Read(ref _queuedAudioCount) == 0
                        && TryDequeueVideoChunk((Volatile.Read(ref _flowControl) && _isHost
                            ? Math.Min(MaxBatchPayloadBytes, _sendWindow.Available) - offset
                            : int.MaxValue), out var videoItem))
                    {
                        try
                        {
                            int need = 2 + videoItem.Length;
                            if (offset > 0 && offset + need > MaxBatchPayloadBytes) { await SendBatchAsync(batchBuf, offset, ct); offset = 0; }
                            BinaryPrimitives.WriteUInt16LittleEndian(batchBuf.AsSpan(offset, 2), (ushort)videoItem.Length);
                            Buffer.BlockCopy(videoItem.Data, 0, batchBuf, offset + 2, videoItem.Length);
                            offset += need;
                        }
                        finally
                        {
                            ArrayPool<byte>.Shared.Return(videoItem.Data);
                        }
                    }
                    // Nothing packed means the queues are empty or video is held by the window, so
                    // the loop waits for the next signal.
                    if (offset == 0) break;
                    await SendBatchAsync(batchBuf, offset, ct);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (Volatile.Read(ref _disposed) == 0) _log.Warn("CloudRelayTransport send loop ended: " + ex.Message);
        }
    }

    /// <summary>
    /// Charges the window before sending, then records the bytes and the slowest send time for
    /// diagnostics.
    /// </summary>
    async Task SendBatchAsync(byte[] batchBuf, int length, CancellationToken ct)
    {
        _sendWindow.Sent(length);
        long t0 = Environment.TickCount64;
        await _ws.SendAsync(
            new ArraySegment<byte>(batchBuf, 0, length),
            WebSocketMessageType.Binary,
            endOfMessage: true,
            ct);
        Interlocked.Add(ref _diagTxBytes, length);
        Volatile.Write(ref _diagMaxSendMs, Math.Max(Volatile.Read(ref _diagMaxSendMs), Environment.TickCount64 - t0));
        MaybeLogRelayDiag(t0);
    }

    /// <summary>
    /// Single-part messages are handled straight from recvBuf, while multi-part messages are
    /// reassembled in frameMs up to 128 KiB. Binary messages of at least 10 bytes complete
    /// readiness and go to the native transport, and text goes to HandleControlText. Close, errors
    /// or cancellation end the loop and fail any pending readiness.
    /// </summary>
    async Task ReceiveLoopAsync(Func<bool> bindNative, CancellationToken ct)
    {
        byte[] recvBuf = new byte[64 * 1024];
        MemoryStream? frameMs = new(64 * 1024);
        try
        {
            // Starting the silence clock here gives a quiet new route a full timeout.
            Interlocked.Exchange(ref _lastRelayReceiveMs, Environment.TickCount64);
            try
            {
                while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = await _ws.ReceiveAsync(new ArraySegment<byte>(recvBuf), ct);
                    Interlocked.Exchange(ref _lastRelayReceiveMs, Environment.TickCount64);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        _peerReadyTcs.TrySetResult(false);
                        return;
                    }

                    if (r.EndOfMessage)
                    {
                        if (r.MessageType == WebSocketMessageType.Binary && r.Count >= 10)
                        {
                            // On an authenticated route, binary data before a true readiness
                            // result for that route ends the loop instead of binding native.
                            if (_authenticatedRouteId is not null
                                && (!_peerReadyTcs.Task.IsCompletedSuccessfully || !_peerReadyTcs.Task.Result))
                                return;
                            // Binary data also counts as readiness and binds native on the first
                            // batch; a failed bind ends the loop.
                            if (!CompletePeerReady(bindNative)) return;
                            Interlocked.Increment(ref _diagRxBatches);
                            RecordReceivedBatch(r.Count);
                            if (Volatile.Read(ref _disposed) == 0
                                && NativeMethods.Osmium_PushTransportRelayBatch(
                                    _nativeTransport, recvBuf, r.Count) == 0)
                                Interlocked.Increment(ref _diagPushFails);
                            MaybeLogRelayDiag(Environment.TickCount64);
                        }
                        else if (r.MessageType == WebSocketMessageType.Text && r.Count > 0)
                            HandleControlText(Encoding.UTF8.GetString(recvBuf, 0, r.Count), bindNative);
                        continue;
                    }

                    frameMs.SetLength(0);
                    bool overflowed = false;
                    if (r.Count > 0)
                        frameMs.Write(recvBuf, 0, r.Count);

                    while (!r.EndOfMessage)
                    {
                        r = await _ws.ReceiveAsync(new ArraySegment<byte>(recvBuf), ct);
                        Interlocked.Exchange(ref _lastRelayReceiveMs, Environment.TickCount64);
                        if (r.MessageType == WebSocketMessageType.Close)
                        {
                            _peerReadyTcs.TrySetResult(false);
                            return;
                        }
                        if (!overflowed)
                        {
                            // Past the limit, the rest of the message is still read but thrown
                            // away, so the next receive starts on a message boundary.
                            if (frameMs.Length + r.Count > MaxIncomingFrameBytes)
                            {
                                overflowed = true;
                                frameMs.SetLength(0);
                            }
                            else if (r.Count > 0)
                                frameMs.Write(recvBuf, 0, r.Count);
                        }
                    }

                    if (overflowed)
                    {
                        long overflows = Interlocked.Increment(ref _diagRxOverflows);
                        if (overflows <= 5 || overflows % 20 == 0)
                            _log.Warn($"CloudRelayTransport incoming WS frame exceeded {MaxIncomingFrameBytes} bytes (overflows={overflows})");
                    }
                    else if (r.MessageType == WebSocketMessageType.Text)
                    {
                        if (frameMs.Length > 0)
                        {
                            // GetBuffer avoids a copy, so the length must bound the read.
                            string text = Encoding.UTF8.GetString(frameMs.GetBuffer(), 0, (int)frameMs.Length);
                            HandleControlText(text, bindNative);
                        }
                    }
                    else if (r.MessageType == WebSocketMessageType.Binary && frameMs.Length >= 10)
                    {
                        if (_authenticatedRouteId is not null
                            && (!_peerReadyTcs.Task.IsCompletedSuccessfully || !_peerReadyTcs.Task.Result))
                            return;
                        if (!CompletePeerReady(bindNative)) return;

                        Interlocked.Increment(ref _diagRxBatches);
                        RecordReceivedBatch((int)frameMs.Length);
                        if (Volatile.Read(ref _disposed) == 0
                            && NativeMethods.Osmium_PushTransportRelayBatch(
                                _nativeTransport, frameMs.GetBuffer(), (int)frameMs.Length) == 0)
                            Interlocked.Increment(ref _diagPushFails);
                        MaybeLogRelayDiag(Environment.TickCount64);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (Volatile.Read(ref _disposed) == 0)
                    _log.Warn("CloudRelayTransport receive loop ended: " + ex.Message);
            }
            finally
            {
                _peerReadyTcs.TrySetResult(false);
            }
        }
        finally
        {
            frameMs?.Dispose();
        }
    }

    /// <summary>
    /// Client side of flow control. It records cumulative bytes for this route and queues an ack
    /// once 20 ms have passed or 32 KiB have arrived since the last one. For example, 10 KiB
    /// arriving 5 ms after an ack waits, while 40 KiB queues an ack of the new total.
    /// </summary>
    void RecordReceivedBatch(int bytes)
    {
        long total = Interlocked.Add(ref _diagRxBytes, bytes) - _receivedAtRouteStart;
        if (_isHost || !Volatile.Read(ref _flowControl)) return;
        long now = Environment.TickCount64;
        if (now - _lastAckMs < 20 && total - _lastAckBytes < 32 * 1024) return;
        _lastAckMs = now;
        _lastAckBytes = total;
        Interlocked.Exchange(ref _pendingAckBytes, total);
        SignalSendLoop();
    }

    /// <summary>
    /// At most one log line every 2 s, since only the thread that wins the CompareExchange for a
    /// slot logs. maxSendMs resets on each log; the other counters are cumulative.
    /// </summary>
    void MaybeLogRelayDiag(long nowMs)
    {
        long last = Volatile.Read(ref _diagLastLogMs);
        if (last != 0 && nowMs - last < 2000) return;
        if (Interlocked.CompareExchange(ref _diagLastLogMs, nowMs, last) != last) return;
        long txB = Interlocked.Read(ref _diagTxBytes);
        long rxB = Interlocked.Read(ref _diagRxBytes);
        long rxBatches = Interlocked.Read(ref _diagRxBatches);
        long dropP = Interlocked.Read(ref _diagDropPFrames);
        long evictKey = Interlocked.Read(ref _diagEvictKeyframes);
        long overflows = Interlocked.Read(ref _diagRxOverflows);
        long pushFails = Interlocked.Read(ref _diagPushFails);
        long maxSendMs = Interlocked.Exchange(ref _diagMaxSendMs, 0);
        int qVideo = Volatile.Read(ref _queuedVideoBytes);
        _log.Info($"CloudRelay diag ({EndpointLabel}): txBytes={txB}, rxBytes={rxB} (batches={rxBatches}), qVidB={qVideo}, flow={Volatile.Read(ref _flowControl)}, inFlight={(_isHost && Volatile.Read(ref _flowControl) ? _sendWindow.InFlight : 0)}, maxSendMs={maxSendMs}, dropP={dropP}, evictKey={evictKey}, rxOverflow={overflows}, pushFail={pushFails}");
    }

    /// <summary>
    /// Binds native at most once per readiness source, and later calls return the stored result. A
    /// false result makes callers end their loops.
    /// </summary>
    bool CompletePeerReady(Func<bool> bindNative)
    {
        if (_peerReadyTcs.Task.IsCompletedSuccessfully)
            return _peerReadyTcs.Task.Result;

        _peerReadyTcs.TrySetResult(Volatile.Read(ref _disposed) == 0 && bindNative());
        return _peerReadyTcs.Task.Result;
    }

    /// <summary>
    /// relay_peer_ready sets flow control from its flowControl flag and completes readiness; on an
    /// authenticated route it must name the same routeId. relay_ack is acted on only by a
    /// flow-controlled host, which wakes the send loop when Acknowledge returns true.
    /// </summary>
    void HandleControlText(string text, Func<bool> bindNative)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("type", out JsonElement typeEl)) return;
            string? type = typeEl.GetString();
            if (type == "relay_peer_ready")
            {
                if (_authenticatedRouteId is not null &&
                    (!root.TryGetProperty("routeId", out JsonElement routeEl) || routeEl.GetString() != _authenticatedRouteId))
                    return;
                Volatile.Write(ref _flowControl, root.TryGetProperty("flowControl", out JsonElement flowEl)
                    && flowEl.ValueKind == JsonValueKind.True);
                CompletePeerReady(bindNative);
            }
            else if (_isHost && Volatile.Read(ref _flowControl) && type == "relay_ack"
                && root.TryGetProperty("bytes", out JsonElement bytesEl) && bytesEl.TryGetInt64(out long acknowledged)
                && _sendWindow.Acknowledge(acknowledged, Environment.TickCount64))
                SignalSendLoop();
        }
        catch
        {
            // ignore non-JSON text
        }
    }

    /// <summary>
    /// Returns every pooled buffer still queued and zeroes the counters; it runs between routes and
    /// on Dispose.
    /// </summary>
    void DrainAndReturnPooledQueues()
    {
        while (_ctrlQueue.TryDequeue(out var item))
        {
            ArrayPool<byte>.Shared.Return(item.Data);
        }
        lock (_audioQueueLock)
        {
            while (_audioQueue.Count > 0)
            {
                (byte[] data, _) = _audioQueue.Dequeue();
                ArrayPool<byte>.Shared.Return(data);
            }
            Volatile.Write(ref _queuedAudioCount, 0);
        }
        lock (_videoQueueLock)
        {
            while (_videoQueue.Count > 0)
            {
                (byte[] data, int length, _, _) = _videoQueue.Dequeue();
                _queuedVideoBytes -= length;
                ArrayPool<byte>.Shared.Return(data);
            }
            _queuedVideoBytes = 0;
        }
    }

    /// <summary>
    /// Only the first call runs, guarded by _disposed. It fails readiness, cancels, aborts the
    /// socket to unblock the loops, then waits briefly: 3.5 s for the route task and 0.3 s for each
    /// loop. Buffers are returned and resources disposed last; the native handle is not released
    /// here.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        Volatile.Write(ref _connectionInfo, null);
        _peerReadyTcs.TrySetResult(false);
        try { _cts.Cancel(); } catch { }
        try
        {
            if (_ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                _ws.Abort();
        }
        catch { }
        try { _routeTask?.Wait(3500); } catch { }
        try { _recvTask?.Wait(300); } catch { }
        try { _sendTask?.Wait(300); } catch { }
        DrainAndReturnPooledQueues();
        _ws.Dispose();
        _sendSignal.Dispose();
        _cts.Dispose();
        _sendDelegate = null;
    }
}
