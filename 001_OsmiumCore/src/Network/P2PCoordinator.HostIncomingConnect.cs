using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Services;
using static Osmium.Core.Interop.NativeMethods;

namespace Osmium.Core.Network
{
    public sealed partial class P2PCoordinator : IDisposable
    {
        private async Task HandleIncomingConnectAsync(IncomingConnectEventArgs args)
        {
            // Extended-display requests take a separate path and skip every check below.
            if (args.ExtendedDisplay)
            {
                await HandleIncomingExtendedDisplayConnectAsync(args);
                return;
            }

            try
            {
                if (!EffectiveAllowRemoteControl)
                {
                    await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId, "REMOTE_DISABLED", "Host disabled remote control");
                    return;
                }

                if (HasActiveHostPipeline)
                {
                    await _signaling.SendConnectRejectAsync(
                        args.SessionId,
                        args.ClientDeviceId,
                        "HOST_BUSY",
                        "Another remote control session is already active");
                    return;
                }

                // Relay-only applies if either the host or the controller asks for it.
                var relayOnly = _settings.Settings.RelayOnly || args.RelayOnly;
                // Encryption is on if either side requires it, and the controller's flag must
                // match the result exactly.
                var transportEncryption = args.EncryptionRequired || _settings.Settings.EnableEncryption;

                if (args.EnableEncryption != transportEncryption)
                {
                    await _signaling.SendConnectRejectAsync(
                        args.SessionId,
                        args.ClientDeviceId,
                        "ENCRYPTION_MISMATCH",
                        "Encryption setting mismatch between host and controller");
                    return;
                }

                // The approval dialog is skipped for verified same-account controllers or when no
                // handler is attached.
                if (!args.SameAccountVerified &&
                    _settings.Settings.RequireApprovalDialog &&
                    ConfirmIncomingConnectionAsync != null)
                {
                    var approved = await ConfirmIncomingConnectionAsync.Invoke(args);
                    if (!approved)
                    {
                        await _signaling.SendConnectRejectAsync(
                            args.SessionId,
                            args.ClientDeviceId,
                            "USER_DECLINED",
                            "Host user declined connection");
                        return;
                    }

                    // The approval dialog waits on the user for an open-ended time, so the policy
                    // is checked again after a yes.
                    if (!EffectiveAllowRemoteControl)
                    {
                        await _signaling.SendConnectRejectAsync(
                            args.SessionId,
                            args.ClientDeviceId,
                            "REMOTE_DISABLED",
                            "Host disabled remote control");
                        return;
                    }
                }

                // Convert.FromHexString throws on odd-length or non-hex input, and the outer catch
                // only logs that. A valid id must decode to exactly 16 bytes, which is 32 hex
                // characters.
                var sessionToken = Convert.FromHexString(args.SessionId);
                if (sessionToken.Length != 16)
                {
                    await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId,
                        "BAD_TOKEN", "Invalid session token");
                    return;
                }

                using var hostEcdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                var hostPubKeyDer = hostEcdh.PublicKey.ExportSubjectPublicKeyInfo();
                var authNonce = RandomNumberGenerator.GetBytes(16);
                var clientPubKeyDer = Convert.FromBase64String(args.ClientPublicKeyBase64);
                var identity = _settings.Identity;
                // The same-account secret is used only when the account match is verified and the
                // secret is non-blank. In every other case the temporary access code is the
                // secret.
                var accessSecret = args.SameAccountVerified && !string.IsNullOrWhiteSpace(args.SameAccountAuthSecret)
                    ? args.SameAccountAuthSecret
                    : identity.TemporaryAccessCode;
                // The expected tag is computed from the secret, session token, fresh nonce and
                // both public keys. A tag computed for a different session, nonce or key pair
                // therefore differs from this one.
                var expectedAccessMac = ComputeAccessAuthTag(
                    accessSecret,
                    sessionToken,
                    authNonce,
                    clientPubKeyDer,
                    hostPubKeyDer);
                var fixedAccessCodeEnabled =
                    identity.UseFixedAccessCode &&
                    !string.IsNullOrWhiteSpace(identity.FixedAccessCode);
                // When no fixed code is set, this 32-byte buffer keeps the argument non-null for
                // the native auth call and for zeroing in finally. It is compared only when
                // fixedAccessCodeEnabled is true.
                var expectedFixedAccessMac = fixedAccessCodeEnabled
                    ? ComputeAccessAuthTag(
                        identity.FixedAccessCode,
                        sessionToken,
                        authNonce,
                        clientPubKeyDer,
                        hostPubKeyDer)
                    : new byte[32];
                var audioSessionToken = DeriveAudioSessionToken(sessionToken);
                byte[]? sessionKey = null;
                byte[]? chatAesKey = null;
                IntPtr transport = IntPtr.Zero;
                IntPtr audioTransport = IntPtr.Zero;
                Task<(IntPtr IntPtr, string Json)>? cloudProbeTask = null;
                Task<(IntPtr IntPtr, string Json)>? udpProbeTask = null;
                CloudRelayTransport? hostRelay = null;
                CloudRelayTransport? hostAudioRelay = null;
                CancellationTokenSource? hostAudioCts = null;
                Task? hostAudioTask = null;
                var hostAudioAttachLock = new object();
                var activeHostHandleForAudio = IntPtr.Zero;
                var audioTransportReady = false;
                var audioTransportAttached = false;

                WebRtcPeerTransport? hostWebRtc = null;
                bool connectionEstablished = false;
                OsmiumClientConfig clientConfig = default;
                // RunContinuationsAsynchronously keeps the rest of this handler from running
                // inline on the signaling thread that completes the source.
                var authTcs = new TaskCompletionSource<ConnectAuthEventArgs>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                var bridgeReadyTcs = new TaskCompletionSource<BridgeReadyEventArgs>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                var relayFallbackTcs = new TaskCompletionSource<RelayFallbackEventArgs>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                var webrtcOfferTcs = new TaskCompletionSource<WebRtcSdpEventArgs>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

                var early = new System.Collections.Generic.List<WebRtcIceEventArgs>();
                var earlyLock = new object();

                // Signaling events are shared by all sessions, so each handler filters on this
                // session's id. TrySetResult makes the first matching event win and silently drops
                // duplicates.
                void onAuth(ConnectAuthEventArgs e)
                {
                    if (string.Equals(e.SessionId, args.SessionId, StringComparison.Ordinal))
                        authTcs.TrySetResult(e);
                }

                void onBridgeReady(BridgeReadyEventArgs e)
                {
                    if (string.Equals(e.SessionId, args.SessionId, StringComparison.Ordinal))
                        bridgeReadyTcs.TrySetResult(e);
                }

