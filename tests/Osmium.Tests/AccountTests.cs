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
    public async Task WrongPassword_IsRefused()
    {
        await using var server = await StartServerAsync();
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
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
}
