/*
 * Coordinates remote-desktop sessions over a signaling client, both as host and as client. It
 * keeps native host pipeline handles, relay and WebRTC transports, client session flags, wireless
 * extended-display runtimes and a server-granted connect cooldown. The constructor subscribes to
 * signaling events, and the public Func hooks let callers make UI decisions such as confirming a
 * connection or solving a captcha. Transport tuning values are fixed defaults unless advanced
 * settings are unlocked, in which case user values are clamped to safe ranges. Session keys come
 * from an ECDH agreement through HKDF, and HMAC labels and token byte flips give the audio and
 * chat channels their own material.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.Core.Network;

public sealed partial class P2PCoordinator : IDisposable
{
    private readonly object _hostLock = new();
    private IntPtr _activeHostHandle = IntPtr.Zero;
    private IntPtr _activeHostTransport = IntPtr.Zero;
    private IntPtr _activeHostAudioTransport = IntPtr.Zero;
    private readonly object _clientLock = new();
    /// <summary>
    /// With NoRecursion, a thread that already holds this lock and tries to take it again gets a
    /// LockRecursionException instead of re-entering.
    /// </summary>
    private readonly System.Threading.ReaderWriterLockSlim _hostNativeHandleLock =
        new(System.Threading.LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// The defaults are 256 MB for file transfer and 16 MB for clipboard data. They are volatile so
    /// readers on other threads see the latest write without taking a lock.
    /// </summary>
    private volatile int _hostRemoteMaxFileTransferMb = 256;
    private volatile int _hostRemoteMaxClipboardMb = 16;
    private long _lastHostWrittenClipboardSeq = -1;
    private readonly SettingsService _settings;
    private readonly SignalingClient _signaling;
    private readonly AccountService _account;
    private readonly LoggingService _log;
    private CloudRelayTransport? _activeHostRelay;
    private CloudRelayTransport? _activeHostAudioRelay;
    private CancellationTokenSource? _activeHostAudioCts;
    private Task? _activeHostAudioTask;
    private WebRtcPeerTransport? _activeHostWebRtc;
    private string? _activeHostSessionId;
    private string? _activeHostPeerId;
    private volatile bool _hostSessionEstablished;
    private HostSessionActiveInfo? _pendingHostSessionInfo;
    private bool _pendingHostRefreshTempCode;
    private CancellationTokenSource? _hostConfirmTimeoutCts;
    private string? _activeClientSessionId;
    private string? _activeClientTargetId;
    private bool _peerEndedClientSession;
    private bool _activeClientSessionEstablished;
    private bool _activeClientDirectRoute;
    private int _activeClientSessionCount;
    /// <summary>
    /// Keyed by session id, as DisconnectExtendedDisplay shows. The case-insensitive comparer makes
    /// ids that differ only in letter case map to the same runtime.
    /// </summary>
    private readonly ConcurrentDictionary<string, ExtendedDisplayRuntime> _extendedDisplays =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Has a single slot, so at most one virtual display driver install runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _vddInstallGate = new(1, 1);
    /// <summary>
    /// InviteDeviceAsExtendedDisplayAsync checks this cap before sending an invite.
    /// </summary>
    private const int MaxConcurrentExtendedDisplays = 8;
    /// <summary>
    /// Absolute deadline on the Environment.TickCount64 clock in milliseconds, where 0 means no
    /// cooldown. It is always read and written through Interlocked so the 64-bit value is never
    /// torn.
    /// </summary>
    private long _connectCooldownUntilTickMs;
    private OsmiumHostStatsDelegate? _hostStatsDelegate;
    private OsmiumHostEndedDelegate? _hostEndedDelegate;
    private OsmiumHostDriverConfirmDelegate? _hostDriverConfirmDelegate;
    private OsmiumAuxDataDelegate? _hostAuxDataDelegate;
    private AuxTransferChannel? _hostAuxChannel;
    private CancellationTokenSource? _hostClipboardWatchCts;
    private volatile bool _hostViewOnlySession;
    private volatile bool _hostRemoteSharedClipboardEnabled;
    private volatile bool _hostRemoteFileTransferEnabled;
    private volatile int _hostRemoteFileTransferDirection;
    private byte[]? _lastHostSyncedClipboardHash;
    private OsmiumClientStartedDelegate? _clientStartedDelegate;
    private OsmiumClientStatsDelegate? _clientStatsDelegate;
    private OsmiumClientEndedDelegate? _clientEndedDelegate;

    public Func<IncomingConnectEventArgs, Task<bool>>? ConfirmIncomingConnectionAsync { get; set; }
    public Func<bool, string, Task<bool>>? ConfirmDriverActionAsync { get; set; }
    public Func<RemoteSessionLaunchArgs, Task>? LaunchRemoteSessionAsync { get; set; }
    public Func<AccountChallengeInfo, Task<bool>>? SolveRemoteCaptchaAsync { get; set; }
    public Func<string, object[]?, string?>? Localizer { get; set; }

    /// <summary>
    /// Uses the localizer's string only when it is non-empty and differs from the key, since a key
    /// echoed back means no translation exists. Otherwise the fallback is formatted only when args
    /// are present, so a fallback containing braces but no args is returned as written.
    /// </summary>
    private string Tr(string key, string fallback, params object[]? args)
    {
        if (Localizer is not null)
        {
            var s = Localizer(key, args);
            if (!string.IsNullOrEmpty(s) && s != key)
                return s;
        }
        return args is not null && args.Length > 0 ? string.Format(fallback, args) : fallback;
    }

    public event Action<HostSessionActiveInfo>? HostSessionStarted;
    public event Action<OsmiumHostStats>? HostStatsUpdated;
    public event Action<string>? HostSessionEnded;
    public event Action<string>? ClientStageUpdated;
    public event Action? ClientStreamStarted;
    public event Action<string, long>? ClientSessionEstablished;
    public event Action<OsmiumClientStats>? ClientStatsUpdated;
    public event Action<string>? ClientSessionEnded;
    public event Action<int>? ConnectCooldownChanged;
    public event Action? ExtendedDisplaysChanged;
    public event Action? RemoteSessionStateChanged;
    public event Action<RemoteChatSessionContext?>? RemoteChatContextChanged;

    private readonly object _chatCtxLock = new();
    private RemoteChatSessionContext? _activeChatContext;

    public RemoteChatSessionContext? ActiveChatContext { get { lock (_chatCtxLock) return _activeChatContext; } }

    /// <summary>
    /// The swap happens under the lock, but the previous context's keys are zeroed and the event is
    /// raised outside it, so handlers never run while the lock is held. Re-setting the same
    /// instance skips zeroing but still raises the event.
    /// </summary>
    private void SetActiveChatContext(RemoteChatSessionContext? context)
    {
        RemoteChatSessionContext? prev;
        lock (_chatCtxLock)
        {
            prev = _activeChatContext;
            _activeChatContext = context;
        }
        if (prev is not null && !ReferenceEquals(prev, context))
            prev.ZeroKeys();
        RemoteChatContextChanged?.Invoke(context);
    }

    /// <summary>
    /// A null or empty sessionId clears whatever context is active. Otherwise only an ordinal id
    /// match clears it. Keys are zeroed and the event is raised only when something was actually
    /// removed.
    /// </summary>
    private void ClearActiveChatContext(string? sessionId)
    {
        RemoteChatSessionContext? prev = null;
        lock (_chatCtxLock)
        {
            if (_activeChatContext is not null &&
                (string.IsNullOrEmpty(sessionId) || string.Equals(_activeChatContext.SessionId, sessionId, StringComparison.Ordinal)))
            {
                prev = _activeChatContext;
                _activeChatContext = null;
            }
        }
        if (prev is not null)
        {
            prev.ZeroKeys();
            RemoteChatContextChanged?.Invoke(null);
        }
    }

    public bool HasActiveHostPipeline => _activeHostHandle != IntPtr.Zero;
    public bool IsHostStreaming => _activeHostHandle != IntPtr.Zero && _hostSessionEstablished;
    public bool IsHostViewOnly => _hostViewOnlySession;
    /// <summary>
    /// A counter rather than a flag, read with Volatile.Read, so the property stays true while any
    /// client session is counted.
    /// </summary>
    public bool IsClientSessionActive => Volatile.Read(ref _activeClientSessionCount) > 0;
    public bool IsAnyRemoteSessionActive => IsHostStreaming || IsClientSessionActive;
    /// <summary>
    /// Remote control is refused while this machine is itself controlling another device, whatever
    /// the setting says.
    /// </summary>
    public bool EffectiveAllowRemoteControl => _settings.Settings.AllowRemoteControl && !IsClientSessionActive;

    public bool IsClientSessionEstablished(string sessionId)
    {
        lock (_clientLock)
            return _activeClientSessionEstablished && string.Equals(_activeClientSessionId, sessionId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A blank session id sends nothing and completes at once.
    /// </summary>
    public Task ConfirmClientSessionAsync(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return Task.CompletedTask;
        return _signaling.SendSessionConfirmAsync(sessionId);
    }

    public DateTimeOffset? HostSessionStartedAtUtc { get; private set; }
    public HostSessionActiveInfo? ActiveHostSessionInfo { get; private set; }

    /// <summary>
    /// Example: a deadline of 13,000 with TickCount64 at 11,500 yields 1,500. A zero deadline or
    /// one already passed yields 0, and very large gaps are capped at int.MaxValue.
    /// </summary>
    public int RemainingConnectCooldownMs
    {
        get
        {
            var until = Interlocked.Read(ref _connectCooldownUntilTickMs);
            if (until <= 0)
                return 0;
            var remaining = until - Environment.TickCount64;
            if (remaining <= 0)
                return 0;
            return (int)Math.Min(int.MaxValue, remaining);
        }
    }

    public P2PCoordinator(SettingsService settings, SignalingClient signaling, AccountService account, LoggingService log)
    {
        _settings = settings;
        _signaling = signaling;
        _account = account;
        _log = log;
        // Handlers are attached for the object's lifetime. They feed incoming connects, session
        // ends, establishment notices and cooldown updates into this coordinator.
        _signaling.IncomingConnect += OnIncomingConnect;
        _signaling.SessionEnded += OnSignalingSessionEnded;
        _signaling.SessionEstablishedReceived += OnSignalingSessionEstablished;
        _signaling.ConnectCooldownUpdated += OnSignalingConnectCooldownUpdated;
    }

    /// <summary>
    /// The force-disconnect request is sent first. If the normalized id is this very device and a
    /// host pipeline is running, the local host session is also stopped right away rather than
    /// waiting for the server.
    /// </summary>
    public async Task ForceDisconnectAccountDeviceAsync(string targetHostDeviceId)
    {
        var norm = Osmium.Core.Models.DeviceIdentity.NormalizeDeviceId(targetHostDeviceId);
        await _signaling.SendAccountForceDisconnectAsync(norm);
        if (norm == _settings.Identity.DeviceId && HasActiveHostPipeline)
            StopHostSession();
    }

    public async Task BlacklistControllerOnDeviceAsync(string targetHostDeviceId)
    {
        var norm = Osmium.Core.Models.DeviceIdentity.NormalizeDeviceId(targetHostDeviceId);
        await _signaling.SendAccountBlacklistUserAsync(norm);
        if (norm == _settings.Identity.DeviceId && HasActiveHostPipeline)
            StopHostSession();
    }

    /// <summary>
    /// A non-positive value clears the cooldown only when the reason is REGISTERED or CLEARED, and
    /// other reasons are ignored. A positive value becomes an absolute deadline, for example
    /// TickCount64 10,000 plus 3,000 ms gives 13,000.
    /// </summary>
    private void OnSignalingConnectCooldownUpdated(int remainingMs, string reason)
    {
        if (remainingMs <= 0)
        {
            if (string.Equals(reason, "REGISTERED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "CLEARED", StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Exchange(ref _connectCooldownUntilTickMs, 0);
                ConnectCooldownChanged?.Invoke(0);
            }
            return;
        }

        var until = Environment.TickCount64 + remainingMs;
        Interlocked.Exchange(ref _connectCooldownUntilTickMs, until);
        _log.Info($"Server granted controller connect cooldown: {remainingMs}ms ({reason})");
        ConnectCooldownChanged?.Invoke(remainingMs);
    }

    /// <summary>
    /// The temporary handler is attached before the end message is sent, so a cooldown reply that
    /// arrives quickly is still seen. The wait ends on the first cooldown update or after 500 ms,
    /// and any error is swallowed. The handler is always detached in finally, and nothing is sent
    /// unless signaling is connected.
    /// </summary>
    private async Task SendClientSessionEndAndAwaitCooldownAsync(string sessionId, string targetDeviceId, string reason)
    {
        if (_signaling.State != SignalingConnectionState.Connected)
            return;

        var ackTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<int, string> onCooldown = (remainingMs, _) => ackTcs.TrySetResult(remainingMs);
        _signaling.ConnectCooldownUpdated += onCooldown;
        try
        {
            await _signaling.SendSessionEndAsync(sessionId, targetDeviceId, reason, "client", false);
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            using var reg = timeoutCts.Token.Register(() => ackTcs.TrySetResult(0));
            await ackTcs.Task;
        }
        catch { }
        finally
        {
            _signaling.ConnectCooldownUpdated -= onCooldown;
        }
    }

    /// <summary>
    /// A positive port override takes the signaling server's own host, not the advertised STUN
    /// host. For example, an override of 3479 gives (serverHost, 3479). Otherwise the advertised
    /// host is used if set, paired with the advertised port.
    /// </summary>
    private (string Host, ushort Port) GetStunEndpoint()
    {
        var serverUri = new Uri(SignalingClient.NormalizeServerUrl(_settings.Settings.SignalingServerUrl));
        if (_settings.Settings.StunPortOverride > 0)
            return (serverUri.Host, (ushort)_settings.Settings.StunPortOverride);
        var host = !string.IsNullOrWhiteSpace(_signaling.AdvertisedStunHost)
            ? _signaling.AdvertisedStunHost
            : serverUri.Host;
        return (host, _signaling.AdvertisedStunPort);
    }

    /// <summary>
    /// Example: with advanced settings unlocked, 500 is raised to 1000 and 20000 is lowered to
    /// 10000. When locked, the timeout is always 3500 ms.
    /// </summary>
    private TimeSpan GetEffectiveProbeTimeout()
    {
        var settings = _settings.Settings;
        var ms = settings.AdvancedSettingsUnlocked
            ? Math.Clamp(settings.AdvStunProbeTimeoutMs, 1000, 10000)
            : 3500;
        return TimeSpan.FromMilliseconds(ms);
    }

    /// <summary>
    /// Locked settings give 1800 ms. Unlocked values are held within 600 to 6000 ms.
    /// </summary>
    private int GetEffectiveP2pPunchTimeoutMs()
    {
        var settings = _settings.Settings;
        if (!settings.AdvancedSettingsUnlocked)
            return 1800;
        return Math.Clamp(settings.AdvP2pPunchTimeoutMs, 600, 6000);
    }

    /// <summary>
    /// Locked settings allow 2 attempts. Unlocked values are held within 1 to 5.
    /// </summary>
    private int GetEffectiveP2pMaxAttempts()
    {
        var settings = _settings.Settings;
        if (!settings.AdvancedSettingsUnlocked)
            return 2;
        return Math.Clamp(settings.AdvP2pMaxAttempts, 1, 5);
    }

    private bool GetEffectiveKcpAllowed()
    {
        var settings = _settings.Settings;
        if (!settings.AdvancedSettingsUnlocked)
            return true;
        // Only mode 1 turns KCP off; any other mode value leaves it allowed.
        return settings.AdvKcpMode != 1;
    }

    /// <summary>
    /// Relay-only sessions never auto-upgrade to P2P, whatever the settings say.
    /// </summary>
    private bool GetEffectiveRelayAutoUpgrade(bool relayOnly)
    {
        if (relayOnly)
            return false;
        var settings = _settings.Settings;
        if (!settings.AdvancedSettingsUnlocked)
            return true;
        return settings.AdvRelayAutoUpgradeP2p;
    }

    private int GetEffectiveRelayUpgradeInitialDelayMs()
    {
        var settings = _settings.Settings;
        if (!settings.AdvancedSettingsUnlocked)
            return 1000;
        // The setting is in seconds and is clamped before conversion, for example 200 becomes 120
        // and then 120000 ms.
        return Math.Clamp(settings.AdvRelayUpgradeInitialDelaySec, 1, 120) * 1000;
    }

    private int GetEffectiveRelayUpgradeIntervalMs()
    {
        var settings = _settings.Settings;
        if (!settings.AdvancedSettingsUnlocked)
            return 15000;
        // The interval cannot go below 10 s even when unlocked, against a locked default of 15 s.
        return Math.Clamp(settings.AdvRelayUpgradeIntervalSec, 10, 180) * 1000;
    }

    private int GetEffectiveRelayConnectTimeoutMs()
    {
        var settings = _settings.Settings;
        if (!settings.AdvancedSettingsUnlocked)
            return 12000;
        // Unlocked values are held within 4 to 30 seconds, against a locked default of 12 s.
        return Math.Clamp(settings.AdvRelayConnectTimeoutMs, 4000, 30000);
    }

    private int GetEffectiveRelayMaxBitrateKbps()
    {
        var settings = _settings.Settings;
        if (!settings.AdvancedSettingsUnlocked)
            return 16000;
        // Unlocked values are held within 2,000 to 60,000 kbps, against a locked default of
        // 16,000.
        return Math.Clamp(settings.AdvRelayMaxBitrateKbps, 2000, 60000);
    }

    /// <summary>
    /// The native call fills a 4096-character buffer with the transport's candidate list, and the
    /// buffer capacity is passed so it knows the limit. An interface-only transport skips STUN
    /// entirely. A zero result or null handle maps to a null handle with "[]" as the candidates.
    /// </summary>
    private static (IntPtr Transport, string Candidates) CreateSessionTransport(
        string? stunHost,
        ushort stunPort,
        bool interfaceOnly = false)
    {
        var candidatesBuf = new StringBuilder(4096);
        IntPtr transport;
        int ok = interfaceOnly
            ? NativeMethods.Osmium_CreateLocalTransport(out transport, candidatesBuf, candidatesBuf.Capacity)
            : NativeMethods.Osmium_CreateTransport(stunHost, stunPort, out transport, candidatesBuf, candidatesBuf.Capacity);
        if (ok == 0 || transport == IntPtr.Zero)
            return (IntPtr.Zero, "[]");
        return (transport, candidatesBuf.ToString());
    }

    /// <summary>
    /// When a probe is abandoned, this attaches a continuation that destroys its transport once it
    /// finishes, so a late-arriving native handle is not leaked. A faulted or cancelled probe
    /// produced no handle, so there is nothing to release.
    /// </summary>
    private static void ReleaseTransportWhenReady(Task<(IntPtr Transport, string Candidates)>? probe)
    {
        if (probe == null)
            return;
        _ = probe.ContinueWith(
            task =>
            {
                if (task.IsCompletedSuccessfully && task.Result.Transport != IntPtr.Zero)
                    NativeMethods.Osmium_DestroyTransport(task.Result.Transport);
            },
            TaskScheduler.Default);
    }

    /// <summary>
    /// Returns the probe's transport if it arrives with a valid handle before the deadline. If the
    /// deadline fires first, the probe is handed to ReleaseTransportWhenReady and a fallback is
    /// built instead. Exceptions other than a deadline cancellation propagate. A relay-only
    /// fallback makes a STUN-less full transport and returns it even if it failed. Otherwise a
    /// local interface transport is tried first, then a STUN-less full transport.
    /// </summary>
    private static async Task<(IntPtr Transport, string Candidates)> CompleteTransportProbeAsync(
        Task<(IntPtr Transport, string Candidates)> probe,
        bool relayOnly,
        CancellationToken deadline,
        CancellationToken cancellation = default)
    {
        try
        {
            var probed = await probe.WaitAsync(deadline);
            if (probed.Transport != IntPtr.Zero)
                return probed;
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            ReleaseTransportWhenReady(probe);
            // This throws only if the caller's own token is also cancelled. A deadline hit alone
            // falls through to the fallback path.
            cancellation.ThrowIfCancellationRequested();
        }

        var local = CreateSessionTransport(stunHost: null, stunPort: 0, interfaceOnly: !relayOnly);
        if (local.Transport != IntPtr.Zero || relayOnly)
            return local;

        return CreateSessionTransport(stunHost: null, stunPort: 0, interfaceOnly: false);
    }

    // HKDF-based session key derivation
    private static byte[] DeriveSessionAesKey(
        ECDiffieHellman localEcdh,
        byte[] peerPublicKeyBytes,
        byte[] sessionToken16)
    {
        // The peer key arrives as DER SubjectPublicKeyInfo. The raw ECDH secret is the HKDF input
        // key, the 16-byte session token is the salt, and a fixed ASCII label is the info, giving
        // a 32-byte key. The raw secret is wiped in finally even if HKDF throws.
        using var peerEcdh = ECDiffieHellman.Create();
        peerEcdh.ImportSubjectPublicKeyInfo(peerPublicKeyBytes, out _);
        byte[] dhRaw = localEcdh.DeriveRawSecretAgreement(peerEcdh.PublicKey);
        try
        {
            byte[] info = System.Text.Encoding.ASCII.GetBytes("OSM1-SESSION-KEY-V1");
            return System.Security.Cryptography.HKDF.DeriveKey(
                System.Security.Cryptography.HashAlgorithmName.SHA256, dhRaw, 32, sessionToken16, info);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dhRaw);
        }
    }

    // Derives a separate 16-byte session token for audio by XOR-ing the last byte of the main token.
    private static byte[] DeriveAudioSessionToken(byte[] sessionToken16)
    {
        // Works on a clone so the caller's token is not changed. A token shorter than 16 bytes
        // comes back as an unchanged copy.
        var tok = (byte[])sessionToken16.Clone();
        if (tok.Length >= 16)
            tok[15] ^= 0xA5;
        return tok;
    }

    // Derives a separate 32-byte AES key for audio using HMAC-SHA256(sessionAesKey, "OSM2-AUDIO-KEY").
    private static byte[] DeriveAudioAesKey(byte[] sessionAesKey32)
    {
        // HMAC-SHA256 always yields 32 bytes, and because the label differs from the chat label,
        // the audio and chat keys never share a value.
        using var hmac = new HMACSHA256(sessionAesKey32);
        return hmac.ComputeHash(Encoding.ASCII.GetBytes("OSM2-AUDIO-KEY"));
    }

    // Derives a separate 16-byte session token for chat (independent of video/audio tokens).
    private static byte[] DeriveChatSessionToken(byte[] sessionToken16)
    {
        var tok = (byte[])sessionToken16.Clone();
        // The chat token differs from the main token at bytes 14 and 15, and from the audio token
        // at both too: byte 15 because 0x5C differs from 0xA5, and byte 14 because the audio token
        // leaves it as is.
        if (tok.Length >= 16)
        {
            tok[15] ^= 0x5C;
            tok[14] ^= 0x3A;
        }
        return tok;
    }

    // Derives a separate 32-byte AES key for chat using HMAC-SHA256(sessionAesKey, "OSM2-CHAT-KEY").
    private static byte[] DeriveChatAesKey(byte[] sessionAesKey32)
    {
        using var hmac = new HMACSHA256(sessionAesKey32);
        return hmac.ComputeHash(Encoding.ASCII.GetBytes("OSM2-CHAT-KEY"));
    }

    /// <summary>
    /// The code is trimmed and upper-cased, so " abc1 " and "ABC1" give the same tag. SHA-256 of
    /// the code is the HMAC key, and the message is token, nonce, client key and host key
    /// concatenated in that order, which both peers must match. The code bytes and the derived key
    /// are zeroed afterwards.
    /// </summary>
    private static byte[] ComputeAccessAuthTag(
        string accessCode,
        byte[] sessionToken16,
        byte[] challengeNonce,
        byte[] clientPub,
        byte[] hostPub)
    {
        byte[] code = System.Text.Encoding.UTF8.GetBytes(accessCode.Trim().ToUpperInvariant());
        byte[] key = System.Security.Cryptography.SHA256.HashData(code);
        try
        {
            using var hmac = new HMACSHA256(key);
            using var ms = new MemoryStream();
            ms.Write(sessionToken16);
            ms.Write(challengeNonce);
            ms.Write(clientPub);
            ms.Write(hostPub);
            return hmac.ComputeHash(ms.ToArray());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(code);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Passes an empty access code with the same-account flag set, so this path never takes a code
    /// from the user.
    /// </summary>
    public Task<(bool Ok, string Text)> ConnectToSameAccountDeviceAsync(
        string targetDeviceId,
        bool viewOnly,
        CancellationToken ct = default)
        => ConnectToRemoteAsync(targetDeviceId, string.Empty, ct, sameAccountConnect: true, viewOnly: viewOnly);

    /// <summary>
    /// Succeeds only when logged in, the bound device id is not rejected, and the ltoken rotates.
    /// The rejection check runs again after rotation because the bound id is read anew after the
    /// await. The wait for account auth (up to 3 s) happens only while connected and not yet
    /// authenticated. Its outcome is not used, and the final result is recomputed from current
    /// state.
    /// </summary>
    private async Task<bool> RefreshSignalingAuthAsync(CancellationToken ct)
    {
        if (!_account.IsLoggedIn)
            return false;
        if (_signaling.IsDeviceIdRejectedForAuth(_account.BoundDeviceId))
        {
            _log.Warn($"Skipping connect auth refresh: account device ID {_account.BoundDeviceId} was rejected by signaling server");
            return false;
        }

        var rot = await _account.RotateLtokenAsync();
        if (!rot.Ok || !_account.HasLtoken)
            return false;
        if (_signaling.IsDeviceIdRejectedForAuth(_account.BoundDeviceId))
            return false;

        await _signaling.UpdateAuthTokenAsync(_account.CurrentLtoken);
        if (_signaling.State == SignalingConnectionState.Connected && !_signaling.IsAccountAuthenticated)
            await _signaling.WaitForAccountAuthAsync(TimeSpan.FromSeconds(3), ct);

        return _account.IsLoggedIn && _account.HasLtoken && !_signaling.IsDeviceIdRejectedForAuth(_account.BoundDeviceId);
    }

    /// <summary>
    /// Blank ids are ignored. Because TryRemove succeeds for only one caller, a runtime is cleaned
    /// up at most once even when two disconnects race.
    /// </summary>
    public void DisconnectExtendedDisplay(string sessionId, bool notifyPeer = true, string reason = "Host disconnected extended display")
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return;
        if (_extendedDisplays.TryRemove(sessionId, out var runtime))
            CleanupExtendedDisplayRuntime(runtime, notifyPeer, reason);
    }

    /// <summary>
    /// Returns a snapshot list ordered by start time, so later changes to the dictionary do not
    /// affect it.
    /// </summary>
    public IReadOnlyList<ExtendedDisplaySessionInfo> GetActiveExtendedDisplays()
        => _extendedDisplays.Values
            .Select(r => r.Info)
            .OrderBy(i => i.StartedAtUtc)
            .ToList();

    /// <summary>
    /// An id that normalizes to empty is never reported active. Matching against client device ids
    /// is case-insensitive.
    /// </summary>
    public bool IsDeviceExtendedDisplayActive(string deviceId)
    {
        var norm = Osmium.Core.Models.DeviceIdentity.NormalizeDeviceId(deviceId);
        return !string.IsNullOrEmpty(norm) && _extendedDisplays.Values.Any(r => string.Equals(r.Info.ClientDeviceId, norm, StringComparison.OrdinalIgnoreCase));
    }

    public ExtendedDisplaySessionInfo? FindExtendedDisplayByDevice(string deviceId)
    {
        var norm = Osmium.Core.Models.DeviceIdentity.NormalizeDeviceId(deviceId);
        return string.IsNullOrEmpty(norm) ? null : _extendedDisplays.Values.FirstOrDefault(r => string.Equals(r.Info.ClientDeviceId, norm, StringComparison.OrdinalIgnoreCase))?.Info;
    }

    /// <summary>
    /// The native status call returns nonzero on success. The installed flag and active count are
    /// then reported even when the driver is offline, and the method's result is the online flag
    /// alone. An exception or a failed call reports not ready, with installed false and a count of
    /// 0.
    /// </summary>
    public bool IsVirtualDisplayDriverReady(out bool installed, out int activeCount)
    {
        installed = false;
        activeCount = 0;
        try
        {
            if (NativeMethods.Osmium_GetVirtualDisplayDriverStatus(out var instFlag, out var onlineFlag, out var cnt) != 0)
            {
                installed = instFlag != 0;
                activeCount = cnt;
                return onlineFlag != 0;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// The first check avoids the gate when the driver is already up. The second check inside the
    /// gate stops callers that queued behind an install from installing again. The blocking native
    /// install runs on the thread pool.
    /// </summary>
    public async Task<bool> EnsureVirtualDisplayDriverInstalledAsync()
    {
        if (IsVirtualDisplayDriverReady(out _, out _))
            return true;

        await _vddInstallGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsVirtualDisplayDriverReady(out _, out _))
                return true;

            return await Task.Run(() => NativeMethods.Osmium_InstallVirtualDisplayDriver() != 0).ConfigureAwait(false);
        }
        finally
        {
            _vddInstallGate.Release();
        }
    }

    // Invites a same-account device to act as a wireless extended display and waits for its reply.
    public async Task<(bool Ok, string Code, string Message)> InviteDeviceAsExtendedDisplayAsync(
        string targetDeviceId,
        CancellationToken ct = default)
    {
        // Checks run in a fixed order, and each failure returns its own code: invalid id, no
        // account auth, target offline, unsupported platform, already connected (reported as
        // success), cap reached, then driver unavailable.
        var normTarget = Osmium.Core.Models.DeviceIdentity.NormalizeDeviceId(targetDeviceId);
        if (string.IsNullOrEmpty(normTarget))
            return (false, "INVALID_DEVICE_ID", "Invalid target device ID");

        if (!_account.IsLoggedIn || !_signaling.IsAccountAuthenticated)
            return (false, "ACCOUNT_AUTH_REQUIRED", "Same-account login is required");

        var target = _account.FindPeerDevice(normTarget);
        if (target is null || !target.IsOnline)
            return (false, "DEVICE_OFFLINE", "Target device is offline");

        // macOS reports OsVersion like "macOS 14.x ..."; allow same-account Mac as the
        // wireless display secondary when the account says it runs macOS.
        bool targetIsMac = !string.IsNullOrWhiteSpace(target.OsVersion)
            && target.OsVersion.Contains("mac", StringComparison.OrdinalIgnoreCase);
        // Phones and tablets pass this check. A computer passes only when its OS string contains
        // "mac" in any letter case.
        if (target.IsComputerDevice && !targetIsMac)
            return (false, "UNSUPPORTED_TARGET_PLATFORM", "Only same-account mobile, tablet, or macOS devices can act as wireless extended displays");

        if (IsDeviceExtendedDisplayActive(normTarget))
            return (true, "ALREADY_CONNECTED", "Device is already connected as an extended display");

        if (_extendedDisplays.Count >= MaxConcurrentExtendedDisplays)
            return (false, "LIMIT_REACHED", "Maximum number of concurrent wireless extended displays reached");

        if (!await EnsureVirtualDisplayDriverInstalledAsync().ConfigureAwait(false))
            return (false, "DRIVER_UNAVAILABLE", "Virtual display driver is not installed or failed to start");

        // The random invite id lets OnReply ignore replies to other invites. The handler is
        // attached before the invite is sent so a fast reply is not lost.
        var inviteId = Guid.NewGuid().ToString("N");
        var replyTcs = new TaskCompletionSource<ExtendedDisplayInviteReplyEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnReply(ExtendedDisplayInviteReplyEventArgs e) { if (e.InviteId == inviteId) _ = replyTcs.TrySetResult(e); }
        _signaling.ExtendedDisplayInviteReplyReceived += OnReply;

        try
        {
            var hostName = _account.ResolveAccountDeviceName(_settings.Identity.DeviceId, _settings.Identity.DeviceName);
            if (!await _signaling.SendExtendedDisplayInviteAsync(inviteId, normTarget, hostName, ct).ConfigureAwait(false))
                return (false, "SIGNALING_OFFLINE", "Failed to send extended display invite");

            // The linked source fires either on caller cancellation or after 45 s. The catch then
            // checks ct to tell a cancel apart from a timeout.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(45));

            using var reg = timeoutCts.Token.Register(() => replyTcs.TrySetCanceled());
            ExtendedDisplayInviteReplyEventArgs? res;
            try { res = await replyTcs.Task.ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                return ct.IsCancellationRequested ? (false, "CANCELLED", "Invite cancelled") : (false, "TIMEOUT", "Timed out waiting for confirmation on target device");
            }

            if (!res.Accepted)
            {
                // Uses the reason text if present, then the code, then "DECLINED", and returns
                // that one string as both Code and Message.
                var reason = !string.IsNullOrWhiteSpace(res.Reason) ? res.Reason : !string.IsNullOrWhiteSpace(res.Code) ? res.Code : "DECLINED";
                return (false, reason, reason);
            }

            return (true, "ACCEPTED", string.Empty);
        }
        finally
        {
            // Detaching in finally keeps a late reply from reaching a completed invite, whichever
            // path returned.
            _signaling.ExtendedDisplayInviteReplyReceived -= OnReply;
        }
    }
}