                void onRelayFallback(RelayFallbackEventArgs e)
                {
                    if (string.Equals(e.SessionId, args.SessionId, StringComparison.Ordinal))
                        relayFallbackTcs.TrySetResult(e);
                }

                void onWebRtcOffer(WebRtcSdpEventArgs e)
                {
                    if (string.Equals(e.SessionId, args.SessionId, StringComparison.Ordinal))
                        webrtcOfferTcs.TrySetResult(e);
                }

                // ICE candidates can arrive before the WebRTC peer exists. Until then they are
                // queued under earlyLock and replayed after the peer is created.
                void onWebRtcIce(WebRtcIceEventArgs e)
                {
                    if (!string.Equals(e.SessionId, args.SessionId, StringComparison.Ordinal)) return;
                    var p = hostWebRtc;
                    if (p != null)
                        p.AddRemoteIceCandidate(e.Candidate, e.SdpMid, e.SdpMLineIndex);
                    else
                    {
                        lock (earlyLock) early.Add(e);
                    }
                }

                // The handlers are attached before the challenge is sent, so a fast auth reply
                // cannot arrive unobserved. The finally block detaches them on every exit path.
                _signaling.ConnectAuthReceived += onAuth;
                _signaling.BridgeReady += onBridgeReady;
                _signaling.RelayFallbackReceived += onRelayFallback;
                _signaling.WebRtcOfferReceived += onWebRtcOffer;
                _signaling.WebRtcIceReceived += onWebRtcIce;
                // This stays 0 until a route is chosen. The WebRTC path sets it to 3.
                int transportRoute = 0;
                var epSb = new StringBuilder(128);
                var sessionKeyEstablished = false;
                var chatSupported = false;
                string hostStunHost = string.Empty;
                ushort hostStunPort = 0;
                var samePublicNetwork = false;
                try
                {
                    await _signaling.SendConnectChallengeAsync(
                        args.SessionId,
                        args.ClientDeviceId,
                        Convert.ToBase64String(hostPubKeyDer),
                        Convert.ToBase64String(authNonce),
                        transportEncryption,
                        relayOnly: relayOnly);

                    string? stunHost;
                    ushort stunPort;
                    if (!relayOnly)
                    {
                        var (builtInHost, builtInPort) = GetStunEndpoint();
                        stunHost = builtInHost;
                        stunPort = builtInPort;
                    }
                    else
                    {
                        stunHost = null;
                        stunPort = 0;
                    }
                    // A STUN server supplied by the controller replaces the built-in one only when
                    // relay-only is off and no local port override is configured.
                    if (!relayOnly &&
                        _settings.Settings.StunPortOverride <= 0 &&
                        !string.IsNullOrWhiteSpace(args.StunHost) &&
                        args.StunPort > 0)
                    {
                        stunHost = args.StunHost;
                        stunPort = args.StunPort;
                    }

                    // Both transports are probed in the background while the controller computes
                    // its auth tag. The first probe uses mode 0 with no STUN server.
                    cloudProbeTask = Task.Run(() =>
                    {
                        Osmium_CreateHostTransportEx(
                            0, sessionToken, 16, null, 0,
                            out var probeTransport,
                            out var probeCandidates);
                        return (probeTransport, probeCandidates ?? string.Empty);
                    });

                    // The second probe is chained after the first, so the two native creations
                    // never run at the same time. It uses mode 1 with STUN unless relay-only is
                    // set, in which case it falls back to mode 0.
                    udpProbeTask = cloudProbeTask.ContinueWith(_ =>
                    {
                        Osmium_CreateHostTransportEx(
                            relayOnly ? 0 : 1,
                            sessionToken,
                            16,
                            relayOnly || string.IsNullOrWhiteSpace(stunHost) ? null : stunHost,
                            stunPort,
                            out var probeTransport,
                            out var probeCandidates);
                        return (probeTransport, probeCandidates ?? string.Empty);
                    }, TaskScheduler.Default);

                    // Wait for auth (valid or invalid password)
                    ConnectAuthEventArgs authEvt;
                    // The controller has 15 seconds to answer the challenge. On timeout, the
                    // registration cancels authTcs and the method returns without sending a
                    // reject.
                    using (var authCts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                    using (authCts.Token.Register(() => authTcs.TrySetCanceled()))
                    {
                        try
                        {
                            authEvt = await authTcs.Task;
                        }
                        catch (OperationCanceledException)
                        {
                            _log.Warn($"Timed out waiting for access code auth from {args.ClientDeviceId}");
                            return;
                        }
                    }

                    byte[] authTag;
                    try
                    {
                        // Malformed Base64 gets the same reject as a wrong access code.
                        authTag = Convert.FromBase64String(authEvt.AuthTagBase64);
                    }
                    catch
                    {
                        await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId,
                            "INVALID_ACCESS_CODE", "Invalid remote access code");
                        return;
                    }

                    // The controller's tag must be exactly 32 bytes. It is accepted if it matches
                    // the temporary or same-account tag, or, only when a fixed code is enabled,
                    // the fixed-code tag. FixedTimeEquals keeps the time taken the same however
                    // many bytes match.
                    if (authTag.Length != 32 ||
                        (!CryptographicOperations.FixedTimeEquals(authTag, expectedAccessMac) &&
                        (!fixedAccessCodeEnabled ||
                         !CryptographicOperations.FixedTimeEquals(authTag, expectedFixedAccessMac))))
                    {
                        _log.Warn($"Rejected incoming connection from {args.ClientDeviceId}: invalid access code");
                        await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId,
                            "INVALID_ACCESS_CODE", "Invalid remote access code");
                        return;
                    }

                    string localCandidatesJson;
                    string localAudioCandidatesJson;
                    // One timeout covers both probes together, not each probe separately.
                    using (var probeCts = new CancellationTokenSource(GetEffectiveProbeTimeout()))
                    {
                        // The field is cleared before the await because the video transport now
                        // belongs to `transport`. Without this, the finally block would release
                        // the same native transport a second time through
                        // ReleaseTransportWhenReady.
                        var videoProbeTask = cloudProbeTask;
                        cloudProbeTask = null;
                        (transport, localCandidatesJson) =
                            await CompleteTransportProbeAsync(videoProbeTask, relayOnly, probeCts.Token);
                        // The same ownership handoff applies here. Once awaited, the audio probe
                        // result belongs to `audioTransport`, and only probes that were never
                        // awaited are released in finally.
                        var audioProbeTask = udpProbeTask;
                        udpProbeTask = null;
                        (audioTransport, localAudioCandidatesJson) =
                            await CompleteTransportProbeAsync(audioProbeTask!, relayOnly, probeCts.Token);
                    }

