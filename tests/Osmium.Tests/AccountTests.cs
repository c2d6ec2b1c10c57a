using Osmium.Core.Services;

namespace Osmium.Tests;

using StandInServer = Osmium.StandInServer.StandInServer;

public class AccountTests
{
    private static async Task<StandInServer> StartServerAsync() => await StandInServer.StartAsync(0, _ => { });

    /// <summary>The page's register flow: send-code, confirm with the mailed code; the session is applied.</summary>
    internal static async Task RegisterAsync(EngineService engine, StandInServer server, string email, string password)
    {
        AccountService account = engine.AccountService;
        Assert.True((await account.GetRegistrationConfigAsync()).Data!.Enabled);
        Assert.True((await account.StartRegisterSendCodeAsync(email)).Ok);
        var confirm = await account.ConfirmRegisterAsync(email, "tester", password, server.LastMailedCode(email)!);
        Assert.True(confirm.Ok);
    }

    /// <summary>The page's password sign-in: the caller applies the session it gets back.</summary>
    internal static async Task<bool> SignInAsync(EngineService engine, string email, string password)
    {
        var login = await engine.AccountService.StartLoginAsync(email, password);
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
        using (var engine = TestHost.CreateEngine(dir, server))
        {
            await RegisterAsync(engine, server, "a@example.test", "Secret-123");
            Assert.True(await SignInAsync(engine, "a@example.test", "Secret-123"));
            Assert.True(engine.AccountService.IsLoggedIn);
            Assert.True((await engine.AccountService.GetAccountStatusAsync()).Ok);
        }

        // Only the stoken is on disk: a new engine rotates it into an ltoken at start-up.
        using var again = TestHost.CreateEngine(dir, server);
        Assert.True(again.AccountService.IsLoggedIn);
        Assert.False(again.AccountService.HasLtoken);
        await again.AccountService.InitializeOnStartupAsync();
        Assert.True(again.AccountService.HasLtoken);
        Assert.Equal("a@example.test", again.AccountService.CurrentEmail);

        Assert.True((await again.AccountService.LogoutAsync()).Ok);
        Assert.False(again.AccountService.IsLoggedIn);
        using var third = TestHost.CreateEngine(dir, server);
        Assert.False(third.AccountService.IsLoggedIn);
    }

    [Fact]
    public async Task WrongPassword_AndAPasswordEqualToTheEmail_AreRefused()
    {
        await using var server = await StartServerAsync();
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        Assert.True((await engine.AccountService.StartRegisterSendCodeAsync("b@example.test")).Ok);
        var same = await engine.AccountService.ConfirmRegisterAsync(
            "b@example.test", "tester", "B@Example.test", server.LastMailedCode("b@example.test")!);
        Assert.Equal(1015, same.Code);

        await RegisterAsync(engine, server, "b@example.test", "Secret-123");
        Assert.True((await engine.AccountService.LogoutAsync()).Ok);

        Assert.False(await SignInAsync(engine, "b@example.test", "wrong-password"));
        Assert.False(engine.AccountService.IsLoggedIn);
    }

    [Fact]
    public async Task SignedInEngine_ReachesAccountAuthenticatedSignaling()
    {
        await using var server = await StartServerAsync();
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        await RegisterAsync(engine, server, "c@example.test", "Secret-123");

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
        string Code() => StandInServer.ComputeTotp(setup.Secret, DateTimeOffset.UtcNow);
        Assert.True((await account.ConfirmTwoFaSetupAsync(setup.SetupToken, Code())).Ok);
        Assert.True((await account.LogoutAsync()).Ok);

        var login = await account.StartLoginAsync("2fa@example.test", "Secret-123");
        Assert.True(login.RequiresTwoFa);
        string token = login.TwoFaChallenge!.TwoFaToken;
        Assert.False((await account.VerifyTwoFaLoginAsync(token, "000000" == Code() ? "111111" : "000000")).Ok);
        var verified = await account.VerifyTwoFaLoginAsync(token, Code());
        Assert.True(verified.Ok);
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

        server.ExpireLtokens();
        Assert.True((await engine.AccountService.GetAccountStatusAsync()).Ok);
        Assert.NotEqual(before, engine.AccountService.CurrentLtoken);
    }
}
