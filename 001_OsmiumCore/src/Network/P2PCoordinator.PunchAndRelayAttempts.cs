/*
 * Sets up sessions by trying direct peer-to-peer connections first and falling back to a cloud
 * relay. It covers the client's video channel, the client's separate audio channel and the host
 * side of an extended display session. Shared mutable context objects carry the connection state
 * between steps: the transport handle, session token, peer candidates, endpoint buffer, route and
 * completion sources. Video punching finishes before audio decides how to connect, because the
 * audio path reads the video outcome from videoPunchDoneTcs. Native calls return nonzero on
 * success, and that result decides whether a relay is needed.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Osmium.Core.Interop;

namespace Osmium.Core.Network
{
    public sealed partial class P2PCoordinator : IDisposable
    {
        /// <summary>
        /// Returns true only when the native punch reports success. The loop ends on success, after
        /// maxDirectAttempts tries, or early. When skipDirectVideo is set the body never runs,
        /// connectResult stays 0, and the result is false.
        /// </summary>
        private async Task<bool> RunClientVideoP2pAttemptsAsync(ClientRelayContext ctx)
        {
            int connectResult = 0;
            for (int attempt = 1; !ctx.skipDirectVideo && attempt <= ctx.maxDirectAttempts; attempt++)
            {
                ctx.ct.ThrowIfCancellationRequested();
                ClientStageUpdated?.Invoke(attempt == 1
                    ? Tr("Conn_Punching", "Establishing direct connection...")
                    : Tr("Conn_PunchRetryingFmt", "Retrying direct connection ({0}/{1})...", attempt, ctx.maxDirectAttempts));

                // Before each retry, the local candidates are sent again through signaling. A send
                // failure is swallowed so the next punch still runs.
                if (attempt > 1)
                {
                    try
                    {
                        await _signaling
                            .SendBridgeCandidatesAsync(ctx.state.sessionId, ctx.localCandidatesJson, ctx.localAudioCandidatesJson);
                    }
                    catch { }
                }

                long attemptStartMs = Environment.TickCount64;
                // The endpoint buffer is shared across attempts, so it is cleared first. This
                // keeps a failed attempt's text from leaking into the success log.
                ctx.epSb.Clear();
                // Role 1 marks the client side. The token passed to Task.Run only stops a call
                // that has not started yet. A running native punch blocks until p2pPunchTimeoutMs
                // or success, and it writes the route straight into ctx.transportRoute.
                connectResult = await Task.Run(() =>
                    NativeMethods.Osmium_ConnectPeerP2P(ctx.state.transport,
                        ctx.state.sessionToken, 1, ctx.bridge.CandidatesJson,
                        ctx.p2pPunchTimeoutMs,
                        out ctx.transportRoute, ctx.epSb, ctx.epSb.Capacity),
                    ctx.ct);

                if (connectResult != 0)
                {
                    _log.Info(
                        $"Client video direct P2P succeeded (attempt={attempt}, route={ctx.transportRoute}, ep={ctx.epSb})");
                    break;
                }

                // An attempt that returns in under 200 ms ends the loop instead of retrying. So
                // does an attempt made after a relay fallback has already arrived, so the caller
                // can move to the relay.
                if (Environment.TickCount64 - attemptStartMs < 200 || ctx.relayFallbackTcs.Task.IsCompleted)
                    break;
            }

            return connectResult != 0;
        }

        /// <summary>
        /// Connects the client's audio transport directly or through the audio relay, and then
        /// attaches it to the active client handle. Every failure is logged as a warning and stops
        /// only the audio setup. The fallback handler is subscribed for the whole method and always
        /// removed in finally.
        /// </summary>
        private async Task RunClientIndependentAudioAttemptAsync(ClientRelayContext ctx, CancellationToken audioCt)
        {
            // Continuations run asynchronously, so TrySetResult from the signaling event does not
            // run the rest of this method inline on the event thread.
            var audioFbTcs = new TaskCompletionSource<RelayFallbackEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only audio-channel fallbacks for this session complete audioFbTcs. Video fallbacks
            // for the same session are ignored here.
            Action<RelayFallbackEventArgs> onAudioFallback = rf =>
            {
                if (rf.SessionId == ctx.state.sessionId && string.Equals(rf.Channel, "audio", StringComparison.OrdinalIgnoreCase))
                    audioFbTcs.TrySetResult(rf);
            };
            _signaling.RelayFallbackReceived += onAudioFallback;
            try
            {
                if (!ctx.state.relayOnly && !audioCt.IsCancellationRequested)
                {
                    // Waits for the video punch outcome, up to 5500 ms behind symmetric NAT and 80
                    // ms otherwise. Either the punch finishing or the delay ending lets audio
                    // continue.
                    int punchWaitMs = ctx.hasSymmetricNat ? 5500 : 80;
                    try
                    {
                        await Task.WhenAny(ctx.videoPunchDoneTcs.Task, Task.Delay(punchWaitMs, audioCt));
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
                // Counts as true only if the video completion source has already finished with
                // true. A pending, faulted or canceled source reads as false.
                bool videoPunchedFirst = ctx.videoPunchDoneTcs.Task.IsCompletedSuccessfully && ctx.videoPunchDoneTcs.Task.Result;

                int audioConnectResult = 0;
                int audioRoute = 0;
                var audioEpSb = new StringBuilder(128);
                // Direct audio is skipped in these cases: relay-only mode; either side has no
                // audio candidates (an empty "[]" JSON array or blank); or both sides are hard
                // symmetric and video did not punch. For example, bothHardSym with
                // videoPunchedFirst false gives skip = true.
                bool skipDirectAudio = ctx.state.relayOnly ||
                                       ctx.localAudioCandidatesJson == "[]" ||
                                       string.IsNullOrWhiteSpace(ctx.bridge.AudioCandidatesJson) ||
                                       ctx.bridge.AudioCandidatesJson == "[]" ||
                                       (ctx.bothHardSym && !videoPunchedFirst);
                if (ctx.bothHardSym && !videoPunchedFirst && !ctx.state.relayOnly)
                    _log.Info("Skipping direct audio punch after failed double-hard-symmetric video punch to avoid extra router NAT pressure");
                // Double hard-symmetric NAT allows one audio attempt; otherwise the configured
                // maximum applies.
                int maxAudioAttempts = ctx.bothHardSym ? 1 : GetEffectiveP2pMaxAttempts();
                int audioTimeoutMs = GetEffectiveP2pPunchTimeoutMs();
                if (!skipDirectAudio)
                {
                    for (int attempt = 1; attempt <= maxAudioAttempts && !audioCt.IsCancellationRequested; attempt++)
                    {
                        audioEpSb.Clear();
                        // Unlike the video path, this native call runs synchronously on the
                        // current thread. Each attempt can block for up to audioTimeoutMs, and
                        // there is no short-attempt cutoff.
                        audioConnectResult = NativeMethods.Osmium_ConnectPeerP2P(ctx.state.audioTransport,
                            ctx.state.audioSessionToken, 1, ctx.bridge.AudioCandidatesJson,
                            audioTimeoutMs,
                            out audioRoute, audioEpSb, audioEpSb.Capacity);
                        // A relay fallback pushed by the peer during an attempt stops further
                        // direct retries.
                        if (audioConnectResult != 0 || audioFbTcs.Task.IsCompleted)
                            break;
                    }
                }

                bool audioConnected = audioConnectResult != 0;
                if (!audioConnected && !audioCt.IsCancellationRequested)
                {
                    try
                    {
                        // A relay is requested when direct audio was tried, or when the bridge
                        // supplied no audio relay token. If direct audio was skipped and a token
                        // already exists, no request is sent.
                        if (!skipDirectAudio || string.IsNullOrWhiteSpace(ctx.bridge.AudioRelayToken))
                            await _signaling
                                .SendRelayFallbackAsync(ctx.state.sessionId, "audio");
                    }
                    catch { }

                    RelayFallbackEventArgs? audioFallbackHint = null;
                    string? audioRelayToken = ctx.bridge.AudioRelayToken;
                    // An empty bridge path defaults to "/relay-audio". A later allocation event
                    // can replace it.
                    string audioRelayPath = string.IsNullOrWhiteSpace(ctx.bridge.AudioRelayPath) ? "/relay-audio" : ctx.bridge.AudioRelayPath;
                    if (string.IsNullOrWhiteSpace(audioRelayToken))
                    {
                        try
                        {
                            // Waits for the server's audio relay allocation. If this throws,
                            // audioRelayToken stays empty and the relay step below is skipped,
                            // leaving audio unconnected.
                            var rf = await _signaling
                                .WaitForRelayAllocationAsync(audioFbTcs.Task, ctx.state.sessionId, "audio", audioCt);
                            audioFallbackHint = rf;
                            audioRelayToken = rf.AudioRelayToken;
                            if (!string.IsNullOrWhiteSpace(rf.AudioRelayPath))
                                audioRelayPath = rf.AudioRelayPath;
                        }
                        catch { }
                    }
                    if (!string.IsNullOrWhiteSpace(audioRelayToken) && !audioCt.IsCancellationRequested)
                    {
                        var relayUri = CloudRelayTransport.BuildRelayUri(
                            SignalingClient.NormalizeServerUrl(_settings.Settings.SignalingServerUrl),
                            audioRelayPath, ctx.state.sessionId, "client", audioRelayToken, null);
                        var clientAudioRelay = new CloudRelayTransport(ctx.state.audioTransport, "Audio Relay", _log);
                        // On success the relay is stored in state, where
                        // DisposeClientAudioAfterRelay can release it later. On failure or
                        // cancellation it is disposed right away.
                        bool ok = await clientAudioRelay.ConnectAndBindAsync(relayUri, ctx.state.audioSessionToken,
                            1, GetEffectiveRelayConnectTimeoutMs(),
                            audioCt,
                            _signaling,
                            audioFallbackHint);
                        if (ok && !audioCt.IsCancellationRequested)
                        {
                            ctx.state.clientAudioRelay = clientAudioRelay;
                            audioConnected = true;
                            _log.Info($"Client independent audio connected via {audioRelayPath}");
                        }
                        else
                        {
                            clientAudioRelay.Dispose();
                        }
                    }
                }
                else if (audioConnected)
                {
                    _log.Info($"Client independent audio connected direct (route={audioRoute}, ep={audioEpSb})");
                }

                if (audioConnected && !audioCt.IsCancellationRequested)
                {
                    IntPtr clientToAttach = IntPtr.Zero;
                    // The connected and attached flags change together under audioAttachLock, so
                    // at most one attach is started from here per state. If no client handle is
                    // registered yet, only audioTransportConnected is recorded. The native attach
                    // runs outside the lock.
                    lock (ctx.state.audioAttachLock)
                    {
                        ctx.state.audioTransportConnected = true;
                        if (ctx.state.activeClientHandleForAudio != IntPtr.Zero && !ctx.state.audioTransportAttached)
                        {
                            clientToAttach = ctx.state.activeClientHandleForAudio;
                            ctx.state.audioTransportAttached = true;
                        }
                    }
                    if (clientToAttach != IntPtr.Zero)
                        NativeMethods.Osmium_AttachClientAudioTransport(clientToAttach, ctx.state.audioTransport);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Client independent audio setup failed (video unaffected): {ex.Message}");
            }
            finally
            {
                _signaling.RelayFallbackReceived -= onAudioFallback;
            }
        }

        /// <summary>
        /// Returns the native result code unchanged. The client auth config is passed by readonly
        /// reference.
        /// </summary>
        private static int AuthenticateClientTransport(ClientRelayContext ctx, int authTimeoutMs)
        {
            return NativeMethods.Osmium_AuthenticateClient(ctx.state.transport, ctx.authTag, in ctx.clientCfg, authTimeoutMs);
        }

        /// <summary>
        /// The returned action cancels tcs with the timeout's token. It does nothing if tcs has
        /// already completed.
        /// </summary>
        private static Action CancelOnTimeout<T>(TaskCompletionSource<T> tcs, CancellationTokenSource timeout)
        {
            return () => tcs.TrySetCanceled(timeout.Token);
        }

        /// <summary>
        /// Disposes the audio relay, if one was stored, before destroying the native audio
        /// transport handle passed in.
        /// </summary>
        private static void DisposeClientAudioAfterRelay(ClientRelayState state, nint audioToDestroy)
        {
            state.clientAudioRelay?.Dispose();
            NativeMethods.Osmium_DestroyTransport(audioToDestroy);
        }

        /// <summary>
        /// Ends the extended display on the thread pool without awaiting it. A blank endReason
        /// falls back to a fixed message.
        /// </summary>
        private void OnReceiverAuthCompleted(IncomingConnectEventArgs args, int code, string endReason)
        {
            _ = Task.Run(() =>
                DisconnectExtendedDisplay(args.SessionId, false,
                    string.IsNullOrWhiteSpace(endReason) ? "Extended display ended" : endReason));
        }

        // ====================================================================
        //  Client Connect
        // ====================================================================

        private sealed class ClientRelayContext
        {
            public ClientRelayState state;
            public CancellationToken ct;
            public string authTag;
            public NativeMethods.OsmiumClientAuthConfig clientCfg;
            public BridgeReadyEventArgs bridge;
            public string localCandidatesJson;
            public string localAudioCandidatesJson;
            public bool hasSymmetricNat;
            public bool bothHardSym;
            public int p2pPunchTimeoutMs;
            public int maxDirectAttempts;
            /// <summary>
            /// One buffer is reused by every video punch attempt; its Capacity is passed as the
            /// native buffer size.
            /// </summary>
            public StringBuilder epSb;
            /// <summary>
            /// Filled through an out argument by the native punch call.
            /// </summary>
            public int transportRoute;
            public bool skipDirectVideo;
            /// <summary>
            /// Completed with the video punch result; the audio setup reads it to decide its wait
            /// and skip rules.
            /// </summary>
            public TaskCompletionSource<bool> videoPunchDoneTcs;
            /// <summary>
            /// Completed when a video relay fallback arrives; the video attempt loop checks it to
            /// stop retrying.
            /// </summary>
            public TaskCompletionSource<RelayFallbackEventArgs> relayFallbackTcs;
        }

        /// <summary>
        /// Matches invite replies by id, ignoring case. The first matching reply wins, because
        /// later TrySetResult calls have no effect.
        /// </summary>
        private sealed class InviteReplyWaiter
        {
            public string inviteId;
            public TaskCompletionSource<ExtendedDisplayInviteReplyEventArgs> replyTcs;

            internal void OnInviteReply(ExtendedDisplayInviteReplyEventArgs r)
            {
                if (string.Equals(r.InviteId, inviteId, StringComparison.OrdinalIgnoreCase))
                    replyTcs.TrySetResult(r);
            }

            internal void Cancel()
            {
                replyTcs.TrySetCanceled();
            }
        }

        /// <summary>
        /// Holds the host-side state of one extended display session. Its handlers filter signaling
        /// events by the session id from args before completing their completion sources.
        /// </summary>
        private sealed class HostExtendedDisplayContext
        {
            public IncomingConnectEventArgs args;
            public TaskCompletionSource<ConnectAuthEventArgs> authTcs;
            public TaskCompletionSource<BridgeReadyEventArgs> bridgeReadyTcs;
            public TaskCompletionSource<RelayFallbackEventArgs> relayFallbackTcs;
            public nint transport;
            public byte[] sessionToken;
            public CloudRelayTransport? hostRelay;
            public bool relayOnly;
            public OsmiumVirtualDisplayInfo vddInfo;
            public string stunHost;
            public ushort stunPort;
            public string localCandidatesJson;
            public StringBuilder epSb;
            public BridgeReadyEventArgs bridge;
            public int p2pPunchTimeoutMs;
            public int transportRoute;
            public bool skipDirectVideo;
            public int maxDirectAttempts;
            public int reqW;
            public int reqH;
            public int reqHz;
            public ExtendedDisplaySpec spec;
            public ExtendedDisplaySessionInfo info;

            internal void OnConnectAuth(ConnectAuthEventArgs a)
            {
                if (a.SessionId == args.SessionId)
                    authTcs.TrySetResult(a);
            }

            internal void OnBridgeReady(BridgeReadyEventArgs br)
            {
                if (br.SessionId == args.SessionId)
                    bridgeReadyTcs.TrySetResult(br);
            }

            internal void OnRelayFallback(RelayFallbackEventArgs rf)
            {
                // Audio-channel fallbacks are excluded, so only video or untyped fallbacks trigger
                // the host's relay switch.
                if (rf.SessionId == args.SessionId && !string.Equals(rf.Channel, "audio", StringComparison.OrdinalIgnoreCase))
                    relayFallbackTcs.TrySetResult(rf);
            }

            internal void CancelAuth()
            {
                authTcs.TrySetCanceled();
            }

            internal void CancelBridgeReady()
            {
                bridgeReadyTcs.TrySetCanceled();
            }
        }

        /// <summary>
        /// Creates the session transport using the context's STUN endpoint, passing false for the
        /// third flag.
        /// </summary>
        private static (nint, string) CreateHostExtendedDisplayTransport(HostExtendedDisplayContext ctx)
        {
            return CreateSessionTransport(ctx.stunHost, ctx.stunPort, false);
        }

        /// <summary>
        /// The host counterpart of the client video loop. It uses role 2, re-sends only video
        /// candidates (audio as "[]"), and has no cancellation token or stage updates. One combined
        /// check stops on success, a sub-200 ms attempt or a pending fallback.
        /// </summary>
        private async Task<bool> RunHostExtendedDisplayP2pAttemptsAsync(HostExtendedDisplayContext ctx)
        {
            int connectResult = 0;
            for (int attempt = 1; !ctx.skipDirectVideo && attempt <= ctx.maxDirectAttempts; attempt++)
            {
                if (attempt > 1)
                {
                    try
                    {
                        await _signaling.SendBridgeCandidatesAsync(ctx.args.SessionId, ctx.localCandidatesJson, "[]");
                    }
                    catch { }
                }

                long attemptStartMs = Environment.TickCount64;
                ctx.epSb.Clear();
                connectResult = await Task.Run(() =>
                    NativeMethods.Osmium_ConnectPeerP2P(ctx.transport,
                        ctx.sessionToken, 2, ctx.bridge.CandidatesJson,
                        ctx.p2pPunchTimeoutMs,
                        out ctx.transportRoute, ctx.epSb, ctx.epSb.Capacity));

                if (connectResult != 0 || Environment.TickCount64 - attemptStartMs < 200 || ctx.relayFallbackTcs.Task.IsCompleted)
                    break;
            }
            return connectResult != 0;
        }

        /// <summary>
        /// Binds the host transport to the video relay and returns false if no token is obtained or
        /// the bind fails. On success it records the cloud relay route and configures whether the
        /// transport may later upgrade back to direct P2P.
        /// </summary>
        private async Task<bool> ConnectHostExtendedDisplayRelayAsync(HostExtendedDisplayContext ctx)
        {
            try
            {
                // A fallback is requested only when the bridge gave no token and the peer has not
                // already sent one.
                if (string.IsNullOrWhiteSpace(ctx.bridge.RelayToken) && !ctx.relayFallbackTcs.Task.IsCompleted)
                    await _signaling.SendRelayFallbackAsync(ctx.args.SessionId, "video");
            }
            catch { }

            RelayFallbackEventArgs? relayFallback = null;
            string? relayToken = ctx.bridge.RelayToken;
            // An empty bridge path defaults to "/relay".
            string relayPath = string.IsNullOrWhiteSpace(ctx.bridge.RelayPath) ? "/relay" : ctx.bridge.RelayPath;
            if (string.IsNullOrWhiteSpace(relayToken))
            {
                try
                {
                    // Passes no cancellation, so this waits as long as WaitForRelayAllocationAsync
                    // does. A failure leaves relayToken empty, and the method then returns false.
                    relayFallback = await _signaling
                        .WaitForRelayAllocationAsync(ctx.relayFallbackTcs.Task, ctx.args.SessionId, "video", CancellationToken.None);
                    relayToken = relayFallback.RelayToken;
                    if (!string.IsNullOrWhiteSpace(relayFallback.RelayPath))
                        relayPath = relayFallback.RelayPath;
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(relayToken))
                return false;

            // Any earlier relay on this context is disposed before a new one takes its place.
            ctx.hostRelay?.Dispose();
            var relayUri = CloudRelayTransport.BuildRelayUri(
                SignalingClient.NormalizeServerUrl(_settings.Settings.SignalingServerUrl),
                relayPath,
                ctx.args.SessionId,
                "host",
                relayToken,
                null);
            ctx.hostRelay = new CloudRelayTransport(ctx.transport, "Extended Display Relay", _log);
            if (!await ctx.hostRelay.ConnectAndBindAsync(relayUri, ctx.sessionToken, 2,
                    GetEffectiveRelayConnectTimeoutMs(), CancellationToken.None,
                    _signaling, relayFallback))
            {
                // The failed relay is disposed and hostRelay reset to null, so callers never see a
                // half-bound relay.
                ctx.hostRelay.Dispose();
                ctx.hostRelay = null;
                return false;
            }

            ctx.transportRoute = TransportRoutes.CloudRelay;
            // With auto-upgrade off, the native call gets 0, a null STUN host and port 0. The
            // delay and interval values are passed either way.
            bool relayUpgrade = GetEffectiveRelayAutoUpgrade(ctx.relayOnly);
            string? upgradeStunHost = null;
            ushort upgradeStunPort = 0;
            if (relayUpgrade)
                (upgradeStunHost, upgradeStunPort) = GetStunEndpoint();
            NativeMethods.Osmium_ConfigureTransportP2pUpgrade(
                ctx.transport,
                relayUpgrade ? 1 : 0,
                upgradeStunHost,
                upgradeStunPort,
                GetEffectiveRelayUpgradeInitialDelayMs(),
                GetEffectiveRelayUpgradeIntervalMs());
            return true;
        }

        /// <summary>
        /// Plugs a virtual display at the requested width, height and refresh rate with the spec's
        /// physical size. It writes the result into ctx.vddInfo and returns true on a nonzero
        /// native result.
        /// </summary>
        private static bool PlugHostExtendedDisplay(HostExtendedDisplayContext ctx)
        {
            return NativeMethods.Osmium_PlugVirtualDisplay(ctx.reqW, ctx.reqH, ctx.reqHz,
                ctx.spec.PhysicalWidthMm, ctx.spec.PhysicalHeightMm, out ctx.vddInfo) != 0;
        }

        /// <summary>
        /// Prefixes each message with the session's slot id so logs from concurrent displays can be
        /// told apart.
        /// </summary>
        private void LogHostExtendedDisplay(HostExtendedDisplayContext ctx, string msg)
        {
            _log.Info($"[ExtDisplay:{ctx.info.SlotId}] {msg}");
        }
    }
}