                    // Only the video transport is required. The audio transport may be zero, and
                    // every later audio step checks for that.
                    if (transport == IntPtr.Zero)
                    {
                        await _signaling.SendConnectRejectAsync(
                            args.SessionId,
                            args.ClientDeviceId,
                            "TRANSPORT_ERROR",
                            "Host failed to bind UDP socket");
                        return;
                    }

                    // WebRTC clients get no UDP candidates because they gather their own over ICE.
                    // Relay-only sends "[]" so no direct address is advertised. If the send fails,
                    // the method returns without a reject.
                    if (!await _signaling.SendConnectAuthVerifiedAsync(
                            args.SessionId,
                            args.ClientDeviceId,
                            AppVersionInfo.Current,
                            candidatesJson: args.WebRtcRequested ? null : (relayOnly ? "[]" : localCandidatesJson),
                            audioCandidatesJson: args.WebRtcRequested ? null : (relayOnly ? "[]" : localAudioCandidatesJson)))
                        return;

                    var reliableTunnel = false;
                    if (args.WebRtcRequested)
                    {
                        if (relayOnly)
                        {
                            await _signaling.SendConnectRejectAsync(
                                args.SessionId,
                                args.ClientDeviceId,
                                "TRANSPORT_ERROR",
                                "Cloud relay only mode does not support WebRTC clients");
                            return;
                        }

                        // From this point, any failure makes the finally block send a session-end
                        // notice to the peer.
                        sessionKeyEstablished = true;
                        sessionKey = DeriveSessionAesKey(hostEcdh, clientPubKeyDer, sessionToken);

                        if (audioTransport != IntPtr.Zero)
                        {
                            // The audio key is derived from the session key and wiped as soon as
                            // the native transport has it.
                            var audioKey = DeriveAudioAesKey(sessionKey);
                            try
                            {
                                Osmium_SetTransportEncryption(audioTransport, transportEncryption ? 1 : 0);
                                if (transportEncryption)
                                    Osmium_SetTransportKey(audioTransport, audioKey);
                                Osmium_SetTransportKcpEnabled(audioTransport, 0);
                            }
                            finally
                            {
                                CryptographicOperations.ZeroMemory(audioKey);
                            }
                        }

                        var hostWebRtcStun = string.IsNullOrWhiteSpace(args.StunHost)
                            ? (stunHost ?? string.Empty)
                            : args.StunHost;
                        var hostWebRtcStunPort = args.StunPort > 0 ? args.StunPort : stunPort;
                        var webRtc = new WebRtcPeerTransport(transport, audioTransport, _signaling, args.SessionId, _log);
                        if (!webRtc.InitializePeerConnection(hostWebRtcStun, hostWebRtcStunPort, sessionToken, audioSessionToken))
                        {
                            webRtc.Dispose();
                            await _signaling.SendConnectRejectAsync(
                                args.SessionId,
                                args.ClientDeviceId,
                                "TRANSPORT_ERROR",
                                "Host failed to initialize WebRTC transport");
                            return;
                        }

                        audioTransportReady = audioTransport != IntPtr.Zero;

                        List<WebRtcIceEventArgs> drain;
                        // The peer is published and the queue is taken under the same lock that
                        // onWebRtcIce uses for queuing.
                        lock (earlyLock)
                        {
                            hostWebRtc = webRtc;
                            drain = early.ToList();
                            early.Clear();
                        }
                        foreach (var e in drain)
                        {
                            webRtc.AddRemoteIceCandidate(e.Candidate, e.SdpMid, e.SdpMLineIndex);
                        }

                        // Wait for offer from client
                        WebRtcSdpEventArgs offerEvt;
                        using (var offerCts = new CancellationTokenSource(TimeSpan.FromSeconds(18)))
                        using (offerCts.Token.Register(() => webrtcOfferTcs.TrySetCanceled()))
                        {
                            try
                            {
                                offerEvt = await webrtcOfferTcs.Task;
                            }
                            catch (OperationCanceledException)
                            {
                                _log.Warn($"Timed out waiting for WebRTC offer for session {args.SessionId}");
                                return;
                            }
                        }

                        // Process offer
                        var answer = await webRtc.HandleRemoteOfferAndCreateAnswerAsync(offerEvt.Sdp);
                        if (string.IsNullOrWhiteSpace(answer))
                        {
                            await _signaling.SendConnectRejectAsync(
                                args.SessionId,
                                args.ClientDeviceId,
                                "TRANSPORT_ERROR",
                                "Host failed to generate WebRTC answer");
                            return;
                        }
                        await _signaling.SendWebRtcAnswerAsync(args.SessionId, answer);

                        var open = await webRtc.WaitForChannelsReadyAsync(18000, CancellationToken.None);
                        if (!open)
                        {
                            _log.Warn($"WebRTC P2P channels failed to open for session {args.SessionId}");
                            return;
                        }

                        transportRoute = 3;
                        reliableTunnel = true;
                        epSb.Clear();
                        epSb.Append(webRtc.EndpointLabel);

                        // On the WebRTC path the key is applied only after the channels open. The
                        // session key is wiped right after tunnel auth. No chat key is derived on
                        // this path, so no chat context is set.
                        Osmium_SetTransportEncryption(transport, transportEncryption ? 1 : 0);
                        if (transportEncryption)
                            Osmium_SetTransportKey(transport, sessionKey);
                        Osmium_SetTransportKcpEnabled(transport, 0);

                        var hostDataAuth = Osmium_WaitClientAuthHost(
                            transport, expectedAccessMac, expectedFixedAccessMac,
                            fixedAccessCodeEnabled ? 1 : 0, 12000, out clientConfig);
                        CryptographicOperations.ZeroMemory(sessionKey);
                        sessionKey = null;

                        if (hostDataAuth != 1)
                        {
                            _log.Warn($"Rejected incoming WebRTC connection from {args.ClientDeviceId}: tunnel auth failed or timed out");
                            await _signaling.SendConnectRejectAsync(
                                args.SessionId,
                                args.ClientDeviceId,
                                "INVALID_ACCESS_CODE",
                                "Tunnel access code verification failed");
                            return;
                        }
                    }
                    else
                    {
                        using var bridgeCts = new CancellationTokenSource(TimeSpan.FromSeconds(18));
                        using var bridgeReg = bridgeCts.Token.Register(() => bridgeReadyTcs.TrySetCanceled());
                        BridgeReadyEventArgs bridge;
                        try
                        {
                            // Candidates are resent every 4 seconds until bridge-ready arrives or
                            // 18 seconds pass. The linked slice cancels the pending delay when the
                            // bridge wins. After a timeout, awaiting the cancelled source throws
                            // into the catch below.
                            while (!bridgeReadyTcs.Task.IsCompleted && !bridgeCts.IsCancellationRequested)
                            {
                                using var slice = CancellationTokenSource.CreateLinkedTokenSource(bridgeCts.Token);
                                var delayTask = Task.Delay(TimeSpan.FromSeconds(4), slice.Token);
                                var winner = await Task.WhenAny(bridgeReadyTcs.Task, delayTask);
                                if (winner == bridgeReadyTcs.Task)
                                {
                                    slice.Cancel();
                                    break;
                                }
                                if (bridgeCts.IsCancellationRequested)
                                    break;
                                if (!await _signaling.SendBridgeCandidatesAsync(
                                    args.SessionId,
                                    relayOnly ? "[]" : localCandidatesJson,
                                    relayOnly ? "[]" : localAudioCandidatesJson,
                                    bridgeCts.Token))
                                    return;
                            }

                            bridge = await bridgeReadyTcs.Task;
                            // This is set only once bridge-ready arrives, so an earlier timeout
                            // ends without a session-end notice.
                            sessionKeyEstablished = true;
                        }
                        catch (OperationCanceledException)
                        {
                            _log.Warn($"Timed out waiting for bridge candidates for session {args.SessionId}");
                            return;
                        }

                        // The session key is needed for the transport key and, after auth, the
                        // chat key. It is wiped before the session starts.
                        sessionKey = DeriveSessionAesKey(hostEcdh, clientPubKeyDer, sessionToken);
                        chatSupported = bridge.ChatSupported;
                        hostStunHost = string.IsNullOrWhiteSpace(bridge.StunHost)
                            ? (stunHost ?? string.Empty)
                            : bridge.StunHost;
                        hostStunPort = bridge.StunPort > 0 ? bridge.StunPort : stunPort;
                        samePublicNetwork = bridge.SamePublicNetwork;

                        Osmium_SetNatPunchConservative(_settings.Settings.ConservativeNatPunch ? 1 : 0);
                        Osmium_SetTransportPunchHint(
                            transport,
                            bridge.PunchDelayMs,
                            bridge.SamePublicNetwork ? 1 : 0);
                        if (audioTransport != IntPtr.Zero)
                            Osmium_SetTransportPunchHint(audioTransport, 0, bridge.SamePublicNetwork ? 1 : 0);
                        var directPunchDone = new TaskCompletionSource<bool>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        var hasSymmetricNat = localCandidatesJson.Contains("\"nat-s", StringComparison.Ordinal) ||
                                              (!string.IsNullOrWhiteSpace(bridge.CandidatesJson) &&
                                               bridge.CandidatesJson.Contains("\"nat-s", StringComparison.Ordinal));
                        var bothHardSym =
                            localCandidatesJson.Contains("\"nat-sh\"", StringComparison.Ordinal) &&
                            !string.IsNullOrWhiteSpace(bridge.CandidatesJson) &&
                            bridge.CandidatesJson.Contains("\"nat-sh\"", StringComparison.Ordinal);

                        if (audioTransport != IntPtr.Zero)
                        {
                            var audioKey = DeriveAudioAesKey(sessionKey);
                            try
                            {
                                Osmium_SetTransportEncryption(audioTransport, transportEncryption ? 1 : 0);
                                if (transportEncryption)
                                    Osmium_SetTransportKey(audioTransport, audioKey);
                                Osmium_SetTransportKcpEnabled(audioTransport, 0);
                            }
                            finally
                            {
                                CryptographicOperations.ZeroMemory(audioKey);
                            }

                            hostAudioCts = new CancellationTokenSource();
                            var audioCt = hostAudioCts.Token;
                            var sidForAudio = args.SessionId;
                            var audioTxLocal = audioTransport;
                            // The audio task first sends up to five 16-byte packets 400 ms apart,
                            // about 2 seconds in all. It stops early once the direct punch has
                            // succeeded. After that it forwards relayed audio packets while the
                            // route is Cloud Relay, polling every 8 ms, or idles with 100 ms
                            // checks otherwise.
                            hostAudioTask = Task.Run(async () =>
                            {
                                var token = new byte[16];
                                for (var i = 0; i < 5 && !audioCt.IsCancellationRequested; i++)
                                {
                                    // Checking IsCompleted first means the await never blocks the
                                    // send loop waiting for the punch result.
                                    if (directPunchDone.Task.IsCompleted &&
                                        await directPunchDone.Task.ConfigureAwait(false))
                                        break;
                                    try
                                    {
                                        Osmium_SendTransportData(audioTxLocal, token, token.Length);
                                    }
                                    catch { }
                                    // Cancellation during the delay ends the send phase instead of
                                    // faulting the task.
                                    try { await Task.Delay(400, audioCt); } catch { break; }
                                }

                                while (!audioCt.IsCancellationRequested)
                                {
                                    var route = audioTransport == IntPtr.Zero ? TransportRoutes.Direct :
                                        Osmium_GetRouteId(audioTransport);
                                    if (route == TransportRoutes.CloudRelay &&
                                        hostAudioRelay != null &&
                                        hostAudioRelay.IsConnected)
                                    {
                                        while (!audioCt.IsCancellationRequested &&
                                               hostAudioRelay.TryReadAudio(out var pkt))
                                        {
                                            try
                                            {
                                                Osmium_SendTransportData(audioTxLocal, pkt, pkt.Length);
                                            }
                                            catch { break; }
                                        }
                                        await Task.Delay(8, audioCt).ConfigureAwait(false);
                                    }
                                    else
                                    {
                                        await Task.Delay(100, audioCt).ConfigureAwait(false);
                                    }
                                }
                            }, CancellationToken.None);
                        }

                        // Direct punching is skipped when relay-only is set or when either side
                        // has no candidates.
                        var skipDirectVideo = relayOnly ||
                                              localCandidatesJson == "[]" ||
                                              string.IsNullOrWhiteSpace(bridge.CandidatesJson) ||
                                              bridge.CandidatesJson == "[]";
                        var maxDirectAttempts = GetEffectiveP2pMaxAttempts();
                        var p2pPunchTimeoutMs = GetEffectiveP2pPunchTimeoutMs();
                        Osmium_SetTransportEncryption(transport, transportEncryption ? 1 : 0);
                        if (transportEncryption)
                            Osmium_SetTransportKey(transport, sessionKey);

                        var hostDirectSucceeded = false;
                        try
                        {
                            hostDirectSucceeded = !skipDirectVideo &&
                                await TryHostPunchAndSendCandidatesAsync(
                                    bridgeReadyTcs,
                                    _signaling,
                                    args.SessionId,
                                    localCandidatesJson,
                                    maxDirectAttempts,
                                    p2pPunchTimeoutMs);
                        }
                        finally
                        {
                            // The result is published even if the punch throws, so the audio task
                            // never waits on a source that never completes.
                            directPunchDone.TrySetResult(hostDirectSucceeded);
                        }

                        if (!hostDirectSucceeded)
                        {
                            if (!await WaitForRelayFallbackOrTimeoutAsync(
                                    hostRelay!, relayFallbackTcs, args.SessionId,
                                    CancellationToken.None))
                            {
                                _log.Warn(skipDirectVideo
                                    ? $"Host failed to connect to Cloud Relay for {args.ClientDeviceId}"
                                    : $"Host failed both direct P2P and Cloud Relay for {args.ClientDeviceId}");
                                return;
                            }
                        }

                        // KCP is used only when the bridge enables it, the route is not 4 and
                        // local settings allow it.
                        var useKcp = bridge.KcpEnabled &&
                                     transportRoute != TransportRoutes.CloudRelay &&
                                     GetEffectiveKcpAllowed();
                        Osmium_SetTransportKcpEnabled(transport, useKcp ? 1 : 0);

                        // The auth wait is 12 seconds on route 4. On other routes it is 2.5
                        // seconds if the relay fallback already arrived, otherwise 5.5 seconds.
                        var authWaitMs = transportRoute == TransportRoutes.CloudRelay ? 12000 :
                            relayFallbackTcs.Task.IsCompleted ? 2500 : 5500;
                        var hostDataAuth = Osmium_WaitClientAuthHost(
                            transport, expectedAccessMac, expectedFixedAccessMac,
                            fixedAccessCodeEnabled ? 1 : 0, authWaitMs, out clientConfig);
                        // If auth fails on a non-4 route and the relay fallback then succeeds,
                        // auth is retried once for 12 seconds with KCP turned off.
                        if (hostDataAuth != 1 &&
                            transportRoute != TransportRoutes.CloudRelay &&
                            await WaitForRelayFallbackOrTimeoutAsync(
                                hostRelay!, relayFallbackTcs, args.SessionId,
                                CancellationToken.None))
                        {
                            useKcp = false;
                            Osmium_SetTransportKcpEnabled(transport, 0);
                            hostDataAuth = Osmium_WaitClientAuthHost(
                                transport, expectedAccessMac, expectedFixedAccessMac,
                                fixedAccessCodeEnabled ? 1 : 0, 12000, out clientConfig);
                        }

                        // The chat key must be derived before the session key is wiped, and only
                        // after auth succeeds.
                        if (hostDataAuth == 1 && chatSupported)
                            chatAesKey = DeriveChatAesKey(sessionKey);

                        CryptographicOperations.ZeroMemory(sessionKey);
                        sessionKey = null;

                        if (hostDataAuth != 1)
                        {
                            _log.Warn($"Rejected incoming connection from {args.ClientDeviceId}: tunnel auth failed or timed out");
                            await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId,
                                "INVALID_ACCESS_CODE", "Tunnel access code verification failed");
                            return;
                        }

