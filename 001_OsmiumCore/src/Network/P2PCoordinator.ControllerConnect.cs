/*
 * Runs the controller side of a remote-control connection from start to finish. It checks input,
 * account and cooldown state, then sends a connect request carrying a fresh P-256 public key and
 * waits for the host's challenge or a rejection. From the challenge it derives the session key and
 * access auth tag. It probes UDP transports, sends auth with candidates, and waits for
 * bridge-ready while resending candidates; then it tries a direct punch, falls back to cloud
 * relay, and verifies the access code over the transport. The session then runs either through the
 * LaunchRemoteSessionAsync delegate or the blocking native client, with the fields guarded by
 * _clientLock published for its duration. A shared session counter, signaling event subscriptions,
 * native transports, relays and key buffers are all released in layered finally blocks.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.IO;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Osmium.Core.Interop;
using Osmium.Core.Models;

namespace Osmium.Core.Network;

public sealed partial class P2PCoordinator
{
    /// <summary>
    /// Returns (Success, Message) rather than throwing for expected failures. The three retry flags
    /// let the method call itself at most once per cause: once after an AccountAuthRequired
    /// rejection (authRetried) and once after a solved captcha (captchaRetried). Each nested call
    /// builds its own session token, transports and subscriptions. The outer call's finally still
    /// runs after the nested call returns, so the increment and decrement of the session counter
    /// stay balanced.
    /// </summary>
    public async Task<(bool Success, string Message)> ConnectToRemoteAsync(string targetDeviceId, string accessCode, CancellationToken ct, bool sameAccountConnect = false, bool viewOnly = false, bool captchaRetried = false, bool authRetried = false)
    {
        // Client-only: a device can't both host and control simultaneously.
        if (IsHostStreaming)
            return (false, Tr("Conn_BlockedWhileHost", "Cannot control other devices while this computer is being remotely controlled"));

        // An ID that normalizes to fewer than 6 characters is rejected before any network work.
        var normalizedId = DeviceIdentity.NormalizeDeviceId(targetDeviceId);
        if (normalizedId.Length < 6)
        {
            return (false, Tr("Conn_InvalidId", "Please enter a valid target Device ID"));
        }

        // A same-account connect may omit the access code because the host can supply a secret in
        // its challenge, which is then used instead.
        if (!sameAccountConnect && string.IsNullOrWhiteSpace(accessCode))
        {
            return (false, Tr("Conn_EmptyCode", "Please enter an access code"));
        }

        if (_signaling.State != SignalingConnectionState.Connected)
        {
            return (false, Tr("Conn_Offline", "Device is offline; please check network connection or server URL"));
        }

        // Signed-out users may connect only when the signaling server has guest controllers
        // enabled.
        if (!_account.IsLoggedIn && !_signaling.GuestControllerEnabled)
        {
            return (false, Tr("Conn_AccountRequired", "Please sign in to an Osmium account before initiating remote control"));
        }
        if (_account.IsLoggedIn)
        {
            // The refresh runs when the ltoken is close to expiry or signaling has not accepted
            // the account, unless this call is already the auth retry. The refresh result is not
            // checked here; the checks below catch a session that is still unusable.
            if (!authRetried && (_account.IsLtokenExpiringSoon || !_signaling.IsAccountAuthenticated))
            {
                await RefreshSignalingAuthAsync(ct);
            }
            else if (!await _account.EnsureAuthenticatedAsync())
            {
                return (false, Tr("Conn_AccountRequired", "Please sign in to an Osmium account before initiating remote control"));
            }
            // These checks apply whether the refresh branch or the EnsureAuthenticatedAsync branch
            // ran.
            if (!_account.IsLoggedIn || !_account.HasLtoken)
            {
                return (false, Tr("Acc_ErrAuthRequired", "Session expired; please sign in again"));
            }
            // A bound device ID that signaling rejected for auth blocks the connect only while
            // signaling still shows the account as unauthenticated.
            if (_signaling.IsDeviceIdRejectedForAuth(_account.BoundDeviceId) && !_signaling.IsAccountAuthenticated)
            {
                return (false, Tr("Acc_ErrAuthRequired", "Session expired; please sign in again"));
            }
            if (_account.IsLocked)
            {
                return (false, Tr("Acc_ErrLocked", "Account is currently locked"));
            }
        }
        int cooldownRemaining = RemainingConnectCooldownMs;
        if (cooldownRemaining > 0)
        {
            // Rounds the remaining milliseconds up to whole seconds. For example, 1500 ms gives
            // "2s" and 200 ms gives "1s".
            int seconds = Math.Max(1, (int)Math.Ceiling(cooldownRemaining / 1000.0));
            return (false, Tr("Conn_CooldownWait", "Please wait {0}s before connecting again", seconds));
        }

        // The 16 random bytes serve as both the key-derivation input and the session ID.
        // Convert.ToHexString turns them into a 32-character uppercase hex string used in every
        // signaling message.
        var sessionToken = RandomNumberGenerator.GetBytes(16);
        var audioSessionToken = DeriveAudioSessionToken(sessionToken);
        var sessionId = Convert.ToHexString(sessionToken);
        // Starts from the local setting and may later be forced on by the host's challenge, but
        // never switched off.
        var relayOnly = _settings.Settings.RelayOnly;
        // Both handles stay zero until the probes complete. The outer finally destroys any handle
        // that is non-zero, so the order in which they are assigned matters.
        IntPtr transport = IntPtr.Zero, audioTransport = IntPtr.Zero;
        Task<(IntPtr Transport, string Candidates)>? transportProbe = null, audioTransportProbe = null;
        CloudRelayTransport? clientRelay = null, clientAudioRelay = null;
        // Linked to the caller's token and cancelled in the outer finally. This stops the
        // background audio punch when the method exits for any reason.
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task? audioPunchTask = null;
        // bridgeReadySeen becomes true once the host has confirmed the bridge.
        // sessionEstablishedMarked becomes true once a session end has been sent by the run paths.
        // The outer finally sends a failed session end only when the first is true and the second
        // is false.
        bool bridgeReadySeen = false, sessionEstablishedMarked = false;

        try
        {
            var audioAttachLock = new object();
            IntPtr activeClientHandleForAudio = IntPtr.Zero;
            bool audioTransportConnected = false;
            bool audioTransportAttached = false;

            // Only the first concurrent client session marks this device as unavailable for
            // hosting. The matching decrement in the outer finally restores the status when the
            // last one ends.
            if (Interlocked.Increment(ref _activeClientSessionCount) == 1)
                _ = _signaling.UpdateStatusAsync(false, _settings.Identity.DeviceName, null);
            RemoteSessionStateChanged?.Invoke();

            try
            {
                // Generate local P-256 ECDH key pair for this session
                using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                // The SPKI bytes are sent base64-encoded in the connect request and are also mixed
                // into the access auth tag, which binds the tag to this key pair.
                byte[] localPubKeySpki = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
                var localPubKeyBase64 = Convert.ToBase64String(localPubKeySpki);

                // RunContinuationsAsynchronously keeps the awaiting code from running inline on
                // the signaling thread that raises the event.
                var challengeTcs = new TaskCompletionSource<ConnectChallengeEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                var bridgeReadyTcs = new TaskCompletionSource<BridgeReadyEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                var relayFallbackTcs = new TaskCompletionSource<RelayFallbackEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                var rejectTcs = new TaskCompletionSource<ConnectRejectEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);

                // TrySetResult makes each handler one-shot: the first event of each kind completes
                // its task, and later duplicates are ignored.
                Action<ConnectChallengeEventArgs> onChallenge = args => challengeTcs.TrySetResult(args);
                Action<BridgeReadyEventArgs> onBridge = args => bridgeReadyTcs.TrySetResult(args);
                Action<RelayFallbackEventArgs> onRelayFallback = args => relayFallbackTcs.TrySetResult(args);
                Action<ConnectRejectEventArgs> onReject = args => rejectTcs.TrySetResult(args);

                // The handlers are subscribed before the request is sent so a fast reply cannot be
                // missed. The inner finally unsubscribes all four on every exit.
                _signaling.ConnectChallengeReceived += onChallenge;
                _signaling.BridgeReady += onBridge;
                _signaling.RelayFallbackReceived += onRelayFallback;
                _signaling.ConnectRejected += onReject;

                byte[]? sessionAesKey = null, chatAesKey = null;
                byte[]? computedAuthTag = null;

                try
                {
                    // Encryption is on if either the server requires it or the user enabled it.
                    // The host must report the same value in its challenge or the connect is
                    // refused.
                    bool encryptionEnabled = _signaling.EncryptionRequired || _settings.Settings.EnableEncryption;

                    ClientStageUpdated?.Invoke(Tr("Conn_Requesting", "Connecting to {0}...", DeviceIdentity.FormatDeviceId(normalizedId)));

                    // In relay-only mode no STUN server is queried: the host is null and the port
                    // is 0.
                    var (stunHost, stunPort) = relayOnly
                        ? ((string?)null, (ushort)0)
                        : GetStunEndpoint();

                    // Probing starts on the thread pool before the signaling round trip so its
                    // latency overlaps the wait for the challenge. The audio transport is created
                    // only after the video probe task finishes, whether that task succeeded or
                    // failed.
                    transportProbe = Task.Run(() => CreateUdpTransport(stunHost, stunPort));
                    audioTransportProbe = transportProbe.ContinueWith(t => CreateUdpTransport(stunHost, stunPort),
                        TaskScheduler.Default);

                    // Candidates are sent as an empty list "[]" at this stage; the real candidates
                    // go out later with the auth message.
                    await _signaling.SendConnectRequestAsync(sessionId, normalizedId, localPubKeyBase64, "[]", encryptionEnabled, _account.CurrentLtoken, sameAccountConnect, viewOnly, relayOnly);

                    ConnectChallengeEventArgs challenge;
                    {
                    // Wait for challenge or reject from host
                    using var challengeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The challenge wait is capped at 20 s. On timeout the registration cancels
                    // both pending tasks, so awaiting the challenge throws
                    // OperationCanceledException, and the outer catch turns that into the timeout
                    // message.
                    challengeTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                    using var timeoutReg = challengeTimeout.Token.Register(() => { challengeTcs.TrySetCanceled(); rejectTcs.TrySetCanceled(); });

                    var winner = await Task.WhenAny(challengeTcs.Task, rejectTcs.Task);
                    if (winner == rejectTcs.Task)
                    {
                        var rejectResult = await rejectTcs.Task;
                        // The reject code arrives as a string; a non-numeric code skips both retry
                        // branches and falls through to the generic reject message.
                        bool codeParsed = int.TryParse(rejectResult.Code, out int rejectCode);
                        // If the ltoken refresh fails, control falls through to the captcha check
                        // and then to the normalized reject message.
                        if (!authRetried && codeParsed && rejectCode == OsmiumErrorCode.AccountAuthRequired && _account.IsLoggedIn)
                        {
                            _log.Warn("Connect rejected with AccountAuthRequired (2010); refreshing ltoken and retrying once");
                            if (await RefreshSignalingAuthAsync(ct))
                            {
                                return await ConnectToRemoteAsync(targetDeviceId, accessCode, ct, sameAccountConnect, viewOnly, captchaRetried, true);
                            }
                        }
                        // The captcha branch needs a challenge payload and a solver delegate. A
                        // solver that returns false ends the connect as cancelled instead of
                        // retrying.
                        if (!captchaRetried && codeParsed && rejectCode == OsmiumErrorCode.CaptchaRequired
                                && rejectResult.Challenge != null && SolveRemoteCaptchaAsync != null)
                        {
                            ClientStageUpdated?.Invoke(Tr("Conn_CaptchaRequired", "Daily remote control limit reached; please complete security verification"));
                            if (await SolveRemoteCaptchaAsync(rejectResult.Challenge))
                            {
                                return await ConnectToRemoteAsync(targetDeviceId, accessCode, ct, sameAccountConnect, viewOnly, true, authRetried);
                            }
                            return (false, Tr("Conn_CaptchaCancelled", "Security verification was canceled"));
                        }
                        return (false, _signaling.NormalizeRemoteLimitRejectForController(rejectResult).Message);
                    }

                    challenge = await challengeTcs.Task;
                    }

                    // Validate encryption settings: both host and controller must agree
                    if (challenge.EnableEncryption != encryptionEnabled
                        || (challenge.EncryptionRequired && !challenge.EnableEncryption))
                    {
                        return (false, Tr("Conn_EncryptionMismatch", "Encryption setting mismatch: both host and controller must enable or disable encrypted transport"));
                    }

                    // For same-account connects, the host-provided secret replaces the typed
                    // access code whenever the host supplied one. Otherwise the typed code is
                    // used, and it must not be blank.
                    var effectiveAuthCode = sameAccountConnect && !string.IsNullOrEmpty(challenge.SameAccountAuthSecret)
                        ? challenge.SameAccountAuthSecret : accessCode;
                    if (string.IsNullOrWhiteSpace(effectiveAuthCode))
                    {
                        return (false, Tr("Conn_InvalidCode", "Incorrect access code"));
                    }

                    // Convert.FromBase64String throws FormatException on malformed input. The
                    // general catch turns that into a failed result carrying the exception
                    // message.
                    var hostPubKey = Convert.FromBase64String(challenge.HostPublicKeyBase64);
                    var nonceBytes = Convert.FromBase64String(challenge.HostChallengeNonceBase64);

                    // Host publishes a P-256 SPKI public key; the controller derives the
                    // session transport key and access auth tag from the same exchanged material.
                    sessionAesKey = DeriveSessionAesKey(ecdh, hostPubKey, sessionToken);
                    computedAuthTag = ComputeAccessAuthTag(effectiveAuthCode, sessionToken, nonceBytes, localPubKeySpki, hostPubKey);

                    // Merge relay_only from host (if host enforces, client must comply)
                    relayOnly = relayOnly || challenge.RelayOnly;

                    // Host can override STUN endpoint for P2P compatibility (e.g. controller using different STUN server)
                    // Skip if we're already in relay_only mode (no STUN needed)
                    if (!relayOnly
                        && _settings.Settings.StunPortOverride <= 0
                        && !string.IsNullOrWhiteSpace(challenge.StunHost) && challenge.StunPort > 0)
                    {
                        stunHost = challenge.StunHost;
                        stunPort = challenge.StunPort;
                    }

                    ClientStageUpdated?.Invoke(relayOnly ? Tr("Conn_VerifyingAuth", "Verifying access code...") : Tr("Conn_Probing", "Detecting network endpoints..."));

                    string localCandidatesJson, localAudioCandidatesJson;
                    {
                    using var probeTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

                    // A single timeout token covers both probes, so the audio probe only gets
                    // whatever time the video probe left.
                    var effectiveProbeTimeout = GetEffectiveProbeTimeout();
                    probeTimeoutCts.CancelAfter(effectiveProbeTimeout);

                    // The local probe reference is cleared before awaiting so the finally will not
                    // release a transport that now belongs to transport. That handle is destroyed
                    // separately at the end.
                    var videoProbeTask = transportProbe;
                    transportProbe = null;
                    (transport, localCandidatesJson) = await CompleteTransportProbeAsync(videoProbeTask, relayOnly, probeTimeoutCts.Token, ct);

                    var audioProbe = audioTransportProbe;
                    audioTransportProbe = null;
                    (audioTransport, localAudioCandidatesJson) = await CompleteTransportProbeAsync(audioProbe, relayOnly, probeTimeoutCts.Token, ct);
                    }

                    // A video transport is mandatory. The audio transport is optional, and every
                    // later use of it is guarded by a zero check.
                    if (transport == IntPtr.Zero)
                    {
                        return (false, Tr("Conn_BindFailed", "Unable to bind local UDP transport port"));
                    }

                    ClientStageUpdated?.Invoke(Tr("Conn_VerifyingAuth", "Verifying access code..."));
                    var authenticityTag = Convert.ToBase64String(computedAuthTag);
                    // In relay-only mode empty candidate lists are sent so the host receives no
                    // direct endpoints.
                    if (!await _signaling.SendConnectAuthAsync(sessionId, normalizedId, authenticityTag,
                            relayOnly ? "[]" : localCandidatesJson,
                            relayOnly ? "[]" : localAudioCandidatesJson, ct))
                    {
                        return (false, Tr("Conn_Offline", "Device is offline; please check network connection or server URL"));
                    }

                    BridgeReadyEventArgs bridge;
                    {
                    using var bridgeTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The bridge wait is capped at 18 s, with the same cancel-both-tasks
                    // registration as the challenge wait.
                    bridgeTimeoutCts.CancelAfter(TimeSpan.FromSeconds(18));
                    using var bridgeReg = bridgeTimeoutCts.Token.Register(() => { bridgeReadyTcs.TrySetCanceled(); rejectTcs.TrySetCanceled(); });

                    var waitTask = Task.WhenAny(bridgeReadyTcs.Task, rejectTcs.Task);
                    // Candidates are resent every 4 s until bridge-ready or a rejection arrives,
                    // or the timeout hits. For example, a bridge that arrives at 9 s follows two
                    // resends, at 4 s and 8 s.
                    while (!waitTask.IsCompleted && !bridgeTimeoutCts.IsCancellationRequested)
                    {
                        // Re-send candidates periodically in case the host missed our initial packet (packet loss)
                        using var resendCts = CancellationTokenSource.CreateLinkedTokenSource(bridgeTimeoutCts.Token);
                        var delayTask = Task.Delay(TimeSpan.FromSeconds(4), resendCts.Token);
                        var winner = await Task.WhenAny(waitTask, delayTask);
                        if (winner == waitTask)
                        {
                            // Cancelling the linked token stops the pending delay timer instead of
                            // leaving it running until it expires.
                            resendCts.Cancel(); // stop the delay
                            break;
                        }
                        if (!bridgeTimeoutCts.IsCancellationRequested)
                        {
                            if (!await _signaling.SendBridgeCandidatesAsync(sessionId, relayOnly ? "[]" : localCandidatesJson, relayOnly ? "[]" : localAudioCandidatesJson, ct))
                            {
                                return (false, Tr("Conn_Offline", "Device is offline; please check network connection or server URL"));
                            }
                        }
                    }

                    // On timeout both tasks are cancelled, the bridge task is cancelled first, and
                    // WhenAny returns it. The await below then throws OperationCanceledException.
                    if (await waitTask == rejectTcs.Task)
                    {
                        var rejectResult = await rejectTcs.Task;
                        return (false, _signaling.NormalizeRemoteLimitRejectForController(rejectResult).Message);
                    }

                    try
                    {
                        bridge = await bridgeReadyTcs.Task;
                        // From here on the host has committed to the session, so any failure makes
                        // the outer finally send a failed session end.
                        bridgeReadySeen = true;
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        return (false, Tr("Conn_BridgeTimeout", "Timed out establishing connection bridge"));
                    }
                    }

                    // The host's punch delay applies only to the video transport; the audio
                    // transport gets a delay of 0 and the same same-network hint.
                    NativeMethods.Osmium_SetNatPunchConservative(_settings.Settings.ConservativeNatPunch ? 1 : 0);
                    NativeMethods.Osmium_SetTransportPunchHint(transport, bridge.PunchDelayMs, bridge.SamePublicNetwork ? 1 : 0);
                    if (audioTransport != IntPtr.Zero)
                        NativeMethods.Osmium_SetTransportPunchHint(audioTransport, 0, bridge.SamePublicNetwork ? 1 : 0);

                    var videoPunchDoneTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Symmetric NAT is detected by a substring test for "\"nat-s" in either side's
                    // candidate JSON. bothHardSym requires the exact "\"nat-sh\"" token on both
                    // sides.
                    var hasSymmetricNat = localCandidatesJson.Contains("\"nat-s", StringComparison.Ordinal)
                        || (!string.IsNullOrWhiteSpace(bridge.CandidatesJson) && bridge.CandidatesJson.Contains("\"nat-s", StringComparison.Ordinal));
                    var bothHardSym = localCandidatesJson.Contains("\"nat-sh\"", StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(bridge.CandidatesJson)
                        && bridge.CandidatesJson.Contains("\"nat-sh\"", StringComparison.Ordinal);

                    // relayCtx is the shared state between this method and the punch and relay
                    // helpers. Later fields are filled in by the local functions, and
                    // transportRoute and the audio relay are read back from it.
                    var relayCtx = new ClientRelayContext
                    {
                        state = new ClientRelayState { sessionId = sessionId, sessionToken = sessionToken, audioSessionToken = audioSessionToken, transport = transport, audioTransport = audioTransport, relayOnly = relayOnly, audioAttachLock = audioAttachLock },
                        ct = ct, bridge = bridge, localCandidatesJson = localCandidatesJson, localAudioCandidatesJson = localAudioCandidatesJson,
                        hasSymmetricNat = hasSymmetricNat, bothHardSym = bothHardSym, videoPunchDoneTcs = videoPunchDoneTcs, relayFallbackTcs = relayFallbackTcs,
                    };

                    // Fire audio punch on a second transport in parallel. Audio does NOT gate connection
                    // establishment.
                    if (audioTransport != IntPtr.Zero)
                    {
                        // The audio key is derived from the session key and zeroed immediately
                        // after it is handed to the native transport. KCP is always disabled on
                        // the audio transport.
                        var audioSessionAesKey = DeriveAudioAesKey(sessionAesKey);
                        try
                        {
                            NativeMethods.Osmium_SetTransportEncryption(audioTransport, encryptionEnabled ? 1 : 0);
                            if (encryptionEnabled)
                                NativeMethods.Osmium_SetTransportKey(audioTransport, audioSessionAesKey);
                            NativeMethods.Osmium_SetTransportKcpEnabled(audioTransport, 0);
                        }
                        finally
                        {
                            System.Security.Cryptography.CryptographicOperations.ZeroMemory(audioSessionAesKey);
                        }
                        // The audio attempt uses probeCts, so the outer finally can stop it.
                        // Passing CancellationToken.None to Task.Run ensures the attempt is always
                        // started.
                        var audioCt = probeCts.Token;
                        audioPunchTask = Task.Run(() => RunAudioPunchAsync(audioCt), CancellationToken.None);
                    }

                    // The direct video punch is skipped in relay-only mode or when either side has
                    // no candidates. In that case only the relay is tried.
                    bool skipDirectVideo = relayOnly || localCandidatesJson == "[]"
                        || string.IsNullOrWhiteSpace(bridge.CandidatesJson) || bridge.CandidatesJson == "[]";
                    int maxDirectAttempts = GetEffectiveP2pMaxAttempts();
                    int p2pPunchTimeoutMs = GetEffectiveP2pPunchTimeoutMs();
                    var epSb = new StringBuilder(128);
                    int transportRoute = 0;
                    // Encryption and the key are set on the transport before punching or relaying.
                    // The session key buffer is zeroed after verification, so the native transport
                    // must already hold what it needs.
                    NativeMethods.Osmium_SetTransportEncryption(transport, encryptionEnabled ? 1 : 0);
                    if (encryptionEnabled)
                        NativeMethods.Osmium_SetTransportKey(transport, sessionAesKey);

                    // The finally always completes videoPunchDoneTcs, even if the punch throws, so
                    // anything waiting on it through relayCtx is released.
                    bool punchCompleted = false;
                    try
                    {
                        punchCompleted = await WaitForPunchOrRelayFallback();
                    }
                    finally
                    {
                        videoPunchDoneTcs.TrySetResult(punchCompleted);
                    }

                    // A failed direct punch falls back to the cloud relay. The "switching" stage
                    // is shown only if a direct attempt was actually made.
                    bool connected = punchCompleted;
                    if (!connected)
                    {
                        // Direct punch failed (likely symmetric NAT or firewall) — try relay.
                        if (!skipDirectVideo)
                            ClientStageUpdated?.Invoke(Tr("Conn_SwitchingRelay", "Direct channel unreachable, switching to Cloud Relay..."));
                        connected = await StartRelayTransportAsync();
                    }
                    if (!connected)
                    {
                        return (false, skipDirectVideo ? Tr("Conn_RelayFailed", "Could not connect to Cloud Relay") : Tr("Conn_PunchFailed", "Failed to establish connection (direct and relay failed)"));
                    }

                    // KCP is enabled only on a direct route, and only when both the bridge and
                    // local policy allow it.
                    bool kcpEnabled = bridge.KcpEnabled && transportRoute != TransportRoutes.CloudRelay && GetEffectiveKcpAllowed();
                    NativeMethods.Osmium_SetTransportKcpEnabled(transport, kcpEnabled ? 1 : 0);

                    var settings = _settings.Settings;
                    var effective = _settings.GetSessionProfile(normalizedId);
                    // A non-zero profile FPS overrides the global one. When the configured value
                    // is -2, the primary display's refresh rate is passed to ResolveStreamFps; if
                    // no display is marked primary, Array.Find returns a default struct and the
                    // rate is 0.
                    int configuredFps = effective?.Fps is int eFps && eFps != 0 ? eFps : settings.Fps;
                    int detectedRefreshRateForFps = 0;
                    if (configuredFps == -2)
                    {
                        var displays = new OsmiumDisplayInfo[16];
                        NativeMethods.Osmium_EnumDisplays(displays, displays.Length);
                        detectedRefreshRateForFps = Array.Find(displays, display => display.IsPrimary != 0).RefreshRate;
                    }
                    int targetClientFps = OsmiumSettings.ResolveStreamFps(
                        configuredFps,
                        detectedRefreshRateForFps,
                        0);

                    int targetWidth = effective?.TargetWidth ?? settings.TargetWidth;
                    int targetHeight = effective?.TargetHeight ?? settings.TargetHeight;
                    bool enableYuv444 = effective?.EnableYuv444 ?? settings.EnableYuv444;
                    // The ?? binds tighter than ?:, so the condition is the profile's auto flag,
                    // falling back to the global flag. Auto mode computes a default from
                    // resolution, FPS and YUV 4:4:4. Otherwise a positive profile bitrate wins
                    // over the global bitrate.
                    int bitrateLimit = effective?.AutoAdjustBitrate ?? settings.AutoAdjustBitrate
                        ? OsmiumSettings.GetDefaultBitrateKbps(targetWidth, targetHeight, targetClientFps, enableYuv444)
                        : effective?.BitrateKbps > 0 ? effective.BitrateKbps : settings.BitrateKbps;

                    string localMic = effective?.LocalMicDeviceId ?? settings.PreferredLocalMicDeviceId;
                    var clientCfg = new OsmiumClientConfig {
                        WindowTitle = $"Osmium - {challenge.HostName} ({DeviceIdentity.FormatDeviceId(normalizedId)})",
                        TargetWidth = targetWidth, TargetHeight = targetHeight, Fps = targetClientFps,
                        BitrateKbps = transportRoute == TransportRoutes.CloudRelay
                            ? Math.Min(bitrateLimit, _signaling.RelayBitrateLimitKbps(sessionId)) : bitrateLimit,
                        WindowMode = (int)settings.WindowMode, CodecPreference = (int)settings.VideoCodec, DecoderPreference = (int)settings.VideoDecoderMode,
                        CaptureSysKeysMode = (int)settings.CaptureSysKeys,
                        EnableVsync = (effective?.EnableVsync ?? settings.EnableVsync) ? 1 : 0, EnableHdr = (effective?.EnableHdr ?? settings.EnableHdr) ? 1 : 0,
                        EnableYuv444 = enableYuv444 ? 1 : 0, ShowPerformanceOverlay = 0,
                        AbsoluteMouseMode = settings.AbsoluteMouseMode ? 1 : 0, MouseMode = (int)(effective?.MouseMode ?? settings.PreferredMouseMode),
                        AbsoluteTouchMode = settings.AbsoluteTouchMode ? 1 : 0,
                        SwapMouseButtons = settings.SwapMouseButtons ? 1 : 0, ReverseScrollDirection = settings.ReverseScrollDirection ? 1 : 0,
                        MultiController = settings.MultiController ? 1 : 0, SwapFaceButtons = settings.SwapFaceButtons ? 1 : 0, GamepadMouse = settings.GamepadMouse ? 1 : 0, BackgroundGamepad = settings.BackgroundGamepad ? 1 : 0, MuteOnFocusLoss = settings.MuteOnFocusLoss ? 1 : 0,
                        KeepAwake = settings.KeepAwake ? 1 : 0,
                        EnableVirtualSpeaker = (effective?.VirtualSpeaker ?? settings.MuteHostSpeakers) ? 1 : 0, EnableVirtualMic = (effective?.VirtualMic ?? false) ? 1 : 0,
                        LocalMicDeviceId = string.IsNullOrWhiteSpace(localMic) ? null : localMic,
                        PreferredDecoderGpuId = string.IsNullOrWhiteSpace(settings.PreferredDecoderGpuId) ? null : settings.PreferredDecoderGpuId.Trim(),
                    };

                    ClientStageUpdated?.Invoke(transportRoute == TransportRoutes.CloudRelay
                        ? Tr("Conn_VerifyingRelay", "Cloud relay active, verifying access code...") : Tr("Conn_VerifyingDirect", "Direct channel active, verifying access code..."));

                    int authResult;
                    try
                    {
                        // Verification timeouts are 10 s on the relay and 5 s on a direct route,
                        // or 2.5 s if a relay fallback has already been signaled. A result of 1
                        // means verified, -1 means a wrong code, and 0 means timed out.
                        int authTimeoutMs = transportRoute == TransportRoutes.CloudRelay ? 10000 : relayFallbackTcs.Task.IsCompleted ? 2500 : 5000;
                        authResult = await Task.Run(() => NativeMethods.Osmium_VerifyAuthenticity(transport, authTimeoutMs), ct);
                        // A direct-route timeout gets one more chance over the relay. The retry
                        // switches KCP off, caps the bitrate and waits up to 10 s.
                        if (authResult == 0 && transportRoute != TransportRoutes.CloudRelay && await StartRelayTransportAsync())
                        {
                            kcpEnabled = false;
                            NativeMethods.Osmium_SetTransportKcpEnabled(transport, 0);
                            clientCfg.BitrateKbps = Math.Min(clientCfg.BitrateKbps, _signaling.RelayBitrateLimitKbps(sessionId));
                            ClientStageUpdated?.Invoke(Tr("Conn_VerifyingRelay", "Cloud relay active, verifying access code..."));
                            authResult = await Task.Run(() => NativeMethods.Osmium_VerifyAuthenticity(transport, 10000), ct);
                        }
                        // The chat key is derived only after successful verification and only if
                        // the host supports chat.
                        if (authResult == 1 && bridge.ChatSupported)
                            chatAesKey = DeriveChatAesKey(sessionAesKey);
                    }
                    finally
                    {
                        // Post-verification: zero session key everywhere. Transport manages own copy.
                        if (sessionAesKey is not null)
                        {
                            System.Security.Cryptography.CryptographicOperations.ZeroMemory(sessionAesKey);
                            sessionAesKey = null;
                        }
                        if (computedAuthTag is not null)
                        {
                            System.Security.Cryptography.CryptographicOperations.ZeroMemory(computedAuthTag);
                            computedAuthTag = null;
                        }
                    }

                    if (authResult == -1)
                    {
                        return (false, Tr("Conn_InvalidCode", "Incorrect access code"));
                    }
                    if (authResult == 0)
                    {
                        return (false, Tr("Conn_AuthTimeout", "Verification timed out"));
                    }

                    // The account's own device name is used when the host sent a same-account
                    // secret or the target is among the account's peer devices.
                    bool usePeerAccountName =
                        !string.IsNullOrWhiteSpace(challenge.SameAccountAuthSecret)
                        || _account.FindPeerDevice(normalizedId) != null;
                    string hostNameForProfile = usePeerAccountName
                        ? _account.ResolveAccountDeviceName(normalizedId, challenge.HostName)
                        : challenge.HostName;
                    // Keep a copy for the session handoff banner.
                    string sessionTargetNameForBanner = hostNameForProfile;
                    // When the account path is unavailable (custom server, not signed in),
                    // the deviceName from challenge then contains "Account - Model" format.
                    // Strip the account prefix from the banner name.
                    if (!usePeerAccountName && !string.IsNullOrWhiteSpace(hostNameForProfile))
                    {
                        // Strips the account prefix, turning "Acct - Model" into "Model". The
                        // length check keeps the full name when nothing follows " - ".
                        int dashIdx = hostNameForProfile.IndexOf(" - ", StringComparison.Ordinal);
                        if (dashIdx >= 0 && dashIdx + 3 < hostNameForProfile.Length)
                            sessionTargetNameForBanner = hostNameForProfile[(dashIdx + 3)..];
                    }
                    // Only non-account peers go into the recent-session list.
                    if (!usePeerAccountName)
                        _settings.RecordRecentSession(normalizedId, hostNameForProfile);

                    ClientStageUpdated?.Invoke(Tr("Conn_Starting", "Starting remote desktop..."));

                    // When the app provides a launch delegate, the session runs through it.
                    // Otherwise the native client runs the session on a pool thread further down.
                    if (LaunchRemoteSessionAsync != null)
                    {
                        string signalingUrl = SignalingClient.NormalizeServerUrl(settings.SignalingServerUrl);
                        string signalingHost = new Uri(signalingUrl).Host;
                        // The signaling host name is used as the IP value unless signaling has
                        // already resolved an actual IP.
                        string? signalingIp = signalingHost;

                        // The controller shown in the banner is chosen in this order: the local
                        // device name for account peers, then the signed-in username, then the
                        // name from the challenge, and finally the local device name.
                        string displayController = usePeerAccountName
                            ? _account.GetEffectiveLocalDeviceName()
                            : !string.IsNullOrWhiteSpace(_account.CurrentUsername)
                                ? _account.CurrentUsername!
                                : !string.IsNullOrWhiteSpace(challenge.ControllerUserName)
                                    ? challenge.ControllerUserName!
                                    : _account.GetEffectiveLocalDeviceName();
                        string whoIsControllingWhom = Tr("Session_WhoControllingWhomFmt", "{0} is controlling {1}",
                            displayController, hostNameForProfile);
                        if (!string.IsNullOrWhiteSpace(_signaling.ResolvedServerIp)) signalingIp = _signaling.ResolvedServerIp;

                        var launchArgs = new RemoteSessionLaunchArgs
                        {
                            Transport = transport,
                            SessionId = sessionId,
                            TargetDeviceId = normalizedId,
                            HostName = whoIsControllingWhom,
                            TargetDeviceName = sessionTargetNameForBanner,
                            TransportRoute = transportRoute,
                            ActiveEndpoint = epSb.ToString(),
                            GetVideoRelayInfo = () => CreateRelayInfoForLaunch(forAudio: false),
                            GetAudioRelayInfo = () => CreateRelayInfoForLaunch(forAudio: true),
                            SignalingServerUrl = signalingUrl,
                            SignalingServerHost = signalingHost,
                            SignalingServerIp = signalingIp,
                            InitialConfig = clientCfg,
                            KcpEnabled = kcpEnabled,
                            ChatSupported = bridge.ChatSupported,
                            OnClientHandleReady = h => { activeClientHandleForAudio = h; OnClientHandleReady(h); },
                        };

                        // Publishes the active session under the lock. _peerEndedClientSession and
                        // _activeClientSessionEstablished start false and are read back after the
                        // session ends.
                        lock (_clientLock)
                        {
                            _activeClientSessionId = sessionId;
                            _activeClientTargetId = normalizedId;
                            _peerEndedClientSession = false;
                            _activeClientSessionEstablished = false;
                            _activeClientDirectRoute = transportRoute != TransportRoutes.CloudRelay;
                        }

                        // A launch exception is held until the chat context is cleared and the
                        // session end is sent, then rethrown with its original stack. The outer
                        // catches turn it into a failed result.
                        Exception? clientFailure = null;
                        try
                        {
                            if (chatAesKey is not null)
                            {
                                (string chatStunHost, ushort chatStunPort) = GetStunEndpoint();
                                if (!string.IsNullOrWhiteSpace(bridge.StunHost) && bridge.StunPort > 0)
                                {
                                    chatStunHost = bridge.StunHost;
                                    chatStunPort = bridge.StunPort;
                                }
                                var chatContext = new RemoteChatSessionContext
                                {
                                    SessionId = sessionId,
                                    IsHost = false,
                                    PeerDeviceId = normalizedId,
                                    PeerName = hostNameForProfile,
                                    ChatSupported = bridge.ChatSupported,
                                    ChatSessionToken16 = DeriveChatSessionToken(sessionToken),
                                    ChatAesKey32 = chatAesKey,
                                    StunHost = chatStunHost ?? string.Empty,
                                    StunPort = chatStunPort,
                                    SamePublicNetwork = bridge.SamePublicNetwork,
                                };
                                // Ownership transferred, so do NOT zero the local reference.
                                chatAesKey = null;
                                SetActiveChatContext(chatContext);
                            }
                            // Transport ready notification → clear the client connecting screen.
                            ClientStreamStarted?.Invoke();
                            await LaunchRemoteSessionAsync(launchArgs);
                        }
                        catch (Exception launchEx)
                        {
                            clientFailure = launchEx;
                        }
                        ClearActiveChatContext(sessionId);
                        // Set before the end messages are sent so the outer finally does not send
                        // a second, failed session end.
                        sessionEstablishedMarked = true;

                        bool peerEnded, launchSessionEstablished;
                        // Snapshots the session outcome and resets the shared fields in one
                        // critical section.
                        lock (_clientLock)
                        {
                            peerEnded = _peerEndedClientSession;
                            launchSessionEstablished = _activeClientSessionEstablished;
                            _activeClientSessionId = null;
                            _activeClientTargetId = null;
                            _peerEndedClientSession = false;
                            _activeClientSessionEstablished = false;
                        }
                        // Nothing is sent if the peer already ended the session. An established
                        // session gets a normal end and the cooldown wait; otherwise a failed end
                        // is reported.
                        if (!peerEnded)
                        {
                            if (launchSessionEstablished)
                            {
                                await SendClientSessionEndAndAwaitCooldownAsync(sessionId, normalizedId, "Client closed session");
                            }
                            else
                            {
                                await _signaling.SendSessionEndAsync(sessionId, normalizedId, "Client closed before mutual confirmation", "client", failed: true);
                            }
                        }
                        if (clientFailure is not null)
                            ExceptionDispatchInfo.Capture(clientFailure).Throw();

                        return (true, Tr("Conn_SessionEnded", "Session ended"));
                    }

                    // The delegates are kept in fields so they stay reachable while native code
                    // holds their function pointers. Any non-zero end code sets _hasClientError.
                    _clientStartedDelegate = client => { activeClientHandleForAudio = client; OnClientHandleReady(client); ClientStreamStarted?.Invoke(); };
                    _clientStatsDelegate = json => _log.Info(json);
                    _clientEndedDelegate = (_, err, __) => { _log.Warn($"Client ended: 0x{err:X8}"); if (err != 0) _hasClientError = true; };

                    var callbacks = new OsmiumClientCallbacks
                    {
                        OnStarted = Marshal.GetFunctionPointerForDelegate(_clientStartedDelegate),
                        OnStatsUpdated = Marshal.GetFunctionPointerForDelegate(_clientStatsDelegate),
                        OnEnded = Marshal.GetFunctionPointerForDelegate(_clientEndedDelegate),
                        OnLog = IntPtr.Zero, OnStatusJson = IntPtr.Zero,
                    };
                    // The performance overlay setting is applied only on this native path; the
                    // launch path always sends 0.
                    clientCfg.ShowPerformanceOverlay = settings.ShowPerformanceOverlay ? 1 : 0;

                    lock (_clientLock)
                    {
                        _activeClientSessionId = sessionId;
                        _activeClientTargetId = normalizedId;
                        _peerEndedClientSession = false;
                        _activeClientSessionEstablished = false;
                        _activeClientDirectRoute = transportRoute != TransportRoutes.CloudRelay;
                    }

                    Exception? compatClientFailure = null;
                    try
                    {
                        // Osmium_RunClient blocks until the session ends, so it runs on the thread
                        // pool. CancellationToken.None keeps Task.Run from skipping it once the
                        // method has reached this point.
                        await Task.Run(() => NativeMethods.Osmium_RunClient(transport, callbacks, clientCfg), CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        compatClientFailure = ex;
                    }
                    sessionEstablishedMarked = true;

                    // Unlike the launch path, this path does not check whether the peer ended the
                    // session; it always sends either a normal end or a failed one.
                    bool sessionEstablished;
                    lock (_clientLock)
                    {
                        sessionEstablished = _activeClientSessionEstablished;
                        _activeClientSessionId = null;
                        _activeClientTargetId = null;
                        _peerEndedClientSession = false;
                        _activeClientSessionEstablished = false;
                    }
                    if (sessionEstablished)
                    {
                        await SendClientSessionEndAndAwaitCooldownAsync(sessionId, normalizedId, "Client closed session");
                    }
                    else
                    {
                        await _signaling.SendSessionEndAsync(sessionId, normalizedId, "Client closed before mutual confirmation", "client", failed: true);
                    }
                    if (compatClientFailure is not null)
                        ExceptionDispatchInfo.Capture(compatClientFailure).Throw();

                    return (true, Tr("Conn_SessionEnded", "Session ended"));

                    // Copies the audio relay out of relayCtx so the outer finally can dispose it.
                    async Task RunAudioPunchAsync(CancellationToken audioCt)
                    {
                        await RunClientIndependentAudioAttemptAsync(relayCtx, audioCt);
                        clientAudioRelay = relayCtx.state.clientAudioRelay;
                    }

                    // Copies the punch parameters into relayCtx before the attempts, then reads
                    // back the route that the helper chose.
                    async Task<bool> WaitForPunchOrRelayFallback()
                    {
                        relayCtx.skipDirectVideo = skipDirectVideo;
                        relayCtx.maxDirectAttempts = maxDirectAttempts;
                        relayCtx.p2pPunchTimeoutMs = p2pPunchTimeoutMs;
                        relayCtx.epSb = epSb;
                        bool punched = await RunClientVideoP2pAttemptsAsync(relayCtx);
                        transportRoute = relayCtx.transportRoute;
                        return punched;
                    }

                    // Disposes any earlier relay before storing the new one. This supports the
                    // second relay connect after a verification timeout. It also switches the
                    // route to cloud relay and replaces the endpoint label.
                    async Task<bool> StartRelayTransportAsync()
                    {
                        var relay = await ConnectVideoRelayAsync(transport, sessionToken, 1, sessionId, bridge, relayFallbackTcs, relayOnly, ct);
                        if (relay == null)
                            return false;
                        clientRelay?.Dispose();
                        clientRelay = relay;
                        transportRoute = TransportRoutes.CloudRelay;
                        epSb.Clear();
                        epSb.Append(relay.EndpointLabel);
                        return true;
                    }

                    // Chooses the relay by channel: the audio relay stored in relayCtx, or the
                    // video relay held in clientRelay.
                    RelayConnectionInfo CreateRelayInfoForLaunch(bool forAudio)
                        => (forAudio ? relayCtx.state.clientAudioRelay : clientRelay)?.ConnectionInfo!;

                    void OnClientHandleReady(IntPtr client) => AttachClientAudioWhenReady(relayCtx.state, client);
                }
                finally
                {
                    // Zeroes any secret still held after an early return, and removes the event
                    // handlers so later events cannot complete this call's tasks.
                    if (sessionAesKey is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(sessionAesKey);
                    if (chatAesKey is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(chatAesKey);
                    if (computedAuthTag is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(computedAuthTag);
                    _signaling.ConnectChallengeReceived -= onChallenge;
                    _signaling.BridgeReady -= onBridge;
                    _signaling.RelayFallbackReceived -= onRelayFallback;
                    _signaling.ConnectRejected -= onReject;
                }
            }
            catch (OperationCanceledException)
            {
                return (false, Tr("Conn_Timeout", "Connection timed out or canceled"));
            }
            catch (Exception ex)
            {
                // Any other exception, including a rethrown session failure, is logged in full and
                // its message is returned.
                _log.Error($"ConnectToRemoteAsync error: {ex}");
                return (false, ex.Message);
            }
        }
        finally
        {
            if (bridgeReadySeen && !sessionEstablishedMarked)
                _ = _signaling.SendSessionEndAsync(sessionId, normalizedId, "Client connection failed before session established", "client", failed: true);
            // Cancelling probeCts stops the background audio attempt. Any exception from Cancel is
            // ignored.
            try { probeCts.Cancel(); } catch { }
            if (audioPunchTask != null)
            {
                // Gives the audio task up to 500 ms to finish, so the audio transport can usually
                // be destroyed right away instead of in a continuation.
                try { await Task.WhenAny(audioPunchTask, Task.Delay(500)); } catch { }
            }
            clientRelay?.Dispose();
            // Releases transports from probes that were never consumed. These references are
            // non-null only when the method exited before taking over the probe results.
            ReleaseTransportWhenReady(transportProbe);
            ReleaseTransportWhenReady(audioTransportProbe);
            // The audio handle is destroyed only after the audio task has stopped using it. If the
            // task is still running, the destroy and the audio relay dispose are chained onto it.
            if (audioTransport != IntPtr.Zero)
            {
                var audioToDestroy = audioTransport;
                audioTransport = IntPtr.Zero; // Prevent outer finally from double-freeing
                // Only destroy the audio transport after the punch task finished using it.
                // If still running, let the task's own continuation handle cleanup.
                if (audioPunchTask != null && !audioPunchTask.IsCompleted)
                {
                    _ = audioPunchTask.ContinueWith(t =>
                    {
                        clientAudioRelay?.Dispose();
                        NativeMethods.Osmium_DestroyTransport(audioToDestroy);
                    }, TaskScheduler.Default);
                }
                else
                {
                    clientAudioRelay?.Dispose();
                    NativeMethods.Osmium_DestroyTransport(audioToDestroy);
                }
            }
            else
            {
                clientAudioRelay?.Dispose();
            }
            // The video relay was disposed above, before the native video transport is destroyed
            // here.
            if (transport != IntPtr.Zero) NativeMethods.Osmium_DestroyTransport(transport);
            // Notify server: no longer streaming.
            if (Interlocked.Decrement(ref _activeClientSessionCount) == 0)
                _ = _signaling.UpdateStatusAsync(_settings.Settings.AllowRemoteControl, _settings.Identity.DeviceName, null);
            RemoteSessionStateChanged?.Invoke();
        }
    }
}
