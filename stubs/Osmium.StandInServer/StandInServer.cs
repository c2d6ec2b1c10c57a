// STAND-IN: this program stands in for the Osmium cloud services, which can't be had here:
//   * the account API (HTTP, `{ok, code, data}` envelope, stoken/ltoken sessions),
//   * the signaling server (WebSocket at the root path),
//   * the cloud relay (WebSockets at /relay and /relay-audio).
// As the client expects (AccountService.GetServiceBaseUri), all three share one host and port.
// Everything is kept in memory and every answer is computed from the request and that memory.
// A code that would be e-mailed is kept in memory and written to the log; tests read it through
// LastMailedCode. Tests start it in-process with StartAsync(0); Main runs it standalone.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Osmium.StandInServer;

public sealed partial class StandInServer : IAsyncDisposable
{
    private const int LtokenLifetimeSeconds = 900;
    private const int StokenLifetimeSeconds = 30 * 24 * 3600;

    private readonly object _gate = new();
    private readonly Action<string> _log;
    private WebApplication _app = null!;

    private readonly Dictionary<string, Account> _accounts = new();
    private readonly Dictionary<string, Device> _devices = new();
    private readonly Dictionary<string, AuthSession> _sessions = new(); // by stoken
    private readonly Dictionary<(string Purpose, string Key), string> _codes = new();
    private readonly ConcurrentDictionary<string, string> _mailed = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Dictionary<string, object?>> _announcements = new();

    private int Port { get; set; }
    private Uri BaseUrl => new($"http://127.0.0.1:{Port}/");
    public Uri SignalingUrl => new($"ws://127.0.0.1:{Port}");

    /// <summary>OAuth providers offered by /api/auth/oauth/providers; the stand-in plays each one.</summary>
    private static readonly List<string> OAuthProviders = new() { "google" };

    /// <summary>The release GET /api/update reports (null: none).</summary>
    public (string Version, string Notes, string DownloadUrl)? LatestRelease { get; set; }

    private StandInServer(Action<string> log) => _log = log;