                        reliableTunnel = transportRoute == TransportRoutes.CloudRelay || useKcp;

                        // Punches the direct path as host, resending the candidates before each
                        // retry; stops on success, on a failure within 200 ms or once a relay
                        // fallback has arrived. The route and endpoint come back from native code.
                        async Task<bool> TryHostPunchAndSendCandidatesAsync(
                            TaskCompletionSource<BridgeReadyEventArgs> bridgeTcs, SignalingClient signaling, string sid,
                            string candidatesJson, int maxAttempts, int punchTimeoutMs)
                        {
                            var peerCandidatesJson = (await bridgeTcs.Task).CandidatesJson;
                            int connected = 0;
                            for (int attempt = 1; attempt <= maxAttempts; attempt++)
                            {
                                if (attempt > 1)
                                {
                                    try { await signaling.SendBridgeCandidatesAsync(sid, candidatesJson, localAudioCandidatesJson); } catch { }
                                }
                                long attemptStartMs = Environment.TickCount64;
                                epSb.Clear();
                                connected = await Task.Run(() => Osmium_ConnectPeerP2P(
                                    transport, sessionToken, 2, peerCandidatesJson, punchTimeoutMs, out transportRoute, epSb, epSb.Capacity));
                                if (connected != 0)
                                {
                                    _log.Info($"Host video direct P2P succeeded (attempt={attempt}, route={transportRoute}, ep={epSb})");
                                    break;
                                }
                                if (Environment.TickCount64 - attemptStartMs < 200 || relayFallbackTcs.Task.IsCompleted)
                                    break;
                            }
                            return connected != 0;
                        }

