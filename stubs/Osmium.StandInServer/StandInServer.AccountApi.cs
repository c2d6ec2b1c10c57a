// STAND-IN (see StandInServer.cs): the account HTTP API as AccountService and the app call it.
using System.Text;
using System.Text.Json;

namespace Osmium.StandInServer;

public sealed partial class StandInServer
{
    private readonly Dictionary<string, (string UserId, DevInfo Login)> _twoFaPending = new();
    private readonly Dictionary<string, string> _twoFaSetups = new(); // setup_token -> "userId:secret"
    private readonly Dictionary<string, string> _recoveryTokens = new(); // token -> user id
    private readonly Dictionary<string, Flow> _qrFlows = new();
    private readonly Dictionary<string, Flow> _oauthFlows = new();
    private readonly Dictionary<string, Challenge> _challenges = new();

    private sealed class Flow
    {
        public string Id = NewId(16);
        public string Secret = NewToken();
        public string State = "pending";
        public string Provider = "";
        public string? BindUserId;       // OAuth bind flows
        public string? ScannedBy;        // QR flows: the account of the phone that scanned
        public DevInfo? Login;           // the device that asked to be signed in
        public Dictionary<string, object?>? Session;
        public string? TwoFaToken;
        public int FailCode;
        public DateTimeOffset Expires = DateTimeOffset.UtcNow.AddMinutes(5);
    }

    /// <summary>A send-code call held behind a captcha until its page is solved.</summary>
    private sealed class Challenge
    {
        public string Id = NewId(16);
        public string Secret = NewToken();
        public bool Solved;
        public Req Held = null!;
        public Func<Req, Reply> Call = null!;
        public DateTimeOffset Expires = DateTimeOffset.UtcNow.AddMinutes(5);
    }

    private sealed record DevInfo(string DeviceId, string DeviceName, string Os, string Ip);
    private sealed record Reply(int Status, bool Ok, int Code, object? Data);
    private static Reply Ok(object? data = null) => new(200, true, 0, data ?? new { });
    private static Reply Fail(int code, int status = 400, object? data = null) => new(status, false, code, data);

    private sealed class Req
    {
        public JsonElement Body;
        public HttpContext Http = null!;
        public string Ip = "";
        public List<(Conn, object)> Out = new();
        public Account Account = null!;
        public AuthSession Session = null!;

        public string Str(string name) =>
            Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!.Trim() : Http.Request.Query[name].ToString().Trim();
        public string? Raw(string name) =>
            Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        public bool Bool(string name) =>
            Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        public DevInfo Dev => new(Str("device_id"), Str("device_name"), Str("os_version"), Ip);
        public string Header(string name) => Http.Request.Headers[name].ToString();
    }

