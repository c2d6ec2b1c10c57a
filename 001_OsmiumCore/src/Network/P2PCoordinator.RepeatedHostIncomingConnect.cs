/*
 * Runs the host side of an incoming controller connection, from the first request to a working
 * video transport. It checks the target device, optionally asks the local user, and reserves the
 * single host slot under _hostLock. It then subscribes signaling handlers that filter on this
 * session id, accepts the request and waits for the controller's auth payload. A Windows
 * controller asking for WebRTC gets an RTP peer built from its offer. Any other controller goes
 * through bridge candidates, then direct P2P hole punching, then a cloud relay, and a watchdog
 * enforces mutual confirmation afterwards.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Network.Streaming;
using Osmium.Core.Services;

namespace Osmium.Core.Network;

public sealed partial class P2PCoordinator : IDisposable
{
    /// <summary>
    /// Returns false when the request targets another device, is declined, or finds the host busy.
    /// Otherwise it returns true on the WebRTC path, or whether a direct or relayed video transport
    /// came up; timeouts and transport errors surface as exceptions.
    /// </summary>
    public async Task<bool> HandleConnectRequestAsync(IncomingConnectEventArgs args)
    {
        // Requests addressed to another device id are dropped without sending any reply.
        if (args.TargetDeviceId != _settings.Settings.DeviceId) return false;
        // Confirmation is optional; with no handler attached the request is accepted without a
        // prompt. The prompt is awaited before the slot lock is taken.
        if (ConfirmConnection != null)
        {
            var confirmed = await ConfirmConnection.Invoke(args.ClientName);
            if (!confirmed)
            {
                await _signaling.RejectConnectionAsync(args.SessionId, "Rejected by host");
                return false;
            }
        }

        // Check and reservation happen in one lock, so two concurrent requests cannot both claim
        // the slot. A live native handle and a pending reservation each count as busy.
        lock (_hostLock)
        {
            if (_activeHostHandle != IntPtr.Zero)
            {
                // The rejection is fire-and-forget because a lock body cannot await.
                _ = _signaling.RejectConnectionAsync(args.SessionId, "Host busy: another controller is connecting or connected");
                _log.Warn($"Host busy, rejecting controller {args.ClientName} ({args.SessionId.Substring(0, 8)})");
                return false;
            }
            if (_activeHostSessionId != null)
            {
                _ = _signaling.RejectConnectionAsync(args.SessionId, "Host busy reserving slot");
                _log.Warn($"Host busy reserving session {_activeHostSessionId?.Substring(0, 8)}, rejected {args.SessionId.Substring(0, 8)}");
                return false;
            }
            _activeHostSessionId = args.SessionId;
        }

        // Holds the read side of _hostNativeHandleLock for the whole native call, so no exclusive
        // holder of that lock can run during the send. Returns false when no host handle exists,
        // and otherwise true when the native send returns nonzero.
        bool SendHostAuxData(byte[] data, int len)
        {
            _hostNativeHandleLock.EnterReadLock();
            try
            {
                nint handle;
                lock (_hostLock)
                    handle = _activeHostHandle;
                if (handle == IntPtr.Zero)
                    return false;
                return NativeMethods.Osmium_HostSendAuxData(handle, data, len) != 0;
            }
            finally
            {
                _hostNativeHandleLock.ExitReadLock();
            }
        }

        // File transfer needs both a session that is not view-only and the local
        // HostAllowFileTransfer setting.
        bool IsHostFileTransferAllowed() => !_hostViewOnlySession && _settings.Settings.HostAllowFileTransfer;

        // View-only sessions refuse everything, and unknown transfer types fall through to
        // Disabled. File batches also need the local setting, the controller-announced flag and a
        // direction value other than 2.
        AuxTransferRejectReason GetHostAuxRejectReason(AuxTransferType type, long totalBytes)
        {
            if (_hostViewOnlySession)
                return AuxTransferRejectReason.Disabled;
            if (type == AuxTransferType.ClipboardText || type == AuxTransferType.ClipboardImage)
            {
                // Limits are clamped to 1..64 MB plus 64 KiB of slack. For 8 MB: 8*1048576+65536 =
                // 8,454,144 bytes; a stored 0 is treated as 1 MB.
                long maxClipboardBytes = Math.Clamp(_hostRemoteMaxClipboardMb, 1, 64) * 1024L * 1024L + 65536L;
                if (totalBytes > maxClipboardBytes)
                    return AuxTransferRejectReason.TooLarge;
                return AuxTransferRejectReason.None;
            }
            if (type == AuxTransferType.FileBatch)
            {
                if (!_settings.Settings.HostAllowFileTransfer || !_hostRemoteFileTransferEnabled)
                    return AuxTransferRejectReason.Disabled;
                if (_hostRemoteFileTransferDirection == 2)
                    return AuxTransferRejectReason.DirectionNotAllowed;
                // File limits clamp to 1..4096 MB plus 4 MiB of slack. For 100 MB:
                // 104,857,600+4,194,304 = 109,051,904 bytes.
                long maxFileBytes = Math.Clamp(_hostRemoteMaxFileTransferMb, 1, 4096) * 1024L * 1024L + 4194304L;
                if (totalBytes > maxFileBytes)
                    return AuxTransferRejectReason.TooLarge;
                return AuxTransferRejectReason.None;
            }
            return AuxTransferRejectReason.Disabled;
        }

        // Stores a SHA-256 of the text's UTF-8 bytes in _lastHostSyncedClipboardHash before
        // writing. The sequence number reported by the clipboard write goes into
        // _lastHostWrittenClipboardSeq.
        void ApplyRemoteClipboardText(string text)
        {
            if (_hostViewOnlySession)
                return;
            _lastHostSyncedClipboardHash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            WindowsClipboardHelper.TrySetText(text, seq => Volatile.Write(ref _lastHostWrittenClipboardSeq, (long)seq));
        }

        // Same bookkeeping as the text case, but the hash covers the raw DIB bytes.
        void ApplyRemoteClipboardDib(byte[] dibBytes)
        {
            if (_hostViewOnlySession)
                return;
            _lastHostSyncedClipboardHash = SHA256.HashData(dibBytes);
            WindowsClipboardHelper.TrySetDib(dibBytes, seq => Volatile.Write(ref _lastHostWrittenClipboardSeq, (long)seq));
        }

        // Returns 0 unless outgoing files are allowed and the direction is Bidirectional or
        // HostToControllerOnly. Unlike the incoming limit it adds no slack, so 5000 MB clamps to
        // 4096 MB = 4,294,967,296 bytes.
        long GetHostMaxOutgoingFileBytes()
        {
            if (!_hostViewOnlySession && _hostRemoteFileTransferEnabled && _settings.Settings.HostAllowFileTransfer)
            {
                switch ((FileTransferDirection)_hostRemoteFileTransferDirection)
                {
                    case FileTransferDirection.Bidirectional:
                    case FileTransferDirection.HostToControllerOnly:
                        return Math.Clamp(_hostRemoteMaxFileTransferMb, 1, 4096) * 1024L * 1024L;
                }
            }
            return 0L;
        }

        void OnHostClipboardWritten(uint seq)
        {
            Volatile.Write(ref _lastHostWrittenClipboardSeq, (long)seq);
        }

        void OnHostStats(in OsmiumHostStats stats)
        {
            HostStatsUpdated?.Invoke(stats);
        }

        void OnHostSessionEnded(int code, string msg)
        {
            _log.Info($"Host session ended ({code}): {msg}");
        }

        // Blocks the calling thread for up to 45 s on the async confirmation. actionType 1 means
        // install and any other value means not install. Returns 1 only on an explicit yes; no
        // handler, timeout, a false answer or an exception all give 0.
        int OnDriverActionConfirm(int actionType)
        {
            if (ConfirmDriverActionAsync == null)
                return 0;
            try
            {
                bool isInstall = actionType == 1;
                var confirmTask = ConfirmDriverActionAsync.Invoke(isInstall, args.ClientName);
                if (confirmTask.Wait(45000))
                    return confirmTask.Result ? 1 : 0;
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        // Null pointers and non-positive lengths are ignored. The native bytes are copied into a
        // managed array before the channel sees them. The channel is read volatilely, so a channel
        // swapped in or cleared on another thread is observed.
        void OnHostAuxData(nint dataPtr, int length)
        {
            if (dataPtr == IntPtr.Zero || length <= 0)
                return;
            var hostAuxChannel = Volatile.Read(ref _hostAuxChannel);
            if (hostAuxChannel == null)
                return;
            var buffer = new byte[length];
            Marshal.Copy(dataPtr, buffer, 0, length);
            hostAuxChannel.HandleIncomingPacket(buffer);
        }

        // Stores the controller's feature settings with the same clamps the limit checks use, so
        // those checks never see an out-of-range value. Disabling file transfer cancels transfers
        // in flight, and the Windows file clipboard is republished on the thread pool.
        void ApplyAuxFeatureConfig(AuxTransferChannel auxChannel, AuxFeatureConfig cfg)
        {
            _hostRemoteSharedClipboardEnabled = cfg.SharedClipboardEnabled;
            _hostRemoteFileTransferEnabled = cfg.FileTransferEnabled;
            _hostRemoteFileTransferDirection = (int)cfg.FileTransferDirection;
            _hostRemoteMaxFileTransferMb = Math.Clamp(cfg.MaxFileTransferMb, 1, 4096);
            _hostRemoteMaxClipboardMb = Math.Clamp(cfg.MaxClipboardMb, 1, 64);
            if (!cfg.FileTransferEnabled)
                auxChannel.CancelAllFileTransfers();
            _ = Task.Run(() => auxChannel.PublishWindowsFileClipboard());
        }

        // relayOnly skips direct P2P for video and also feeds into the relay-upgrade decision
        // below.
        var beta = _settings.Settings.BetaFeatures;
        var relayOnly = beta.AlwaysUseRelayForNativeConnections;
        _log.Info($"Host accepting {args.ClientName}, fetching bridge credentials (relayOnly={relayOnly})");

        // Each completion source is filled by a handler that matches on session id. TrySetResult
        // keeps only the first event and ignores duplicates.
        var authTcs = new TaskCompletionSource<ConnectAuthEventArgs>();
        var bridgeReadyTcs = new TaskCompletionSource<BridgeReadyEventArgs>();
        var relayFallbackTcs = new TaskCompletionSource<RelayFallbackEventArgs>();
        var webrtcOfferTcs = new TaskCompletionSource<WebRtcSdpEventArgs>();
        WebRtcPeerTransport? hostWebRtc = null;
        void onAuth(ConnectAuthEventArgs a) { if (a.SessionId == args.SessionId) authTcs.TrySetResult(a); }
        void onBridgeReady(BridgeReadyEventArgs br) { if (br.SessionId == args.SessionId) bridgeReadyTcs.TrySetResult(br); }
        // Relay fallbacks for the audio channel are ignored here; only non-audio fallbacks
        // complete this source.
        void onRelayFallback(RelayFallbackEventArgs rf)
        {
            if (rf.SessionId != args.SessionId) return;
            if (string.Equals(rf.Channel, "audio", StringComparison.OrdinalIgnoreCase)) return;
            relayFallbackTcs.TrySetResult(rf);
        }
        void onWebrtcOffer(WebRtcSdpEventArgs offer) { if (offer.SessionId == args.SessionId) webrtcOfferTcs.TrySetResult(offer); }
        // ICE candidates that arrive before the WebRTC peer exists are buffered under
        // earlyIceLock. Later ones go straight to the peer, and AddRemoteIceCandidate is called
        // outside the lock.
        var earlyIceLock = new object();
        var earlyWebRtcIce = new List<WebRtcIceEventArgs>();
        bool keepWebRtcIceHandler = false;
        void onWebrtcIce(WebRtcIceEventArgs ice)
        {
            if (ice.SessionId != args.SessionId) return;
            WebRtcPeerTransport? pc;
            lock (earlyIceLock)
            {
                pc = hostWebRtc;
                if (pc == null)
                    earlyWebRtcIce.Add(ice);
            }
            if (pc != null)
                pc.AddRemoteIceCandidate(ice.Candidate, ice.SdpMid, ice.SdpMLineIndex);
        }

        // Handlers are attached before accepting, so replies that arrive right after acceptance
        // are not lost.
        _signaling.ConnectRequestAcceptedReceived += onAuth;
        _signaling.WebRtcOfferReceived += onWebrtcOffer;
        _signaling.BridgeReadyReceived += onBridgeReady;
        _signaling.RelayFallbackReceived += onRelayFallback;
        _signaling.WebRtcIceReceived += onWebrtcIce;

        await _signaling.AcceptConnectionAsync(args.SessionId);

        try
        {
            // After 30 s the token cancels authTcs, and the await throws TaskCanceledException out
            // through the finally block.
            using var ctsAuth = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var rAuth = ctsAuth.Token.Register(() => authTcs.TrySetCanceled());
            var authEv = await authTcs.Task;

            _log.Info($"Host received auth payload for {args.ClientName}");
            // A null ClientWantsWebRtc counts as false, which sends Windows controllers down the
            // classic path.
            if (authEv.ClientIsWindows && (authEv.ClientWantsWebRtc ?? false))
            {
                _log.Info($"Host waiting for WebRTC offer from controller {args.ClientName}");
                // The controller has 12 s to send its offer once auth has arrived.
                using var ctsOffer = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                using var rOffer = ctsOffer.Token.Register(() => webrtcOfferTcs.TrySetCanceled());
                var offer = await webrtcOfferTcs.Task;
                var systemInfo = _signaling.System ?? new SignalingClient.SystemInfo();
                var stunUrls = new List<string>();
                if (systemInfo.IceServers != null)
                {
                    for (var i = 0; i < systemInfo.IceServers.Length; i++)
                    {
                        var raw = (systemInfo.IceServers[i] ?? string.Empty).Trim();
                        if (raw.Length == 0)
                            continue;

                        if (!raw.Contains("://", StringComparison.Ordinal))
                        {
                            stunUrls.Add("stun:" + raw);
                            continue;
                        }

                        Uri? parsed;
                        if (!Uri.TryCreate(raw, UriKind.Absolute, out parsed) || parsed == null)
                            continue;

                        var scheme = parsed.Scheme.ToLowerInvariant();
                        if (scheme != "stun" && scheme != "stuns")
                            continue;
                        stunUrls.Add(raw);
                    }
                }
                _log.Info($"Host WebRTC ICE server candidates: count={stunUrls.Count} first={(stunUrls.Count > 0 ? stunUrls[0] : "<none>")}");

                var sid = args.SessionId;
                var videoGate = new ProtectedTransportSendGate();
                var webrtc = WebRtcPeerTransport.CreateRtpModePeer(stunUrls, _log, videoGate);
                // If applying the offer or sending the answer fails, the peer is disposed before
                // the error is rethrown.
                try
                {
                    var answerSdp = webrtc.ApplyRemoteOfferGetAnswer(offer.Sdp);
                    await _signaling.SendWebRtcAnswerAsync(sid, answerSdp);
                    _log.Info($"Host WebRTC answer sent to controller {args.ClientName}");
                }
                catch
                {
                    webrtc.Dispose();
                    throw;
                }
                List<WebRtcIceEventArgs>? flushed;
                // Publishing hostWebRtc and draining the buffer in the same lock means a candidate
                // arriving at that moment is either buffered and flushed, or delivered directly,
                // and never lost.
                lock (earlyIceLock)
                {
                    hostWebRtc = webrtc;
                    flushed = earlyWebRtcIce.Count > 0 ? new List<WebRtcIceEventArgs>(earlyWebRtcIce) : null;
                    earlyWebRtcIce.Clear();
                }
                lock (_hostLock)
                    _activeHostWebRtc = webrtc;
                if (flushed != null)
                {
                    foreach (var ice in flushed)
                        webrtc.AddRemoteIceCandidate(ice.Candidate, ice.SdpMid, ice.SdpMLineIndex);
                }
                _log.Info($"Host transport ready via Osmium-managed RTP (session {args.SessionId.Substring(0, 8)})");
                // Tells the finally block to leave the ICE handler attached for trickled
                // candidates after this method returns.
                keepWebRtcIceHandler = true;
                return true;
            }
            if (authEv.ClientIsWindows && !(authEv.ClientWantsWebRtc ?? false))
            {
                _log.Info($"Host skipping WebRTC offer DataChannels for {args.ClientName}; controller requested classic TCP");
            }

            // The classic path cannot proceed without the controller's public endpoint.
            if (string.IsNullOrWhiteSpace(authEv.PublicIp) || authEv.PublicPort <= 0)
                throw new InvalidOperationException("Controller did not provide public IP and port");

            var (stunHost, stunPort) = GetStunEndpoint();
            // Builds two transports, one for video and one for audio. The audio one is chained
            // with ContinueWith, so it is created after the video one finishes rather than in
            // parallel.
            var transportTask = Task.Run(() => CreateSessionTransport(stunHost, stunPort, false));
            var audioTransportTask = transportTask.ContinueWith(_ => CreateSessionTransport(stunHost, stunPort, false));
            var (transport, localCandidatesJson) = await transportTask;
            var (audioTxLocal, localAudioCandidatesJson) = await audioTransportTask;
            var sessionToken = Core.Protocol.OsmiumPacket.GenerateSessionToken();
            var audioSessionToken = Core.Protocol.OsmiumPacket.GenerateSessionToken();
            // Both candidate sets go out in one signaling message, and the controller answers with
            // BridgeReady.
            await _signaling.SendBridgeCandidatesAsync(args.SessionId, localCandidatesJson, localAudioCandidatesJson);

            using var ctsBridge = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var rBridge = ctsBridge.Token.Register(() => bridgeReadyTcs.TrySetCanceled());
            var bridge = await bridgeReadyTcs.Task;

            var sidForAudio = args.SessionId;
            var audioCt = _relayCts?.Token ?? CancellationToken.None;
            // Audio is attached fire-and-forget with its own token, under the relay CTS when one
            // exists.
            _ = AttachRelayAudioHostTransportAsync(sidForAudio, audioSessionToken, audioCt, audioTxLocal);

            bool skipDirectVideo = relayOnly;
            // With relayOnly the loop condition fails at once, so no direct attempt runs and the
            // relay is tried next.
            int maxDirectAttempts = skipDirectVideo ? 1 : P2PTransportRoute.MainStreamRetryFullCycles + 1;
            int p2pPunchTimeoutMs = GetEffectiveP2pPunchTimeoutMs();
            var epSb = new StringBuilder(128);
            int transportRoute = 0;
            CloudRelayTransport? hostRelay = null;

            Func<Task<bool>> tryDirectVideoAsync = async () =>
            {
                int connected = 0;
                for (int attempt = 1; !skipDirectVideo && attempt <= maxDirectAttempts; attempt++)
                {
                    // Retries resend the bridge candidates first; send errors are swallowed so the
                    // attempt still runs.
                    if (attempt > 1)
                    {
                        try { await _signaling.SendBridgeCandidatesAsync(args.SessionId, localCandidatesJson, localAudioCandidatesJson); } catch { }
                    }

                    long attemptStartMs = Environment.TickCount64;
                    epSb.Clear();
                    connected = await Task.Run(() =>
                        NativeMethods.Osmium_ConnectPeerP2P(transport, sessionToken, 2, bridge.CandidatesJson, p2pPunchTimeoutMs, out transportRoute, epSb, epSb.Capacity));

                    if (connected != 0)
                    {
                        _log.Info($"Host video direct P2P succeeded (attempt={attempt}, route={transportRoute}, ep={epSb})");
                        break;
                    }

                    long attemptElapsedMs = Environment.TickCount64 - attemptStartMs;
                    // Retrying stops when an attempt failed in under 200 ms or a relay fallback
                    // has already arrived. For example, a punch that fails after 150 ms ends the
                    // loop instead of using up the retry cycles.
                    if (attemptElapsedMs < 200 || relayFallbackTcs.Task.IsCompleted) break;
                }
                return connected != 0;
            };

            Func<Task<bool>> tryRelayVideoAsync = async () =>
            {
                try
                {
                    // Asks the server for a video relay only when the bridge carried no token and
                    // no fallback has arrived yet; failures are ignored.
                    if (string.IsNullOrWhiteSpace(bridge.RelayToken) && !relayFallbackTcs.Task.IsCompleted)
                        await _signaling.SendRelayFallbackAsync(args.SessionId, "video");
                }
                catch { }
                RelayFallbackEventArgs? earlyRelayFallback = null;
                string relayToken = bridge.RelayToken;
                // The relay path falls back to "/relay" when the bridge gives none, and a fallback
                // event's path overrides it.
                string relayPath = string.IsNullOrWhiteSpace(bridge.RelayPath) ? "/relay" : bridge.RelayPath;
                if (string.IsNullOrWhiteSpace(relayToken))
                {
                    try
                    {
                        earlyRelayFallback = await _signaling.WaitForRelayAllocationAsync(relayFallbackTcs.Task, args.SessionId, "video", CancellationToken.None, null);
                        relayToken = earlyRelayFallback.RelayToken;
                        if (!string.IsNullOrWhiteSpace(earlyRelayFallback.RelayPath))
                            relayPath = earlyRelayFallback.RelayPath;
                    }
                    catch { }
                }
                if (string.IsNullOrWhiteSpace(relayToken))
                    return false;

                // Disposes any relay from an earlier call before a new one is created over the
                // same transport.
                hostRelay?.Dispose();
                var relayBaseUrl = SignalingClient.NormalizeServerUrl(_settings.Settings.SignalingServerUrl);
                var relayUri = CloudRelayTransport.BuildRelayUri(relayBaseUrl, relayPath, args.SessionId, "host", relayToken, null);
                hostRelay = new CloudRelayTransport(transport, "Relay", _log);
                if (!await hostRelay.ConnectAndBindAsync(relayUri, sessionToken, 2, GetEffectiveRelayConnectTimeoutMs(), CancellationToken.None, _signaling, earlyRelayFallback))
                {
                    hostRelay.Dispose();
                    hostRelay = null;
                    return false;
                }

                // Marks the route as CloudRelay and replaces the endpoint text with the relay's
                // label.
                transportRoute = TransportRoutes.CloudRelay;
                epSb.Clear();
                epSb.Append(hostRelay.EndpointLabel);

                // When upgrade is off, a null STUN host and port 0 are passed to the native
                // configuration.
                bool relayUpgradeEnabled = GetEffectiveRelayAutoUpgrade(relayOnly);
                string? upgradeStunHost = null;
                ushort upgradeStunPort = 0;
                if (relayUpgradeEnabled)
                {
                    var srv = GetStunEndpoint();
                    upgradeStunHost = srv.Item1;
                    upgradeStunPort = srv.Item2;
                }
                NativeMethods.Osmium_ConfigureTransportP2pUpgrade(
                    transport, relayUpgradeEnabled ? 1 : 0, upgradeStunHost, upgradeStunPort, GetEffectiveRelayUpgradeInitialDelayMs(), GetEffectiveRelayUpgradeIntervalMs());
                return true;
            };

            bool directOk = await tryDirectVideoAsync();
            // Short-circuit: the relay is attempted only when direct P2P did not connect.
            bool videoReady = directOk || await tryRelayVideoAsync();

            var epDisplayV = epSb.Length > 0 ? epSb.ToString() : "Relayed";
            _log.Info($"Host transport: route={transportRoute} ep={epDisplayV} (session={args.SessionId})");

            var confirmSid = args.SessionId;
            var confirmWatchdogCts = new CancellationTokenSource();
            // Watchdog for this session id. After 2 s it resends the session confirm if a handle
            // exists but the session is not established. After 13 s more, 15 s in total, it stops
            // the host session if still unconfirmed; all exceptions are swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), confirmWatchdogCts.Token);
                    bool resendConfirm;
                    lock (_hostLock)
                    {
                        resendConfirm = _activeHostHandle != IntPtr.Zero
                            && !_hostSessionEstablished
                            && string.Equals(_activeHostSessionId, confirmSid, StringComparison.Ordinal);
                    }
                    if (resendConfirm)
                        await _signaling.SendSessionConfirmAsync(confirmSid);

                    await Task.Delay(TimeSpan.FromSeconds(13), confirmWatchdogCts.Token);
                    bool confirmTimedOut;
                    lock (_hostLock)
                    {
                        confirmTimedOut = _activeHostHandle != IntPtr.Zero
                            && !_hostSessionEstablished
                            && string.Equals(_activeHostSessionId, confirmSid, StringComparison.Ordinal);
                    }
                    if (confirmTimedOut)
                    {
                        _log.Warn($"Host session {confirmSid} timed out waiting for controller mutual confirmation");
                        StopHostSession(true, "Mutual confirmation timed out");
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                }
            });

            // A false result still leaves the watchdog running and the audio attachment in
            // progress.
            return videoReady;
        }
        finally
        {
            // Handlers are detached on every exit, including timeouts and thrown errors; the ICE
            // handler stays attached once a WebRTC peer is ready, so trickled candidates still arrive.
            _signaling.ConnectRequestAcceptedReceived -= onAuth;
            _signaling.BridgeReadyReceived -= onBridgeReady;
            _signaling.RelayFallbackReceived -= onRelayFallback;
            _signaling.WebRtcOfferReceived -= onWebrtcOffer;
            if (!keepWebRtcIceHandler)
                _signaling.WebRtcIceReceived -= onWebrtcIce;
        }
    }
}