                        // Binds the video transport to the cloud relay in place of the given one;
                        // false when no relay allocation arrives or the relay does not connect.
                        async Task<bool> WaitForRelayFallbackOrTimeoutAsync(
                            CloudRelayTransport? current, TaskCompletionSource<RelayFallbackEventArgs> fallbackTcs,
                            string sid, CancellationToken ct)
                        {
                            var relay = await ConnectVideoRelayAsync(transport, sessionToken, 2, sid, bridge, fallbackTcs, relayOnly, ct);
                            if (relay == null)
                                return false;
                            current?.Dispose();
                            hostRelay = relay;
                            transportRoute = TransportRoutes.CloudRelay;
                            epSb.Clear();
                            epSb.Append(relay.EndpointLabel);
                            return true;
                        }
                    }

                    var s = _settings.Settings;
                    var viewOnlySession = args.ViewOnlyRequested;
                    // Per-session remote feature state is reset to defaults before the aux channel
                    // can receive the peer's config. The defaults are 256 MB for files and 16 MB
                    // for clipboard, with -1 meaning no clipboard write yet.
                    _hostViewOnlySession = viewOnlySession;
                    _hostRemoteSharedClipboardEnabled = false;
                    _hostRemoteFileTransferEnabled = false;
                    _hostRemoteFileTransferDirection = 0;
                    _hostRemoteMaxFileTransferMb = 256;
                    _hostRemoteMaxClipboardMb = 16;
                    Volatile.Write(ref _lastHostWrittenClipboardSeq, -1);
                    _lastHostSyncedClipboardHash = null;

