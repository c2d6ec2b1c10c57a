/*
 * Keeps one WebSocket link to a signaling server alive, registers the device on it and exchanges
 * typed JSON messages for connect handshakes, relay allocation, account state, power and
 * quick-launch requests. Start runs RunLoopAsync in the background. Each pass dials through
 * ConnectServerStreamAsync, sends a register message, then runs ReceiveLoopAsync beside
 * RunHeartbeatLoopAsync until the socket ends, and backs off before redialing. Each incoming text
 * message goes through ProcessMessage, which updates the shared registration, auth and relay state
 * and raises events. Each outgoing message goes through SendJsonAsync, one send at a time, and OS
 * network-change events cut pending waits short.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.Core.Network;

/// <summary>
/// Holds senders for both sides of a connect handshake: connect_request and connect_auth for the
/// controlling side, and connect_challenge, connect_accept and connect_auth_verified for the host
/// side. The same instance therefore serves whichever role the device plays. Most public senders
/// return early or report false while the transport is not registered, and none of them queues a
/// message for a later socket.
/// </summary>
public sealed class SignalingClient : IDisposable
{
    /// <summary>
    /// Number of consecutive failures (registration timeouts, missed heartbeats, closed sockets,
    /// connect errors) at which RecordFailure publishes an offline state. Below it the visible
    /// state is left alone, so one or two hiccups never flip the UI to offline. The heartbeat loop
    /// aborts the socket one step earlier, at 2 misses.
    /// </summary>
    private const int OfflineFailureThreshold = 3;
    /// <summary>
    /// A network wake only cancels a connect attempt that has already run this long. Example: a
    /// connect started at tick 10_000 survives a wake at 10_500 (500 ms old), but a wake at 10_900
    /// (900 ms old) aborts it and the loop redials at once.
    /// </summary>
    private const long StaleConnectAbortMinAgeMs = 800;

    private readonly LoggingService _log;
    /// <summary>
    /// The live socket, or null between connections. StopInternal takes it with
    /// Interlocked.Exchange. RunLoopAsync clears it with CompareExchange only while it still points
    /// at that pass's socket, so an older pass never clears a newer socket.
    /// </summary>
    private ClientWebSocket? _ws;
    /// <summary>
    /// Cancellation for the running loop. RunLoopAsync owns and disposes the source through its
    /// using block; this field only lets StopInternal find and cancel it, and StopInternal nulls it
    /// atomically so a second stop finds nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    /// <summary>
    /// Linked source of the current reconnect backoff wait, published under _wakeLock by
    /// DelayWithWakeAsync. Cancelling it ends the backoff early without touching the loop itself.
    /// </summary>
    private CancellationTokenSource? _reconnectDelayWakeCts;
    // The CONNECTING leg gets its own wake CTS so a network flip cancels it
    // mid-flight instead of waiting out the ConnectTimeout against a half-dead route.
    private CancellationTokenSource? _activeConnectWakeCts;
    /// <summary>
    /// Tick at which the connect attempt in flight started, or 0 when none runs;
    /// NotifyNetworkRecovered compares it with StaleConnectAbortMinAgeMs to judge the attempt's
    /// age.
    /// </summary>
    private long _activeConnectStartedTickMs;
    /// <summary>
    /// ClientWebSocket permits only one send at a time, so every send, including pings and register
    /// messages, takes this semaphore first.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Makes the compare-and-set of State in SetState atomic, so two threads setting the same state
    /// do not both raise StateChanged.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Despite its name, this lock guards both completion slots, _pendingRegister and _pendingPong,
    /// so swapping a slot and failing its old value happen together.
    /// </summary>
    private readonly object _heartbeatLock = new();
    /// <summary>
    /// Linked source of the current heartbeat delay; cancelling it makes the next ping go out
    /// immediately.
    /// </summary>
    private CancellationTokenSource? _heartbeatWakeCts;
    /// <summary>
    /// Guards the three wake sources and the connect start tick, so NotifyNetworkRecovered sees a
    /// matching source and start time.
    /// </summary>
    private readonly object _wakeLock = new();
    /// <summary>
    /// Heartbeat timing: a ping every 15 s while healthy, 5 s to wait for its pong, and a 1.5 s
    /// retry delay once a ping has failed.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan HeartbeatRetryDelay = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Bounds both the WebSocket dial and, separately, the wait for the registered ack that follows
    /// it.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Covers the wait for _sendLock plus the send itself; when it expires SendJsonAsync aborts the
    /// socket.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The backoff used once failures reach the threshold. With both values at 1500 ms, the backoff
    /// choice in RunLoopAsync yields the same wait either way.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// 0 while alive and 1 after Dispose, set with Interlocked.Exchange; the network callbacks read
    /// it so they do nothing after disposal.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Replaced in Start by the output of NormalizeServerUrl; VerifyRelayProofAsync parses it to
    /// require the wss scheme.
    /// </summary>
    private string _serverUrl = "wss://api.signaling.example";
    private string _deviceId = string.Empty;
    /// <summary>
    /// Sent in every register message. It changes when UpdateDeviceIdentity or Start passes a new
    /// secret, or when a reassigning ack asks for the fallback secret.
    /// </summary>
    private string _deviceSecret = string.Empty;
    /// <summary>
    /// A fresh secret is generated before each register send and offered as fallbackDeviceSecret.
    /// It becomes _deviceSecret only if the ack that reassigns the device ID sets
    /// useFallbackSecret.
    /// </summary>
    private string _pendingFallbackDeviceSecret = string.Empty;
    // Fresh on every process start; lets the server tell a reconnect apart
    // from a second live installation running on the same device secret.
    private readonly string _instanceId = Guid.NewGuid().ToString("N");
    private string _deviceName = Environment.MachineName;
    private bool _allowRemote = true;
    /// <summary>
    /// The account token the app currently wants bound. It can run ahead of _registeredLtoken while
    /// a register is in flight; the registered handler then pushes the newer value.
    /// </summary>
    private string _ltoken = string.Empty;
    // token this connection last sent to the server.
    private string _registeredLtoken = string.Empty;
    /// <summary>
    /// Device ID sent in the most recent register on this client. ProcessMessage compares an ack's
    /// deviceId with it to tell a reassignment from a normal ack.
    /// </summary>
    private string _lastRegisterDeviceId = string.Empty;
    // The identity this socket used for its PREVIOUS registration — stale
    // acks echo that instead of the device we just moved on to.
    private string _previousRegisterDeviceId = string.Empty;
    /// <summary>
    /// Token sent with the most recent register. A reassignment that arrives while this was
    /// non-empty and the server did not authenticate marks the old ID as rejected for auth.
    /// </summary>
    private string _lastRegisterLtoken = string.Empty;
    /// <summary>
    /// Set to the device ID the server moved away from despite an account token;
    /// IsDeviceIdRejectedForAuth and WaitForAccountAuthAsync read it. Cleared by a successful auth,
    /// by ClearRejectedAuthDeviceId, or when the token is cleared.
    /// </summary>
    private string _rejectedAuthDeviceId = string.Empty;
    /// <summary>
    /// True from an accepted registered ack until the socket is torn down or the client stops. The
    /// senders read it from other threads while the receive loop writes it, hence volatile.
    /// </summary>
    private volatile bool _isTransportRegistered;
    /// <summary>
    /// Server-reported account binding for the current registration; meaningful only together with
    /// _isTransportRegistered, as IsAccountAuthenticated shows.
    /// </summary>
    private volatile bool _accountAuthenticated;
    /// <summary>
    /// True between sending a register and receiving its ack. While it is set, UpdateAuthTokenAsync
    /// stores a new token without sending it, and the ack handler pushes it afterwards.
    /// </summary>
    private volatile bool _registerInFlight;
    /// <summary>
    /// Case-insensitive matching lets camelCase server fields bind to the PascalCase properties of
    /// the deserialized DTOs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Capability strings sent as cap with connect_auth and connect_auth_verified messages that
    /// carry candidates, and with every bridge_candidates message.
    /// </summary>
    private static readonly string[] LocalTransportCaps = new[]
    {
        "kcp-v1",
        "audio-sep-v2",
        "community-relay-v2",
        "community-relay-queue",
        "community-relay-recovery",
        "chat-v1",
    };

    /// <summary>
    /// Shared by connect, register, heartbeat and close failures. It is updated with Interlocked
    /// and reset to 0 by a registered ack, by any pong and by Stop, and it drives the visible
    /// state, the heartbeat retry cadence and the reconnect backoff.
    /// </summary>
    private int _consecutiveFailures;
    /// <summary>
    /// Last round trip measured from a pong, 0 until a valid one arrives; the next ping reports it
    /// back as rttMs.
    /// </summary>
    private int _lastSignalingRttMs;
    /// <summary>
    /// Completion for the register in flight, created by BeginPendingRegister and completed true by
    /// the registered ack or false on teardown; RunHeartbeatLoopAsync waits on it.
    /// </summary>
    private TaskCompletionSource<bool>? _pendingRegister;
    /// <summary>
    /// Completion for the one outstanding ping; a pong message completes it with true, and teardown
    /// completes it with false.
    /// </summary>
    private TaskCompletionSource<bool>? _pendingPong;
    private bool _allowQuickLaunch;
    private LocalPowerProfile? _powerProfile;
    /// <summary>
    /// Latest guest controller switch from the server; GuestControllerEnabled hides it unless the
    /// transport is registered.
    /// </summary>
    private bool _guestControllerPolicy;

    /// <summary>
    /// Replaces the reason passed to SessionEnded whenever a session_end carries peerOffline =
    /// true, so listeners can match one fixed string.
    /// </summary>
    public const string PeerOfflineReason = "PEER_SIGNALING_OFFLINE";

    /// <summary>
    /// Requires the transport flag too, so a true auth flag left from a dead socket does not count.
    /// </summary>
    public bool IsAccountAuthenticated => _isTransportRegistered && _accountAuthenticated;

    public bool IsDeviceIdRejectedForAuth(string? deviceId)
    {
        // Comparison uses the normalized form; an input that normalizes to empty never matches,
        // even while no ID is recorded as rejected.
        string normalized = DeviceIdentity.NormalizeDeviceId(deviceId);
        return !string.IsNullOrEmpty(normalized)
            && string.Equals(normalized, _rejectedAuthDeviceId, StringComparison.Ordinal);
    }

    public void ClearRejectedAuthDeviceId()
    {
        _rejectedAuthDeviceId = string.Empty;
    }

    /// <summary>
    /// Written only through SetState, which raises StateChanged on actual changes.
    /// </summary>
    public SignalingConnectionState State { get; private set; }
    public string AdvertisedStunHost { get; private set; } = string.Empty;
    /// <summary>
    /// Default used until a registered ack carries stunPort; the per-message STUN fields of connect
    /// messages fall back to these advertised values.
    /// </summary>
    public ushort AdvertisedStunPort { get; private set; } = 3478;
    /// <summary>
    /// Public address the server saw for this client, taken from the registered ack and shown in
    /// the Connected state detail.
    /// </summary>
    public string ObservedPublicIp { get; private set; } = string.Empty;
    /// <summary>
    /// Address the TCP connection actually reached, recorded by ConnectServerStreamAsync after the
    /// staggered connect picks one.
    /// </summary>
    public string ResolvedServerIp { get; private set; } = string.Empty;
    public string LastError { get; private set; } = string.Empty;
    /// <summary>
    /// From the latest registered ack; false when the field is missing or anything but JSON true.
    /// </summary>
    public bool EncryptionRequired { get; private set; }

    public event Action<SignalingConnectionState, string>? StateChanged;
    public event Action? Registered;

    /// <summary>
    /// Server-side guest input switch for the current host registration.
    /// Only Enabled=true turns owner guest controllers back on; null or false
    /// remains OFF.
    /// </summary>
    public bool GuestControllerEnabled => _isTransportRegistered && _guestControllerPolicy;

    /// <summary>Fires when the guest controller policy changes.</summary>
    public event Action? ServicePolicyChanged;

    /// <summary>
    /// Raises ServicePolicyChanged only on a real change, synchronously on the caller's thread,
    /// which for server messages is the receive loop.
    /// </summary>
    private void SetGuestControllerPolicy(bool enabled)
    {
        if (_guestControllerPolicy == enabled) return;
        _guestControllerPolicy = enabled;
        ServicePolicyChanged?.Invoke();
    }

    /// <summary>Invoked when the server bound our registration to a user token.</summary>
    public event Action<bool>? AccountAuthStatusChanged;

    /// <summary>Invoked when the server assigned a different device ID than the client requested.</summary>
    public event Action<string, string?>? DeviceIdReassigned;
    public event Action<IncomingConnectEventArgs>? IncomingConnect;
    public event Action<ConnectChallengeEventArgs>? ConnectChallengeReceived;
    public event Action<ConnectAuthEventArgs>? ConnectAuthReceived;
    public event Action<ConnectAuthVerifiedEventArgs>? ConnectAuthVerified;
    public event Action<BridgeReadyEventArgs>? BridgeReady;
    public event Action<ChatSignalEventArgs>? ChatSignalReceived;
    public event Action<ExtendedDisplayInviteReplyEventArgs>? ExtendedDisplayInviteReplyReceived;
    public event Action<IReadOnlyList<ServerAnnouncement>>? AnnouncementsPushed;
    public event Action<RelayFallbackEventArgs>? RelayFallbackReceived;
    public event Action<string>? RelayBitrateChanged;
    /// <summary>
    /// Guards _relaySessions so the count check and the bit update in HoldRelayChannel happen
    /// together.
    /// </summary>
    private readonly object _relaySessionLock = new();
    /// <summary>
    /// Session ID to a bitmask of relay channels this client holds: 1 for video, 2 for audio. The
    /// key comparison ignores case, and HoldRelayChannel admits at most 10 sessions.
    /// </summary>
    private readonly Dictionary<string, int> _relaySessions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Session id to peer device id, for each session whose bridge_ready has arrived.</summary>
    private readonly ConcurrentDictionary<string, string> _bridgeReadySessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Per session, the route ID and kbps limit accepted by SetRelayBitrate; removed whenever a
    /// release covers the video channel.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string RouteId, int Kbps)> _relayBitrates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest queue position per uppercase session ID and channel, with the tick it arrived.
    /// Entries are pruned after 135 s on the next relay_queue message, and at most 512 are stored.
    /// </summary>
    private readonly ConcurrentDictionary<(string Sid, string Channel), (RelayQueueStatus Status, long Tick)> _relayQueues =
        new();
    /// <summary>
    /// Latest relay_fallback per uppercase session ID and channel, kept for 60 s with at most 512
    /// entries, so LatestRelayRoute can hand out a newer route than the caller holds.
    /// </summary>
    private readonly ConcurrentDictionary<(string Sid, string Channel), (RelayFallbackEventArgs Args, long Tick)> _recentRelayRoutes =
        new();
    /// <summary>
    /// Pending relay_auth_verify requests, keyed like relay_auth_result keys them (uppercase
    /// session, exact channel and route), each completed with the server's ok flag.
    /// </summary>
    private readonly ConcurrentDictionary<(string Sid, string Channel, string RouteId), TaskCompletionSource<bool>> _relayProofChecks =
        new();
    /// <summary>
    /// Private, so only the waits in WaitForRelayAllocationAsync subscribe; raised from the
    /// relay_queue handler.
    /// </summary>
    private event Action<RelayQueueStatus>? RelayQueueUpdated;
    /// <summary>
    /// Uses the stored route for the same session and channel if it arrived less than 60 s ago,
    /// otherwise the argument. Example: a route stored at tick 100_000 is returned at 159_999 but
    /// not at 160_000. The session ID is uppercased to match how relay_fallback stores keys.
    /// </summary>
    internal RelayFallbackEventArgs LatestRelayRoute(RelayFallbackEventArgs route) =>
        _recentRelayRoutes.TryGetValue((route.SessionId.ToUpperInvariant(), route.Channel), out var latest)
            && Environment.TickCount64 - latest.Tick < 60_000
            ? latest.Args
            : route;
    public event Action<SessionEstablishedEventArgs>? SessionEstablishedReceived;
    public event Action<ConnectRejectEventArgs>? ConnectRejected;
    public event Action<int, string>? ConnectCooldownUpdated;
    public event Action<string, string, string>? SessionEnded;
    public event Action<string, string>? SignalingErrorReceived;
    public event Action<IReadOnlyList<AccountDeviceDto>>? AccountDevicesSyncReceived;
    public event Action<string>? AccountRevokedReceived;

    public event Action<PowerCommandEventArgs>? PowerCommandReceived;

    public event Action<PowerWolRelayEventArgs>? PowerWolRelayReceived;

    public event Action? QuickLaunchAppsSyncReceived;

    public event Action<QuickLaunchBrowseRequestEventArgs>? QuickLaunchBrowseRequestReceived;

    public event Action<QuickLaunchValidateRequestEventArgs>? QuickLaunchValidateRequestReceived;

    public event Action<QuickLaunchStartRequestEventArgs>? QuickLaunchStartRequestReceived;

    public event Action<string, string>? QuickLaunchCancelReceived;

    /// <summary>Host returns the requested listing to the relayed requester.</summary>
    public event Action<QuickLaunchBrowseResult>? QuickLaunchBrowseResponseReceived;

    public event Action<QuickLaunchValidateResult>? QuickLaunchValidateResponseReceived;

    public event Action<QuickLaunchStartResponse>? QuickLaunchStartResponseReceived;

    public event Action<WebRtcSdpEventArgs>? WebRtcOfferReceived;
    public event Action<WebRtcSdpEventArgs>? WebRtcAnswerReceived;
    public event Action<WebRtcIceEventArgs>? WebRtcIceReceived;
    public event Action? NetworkAddressUpdated;

    /// <summary>
    /// These handlers are removed only in Dispose, so an undisposed instance keeps receiving OS
    /// network events.
    /// </summary>
    public SignalingClient(LoggingService log)
    {
        // Logging service used for the connection, heartbeat and registration warnings and info
        // lines below.
        _log = log;
        // The OS fires these on adapter and route changes (e.g. ethernet↔Wi-Fi);
        // they wake pending reconnect and heartbeat waits so a dead route is
        // noticed quickly.
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    public static string NormalizeServerUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "wss://api.signaling.example";

        var normalized = raw.Trim();
        if (normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            normalized = "wss://" + normalized["https://".Length..];
        else if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            normalized = "ws://" + normalized["http://".Length..];
        else if (!normalized.StartsWith("wss://", StringComparison.OrdinalIgnoreCase) &&
                 !normalized.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
            normalized = "wss://" + normalized;

        return normalized.TrimEnd('/');
    }

    /// <summary>
    /// Tears down any running loop, stores the new settings and starts a fresh loop. Null secret,
    /// token or power profile keeps the earlier value, but allowQuickLaunch defaults to false and
    /// therefore resets when omitted.
    /// </summary>
    public void Start(
        string serverUrl,
        string deviceId,
        string deviceName,
        bool allowRemote,
        string? ltoken = null,
        LocalPowerProfile? powerProfile = null,
        bool allowQuickLaunch = false,
        string? deviceSecret = null)
    {
        // resetState false keeps _consecutiveFailures and State, so a restart neither publishes
        // Disconnected nor forgets how many failures have occurred.
        StopInternal(resetState: false);

        _serverUrl = NormalizeServerUrl(serverUrl);
        _deviceId = deviceId;
        if (deviceSecret is not null)
            _deviceSecret = deviceSecret;
        _deviceName = deviceName;
        _allowRemote = allowRemote;
        _allowQuickLaunch = allowQuickLaunch;
        if (ltoken is not null)
            _ltoken = ltoken;
        if (powerProfile is not null)
            _powerProfile = powerProfile;
        // Registration bookkeeping is cleared so the first ack after this start is judged only
        // against the register this loop sends.
        _accountAuthenticated = false;
        _registerInFlight = false;
        _registeredLtoken = string.Empty;
        _lastRegisterDeviceId = string.Empty;
        _previousRegisterDeviceId = string.Empty;
        _lastRegisterLtoken = string.Empty;

        // The loop receives its own source and disposes it on exit; _loopCts only exists so
        // StopInternal can cancel this particular loop.
        var cts = new CancellationTokenSource();
        _loopCts = cts;
        _loopTask = Task.Run(() => RunLoopAsync(cts));
    }

    /// <summary>
    /// Points the live signaling client at a newly logged-in account device ID.
    /// Re-registers only if the ID changed. May be called before the socket is registered (login
    /// race) — RunLoopAsync reads _deviceId at register time.
    /// </summary>
    public void UpdateDeviceIdentity(string deviceId, string? deviceSecret = null, string? ltoken = null)
    {
        // An ID whose normalized length falls outside 6 to 12 is ignored entirely, including the
        // secret and token passed with it; for example a 5-character ID returns with nothing
        // changed.
        string normalized = DeviceIdentity.NormalizeDeviceId(deviceId);
        if (normalized.Length < 6 || normalized.Length > 12)
            return;

        bool changed = !string.Equals(_deviceId, normalized, StringComparison.Ordinal);
        _deviceId = normalized;
        // A non-blank secret is stored even when the ID stays the same, whereas the token is taken
        // only together with an ID change.
        if (!string.IsNullOrWhiteSpace(deviceSecret))
            _deviceSecret = deviceSecret.Trim();
        if (changed && ltoken is not null)
            _ltoken = ltoken;

        // If a register is already acknowledged, a new one goes out on the open socket. Otherwise
        // the loop's next register reads the new _deviceId.
        if (changed)
        {
            _accountAuthenticated = false;
            if (_isTransportRegistered)
                _ = ReRegisterActiveSocketAsync();
        }
    }

    /// <summary>
    /// Re-registers on the current socket without redialing. It shifts the identity bookkeeping
    /// (previous takes last, last takes the new ID) so a late ack for the old ID can be recognized
    /// as stale. It also generates a new fallback secret for this request. On a failed send only
    /// the in-flight flag is cleared; SendJsonAsync has already aborted the socket unless it was
    /// simply not open.
    /// </summary>
    private async Task ReRegisterActiveSocketAsync()
    {
        ClientWebSocket? ws = _ws;
        // Returns without changing any state when no open socket exists; the loop's next register
        // then carries the current identity.
        if (ws is null || ws.State != WebSocketState.Open)
            return;

        // Snapshots are taken once, so the bookkeeping fields and the payload name the same ID and
        // token even if they change during the send.
        LocalPowerProfile? powerProfile = _powerProfile;
        string deviceId = _deviceId;
        string ltoken = _ltoken;
        // Must be set before the send: the ack can race back before the await returns.
        _registerInFlight = true;
        _accountAuthenticated = false;
        _previousRegisterDeviceId = _lastRegisterDeviceId;
        _lastRegisterDeviceId = deviceId;
        _lastRegisterLtoken = ltoken;
        _registeredLtoken = ltoken;
        // A secret per request ties the secret adopted on useFallbackSecret to the register that
        // produced the ack.
        _pendingFallbackDeviceSecret = DeviceIdentity.GenerateDeviceSecret();
        if (!await SendJsonAsync(ws, new
            {
                type = "register",
                deviceId,
                deviceSecret = _deviceSecret,
                fallbackDeviceSecret = _pendingFallbackDeviceSecret,
                instanceId = _instanceId,
                supportsDeviceIdReassign = true,
                deviceName = _deviceName,
                allowRemote = _allowRemote,
                allowQuickLaunch = _allowQuickLaunch,
                clientVersion = AppVersionInfo.Current,
                os = Environment.OSVersion.VersionString,
                ltoken,
                power = powerProfile is null
                    ? null
                    : new
                    {
                        allowRemotePower = powerProfile.AllowRemotePower,
                        macs = powerProfile.AllowRemotePower ? powerProfile.MacAddresses : new List<string>(),
                        broadcasts = powerProfile.AllowRemotePower ? powerProfile.BroadcastAddresses : new List<string>(),
                        wolReady = powerProfile.AllowRemotePower && powerProfile.WolReady,
                    },
            }))
        {
            _registerInFlight = false;
        }
    }

    /// <summary>
    /// A full stop also resets the failure count and publishes Disconnected with the detail
    /// "Stopped".
    /// </summary>
    public void Stop()
    {
        StopInternal(resetState: true);
    }

    /// <summary>
    /// Clears the registration flags and fails both pending waits first, so a heartbeat loop
    /// blocked on them wakes. It then takes the loop source and the socket atomically, cancels the
    /// loop and aborts the socket, which makes the pending receive fail so RunLoopAsync exits.
    /// </summary>
    private void StopInternal(bool resetState)
    {
        _isTransportRegistered = false;
        _accountAuthenticated = false;
        _registerInFlight = false;
        CompletePendingRegister(false);
        CompletePendingPong(false);
        var cts = Interlocked.Exchange(ref _loopCts, null);
        var ws = Interlocked.Exchange(ref _ws, null);
        // Cancel can throw if the loop has already disposed its source on exit; the teardown
        // continues regardless.
        try
        {
            cts?.Cancel();
            ws?.Abort();
        }
        catch
        {
            // best-effort
        }

        // Only a full stop touches the failure count and the visible state; a restart from Start
        // keeps both.
        if (resetState)
        {
            Interlocked.Exchange(ref _consecutiveFailures, 0);
            SetState(SignalingConnectionState.Disconnected, "Stopped");
        }
    }

    /// <summary>
    /// Skips only when the server's answer for this token is already known. That holds for a
    /// non-empty token matching the one last registered while it is authenticated or its register
    /// is pending, and for an empty token while not authenticated. Otherwise the token is stored.
    /// If no register is acknowledged yet, or one is in flight, nothing is sent, because the
    /// registered handler pushes it. Otherwise an auth_update goes out, and the reply arrives as
    /// auth_updated.
    /// </summary>
    public async Task UpdateAuthTokenAsync(string? ltoken)
    {
        string next = ltoken ?? string.Empty;
        // Only skip when the server's account binding for this token is already known.
        if (string.Equals(next, _ltoken, StringComparison.Ordinal) &&
            _isTransportRegistered &&
            (string.IsNullOrEmpty(next)
                ? !_accountAuthenticated
                : (string.Equals(next, _registeredLtoken, StringComparison.Ordinal) &&
                   (_accountAuthenticated || _registerInFlight))))
        {
            return;
        }

        _ltoken = next;
        // Clearing the token drops auth and the rejected-ID record locally at once, before the
        // server confirms.
        if (string.IsNullOrEmpty(next))
        {
            _accountAuthenticated = false;
            _rejectedAuthDeviceId = string.Empty;
        }
        if (!_isTransportRegistered || _registerInFlight)
            return;

        // Recorded before the send so a later registered ack or skip check compares against what
        // was actually pushed.
        _registeredLtoken = next;
        await SendJsonAsync(new { type = "auth_update", ltoken = next });
    }

    /// <summary>
    /// Resolves true at once when authenticated and false at once when not connected; otherwise it
    /// waits for a definitive answer, the timeout or the caller's token. Timeout and cancellation
    /// resolve false rather than throwing.
    /// </summary>
    public async Task<bool> WaitForAccountAuthAsync(
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        if (IsAccountAuthenticated)
            return true;
        if (State != SignalingConnectionState.Connected)
            return false;

        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A false event on its own does not end the wait; only true, or false together with a
        // recorded rejected ID, is final.
        void Handler(bool authed)
        {
            // Rejected-id snapshot counts as the final auth answer while the
            // transport is still up — the ack raced ahead of this subscriber.
            if (authed || !string.IsNullOrEmpty(_rejectedAuthDeviceId))
                tcs.TrySetResult(authed);
        }

        AccountAuthStatusChanged += Handler;
        try
        {
            // Rechecked after subscribing to close the gap in which the answer could arrive
            // between the first check and the subscription.
            if (IsAccountAuthenticated)
                return true;
            if (!string.IsNullOrEmpty(_rejectedAuthDeviceId))
                return false;

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            // Both the timeout and the caller's token resolve the task with false through this one
            // registration.
            using var reg = timeoutCts.Token.Register(() => tcs.TrySetResult(false));
            return await tcs.Task;
        }
        finally
        {
            // Unsubscribes on every exit path, including the early returns inside the try.
            AccountAuthStatusChanged -= Handler;
        }
    }

    /// <summary>
    /// Always stores the values so the next register carries them, but sends update_status only
    /// while registered. A null power profile keeps the earlier one, which is still included in the
    /// message.
    /// </summary>
    public async Task UpdateStatusAsync(
        bool allowRemote,
        string deviceName,
        LocalPowerProfile? powerProfile = null,
        bool? allowQuickLaunch = null)
    {
        _allowRemote = allowRemote;
        _deviceName = deviceName;
        if (powerProfile is not null)
            _powerProfile = powerProfile;
        if (allowQuickLaunch is not null)
            _allowQuickLaunch = allowQuickLaunch.Value;
        if (!_isTransportRegistered)
            return;
        var pp = _powerProfile;
        // The power block lists MAC and broadcast addresses only when remote power is allowed;
        // otherwise it sends empty lists and wolReady false.
        await SendJsonAsync(new
        {
            type = "update_status",
            allowRemote,
            allowQuickLaunch = _allowQuickLaunch,
            deviceName,
            power = pp is null
                ? null
                : new
                {
                    allowRemotePower = pp.AllowRemotePower,
                    macs = pp.AllowRemotePower ? pp.MacAddresses : new List<string>(),
                    broadcasts = pp.AllowRemotePower ? pp.BroadcastAddresses : new List<string>(),
                    wolReady = pp.AllowRemotePower && pp.WolReady,
                },
        });
    }

    /// <summary>
    /// Candidates are parsed so they are embedded as a raw JSON array rather than a string; blank
    /// input becomes []. Invalid JSON throws from Parse before anything is sent. A blank ltoken
    /// falls back to the stored token. The send result is discarded, so an unregistered or closed
    /// socket fails silently.
    /// </summary>
    public async Task SendConnectRequestAsync(
        string sessionId,
        string targetDeviceId,
        string clientPublicKeyBase64,
        string candidatesJson,
        bool enableEncryption = true,
        string? ltoken = null,
        bool sameAccountConnect = false,
        bool viewOnly = false,
        bool relayOnly = false)
    {
        // The JsonDocument must outlive serialization of candDoc.RootElement, which is why the
        // awaited send stays inside the using scope.
        using var candDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(candidatesJson) ? "[]" : candidatesJson);
        await SendJsonAsync(new
        {
            type = "connect_request",
            sessionId,
            targetDeviceId,
            clientName = _deviceName,
            clientPublicKey = clientPublicKeyBase64,
            enableEncryption,
            ltoken = string.IsNullOrWhiteSpace(ltoken) ? _ltoken : ltoken,
            sameAccountConnect,
            viewOnly,
            relayOnly,
            candidates = candDoc.RootElement,
        });
    }

    /// <summary>
    /// Host-side answer to an incoming connect, carrying the host key and challenge nonce for the
    /// client to prove against.
    /// </summary>
    public async Task SendConnectChallengeAsync(
        string sessionId,
        string targetClientDeviceId,
        string hostPublicKeyBase64,
        string hostChallengeNonceBase64,
        bool enableEncryption = true,
        bool webrtcSupported = true,
        bool relayOnly = false)
    {
        await SendJsonAsync(new
        {
            type = "connect_challenge",
            sessionId,
            targetClientDeviceId,
            hostPublicKey = hostPublicKeyBase64,
            hostChallengeNonce = hostChallengeNonceBase64,
            enableEncryption,
            webrtc = webrtcSupported,
            relayOnly,
        });
    }

    /// <summary>
    /// Sends the SDP answer for a session to the originating controller device.
    /// </summary>
    public async Task SendWebRtcAnswerAsync(string sessionId, string sdp)
    {
        // Skipped unless registered and both session ID and SDP are non-blank.
        if (!_isTransportRegistered || string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(sdp)) return;
        await SendJsonAsync(new
        {
            type = "webrtc_answer",
            sessionId,
            sdp,
        });
    }

    public async Task SendWebRtcIceAsync(string sessionId, string candidate, string sdpMid, int sdpMLineIndex)
    {
        // Skipped unless registered and both session ID and candidate are non-blank; sdpMid may be
        // null and is sent as given.
        if (!_isTransportRegistered || string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(candidate)) return;
        await SendJsonAsync(new
        {
            type = "webrtc_ice",
            sessionId,
            candidate,
            sdpMid,
            sdpMLineIndex,
        });
    }

    /// <summary>
    /// Client → server: sends the base64 auth tag for this session, optionally
    /// together with the client's candidate lists.
    /// </summary>
    public async Task<bool> SendConnectAuthAsync(
        string sessionId,
        string targetDeviceId,
        string authTagBase64,
        string? candidatesJson = null,
        string? audioCandidatesJson = null,
        CancellationToken ct = default)
    {
        // Two message shapes: any non-null candidatesJson, even an empty one that becomes [], adds
        // the candidate lists and the capability strings; null sends the bare auth tag. The
        // caller's cancellation propagates as an exception from SendJsonAsync.
        if (candidatesJson is not null)
        {
            using var candDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(candidatesJson) ? "[]" : candidatesJson);
            using var audioCandDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(audioCandidatesJson) ? "[]" : audioCandidatesJson);
            return await SendJsonAsync(new
            {
                type = "connect_auth",
                sessionId,
                targetDeviceId,
                authTag = authTagBase64,
                candidates = candDoc.RootElement,
                audioCandidates = audioCandDoc.RootElement,
                cap = LocalTransportCaps,
            }, ct);
        }

        // Bare form carrying only session, target and auth tag.
        return await SendJsonAsync(new
        {
            type = "connect_auth",
            sessionId,
            targetDeviceId,
            authTag = authTagBase64,
        }, ct);
    }

    /// <summary>
    /// Host → server: client proof accepted; optionally forwards the host's
    /// candidate lists and transport capabilities.
    /// </summary>
    public async Task<bool> SendConnectAuthVerifiedAsync(
        string sessionId,
        string targetClientDeviceId,
        string hostVersion,
        string? candidatesJson = null,
        string? audioCandidatesJson = null,
        CancellationToken ct = default)
    {
        // Same two shapes as SendConnectAuthAsync: a non-null candidatesJson adds both candidate
        // lists and the capabilities, and null sends only the verification.
        if (candidatesJson is not null)
        {
            using var candDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(candidatesJson) ? "[]" : candidatesJson);
            using var audioCandDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(audioCandidatesJson) ? "[]" : audioCandidatesJson);
            return await SendJsonAsync(new
            {
                type = "connect_auth_verified",
                sessionId,
                targetClientDeviceId,
                hostVersion,
                candidates = candDoc.RootElement,
                audioCandidates = audioCandDoc.RootElement,
                cap = LocalTransportCaps,
            }, ct);
        }

        // Bare form carrying only session, target client and host version.
        return await SendJsonAsync(new
        {
            type = "connect_auth_verified",
            sessionId,
            targetClientDeviceId,
            hostVersion,
        }, ct);
    }

    public async Task<bool> SendBridgeCandidatesAsync(
        string sessionId,
        string candidatesJson,
        string? audioCandidatesJson = null,
        CancellationToken ct = default)
    {
        // Unlike the auth messages, bridge_candidates always carries both lists, blank ones as [],
        // and the capability strings.
        using var candDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(candidatesJson) ? "[]" : candidatesJson);
        using var audioCandDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(audioCandidatesJson) ? "[]" : audioCandidatesJson);
        return await SendJsonAsync(new
        {
            type = "bridge_candidates",
            sessionId,
            candidates = candDoc.RootElement,
            audioCandidates = audioCandDoc.RootElement,
            cap = LocalTransportCaps,
        }, ct);
    }

    public async Task SendRelayFallbackAsync(
        string sessionId,
        string channel = "video",
        CancellationToken ct = default)
    {
        // Any channel other than "audio", including null, is treated as video.
        channel = channel == "audio" ? "audio" : "video";
        // A slot is reserved before asking the server. When HoldRelayChannel refuses (a session ID
        // not exactly 32 characters, or 10 other sessions already held), subscribers get a local
        // Unavailable notice and nothing is sent.
        if (!HoldRelayChannel(sessionId, channel))
        {
            RelayFallbackReceived?.Invoke(new RelayFallbackEventArgs
            {
                SessionId = sessionId,
                Channel = channel,
                Unavailable = true,
            });
            return;
        }
        // A failed send gives back only the channel just reserved, so another channel held for the
        // same session survives.
        if (!await SendJsonAsync(new
            {
                type = "relay_fallback",
                sessionId,
                channel,
            }, ct))
            ReleaseRelayChannel(sessionId, channel);
    }

    /// <summary>
    /// Falls back to 16000 kbps when no limit has been accepted for the session; the lookup ignores
    /// case.
    /// </summary>
    public int RelayBitrateLimitKbps(string sessionId)
        => _relayBitrates.TryGetValue(sessionId, out var limit) ? limit.Kbps : 16000;

    /// <summary>
    /// Accepts 1 to 100000 kbps with a non-empty route. initial (from relay_fallback) may create or
    /// replace any entry, while a non-initial call (relay_quota) may only adjust an existing entry
    /// for the same route. Example: with (R1, 8000) stored, a quota for R2 is ignored, R1 at 8000
    /// changes nothing, and R1 at 6000 is stored and raises RelayBitrateChanged.
    /// </summary>
    private void SetRelayBitrate(string sessionId, string routeId, int kbps, bool initial)
    {
        if (kbps is < 1 or > 100_000 || string.IsNullOrEmpty(routeId)) return;
        if (_relayBitrates.TryGetValue(sessionId, out var current))
        {
            if (!initial && current.RouteId != routeId)
                return;
            if (current == (routeId, kbps))
                return;
        }
        else if (!initial)
            return;
        _relayBitrates[sessionId] = (routeId, kbps);
        RelayBitrateChanged?.Invoke(sessionId);
    }

    /// <summary>
    /// Needs an ID of exactly 32 characters. A new session is admitted only while fewer than 10 are
    /// held, and an existing one always is. Bits are ORed, so holding video twice stays 1, and
    /// video then audio gives 3.
    /// </summary>
    private bool HoldRelayChannel(string? sid, string channel)
    {
        if (sid is not { Length: 32 }) return false;
        lock (_relaySessionLock)
        {
            if (!_relaySessions.TryGetValue(sid, out int channels) &&
                _relaySessions.Count >= 10)
                return false;
            _relaySessions[sid] = channels | (channel == "audio" ? 2 : 1);
            return true;
        }
    }

    /// <summary>
    /// Clears the named channel's bit, or every bit when the channel is null or unknown, and drops
    /// the session once no bit remains. Example: mask 3 released with "audio" leaves 1.
    /// </summary>
    private void ReleaseRelayChannel(string? sid, string? channel = null)
    {
        lock (_relaySessionLock)
        {
            if (!_relaySessions.TryGetValue(sid!, out int channels)) return;
            int next = channel switch
            {
                "audio" => channels & ~2,
                "video" => channels & ~1,
                _ => 0,
            };
            if (next == 0) _relaySessions.Remove(sid!);
            else _relaySessions[sid!] = next;
        }
        // The bitrate limit belongs to video, so it is dropped for any release except an
        // audio-only one.
        if (channel != "audio") _relayBitrates.TryRemove(sid!, out _);
    }

    /// <summary>
    /// Waits for the relay offer; once the server reports a queue position for
    /// this session and channel the wait is extended. Queue status only updates
    /// the caller's UI and never completes the underlying relay offer.
    /// </summary>
    internal async Task<T> WaitForRelayAllocationAsync<T>(
        Task<T> offer,
        string sessionId,
        string channel,
        CancellationToken ct,
        Action<RelayQueueStatus>? showQueue = null)
    {
        // Linked so that a session_end for this session can end the wait without cancelling the
        // caller's token.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var queued = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Uppercased because the relay_queue handler stores and reports session IDs that way.
        var sid = sessionId.ToUpperInvariant();
        var key = (sid, channel);
        // Ignores other sessions and any update after the offer has completed; the first matching
        // status switches to the long wait and every matching status reaches showQueue.
        void OnQueue(RelayQueueStatus status)
        {
            if (status.SessionId != sid || status.Channel != channel || offer.IsCompleted) return;
            queued.TrySetResult();
            showQueue?.Invoke(status);
        }
        // session_end for this session cancels the wait, which reaches the caller as
        // OperationCanceledException.
        void OnEnded(string ended, string _, string __)
        {
            if (ended.Equals(sid, StringComparison.OrdinalIgnoreCase)) lifetime.Cancel();
        }
        RelayQueueUpdated += OnQueue;
        SessionEnded += OnEnded;
        try
        {
            // Replays a queue status cached within the last 135 s, in case the relay_queue message
            // arrived before this subscription.
            if (_relayQueues.TryGetValue(key, out var queuedState)
                && Environment.TickCount64 - queuedState.Tick < 135_000)
                OnQueue(queuedState.Status);
            // First phase: up to 12 s for either the offer or a queue notice. If the offer wins it
            // is returned; after a queue notice the offer gets up to 135 s more. Example: queued
            // at 5 s allows an offer up to 140 s after the start. Expiry throws TimeoutException.
            return await Task.WhenAny(offer, queued.Task).WaitAsync(
                       TimeSpan.FromSeconds(12), lifetime.Token) == offer
                ? await offer
                : await offer.WaitAsync(
                      TimeSpan.FromSeconds(135), lifetime.Token);
        }
        finally
        {
            SessionEnded -= OnEnded;
            RelayQueueUpdated -= OnQueue;
        }
    }

    /// <summary>
    /// Reports a route's status to the server, echoing the route's session, channel and ID; the
    /// send result is not exposed to the caller.
    /// </summary>
    internal Task SendRelayRouteStatusAsync(
        RelayFallbackEventArgs route,
        string status,
        CancellationToken ct = default) => SendJsonAsync(new
        {
            type = "relay_route_status",
            sessionId = route.SessionId,
            channel = route.Channel,
            routeId = route.RouteId,
            status,
        }, ct);

    public Task<bool> SendChatSignalAsync(
        string sessionId,
        string action,
        string? candidatesJson = null,
        string? reason = null,
        CancellationToken ct = default)
    {
        // open and accept carry the local candidates (blank becomes []). Returning without
        // awaiting is fine only because SendJsonAsync serializes the payload before its first
        // await, while candDoc is still alive.
        if (action is "open" or "accept")
        {
            using var candDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(candidatesJson) ? "[]" : candidatesJson);
            return SendJsonAsync(new
            {
                type = "chat_signal",
                sessionId,
                action,
                candidates = candDoc.RootElement,
            }, ct);
        }
        // A reject without a reason is sent as "REJECTED"; other actions carry only the action
        // name.
        if (action == "reject")
            return SendJsonAsync(new
            {
                type = "chat_signal",
                sessionId,
                action,
                reason = string.IsNullOrWhiteSpace(reason) ? "REJECTED" : reason,
            }, ct);
        return SendJsonAsync(new { type = "chat_signal", sessionId, action }, ct);
    }

    public Task<bool> SendExtendedDisplayInviteAsync(
        string inviteId,
        string targetDeviceId,
        string hostDeviceName,
        CancellationToken ct = default)
    {
        // The target ID is normalized first, as the other device-addressed senders do.
        return SendJsonAsync(new
        {
            type = "extended_display_invite",
            inviteId,
            targetDeviceId = DeviceIdentity.NormalizeDeviceId(targetDeviceId),
            hostDeviceName,
        }, ct);
    }

    internal async Task<bool> VerifyRelayProofAsync(
        RelayFallbackEventArgs route,
        string proof,
        CancellationToken ct)
    {
        if (!Uri.TryCreate(_serverUrl, UriKind.Absolute, out var server) || server.Scheme != "wss")
            return false;
        var key = (route.SessionId.ToUpperInvariant(), route.Channel, route.RouteId);
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one check per session, channel and route may be pending; a concurrent duplicate
        // returns false at once.
        if (!_relayProofChecks.TryAdd(key, completion)) return false;
        try
        {
            bool sent = await SendJsonAsync(new
            {
                type = "relay_auth_verify",
                sessionId = route.SessionId,
                channel = route.Channel,
                routeId = route.RouteId,
                proof,
            }, ct);
            // True only if the send succeeded and relay_auth_result reported ok. The caller's
            // token ends the wait with an exception, and the finally removes the entry so a late
            // result is ignored.
            return sent && await completion.Task.WaitAsync(ct);
        }
        finally { _relayProofChecks.TryRemove(key, out _); }
    }

    public async Task SendSessionConfirmAsync(string sessionId)
    {
        // No-op while unregistered or for a blank session ID.
        if (!_isTransportRegistered || string.IsNullOrWhiteSpace(sessionId)) return;
        await SendJsonAsync(new { type = "session_confirm", sessionId });
    }

    public async Task SendConnectAcceptAsync(
        string sessionId,
        string targetClientDeviceId,
        string hostPublicKeyBase64,
        string hostChallengeNonceBase64,
        string candidatesJson,
        bool enableEncryption = true)
    {
        // Always sends accepted = true; refusals go through SendConnectRejectAsync instead.
        using var candDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(candidatesJson) ? "[]" : candidatesJson);
        await SendJsonAsync(new
        {
            type = "connect_accept",
            sessionId,
            targetClientDeviceId,
            accepted = true,
            hostPublicKey = hostPublicKeyBase64,
            hostChallengeNonce = hostChallengeNonceBase64,
            enableEncryption,
            candidates = candDoc.RootElement,
        });
    }

    /// <summary>
    /// Host-side refusal; code and reason reach the client's connect_reject handler, which reads
    /// any cooldown separately.
    /// </summary>
    public async Task SendConnectRejectAsync(string sessionId, string targetClientDeviceId, string code, string reason)
    {
        await SendJsonAsync(new
        {
            type = "connect_reject",
            sessionId,
            targetClientDeviceId,
            code,
            reason,
        });
    }

    /// <summary>
    /// The server sends bridge_ready to each side once it holds both candidate sets, so a session
    /// is ready on both ends once its bridge_ready from that peer has arrived. False on timeout.
    /// </summary>
    public async Task<bool> WaitForMutualSessionReadyAsync(string sessionId, string peerDeviceId, CancellationToken ct)
    {
        // Polls every 50 ms until bridge_ready recorded this session with an empty peer or with
        // this peer, compared ignoring case. The session key itself is matched exactly. The loop
        // ends with false only when ct is cancelled, so a caller wanting a time limit passes a
        // token that expires.
        while (!(_bridgeReadySessions.TryGetValue(sessionId, out var peer)
                 && (string.IsNullOrEmpty(peer) || string.Equals(peer, peerDeviceId, StringComparison.OrdinalIgnoreCase))))
        {
            try { await Task.Delay(50, ct); }
            catch (OperationCanceledException) { return false; }
        }
        return true;
    }

    /// <summary>
    /// The text a controller shows for a connect_reject: the host's or server's reason, or the code
    /// when no reason came, with the cooldown appended when one is in force.
    /// </summary>
    public (string Code, string Message) NormalizeRemoteLimitRejectForController(ConnectRejectEventArgs reject)
    {
        // Uses the reason when present, otherwise the code. The cooldown is rounded up to whole
        // seconds with a minimum of 1: 1500 ms shows "(2s)" and 1 ms shows "(1s)".
        var message = string.IsNullOrWhiteSpace(reject.Reason) ? reject.Code : reject.Reason;
        if (reject.CooldownMs > 0)
            message += $" ({Math.Max(1, (int)Math.Ceiling(reject.CooldownMs / 1000.0))}s)";
        return (reject.Code, message);
    }

    public async Task SendSessionEndAsync(
        string sessionId,
        string targetDeviceId,
        string reason,
        string? role = null,
        bool failed = false)
    {
        // Relay slots are released locally first, even when unregistered, so capacity is freed
        // without the server.
        ReleaseRelayChannel(sessionId);
        if (!_isTransportRegistered)
            return;
        // Tells the server which session ended, the peer and the reason; role and failed go along
        // as given, null role included.
        await SendJsonAsync(new
        {
            type = "session_end",
            sessionId,
            targetDeviceId,
            reason,
            role,
            failed,
        });
    }

    public async Task SendAccountForceDisconnectAsync(string targetHostDeviceId)
    {
        // No-op while unregistered; the host ID is normalized before it is sent.
        if (!_isTransportRegistered)
            return;
        await SendJsonAsync(new
        {
            type = "account_force_disconnect",
            targetHostDeviceId = DeviceIdentity.NormalizeDeviceId(targetHostDeviceId),
        });
    }

    public async Task SendAccountBlacklistUserAsync(string targetHostDeviceId)
    {
        // Same guard and normalization as the force-disconnect request.
        if (!_isTransportRegistered)
            return;
        await SendJsonAsync(new
        {
            type = "account_blacklist_user",
            targetHostDeviceId = DeviceIdentity.NormalizeDeviceId(targetHostDeviceId),
        });
    }

    public Task<bool> SendQuickLaunchBrowseRequestAsync(string requestId, string targetDeviceId, string path)
    {
        // Quick-launch messages report false without sending while unregistered; a null path is
        // sent as an empty string.
        if (!_isTransportRegistered)
            return Task.FromResult(false);
        return SendJsonAsync(new
        {
            type = "quick_launch_browse_req",
            requestId,
            targetDeviceId = DeviceIdentity.NormalizeDeviceId(targetDeviceId),
            path = path ?? string.Empty,
        });
    }

    public Task<bool> SendQuickLaunchBrowseResponseAsync(
        string requesterDeviceId,
        QuickLaunchBrowseResult res)
    {
        // The response is routed back to the requester and echoes the request ID, so the requester
        // can match it.
        if (!_isTransportRegistered)
            return Task.FromResult(false);
        return SendJsonAsync(new
        {
            type = "quick_launch_browse_res",
            requestId = res.RequestId,
            requesterDeviceId = DeviceIdentity.NormalizeDeviceId(requesterDeviceId),
            ok = res.Ok,
            code = res.Code,
            reason = res.Reason,
            currentPath = res.CurrentPath,
            parentPath = res.ParentPath,
            directories = res.Directories,
            executables = res.Executables,
        });
    }

    public Task<bool> SendQuickLaunchValidateRequestAsync(
        string requestId,
        string targetDeviceId,
        string path)
    {
        // Asks the target device to check a path; the reply arrives as quick_launch_validate_res.
        if (!_isTransportRegistered)
            return Task.FromResult(false);
        return SendJsonAsync(new
        {
            type = "quick_launch_validate_req",
            requestId,
            targetDeviceId = DeviceIdentity.NormalizeDeviceId(targetDeviceId),
            path = path ?? string.Empty,
        });
    }

    public Task<bool> SendQuickLaunchValidateResponseAsync(
        string requesterDeviceId,
        QuickLaunchValidateResult res)
    {
        // Echoes the request ID and returns the validation details to the requester.
        if (!_isTransportRegistered)
            return Task.FromResult(false);
        return SendJsonAsync(new
        {
            type = "quick_launch_validate_res",
            requestId = res.RequestId,
            requesterDeviceId = DeviceIdentity.NormalizeDeviceId(requesterDeviceId),
            ok = res.Ok,
            code = res.Code,
            reason = res.Reason,
            needsExeSelection = res.NeedsExeSelection,
            directoryPath = res.DirectoryPath,
            resolvedExePath = res.ResolvedExePath,
            suggestedName = res.SuggestedName,
            iconData = res.IconData,
            candidates = res.Candidates,
        });
    }

    public Task<bool> SendQuickLaunchStartRequestAsync(
        string requestId,
        string targetDeviceId,
        string appId,
        string exePath,
        string appName)
    {
        // Null app ID, path and name are sent as empty strings rather than omitted.
        if (!_isTransportRegistered)
            return Task.FromResult(false);
        return SendJsonAsync(new
        {
            type = "quick_launch_start_req",
            requestId,
            targetDeviceId = DeviceIdentity.NormalizeDeviceId(targetDeviceId),
            appId = appId ?? string.Empty,
            exePath = exePath ?? string.Empty,
            appName = appName ?? string.Empty,
        });
    }

    public Task<bool> SendQuickLaunchStartResponseAsync(
        string requesterDeviceId,
        QuickLaunchStartResponse res)
    {
        // Sends the host's launch status, including the pid, back to the requester under the same
        // request ID.
        if (!_isTransportRegistered)
            return Task.FromResult(false);
        return SendJsonAsync(new
        {
            type = "quick_launch_start_res",
            requestId = res.RequestId,
            requesterDeviceId = DeviceIdentity.NormalizeDeviceId(requesterDeviceId),
            status = res.Status,
            ok = res.Ok,
            code = res.Code,
            reason = res.Reason,
            pid = res.Pid,
        });
    }

    /// <summary>Owner requester cancels an in-flight launch; host must kill it.</summary>
    public Task<bool> SendQuickLaunchCancelAsync(string requestId, string targetDeviceId)
    {
        // Same registration guard as the other quick-launch messages; the target ID is normalized.
        if (!_isTransportRegistered)
            return Task.FromResult(false);
        return SendJsonAsync(new
        {
            type = "quick_launch_cancel",
            requestId,
            targetDeviceId = DeviceIdentity.NormalizeDeviceId(targetDeviceId),
        });
    }

    /// <summary>
    /// Targets whatever socket is current at call time; with none open the result is false and
    /// nothing is sent.
    /// </summary>
    private Task<bool> SendJsonAsync(object payload, CancellationToken ct = default) =>
        SendJsonAsync(_ws, payload, ct);

    /// <summary>
    /// Checks that the socket is open, serializes, then waits for _sendLock and sends the message
    /// as one text frame, all under a 5 s limit linked to the caller's token. The state is checked
    /// again after the lock because the socket can die while waiting. Only caller cancellation
    /// escapes as an exception; any other failure aborts this socket, which ends its receive loop
    /// and makes RunLoopAsync redial.
    /// </summary>
    private async Task<bool> SendJsonAsync(ClientWebSocket? ws, object payload, CancellationToken ct = default)
    {
        if (ws is null || ws.State != WebSocketState.Open)
            return false;
        // Serialization happens before the first await, so payloads that reference disposable JSON
        // documents only need them alive until this call returns its task.
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        using var sendTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        sendTimeoutCts.CancelAfter(SendTimeout);
        var sendToken = sendTimeoutCts.Token;
        var lockAcquired = false;
        try
        {
            await _sendLock.WaitAsync(sendToken);
            lockAcquired = true;
            if (ws.State != WebSocketState.Open)
                return false;
            await ws.SendAsync(bytes, WebSocketMessageType.Text, true, sendToken);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Detach immediately on any send failure (including lock timeout):
            // a half-dead/hung socket would otherwise block new register sends.
            try { ws.Abort(); } catch { }
            return false;
        }
        finally
        {
            // Released only if it was acquired; a timed-out wait never held the semaphore.
            if (lockAcquired)
                _sendLock.Release();
        }
    }

    /// <summary>
    /// Reassembles fragmented messages in 64 KiB reads and hands each complete text message to
    /// ProcessMessage. ProcessMessage and the event handlers it raises run inline, so the next
    /// receive waits for them. A close frame returns normally, binary messages are dropped, and an
    /// abort surfaces as an exception to RunLoopAsync.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // The stream is reused per message; SetLength(0) discards the previous message before
            // the next read.
            ms.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close)
                    return;
                ms.Write(buffer, 0, r.Count);
            }
            while (!r.EndOfMessage);

            if (r.MessageType != WebSocketMessageType.Text)
                continue;

            var json = Encoding.UTF8.GetString(ms.ToArray());
            ProcessMessage(json);
        }
    }

    /// <summary>
    /// A string code is returned as is, an integer as invariant text, and any other number as its
    /// raw JSON text; a missing code or another kind gives the fallback. Example: 4001 gives "4001"
    /// and "4001" gives "4001".
    /// </summary>
    private static string ReadCodeProperty(JsonElement root, string fallback)
    {
        if (!root.TryGetProperty("code", out var codeElement))
            return fallback;
        return codeElement.ValueKind switch
        {
            JsonValueKind.String => codeElement.GetString() ?? fallback,
            JsonValueKind.Number when codeElement.TryGetInt32(out int n) => n.ToString(CultureInfo.InvariantCulture),
            JsonValueKind.Number => codeElement.GetRawText(),
            _ => fallback,
        };
    }

    /// <summary>
    /// Returns null unless the property is an object. Missing or non-integer fields take defaults,
    /// and sizes are clamped and forced even: width 1921 becomes 1920, width 100 becomes 320 and
    /// height 4321 becomes 4320. The refresh rate reads refreshRate, then refreshHz, then 60,
    /// clamped to 30 to 240.
    /// </summary>
    private static ExtendedDisplaySpec? ParseExtendedDisplaySpec(JsonElement root, string propName)
    {
        if (!root.TryGetProperty(propName, out var spec) || spec.ValueKind != JsonValueKind.Object)
            return null;
        int ReadInt(string name, int def)
        {
            return spec.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number &&
                   e.TryGetInt32(out int value) ? value : def;
        }
        return new ExtendedDisplaySpec
        {
            Width = Math.Clamp(ReadInt("width", 1920), 320, 7680) & ~1,
            Height = Math.Clamp(ReadInt("height", 1080), 320, 4320) & ~1,
            RefreshRate = Math.Clamp(ReadInt("refreshRate", ReadInt("refreshHz", 60)), 30, 240),
            PhysicalWidthMm = Math.Clamp(ReadInt("physicalWidthMm", 0), 0, 1500),
            PhysicalHeightMm = Math.Clamp(ReadInt("physicalHeightMm", 0), 0, 1000),
            InviteId = spec.TryGetProperty("inviteId", out var i) && i.ValueKind == JsonValueKind.String
                ? i.GetString() ?? string.Empty : string.Empty,
        };
    }

    /// <summary>
    /// Dispatches on the type field; unknown types are ignored. Any exception is logged and drops
    /// the message, including a missing required property read with GetProperty, a wrong value
    /// kind, invalid JSON, or an exception thrown by an event subscriber.
    /// </summary>
    private void ProcessMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A message without a type property is ignored silently.
            if (!root.TryGetProperty("type", out var typeProp))
                return;

            string type = typeProp.GetString() ?? string.Empty;
            switch (type)
            {
                // clientTs echoes this client's tick count from the ping, so the round trip is now
                // minus clientTs, kept only within 1 to 5000 ms. Example: sent at 1_000_000 and
                // received at 1_000_120 gives 120. Any pong marks the link alive, with or without
                // a valid clientTs.
                case "pong":
                    if (root.TryGetProperty("clientTs", out var clientTs) &&
                        clientTs.ValueKind == JsonValueKind.Number &&
                        clientTs.TryGetInt64(out long echoed) && echoed > 0)
                    {
                        long rtt = Environment.TickCount64 - echoed;
                        if (rtt >= 1 && rtt <= 5000)
                            Interlocked.Exchange(ref _lastSignalingRttMs, (int)rtt);
                    }
                    MarkHeartbeatAlive();
                    break;

                // Only a non-empty array raises AnnouncementsPushed; a null result from
                // deserialization counts as empty.
                case "announcement_push":
                {
                    if (!root.TryGetProperty("announcements", out var annEl) ||
                        annEl.ValueKind != JsonValueKind.Array)
                        break;
                    var parsed = JsonSerializer.Deserialize<List<ServerAnnouncement>>(annEl.GetRawText(), JsonOpts) ?? new();
                    if (parsed.Count > 0)
                        AnnouncementsPushed?.Invoke(parsed);
                    break;
                }

                // Anything other than JSON true, including a missing field, turns the guest
                // controller policy off.
                case "service_policy":
                    SetGuestControllerPolicy(
                        root.TryGetProperty("guestControllerEnabled", out var policy) &&
                        policy.ValueKind == JsonValueKind.True);
                    break;

                case "registered":
                {
                    // Reads every field the branches below need before deciding whether this ack
                    // is stale, reassigning or normal.
                    EncryptionRequired = root.TryGetProperty("encryptionRequired", out var req) &&
                                         req.ValueKind == JsonValueKind.True;
                    string registeredDeviceId = root.TryGetProperty("deviceId", out var assignedDeviceIdEl) &&
                                                assignedDeviceIdEl.ValueKind == JsonValueKind.String
                        ? DeviceIdentity.NormalizeDeviceId(assignedDeviceIdEl.GetString())
                        : string.Empty;
                    bool explicitReassign = root.TryGetProperty("deviceIdReassigned", out var reassignedEl) &&
                                            reassignedEl.ValueKind == JsonValueKind.True;
                    bool useFallbackSecret = root.TryGetProperty("useFallbackSecret", out var fallbackEl) &&
                                              fallbackEl.ValueKind == JsonValueKind.True;
                    bool accountAuthenticated = root.TryGetProperty("accountAuthenticated", out var accountAuthEl) &&
                                                accountAuthEl.ValueKind == JsonValueKind.True;
                    // Snapshots of what this client last sent, taken before any branch below
                    // changes them.
                    string registeredDeviceIdSnapshot = _lastRegisterDeviceId;
                    string registeredLtokenSnapshot = _lastRegisterLtoken;

                    // A stale "registered" for an earlier device ID can land after the user logged
                    // into a different account (or typed a different ID): with no generation tag we
                    // don't know which request it answers, and it must never clobber the live
                    // _deviceId — the host would later pose as the OLD identity.
                    bool isStaleIdentityAck = !explicitReassign &&
                                              !string.IsNullOrEmpty(registeredDeviceId) &&
                                              !string.Equals(registeredDeviceId, _deviceId, StringComparison.Ordinal) &&
                                              !string.Equals(registeredDeviceId, registeredDeviceIdSnapshot, StringComparison.Ordinal) &&
                                              string.Equals(registeredDeviceId, _previousRegisterDeviceId, StringComparison.Ordinal);
                    // Example: registered as A, then re-registered as B, leaves previous = A, last
                    // = B and _deviceId = B. An ack naming A without deviceIdReassigned matches
                    // previous and is dropped, while an ack naming B continues below.
                    if (isStaleIdentityAck)
                    {
                        _log.Info(
                            $"Ignoring stale signaling registered ack for {registeredDeviceId} (pending registration is {_deviceId})");
                        break;
                    }

                    // The ack's ID must be 6 to 12 characters, and it is adopted when the server
                    // flags a reassignment or when it differs from the ID last sent. Example: sent
                    // A, ack names C, so C becomes _deviceId. Before any register has been
                    // recorded, only an explicit flag can adopt an ID.
                    bool applyAssignedIdentity =
                        registeredDeviceId.Length is >= 6 and <= 12 &&
                        (explicitReassign ||
                         (!string.IsNullOrEmpty(registeredDeviceIdSnapshot) &&
                          !string.Equals(registeredDeviceId, registeredDeviceIdSnapshot, StringComparison.Ordinal)));
                    if (applyAssignedIdentity)
                    {
                        // A token was sent, yet the server moved the device off that ID without
                        // authenticating; WaitForAccountAuthAsync then treats the old ID as a
                        // final rejection.
                        if (!string.IsNullOrEmpty(registeredDeviceIdSnapshot) &&
                            !string.IsNullOrEmpty(registeredLtokenSnapshot) &&
                            !accountAuthenticated)
                        {
                            _rejectedAuthDeviceId = registeredDeviceIdSnapshot;
                            _log.Warn(
                                $"Signaling server reassigned device ID from {registeredDeviceIdSnapshot} " +
                                $"to {registeredDeviceId} despite active account token (accountAuthenticated=False)");
                        }

                        _deviceId = registeredDeviceId;
                        string? reassignedSecret = null;
                        // The fallback secret is adopted only when the server asks for it and one
                        // was generated; DeviceIdReassigned receives it, or null when the secret
                        // did not change.
                        if (useFallbackSecret &&
                            !string.IsNullOrWhiteSpace(_pendingFallbackDeviceSecret))
                        {
                            _deviceSecret = _pendingFallbackDeviceSecret;
                            reassignedSecret = _deviceSecret;
                        }

                        _log.Info(
                            $"Signaling server reassigned device ID to {_deviceId} (secretRotated={reassignedSecret is not null})");
                        DeviceIdReassigned?.Invoke(_deviceId, reassignedSecret);
                    }
                    else if (registeredDeviceId.Length is >= 6 and <= 12 &&
                             !string.Equals(registeredDeviceId, _deviceId, StringComparison.Ordinal))
                    {
                        // The ack names an ID that is valid but differs from the current
                        // _deviceId, so _deviceId changed after this register went out. The
                        // transport is marked registered and the guest policy applied, then a
                        // register with the current ID is sent. STUN fields, state and events wait
                        // for that second ack, which also completes the register gate the
                        // heartbeat loop is still timing.
                        _isTransportRegistered = true;
                        SetGuestControllerPolicy(
                            root.TryGetProperty("guestControllerEnabled", out var liveGuestPolicy) &&
                            liveGuestPolicy.ValueKind == JsonValueKind.True);
                        _accountAuthenticated = false;
                        _registerInFlight = false;
                        _log.Info(
                            $"Re-registering signaling socket with updated device ID {_deviceId} (previous ack was for {registeredDeviceId})");
                        _ = ReRegisterActiveSocketAsync();
                        break;
                    }

                    // STUN and address fields are overwritten only when present in the ack;
                    // otherwise earlier values stay.
                    if (root.TryGetProperty("stunHost", out var stunHost) && stunHost.ValueKind == JsonValueKind.String)
                        AdvertisedStunHost = stunHost.GetString() ?? string.Empty;
                    if (root.TryGetProperty("stunPort", out var stunPort) && stunPort.ValueKind == JsonValueKind.Number)
                        AdvertisedStunPort = (ushort)stunPort.GetInt32();
                    if (root.TryGetProperty("observedIp", out var observedIp))
                        ObservedPublicIp = observedIp.GetString() ?? string.Empty;
                    // A negative cooldown becomes 0. The value goes to ConnectCooldownUpdated
                    // after every accepted registration, even when it is 0.
                    int registeredCooldownRemainingMs = root.TryGetProperty("cooldownRemainingMs", out var cd) && cd.ValueKind == JsonValueKind.Number
                        ? Math.Max(0, cd.GetInt32())
                        : 0;
                    // Flags are set before the register and pong waits complete and before
                    // Connected is published, so code woken by those sees a registered, current
                    // state.
                    _registerInFlight = false;
                    _isTransportRegistered = true;
                    _accountAuthenticated = accountAuthenticated;
                    if (accountAuthenticated)
                        _rejectedAuthDeviceId = string.Empty;
                    LastError = string.Empty;
                    // An accepted registration starts a fresh failure count, so the heartbeat
                    // returns to its 15 s cadence.
                    Interlocked.Exchange(ref _consecutiveFailures, 0);
                    CompletePendingRegister(true);
                    CompletePendingPong(true);
                    SetState(SignalingConnectionState.Connected, $"Connected ({ObservedPublicIp})");
                    // If the user logged in/out while registration was in flight, push the
                    // current token now — the send-before-ack guard drops earlier pushes.
                    bool tokenChangedDuringRegister = !string.Equals(_ltoken, _registeredLtoken, StringComparison.Ordinal);
                    // Example: registered with token T1, then the user logs out mid-register, so
                    // _ltoken is "" while T1 was sent. An auth_update with "" goes out, and the
                    // auth event is left to its auth_updated reply.
                    if (tokenChangedDuringRegister)
                    {
                        if (string.IsNullOrEmpty(_ltoken))
                            _accountAuthenticated = false;
                        _registeredLtoken = _ltoken;
                        _ = SendJsonAsync(new { type = "auth_update", ltoken = _ltoken });
                    }
                    // Registered is raised before the auth status event, and both after the state
                    // change.
                    Registered?.Invoke();
                    if (!tokenChangedDuringRegister)
                        AccountAuthStatusChanged?.Invoke(_accountAuthenticated);
                    // The reason passed with the cooldown is "REGISTERED", which tells listeners
                    // the update came from a registration.
                    ConnectCooldownUpdated?.Invoke(registeredCooldownRemainingMs, "REGISTERED");
                    _log.Info(
                        $"Registered on signaling server as {_deviceId} (accountAuthenticated={_accountAuthenticated}, STUN {AdvertisedStunHost}:{AdvertisedStunPort})");
                    break;
                }

                case "auth_updated":
                {
                    // Replaces the auth flag outright and raises the event on every reply, even
                    // when the value did not change.
                    bool trackedNow = root.TryGetProperty("accountAuthenticated", out var au) && au.ValueKind == JsonValueKind.True;
                    _accountAuthenticated = trackedNow;
                    if (trackedNow)
                        _rejectedAuthDeviceId = string.Empty;
                    _log.Info($"Signaling auth updated (accountAuthenticated={_accountAuthenticated})");
                    AccountAuthStatusChanged?.Invoke(_accountAuthenticated);
                    break;
                }

                case "connect_cooldown":
                {
                    // remainingMs wins over cooldownMs whenever it is numeric. Example:
                    // {cooldownMs: 3000} gives 3000, while {remainingMs: -5, cooldownMs: 3000}
                    // gives 0 because the negative remainingMs is clamped.
                    int remainingMs = root.TryGetProperty("remainingMs", out var remainingMsEl) && remainingMsEl.ValueKind == JsonValueKind.Number
                        ? Math.Max(0, remainingMsEl.GetInt32())
                        : root.TryGetProperty("cooldownMs", out var cooldownMsEl) && cooldownMsEl.ValueKind == JsonValueKind.Number
                            ? Math.Max(0, cooldownMsEl.GetInt32())
                            : 0;
                    string reason = root.TryGetProperty("reason", out var reasonEl) && reasonEl.ValueKind == JsonValueKind.String
                        ? reasonEl.GetString() ?? "COOLDOWN"
                        : "COOLDOWN";
                    ConnectCooldownUpdated?.Invoke(remainingMs, reason);
                    break;
                }

                case "account_devices_sync":
                {
                    // The server only echoes account state; affirm auth here too
                    // so the panel unlocks even if a standalone auth_updated lost
                    // the race with the post-login sync.
                    if (!string.IsNullOrEmpty(_ltoken) && !_accountAuthenticated)
                    {
                        _accountAuthenticated = true;
                        _rejectedAuthDeviceId = string.Empty;
                        AccountAuthStatusChanged?.Invoke(true);
                    }
                    // Auth is affirmed above even when no device array follows; the sync event
                    // needs the array.
                    if (!root.TryGetProperty("devices", out var devEl) || devEl.ValueKind != JsonValueKind.Array)
                        break;
                    var devices = JsonSerializer.Deserialize<List<AccountDeviceDto>>(devEl.GetRawText(), JsonOpts) ?? new();
                    AccountDevicesSyncReceived?.Invoke(devices);
                    break;
                }

                case "account_revoked":
                {
                    // A missing or non-string reason is passed on as "Revoked".
                    string reason = root.TryGetProperty("reason", out var reasonEl) && reasonEl.ValueKind == JsonValueKind.String
                        ? reasonEl.GetString() ?? "Revoked"
                        : "Revoked";
                    AccountRevokedReceived?.Invoke(reason);
                    break;
                }

                case "power_command":
                {
                    // Fields are copied without validation; missing strings become empty,
                    // delaySeconds defaults to 3 and issuedAt to 0.
                    var e = new PowerCommandEventArgs
                    {
                        CommandId = root.TryGetProperty("commandId", out var cidEl) && cidEl.ValueKind == JsonValueKind.String ? cidEl.GetString() ?? "" : "",
                        Action = root.TryGetProperty("action", out var actEl) && actEl.ValueKind == JsonValueKind.String ? actEl.GetString() ?? "" : "",
                        TargetDeviceId = root.TryGetProperty("targetDeviceId", out var tgtEl) && tgtEl.ValueKind == JsonValueKind.String ? tgtEl.GetString() ?? "" : "",
                        RequesterUserId = root.TryGetProperty("requesterUserId", out var rqEl) && rqEl.ValueKind == JsonValueKind.String ? rqEl.GetString() ?? "" : "",
                        RequesterDeviceId = root.TryGetProperty("requesterDeviceId", out var rdEl) && rdEl.ValueKind == JsonValueKind.String ? rdEl.GetString() ?? "" : "",
                        RequesterDeviceName = root.TryGetProperty("requesterDeviceName", out var rnEl) && rnEl.ValueKind == JsonValueKind.String ? rnEl.GetString() ?? "" : "",
                        DelaySeconds = root.TryGetProperty("delaySeconds", out var delEl) && delEl.ValueKind == JsonValueKind.Number ? delEl.GetInt32() : 3,
                        IssuedAtUnixMs = root.TryGetProperty("issuedAt", out var atEl) && atEl.ValueKind == JsonValueKind.Number ? atEl.GetInt64() : 0L,
                    };
                    PowerCommandReceived?.Invoke(e);
                    break;
                }

                case "power_wol_relay":
                {
                    // Blank and non-string MAC and broadcast entries are skipped; ports must be
                    // integers from 1 to 65535. Example: ports [0, 9, "x", 70000] keep only 9.
                    var macs = new List<string>();
                    if (root.TryGetProperty("macs", out var macsEl) && macsEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var x in macsEl.EnumerateArray())
                        {
                            if (x.ValueKind == JsonValueKind.String)
                            {
                                string? s = x.GetString();
                                if (!string.IsNullOrWhiteSpace(s))
                                    macs.Add(s);
                            }
                        }
                    }
                    var bcasts = new List<string>();
                    if (root.TryGetProperty("broadcasts", out var bEl) && bEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var x in bEl.EnumerateArray())
                        {
                            if (x.ValueKind == JsonValueKind.String)
                            {
                                string? s = x.GetString();
                                if (!string.IsNullOrWhiteSpace(s))
                                    bcasts.Add(s);
                            }
                        }
                    }
                    var ports = new List<int>();
                    if (root.TryGetProperty("ports", out var pEl) && pEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var x in pEl.EnumerateArray())
                        {
                            if (x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out int p) && p > 0 && p <= 65535)
                                ports.Add(p);
                        }
                    }
                    // With no usable port, 9 and then 7 are used.
                    if (ports.Count == 0)
                    {
                        ports.Add(9);
                        ports.Add(7);
                    }
                    var e = new PowerWolRelayEventArgs
                    {
                        CommandId = root.TryGetProperty("commandId", out var cidEl) && cidEl.ValueKind == JsonValueKind.String ? cidEl.GetString() ?? "" : "",
                        TargetDeviceId = root.TryGetProperty("targetDeviceId", out var tgtEl) && tgtEl.ValueKind == JsonValueKind.String ? tgtEl.GetString() ?? "" : "",
                        TargetDeviceName = root.TryGetProperty("targetDeviceName", out var tdnEl) && tdnEl.ValueKind == JsonValueKind.String ? tdnEl.GetString() ?? "" : "",
                        RequesterUserId = root.TryGetProperty("requesterUserId", out var ruiEl) && ruiEl.ValueKind == JsonValueKind.String ? ruiEl.GetString() ?? "" : "",
                        RequesterDeviceId = root.TryGetProperty("requesterDeviceId", out var rridEl) && rridEl.ValueKind == JsonValueKind.String ? rridEl.GetString() ?? "" : "",
                        Macs = macs,
                        Broadcasts = bcasts,
                        Ports = ports,
                        IssuedAtUnixMs = root.TryGetProperty("issuedAt", out var iaEl) && iaEl.ValueKind == JsonValueKind.Number ? iaEl.GetInt64() : 0L,
                    };
                    PowerWolRelayReceived?.Invoke(e);
                    break;
                }

                case "quick_launch_apps_sync":
                    // Carries no payload here; subscribers only learn that the app list changed.
                    QuickLaunchAppsSyncReceived?.Invoke();
                    break;

                case "quick_launch_browse_req":
                {
                    // Copies the request fields without validation; each missing or non-string
                    // field becomes an empty string.
                    var e = new QuickLaunchBrowseRequestEventArgs
                    {
                        RequestId = root.TryGetProperty("requestId", out var rid) && rid.ValueKind == JsonValueKind.String
                            ? rid.GetString() ?? string.Empty
                            : string.Empty,
                        RequesterDeviceId = root.TryGetProperty("requesterDeviceId", out var rdi) && rdi.ValueKind == JsonValueKind.String
                            ? rdi.GetString() ?? string.Empty
                            : string.Empty,
                        RequesterUserId = root.TryGetProperty("requesterUserId", out var rui) && rui.ValueKind == JsonValueKind.String
                            ? rui.GetString() ?? string.Empty
                            : string.Empty,
                        Path = root.TryGetProperty("path", out var pth) && pth.ValueKind == JsonValueKind.String
                            ? pth.GetString() ?? string.Empty
                            : string.Empty,
                    };
                    QuickLaunchBrowseRequestReceived?.Invoke(e);
                    break;
                }

                case "quick_launch_browse_res":
                {
                    // The whole message, type field included, is deserialized into the result
                    // type; properties without a match are ignored by the serializer.
                    var result = JsonSerializer.Deserialize<QuickLaunchBrowseResult>(json, JsonOpts);
                    if (result is null)
                        break;
                    QuickLaunchBrowseResponseReceived?.Invoke(result);
                    break;
                }

                case "quick_launch_validate_req":
                {
                    // Same field handling as the browse request: missing or non-string values
                    // become empty strings.
                    var e = new QuickLaunchValidateRequestEventArgs
                    {
                        RequestId = root.TryGetProperty("requestId", out var rid) && rid.ValueKind == JsonValueKind.String
                            ? rid.GetString() ?? string.Empty
                            : string.Empty,
                        RequesterDeviceId = root.TryGetProperty("requesterDeviceId", out var rdi) && rdi.ValueKind == JsonValueKind.String
                            ? rdi.GetString() ?? string.Empty
                            : string.Empty,
                        RequesterUserId = root.TryGetProperty("requesterUserId", out var rui) && rui.ValueKind == JsonValueKind.String
                            ? rui.GetString() ?? string.Empty
                            : string.Empty,
                        Path = root.TryGetProperty("path", out var pth) && pth.ValueKind == JsonValueKind.String
                            ? pth.GetString() ?? string.Empty
                            : string.Empty,
                    };
                    QuickLaunchValidateRequestReceived?.Invoke(e);
                    break;
                }

                case "quick_launch_validate_res":
                {
                    // A null result from deserialization raises nothing.
                    var result = JsonSerializer.Deserialize<QuickLaunchValidateResult>(json, JsonOpts);
                    if (result is null)
                        break;
                    QuickLaunchValidateResponseReceived?.Invoke(result);
                    break;
                }

                case "quick_launch_start_req":
                {
                    // All six fields default to empty strings; checking the app and path is left
                    // to subscribers.
                    var e = new QuickLaunchStartRequestEventArgs
                    {
                        RequestId = root.TryGetProperty("requestId", out var rid) && rid.ValueKind == JsonValueKind.String
                            ? rid.GetString() ?? string.Empty
                            : string.Empty,
                        RequesterDeviceId = root.TryGetProperty("requesterDeviceId", out var rdi) && rdi.ValueKind == JsonValueKind.String
                            ? rdi.GetString() ?? string.Empty
                            : string.Empty,
                        RequesterUserId = root.TryGetProperty("requesterUserId", out var rui) && rui.ValueKind == JsonValueKind.String
                            ? rui.GetString() ?? string.Empty
                            : string.Empty,
                        AppId = root.TryGetProperty("appId", out var aid) && aid.ValueKind == JsonValueKind.String
                            ? aid.GetString() ?? string.Empty
                            : string.Empty,
                        ExePath = root.TryGetProperty("exePath", out var ep) && ep.ValueKind == JsonValueKind.String
                            ? ep.GetString() ?? string.Empty
                            : string.Empty,
                        AppName = root.TryGetProperty("appName", out var an) && an.ValueKind == JsonValueKind.String
                            ? an.GetString() ?? string.Empty
                            : string.Empty,
                    };
                    QuickLaunchStartRequestReceived?.Invoke(e);
                    break;
                }

                case "quick_launch_start_res":
                {
                    // Same whole-message deserialization as the other quick-launch responses; null
                    // raises nothing.
                    var result = JsonSerializer.Deserialize<QuickLaunchStartResponse>(json, JsonOpts);
                    if (result is null)
                        break;
                    QuickLaunchStartResponseReceived?.Invoke(result);
                    break;
                }

                case "quick_launch_cancel":
                {
                    // Both IDs default to empty strings when missing or not strings.
                    string requestId = root.TryGetProperty("requestId", out var rid) && rid.ValueKind == JsonValueKind.String
                        ? rid.GetString() ?? string.Empty : string.Empty;
                    string requesterDeviceId = root.TryGetProperty("requesterDeviceId", out var rdi) && rdi.ValueKind == JsonValueKind.String
                        ? rdi.GetString() ?? string.Empty : string.Empty;
                    QuickLaunchCancelReceived?.Invoke(requestId, requesterDeviceId);
                    break;
                }

                case "incoming_connect":
                {
                    // sessionId, clientDeviceId and clientPublicKey are read with GetProperty, so
                    // a message lacking any of them is dropped and logged. Encryption defaults to
                    // on unless explicitly false, candidates stay raw JSON text, and STUN values
                    // fall back to the advertised ones.
                    var e = new IncomingConnectEventArgs
                    {
                        SessionId = root.GetProperty("sessionId").GetString() ?? string.Empty,
                        ClientDeviceId = root.GetProperty("clientDeviceId").GetString() ?? string.Empty,
                        ClientName = root.TryGetProperty("clientName", out var n) ? n.GetString() ?? "Remote Peer" : "Remote Peer",
                        ControllerUserId = root.TryGetProperty("controllerUserId", out var cUid) && cUid.ValueKind == JsonValueKind.String
                            ? cUid.GetString()
                            : null,
                        ControllerUserName = root.TryGetProperty("controllerUserName", out var cUn) && cUn.ValueKind == JsonValueKind.String
                            ? cUn.GetString()
                            : null,
                        ControllerDeviceName = root.TryGetProperty("controllerDeviceName", out var cdn) && cdn.ValueKind == JsonValueKind.String
                            ? cdn.GetString()
                            : null,
                        HostDisplayName = root.TryGetProperty("hostDisplayName", out var hdn) && hdn.ValueKind == JsonValueKind.String
                            ? hdn.GetString()
                            : null,
                        ClientPublicKeyBase64 = root.GetProperty("clientPublicKey").GetString() ?? string.Empty,
                        EncryptionRequired = root.TryGetProperty("encryptionRequired", out var req) &&
                                             req.ValueKind == JsonValueKind.True,
                        RelayOnly = root.TryGetProperty("relayOnly", out var relayOnly) &&
                                    relayOnly.ValueKind == JsonValueKind.True,
                        EnableEncryption = root.TryGetProperty("enableEncryption", out var enc) ? enc.ValueKind != JsonValueKind.False : true,
                        SameAccountVerified = root.TryGetProperty("sameAccountVerified", out var sav) &&
                                              sav.ValueKind == JsonValueKind.True,
                        SameAccountAuthSecret = root.TryGetProperty("sameAccountAuthSecret", out var sas) &&
                                                sas.ValueKind == JsonValueKind.String
                            ? sas.GetString()
                            : null,
                        ViewOnlyRequested = root.TryGetProperty("viewOnlyRequested", out var voReq) &&
                                            voReq.ValueKind == JsonValueKind.True,
                        WebRtcRequested = root.TryGetProperty("webrtcRequested", out var wrReq) &&
                                           wrReq.ValueKind == JsonValueKind.True,
                        ExtendedDisplay = root.TryGetProperty("extendedDisplay", out var xr) &&
                                          xr.ValueKind == JsonValueKind.True,
                        ExtendedDisplaySpec = ParseExtendedDisplaySpec(root, "extendedDisplaySpec"),
                        CandidatesJson = root.TryGetProperty("candidates", out var candE)
                            ? candE.GetRawText()
                            : "[]",
                        ObservedClientIp = root.TryGetProperty("observedClientIp", out var obs)
                            ? obs.GetString() ?? string.Empty
                            : string.Empty,
                        StunHost = root.TryGetProperty("stunHost", out var stunHostIn) && stunHostIn.ValueKind == JsonValueKind.String
                            ? stunHostIn.GetString() ?? string.Empty
                            : AdvertisedStunHost,
                        StunPort = root.TryGetProperty("stunPort", out var stunPortIn) && stunPortIn.ValueKind == JsonValueKind.Number
                            ? (ushort)stunPortIn.GetInt32()
                            : AdvertisedStunPort,
                    };
                    IncomingConnect?.Invoke(e);
                    break;
                }

                case "connect_challenge":
                {
                    // sessionId, hostDeviceId, hostPublicKey and hostChallengeNonce are required;
                    // a missing host name becomes a fixed default label, and STUN falls back to
                    // the advertised values.
                    var e = new ConnectChallengeEventArgs
                    {
                        SessionId = root.GetProperty("sessionId").GetString() ?? string.Empty,
                        HostDeviceId = root.GetProperty("hostDeviceId").GetString() ?? string.Empty,
                        HostName = root.TryGetProperty("hostName", out var hn) ? hn.GetString() ?? "Osmium Host" : "Osmium Host",
                        ControllerUserName = root.TryGetProperty("controllerUserName", out var cun) &&
                                             cun.ValueKind == JsonValueKind.String
                            ? cun.GetString()
                            : null,
                        HostPublicKeyBase64 = root.GetProperty("hostPublicKey").GetString() ?? string.Empty,
                        HostChallengeNonceBase64 = root.GetProperty("hostChallengeNonce").GetString() ?? string.Empty,
                        EncryptionRequired = root.TryGetProperty("encryptionRequired", out var req) &&
                                             req.ValueKind == JsonValueKind.True,
                        RelayOnly = root.TryGetProperty("relayOnly", out var relayOnly) &&
                                    relayOnly.ValueKind == JsonValueKind.True,
                        EnableEncryption = root.TryGetProperty("enableEncryption", out var enc) ? enc.ValueKind != JsonValueKind.False : true,
                        SameAccountAuthSecret = root.TryGetProperty("sameAccountAuthSecret", out var cas) &&
                                                cas.ValueKind == JsonValueKind.String
                            ? cas.GetString()
                            : null,
                        StunHost = root.TryGetProperty("stunHost", out var stunHostCh) && stunHostCh.ValueKind == JsonValueKind.String
                            ? stunHostCh.GetString() ?? string.Empty
                            : AdvertisedStunHost,
                        StunPort = root.TryGetProperty("stunPort", out var stunPortCh) && stunPortCh.ValueKind == JsonValueKind.Number
                            ? (ushort)stunPortCh.GetInt32()
                            : AdvertisedStunPort,
                    };
                    ConnectChallengeReceived?.Invoke(e);
                    break;
                }

                case "connect_auth":
                {
                    // All three fields are required; a message lacking one is dropped by the outer
                    // catch.
                    var e = new ConnectAuthEventArgs
                    {
                        SessionId = root.GetProperty("sessionId").GetString() ?? string.Empty,
                        ClientDeviceId = root.GetProperty("clientDeviceId").GetString() ?? string.Empty,
                        AuthTagBase64 = root.GetProperty("authTag").GetString() ?? string.Empty,
                    };
                    ConnectAuthReceived?.Invoke(e);
                    break;
                }

                case "connect_auth_verified":
                {
                    // webrtc is true only for JSON true; STUN falls back to the advertised values
                    // when absent.
                    var e = new ConnectAuthVerifiedEventArgs
                    {
                        SessionId = root.GetProperty("sessionId").GetString() ?? string.Empty,
                        HostDeviceId = root.GetProperty("hostDeviceId").GetString() ?? string.Empty,
                        WebRtc = root.TryGetProperty("webrtc", out var webrtcEl) &&
                                 webrtcEl.ValueKind == JsonValueKind.True,
                        StunHost = root.TryGetProperty("stunHost", out var stunHostAv) &&
                                   stunHostAv.ValueKind == JsonValueKind.String
                            ? stunHostAv.GetString() ?? string.Empty
                            : AdvertisedStunHost,
                        StunPort = root.TryGetProperty("stunPort", out var stunPortAv) &&
                                   stunPortAv.ValueKind == JsonValueKind.Number
                            ? (ushort)stunPortAv.GetInt32()
                            : AdvertisedStunPort,
                    };
                    ConnectAuthVerified?.Invoke(e);
                    break;
                }

                case "webrtc_offer":
                {
                    // Not validated here; missing fields arrive as empty strings.
                    var e = new WebRtcSdpEventArgs
                    {
                        SessionId = root.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.String
                            ? sid.GetString() ?? string.Empty : string.Empty,
                        FromDeviceId = root.TryGetProperty("fromDeviceId", out var fd) && fd.ValueKind == JsonValueKind.String
                            ? fd.GetString() ?? string.Empty : string.Empty,
                        Sdp = root.TryGetProperty("sdp", out var sdp) && sdp.ValueKind == JsonValueKind.String
                            ? sdp.GetString() ?? string.Empty : string.Empty,
                    };
                    WebRtcOfferReceived?.Invoke(e);
                    break;
                }

                case "webrtc_answer":
                {
                    // Same field handling as webrtc_offer, raised on a separate event.
                    var e = new WebRtcSdpEventArgs
                    {
                        SessionId = root.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.String
                            ? sid.GetString() ?? string.Empty : string.Empty,
                        FromDeviceId = root.TryGetProperty("fromDeviceId", out var fd) && fd.ValueKind == JsonValueKind.String
                            ? fd.GetString() ?? string.Empty : string.Empty,
                        Sdp = root.TryGetProperty("sdp", out var sdp) && sdp.ValueKind == JsonValueKind.String
                            ? sdp.GetString() ?? string.Empty : string.Empty,
                    };
                    WebRtcAnswerReceived?.Invoke(e);
                    break;
                }

                case "webrtc_ice":
                {
                    // sdpMid stays null when absent, and the line index defaults to 0.
                    var e = new WebRtcIceEventArgs
                    {
                        SessionId = root.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.String
                            ? sid.GetString() ?? string.Empty : string.Empty,
                        FromDeviceId = root.TryGetProperty("fromDeviceId", out var fd) && fd.ValueKind == JsonValueKind.String
                            ? fd.GetString() ?? string.Empty : string.Empty,
                        Candidate = root.TryGetProperty("candidate", out var c) && c.ValueKind == JsonValueKind.String
                            ? c.GetString() ?? string.Empty : string.Empty,
                        SdpMid = root.TryGetProperty("sdpMid", out var mid) && mid.ValueKind == JsonValueKind.String
                            ? mid.GetString() : null,
                        SdpMLineIndex = root.TryGetProperty("sdpMLineIndex", out var line) && line.ValueKind == JsonValueKind.Number
                            ? line.GetInt32() : 0,
                    };
                    WebRtcIceReceived?.Invoke(e);
                    break;
                }

                case "bridge_ready":
                {
                    // Relay paths default to "/relay" and "/relay-audio", and the punch delay is
                    // clamped to 0 to 300 ms, so 500 gives 300 and -10 gives 0.
                    var e = new BridgeReadyEventArgs
                    {
                        SessionId = root.GetProperty("sessionId").GetString() ?? string.Empty,
                        PeerDeviceId = root.TryGetProperty("peerDeviceId", out var pd)
                            ? pd.GetString() ?? string.Empty
                            : string.Empty,
                        CandidatesJson = root.TryGetProperty("candidates", out var brCand)
                            ? brCand.GetRawText()
                            : "[]",
                        AudioCandidatesJson = root.TryGetProperty("audioCandidates", out var brAudioCand)
                            ? brAudioCand.GetRawText()
                            : "[]",
                        StunHost = root.TryGetProperty("stunHost", out var stunHostBr) && stunHostBr.ValueKind == JsonValueKind.String
                            ? stunHostBr.GetString() ?? string.Empty
                            : AdvertisedStunHost,
                        StunPort = root.TryGetProperty("stunPort", out var stunPortBr) && stunPortBr.ValueKind == JsonValueKind.Number
                            ? (ushort)stunPortBr.GetInt32()
                            : AdvertisedStunPort,
                        RelayToken = root.TryGetProperty("relayToken", out var relayToken) &&
                                     relayToken.ValueKind == JsonValueKind.String
                            ? relayToken.GetString() ?? string.Empty
                            : string.Empty,
                        RelayPath = root.TryGetProperty("relayPath", out var relayPath) &&
                                    relayPath.ValueKind == JsonValueKind.String
                            ? relayPath.GetString() ?? "/relay"
                            : "/relay",
                        AudioRelayToken = root.TryGetProperty("audioRelayToken", out var audioRelayToken) &&
                                          audioRelayToken.ValueKind == JsonValueKind.String
                            ? audioRelayToken.GetString() ?? string.Empty
                            : string.Empty,
                        AudioRelayPath = root.TryGetProperty("audioRelayPath", out var audioRelayPath) &&
                                         audioRelayPath.ValueKind == JsonValueKind.String
                            ? audioRelayPath.GetString() ?? "/relay-audio"
                            : "/relay-audio",
                        KcpEnabled = root.TryGetProperty("kcpEnabled", out var kcp) &&
                                      kcp.ValueKind == JsonValueKind.True,
                        SamePublicNetwork = root.TryGetProperty("samePublicNetwork", out var sameNet) &&
                                            sameNet.ValueKind == JsonValueKind.True,
                        ChatSupported = root.TryGetProperty("chatSupported", out var chatSupportedEl) &&
                                        chatSupportedEl.ValueKind == JsonValueKind.True,
                        PunchDelayMs = root.TryGetProperty("punchDelayMs", out var punchDelayEl)
                            && punchDelayEl.ValueKind == JsonValueKind.Number
                                ? Math.Clamp(punchDelayEl.GetInt32(), 0, 300)
                                : 0,
                        ViewerRttMs = root.TryGetProperty("viewerRttMs", out var viewerRttEl) && viewerRttEl.ValueKind == JsonValueKind.Number
                            ? viewerRttEl.GetInt32()
                            : 0,
                    };
                    // Recorded before the event is raised, so WaitForMutualSessionReadyAsync
                    // polling from another thread can succeed; a later bridge_ready for the same
                    // session overwrites the peer.
                    _bridgeReadySessions[e.SessionId] = e.PeerDeviceId;
                    BridgeReady?.Invoke(e);
                    break;
                }

                case "chat_signal":
                {
                    // Candidates are kept only when they form an array; the punch delay is clamped
                    // like bridge_ready's.
                    var e = new ChatSignalEventArgs
                    {
                        SessionId = root.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.String
                            ? sid.GetString() ?? string.Empty : string.Empty,
                        FromDeviceId = root.TryGetProperty("fromDeviceId", out var fd) && fd.ValueKind == JsonValueKind.String
                            ? fd.GetString() ?? string.Empty : string.Empty,
                        FromRole = root.TryGetProperty("fromRole", out var fr) && fr.ValueKind == JsonValueKind.String
                            ? fr.GetString() ?? string.Empty : string.Empty,
                        Action = root.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String
                            ? a.GetString() ?? string.Empty : string.Empty,
                        CandidatesJson = root.TryGetProperty("candidates", out var c) && c.ValueKind == JsonValueKind.Array
                            ? c.GetRawText() : "[]",
                        StunHost = root.TryGetProperty("stunHost", out var sh) && sh.ValueKind == JsonValueKind.String
                            ? sh.GetString() ?? string.Empty : AdvertisedStunHost,
                        StunPort = root.TryGetProperty("stunPort", out var sp) && sp.ValueKind == JsonValueKind.Number
                            ? (ushort)sp.GetInt32() : AdvertisedStunPort,
                        SamePublicNetwork = root.TryGetProperty("samePublicNetwork", out var sn) &&
                                            sn.ValueKind == JsonValueKind.True,
                        PunchDelayMs = root.TryGetProperty("punchDelayMs", out var pd) && pd.ValueKind == JsonValueKind.Number
                            ? Math.Clamp(pd.GetInt32(), 0, 300) : 0,
                        Reason = root.TryGetProperty("reason", out var rs) && rs.ValueKind == JsonValueKind.String
                            ? rs.GetString() ?? string.Empty : string.Empty,
                    };
                    // Signals without both a session ID and an action are dropped.
                    if (!string.IsNullOrWhiteSpace(e.SessionId) && !string.IsNullOrWhiteSpace(e.Action))
                        ChatSignalReceived?.Invoke(e);
                    break;
                }

                case "extended_display_invite_reply":
                {
                    // The code may arrive as a string or a number; the spec is parsed with the
                    // same clamps as incoming invites.
                    var e = new ExtendedDisplayInviteReplyEventArgs
                    {
                        InviteId = root.TryGetProperty("inviteId", out var i) && i.ValueKind == JsonValueKind.String
                            ? i.GetString() ?? string.Empty : string.Empty,
                        TargetDeviceId = root.TryGetProperty("targetDeviceId", out var d) && d.ValueKind == JsonValueKind.String
                            ? d.GetString() ?? string.Empty : string.Empty,
                        TargetDeviceName = root.TryGetProperty("targetDeviceName", out var n) && n.ValueKind == JsonValueKind.String
                            ? n.GetString() ?? string.Empty : string.Empty,
                        Accepted = root.TryGetProperty("accepted", out var a) && a.ValueKind == JsonValueKind.True,
                        Code = ReadCodeProperty(root, string.Empty),
                        Reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                            ? r.GetString() ?? string.Empty : string.Empty,
                        DisplaySpec = ParseExtendedDisplaySpec(root, "displaySpec"),
                    };
                    // Replies without an invite ID are dropped.
                    if (!string.IsNullOrWhiteSpace(e.InviteId))
                        ExtendedDisplayInviteReplyReceived?.Invoke(e);
                    break;
                }

                case "relay_auth_result":
                {
                    // Built exactly like VerifyRelayProofAsync's key: uppercase session and exact
                    // channel and route. A result with no matching waiter is ignored, and anything
                    // but ok = true completes the check with false.
                    var key = (
                        (root.GetProperty("sessionId").GetString() ?? "").ToUpperInvariant(),
                        root.GetProperty("channel").GetString() ?? "",
                        root.GetProperty("routeId").GetString() ?? "");
                    if (_relayProofChecks.TryGetValue(key, out var check))
                        check.TrySetResult(root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True);
                    break;
                }

                case "relay_quota":
                    // A server-side quota can only adjust the limit already set for the same
                    // route, never create one.
                    SetRelayBitrate(
                        root.GetProperty("sessionId").GetString() ?? "",
                        root.GetProperty("routeId").GetString() ?? "",
                        root.GetProperty("bitrateKbps").GetInt32(),
                        initial: false);
                    break;

                case "relay_queue":
                {
                    // The session is uppercased for the queue key. A message lacking any of the
                    // four required fields is dropped by the outer catch.
                    string sid = (root.GetProperty("sessionId").GetString() ?? "").ToUpperInvariant();
                    string channel = root.GetProperty("channel").GetString() ?? "";
                    int position = root.GetProperty("position").GetInt32();
                    int total = root.GetProperty("total").GetInt32();
                    // Example: position 3 of 5 passes, and position 6 of 5 or a total above 1000
                    // is dropped. Holding the channel here means a new session is also dropped
                    // once 10 are held.
                    if (sid.Length != 32 ||
                        channel is not ("video" or "audio") ||
                        position < 1 || total < position || total > 1000 ||
                        !HoldRelayChannel(sid, channel))
                        break;
                    long now = Environment.TickCount64;
                    // Prunes entries 135 s or older across all keys on every queue message, which
                    // keeps the map bounded by recent traffic.
                    foreach (var stale in _relayQueues)
                        if (now - stale.Value.Tick >= 135_000)
                            _relayQueues.TryRemove(stale.Key, out _);
                    var status = new RelayQueueStatus(sid, channel, position, total);
                    // At the 512-entry cap the status is not cached, but live waiters still
                    // receive the event.
                    if (_relayQueues.Count < 512)
                        _relayQueues[(sid, channel)] = (status, now);
                    RelayQueueUpdated?.Invoke(status);
                    break;
                }

                case "relay_fallback":
                {
                    // Missing fields get defaults (video channel, relay paths, empty strings), and
                    // relayNode is parsed only when it is an object.
                    var e = new RelayFallbackEventArgs
                    {
                        RouteId = root.TryGetProperty("routeId", out var routeId) && routeId.ValueKind == JsonValueKind.String
                            ? routeId.GetString() ?? string.Empty
                            : string.Empty,
                        Unavailable = root.TryGetProperty("unavailable", out var unavailable) &&
                                      unavailable.ValueKind == JsonValueKind.True,
                        SessionId = root.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.String
                            ? sid.GetString() ?? string.Empty
                            : string.Empty,
                        Channel = root.TryGetProperty("channel", out var channel) && channel.ValueKind == JsonValueKind.String
                            ? channel.GetString() ?? "video"
                            : "video",
                        Node = root.TryGetProperty("relayNode", out var node)
                            ? ParseRelayNode(node) : null,
                        RelayToken = root.TryGetProperty("relayToken", out var token) && token.ValueKind == JsonValueKind.String
                            ? token.GetString() ?? string.Empty
                            : string.Empty,
                        RelayPath = root.TryGetProperty("relayPath", out var path) && path.ValueKind == JsonValueKind.String
                            ? path.GetString() ?? "/relay"
                            : "/relay",
                        AudioRelayToken = root.TryGetProperty("audioRelayToken", out var audioToken) && audioToken.ValueKind == JsonValueKind.String
                            ? audioToken.GetString() ?? string.Empty
                            : string.Empty,
                        AudioRelayPath = root.TryGetProperty("audioRelayPath", out var audioPath) && audioPath.ValueKind == JsonValueKind.String
                            ? audioPath.GetString() ?? "/relay-audio"
                            : "/relay-audio",
                        FromDeviceId = root.TryGetProperty("fromDeviceId", out var fromDeviceId) &&
                                       fromDeviceId.ValueKind == JsonValueKind.String
                            ? fromDeviceId.GetString() ?? string.Empty
                            : string.Empty,
                    };
                    // Only messages with a route ID or the unavailable flag touch the bookkeeping;
                    // others are raised as they came.
                    if (!string.IsNullOrEmpty(e.RouteId) || e.Unavailable)
                    {
                        if (e.Unavailable) ReleaseRelayChannel(e.SessionId, e.Channel);
                        else
                        {
                            // If no slot can be held for this route, subscribers get a local
                            // Unavailable notice instead, and the server's offer is not passed on.
                            if (!HoldRelayChannel(e.SessionId, e.Channel))
                            {
                                RelayFallbackReceived?.Invoke(new RelayFallbackEventArgs
                                {
                                    SessionId = e.SessionId,
                                    Channel = e.Channel,
                                    Unavailable = true,
                                });
                                break;
                            }
                            // The host sends the exact negotiated limit before
                            // requesting the route that consumes it.
                            if (e.Channel == "video" &&
                                root.TryGetProperty("bitrateKbps", out var limit) &&
                                limit.TryGetInt32(out int kbps))
                                SetRelayBitrate(e.SessionId, e.RouteId, kbps, true);
                        }
                        // An answer ends the queued state for this session and channel.
                        _relayQueues.TryRemove((e.SessionId.ToUpperInvariant(), e.Channel), out _);
                        long now = Environment.TickCount64;
                        // Routes 60 s or older are pruned on each route message, matching
                        // LatestRelayRoute's window; at 512 entries new routes are not cached.
                        foreach (var stale in _recentRelayRoutes)
                            if (now - stale.Value.Tick >= 60_000)
                                _recentRelayRoutes.TryRemove(stale.Key, out _);
                        if (_recentRelayRoutes.Count < 512)
                            _recentRelayRoutes[(e.SessionId.ToUpperInvariant(), e.Channel)] = (e, now);
                    }
                    RelayFallbackReceived?.Invoke(e);
                    break;
                }

                case "session_established":
                {
                    // Not validated; missing strings become empty and startedAt becomes 0.
                    var e = new SessionEstablishedEventArgs
                    {
                        SessionId = root.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.String
                            ? sid.GetString() ?? string.Empty
                            : string.Empty,
                        StartedAtUnixMs = root.TryGetProperty("startedAt", out var at) && at.ValueKind == JsonValueKind.Number
                            ? at.GetInt64()
                            : 0L,
                        ClientDeviceId = root.TryGetProperty("clientDeviceId", out var client) && client.ValueKind == JsonValueKind.String
                            ? client.GetString() ?? string.Empty
                            : string.Empty,
                        HostDeviceId = root.TryGetProperty("hostDeviceId", out var host) && host.ValueKind == JsonValueKind.String
                            ? host.GetString() ?? string.Empty
                            : string.Empty,
                    };
                    SessionEstablishedReceived?.Invoke(e);
                    break;
                }

                case "connect_reject":
                {
                    // A missing code becomes "REJECTED"; the cooldown prefers remainingMs over
                    // cooldownMs, as in connect_cooldown.
                    string rejectCode = ReadCodeProperty(root, "REJECTED");
                    int rejectCooldownMs = root.TryGetProperty("remainingMs", out var remainingRejected) && remainingRejected.ValueKind == JsonValueKind.Number
                        ? Math.Max(0, remainingRejected.GetInt32())
                        : root.TryGetProperty("cooldownMs", out var cooldownRejected) && cooldownRejected.ValueKind == JsonValueKind.Number
                            ? Math.Max(0, cooldownRejected.GetInt32())
                            : 0;
                    // The cooldown event fires only for a positive cooldown, with the reject code
                    // as its reason.
                    if (rejectCooldownMs > 0)
                        ConnectCooldownUpdated?.Invoke(rejectCooldownMs, rejectCode);
                    AccountChallengeInfo? challenge = null;
                    if (root.TryGetProperty("challenge", out var chEl) && chEl.ValueKind == JsonValueKind.Object)
                        challenge = JsonSerializer.Deserialize<AccountChallengeInfo>(chEl.GetRawText(), JsonOpts);

                    ConnectRejected?.Invoke(new ConnectRejectEventArgs
                    {
                        SessionId = root.GetProperty("sessionId").GetString() ?? string.Empty,
                        Code = rejectCode,
                        Reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                            ? r.GetString() ?? string.Empty
                            : string.Empty,
                        CooldownMs = rejectCooldownMs,
                        Challenge = challenge,
                    });
                    break;
                }

                case "session_end":
                {
                    string sid = root.TryGetProperty("sessionId", out var sidEl) && sidEl.ValueKind == JsonValueKind.String
                        ? sidEl.GetString() ?? string.Empty
                        : string.Empty;
                    string fromDeviceId = root.TryGetProperty("fromDeviceId", out var fromEl) && fromEl.ValueKind == JsonValueKind.String
                        ? fromEl.GetString() ?? string.Empty
                        : string.Empty;
                    string reason = root.TryGetProperty("reason", out var reasonEl) && reasonEl.ValueKind == JsonValueKind.String
                        ? reasonEl.GetString() ?? "Peer ended session"
                        : "Peer ended session";
                    // peerOffline overrides any reason the server sent.
                    if (root.TryGetProperty("peerOffline", out var peerOfflineEl) &&
                        peerOfflineEl.ValueKind == JsonValueKind.True)
                    {
                        reason = PeerOfflineReason;
                    }

                    int cooldownMs = root.TryGetProperty("remainingMs", out var remainingEl) && remainingEl.ValueKind == JsonValueKind.Number
                        ? Math.Max(0, remainingEl.GetInt32())
                        : root.TryGetProperty("cooldownMs", out var cooldownEl) && cooldownEl.ValueKind == JsonValueKind.Number
                            ? Math.Max(0, cooldownEl.GetInt32())
                            : 0;
                    if (cooldownMs > 0)
                        ConnectCooldownUpdated?.Invoke(cooldownMs, "SESSION_ENDED");
                    // Both queue entries and every held relay channel of the session are cleared
                    // before SessionEnded. That event also cancels WaitForRelayAllocationAsync
                    // waits for this session.
                    _relayQueues.TryRemove((sid.ToUpperInvariant(), "video"), out _);
                    _relayQueues.TryRemove((sid.ToUpperInvariant(), "audio"), out _);
                    ReleaseRelayChannel(sid);
                    SessionEnded?.Invoke(sid, fromDeviceId, reason);
                    break;
                }

                case "error":
                {
                    // A missing code becomes "5001". An error tied to a session also goes out as
                    // ConnectRejected, without a cooldown, so per-session waiters see it; every
                    // error goes to SignalingErrorReceived.
                    var code = ReadCodeProperty(root, "5001");
                    var message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                        ? m.GetString() ?? string.Empty
                        : string.Empty;
                    var sessionId = root.TryGetProperty("sessionId", out var sidEl) && sidEl.ValueKind == JsonValueKind.String
                        ? sidEl.GetString() ?? string.Empty
                        : string.Empty;

                    if (!string.IsNullOrEmpty(sessionId))
                    {
                        ConnectRejected?.Invoke(new ConnectRejectEventArgs
                        {
                            SessionId = sessionId,
                            Code = code,
                            Reason = message,
                        });
                    }

                    SignalingErrorReceived?.Invoke(code, message);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Logged as a warning; the receive loop continues with the next message.
            _log.Warn($"Failed to parse signaling message: {ex.Message}");
        }
    }

    /// <summary>
    /// Allocates the registration gate before the register payload is sent, so
    /// the "registered" ack can always complete it. Any previous gate is failed.
    /// </summary>
    private TaskCompletionSource<bool> BeginPendingRegister()
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_heartbeatLock)
        {
            // Fails any older gate with false so its waiter stops instead of hanging.
            _pendingRegister?.TrySetResult(false);
            _pendingRegister = tcs;
        }

        return tcs;
    }

    private static RelayNodeInfo? ParseRelayNode(JsonElement node)
    {
        // Returns null for anything but an object; each field is trimmed, and missing fields
        // become empty strings.
        if (node.ValueKind != JsonValueKind.Object) return null;
        static string Read(JsonElement value, string key) =>
            value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String
                ? item.GetString()?.Trim() ?? string.Empty
                : string.Empty;
        // Region and city are joined with a middle-dot separator after empty parts and
        // case-insensitive duplicates are removed. Example: region "X" and city "x" give "X". When
        // both are empty, the country is used.
        string location = string.Join(" · ", new[]
        {
            Read(node, "region"), Read(node, "city")
        }.Where(part => part.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        if (location.Length == 0) location = Read(node, "country");
        return new RelayNodeInfo(Read(node, "label"), location, Read(node, "isp"));
    }

    private void CompletePendingRegister(bool registered)
    {
        TaskCompletionSource<bool>? tcs;
        // The slot is emptied under the lock and completed outside it, so a later Begin cannot
        // have its new gate completed by mistake.
        lock (_heartbeatLock)
        {
            tcs = _pendingRegister;
            _pendingRegister = null;
        }

        tcs?.TrySetResult(registered);
    }

    private void ClearPendingRegister(TaskCompletionSource<bool> expected)
    {
        lock (_heartbeatLock)
        {
            // Clears only the gate this waiter owns, so a newer gate set by a later connect
            // survives.
            if (ReferenceEquals(_pendingRegister, expected))
                _pendingRegister = null;
        }
    }

    private TaskCompletionSource<bool> BeginPendingPong()
    {
        // One ping is outstanding at a time; starting a new one fails the previous gate with
        // false.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_heartbeatLock)
        {
            _pendingPong?.TrySetResult(false);
            _pendingPong = tcs;
        }

        return tcs;
    }

    private void CompletePendingPong(bool alive)
    {
        TaskCompletionSource<bool>? tcs;
        // Swapped out under the lock and completed outside it, as for the register gate.
        lock (_heartbeatLock)
        {
            tcs = _pendingPong;
            _pendingPong = null;
        }

        tcs?.TrySetResult(alive);
    }

    private void ClearPendingPong(TaskCompletionSource<bool> expected)
    {
        lock (_heartbeatLock)
        {
            // Clears only the gate passed in, so a pong gate from a newer ping stays.
            if (ReferenceEquals(_pendingPong, expected))
                _pendingPong = null;
        }
    }

    private void MarkHeartbeatAlive()
    {
        // Called both when a pong message arrives and when the heartbeat loop sees the pong;
        // either way the failure count restarts.
        Interlocked.Exchange(ref _consecutiveFailures, 0);
        CompletePendingPong(true);
        // Restores Connected when earlier failures had published Error or Disconnected while the
        // transport stayed registered.
        if (_isTransportRegistered && State != SignalingConnectionState.Connected)
        {
            LastError = string.Empty;
            SetState(SignalingConnectionState.Connected, $"Connected ({ObservedPublicIp})");
        }
    }

    private int RecordFailure(SignalingConnectionState offlineState, string detail)
    {
        // Publishes the offline state only from the third consecutive failure. Example: the first
        // two misses leave the state as it was, and the third sets Error with the detail given.
        int failures = Interlocked.Increment(ref _consecutiveFailures);
        if (failures >= OfflineFailureThreshold)
            SetState(offlineState, detail);
        return failures;
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Losing availability does nothing here; only its return wakes pending waits.
        if (e.IsAvailable)
            NotifyNetworkRecovered();
    }

    /// <summary>An address change wakes pending waits and, while registered,
    /// tells listeners that the local addresses changed.</summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Every address change wakes waits; listeners hear about it only while registered and not
        // disposed.
        NotifyNetworkRecovered();
        if (_isTransportRegistered && Volatile.Read(ref _disposed) == 0)
            NetworkAddressUpdated?.Invoke();
    }

    private void NotifyNetworkRecovered()
    {
        // Does nothing after disposal, since the wake sources may belong to a loop being torn
        // down.
        if (Volatile.Read(ref _disposed) != 0)
            return;

        CancellationTokenSource? reconnect = null, connect = null, heartbeat = null;
        lock (_wakeLock)
        {
            // The backoff wait is always woken, so a redial starts at once.
            reconnect = _reconnectDelayWakeCts;

            // Before registration, only a connect older than the staleness threshold is aborted;
            // after it, the heartbeat delay is cut so the next ping tests the new route right
            // away.
            if (!_isTransportRegistered)
            {
                // Only abort a connect that has been running past the staleness
                // threshold; re-dialing a fresh one is pure churn.
                if (_activeConnectWakeCts is not null &&
                    _activeConnectStartedTickMs > 0 &&
                    Environment.TickCount64 - _activeConnectStartedTickMs >= StaleConnectAbortMinAgeMs)
                    connect = _activeConnectWakeCts;
            }
            else
            {
                heartbeat = _heartbeatWakeCts;
            }
        }

        // Cancelled outside the lock; exceptions, such as from sources already disposed, are
        // ignored.
        try { reconnect?.Cancel(); } catch { }
        try { connect?.Cancel(); } catch { }
        try { heartbeat?.Cancel(); } catch { }
    }

    private async Task DelayWithWakeAsync(TimeSpan delay, bool isHeartbeatWait, CancellationToken ct)
    {
        // Linked to ct so a loop stop also ends the wait; the linked source is what a network wake
        // cancels.
        using var wakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_wakeLock)
        {
            // Publishes the source in the slot for its kind, where NotifyNetworkRecovered can find
            // it.
            if (isHeartbeatWait)
                _heartbeatWakeCts = wakeCts;
            else
                _reconnectDelayWakeCts = wakeCts;
        }

        try
        {
            // A wake ends the wait normally, while a cancelled ct propagates as
            // OperationCanceledException.
            await Task.Delay(delay, wakeCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Adapter transition / manual retry should shorten the wait, not generate a log.
        }
        finally
        {
            lock (_wakeLock)
            {
                // Clears the slot only if it still holds this wait's source, leaving a newer
                // wait's source in place.
                if (isHeartbeatWait && ReferenceEquals(_heartbeatWakeCts, wakeCts))
                    _heartbeatWakeCts = null;
                else if (!isHeartbeatWait && ReferenceEquals(_reconnectDelayWakeCts, wakeCts))
                    _reconnectDelayWakeCts = null;
            }
        }
    }

    private async Task RunHeartbeatLoopAsync(
        ClientWebSocket ws,
        TaskCompletionSource<bool> registerTcs,
        Action markHeartbeatAbort,
        CancellationToken ct)
    {
        // Bound the wait for the register ack; a missing ack aborts the socket.
        using (var regTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // First phase: up to 8 s for the registered ack. A miss counts a failure, sets the
            // abort flag so RunLoopAsync does not count it again, and aborts the socket to end the
            // receive loop.
            regTimeoutCts.CancelAfter(ConnectTimeout);
            bool ok;
            try
            {
                ok = await registerTcs.Task.WaitAsync(regTimeoutCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                ok = false;
            }
            finally
            {
                // The gate is cleared whether the wait succeeded, timed out or was cancelled, but
                // only if it is still this connection's gate.
                ClearPendingRegister(registerTcs);
            }

            if (!ok)
            {
                int failures = RecordFailure(SignalingConnectionState.Error, "Signaling registration timeout");
                _log.Warn($"Signaling registration timed out ({failures}/{OfflineFailureThreshold})");
                markHeartbeatAbort();
                try { ws.Abort(); } catch { }
                return;
            }
        }

        // The first ping always waits the full 15 s; later ones wait 1.5 s while the failure count
        // is above 0.
        bool firstTick = true;
        while (!ct.IsCancellationRequested)
        {
            // Short delay only while the last ping failed; healthy cadence stays at 15 s.
            var delay = firstTick || Volatile.Read(ref _consecutiveFailures) == 0
                ? HeartbeatInterval
                : HeartbeatRetryDelay;
            firstTick = false;
            await DelayWithWakeAsync(delay, true, ct);
            if (ct.IsCancellationRequested)
                break;

            // The gate exists before the ping is sent, so even a very fast pong finds it.
            var pongTcs = BeginPendingPong();
            bool sent;
            try
            {
                // Report the previous RTT to the server.
                int reportedRtt = Volatile.Read(ref _lastSignalingRttMs);
                // rttMs is included only once a valid round trip has been measured.
                sent = reportedRtt > 0
                    ? await SendJsonAsync(ws, new { type = "ping", clientTs = Environment.TickCount64, rttMs = reportedRtt }, ct)
                    : await SendJsonAsync(ws, new { type = "ping", clientTs = Environment.TickCount64 }, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                ClearPendingPong(pongTcs);
                throw;
            }
            catch (Exception ex)
            {
                // A send exception counts as an unsent ping, which aborts the socket below.
                ClearPendingPong(pongTcs);
                sent = false;
                _log.Warn($"Signaling heartbeat send failed: {ex.Message}");
            }

            bool pongReceived = false;
            // A pong must arrive within 5 s of a successful send; a loop stop propagates, while
            // the timeout counts as a miss.
            if (sent)
            {
                using (var pingTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    pingTimeoutCts.CancelAfter(HeartbeatTimeout);
                    try
                    {
                        pongReceived = await pongTcs.Task.WaitAsync(pingTimeoutCts.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        pongReceived = false;
                    }
                    finally
                    {
                        ClearPendingPong(pongTcs);
                    }
                }
            }

            // A pong restores the 15 s cadence because MarkHeartbeatAlive resets the failure
            // count.
            if (pongReceived)
            {
                MarkHeartbeatAlive();
            }
            else
            {
                int failures = RecordFailure(SignalingConnectionState.Error, "Signaling heartbeat timeout");
                _log.Warn($"Signaling heartbeat missed ({failures}/{OfflineFailureThreshold})");
                // An unsent ping aborts at once; unanswered pings abort once failures reach 2.
                // Example: from 0, a miss gives 1 and a 1.5 s retry, and a second miss gives 2,
                // which aborts.
                if (!sent || failures >= OfflineFailureThreshold - 1)
                {
                    markHeartbeatAbort();
                    try { ws.Abort(); } catch { }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Runs one connection per pass until its source is cancelled: dial, register, receive with
    /// heartbeat, tear down, then back off or redial at once. heartbeatAborted marks passes whose
    /// failure the heartbeat already counted, so the close or error that follows is not counted
    /// twice.
    /// </summary>
    private async Task RunLoopAsync(CancellationTokenSource loopCts)
    {
        // Bound connect + register handshake. register_ack must arrive within this window.
        TimeSpan connectTimeout = ConnectTimeout;
        // Declared outside the loop so the heartbeat callback can set it; it is reset at the start
        // of every pass.
        int heartbeatAborted = 0;

        using (loopCts)
        {
            while (!loopCts.IsCancellationRequested)
            {
                heartbeatAborted = 0;
                ClientWebSocket? localWs = null;
                try
                {
                    // Connecting is published only from Disconnected and below the threshold; an
                    // Error state stays visible while retrying.
                    if (State is SignalingConnectionState.Disconnected && Volatile.Read(ref _consecutiveFailures) < OfflineFailureThreshold)
                        SetState(SignalingConnectionState.Connecting, $"Connecting to {_serverUrl}");

                    var uri = new Uri(_serverUrl);
                    // Unsupported IPv6 literals are rejected before ClientWebSocket
                    // creation. Hostnames are resolved to IPv4 addresses only.
                    if (IPAddress.TryParse(uri.DnsSafeHost, out var literalHost) &&
                        literalHost.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // The check applies to the configured URL; ConnectServerStreamAsync
                        // enforces IPv4 again for resolved names.
                        throw new NotSupportedException("Signaling server only supports IPv4.");
                    }
                    using var ws = new ClientWebSocket();
                    localWs = ws;
                    // Protocol-level keep-alive frames, independent of the JSON ping and pong used
                    // for failure counting.
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                    // Pins the handshake to an HTTP/1.1 upgrade; RequestVersionExact forbids
                    // negotiating another version.
                    ws.Options.HttpVersion = HttpVersion.Version11;
                    ws.Options.HttpVersionPolicy = HttpVersionPolicy.RequestVersionExact;
                    // Race the resolved IPv4 addresses instead of walking them one by one.
                    using var httpHandler = new SocketsHttpHandler
                    {
                        Proxy = LocalProxyPolicy.Instance,
                        ConnectCallback = ConnectServerStreamAsync,
                    };
                    // The invoker uses the custom handler so ConnectAsync dials through
                    // ConnectServerStreamAsync.
                    using var httpInvoker = new HttpMessageInvoker(httpHandler);
                    // A separate source per attempt lets a network wake cancel only this connect;
                    // the linked source adds the loop token and the 8 s limit.
                    using var connectCts = new CancellationTokenSource();
                    using var connectLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(loopCts.Token, connectCts.Token);
                    connectLinkedCts.CancelAfter(connectTimeout);
                    // Published with its start tick so NotifyNetworkRecovered can judge how old
                    // the attempt is.
                    lock (_wakeLock)
                    {
                        _activeConnectWakeCts = connectCts;
                        _activeConnectStartedTickMs = Environment.TickCount64;
                    }
                    // Cancels THIS connect, not the whole loop — a network flip
                    // otherwise waits out the ConnectTimeout.
                    try
                    {
                        // A connect cancelled only by a network wake starts the next pass at once,
                        // without counting a failure or waiting out the backoff.
                        await ws.ConnectAsync(uri, httpInvoker, connectLinkedCts.Token);
                    }
                    catch (OperationCanceledException) when (
                        !loopCts.IsCancellationRequested && connectCts.IsCancellationRequested)
                    {
                        // Network wake: a forced abort, not a connect failure — no
                        // failure count, no error state, just a fresh immediate try.
                        continue;
                    }
                    finally
                    {
                        // Clears the slot only if it still holds this attempt's source.
                        lock (_wakeLock)
                        {
                            if (ReferenceEquals(_activeConnectWakeCts, connectCts))
                            {
                                _activeConnectWakeCts = null;
                                _activeConnectStartedTickMs = 0;
                            }
                        }
                    }
                    // The socket is published before the register, so senders and
                    // ReRegisterActiveSocketAsync can use it while flags mark the register as in
                    // flight.
                    _ws = ws;
                    _isTransportRegistered = false;
                    _accountAuthenticated = false;
                    _registerInFlight = true;

                    // The gate exists before the register goes out, so an ack that arrives before
                    // the send returns can complete it.
                    var registerTcs = BeginPendingRegister();

                    var pp = _powerProfile;
                    string deviceIdSnapshot = _deviceId;
                    string ltokenSnapshot = _ltoken;
                    // The ack for this identity may land before SendJsonAsync
                    // returns; remember the stale one instead of clearing it.
                    _previousRegisterDeviceId = _lastRegisterDeviceId;
                    // Same bookkeeping shift as ReRegisterActiveSocketAsync: previous takes last
                    // and last takes this snapshot, so an ack for the earlier ID is recognized as
                    // stale.
                    _lastRegisterDeviceId = deviceIdSnapshot;
                    _lastRegisterLtoken = ltokenSnapshot;
                    _registeredLtoken = ltokenSnapshot;
                    _pendingFallbackDeviceSecret = DeviceIdentity.GenerateDeviceSecret();
                    // A failed register send becomes an IOException, which the catch below counts
                    // as a connection error.
                    if (!await SendJsonAsync(ws, new
                    {
                        type = "register",
                        deviceId = deviceIdSnapshot,
                        deviceSecret = _deviceSecret,
                        fallbackDeviceSecret = _pendingFallbackDeviceSecret,
                        instanceId = _instanceId,
                        supportsDeviceIdReassign = true,
                        deviceName = _deviceName,
                        allowRemote = _allowRemote,
                        allowQuickLaunch = _allowQuickLaunch,
                        clientVersion = AppVersionInfo.Current,
                        os = Environment.OSVersion.VersionString,
                        ltoken = ltokenSnapshot,
                        power = pp is null
                            ? null
                            : new
                            {
                                allowRemotePower = pp.AllowRemotePower,
                                macs = pp.AllowRemotePower ? pp.MacAddresses : new List<string>(),
                                broadcasts = pp.AllowRemotePower ? pp.BroadcastAddresses : new List<string>(),
                                wolReady = pp.AllowRemotePower && pp.WolReady,
                            },
                    }, loopCts.Token))
                    {
                        _registerInFlight = false;
                        throw new IOException("Failed to send register payload");
                    }

                    // Linked to the loop so stopping the loop also stops the heartbeat; cancelled
                    // separately once receiving ends.
                    using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(loopCts.Token);

                    // The heartbeat runs beside the receive loop and can end the connection by
                    // aborting the socket.
                    var pingTask = Task.Run(() =>
                        RunHeartbeatLoopAsync(ws, registerTcs, () => Volatile.Write(ref heartbeatAborted, 1), pingCts.Token),
                        pingCts.Token);

                    Exception? receiveError = null;
                    try
                    {
                        // Returns when the server closes the socket, and throws when the socket is
                        // aborted or the loop is cancelled.
                        await ReceiveLoopAsync(ws, loopCts.Token);
                    }
                    catch (Exception ex)
                    {
                        receiveError = ex;
                    }

                    // The heartbeat is stopped and awaited before a receive error is rethrown, so
                    // no ping outlives its socket.
                    pingCts.Cancel();
                    try
                    {
                        await pingTask;
                    }
                    catch
                    {
                        // ignore ping teardown races
                    }

                    // Rethrown with its original stack so the catch below logs and counts the real
                    // cause.
                    if (receiveError is not null)
                        ExceptionDispatchInfo.Capture(receiveError).Throw();

                    // A clean close counts as a failure unless the heartbeat already counted this
                    // connection.
                    if (!loopCts.IsCancellationRequested && Volatile.Read(ref heartbeatAborted) == 0)
                    {
                        int failures = RecordFailure(SignalingConnectionState.Disconnected, "Signaling connection closed");
                        _log.Warn($"Signaling connection closed ({failures}/{OfflineFailureThreshold})");
                    }
                }
                catch (OperationCanceledException) when (loopCts.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (loopCts.IsCancellationRequested)
                        break;

                    // Skipped when the heartbeat aborted the socket, because that abort is what
                    // made the receive throw and was already counted.
                    if (Volatile.Read(ref heartbeatAborted) == 0)
                    {
                        LastError = ex.Message;
                        int failures = RecordFailure(SignalingConnectionState.Error, ex.Message);
                        _log.Warn($"Signaling connection error ({failures}/{OfflineFailureThreshold}): {ex.Message}");
                    }
                }
                finally
                {
                    // Fails any leftover gates, and resets flags and _ws only if _ws is still this
                    // pass's socket; after a stop or restart they may belong to someone else.
                    CompletePendingRegister(false);
                    CompletePendingPong(false);
                    if (localWs is not null && ReferenceEquals(_ws, localWs))
                    {
                        _isTransportRegistered = false;
                        _accountAuthenticated = false;
                        _registerInFlight = false;
                        Interlocked.CompareExchange(ref _ws, null, localWs);
                    }
                }

                if (loopCts.IsCancellationRequested)
                    break;

                // A heartbeat abort below the threshold redials at once. Example: two misses leave
                // failures at 2, below 3, so no backoff.
                if (Volatile.Read(ref heartbeatAborted) != 0 && Volatile.Read(ref _consecutiveFailures) < OfflineFailureThreshold)
                    continue;

                // Short retry while we haven't yet recorded enough failures to declare Offline.
                TimeSpan backoff = Volatile.Read(ref _consecutiveFailures) < OfflineFailureThreshold
                    ? HeartbeatRetryDelay
                    : ReconnectDelay;
                // Waits 1.5 s before redialing; a network wake shortens the wait, and a loop stop
                // ends the loop.
                try
                {
                    await DelayWithWakeAsync(backoff, false, loopCts.Token);
                }
                catch (OperationCanceledException) when (loopCts.IsCancellationRequested)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Raises StateChanged outside the lock and only on an actual change, so a repeated state with
    /// a new detail reaches no listener.
    /// </summary>
    private void SetState(SignalingConnectionState state, string detail)
    {
        bool changed;
        lock (_stateLock)
        {
            changed = State != state;
            State = state;
        }

        if (changed)
            StateChanged?.Invoke(state, detail);
    }

    /// <summary>
    /// Connects to the signaling host over IPv4 only, racing the resolved
    /// addresses, and records which server address was reached.
    /// </summary>
    private async ValueTask<Stream> ConnectServerStreamAsync(
        SocketsHttpConnectionContext context,
        CancellationToken token)
    {
        // Host and port come from the URL, so the TLS layer above still validates against the
        // hostname while the socket is dialled to an address.
        string hostName = context.DnsEndPoint.Host;
        int port = context.DnsEndPoint.Port;
        IPAddress[] resolved;
        // A literal address must be IPv4; it is used as the single candidate without a DNS lookup.
        if (IPAddress.TryParse(hostName, out IPAddress? literal))
        {
            if (literal.AddressFamily != AddressFamily.InterNetwork)
                throw new NotSupportedException("Signaling server only supports IPv4.");
            resolved = [literal];
        }
        else
        {
            // DNS is restricted to IPv4 results, and an empty answer fails as host-not-found.
            resolved = await Dns.GetHostAddressesAsync(
                hostName, AddressFamily.InterNetwork, token);
            if (resolved.Length == 0)
                throw new SocketException((int)SocketError.HostNotFound);
        }

        // All resolved addresses go to StaggeredTcpConnect with a factory for IPv4 TCP sockets
        // with Nagle disabled.
        Socket socket = await StaggeredTcpConnect.ConnectAsync(
            resolved,
            port,
            () => new Socket(
                AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true,
            },
            token);

        // Records the address actually reached, or empty when the endpoint is not an IP endpoint.
        ResolvedServerIp = (socket.RemoteEndPoint as IPEndPoint)?.Address.ToString()
            ?? string.Empty;
        // The stream owns the socket, so disposing the WebSocket stack also closes it.
        return new NetworkStream(socket, ownsSocket: true);
    }

    public void Dispose()
    {
        // Runs once; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Unsubscribes before stopping so no network event wakes sources during teardown; the send
        // lock is disposed last, after the loop has been cancelled.
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        Stop();
        _sendLock.Dispose();
    }
}