    private void Map(WebApplication app, string method, string path, bool auth, Func<Req, Reply> handler)
    {
        app.MapMethods(path, new[] { method }, async (HttpContext ctx) =>
        {
            var req = new Req { Http = ctx, Ip = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "" };
            if (ctx.Request.ContentLength is > 0 || ctx.Request.Headers.TransferEncoding.Count > 0)
            {
                try { req.Body = (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement; }
                catch (JsonException) { return Results.Text("{\"ok\":false,\"code\":1001,\"data\":null}", "application/json", Encoding.UTF8, 400); }
            }
            Reply reply;
            lock (_gate)
                reply = auth && !Authenticate(req) ? Fail(2001, 403) : handler(req);
            await SendAllAsync(req.Out);
            var json = JsonSerializer.Serialize(new { ok = reply.Ok, code = reply.Code, data = reply.Data });
            return Results.Text(json, "application/json", Encoding.UTF8, reply.Status);
        });
    }

    private bool Authenticate(Req r)
    {
        var ltoken = r.Header("X-LToken");
        var s = _sessions.Values.FirstOrDefault(s => ltoken.Length > 0 && s.Ltoken == ltoken);
        if (s is null || s.LtokenExpires <= DateTimeOffset.UtcNow || !_accounts.TryGetValue(s.UserId, out var a))
            return false;
        r.Session = s;
        r.Account = a;
        return true;
    }

    /// <summary>Code for a password check: null when it passes (or the account has none).</summary>
    private static Reply? CheckPassword(Account a, string? password) =>
        a.Password is null || a.Password == password ? null : Fail(2002, 401);

    private void MapAccountApi(WebApplication app)
    {
        // ---------------------------------------------------------------- registration and login
        Map(app, "GET", "/api/auth/registration-config", false, _ => Ok(new { enabled = true, verify_email = true }));
        Map(app, "POST", "/api/auth/register/send-code", false, r =>
        {
            var email = r.Str("email");
            if (!email.Contains('@')) return Fail(1004);
            if (FindByEmail(email) is not null) return Fail(2003, 409);
            Mail(email, "register", email);
            return Ok(new { expires_in = 600 });
        });
        Map(app, "POST", "/api/auth/register/confirm", false, r =>
        {
            var email = r.Str("email");
            var password = r.Raw("password") ?? "";
            if (FindByEmail(email) is not null) return Fail(2003, 409);
            if (password.Length is < 8 or > 128) return Fail(1005);
            if (r.Str("username").Length == 0) return Fail(1007);
            if (!TakeCode("register", email, r.Str("code"))) return Fail(1006);
            var a = new Account { Email = email, Username = r.Str("username"), Password = password };
            _accounts[a.Id] = a;
            return Ok(Login(a, r.Dev, r.Out, "register"));
        });
        Map(app, "POST", "/api/auth/login", false, r =>
        {
            var a = FindByEmail(r.Str("email"));
            if (a is null || a.Password is null || a.Password != r.Raw("password")) return Fail(2002, 401);
            return LoginOrTwoFa(a, r.Dev, r.Out, "password_login");
        });
        Map(app, "POST", "/api/auth/login/2fa/verify", false, r =>
        {
            if (!_twoFaPending.TryGetValue(r.Str("two_fa_token"), out var pending) || !_accounts.TryGetValue(pending.UserId, out var a))
                return Fail(3020, 401);
            if (!VerifyTotp(a.TwoFaSecret, r.Str("code"))) return Fail(3019, 401);
            if (a.Locked) return Fail(2005, 423);
            _twoFaPending.Remove(r.Str("two_fa_token"));
            return Ok(Login(a, pending.Login, r.Out, "two_fa_login"));
        });
        Map(app, "POST", "/api/auth/login/key", false, r =>
        {
            var key = r.Str("login_key");
            var a = _accounts.Values.FirstOrDefault(a => a.LoginKeys.Any(k => key.Length > 0 && (string?)k["key"] == key));
            if (a is null) return Fail(2019, 401);
            if (a.Locked) return Fail(2005, 423);
            a.LoginKeys.First(k => (string?)k["key"] == key)["last_used_at"] = NowMs;
            return Ok(Login(a, r.Dev, r.Out, "login_key_login"));
        });
        Map(app, "POST", "/api/auth/ltoken", false, r =>
        {
            if (!_sessions.TryGetValue(r.Header("X-SToken"), out var s) || !_accounts.TryGetValue(s.UserId, out var a))
                return Fail(2001, 403);
            IssueLtoken(s);
            var data = Profile(a);
            data["device_id"] = s.DeviceId;
            data["ltoken"] = s.Ltoken;
            data["expires_in"] = LtokenLifetimeSeconds;
            return Ok(data);
        });
        Map(app, "POST", "/api/auth/logout", true, r =>
        {
            var ended = r.Bool("revoke_all")
                ? _sessions.Values.Where(s => s.UserId == r.Account.Id).ToList()
                : new List<AuthSession> { r.Session };
            foreach (var s in ended)
            {
                _sessions.Remove(s.Stoken);
                if (s != r.Session && _devices.GetValueOrDefault(s.DeviceId)?.Conn is { } c)
                    r.Out.Add((c, new { type = "account_revoked", reason = "Signed out on all devices" }));
            }
            return Ok();
        });

        // ---------------------------------------------------------------- recovery
        Map(app, "POST", "/api/auth/recovery/lookup", false, r =>
        {
            var email = r.Str("email");
            var a = FindByEmail(email) ?? _accounts.Values.FirstOrDefault(a => SameText(a.RecoveryEmail, email));
            if (a is null) return Fail(2004, 404);
            var token = NewToken();
            _recoveryTokens[token] = a.Id;
            var channels = new List<object> { new { channel = "primary", masked = Mask(a.Email) } };
            if (a.RecoveryEmail.Length > 0) channels.Add(new { channel = "recovery", masked = Mask(a.RecoveryEmail) });
            return Ok(new { recovery_token = token, expires_in = 600, channels });
        });
        Map(app, "POST", "/api/auth/reset-password/send-code", false, Challenged(r =>
        {
            if (!_recoveryTokens.TryGetValue(r.Str("recovery_token"), out var uid) || !_accounts.TryGetValue(uid, out var a)) return Fail(3021, 401);
            var address = r.Str("channel") == "recovery" ? a.RecoveryEmail : a.Email;
            if (address.Length == 0) return Fail(2020);
            if (!SameText(address, r.Str("confirm_email"))) return Fail(2008);
            Mail(address, "reset-password", a.Id);
            return Ok(new { expires_in = 600 });
        }));
        Map(app, "POST", "/api/auth/reset-password/confirm", false, r =>
        {
            if (!_recoveryTokens.TryGetValue(r.Str("recovery_token"), out var uid) || !_accounts.TryGetValue(uid, out var a)) return Fail(3021, 401);
            var password = r.Raw("new_password") ?? "";
            if (password.Length is < 8 or > 128) return Fail(1005);
            if (!TakeCode("reset-password", a.Id, r.Str("code"))) return Fail(1006);
            a.Password = password;
            _recoveryTokens.Remove(r.Str("recovery_token"));
            return Ok();
        });
        Map(app, "POST", "/api/auth/recovery-login/send-code", false, Challenged(r =>
        {
            if (!_recoveryTokens.TryGetValue(r.Str("recovery_token"), out var uid) || !_accounts.TryGetValue(uid, out var a)) return Fail(3021, 401);
            if (a.RecoveryEmail.Length == 0) return Fail(2020);
            if (!SameText(a.RecoveryEmail, r.Str("confirm_email"))) return Fail(2008);
            Mail(a.RecoveryEmail, "recovery-login", a.Id);
            return Ok(new { expires_in = 600 });
        }));
        Map(app, "POST", "/api/auth/recovery-login/confirm", false, r =>
        {
            if (!_recoveryTokens.TryGetValue(r.Str("recovery_token"), out var uid) || !_accounts.TryGetValue(uid, out var a)) return Fail(3021, 401);
            if (!TakeCode("recovery-login", a.Id, r.Str("code"))) return Fail(1006);
            _recoveryTokens.Remove(r.Str("recovery_token"));
            return Ok(Login(a, r.Dev, r.Out, "recovery_login"));
        });

        // ---------------------------------------------------------------- QR login
        Map(app, "POST", "/api/auth/qr/create", false, r =>
        {
            var f = new Flow { Login = r.Dev, Expires = DateTimeOffset.UtcNow.AddMinutes(2) };
            _qrFlows[f.Id] = f;
            return Ok(new
            {
                qr_id = f.Id, poll_secret = f.Secret, qr_url = $"osmium://qr-login?id={f.Id}",
                poll_url = $"/api/auth/qr/status?qr_id={f.Id}", expires_in = 120,
                expires_at = f.Expires.ToUnixTimeMilliseconds(), poll_interval_ms = 1500,
            });
        });
        Map(app, "GET", "/api/auth/qr/status", false, r =>
        {
            if (!_qrFlows.TryGetValue(r.Str("qr_id"), out var f) || f.Secret != r.Header("X-QR-Poll-Secret")) return Fail(3013, 404);
            if (f.State == "cancelled") return Fail(3016, 410);
            if (f.Expires <= DateTimeOffset.UtcNow) return Fail(3011, 410);
            var scanner = f.ScannedBy is { } uid ? _accounts.GetValueOrDefault(uid) : null;
            var reply = Ok(new
            {
                state = f.State, expires_in = (int)(f.Expires - DateTimeOffset.UtcNow).TotalSeconds,
                username = scanner?.Username, avatar_data = scanner?.AvatarData, session = f.Session,
            });
            // Once the desktop has shown the scan, it waits for the phone to confirm; a confirmed
            // session is handed out once.
            if (f.State == "scanned") f.State = "awaiting_confirm";
            else if (f.State == "confirmed") _qrFlows.Remove(f.Id);
            return reply;
        });
        Map(app, "POST", "/api/auth/qr/cancel", false, r =>
        {
            if (!_qrFlows.TryGetValue(r.Str("qr_id"), out var f) || f.Secret != r.Header("X-QR-Poll-Secret")) return Fail(3013, 404);
            f.State = "cancelled";
            return Ok();
        });
        // The phone's side: a signed-in device scans the QR id, then confirms, which signs the
        // desktop that created it into the phone's account.
        Map(app, "POST", "/api/account/qr/scan", true, r =>
        {
            if (!_qrFlows.TryGetValue(r.Str("qr_id"), out var f) || f.Expires <= DateTimeOffset.UtcNow) return Fail(3012, 404);
            if (f.State != "pending") return Fail(3014, 409);
            f.State = "scanned";
            f.ScannedBy = r.Account.Id;
            return Ok();
        });
        Map(app, "POST", "/api/account/qr/confirm", true, r =>
        {
            if (!_qrFlows.TryGetValue(r.Str("qr_id"), out var f) || f.Expires <= DateTimeOffset.UtcNow) return Fail(3012, 404);
            if (f.State is not ("scanned" or "awaiting_confirm") || f.ScannedBy != r.Account.Id) return Fail(3014, 409);
            if (r.Account.Locked) return Fail(2005, 423);
            f.Session = Login(r.Account, f.Login!, r.Out, "qr_login");
            f.State = "confirmed";
            return Ok();
        });

        // ---------------------------------------------------------------- captcha challenges
        // A send-code start is held behind a challenge (see Challenged); its page has one button.
        app.MapGet("/captcha", (HttpContext ctx) =>
        {
            var id = Uri.EscapeDataString(ctx.Request.Query["challenge_id"].ToString());
            return Results.Content("<!doctype html><html><body><p>Security check</p>" +
                $"<form method=\"post\" action=\"/captcha/submit?challenge_id={id}\"><button type=\"submit\">I am not a robot</button></form>" +
                "</body></html>", "text/html");
        });
        app.MapPost("/captcha/submit", (HttpContext ctx) =>
        {
            lock (_gate)
            {
                if (!_challenges.TryGetValue(ctx.Request.Query["challenge_id"].ToString(), out var c) || c.Expires <= DateTimeOffset.UtcNow)
                    return Results.Text("Unknown or expired check.", "text/plain", Encoding.UTF8, 404);
                c.Solved = true;
            }
            return Results.Redirect("/api/auth/result");
        });
        app.MapGet("/api/auth/result", () => Results.Text("Verified. You can close this window.", "text/plain"));
        Map(app, "GET", "/api/auth/challenge/status", false, r =>
        {
            if (!_challenges.TryGetValue(r.Str("challenge_id"), out var c) || c.Secret != r.Header("X-Challenge-Secret")) return Fail(3002, 404);
            if (c.Expires <= DateTimeOffset.UtcNow)
            {
                _challenges.Remove(c.Id);
                return Fail(3001, 410);
            }
            if (!c.Solved) return new Reply(202, true, 101, new { state = "pending" });
            // Solved: the held call is carried out now, once, and its answer is the poll's.
            _challenges.Remove(c.Id);
            c.Held.Out = r.Out;
            return c.Call(c.Held);
        });

        // ---------------------------------------------------------------- OAuth (the stand-in is also the provider)
        Map(app, "GET", "/api/auth/oauth/providers", false, _ => Ok(ProvidersDto(OAuthProviders)));
        Map(app, "POST", "/api/auth/oauth/start", false, r => StartOAuth(r, r.Str("provider"), null));
        Map(app, "POST", "/api/account/oauth/bind/start", true, r => StartOAuth(r, r.Str("provider"), r.Account.Id));
        Map(app, "GET", "/api/auth/oauth/status", false, r =>
        {
            if (!_oauthFlows.TryGetValue(r.Str("state"), out var f) || f.Secret != r.Header("X-OAuth-Secret")) return Fail(3017, 404);
            if (f.State == "cancelled") return Fail(3018, 410);
            if (f.State == "failed") return Fail(f.FailCode, 409);
            if (f.State == "pending" && f.Expires <= DateTimeOffset.UtcNow) return Fail(3017, 410);
            if (f.State != "pending") _oauthFlows.Remove(f.Id);
            return Ok(new { state = f.State, session = f.Session, two_fa_token = f.TwoFaToken, bound = f.BindUserId is not null && f.State == "completed" });
        });
        Map(app, "POST", "/api/auth/oauth/cancel", false, r =>
        {
            if (!_oauthFlows.TryGetValue(r.Str("state"), out var f) || f.Secret != r.Header("X-OAuth-Secret")) return Fail(3017, 404);
            f.State = "cancelled";
            return Ok();
        });
        // The provider's sign-in page: signs in as the provider user named by ?email=.
        app.MapGet("/oauth/authorize", async (HttpContext ctx) =>
        {
            var ok = await CompleteOAuthAsync(ctx.Request.Query["state"].ToString(), ctx.Request.Query["email"].ToString());
            return Results.Text(ok ? "Signed in. You can close this window." : "Unknown or finished sign-in.", "text/plain");
        });
        Map(app, "GET", "/api/account/oauth/bindings", true, r => Ok(new
        {
            available = ProvidersDto(OAuthProviders),
            bound = ProvidersDto(r.Account.OAuth.Select(b => b.Split(':')[0]).Distinct().ToList()),
        }));
        Map(app, "POST", "/api/account/oauth/unbind", true, r =>
        {
            var provider = r.Str("provider");
            if (r.Account.OAuth.RemoveWhere(b => b.StartsWith(provider + ":", StringComparison.Ordinal)) == 0) return Fail(1014);
            return Ok();
        });

        // ---------------------------------------------------------------- account profile and security
        Map(app, "GET", "/api/account/status", true, r => Ok(Profile(r.Account)));
        Map(app, "POST", "/api/account/profile", true, r =>
        {
            if (r.Raw("username") is { } name)
            {
                if (name.Trim().Length == 0) return Fail(1007);
                r.Account.Username = name.Trim();
            }
            if (r.Raw("avatar_data") is { } avatar) r.Account.AvatarData = avatar.Length == 0 ? null : avatar;
            return Ok(new { username = r.Account.Username, avatar_data = r.Account.AvatarData });
        });
        Map(app, "POST", "/api/account/email/send-code", true, Challenged(r =>
        {
            var a = r.Account;
            var newEmail = r.Str("new_email");
            if (!newEmail.Contains('@')) return Fail(1004);
            if (CheckPassword(a, r.Raw("password")) is { } bad) return bad;
            if (a.Email.Length > 0 && !SameText(a.Email, r.Str("current_email"))) return Fail(2008);
            if (FindByEmail(newEmail) is not null) return Fail(2003, 409);
            Mail(newEmail, "email", a.Id + newEmail);
            return Ok(new { expires_in = 600 });
        }));
        Map(app, "POST", "/api/account/email/confirm", true, r =>
        {
            var a = r.Account;
            var newEmail = r.Str("new_email");
            if (CheckPassword(a, r.Raw("password")) is { } bad) return bad;
            if (!TakeCode("email", a.Id + newEmail, r.Str("code"))) return Fail(1006);
            a.Email = newEmail;
            return Ok(new { email = a.Email, has_email = true, has_password = a.Password is not null });
        });
        Map(app, "POST", "/api/account/recovery-email/send-code", true, Challenged(r =>
        {
            var a = r.Account;
            var recovery = r.Str("recovery_email");
            if (!recovery.Contains('@')) return Fail(1004);
            if (CheckPassword(a, r.Raw("password")) is { } bad) return bad;
            if (!SameText(a.Email, r.Str("current_email"))) return Fail(2008);
            if (SameText(a.Email, recovery)) return Fail(2022);
            if (_accounts.Values.Any(o => o != a && (SameText(o.Email, recovery) || SameText(o.RecoveryEmail, recovery)))) return Fail(2021, 409);
            Mail(recovery, "recovery-email", a.Id + recovery);
            return Ok(new { expires_in = 600 });
        }));
        Map(app, "POST", "/api/account/recovery-email/confirm", true, r =>
        {
            var a = r.Account;
            if (CheckPassword(a, r.Raw("password")) is { } bad) return bad;
            if (!TakeCode("recovery-email", a.Id + r.Str("recovery_email"), r.Str("code"))) return Fail(1006);
            a.RecoveryEmail = r.Str("recovery_email");
            return Ok(new { has_recovery_email = true, recovery_email = a.RecoveryEmail });
        });
        Map(app, "POST", "/api/account/recovery-email/remove/send-code", true, Challenged(r =>
        {
            var a = r.Account;
            if (a.RecoveryEmail.Length == 0) return Fail(2020);
            if (CheckPassword(a, r.Raw("password")) is { } bad) return bad;
            var address = r.Str("confirm_email");
            if (!SameText(a.Email, address) && !SameText(a.RecoveryEmail, address)) return Fail(2008);
            Mail(address, "recovery-email-remove", a.Id);
            return Ok(new { expires_in = 600 });
        }));
        Map(app, "POST", "/api/account/recovery-email/remove/confirm", true, r =>
        {
            var a = r.Account;
            if (CheckPassword(a, r.Raw("password")) is { } bad) return bad;
            if (!TakeCode("recovery-email-remove", a.Id, r.Str("code"))) return Fail(1006);
            a.RecoveryEmail = "";
            return Ok(new { has_recovery_email = false, recovery_email = "" });
        });
        Map(app, "POST", "/api/account/password/send-code", true, Challenged(r => MailToAccount(r, "password")));
        Map(app, "POST", "/api/account/password/confirm", true, r =>
        {
            var password = r.Raw("new_password") ?? "";
            if (password.Length is < 8 or > 128) return Fail(1005);
            if (!TakeCode("password", r.Account.Id, r.Str("code"))) return Fail(1006);
            r.Account.Password = password;
            return Ok(new { has_email = r.Account.Email.Length > 0, has_password = true, profile_complete = r.Account.Email.Length > 0 });
        });
        Map(app, "POST", "/api/account/lock/send-code", true, Challenged(r => r.Account.Locked ? Fail(2006, 409) : MailToAccount(r, "lock")));
        Map(app, "POST", "/api/account/lock/confirm", true, r =>
        {
            if (!TakeCode("lock", r.Account.Id, r.Str("code"))) return Fail(3008);
            r.Account.Locked = true;
            r.Account.LockedAt = NowIso;
            return Ok(Profile(r.Account));
        });
        Map(app, "POST", "/api/account/unlock/send-code", true, Challenged(r => !r.Account.Locked ? Fail(2007) : MailToAccount(r, "unlock")));
        Map(app, "POST", "/api/account/unlock/confirm", true, r =>
        {
            if (!TakeCode("unlock", r.Account.Id, r.Str("code"))) return Fail(3008);
            r.Account.Locked = false;
            r.Account.LockedAt = null;
            return Ok(Profile(r.Account));
        });
        Map(app, "POST", "/api/account/delete", true, r =>
        {
            var a = r.Account;
            if (!r.Bool("confirm")) return Fail(1011);
            if (CheckPassword(a, r.Raw("password")) is { } bad) return bad;
            foreach (var s in _sessions.Values.Where(s => s.UserId == a.Id).ToList())
                _sessions.Remove(s.Stoken);
            foreach (var d in _devices.Values.Where(d => d.UserId == a.Id))
            {
                d.UserId = null;
                if (d.Conn is { } c && d.Id != r.Session.DeviceId)
                    r.Out.Add((c, new { type = "account_revoked", reason = "Account deleted" }));
                if (d.Conn is { } conn) conn.UserId = null;
            }
            _accounts.Remove(a.Id);
            return Ok();
        });
        Map(app, "POST", "/api/account/2fa/setup/start", true, r =>
        {
            if (r.Account.TwoFaSecret is not null) return Fail(2017);
            if (CheckPassword(r.Account, r.Raw("password")) is { } bad) return bad;
            var token = NewToken();
            var secret = NewTotpSecret();
            _twoFaSetups[token] = r.Account.Id + ":" + secret;
            return Ok(new
            {
                setup_token = token, secret, expires_in = 600,
                otpauth_uri = $"otpauth://totp/Osmium:{Uri.EscapeDataString(r.Account.Email)}?secret={secret}&issuer=Osmium",
            });
        });
        Map(app, "POST", "/api/account/2fa/setup/confirm", true, r =>
        {
            if (!_twoFaSetups.TryGetValue(r.Str("setup_token"), out var setup) || !setup.StartsWith(r.Account.Id + ":", StringComparison.Ordinal))
                return Fail(3020, 401);
            var secret = setup[(r.Account.Id.Length + 1)..];
            if (!VerifyTotp(secret, r.Str("code"))) return Fail(3019);
            _twoFaSetups.Remove(r.Str("setup_token"));
            r.Account.TwoFaSecret = secret;
            return Ok(new { two_fa_enabled = true });
        });
        Map(app, "POST", "/api/account/2fa/remove", true, r =>
        {
            if (r.Account.TwoFaSecret is null) return Fail(2018);
            if (CheckPassword(r.Account, r.Raw("password")) is { } bad) return bad;
            r.Account.TwoFaSecret = null;
            return Ok(new { two_fa_enabled = false });
        });
        Map(app, "GET", "/api/account/login-keys", true, r => Ok(new
        {
            keys = r.Account.LoginKeys.Select(k => k.Where(kv => kv.Key != "key").ToDictionary()).ToList(),
            max_keys = 10,
        }));
        Map(app, "POST", "/api/account/login-keys/send-code", true, Challenged(r => MailToAccount(r, "login-key")));
        Map(app, "POST", "/api/account/login-keys/create", true, r =>
        {
            if (r.Account.LoginKeys.Count >= 10) return Fail(4022);
            if (!TakeCode("login-key", r.Account.Id, r.Str("code"))) return Fail(1006);
            var key = "osk_" + NewToken();
            var item = new Dictionary<string, object?>
            {
                ["id"] = NewId(8), ["name"] = r.Str("name"), ["key_prefix"] = key[..10],
                ["created_at"] = NowMs, ["last_used_at"] = 0L, ["key"] = key,
            };
            r.Account.LoginKeys.Add(item);
            return Ok(new { login_key = key });
        });
        Map(app, "POST", "/api/account/login-keys/delete", true, r =>
            r.Account.LoginKeys.RemoveAll(k => (string?)k["id"] == r.Str("id")) > 0 ? Ok() : Fail(2019, 404));

        // ---------------------------------------------------------------- devices, history, quick launch, blacklist
        Map(app, "GET", "/api/account/devices", true, r => Ok(new { devices = AccountDevices(r.Account.Id), max_devices = 1000 }));
        Map(app, "POST", "/api/account/devices/remove", true, r =>
        {
            if (!_devices.TryGetValue(NormalizeDeviceId(r.Str("device_id")), out var d) || d.UserId != r.Account.Id) return Fail(1013, 404);
            d.UserId = null;
            foreach (var s in _sessions.Values.Where(s => s.DeviceId == d.Id).ToList())
                _sessions.Remove(s.Stoken);
            if (d.Conn is { } c)
            {
                c.UserId = null;
                if (d.Id != r.Session.DeviceId)
                    r.Out.Add((c, new { type = "account_revoked", reason = "Device removed from account" }));
            }
            QueueDevicesSync(r.Out, r.Account.Id);
            return Ok(new { devices = AccountDevices(r.Account.Id), max_devices = 1000 });
        });
        Map(app, "POST", "/api/account/devices/rename", true, r =>
        {
            if (!_devices.TryGetValue(NormalizeDeviceId(r.Str("device_id")), out var d) || d.UserId != r.Account.Id) return Fail(1013, 404);
            d.CustomName = r.Str("custom_name").Length == 0 ? null : r.Str("custom_name");
            QueueDevicesSync(r.Out, r.Account.Id);
            return Ok(new { devices = AccountDevices(r.Account.Id), max_devices = 1000 });
        });
        Map(app, "POST", "/api/account/devices/power", true, DevicePower);
        Map(app, "GET", "/api/account/login-history", true, r => Ok(new { records = r.Account.LoginHistory }));
        Map(app, "GET", "/api/account/remote-history", true, r => Ok(new { records = r.Account.RemoteHistory }));
        Map(app, "GET", "/api/account/quick-launch/apps", true, r => Ok(new
        {
            apps = r.Account.QuickLaunchApps.Select(QuickLaunchAppDto).ToList(),
            max_apps = 100,
        }));
        Map(app, "POST", "/api/account/quick-launch/apps", true, r =>
        {
            if (!_devices.TryGetValue(NormalizeDeviceId(r.Str("device_id")), out var d) || d.UserId != r.Account.Id) return Fail(1013, 404);
            if (r.Str("name").Length == 0 || r.Str("exe_path").Length == 0) return Fail(1001);
            if (r.Account.QuickLaunchApps.Count >= 100) return Fail(4020);
            var app = new Dictionary<string, object?>
            {
                ["id"] = NewId(8), ["device_id"] = d.Id, ["name"] = r.Str("name"),
                ["exe_path"] = r.Str("exe_path"), ["icon_data"] = r.Raw("icon_data"), ["created_at"] = NowIso,
            };
            r.Account.QuickLaunchApps.Add(app);
            QueueQuickLaunchSync(r);
            return Ok(new { app = QuickLaunchAppDto(app) });
        });
        Map(app, "POST", "/api/account/quick-launch/apps/delete", true, r =>
        {
            if (r.Account.QuickLaunchApps.RemoveAll(a => (string?)a["id"] == r.Str("app_id")) == 0) return Fail(4019, 404);
            QueueQuickLaunchSync(r);
            return Ok();
        });
        Map(app, "GET", "/api/account/blacklist", true, r => Ok(new { items = r.Account.Blacklist }));
        Map(app, "POST", "/api/account/blacklist/remove", true, r =>
            r.Account.Blacklist.RemoveAll(b => (string?)b["blocked_user_id"] == r.Str("blocked_user_id")) > 0 ? Ok() : Fail(1013, 404));

        // ---------------------------------------------------------------- app-level endpoints
        Map(app, "GET", "/api/announcements/active", false, _ => Ok(new { announcements = _announcements.ToList() }));
        Map(app, "GET", "/api/update", false, _ => Ok(LatestRelease is { } rel
            ? new { version = rel.Version, notes = rel.Notes, download_url = rel.DownloadUrl }
            : null));
    }

    /// <summary>
    /// A locked account is refused at every sign-in but recovery login, which proves the same
    /// mail access an unlock code does and so is the way back in to unlock.
    /// </summary>
    private Reply LoginOrTwoFa(Account a, DevInfo dev, List<(Conn, object)> outbox, string method)
    {
        if (a.Locked)
            return Fail(2005, 423);
        if (a.TwoFaSecret is null)
            return Ok(Login(a, dev, outbox, method));
        var token = NewToken();
        _twoFaPending[token] = (a.Id, dev);
        return Fail(102, 200, new { two_fa_token = token });
    }

    /// <summary>
    /// Holds a send-code call behind a captcha: the start is answered 202 with code 100 and a
    /// challenge, and the call runs when the challenge's poll finds its page solved. Caller holds _gate.
    /// </summary>
    private Func<Req, Reply> Challenged(Func<Req, Reply> call) => r =>
    {
        var held = new Req
        {
            Body = r.Body.ValueKind == JsonValueKind.Undefined ? default : r.Body.Clone(),
            Http = new DefaultHttpContext(), Ip = r.Ip, Account = r.Account, Session = r.Session,
        };
        held.Http.Request.QueryString = r.Http.Request.QueryString;
        var c = new Challenge { Held = held, Call = call };
        _challenges[c.Id] = c;
        return new Reply(202, false, 100, new
        {
            challenge_id = c.Id, challenge_secret = c.Secret, expires_in = (int)(c.Expires - DateTimeOffset.UtcNow).TotalSeconds,
            captcha_url = $"/captcha?challenge_id={c.Id}", poll_url = $"/api/auth/challenge/status?challenge_id={c.Id}",
        });
    };

    private Reply MailToAccount(Req r, string purpose)
    {
        var a = r.Account;
        var address = purpose == "unlock" && r.Str("channel") == "recovery" ? a.RecoveryEmail : a.Email;
        // A lock code goes to the address typed when it is the recovery address (the page hints it).
        if (purpose == "lock" && a.RecoveryEmail.Length > 0 && SameText(a.RecoveryEmail, r.Str("confirm_email"))) address = a.RecoveryEmail;
        if (address.Length == 0) return Fail(purpose == "unlock" ? 2020 : 2013);
        if (!SameText(address, r.Str("confirm_email"))) return Fail(2008);
        Mail(address, purpose, a.Id);
        return Ok(new { expires_in = 600 });
    }

    private static object ProvidersDto(List<string> providers) => new
    {
        google = providers.Contains("google"), qq = providers.Contains("qq"), wechat = providers.Contains("wechat"), providers,
    };

    private Reply StartOAuth(Req r, string provider, string? bindUserId)
    {
        if (!OAuthProviders.Contains(provider)) return Fail(1014);
        var f = new Flow { Provider = provider, BindUserId = bindUserId, Login = bindUserId is null ? r.Dev : null };
        _oauthFlows[f.Id] = f;
        return Ok(new
        {
            state = f.Id, poll_secret = f.Secret,
            authorize_url = new Uri(BaseUrl, $"/oauth/authorize?state={f.Id}").ToString(),
            poll_url = $"/api/auth/oauth/status?state={f.Id}", poll_interval_ms = 1500,
        });
    }

    /// <summary>
    /// Finishes an OAuth flow as if the provider's user <paramref name="providerEmail"/> had signed
    /// in. A sign-in flow logs into the account bound to that provider user (creating one with that
    /// email when none is bound); a bind flow binds it to the flow's account.
    /// </summary>
    private async Task<bool> CompleteOAuthAsync(string state, string providerEmail)
    {
        var outbox = new List<(Conn, object)>();
        lock (_gate)
        {
            if (!_oauthFlows.TryGetValue(state, out var f) || f.State != "pending") return false;
            var subject = f.Provider + ":" + (providerEmail.Trim().Length > 0 ? providerEmail.Trim() : "user@" + f.Provider);
            var owner = _accounts.Values.FirstOrDefault(a => a.OAuth.Contains(subject));
            if (f.BindUserId is not null)
            {
                if (owner is not null && owner.Id != f.BindUserId) { f.State = "failed"; f.FailCode = 2015; return true; }
                _accounts[f.BindUserId].OAuth.Add(subject);
                f.State = "completed";
                return true;
            }
            if (owner is null)
            {
                var email = FindByEmail(providerEmail) is null && providerEmail.Contains('@') ? providerEmail.Trim() : "";
                owner = new Account { Email = email, Username = email.Length > 0 ? email.Split('@')[0] : "Osmium-" + NewId(3) };
                owner.OAuth.Add(subject);
                _accounts[owner.Id] = owner;
            }
            var reply = LoginOrTwoFa(owner, f.Login!, outbox, "oauth_" + f.Provider);
            if (!reply.Ok && reply.Code != 102)
            {
                f.State = "failed";
                f.FailCode = reply.Code;
            }
            else if (reply.Code == 102)
            {
                f.State = "two_fa_required";
                f.TwoFaToken = _twoFaPending.Last(p => p.Value.UserId == owner.Id).Key;
            }
            else
            {
                f.State = "completed";
                f.Session = (Dictionary<string, object?>)reply.Data!;
            }
        }
        await SendAllAsync(outbox);
        return true;
    }

    private Dictionary<string, object?> QuickLaunchAppDto(Dictionary<string, object?> app)
    {
        var d = _devices.GetValueOrDefault((string)app["device_id"]!);
        return new Dictionary<string, object?>(app)
        {
            ["device_name"] = d is null ? "" : d.CustomName ?? d.Name,
            ["device_cached"] = d is not null,
            ["device_online"] = d?.Conn is not null,
            ["allow_quick_launch"] = d?.AllowQuickLaunch ?? false,
            ["allow_remote"] = d?.AllowRemote ?? false,
        };
    }

    private void QueueQuickLaunchSync(Req r)
    {
        foreach (var d in _devices.Values.Where(d => d.UserId == r.Account.Id && d.Conn is not null))
            r.Out.Add((d.Conn!, new { type = "quick_launch_apps_sync" }));
    }

    private Reply DevicePower(Req r)
    {
        var action = r.Str("action").ToLowerInvariant();
        var requester = _devices.GetValueOrDefault(r.Session.DeviceId);
        if (!_devices.TryGetValue(NormalizeDeviceId(r.Str("device_id")), out var target) || target.UserId != r.Account.Id) return Fail(1013, 404);
        if (target.Id == r.Session.DeviceId) return Fail(4008);
        var result = new Dictionary<string, object?>
        {
            ["action"] = action, ["target_device_id"] = target.Id, ["target_online"] = target.Conn is not null,
            ["wol_macs"] = target.Macs, ["wol_broadcasts"] = target.Broadcasts,
            ["delivered"] = false, ["already_online"] = false, ["delay_seconds"] = 0,
            ["relayed_count"] = 0, ["same_subnet_relayed_count"] = 0,
        };
        if (action == "wake")
        {
            if (target.Conn is not null) { result["already_online"] = true; return Ok(result); }
            if (target.Macs.Count == 0) return Fail(4012);
            var relays = _devices.Values.Where(d => d.UserId == r.Account.Id && d.Conn is not null && d.Id != target.Id && d.Id != r.Session.DeviceId).ToList();
            foreach (var relay in relays)
                r.Out.Add((relay.Conn!, new
                {
                    type = "power_wol_relay", commandId = NewId(8), targetDeviceId = target.Id, targetDeviceName = target.CustomName ?? target.Name,
                    requesterUserId = r.Account.Id, requesterDeviceId = r.Session.DeviceId,
                    macs = target.Macs, broadcasts = target.Broadcasts, ports = new[] { 9, 7 }, issuedAt = NowMs,
                }));
            result["delivered"] = relays.Count > 0;
            result["relayed_count"] = relays.Count;
            result["same_subnet_relayed_count"] = relays.Count(d => d.LastIp == target.LastIp);
            return Ok(result);
        }
        if (target.Conn is null) return Fail(4006, 409);
        if (!target.AllowRemotePower) return Fail(4011, 409);
        const int delaySeconds = 3;
        r.Out.Add((target.Conn, new
        {
            type = "power_command", commandId = NewId(8), action, targetDeviceId = target.Id,
            requesterUserId = r.Account.Id, requesterDeviceId = r.Session.DeviceId,
            requesterDeviceName = requester?.CustomName ?? requester?.Name ?? "", delaySeconds, issuedAt = NowMs,
        }));
        result["delivered"] = true;
        result["delay_seconds"] = delaySeconds;
        return Ok(result);
    }
}
