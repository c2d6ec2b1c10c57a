/*
 * Runs the host side of wireless extended-display sessions and reacts to signaling session events
 * for host, client and extended-display sessions. An incoming extended-display connect goes
 * through account, capacity and encryption checks, then a challenge answered with a tag built from
 * the shared account secret, then a transport found by direct punching or an internet relay
 * fallback, then tunnel auth. After that it plugs a virtual monitor and starts a native host
 * session. Each started session is kept as a runtime in _extendedDisplays, keyed by session id,
 * and CleanupExtendedDisplayRuntime releases its native resources exactly once. Established and
 * ended events update shared host and client state under _hostLock and _clientLock, and slow work
 * is pushed to the thread pool.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.Core.Network;

public sealed partial class P2PCoordinator : IDisposable
{
    /// <summary>
    /// Ends every extended-display session whose stored client device id matches the normalized id,
    /// compared case-insensitively. A device can hold more than one entry, and each one is
    /// disconnected. A null, blank or unnormalizable id does nothing.
    /// </summary>
    public void DisconnectExtendedDisplayByDevice(string deviceId, bool notifyPeer = true)
    {
        var normalized = DeviceIdentity.NormalizeDeviceId(deviceId);
        if (string.IsNullOrEmpty(normalized))
            return;

        foreach (var pair in _extendedDisplays)
        {
            if (!string.Equals(pair.Value.Info.ClientDeviceId, normalized, StringComparison.OrdinalIgnoreCase))
                continue;
            DisconnectExtendedDisplay(pair.Key, notifyPeer, "Host disconnected extended display");
        }
    }

    /// <summary>
    /// ToList takes a snapshot of the keys, so the loop does not walk a collection that
    /// DisconnectExtendedDisplay may remove entries from. The unplug-all call afterwards removes
    /// any virtual monitors the loop missed, and its failures are ignored.
    /// </summary>
    public void DisconnectAllExtendedDisplays(bool notifyPeers = true)
    {
        foreach (var sid in _extendedDisplays.Keys.ToList())
            DisconnectExtendedDisplay(sid, notifyPeers, "Host closed");
        try
        {
            NativeMethods.Osmium_UnplugAllVirtualDisplays();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tears down one runtime in this order: stop the native host session, dispose the relay,
    /// destroy the transport, unplug the monitor slot, optionally tell the peer, then raise
    /// ExtendedDisplaysChanged. Each native step has its own try, so one failure does not leave the
    /// later resources allocated.
    /// </summary>
    private void CleanupExtendedDisplayRuntime(ExtendedDisplayRuntime rt, bool notifyPeer, string reason)
    {
        // Makes cleanup idempotent. The first caller swaps CleanedUp from 0 to 1, sees 0 and
        // continues. Any later or concurrent caller sees 1 and returns, so handles are never
        // stopped or destroyed twice.
        if (Interlocked.Exchange(ref rt.CleanedUp, 1) != 0)
            return;

        if (rt.HostHandle != IntPtr.Zero)
        {
            try
            {
                NativeMethods.Osmium_StopHostSession(rt.HostHandle);
            }
            catch (Exception ex)
            {
                _log.Error($"Extended display Osmium_StopHostSession failed: {ex.Message}");
            }

            // The handle is cleared even if stopping threw, so nothing later treats it as live.
            rt.HostHandle = IntPtr.Zero;
        }

        try
        {
            rt.Relay?.Dispose();
            rt.Relay = null;
        }
        catch
        {
        }

        if (rt.Transport != IntPtr.Zero)
        {
            try
            {
                NativeMethods.Osmium_DestroyTransport(rt.Transport);
            }
            catch
            {
            }

            rt.Transport = IntPtr.Zero;
        }

        try
        {
            NativeMethods.Osmium_UnplugVirtualDisplay(rt.Info.SlotId);
        }
        catch (Exception ex)
        {
            _log.Error($"Osmium_UnplugVirtualDisplay(slot={rt.Info.SlotId}) failed: {ex.Message}");
        }

        // The peer is told only when asked and both the session id and the device id are known.
        // The send is started and not awaited.
        if (notifyPeer && !string.IsNullOrEmpty(rt.Info.SessionId) && !string.IsNullOrEmpty(rt.Info.ClientDeviceId))
            _signaling.SendSessionEndAsync(rt.Info.SessionId, rt.Info.ClientDeviceId, reason, "host");

        _log.Info(
            $"Extended display session ended and virtual monitor unplugged: {rt.Info.ClientDeviceName} ({rt.Info.DeviceName}, slot={rt.Info.SlotId})");
        ExtendedDisplaysChanged?.Invoke();
    }

    /// <summary>
    /// Returns true when the session id belongs to an extended display, so OnSignalingSessionEnded
    /// stops there and does not also treat it as a host or client session.
    /// </summary>
    private bool HandleExtendedDisplaySignalingSessionEnded(string sessionId, string reason)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return false;

        if (!_extendedDisplays.TryGetValue(sessionId, out var rt))
            return false;

        // A signaling drop on a session that has no relay means media runs directly between peers.
        // The session is kept and the event is still reported as handled.
        if (string.Equals(reason, "PEER_SIGNALING_OFFLINE", StringComparison.Ordinal) && rt.Relay == null)
            return true;

        // The disconnect runs on the thread pool, off the signaling event thread. The peer is not
        // notified because the end came from the peer.
        _ = Task.Run(() => DisconnectExtendedDisplay(sessionId, notifyPeer: false, reason));
        return true;
    }

    /// <summary>
    /// Handles one client's connect request from start to finish. Every exit before registration
    /// either sends a reject or returns quietly, and the finally block releases whatever was
    /// allocated up to that point.
    /// </summary>
    private async Task HandleIncomingExtendedDisplayConnectAsync(IncomingConnectEventArgs args)
    {
        try
        {
            // The shared account secret is the key input to the auth tag. Without a verified
            // same-account secret there is nothing to check the client against.
            if (!args.SameAccountVerified || string.IsNullOrWhiteSpace(args.SameAccountAuthSecret))
            {
                await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId, "FORBIDDEN",
                    "Extended display requires the same logged-in account");
                return;
            }

            // A reconnecting device first loses its old session, without notifying it. That
            // happens before the capacity check, so a device replacing its own display frees its
            // slot. For example, with the limit reached and device A reconnecting, A's old entry
            // is removed and A's new request passes.
            if (IsDeviceExtendedDisplayActive(args.ClientDeviceId))
                DisconnectExtendedDisplayByDevice(args.ClientDeviceId, notifyPeer: false);

            if (_extendedDisplays.Count >= MaxConcurrentExtendedDisplays)
            {
                await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId, "HOST_BUSY",
                    "Maximum wireless extended displays already connected");
                return;
            }

            // Relay-only applies if either the host setting or the client asks for it. Encryption
            // is required if the client demands it or the host enables it. The client's flag must
            // then equal that result: if the host enables encryption and the client sends
            // EnableEncryption false, hostEncrypt is true and the request is rejected.
            var relayOnly = _settings.Settings.RelayOnly || args.RelayOnly;
            var hostEncrypt = args.EncryptionRequired || _settings.Settings.EnableEncryption;
            if (args.EnableEncryption != hostEncrypt)
            {
                await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId, "ENCRYPTION_MISMATCH",
                    "Encryption setting mismatch between host and device");
                return;
            }

            if (!await EnsureVirtualDisplayDriverInstalledAsync())
            {
                await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId,
                    "VIRTUAL_DISPLAY_DRIVER_UNAVAILABLE", "Virtual display driver is unavailable on host");
                return;
            }

            // The session id doubles as a 16-byte token, so it must be 32 hex characters. Text
            // that is not hex, or has an odd length, throws here and is only logged by the outer
            // catch, with no reject sent.
            var sessionToken = Convert.FromHexString(args.SessionId);
            if (sessionToken.Length != 16)
            {
                await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId, "BAD_TOKEN",
                    "Invalid session token");
                return;
            }

            // Each connection gets a fresh P-256 key pair, and its public key is exported in
            // SubjectPublicKeyInfo form. The expected tag binds the account secret, the token, a
            // fresh host nonce and both public keys, so a tag from another session or key pair
            // will not match.
            using var hostEcdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var hostPubBytes = hostEcdh.PublicKey.ExportSubjectPublicKeyInfo();
            var hostNonce = RandomNumberGenerator.GetBytes(16);
            var clientPubBytes = Convert.FromBase64String(args.ClientPublicKeyBase64);
            var expectedTag = ComputeAccessAuthTag(args.SameAccountAuthSecret, sessionToken, hostNonce, clientPubBytes,
                hostPubBytes);
            var emptyFixed = new byte[32];
            // These locals record what has been acquired so far, and the finally block uses them
            // to release only those things that were never handed to a registered runtime.
            byte[]? aesKey = null;
            IntPtr transport = IntPtr.Zero;
            Task<(IntPtr transport, string localCandidatesJson)>? preTransportTask = null;
            InternetRelay? hostRelay = null;
            var pluggedVdd = false;
            OsmiumVirtualDisplayInfo vddInfo = default;
            var registeredRuntime = false;

            // RunContinuationsAsynchronously keeps the awaiting handshake from running inline on
            // whichever signaling thread completes the source.
            var authTcs = new TaskCompletionSource<ConnectAuthEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var bridgeReadyTcs = new TaskCompletionSource<BridgeReadyEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var relayFallbackTcs = new TaskCompletionSource<RelayFallbackEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each handler accepts only events for this session id (exact match) and this client
            // device (case-insensitive). TrySetResult makes the first match win and ignores
            // duplicates.
            void OnAuth(ConnectAuthEventArgs evt)
            {
                if (string.Equals(evt.SessionId, args.SessionId, StringComparison.Ordinal) &&
                    string.Equals(evt.ClientDeviceId, args.ClientDeviceId, StringComparison.OrdinalIgnoreCase))
                    authTcs.TrySetResult(evt);
            }

            void OnBridgeReady(BridgeReadyEventArgs evt)
            {
                if (string.Equals(evt.SessionId, args.SessionId, StringComparison.Ordinal) &&
                    string.Equals(evt.PeerDeviceId, args.ClientDeviceId, StringComparison.OrdinalIgnoreCase))
                    bridgeReadyTcs.TrySetResult(evt);
            }

            void OnRelayFallback(RelayFallbackEventArgs evt)
            {
                if (string.Equals(evt.SessionId, args.SessionId, StringComparison.Ordinal) &&
                    string.Equals(evt.FromDeviceId, args.ClientDeviceId, StringComparison.OrdinalIgnoreCase))
                    relayFallbackTcs.TrySetResult(evt);
            }

            // The handlers are subscribed before the challenge is sent, so a fast client reply
            // cannot arrive before anyone is listening.
            _signaling.ConnectAuthReceived += OnAuth;
            _signaling.BridgeReady += OnBridgeReady;
            _signaling.RelayFallbackReceived += OnRelayFallback;

            try
            {
                await _signaling.SendConnectChallengeAsync(
                    args.SessionId,
                    args.ClientDeviceId,
                    Convert.ToBase64String(hostPubBytes),
                    Convert.ToBase64String(hostNonce),
                    hostEncrypt,
                    true,
                    relayOnly);

                string? stunHost;
                ushort stunPort;
                // No STUN server is used in relay-only mode. Otherwise the configured endpoint is
                // the default.
                if (!relayOnly)
                {
                    var stun = GetStunEndpoint();
                    stunHost = stun.Host;
                    stunPort = stun.Port;
                }
                else
                {
                    stunHost = null;
                    stunPort = 0;
                }

                // The client's STUN endpoint replaces the configured one only when direct paths
                // are allowed, no local port override is set, and the client supplied both a host
                // and a positive port.
                if (!relayOnly &&
                    _settings.Settings.StunPortOverride <= 0 &&
                    !string.IsNullOrWhiteSpace(args.StunHost) &&
                    args.StunPort > 0)
                {
                    stunHost = args.StunHost;
                    stunPort = args.StunPort;
                }

                // The transport binds and gathers local candidates on the thread pool while the
                // host waits for the client's auth reply. It yields a zero handle with empty text
                // when binding fails, and "[]" when no candidates were written.
                preTransportTask = Task.Run(() =>
                {
                    var t = NativeMethods.Osmium_StartBindingTransport(stunHost, stunPort);
                    if (t == IntPtr.Zero)
                        return (t, "");
                    var epBuf = new StringBuilder(8 * 512);
                    var n = NativeMethods.Osmium_GetLocalCandidatesJson(t, epBuf, epBuf.Capacity);
                    return (t, n > 0 ? epBuf.ToString() : "[]");
                });

                // If there is no auth reply within 15 seconds, the wait is cancelled and the
                // method returns without a reject. The finally block then disposes the pre-bound
                // transport.
                using var authTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await using var reg = authTimeout.Token.Register(() => authTcs.TrySetCanceled());
                ConnectAuthEventArgs authEvt;
                try
                {
                    authEvt = await authTcs.Task;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                byte[] receivedTag;
                try
                {
                    // Malformed base64 in the client's tag gets the same reject as a wrong tag.
                    receivedTag = Convert.FromBase64String(authEvt.AuthTagBase64);
                }
                catch
                {
                    await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId, "INVALID_ACCESS_CODE",
                        "Auth failed");
                    return;
                }

                // The tag must be exactly 32 bytes and is compared in constant time. Both a wrong
                // length and a wrong value give INVALID_ACCESS_CODE.
                if (receivedTag.Length != 32 || !CryptographicOperations.FixedTimeEquals(receivedTag, expectedTag))
                {
                    await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId, "INVALID_ACCESS_CODE",
                        "Auth failed");
                    return;
                }

                using var probeTimeout = new CancellationTokenSource(GetEffectiveProbeTimeout());
                // Clearing preTransportTask moves ownership of the bound transport to the
                // transport local. This way the finally block destroys it once, through that
                // local, and not again through the task continuation.
                var preTask = preTransportTask;
                preTransportTask = null;
                (transport, var localCandidatesJson) = await CompleteTransportProbeAsync(
                    preTask, relayOnly, probeTimeout.Token);
                if (transport == IntPtr.Zero)
                {
                    await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId, "TRANSPORT_ERROR",
                        "Failed to bind socket");
                    return;
                }

                // A failed send ends the attempt quietly, and the finally block destroys the
                // transport.
                if (!await _signaling.SendConnectAuthVerifiedAsync(
                        args.SessionId,
                        args.ClientDeviceId,
                        AppVersionInfo.Current,
                        relayOnly ? "[]" : localCandidatesJson,
                        "[]"))
                    return;

                // The client has 15 seconds to report the bridge. A timeout returns quietly, like
                // the auth wait.
                using var bridgeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await using var bridgeReg = bridgeTimeout.Token.Register(() => bridgeReadyTcs.TrySetCanceled());
                BridgeReadyEventArgs bridge;
                try
                {
                    bridge = await bridgeReadyTcs.Task;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // The session AES key is derived only after the bridge is ready. It is zeroed once
                // tunnel auth finishes, or in the finally block on an early exit.
                aesKey = DeriveSessionAesKey(hostEcdh, clientPubBytes, sessionToken);
                // SamePublicNetwork is nullable, and anything but an explicit false sends 1. For
                // example, null becomes 1 and false becomes 0.
                NativeMethods.Osmium_SetTransportPunchHint(transport, bridge.PunchDelayMs,
                    bridge.SamePublicNetwork != false ? 1 : 0);
                var transportRoute = 0;

                var epSb = new StringBuilder(128);
                // Direct media is skipped in relay-only mode, or when either side has no
                // candidates: a blank list or "[]" on the client side, or "[]" on the host side.
                var skipDirectVideo = relayOnly || localCandidatesJson == "[]" ||
                                      string.IsNullOrWhiteSpace(bridge.CandidatesJson) || bridge.CandidatesJson == "[]";
                var maxDirectAttempts = GetEffectiveP2pMaxAttempts();
                var p2pPunchTimeoutMs = GetEffectiveP2pPunchTimeoutMs();
                NativeMethods.Osmium_SetTransportEncryption(transport, hostEncrypt ? 1 : 0);
                if (hostEncrypt)
                    NativeMethods.Osmium_SetTransportKey(transport, aesKey);

                // Binds an internet relay for this session and points the native transport at the
                // relay's UDP socket. If either step fails, the relay is disposed and false is
                // returned. On success the relay is stored in hostRelay so the runtime or the
                // finally block owns it, KCP is turned off and the route becomes CloudRelay.
                async Task<bool> TryInternetRelayFallbackAsync()
                {
                    var relay = new InternetRelay(_log);
                    var ok = await relay.BindPeerAndReadyAsync(
                        OsmiumClientConfig.HostRelayUdpHost,
                        OsmiumClientConfig.HostRelayUdpPort,
                        args.SessionId,
                        args.ClientDeviceId);
                    if (!ok)
                    {
                        relay.Dispose();
                        return false;
                    }

                    if (NativeMethods.Osmium_UseUdpSocket(
                            transport,
                            relay.UdpSocket.Handle,
                            relay.TargetUdpAddr,
                            relay.TargetUdpPort) != 0)
                    {
                        relay.Dispose();
                        _log.Warn("Host: Osmium_UseUdpSocket failed (relay UDP)");
                        return false;
                    }

                    hostRelay = relay;
                    NativeMethods.Osmium_SetTransportKcpEnabled(transport, 0);
                    transportRoute = TransportRoutes.CloudRelay;
                    _log.Warn("Host mutual direct-media fallback: using InternetRelay UDP path");
                    return true;
                }

                // Returns whether the signaling layer saw both peers ready for this session within
                // timeoutMs milliseconds.
                async Task<bool> WaitMutualReadyAsync(int timeoutMs)
                {
                    using var readyWait = new CancellationTokenSource(timeoutMs);
                    return await _signaling.WaitForMutualSessionReadyAsync(
                        args.SessionId,
                        args.ClientDeviceId,
                        readyWait.Token);
                }

                // Tries the direct route. It waits up to 8 seconds for mutual readiness but goes
                // on either way, then makes up to two punch attempts. An attempt sets route 1 if
                // the host confirms the direct path within 5 seconds. Otherwise, if both peers
                // turn ready within 3 seconds and the client confirms its path within 12 seconds,
                // it sets route 2. A negative punch result only logs, and any attempt that leaves
                // the route at 0 lets the loop try again.
                async Task<bool> TryDirectMediaPathAsync()
                {
                    if (skipDirectVideo)
                        return false;

                    if (!await WaitMutualReadyAsync(8000))
                    {
                        _log.Warn("Host: mutual direct-media readiness not observed; attempting direct only after local punch");
                    }

                    _log.Info($"Host: direct-first media path given viewer RTT_ms={bridge.ViewerRttMs}");

                    for (var postPunchAttempt = 0;
                         postPunchAttempt < 2 && transportRoute == 0;
                         postPunchAttempt++)
                    {
                        var punchMs = NativeMethods.Osmium_PunchUdpAndConnect(
                            transport,
                            p2pPunchTimeoutMs,
                            args.SessionId,
                            args.ClientDeviceId);
                        if (punchMs < 0)
                            _log.Warn(
                                $"Host: direct punch attempt {postPunchAttempt + 1}/2 failed long_rc={punchMs}");
                        else if (NativeMethods.Osmium_ConfirmDirectVideoPath(transport, 5000,
                                     args.SessionId, args.ClientDeviceId) == 1)
                            transportRoute = 1;
                        else if (!await WaitMutualReadyAsync(3000))
                            _log.Warn("Host: mutual direct-media readiness missing; keeping punched direct path");
                        else if (NativeMethods.Osmium_ConfirmClientVideoPath(transport, 12000, args.SessionId,
                                     args.ClientDeviceId) == 1)
                            transportRoute = 2;
                    }

                    // The warning is logged only when the configured attempt limit is positive.
                    // The loop itself always runs at most two attempts.
                    if (transportRoute == 0 && maxDirectAttempts > 0)
                        _log.Warn("Host: direct media punch failed after limited attempts");

                    return transportRoute != 0;
                }

                // The direct route comes first and the relay second. If both fail, the method
                // returns without a reject and the finally block frees the transport.
                if (!await TryDirectMediaPathAsync() && !await TryInternetRelayFallbackAsync())
                    return;

                int kcpEnabled;
                // KCP is enabled only when the client asked for it, the route is not the relay,
                // and the host settings allow it.
                if (!bridge.KcpEnabled || transportRoute == TransportRoutes.CloudRelay || !GetEffectiveKcpAllowed())
                    kcpEnabled = 0;
                else
                    kcpEnabled = 1;

                NativeMethods.Osmium_SetTransportKcpEnabled(transport, kcpEnabled);

                // The tunnel-auth wait is 12 seconds on the relay. On a direct route it is 2.5
                // seconds if the client has already sent a relay-fallback notice, and 5.5 seconds
                // otherwise, so a failing direct path falls over to the relay sooner.
                var authWait = transportRoute == TransportRoutes.CloudRelay ? 12000 : relayFallbackTcs.Task.IsCompleted ? 2500 : 5500;
                var authOk = NativeMethods.Osmium_WaitClientAuthHost(transport, expectedTag, emptyFixed, 0, authWait, out var negotiatedProfile);

                // If tunnel auth fails on a direct route, the host switches the same transport to
                // the relay and waits once more, for 12 seconds. A failure on the relay route gets
                // no second try.
                var authFailure = authOk != 1 && transportRoute != TransportRoutes.CloudRelay;
                var relayFallbackOk = false;
                if (authFailure)
                    relayFallbackOk = await TryInternetRelayFallbackAsync();

                if (authFailure && relayFallbackOk)
                {
                    NativeMethods.Osmium_SetTransportKcpEnabled(transport, 0);

                    authOk = NativeMethods.Osmium_WaitClientAuthHost(transport, expectedTag, emptyFixed, 0, 12000, out negotiatedProfile);
                }

                // The key is zeroed whether auth succeeded or not. Setting it to null stops the
                // finally block from zeroing it again.
                CryptographicOperations.ZeroMemory(aesKey);
                aesKey = null;

                if (authOk != 1)
                {
                    await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId, "INVALID_ACCESS_CODE",
                        "Tunnel auth failed");
                    return;
                }

                // Each value comes from the client's spec if positive, then from the negotiated
                // profile, then from a default of 1920x1080 at 60 Hz. The refresh rate is clamped
                // to 30–144, so a profile rate of 240 with no spec rate becomes 144.
                var spec = args.ExtendedDisplaySpec ?? new ExtendedDisplaySpec();
                int reqW = spec.Width > 0 ? spec.Width : negotiatedProfile.TargetWidth > 0 ? negotiatedProfile.TargetWidth : 1920;
                int reqH = spec.Height > 0 ? spec.Height : negotiatedProfile.TargetHeight > 0 ? negotiatedProfile.TargetHeight : 1080;
                int reqHz = Math.Clamp(spec.RefreshRate > 0 ? spec.RefreshRate : negotiatedProfile.Fps > 0 ? negotiatedProfile.Fps : 60, 30, 144);

                // Plugging runs on the thread pool. vddInfo is assigned through the lambda's
                // closure, so the outer variable holds the slot even when plugging reports
                // failure.
                if (!await Task.Run(() => NativeMethods.Osmium_PlugVirtualDisplay(reqW, reqH, reqHz, out vddInfo)))
                {
                    await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId,
                        "VIRTUAL_DISPLAY_PLUG_FAILED", "Failed to create virtual extended display");
                    return;
                }

                // From here on, an early exit makes the finally block unplug this slot.
                pluggedVdd = true;

                var s = _settings.Settings;
                // Limits come from the monitor that was actually created, which can differ from
                // the requested size. A bitrate cap of 0 is passed when host rate limits are off.
                // Audio capture and remote driver management are disabled, and input and cursor
                // are enabled.
                var cfg = new OsmiumHostConfig
                {
                    DisplayIndex = vddInfo.DisplayIndex,
                    MaxWidth = vddInfo.Width,
                    MaxHeight = vddInfo.Height,
                    MaxFps = reqHz,
                    MaxBitrateKbps = s.HostLimitVideoRates ? s.HostMaxBitrateKbps : 0,
                    RelayMaxBitrateKbps = GetEffectiveRelayMaxBitrateKbps(),
                    CodecPreference = (int)s.HostCodec,
                    EncoderPreference = (int)s.HostEncoderMode,
                    CaptureAudio = 0,
                    AllowInputControl = 1,
                    CaptureCursor = 1,
                    AllowRemoteDriverMgmt = 0,
                    RequireLocalDriverConfirm = 0,
                    PreferredEncoderGpuId = string.IsNullOrWhiteSpace(s.PreferredEncoderGpuId) ? null : s.PreferredEncoderGpuId.Trim(),
                    TargetDisplayDeviceName = vddInfo.DeviceName,
                    IsExtendedDisplay = 1
                };

                // The profile sent to the native session is overwritten with the plugged monitor's
                // real size and rate. A missing bitrate becomes 12000 on the relay route and 25000
                // otherwise.
                negotiatedProfile.TargetWidth = vddInfo.Width;
                negotiatedProfile.TargetHeight = vddInfo.Height;
                negotiatedProfile.Fps = reqHz;
                if (negotiatedProfile.BitrateKbps <= 0)
                    negotiatedProfile.BitrateKbps = transportRoute == TransportRoutes.CloudRelay ? 12000 : 25000;

                var deviceLabel = _account.ResolveAccountDeviceName(
                    args.ClientDeviceId,
                    !string.IsNullOrWhiteSpace(args.ControllerDeviceName) ? args.ControllerDeviceName : args.ClientName);

                // The device id is stored normalized so that DisconnectExtendedDisplayByDevice and
                // IsDeviceExtendedDisplayActive match it. The refresh rate falls back to the
                // requested rate when the driver reports none.
                var info = new ExtendedDisplaySessionInfo
                {
                    SessionId = args.SessionId,
                    ClientDeviceId = DeviceIdentity.NormalizeDeviceId(args.ClientDeviceId),
                    ClientDeviceName = deviceLabel,
                    SlotId = vddInfo.SlotId,
                    DisplayIndex = vddInfo.DisplayIndex,
                    DeviceName = vddInfo.DeviceName,
                    Width = vddInfo.Width,
                    Height = vddInfo.Height,
                    RefreshRate = vddInfo.RefreshRate > 0 ? vddInfo.RefreshRate : reqHz,
                    TransportRoute = transportRoute,
                    StartedAtUtc = DateTime.UtcNow
                };

                var rt = new ExtendedDisplayRuntime
                {
                    Info = info,
                    Transport = transport,
                    Relay = hostRelay
                };

                // The delegates are stored on the runtime because function pointers from
                // Marshal.GetFunctionPointerForDelegate do not keep their delegates alive. The
                // runtime keeps them reachable while native code may call back.
                rt.StatsCb = (in OsmiumHostStats _) =>
                {
                };
                rt.LogCb = msg => _log.Info($"[ExtHost] {msg}");
                // When the native session ends on its own, the display is disconnected without
                // notifying the peer.
                rt.EndedCb = (_, _) => DisconnectExtendedDisplay(args.SessionId, false, "Host session ended");

                var callbacks = new OsmiumHostCallbacks
                {
                    OnStatsUpdated = Marshal.GetFunctionPointerForDelegate(rt.StatsCb),
                    OnEnded = Marshal.GetFunctionPointerForDelegate(rt.EndedCb),
                    OnLog = Marshal.GetFunctionPointerForDelegate(rt.LogCb),
                    OnConfirmDriverAction = IntPtr.Zero,
                    OnAuxData = IntPtr.Zero,
                };

                var hostStartRc = NativeMethods.Osmium_StartHostSession(transport, in cfg, in negotiatedProfile, in callbacks, out var handle);
                // Either a zero return code or a zero handle counts as a start failure. The
                // finally block then frees the transport, the relay and the slot.
                if (hostStartRc == 0 || handle == IntPtr.Zero)
                {
                    await _signaling.SendConnectRejectAsync(args.SessionId, args.ClientDeviceId, "HOST_START_FAILED",
                        "Failed to start extended display streaming session");
                    return;
                }

                rt.HostHandle = handle;
                // Once the runtime is registered, it owns the transport, the relay and the monitor
                // slot. registeredRuntime stops the finally block from freeing them, and
                // CleanupExtendedDisplayRuntime releases them later.
                _extendedDisplays[args.SessionId] = rt;
                registeredRuntime = true;

                await _signaling.SendSessionConfirmAsync(args.SessionId);

                _log.Info($"Started wireless extended display for {deviceLabel}: {vddInfo.DeviceName} ({vddInfo.Width}x{vddInfo.Height}@{info.RefreshRate}Hz, slot={vddInfo.SlotId})");
                ExtendedDisplaysChanged?.Invoke();
                negotiatedProfile = default;
            }
            finally
            {
                // The handlers are removed on every exit so later events for other sessions do not
                // reach this handshake's sources.
                _signaling.ConnectAuthReceived -= OnAuth;
                _signaling.BridgeReady -= OnBridgeReady;
                _signaling.RelayFallbackReceived -= OnRelayFallback;
                if (aesKey != null)
                    CryptographicOperations.ZeroMemory(aesKey);

                // This is non-null only when the method left before taking the pre-bound
                // transport. The continuation destroys that transport whenever binding finishes,
                // even if it is still running now.
                if (preTransportTask != null)
                {
                    _ = preTransportTask.ContinueWith(t =>
                    {
                        if (t.IsCompletedSuccessfully && t.Result.transport != IntPtr.Zero)
                            NativeMethods.Osmium_DestroyTransport(t.Result.transport);
                    }, TaskScheduler.Default);
                }

                // Only resources never handed to a registered runtime are released here, in
                // reverse order of acquisition.
                if (!registeredRuntime)
                {
                    hostRelay?.Dispose();
                    if (transport != IntPtr.Zero)
                        NativeMethods.Osmium_DestroyTransport(transport);

                    if (pluggedVdd)
                        NativeMethods.Osmium_UnplugVirtualDisplay(vddInfo.SlotId);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches everything else, including malformed hex or base64 input. It logs the error,
            // and no reject is sent.
            _log.Error($"HandleIncomingExtendedDisplayConnectAsync error: {ex}");
        }
    }

    private void OnIncomingConnect(IncomingConnectEventArgs args)
    {
        // The connect is handled on the thread pool so the signaling event thread is not blocked
        // by the handshake.
        _ = Task.Run(() => HandleIncomingConnectAsync(args));
    }

    /// <summary>
    /// Marks a session as confirmed by both peers. On the host side, the first event for the active
    /// host session moves the pending info, the temp-code flag and the timeout source out under the
    /// lock; later events find _hostSessionEstablished set and do nothing there. Events and side
    /// effects run outside the lock.
    /// </summary>
    private void OnSignalingSessionEstablished(SessionEstablishedEventArgs args)
    {
        if (string.IsNullOrWhiteSpace(args.SessionId))
            return;

        HostSessionActiveInfo? hostInfo = null;
        var refreshTempCodeOnConfirm = false;
        AuxTransferChannel? auxForClipboard = null;
        CancellationTokenSource? confirmTimeoutCts = null;
        lock (_hostLock)
        {
            if (_activeHostHandle != IntPtr.Zero &&
                !_hostSessionEstablished &&
                string.Equals(_activeHostSessionId, args.SessionId, StringComparison.Ordinal))
            {
                _hostSessionEstablished = true;
                hostInfo = _pendingHostSessionInfo;
                _pendingHostSessionInfo = null;
                refreshTempCodeOnConfirm = _pendingHostRefreshTempCode;
                _pendingHostRefreshTempCode = false;
                confirmTimeoutCts = _hostConfirmTimeoutCts;
                _hostConfirmTimeoutCts = null;
                HostSessionStartedAtUtc = DateTimeOffset.UtcNow;
                ActiveHostSessionInfo = hostInfo;
                auxForClipboard = Volatile.Read(ref _hostAuxChannel);
            }
        }

        if (hostInfo != null)
        {
            // Cancelling stops the confirm timeout for a session that is now confirmed. Exceptions
            // thrown by cancellation callbacks are ignored so disposal still happens.
            if (confirmTimeoutCts != null)
            {
                try
                {
                    confirmTimeoutCts.Cancel();
                }
                catch
                {
                }

                confirmTimeoutCts.Dispose();
            }

            // The clipboard watcher and wallpaper are started only when an aux channel existed at
            // the moment of confirmation.
            if (auxForClipboard != null)
            {
                StartHostClipboardWatcher(auxForClipboard);
                SendHostDesktopWallpaper(auxForClipboard);
            }

            // A temporary access code flagged at session start is refreshed only after the session
            // is confirmed.
            if (refreshTempCodeOnConfirm)
                _settings.RefreshTemporaryAccessCode();

            _log.Info($"Host session mutually confirmed by both peers: {args.SessionId}");
            HostSessionStarted?.Invoke(hostInfo);
            RemoteSessionStateChanged?.Invoke();
        }

        var clientMutual = false;
        lock (_clientLock)
        {
            // The client side is marked established on every matching event, not only the first
            // one.
            if (string.Equals(_activeClientSessionId, args.SessionId, StringComparison.Ordinal))
            {
                _activeClientSessionEstablished = true;
                clientMutual = true;
            }
        }

        if (clientMutual)
        {
            _log.Info($"Client session mutually confirmed by both peers: {args.SessionId}");
            ClientSessionEstablished?.Invoke(args.SessionId, args.StartedAtUnixMs);
        }
    }

    /// <summary>
    /// Extended-display sessions are handled first and stop processing here. For host and client
    /// sessions, a peer signaling drop does not end a session whose media flows directly, and any
    /// other end for the active session tears it down.
    /// </summary>
    private void OnSignalingSessionEnded(string sessionId, string fromDeviceId, string reason)
    {
        if (HandleExtendedDisplaySignalingSessionEnded(sessionId, reason))
            return;

        var peerSignalOffline = string.Equals(reason, "PEER_SIGNALING_OFFLINE", StringComparison.Ordinal);

        var sameHost = false;
        var directMediaHost = false;
        lock (_hostLock)
        {
            sameHost = _activeHostHandle != IntPtr.Zero &&
                       !string.IsNullOrEmpty(sessionId) &&
                       string.Equals(_activeHostSessionId, sessionId, StringComparison.Ordinal);
            // Direct media on the host means it uses neither the relay nor WebRTC. Only then does
            // a signaling drop leave the session running.
            directMediaHost = _activeHostRelay == null && _activeHostWebRtc == null;
        }

        if (sameHost && peerSignalOffline && directMediaHost)
        {
            _log.Info($"Peer signaling dropped ({sessionId}); keeping direct media session alive");
            sameHost = false;
        }

        if (sameHost)
        {
            _log.Info($"Peer signaled session_end ({sessionId}): {reason}");
            // The host stops on the thread pool without notifying the peer, because the peer sent
            // the end.
            _ = Task.Run(() => StopHostSession(false, reason));
        }

        var sameClient = false;
        var directMediaClient = false;
        lock (_clientLock)
        {
            sameClient = !string.IsNullOrEmpty(_activeClientSessionId) &&
                         !string.IsNullOrEmpty(sessionId) &&
                         string.Equals(_activeClientSessionId, sessionId, StringComparison.Ordinal);
            directMediaClient = _activeClientDirectRoute;
            if (sameClient && peerSignalOffline && directMediaClient)
            {
                _log.Info($"Host signaling dropped ({sessionId}); keeping direct media session alive");
                sameClient = false;
            }

            // The flag is set under _clientLock together with the decision, so code reading it
            // sees a state that matches sameClient.
            if (sameClient)
                _peerEndedClientSession = true;
        }

        if (sameClient)
        {
            // A blank reason is replaced with a default message before ClientSessionEnded is
            // raised.
            var endReason = string.IsNullOrWhiteSpace(reason) ? "Host ended the session" : reason;
            _log.Info($"Host signaled session_end ({sessionId}): {endReason}");
            ClientSessionEnded?.Invoke(endReason);
        }
    }

    /// <summary>
    /// These public overloads always notify the peer. A blank reason becomes the default message.
    /// </summary>
    public void StopHostSession()
    {
        StopHostSession(true, "Host stopped session");
    }

    public void StopHostSession(string reason)
    {
        StopHostSession(true, string.IsNullOrWhiteSpace(reason) ? "Host stopped session" : reason);
    }

    /// <summary>
    /// Fetches a compressed desktop wallpaper JPEG in the background and sends it over the aux
    /// channel. An empty or null result sends nothing, and failures are only logged.
    /// </summary>
    private void SendHostDesktopWallpaper(AuxTransferChannel channel)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var bytes = await WindowsWallpaperHelper.TryGetCompressedWallpaperJpegAsync(
                    960,
                    540,
                    393216,
                    default);

                if (bytes == null || bytes.Length == 0)
                    return;

                // The fetch is awaited, so the host aux channel may have been replaced or cleared
                // in the meantime. The image is sent only if the channel is still the one this
                // call was given.
                if (!ReferenceEquals(Volatile.Read(ref _hostAuxChannel), channel))
                    return;

                channel.SendDesktopWallpaper(bytes);
            }
            catch (Exception ex)
            {
                _log.Warn("SendHostDesktopWallpaper failed: " + ex.Message);
            }
        });
    }
}