                    _ = Task.Run(() => WindowsClipboardHelper.CleanupOldStagingDirs(TimeSpan.FromHours(6)));

                    var hostConfig = new OsmiumHostConfig
                    {
                        DisplayIndex = s.HostDisplayIndex,
                        MaxWidth = s.HostMaxWidth,
                        MaxHeight = s.HostMaxHeight,
                        MaxFps = s.HostLimitVideoRates ? s.HostMaxFps : 0,
                        MaxBitrateKbps = s.HostLimitVideoRates ? s.HostMaxBitrateKbps : 0,
                        RelayMaxBitrateKbps = GetEffectiveRelayMaxBitrateKbps(),
                        CodecPreference = (int)s.HostCodec,
                        EncoderPreference = (int)s.HostEncoderMode,
                        CaptureAudio = s.HostCaptureAudio ? 1 : 0,
                        AllowInputControl =
                            viewOnlySession || !s.HostAllowInputControl ? 0 : 1,
                        CaptureCursor = s.HostCaptureCursor ? 1 : 0,
                        AllowRemoteDriverMgmt =
                            viewOnlySession || !s.HostAllowRemoteDriverMgmt ? 0 : 1,
                        RequireLocalDriverConfirm = s.HostRequireDriverConfirm ? 1 : 0,
                        PreferredEncoderGpuId = string.IsNullOrWhiteSpace(s.PreferredEncoderGpuId)
                            ? null
                            : s.PreferredEncoderGpuId.Trim()
                    };

#if OSMIUM_STALE_HOST_AUX
                    var aux = new AuxTransferChannel(
                        isRelayTransport: false,
                        sendViaTunnel: args.Write,
                        log: _log,
                        preferL4Bulk: reliableTunnel);
                    aux.GetHostAllowsFileTransfer = () => AllowIncomingFileTransfer();
                    aux.ValidateIncomingTransfer = (kind, size) =>
                    {
                        if (kind == AuxTransferType.FileTransfer && !AllowIncomingFileTransfer())
                            return AuxTransferRejectReason.FileTransferNotAllowed;
                        if (kind == AuxTransferType.ClipboardImage && !AllowIncomingImageClipboard())
                            return AuxTransferRejectReason.ClipboardNotAllowed;
                        var hostIn = kind == AuxTransferType.ClipboardFiles
                            ? s.HostInboundMaxClipboardFilesMb
                            : kind == AuxTransferType.ClipboardImage || kind == AuxTransferType.ClipboardText
                                ? s.HostInboundMaxClipboardMb
                                : s.HostInboundMaxFileTransferMb;
                        // Limits are in MB and are widened to long before multiplying. For
                        // example, 4096 MB is 4,294,967,296 bytes, which does not fit in an int.
                        // Any kind other than clipboard files, image or text falls under the
                        // file-transfer limit.
                        if (size > (long)hostIn * 1024 * 1024)
                            return AuxTransferRejectReason.SizeTooLarge;
                        // A transfer must pass both the configured per-kind cap and the effective
                        // cap.
                        var eff = GetEffectiveInboundMaxTransferMbForKind(kind, s.HostInboundMaxFileTransferMb);
                        if (size > (long)eff * 1024 * 1024)
                            return AuxTransferRejectReason.SizeTooLarge;
                        return AuxTransferRejectReason.None;
                    };
                    aux.RemoteFeatureConfigReceived += cfg =>
                    {
                        try
                        {
                            _hostRemoteSharedClipboardEnabled = cfg.SharedClipboardEnabled;
                            _hostRemoteFileTransferEnabled = cfg.FileTransferEnabled;
                            _hostRemoteFileTransferDirection = cfg.FileDirection;
                            // Negative values from the peer fall back to the defaults. Zero is
                            // kept as sent.
                            _hostRemoteMaxFileTransferMb = cfg.MaxFileTransferMb >= 0 ? cfg.MaxFileTransferMb : 256;
                            _hostRemoteMaxClipboardMb = cfg.MaxClipboardMb >= 0 ? cfg.MaxClipboardMb : 16;
                            // The host sends its own feature config back only after the aux
                            // handshake has verified.
                            var auxVerified = aux.State == AuxTransferChannel.HandshakeState.AuxVerified;
                            _hostRemoteClipboardSyncViaAux.Value = auxVerified;
                            if (auxVerified)
                            {
                                var caps = new[]
                                {
                                    new RemoteClipCapability
                                    {
                                        Channel = m_RemoteClipIpcCodec.CaptChannelTextClipboard,
                                        PreferAux = true, Send = true, Receive = true,
                                    },
                                    new RemoteClipCapability
                                    {
                                        Channel = m_RemoteClipIpcCodec.CaptChannelFileTransfer,
                                        PreferAux = true, Send = true, Receive = true,
                                    },
                                    new RemoteClipCapability
                                    {
                                        Channel = m_RemoteClipIpcCodec.CaptChannelImageClipboard,
                                        PreferAux = true, Send = true, Receive = true,
                                    },
                                };
                                _ = aux.SendFeatureConfigAsync(new AuxFeatureConfig
                                {
                                    SharedClipboardEnabled = _settings.Settings.AllowRemoteClipboard,
                                    FileTransferEnabled = _settings.Settings.AllowRemoteFileTransfer,
                                    FileDirection = 0,
                                    ImageClipboardEnabled = _settings.Settings.AllowRemoteClipboard,
                                    MaxFileTransferMb =
                                        GetEffectiveInboundMaxTransferMbForKind(AuxTransferType.FileTransfer,
                                            _settings.Settings.HostInboundMaxFileTransferMb),
                                    MaxClipboardMb = Math.Max(
                                        GetEffectiveInboundMaxTransferMbForKind(AuxTransferType.ClipboardText,
                                            _settings.Settings.HostInboundMaxClipboardMb),
                                        GetEffectiveInboundMaxTransferMbForKind(AuxTransferType.ClipboardImage,
                                            _settings.Settings.HostInboundMaxClipboardMb)),
                                    Capabilities = caps,
                                });
                                _hostSyncedClipboardActive = true;
                            }
                        }
                        catch { }
                    };
                    aux.ClipboardTextReceived += t =>
                    {
                        try
                        {
                            // Clipboard writes go through Clipboard.InvokeAsync. Any exception is
                            // swallowed so a bad payload cannot fault the aux event.
                            _ = Clipboard.InvokeAsync(() =>
                            {
                                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(
                                    m_ClipboardDataTransferHelper.BuildClipboardDataPackage_SetText(t));
                            }, out _);
                        }
                        catch { }
                    };
                    aux.ClipboardImageReceived += b =>
                    {
                        try
                        {
                            _ = Clipboard.InvokeAsync(() =>
                            {
                                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(
                                    m_ClipboardDataTransferHelper.BuildClipboardDataPackage_SetBitmap(b));
                            }, out _);
                        }
                        catch { }
                    };
                    aux.AttachWindowsFileClipboard(
                        () => Volatile.Read(ref _lastHostWrittenClipboardSeq),
                        seq => Volatile.Write(ref _lastHostWrittenClipboardSeq, seq),
                        null);
#else
                    // The block above was written against another AuxTransferChannel API; this is
                    // the wiring of P2PCoordinator.RepeatedHostIncomingConnect.cs, whose handlers
                    // are built in P2PCoordinator.HostAuxAndRelayHelpers.cs.
                    var aux = new AuxTransferChannel(false, SendHostAuxData, _log, reliableTunnel);
                    aux.GetHostAllowsFileTransfer = IsHostFileTransferAllowed;
                    aux.ValidateIncomingTransfer = GetHostAuxRejectReason;
                    aux.RemoteFeatureConfigReceived += cfg => ApplyAuxFeatureConfig(aux, cfg);
                    aux.ClipboardTextReceived += ApplyRemoteClipboardText;
                    aux.ClipboardImageReceived += ApplyRemoteClipboardDib;
                    aux.AttachWindowsFileClipboard(GetHostMaxOutgoingFileBytes, OnHostClipboardWritten);
#endif
                    // The delegates are kept in fields so the garbage collector cannot collect
                    // them while native code holds their function pointers.
                    _hostStatsDelegate = OnHostSessionStatsUpdated;
                    _hostEndedDelegate = OnHostSessionEnded;
                    _hostDriverConfirmDelegate = OnHostDriverConfirm;
                    _hostAuxDataDelegate = (sid, p, l) => HandleHostAuxData(sid, p, l);
                    var hostCallbacks = new OsmiumHostCallbacks
                    {
                        OnStatsUpdated = Marshal.GetFunctionPointerForDelegate(_hostStatsDelegate),
                        OnEnded = Marshal.GetFunctionPointerForDelegate(_hostEndedDelegate),
                        OnLog = IntPtr.Zero,
                        OnConfirmDriverAction = Marshal.GetFunctionPointerForDelegate(_hostDriverConfirmDelegate),
                        OnAuxData = Marshal.GetFunctionPointerForDelegate(_hostAuxDataDelegate)
                    };

