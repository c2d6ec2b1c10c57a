// STAND-IN (see StandInServer.cs): the signaling WebSocket (root path) and the cloud relay
// WebSockets (/relay, /relay-audio), as SignalingClient, P2PCoordinator and CloudRelayTransport use them.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Osmium.StandInServer;

public sealed partial class StandInServer
{
    private const string StunHost = "127.0.0.1";
    private const int StunPort = 3478;

    private readonly Dictionary<string, Rendezvous> _rendezvous = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string SessionId, string Path), string> _relayTokens = new();
    private readonly Dictionary<(string SessionId, string Path), RelayPair> _relays = new();

    private sealed class Rendezvous
    {
        public string Id = "", ClientId = "", HostId = "";
        public string? ControllerUserId, SameAccountSecret;
        public bool ViewOnly, Established;
        public long StartedAt;
        public JsonElement? ClientCands, ClientAudio, HostCands, HostAudio, ClientCap, HostCap;
        public string? RelayToken, AudioRelayToken;
        public HashSet<string> Confirmed = new();
        public List<Dictionary<string, object?>> History = new();
        public string Peer(string deviceId) => deviceId == HostId ? ClientId : HostId;
    }

    private sealed class RelayPair
    {
        public volatile RelaySide? Host, Client;
    }

    private sealed class RelaySide(WebSocket ws)
    {
        public WebSocket Ws { get; } = ws;
        public SemaphoreSlim Lock { get; } = new(1, 1);
    }

    // ------------------------------------------------------------------ signaling

    private async Task RunSignalingAsync(HttpContext ctx)
    {
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var conn = new Conn(ws, ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "");
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);
                if (r.MessageType != WebSocketMessageType.Text) continue;

                var outbox = new List<(Conn, object)>();
                Conn? replaced = null;
                try
                {
                    using var doc = JsonDocument.Parse(message.ToArray());
                    lock (_gate)
                        replaced = HandleSignal(conn, doc.RootElement, outbox);
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
                {
                    outbox.Add((conn, new { type = "error", code = 4010 /* SignalingProtocolError */, message = ex.Message }));
                }
                replaced?.Ws.Abort();
                await SendAllAsync(outbox);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException) { }
        finally
        {
            var outbox = new List<(Conn, object)>();
            lock (_gate)
                Disconnect(conn, outbox);
            await SendAllAsync(outbox);
        }
    }

    private static string S(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static bool B(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    private static JsonElement? E(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) ? v.Clone() : null;

    /// <summary>Copy of a client message for its peer: target ids dropped, fields added.</summary>
    private static Dictionary<string, object?> Forward(JsonElement root, params (string Name, object? Value)[] add)
    {
        var copy = root.EnumerateObject()
            .Where(p => p.Name is not ("targetDeviceId" or "targetClientDeviceId" or "targetHostDeviceId" or "ltoken"))
            .ToDictionary(p => p.Name, p => (object?)p.Value.Clone());
        foreach (var (name, value) in add)
            copy[name] = value;
        return copy;
    }

    private void Push(List<(Conn, object)> outbox, string deviceId, object message)
    {
        if (Online(deviceId) is { } conn) outbox.Add((conn, message));
    }

    private Conn? Online(string deviceId) => _devices.GetValueOrDefault(NormalizeDeviceId(deviceId))?.Conn;

    private string? UserOfLtoken(string? ltoken) =>
        string.IsNullOrEmpty(ltoken) ? null
            : _sessions.Values.FirstOrDefault(s => s.Ltoken == ltoken && s.LtokenExpires > DateTimeOffset.UtcNow)?.UserId;

    /// <summary>Handles one message under _gate; returns a connection the register replaced, to be aborted.</summary>
    private Conn? HandleSignal(Conn conn, JsonElement m, List<(Conn, object)> outbox)
    {
        var type = S(m, "type");
        var me = conn.DeviceId;
        Rendezvous? rv = _rendezvous.GetValueOrDefault(S(m, "sessionId"));
        bool inSession = rv is not null && (rv.ClientId == me || rv.HostId == me);
        switch (type)
        {
            case "register":
            {
                var id = NormalizeDeviceId(S(m, "deviceId"));
                if (id.Length == 0) id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
                if (conn.DeviceId.Length > 0 && conn.DeviceId != id && _devices.GetValueOrDefault(conn.DeviceId) is { } old && old.Conn == conn)
                {
                    old.Conn = null;
                    QueueDevicesSync(outbox, old.UserId);
                }
                var d = GetOrAddDevice(id);
                var replaced = d.Conn != conn ? d.Conn : null;
                d.Conn = conn;
                conn.DeviceId = id;
                ApplyStatus(d, m, conn.Ip);
                if (S(m, "os") is { Length: > 0 } os) d.Os = os;
                var previousUser = conn.UserId;
                conn.UserId = UserOfLtoken(S(m, "ltoken"));
                if (conn.UserId is not null) d.UserId = conn.UserId;
                outbox.Add((conn, new
                {
                    type = "registered", deviceId = id, accountAuthenticated = conn.UserId is not null,
                    encryptionRequired = false, stunHost = StunHost, stunPort = StunPort, observedIp = conn.Ip,
                    cooldownRemainingMs = 0, guestControllerEnabled = true,
                }));
                outbox.Add((conn, new { type = "service_policy", guestControllerEnabled = true }));
                if (previousUser != conn.UserId) QueueDevicesSync(outbox, previousUser);
                QueueDevicesSync(outbox, d.UserId);
                return replaced;
            }
            case "ping":
                outbox.Add((conn, new { type = "pong", clientTs = E(m, "clientTs") }));
                break;
            case "auth_update":
            {
                var previousUser = conn.UserId;
                conn.UserId = UserOfLtoken(S(m, "ltoken"));
                if (conn.UserId is not null && _devices.TryGetValue(me, out var d)) d.UserId = conn.UserId;
                outbox.Add((conn, new { type = "auth_updated", accountAuthenticated = conn.UserId is not null }));
                if (previousUser != conn.UserId) QueueDevicesSync(outbox, previousUser);
                QueueDevicesSync(outbox, conn.UserId);
                break;
            }
            case "update_status":
                if (_devices.TryGetValue(me, out var device))
                {
                    ApplyStatus(device, m, conn.Ip);
                    QueueDevicesSync(outbox, device.UserId);
                }
                break;
            case "connect_request":
                ConnectRequest(conn, m, outbox);
                break;
            case "connect_challenge" when inSession && rv!.HostId == me:
            {
                var host = _devices[me];
                Push(outbox, rv.ClientId, Forward(m,
                    ("hostDeviceId", me), ("hostName", host.CustomName ?? host.Name),
                    ("controllerUserName", rv.ControllerUserId is { } cu ? _accounts.GetValueOrDefault(cu)?.Username : null),
                    ("encryptionRequired", false), ("sameAccountAuthSecret", rv.SameAccountSecret),
                    ("stunHost", StunHost), ("stunPort", StunPort)));
                break;
            }
            case "connect_auth" when inSession && rv!.ClientId == me:
                StoreCandidates(rv, me, m);
                Push(outbox, rv.HostId, new { type = "connect_auth", sessionId = rv.Id, clientDeviceId = me, authTag = S(m, "authTag") });
                TryBridge(rv, outbox);
                break;
            case "connect_auth_verified" when inSession && rv!.HostId == me:
                StoreCandidates(rv, me, m);
                Push(outbox, rv.ClientId, new
                {
                    type = "connect_auth_verified", sessionId = rv.Id, hostDeviceId = me, webrtc = false, stunHost = StunHost, stunPort = StunPort,
                });
                TryBridge(rv, outbox);
                break;
            case "connect_challenge" or "connect_auth" or "connect_auth_verified":
                outbox.Add((conn, new { type = "error", code = 1013 /* NotFound */, message = "Unknown session", sessionId = S(m, "sessionId") }));
                break;
            case "bridge_candidates" when inSession:
                StoreCandidates(rv!, me, m);
                TryBridge(rv!, outbox);
                break;
            case "relay_fallback" when inSession:
            {
                rv!.RelayToken ??= NewToken();
                rv.AudioRelayToken ??= NewToken();
                _relayTokens[(rv.Id.ToUpperInvariant(), "/relay")] = rv.RelayToken;
                _relayTokens[(rv.Id.ToUpperInvariant(), "/relay-audio")] = rv.AudioRelayToken;
                var offer = new
                {
                    type = "relay_fallback", sessionId = rv.Id, channel = S(m, "channel") == "audio" ? "audio" : "video",
                    relayToken = rv.RelayToken, relayPath = "/relay", audioRelayToken = rv.AudioRelayToken,
                    audioRelayPath = "/relay-audio", fromDeviceId = me,
                };
                outbox.Add((conn, offer));
                if (Online(rv.Peer(me)) is { } peer) outbox.Add((peer, offer));
                break;
            }
            case "session_confirm" when inSession:
                rv!.Confirmed.Add(me);
                if (!rv.Established && rv.Confirmed.Contains(rv.ClientId) && rv.Confirmed.Contains(rv.HostId))
                    Establish(rv, outbox);
                break;
            case "session_end" when inSession:
                if (Online(rv!.Peer(me)) is { } endPeer)
                    outbox.Add((endPeer, new { type = "session_end", sessionId = rv.Id, fromDeviceId = me, reason = S(m, "reason") }));
                EndRendezvous(rv, outbox);
                break;
            case "connect_reject" when inSession && rv!.HostId == me:
                if (Online(rv.ClientId) is { } rejected)
                    outbox.Add((rejected, Forward(m, ("fromDeviceId", me))));
                EndRendezvous(rv, outbox);
                break;
            case "chat_signal" or "webrtc_answer" or "webrtc_ice" when inSession:
                if (Online(rv!.Peer(me)) is { } chatPeer)
                    outbox.Add((chatPeer, Forward(m, ("fromDeviceId", me), ("fromRole", rv.HostId == me ? "host" : "client"))));
                break;
            case "quick_launch_browse_req" or "quick_launch_validate_req" or "quick_launch_start_req" or "quick_launch_cancel":
            {
                var target = _devices.GetValueOrDefault(NormalizeDeviceId(S(m, "targetDeviceId")));
                if (target?.Conn is not null && conn.UserId is not null && target.UserId == conn.UserId)
                    outbox.Add((target.Conn, Forward(m, ("requesterDeviceId", me), ("requesterUserId", conn.UserId))));
                else if (type != "quick_launch_cancel")
                    outbox.Add((conn, new
                    {
                        type = type[..^4] + "_res", requestId = S(m, "requestId"), requesterDeviceId = me, ok = false,
                        code = target?.Conn is null ? 4006 : 2001, // DeviceOffline, Forbidden
                        reason = target?.Conn is null ? "Target device is offline" : "Target device is not on this account",
                    }));
                break;
            }
            case "quick_launch_browse_res" or "quick_launch_validate_res" or "quick_launch_start_res":
                if (Online(S(m, "requesterDeviceId")) is { } requester)
                    outbox.Add((requester, Forward(m, ("fromDeviceId", me))));
                break;
            case "account_force_disconnect" or "account_blacklist_user":
            {
                var target = _devices.GetValueOrDefault(NormalizeDeviceId(S(m, "targetHostDeviceId")));
                if (target is null || conn.UserId is null || target.UserId != conn.UserId) break;
                foreach (var hosted in _rendezvous.Values.Where(v => v.HostId == target.Id).ToList())
                {
                    if (type == "account_blacklist_user" && hosted.ControllerUserId is { } blocked && blocked != conn.UserId
                        && _accounts[conn.UserId].Blacklist.All(b => (string?)b["blocked_user_id"] != blocked))
                        _accounts[conn.UserId].Blacklist.Add(new()
                        {
                            ["blocked_user_id"] = blocked, ["blocked_username"] = _accounts.GetValueOrDefault(blocked)?.Username ?? "",
                            ["created_at"] = NowIso,
                        });
                    foreach (var side in new[] { hosted.HostId, hosted.ClientId })
                        if (Online(side) is { } c)
                            outbox.Add((c, new { type = "session_end", sessionId = hosted.Id, fromDeviceId = me, reason = "Disconnected by the account owner" }));
                    EndRendezvous(hosted, outbox);
                }
                break;
            }
            case "extended_display_invite":
                // An online target gets the invite; an offline one is answered here.
                if (Online(S(m, "targetDeviceId")) is { } invited)
                    outbox.Add((invited, Forward(m, ("fromDeviceId", me))));
                else
                    outbox.Add((conn, new
                    {
                        type = "extended_display_invite_reply", inviteId = S(m, "inviteId"), targetDeviceId = NormalizeDeviceId(S(m, "targetDeviceId")),
                        accepted = false, code = 4006 /* DeviceOffline */, reason = "Target device is offline",
                    }));
                break;
        }
        return null;
    }

    private static void ApplyStatus(Device d, JsonElement m, string ip)
    {
        if (S(m, "deviceName") is { Length: > 0 } name) d.Name = name;
        d.AllowRemote = B(m, "allowRemote");
        d.AllowQuickLaunch = B(m, "allowQuickLaunch");
        d.LastIp = ip;
        d.LastActiveAt = NowMs;
        if (m.TryGetProperty("power", out var p) && p.ValueKind == JsonValueKind.Object)
        {
            d.AllowRemotePower = B(p, "allowRemotePower");
            d.WolReady = B(p, "wolReady");
            d.Macs = p.TryGetProperty("macs", out var macs) && macs.ValueKind == JsonValueKind.Array
                ? macs.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : new();
            d.Broadcasts = p.TryGetProperty("broadcasts", out var bc) && bc.ValueKind == JsonValueKind.Array
                ? bc.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : new();
        }
    }

    private void ConnectRequest(Conn conn, JsonElement m, List<(Conn, object)> outbox)
    {
        var sessionId = S(m, "sessionId");
        var target = _devices.GetValueOrDefault(NormalizeDeviceId(S(m, "targetDeviceId")));
        var controllerUser = UserOfLtoken(S(m, "ltoken")) ?? conn.UserId;
        var hostUser = target?.Conn?.UserId;
        // Codes are the project's OsmiumErrorCode numbers.
        string? Reject(int code, string reason)
        {
            outbox.Add((conn, new { type = "connect_reject", sessionId, code, reason }));
            return null;
        }
        if (sessionId.Length != 32) { Reject(4010, "Invalid session id"); return; } // SignalingProtocolError
        if (_rendezvous.ContainsKey(sessionId)) { Reject(4009, "Session id already in use"); return; } // DuplicateSession
        if (target?.Conn is null) { Reject(4006, "Target device is offline"); return; } // DeviceOffline
        if (target.Id == conn.DeviceId) { Reject(4008, "Cannot connect to this device"); return; } // SelfConnect
        if (hostUser is not null && controllerUser is not null &&
            _accounts.GetValueOrDefault(hostUser)?.Blacklist.Any(b => (string?)b["blocked_user_id"] == controllerUser) == true)
        { Reject(2011, "You are blocked by the owner of this device"); return; } // BlacklistedByHost

        bool sameAccount = B(m, "sameAccountConnect") && controllerUser is not null && controllerUser == hostUser;
        var rv = new Rendezvous
        {
            Id = sessionId, ClientId = conn.DeviceId, HostId = target.Id, ControllerUserId = controllerUser,
            SameAccountSecret = sameAccount ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) : null,
            ViewOnly = B(m, "viewOnly"),
        };
        _rendezvous[sessionId] = rv;
        var client = _devices[conn.DeviceId];
        var controllerAccount = controllerUser is null ? null : _accounts.GetValueOrDefault(controllerUser);
        outbox.Add((target.Conn, new
        {
            type = "incoming_connect", sessionId, clientDeviceId = conn.DeviceId,
            clientName = S(m, "clientName").Length > 0 ? S(m, "clientName") : client.Name,
            clientPublicKey = S(m, "clientPublicKey"),
            controllerUserId = controllerUser, controllerUserName = controllerAccount?.Username,
            controllerDeviceName = client.CustomName ?? client.Name, hostDisplayName = target.CustomName ?? target.Name,
            encryptionRequired = false, enableEncryption = !m.TryGetProperty("enableEncryption", out var enc) || enc.ValueKind != JsonValueKind.False,
            relayOnly = B(m, "relayOnly"), sameAccountVerified = sameAccount, sameAccountAuthSecret = rv.SameAccountSecret,
            viewOnlyRequested = rv.ViewOnly, webrtcRequested = false, candidates = E(m, "candidates"),
            observedClientIp = conn.Ip, stunHost = StunHost, stunPort = StunPort,
        }));
    }

    private static void StoreCandidates(Rendezvous rv, string from, JsonElement m)
    {
        if (!m.TryGetProperty("candidates", out _)) return;
        if (from == rv.HostId)
            (rv.HostCands, rv.HostAudio, rv.HostCap) = (E(m, "candidates"), E(m, "audioCandidates"), E(m, "cap"));
        else
            (rv.ClientCands, rv.ClientAudio, rv.ClientCap) = (E(m, "candidates"), E(m, "audioCandidates"), E(m, "cap"));
    }

    private void TryBridge(Rendezvous rv, List<(Conn, object)> outbox)
    {
        if (rv.ClientCands is null || rv.HostCands is null) return;
        var client = Online(rv.ClientId);
        var host = Online(rv.HostId);
        if (client is null || host is null) return;
        bool Both(string cap) => new[] { rv.ClientCap, rv.HostCap }.All(c =>
            c is { ValueKind: JsonValueKind.Array } arr && arr.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == cap));
        object Ready(string peer, JsonElement? cands, JsonElement? audio) => new
        {
            type = "bridge_ready", sessionId = rv.Id, peerDeviceId = peer, candidates = cands, audioCandidates = audio,
            stunHost = StunHost, stunPort = StunPort, relayPath = "/relay", audioRelayPath = "/relay-audio",
            kcpEnabled = Both("kcp-v1"), samePublicNetwork = client.Ip == host.Ip, chatSupported = Both("chat-v1"), punchDelayMs = 0,
        };
        outbox.Add((client, Ready(rv.HostId, rv.HostCands, rv.HostAudio)));
        outbox.Add((host, Ready(rv.ClientId, rv.ClientCands, rv.ClientAudio)));
    }

    private void Establish(Rendezvous rv, List<(Conn, object)> outbox)
    {
        rv.Established = true;
        rv.StartedAt = NowMs;
        var established = new { type = "session_established", sessionId = rv.Id, startedAt = rv.StartedAt, clientDeviceId = rv.ClientId, hostDeviceId = rv.HostId };
        foreach (var side in new[] { rv.ClientId, rv.HostId })
        {
            if (Online(side) is { } c) outbox.Add((c, established));
            var local = _devices[side];
            var peer = _devices[rv.Peer(side)];
            if (local.UserId is null || !_accounts.TryGetValue(local.UserId, out var account)) continue;
            var record = new Dictionary<string, object?>
            {
                ["id"] = NewId(8), ["session_id"] = rv.Id, ["role"] = side == rv.HostId ? "host" : "controller",
                ["same_account"] = local.UserId == peer.UserId, ["local_device_id"] = local.Id, ["local_device_name"] = local.CustomName ?? local.Name,
                ["peer_device_id"] = peer.Id, ["peer_device_name"] = peer.CustomName ?? peer.Name,
                ["peer_user_name"] = peer.UserId is null ? "" : _accounts.GetValueOrDefault(peer.UserId)?.Username ?? "",
                ["started_at"] = NowIso, ["ended_at"] = null, ["duration_sec"] = 0L, ["view_only"] = rv.ViewOnly, ["in_progress"] = true,
            };
            account.RemoteHistory.Insert(0, record);
            rv.History.Add(record);
        }
        QueueDevicesSync(outbox, _devices[rv.HostId].UserId);
    }

    private void EndRendezvous(Rendezvous rv, List<(Conn, object)> outbox)
    {
        _rendezvous.Remove(rv.Id);
        _relayTokens.Remove((rv.Id.ToUpperInvariant(), "/relay"));
        _relayTokens.Remove((rv.Id.ToUpperInvariant(), "/relay-audio"));
        foreach (var record in rv.History)
        {
            record["ended_at"] = NowIso;
            record["duration_sec"] = (NowMs - rv.StartedAt) / 1000;
            record["in_progress"] = false;
        }
        if (rv.Established) QueueDevicesSync(outbox, _devices[rv.HostId].UserId);
    }

    private void Disconnect(Conn conn, List<(Conn, object)> outbox)
    {
        if (!_devices.TryGetValue(conn.DeviceId, out var d) || d.Conn != conn) return;
        d.Conn = null;
        d.LastActiveAt = NowMs;
        foreach (var rv in _rendezvous.Values.Where(v => v.ClientId == d.Id || v.HostId == d.Id).ToList())
        {
            if (Online(rv.Peer(d.Id)) is { } peer)
                outbox.Add((peer, new { type = "session_end", sessionId = rv.Id, fromDeviceId = d.Id, reason = "Peer went offline", peerOffline = true }));
            EndRendezvous(rv, outbox);
        }
        QueueDevicesSync(outbox, d.UserId);
    }

    // ------------------------------------------------------------------ relay

    private async Task RunRelayAsync(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        var key = (q["sessionId"].ToString().ToUpperInvariant(), ctx.Request.Path.Value!);
        bool isHost = q["role"] == "host";
        RelayPair pair;
        lock (_gate)
        {
            if (!_relayTokens.TryGetValue(key, out var token) || token != q["token"] || !(isHost || q["role"] == "client"))
            {
                ctx.Response.StatusCode = 403;
                return;
            }
            pair = _relays.TryGetValue(key, out var p) ? p : _relays[key] = new RelayPair();
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var me = new RelaySide(ws);
        WebSocket? stale;
        bool bothIn;
        lock (_gate)
        {
            stale = (isHost ? pair.Host : pair.Client)?.Ws;
            if (isHost) pair.Host = me; else pair.Client = me;
            bothIn = pair.Host is not null && pair.Client is not null;
        }
        stale?.Abort();
        _log($"relay {key.Item2} {key.Item1}: {(isHost ? "host" : "client")} joined");
        if (bothIn)
        {
            var ready = Encoding.UTF8.GetBytes("{\"type\":\"relay_peer_ready\",\"flowControl\":false}");
            foreach (var side in new[] { pair.Host, pair.Client })
                await RelaySendAsync(side, ready, WebSocketMessageType.Text);
        }

        var buffer = new byte[256 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                int length = 0;
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), ctx.RequestAborted);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    length += r.Count;
                } while (!r.EndOfMessage && length < buffer.Length);
                // Only binary batches are relayed; flow control is off, so no relay_ack text arrives.
                if (r.MessageType == WebSocketMessageType.Binary)
                    await RelaySendAsync(isHost ? pair.Client : pair.Host, buffer.AsMemory(0, length), WebSocketMessageType.Binary);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException) { }
        finally
        {
            RelaySide? peer;
            lock (_gate)
            {
                peer = isHost ? pair.Client : pair.Host;
                if (isHost && pair.Host?.Ws == ws) pair.Host = null;
                if (!isHost && pair.Client?.Ws == ws) pair.Client = null;
                if (pair.Host is null && pair.Client is null) _relays.Remove(key);
            }
            // The peer learns the relay is gone by its socket closing.
            peer?.Ws.Abort();
        }
    }

    private static async Task RelaySendAsync(RelaySide? s, ReadOnlyMemory<byte> data, WebSocketMessageType type)
    {
        if (s is null) return;
        await s.Lock.WaitAsync();
        try
        {
            if (s.Ws.State == WebSocketState.Open)
                await s.Ws.SendAsync(data, type, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or IOException or OperationCanceledException) { }
        finally { s.Lock.Release(); }
    }
}