    public static async Task<StandInServer> StartAsync(int port = 0, Action<string>? log = null)
    {
        var server = new StandInServer(log ?? (line => Console.WriteLine("[stand-in] " + line)));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Unlike the cloud services it stands in for, this listens only on the loopback interface,
        // so only clients on the same machine can reach it.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        app.Use(async (ctx, next) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                await next();
                return;
            }
            switch (ctx.Request.Path.Value)
            {
                case "/" or "":
                    await server.RunSignalingAsync(ctx);
                    break;
                case "/relay":
                case "/relay-audio":
                    await server.RunRelayAsync(ctx);
                    break;
                default:
                    ctx.Response.StatusCode = 404;
                    break;
            }
        });
        server.MapAccountApi(app);
        server._app = app;
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.Port = new Uri(address).Port;
        server._log($"listening on {server.BaseUrl} (signaling {server.SignalingUrl})");
        return server;
    }

    public static async Task Main(string[] args)
    {
        int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8080;
        // A second argument names a JSON file read here, before the server listens, so a malformed
        // file stops the start: {"announcements": [{"id", "title", "content", "important",
        // "close_delay_sec"}, ...], "release": {"version", "notes", "download_url"}}. An announcement
        // without an id gets a new one.
        var announcements = new List<(string Id, string Title, string Content, bool Important, int Delay)>();
        (string, string, string)? latest = null;
        if (args.Length > 1)
        {
            using var content = JsonDocument.Parse(File.ReadAllText(args[1]));
            var root = content.RootElement;
            if (root.TryGetProperty("announcements", out var list))
                foreach (var a in list.EnumerateArray())
                    announcements.Add((S(a, "id"), S(a, "title"), S(a, "content"), B(a, "important"),
                        a.TryGetProperty("close_delay_sec", out var delay) ? delay.GetInt32() : 0));
            if (root.TryGetProperty("release", out var release) && release.ValueKind == JsonValueKind.Object)
                latest = (S(release, "version"), S(release, "notes"), S(release, "download_url"));
        }
        await using var server = await StartAsync(port);
        foreach (var a in announcements)
            await server.AddAnnouncementAsync(a.Title, a.Content, a.Important, a.Delay, a.Id);
        server.LatestRelease = latest;
        // Ctrl+C or SIGTERM stops the host (its console lifetime).
        await server._app.WaitForShutdownAsync();
    }

    public async ValueTask DisposeAsync()
    {
        List<Conn> conns;
        lock (_gate)
            conns = _devices.Values.Select(d => d.Conn).OfType<Conn>().ToList();
        foreach (var c in conns)
            c.Ws.Abort();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>The last code "mailed" to the address, or null.</summary>
    public string? LastMailedCode(string email) => _mailed.TryGetValue(email.Trim(), out var code) ? code : null;

    /// <summary>Makes every issued ltoken invalid, so the next authenticated call draws a 403.</summary>
    public void ExpireLtokens()
    {
        lock (_gate)
            foreach (var s in _sessions.Values)
                s.LtokenExpires = DateTimeOffset.MinValue;
    }

    /// <summary>Adds an announcement served by /api/announcements/active and pushes it to every connected device.</summary>
    public async Task<string> AddAnnouncementAsync(string title, string content, bool important = false, int closeDelaySec = 0, string id = "")
    {
        var a = new Dictionary<string, object?>
        {
            ["id"] = id.Length > 0 ? id : NewId(8), ["title"] = title, ["content"] = content,
            ["important"] = important, ["close_delay_sec"] = closeDelaySec,
            ["created_at"] = DateTimeOffset.UtcNow.ToString("o"),
        };
        List<(Conn, object)> outbox;
        lock (_gate)
        {
            _announcements.Add(a);
            outbox = _devices.Values.Select(d => d.Conn).OfType<Conn>()
                .Select(c => (c, (object)new { type = "announcement_push", announcements = new[] { a } })).ToList();
        }
        await SendAllAsync(outbox);
        return (string)a["id"]!;
    }

    // ------------------------------------------------------------------ state

    private sealed class Account
    {
        public string Id = NewId(12);
        public string Email = "";
        public string Username = "";
        public string? Password;
        public string RecoveryEmail = "";
        public string? AvatarData;
        public string? TwoFaSecret;
        public bool Locked;
        public string? LockedAt;
        public HashSet<string> OAuth = new(); // "provider:subject"
        public List<Dictionary<string, object?>> Blacklist = new();
        public List<Dictionary<string, object?>> LoginKeys = new(); // with "key" kept server side
        public List<Dictionary<string, object?>> QuickLaunchApps = new();
        public List<Dictionary<string, object?>> LoginHistory = new();
        public List<Dictionary<string, object?>> RemoteHistory = new();
    }

    private sealed class Device
    {
        public string Id = "";
        public string? UserId;
        public string Name = "";
        public string? CustomName;
        public string Os = "Windows";
        public string LastIp = "";
        public bool AllowRemote, AllowQuickLaunch, AllowRemotePower, WolReady;
        public List<string> Macs = new(), Broadcasts = new();
        public long LastActiveAt;
        public Conn? Conn;
    }

    private sealed class AuthSession
    {
        public string Stoken = NewToken();
        public string UserId = "";
        public string DeviceId = "";
        public string Ltoken = "";
        public DateTimeOffset LtokenExpires;
    }

    // ------------------------------------------------------------------ helpers

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    private static string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    private static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static string NowIso => DateTimeOffset.UtcNow.ToString("o");
    private static bool SameText(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    private static string NormalizeDeviceId(string? raw) =>
        new string((raw ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>"Mails" a code: keeps it for (purpose, key) and logs it. Caller holds _gate.</summary>
    private void Mail(string address, string purpose, string key)
    {
        var code = NewCode();
        _codes[(purpose, key.ToLowerInvariant())] = code;
        _mailed[address.Trim()] = code;
        _log($"mail to {address}: {purpose} code {code}");
    }

    /// <summary>Checks and consumes a mailed code. Caller holds _gate.</summary>
    private bool TakeCode(string purpose, string key, string? code)
    {
        var k = (purpose, key.ToLowerInvariant());
        if (!_codes.TryGetValue(k, out var expected) || expected != code?.Trim())
            return false;
        _codes.Remove(k);
        return true;
    }

    private Account? FindByEmail(string? email) =>
        string.IsNullOrWhiteSpace(email) ? null : _accounts.Values.FirstOrDefault(a => SameText(a.Email, email));

    private static string Mask(string email)
    {
        int at = email.IndexOf('@');
        return at <= 1 ? email : email[0] + new string('*', at - 1) + email[at..];
    }

    // RFC 6238 TOTP (SHA-1, 30 s, 6 digits) over a base32 secret, with one step of drift.
    private static string NewTotpSecret()
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        return new string(RandomNumberGenerator.GetBytes(32).Select(b => alphabet[b % 32]).ToArray());
    }

    public static string ComputeTotp(string base32Secret, DateTimeOffset time)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bits = string.Concat(base32Secret.TrimEnd('=').ToUpperInvariant()
            .Select(c => Convert.ToString(alphabet.IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = BitConverter.GetBytes(time.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        int offset = hash[^1] & 0x0F;
        int value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    private static bool VerifyTotp(string? secret, string? code) =>
        secret is not null && code is not null &&
        new[] { -30, 0, 30 }.Any(d => ComputeTotp(secret, DateTimeOffset.UtcNow.AddSeconds(d)) == code.Trim());

    // ------------------------------------------------------------------ DTO shapes

    private Dictionary<string, object?> Profile(Account a) => new()
    {
        ["user_id"] = a.Id,
        ["email"] = a.Email,
        ["recovery_email"] = a.RecoveryEmail,
        ["username"] = a.Username,
        ["avatar_data"] = a.AvatarData,
        ["has_email"] = a.Email.Length > 0,
        ["has_recovery_email"] = a.RecoveryEmail.Length > 0,
        ["has_password"] = a.Password is not null,
        ["two_fa_enabled"] = a.TwoFaSecret is not null,
        ["account_status"] = a.Locked ? "locked" : "active",
        ["locked"] = a.Locked,
        ["locked_at"] = a.LockedAt,
    };

    private void IssueLtoken(AuthSession s)
    {
        s.Ltoken = NewToken();
        s.LtokenExpires = DateTimeOffset.UtcNow.AddSeconds(LtokenLifetimeSeconds);
    }

    /// <summary>Signs the device into the account and returns AccountLoginSessionData. Caller holds _gate.</summary>
    private Dictionary<string, object?> Login(Account a, DevInfo dev, List<(Conn, object)> outbox, string eventType)
    {
        var deviceId = NormalizeDeviceId(dev.DeviceId);
        if (deviceId.Length > 0)
        {
            var d = GetOrAddDevice(deviceId);
            d.UserId = a.Id;
            if (dev.DeviceName.Length > 0) d.Name = dev.DeviceName;
            if (dev.Os.Length > 0) d.Os = dev.Os;
            d.LastIp = dev.Ip;
            d.LastActiveAt = NowMs;
        }
        var s = new AuthSession { UserId = a.Id, DeviceId = deviceId };
        IssueLtoken(s);
        _sessions[s.Stoken] = s;
        a.LoginHistory.Insert(0, new()
        {
            ["id"] = NewId(8), ["device_id"] = deviceId, ["device_name"] = dev.DeviceName,
            ["os_version"] = dev.Os, ["ip"] = dev.Ip, ["event_type"] = eventType, ["created_at"] = NowIso,
        });
        QueueDevicesSync(outbox, a.Id);
        var data = Profile(a);
        data["device_id"] = deviceId;
        data["stoken"] = s.Stoken;
        data["stoken_expires_in"] = StokenLifetimeSeconds;
        data["ltoken"] = s.Ltoken;
        data["ltoken_expires_in"] = LtokenLifetimeSeconds;
        return data;
    }

    private Device GetOrAddDevice(string id)
    {
        if (!_devices.TryGetValue(id, out var d))
            _devices[id] = d = new Device { Id = id, Name = id };
        return d;
    }

    private object DeviceDto(Device d)
    {
        var live = _rendezvous.Values.FirstOrDefault(v => v.HostId == d.Id && v.Established);
        var controller = live is null ? null : _devices.GetValueOrDefault(live.ClientId);
        var controllerUser = controller?.UserId is { } uid ? _accounts.GetValueOrDefault(uid) : null;
        return new Dictionary<string, object?>
        {
            ["device_id"] = d.Id,
            ["device_name"] = string.IsNullOrWhiteSpace(d.CustomName) ? d.Name : d.CustomName,
            ["raw_device_name"] = d.Name,
            ["custom_name"] = d.CustomName,
            ["os_version"] = d.Os,
            ["last_ip"] = d.LastIp,
            ["is_online"] = d.Conn is not null,
            ["wol_macs"] = d.Macs,
            ["wol_broadcasts"] = d.Broadcasts,
            ["allow_remote"] = d.AllowRemote,
            ["allow_remote_power"] = d.AllowRemotePower,
            ["allow_quick_launch"] = d.AllowQuickLaunch,
            ["wol_ready"] = d.WolReady,
            ["is_being_controlled"] = live is not null,
            ["active_session_id"] = live?.Id,
            ["controller_user_id"] = controllerUser?.Id,
            ["controller_user_name"] = controllerUser?.Username,
            ["controller_device_id"] = controller?.Id,
            ["controller_device_name"] = controller?.Name,
            ["session_started_at"] = live?.StartedAt ?? 0,
            ["last_active_at"] = d.LastActiveAt,
        };
    }

    private List<object> AccountDevices(string userId) =>
        _devices.Values.Where(d => d.UserId == userId).OrderBy(d => d.Id).Select(DeviceDto).ToList();

    /// <summary>Queues account_devices_sync to every connected device of the account. Caller holds _gate.</summary>
    private void QueueDevicesSync(List<(Conn, object)> outbox, string? userId)
    {
        if (userId is null) return;
        var devices = AccountDevices(userId);
        foreach (var d in _devices.Values.Where(d => d.UserId == userId && d.Conn?.UserId == userId))
            outbox.Add((d.Conn!, new { type = "account_devices_sync", devices }));
    }

    private static async Task SendAllAsync(List<(Conn Conn, object Message)> outbox)
    {
        foreach (var (conn, message) in outbox)
            await conn.SendAsync(message);
    }

    private sealed class Conn(WebSocket ws, string ip)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        public WebSocket Ws { get; } = ws;
        public string Ip { get; } = ip;
        public string DeviceId = "";
        public string? UserId;

        public async Task SendAsync(object message)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
            await _send.WaitAsync();
            try
            {
                if (Ws.State == WebSocketState.Open)
                    await Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or IOException or OperationCanceledException) { }
            finally { _send.Release(); }
        }
    }
}
