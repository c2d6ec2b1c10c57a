/*
 * Drives an engine's account service against a server that each test starts for itself. It covers
 * registration, password and two-factor sign-in, QR sign-in, ltoken rotation, captcha-held
 * send-code calls, locking, and rebasing server URLs. RegisterAsync and SignInAsync replay the
 * page's flows, and the other test classes reuse them to get signed-in engines. A test that needs
 * a mailed code reads it back with LastMailedCode after the matching send-code call, so the send
 * must come first. Engines use fresh data directories unless a test reuses one to check what
 * persists.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.Tests;

using StandInServer = Osmium.StandInServer.StandInServer;

public class AccountTests
{
    /// <summary>
    /// Each test gets its own server, so no account, token or mailed code carries over between
    /// tests.
    /// </summary>
    private static async Task<StandInServer> StartServerAsync() => await StandInServer.StartAsync(0, _ => { });

    /// <summary>The page's register flow: send-code, confirm with the mailed code; the session is applied.</summary>
    internal static async Task RegisterAsync(EngineService engine, StandInServer server, string email, string password)
    {
        AccountService account = engine.AccountService;
        Assert.True((await account.StartRegisterSendCodeAsync(email)).Ok);
        // The code is read back from the server after the send-code call succeeded. The
        // null-forgiving operator relies on that call having mailed a code to this address.
        var confirm = await account.ConfirmRegisterAsync(email, "tester", password, server.LastMailedCode(email)!);
        Assert.True(confirm.Ok);
    }

    /// <summary>The page's password sign-in: the caller applies the session it gets back.</summary>
    internal static async Task<bool> SignInAsync(EngineService engine, string email, string password)
    {
        var login = await engine.AccountService.StartLoginAsync(email, password);
        // A refused login, or one that brings back no session data, leaves the engine signed out
        // and returns false instead of failing the test. That lets callers assert either outcome.
        if (!login.Ok || login.Data is null)
            return false;
        engine.AccountService.ApplyLoginSession(email, login.Data);
        return true;
    }

    [Fact]
    public async Task RegisterSignIn_SurvivesRestart_ThenSignOut()
    {
        await using var server = await StartServerAsync();
        string dir = TestHost.NewDataDirectory();
        // This engine is disposed at the end of the block, so the engines that follow on the same
        // directory see only what it saved.
        using (var engine = TestHost.CreateEngine(dir, server))
        {
            await RegisterAsync(engine, server, "a@example.test", "Secret-123");
            Assert.True(await SignInAsync(engine, "a@example.test", "Secret-123"));
            Assert.True(engine.AccountService.IsLoggedIn);
            Assert.True((await engine.AccountService.GetAccountStatusAsync()).Ok);
        }

        // Only the stoken is on disk: a new engine rotates it into an ltoken at start-up.
        using var again = TestHost.CreateEngine(dir, server);
        // The engine counts as signed in from the saved state before any start-up call, but it has
        // no ltoken until InitializeOnStartupAsync rotates one.
        Assert.True(again.AccountService.IsLoggedIn);
        Assert.False(again.AccountService.HasLtoken);
        await again.AccountService.InitializeOnStartupAsync();
        Assert.True(again.AccountService.HasLtoken);
        Assert.Equal("a@example.test", again.AccountService.CurrentEmail);

        Assert.True((await again.AccountService.LogoutAsync()).Ok);
        Assert.False(again.AccountService.IsLoggedIn);
        // A third engine on the same directory shows that the logout also cleared the saved
        // session, not only the one in memory.
        using var third = TestHost.CreateEngine(dir, server);
        Assert.False(third.AccountService.IsLoggedIn);
    }

    [Fact]
    public async Task WrongPassword_AndAPasswordEqualToTheEmail_AreRefused()
    {
        await using var server = await StartServerAsync();
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        Assert.True((await engine.AccountService.StartRegisterSendCodeAsync("b@example.test")).Ok);
        // This password differs from the email only in letter case, and the service is still
        // expected to refuse it as matching the account.
        var same = await engine.AccountService.ConfirmRegisterAsync(
            "b@example.test", "tester", "B@Example.test", server.LastMailedCode("b@example.test")!);
        Assert.Equal(OsmiumErrorCode.PasswordMatchesAccount, same.Code);

        // After the refused confirm, a fresh send-code and confirm register the same address
        // normally.
        await RegisterAsync(engine, server, "b@example.test", "Secret-123");
        Assert.True((await engine.AccountService.LogoutAsync()).Ok);

        // A wrong password must not leave a partial session behind, which the next assertion
        // checks.
        Assert.False(await SignInAsync(engine, "b@example.test", "wrong-password"));
        Assert.False(engine.AccountService.IsLoggedIn);
    }

    [Fact]
    public async Task SignedInEngine_ReachesAccountAuthenticatedSignaling()
    {
        await using var server = await StartServerAsync();
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        await RegisterAsync(engine, server, "c@example.test", "Secret-123");

        // Initialize starts signaling. Both waits poll because authentication and the device list
        // arrive asynchronously. The count of one is this engine, the only device on the account.
        Assert.True(engine.Initialize());
        await TestHost.WaitUntilAsync(() => engine.Signaling.IsAccountAuthenticated);
        await TestHost.WaitUntilAsync(() => engine.AccountService.SameAccountDevices.Count == 1);
    }

    [Fact]
    public async Task TwoFa_AtSignIn_AsksForTheCode_RefusesAWrongOne_AndSignsInWithTheRightOne()
    {
        await using var server = await StartServerAsync();
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        var account = engine.AccountService;
        await RegisterAsync(engine, server, "2fa@example.test", "Secret-123");
        var setup = (await account.StartTwoFaSetupAsync("Secret-123")).Data!;
        // The code is recomputed from the current time on every call, so each use matches the code
        // the server currently expects, even if its time step changes between calls.
        string Code() => StandInServer.ComputeTotp(setup.Secret, DateTimeOffset.UtcNow);
        Assert.True((await account.ConfirmTwoFaSetupAsync(setup.SetupToken, Code())).Ok);
        Assert.True((await account.LogoutAsync()).Ok);

        var login = await account.StartLoginAsync("2fa@example.test", "Secret-123");
        // With 2FA on, the password step returns a challenge token instead of a session.
        Assert.True(login.RequiresTwoFa);
        string token = login.TwoFaChallenge!.TwoFaToken;
        // This picks a code that cannot be the current one: normally 000000, but 111111 when the
        // current code happens to be 000000.
        Assert.False((await account.VerifyTwoFaLoginAsync(token, "000000" == Code() ? "111111" : "000000")).Ok);
        var verified = await account.VerifyTwoFaLoginAsync(token, Code());
        Assert.True(verified.Ok);
        // As with password sign-in, the caller must apply the verified session itself.
        account.ApplyLoginSession("2fa@example.test", verified.Data!);
        Assert.True(account.IsLoggedIn && account.TwoFaEnabled);
    }

    [Fact]
    public async Task ARefusedLtoken_IsRotatedFromTheStoken_AndTheCallRetried()
    {
        await using var server = await StartServerAsync();
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        await RegisterAsync(engine, server, "rotate@example.test", "Secret-123");
        string before = engine.AccountService.CurrentLtoken;

        // The server now refuses the ltoken captured above. The status call still succeeds only if
        // the service rotates a new ltoken from the stoken and retries, and the changed token
        // confirms that it did.
        server.ExpireLtokens();
        Assert.True((await engine.AccountService.GetAccountStatusAsync()).Ok);
        Assert.NotEqual(before, engine.AccountService.CurrentLtoken);
    }

    /// <summary>
    /// What the captcha window does: opens the challenge's page, presses its one button (the POST
    /// its form makes), then polls for the held call's answer.
    /// </summary>
    private static async Task<AccountApiResult<AccountOtpSentData>> SolveCaptchaAsync(AccountService account, AccountChallengeInfo challenge)
    {
        using var http = new HttpClient();
        string page = await http.GetStringAsync(account.ResolveServiceUri(challenge.CaptchaUrl));
        // Takes the action attribute of the first form on the page. For a form with
        // action="/solve" this is /solve, which ResolveServiceUri then places on the service host.
        string action = Regex.Match(page, "<form[^>]*action=\"([^\"]+)\"").Groups[1].Value;
        (await http.PostAsync(account.ResolveServiceUri(action), null)).EnsureSuccessStatusCode();
        // The poll returns the answer of the call the captcha was holding, here the OTP-sent
        // result.
        return await account.PollChallengeAsync<AccountOtpSentData>(challenge.PollUrl, challenge.ChallengeSecret);
    }

    [Fact]
    public async Task ASendCode_WaitsForTheCaptcha_ThenTheMailedCodeConfirmsTheChange()
    {
        await using var server = await StartServerAsync();
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        var account = engine.AccountService;
        await RegisterAsync(engine, server, "captcha@example.test", "Secret-123");

        var start = await account.StartSetPasswordSendCodeAsync("captcha@example.test");
        Assert.True(start.RequiresCaptcha);
        var challenge = start.Challenge!;
        // Polling before the captcha is solved reports pending, not failure.
        Assert.True((await account.PollChallengeAsync<AccountOtpSentData>(challenge.PollUrl, challenge.ChallengeSecret)).IsPending);

        Assert.True((await SolveCaptchaAsync(account, challenge)).Ok);
        // The mailed code is read after the captcha is solved and confirms the new password. The
        // sign-in at the end of the test proves the change took effect.
        Assert.True((await account.ConfirmSetPasswordAsync(server.LastMailedCode("captcha@example.test")!, "Changed-456")).Ok);
        Assert.True((await account.LogoutAsync()).Ok);
        Assert.True(await SignInAsync(engine, "captcha@example.test", "Changed-456"));
    }

    [Fact]
    public void AFileUrlGivenByTheServer_IsRebasedOntoTheServiceHost()
    {
        // No server is needed because the check only compares URIs, so the engine is built without
        // one.
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), null);
        var account = engine.AccountService;
        Assert.Equal(new Uri(account.GetServiceBaseUri(), "api/auth/challenge/status?challenge_id=c1"),
            account.ResolveServiceUri("file:///api/auth/challenge/status?challenge_id=c1"));
    }

    [Fact]
    public async Task QrSignIn_CompletesAfterThePhoneScansAndConfirms()
    {
        await using var server = await StartServerAsync();
        using var phone = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        await RegisterAsync(phone, server, "qr@example.test", "Secret-123");
        using var desktop = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        var account = desktop.AccountService;
        // The desktop engine is not signed in. Its QR login is completed by the phone engine,
        // which is signed in.
        var qr = (await account.CreateQrLoginAsync()).Data!;

        using var http = new HttpClient();
        // Each phone step posts the QR id to /api/account/qr/ plus the step name, with the phone's
        // ltoken in X-LToken, so it acts as the signed-in account.
        async Task PhoneAsync(string step)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, account.ResolveServiceUri("/api/account/qr/" + step))
            {
                Content = JsonContent.Create(new { qr_id = qr.QrId }),
            };
            request.Headers.Add("X-LToken", phone.AccountService.CurrentLtoken);
            (await http.SendAsync(request)).EnsureSuccessStatusCode();
        }

        // The phone scans, then confirms. The desktop's poll afterwards carries the session
        // together with the account email that ApplyLoginSession takes.
        await PhoneAsync("scan");
        await PhoneAsync("confirm");
        var confirmed = (await account.PollQrLoginStatusAsync(qr.PollUrl, qr.PollSecret)).Data!;
        account.ApplyLoginSession(confirmed.Session!.Email, confirmed.Session);
        Assert.True(account.IsLoggedIn);
        Assert.Equal("qr@example.test", account.CurrentEmail);
        Assert.True((await account.GetAccountStatusAsync()).Ok);
    }

    [Fact]
    public async Task ALockedAccount_CannotSignIn_UntilItIsUnlocked()
    {
        await using var server = await StartServerAsync();
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        var account = engine.AccountService;
        await RegisterAsync(engine, server, "lock@example.test", "Secret-123");
        // Locking goes through a captcha first. Once it is solved, the lock code is read from the
        // mail and confirmed.
        Assert.True((await SolveCaptchaAsync(account, (await account.SendLockCodeAsync("lock@example.test")).Challenge!)).Ok);
        Assert.True((await account.ConfirmLockAsync(server.LastMailedCode("lock@example.test")!)).Ok);
        Assert.True(account.IsLocked);

        using var other = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        // A separate engine tries a password sign-in while the account is locked.
        var refused = await other.AccountService.StartLoginAsync("lock@example.test", "Secret-123");
        Assert.False(refused.Ok);
        // FormatFriendlyError turns the refusal's error code and HTTP status into the text shown
        // to the user.
        Assert.Equal("Account is currently locked", other.AccountService.FormatFriendlyError(refused.Code, refused.HttpStatusCode));

        // Unlocking follows the same path as locking: captcha first, then the mailed code.
        Assert.True((await SolveCaptchaAsync(account, (await account.SendUnlockCodeAsync("lock@example.test")).Challenge!)).Ok);
        Assert.True((await account.ConfirmUnlockAsync(server.LastMailedCode("lock@example.test")!)).Ok);
        Assert.False(account.IsLocked);
        Assert.True(await SignInAsync(other, "lock@example.test", "Secret-123"));
    }
}