                    // Policy is checked a third time, right before the native session starts,
                    // because transport setup can take many seconds. The aux channel is disposed
                    // by hand here because it has not yet been published to _hostAuxChannel.
                    if (!EffectiveAllowRemoteControl)
                    {
                        aux.Dispose();
                        await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId,
                            "REMOTE_DISABLED", "Host disabled remote control");
                        return;
                    }

                    // The aux channel is published before the native session starts. If the start
                    // fails, it is taken back and disposed.
                    Volatile.Write(ref _hostAuxChannel, aux);

                    var hostStartRc = Osmium_StartHostSession(
                        transport, hostConfig, clientConfig, hostCallbacks, out var localHandle);
                    // A return code of 0 leaves connectionEstablished false, so the finally block
                    // destroys the transports.
                    if (hostStartRc == 0)
                    {
                        Interlocked.Exchange(ref _hostAuxChannel, null)?.Dispose();
                        return;
                    }

                    // The privacy screen is offered only when input control is allowed. If the
                    // native library lacks the export, a warning is logged and the session
                    // continues.
                    if (s.HostAllowPrivacyScreen && hostConfig.AllowInputControl != 0)
                    {
                        // Wallpaper path from the data dir (only if the user opted in).
                        var wallpaper = s.HostUsePrivacyWallpaper
                            ? Path.Combine(_settings.DataDirectory, "privacy-wallpaper.jpg")
                            : null;
                        try { Osmium_HostAllowPrivacyScreen(localHandle, wallpaper); }
                        catch (EntryPointNotFoundException)
                        {
                            _log.Warn("Privacy screen unavailable in the installed native engine");
                        }
                    }

                    // A same-account session is either verified by signaling or matched by
                    // logged-in user id, compared case-insensitively.
                    var isSameAccount = args.SameAccountVerified ||
                        (_account.IsLoggedIn &&
                         !string.IsNullOrWhiteSpace(args.ControllerUserId) &&
                         string.Equals(args.ControllerUserId, _account.CurrentUserId, StringComparison.OrdinalIgnoreCase));

                    var controllerName = !string.IsNullOrWhiteSpace(args.ControllerDeviceName)
                        ? args.ControllerDeviceName
                        : args.ClientName;
                    var resolvedControllerDeviceName = isSameAccount
                        ? _account.ResolveAccountDeviceName(args.ClientDeviceId, controllerName)
                        : controllerName;
                    var resolvedHostDeviceName = _account.GetEffectiveLocalDeviceName();
                    // Same-account sessions show device names on both sides. Otherwise user names
                    // are shown, falling back to the client name or the local device name.
                    var displayController = isSameAccount
                        ? resolvedControllerDeviceName
                        : (!string.IsNullOrWhiteSpace(args.ControllerUserName)
                            ? args.ControllerUserName!
                            : args.ClientName);
                    var displayHost = isSameAccount
                        ? resolvedHostDeviceName
                        : (!string.IsNullOrWhiteSpace(_account.CurrentUsername)
                            ? _account.CurrentUsername!
                            : resolvedHostDeviceName);

                    var sessionInfo = new HostSessionActiveInfo
                    {
                        SessionId = args.SessionId,
                        PeerDeviceId = args.ClientDeviceId,
                        PeerName = displayController,
                        ControllerUserId = args.ControllerUserId,
                        ControllerDeviceName = resolvedControllerDeviceName,
                        IsSameAccount = isSameAccount,
                        ControllerDisplayName = displayController,
                        HostDisplayName = displayHost,
                        ActiveEndpoint = epSb.ToString(),
                        TransportRoute = transportRoute,
                        ChatSupported = chatSupported
                    };

                    // Populate the chat context on the host side too so the host
                    // can chat with the connected controller.
                    if (chatAesKey != null)
                    {
                        // Chat uses the bridge's STUN server when one was given, otherwise the
                        // built-in server.
                        var (cstun, cstunPort) = GetStunEndpoint();
                        var chatCtx = new RemoteChatSessionContext
                        {
                            SessionId = args.SessionId,
                            IsHost = true,
                            PeerDeviceId = args.ClientDeviceId,
                            PeerName = displayController,
                            ChatSupported = chatSupported,
                            ChatSessionToken16 = DeriveChatSessionToken(sessionToken),
                            ChatAesKey32 = chatAesKey,
                            StunHost = string.IsNullOrWhiteSpace(hostStunHost) ? cstun ?? string.Empty : hostStunHost,
                            StunPort = hostStunPort > 0 ? hostStunPort : cstunPort,
                            SamePublicNetwork = samePublicNetwork,
                        };
                        // Ownership of the key passes to the chat context, so it is nulled here to
                        // keep the finally block from zeroing a key in use.
                        chatAesKey = null;
                        SetActiveChatContext(chatCtx);
                    }

                    // This is set before the state is published, so from here the finally block no
                    // longer tears anything down. The active-session fields now own the
                    // transports.
                    connectionEstablished = true;
                    var confirmWatchdogCts = new CancellationTokenSource();

                    // Save active handle + transport + host-incoming session info
                    // atomically so the disconnect button / Grant button work even
                    // while the host-incoming overlay is still showing.
                    lock (_hostLock)
                    {
                        _activeHostHandle = localHandle;
                        _activeHostTransport = transport;
                        _activeHostAudioTransport = audioTransport;
                        _activeHostRelay = hostRelay;
                        // An audio relay that is already active is kept, not replaced.
                        if (hostAudioRelay != null && _activeHostAudioRelay == null)
                        {
                            _activeHostAudioRelay = hostAudioRelay;
                        }
                        _activeHostAudioCts = hostAudioCts;
                        _activeHostAudioTask = hostAudioTask;
                        _activeHostWebRtc = hostWebRtc;
                        _activeHostSessionId = args.SessionId;
                        _activeHostPeerId = args.ClientDeviceId;
                        _hostSessionEstablished = false;
                        _pendingHostSessionInfo = sessionInfo;
                        // Only non-same-account sessions are flagged for a temporary-code refresh,
                        // and only if a refresh policy is set.
                        _pendingHostRefreshTempCode = !args.SameAccountVerified &&
                                                      _settings.Identity.RefreshPolicy != default;
                        // Dispose the previous session's watchdog CTS before replacing it.
                        _hostConfirmTimeoutCts?.Cancel();
                        _hostConfirmTimeoutCts?.Dispose();
                        _hostConfirmTimeoutCts = confirmWatchdogCts;
                        HostSessionStartedAtUtc = null;
                        ActiveHostSessionInfo = null;
                    }

                    // The flag makes audio attach at most once. The handle is checked again under
                    // _hostLock so a handle replaced by another session is never attached to.
                    var hostAudioAttach = false;
                    lock (hostAudioAttachLock)
                    {
                        activeHostHandleForAudio = localHandle;
                        if (audioTransportReady && !audioTransportAttached && audioTransport != IntPtr.Zero)
                        {
                            audioTransportAttached = true;
                            hostAudioAttach = true;
                        }
                    }

                    if (hostAudioAttach)
                    {
                        _hostNativeHandleLock.EnterReadLock();
                        try
                        {
                            bool stillActive;
                            lock (_hostLock)
                                stillActive = _activeHostHandle == localHandle;
                            if (stillActive)
                                Osmium_AttachHostAudioTransport(localHandle, audioTransport);
                        }
                        finally
                        {
                            _hostNativeHandleLock.ExitReadLock();
                        }
                    }

                    var confirmSid = args.SessionId;
                    // The watchdog starts only after the confirm message has been sent.
                    await _signaling.SendSessionConfirmAsync(confirmSid);
                    _ = Task.Run(() => StartHostSessionWatchdogAsync(confirmWatchdogCts, confirmSid));
                }
                finally
                {
                    _signaling.ConnectAuthReceived -= onAuth;
                    _signaling.BridgeReady -= onBridgeReady;
                    _signaling.RelayFallbackReceived -= onRelayFallback;
                    _signaling.WebRtcOfferReceived -= onWebRtcOffer;
                    _signaling.WebRtcIceReceived -= onWebRtcIce;

                    // Keys and expected tags are wiped on every exit, whether it succeeded or
                    // failed.
                    if (sessionKey != null) CryptographicOperations.ZeroMemory(sessionKey);
                    if (chatAesKey != null) CryptographicOperations.ZeroMemory(chatAesKey);
                    CryptographicOperations.ZeroMemory(expectedAccessMac);
                    CryptographicOperations.ZeroMemory(expectedFixedAccessMac);

                    if (!connectionEstablished)
                    {
                        ClearActiveChatContext(args.SessionId);
                        if (sessionKeyEstablished)
                        {
                            _ = _signaling.SendSessionEndAsync(
                                args.SessionId,
                                args.ClientDeviceId,
                                "Host failed to establish session",
                                "host",
                                failed: true);
                        }

                        // These release only probes that were never awaited, because awaited ones
                        // were nulled above.
                        ReleaseTransportWhenReady(cloudProbeTask);
                        ReleaseTransportWhenReady(udpProbeTask);
                        try { hostAudioCts?.Cancel(); } catch { }
                        if (audioTransport != IntPtr.Zero)
                        {
                            var audioToDestroy = audioTransport;
                            var audioRelayToDispose = hostAudioRelay;
                            var audioCtsToDispose = hostAudioCts;
                            // If the audio task is still running, destroying its transport waits
                            // until the task ends, so it never sends on a destroyed handle.
                            if (hostAudioTask != null && !hostAudioTask.IsCompleted)
                            {
                                _ = hostAudioTask.ContinueWith(_ =>
                                {
                                    audioRelayToDispose?.Dispose();
                                    audioCtsToDispose?.Dispose();
                                    Osmium_DestroyTransport(audioToDestroy);
                                }, TaskScheduler.Default);
                            }
                            else
                            {
                                audioRelayToDispose?.Dispose();
                                audioCtsToDispose?.Dispose();
                                Osmium_DestroyTransport(audioToDestroy);
                            }
                        }
                        else
                        {
                            hostAudioRelay?.Dispose();
                            hostAudioCts?.Dispose();
                        }
                        if (transport != IntPtr.Zero)
                        {
                            // Failed connect path: release the aux channel.
                            Interlocked.Exchange(ref _hostAuxChannel, null)?.Dispose();
                            // Release the Cloud Relay channel (if active).
                            hostRelay?.Dispose();
                            hostWebRtc?.Dispose();
                            Osmium_DestroyTransport(transport);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse errors and failures on unexpected paths end here. They are logged only,
                // and no reject is sent.
                _log.Error($"HandleIncomingConnectAsync error: {ex}");
            }
        }
    }
}
