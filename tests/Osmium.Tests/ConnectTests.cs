using Osmium.Core.Models;
using Osmium.Core.Network;

namespace Osmium.Tests;

public class ConnectTests
{
    [Fact]
    public async Task ConnectByIdAndCode_ReachesTheHostsIncomingHandler_AndEndsOnTheEnginesErrorPath()
    {
        await using var pair = await EnginePair.StartAsync("connect@example.test");
        var (a, b) = (pair.A, pair.B);
        b.SettingsService.Settings.RequireApprovalDialog = true;
        var asked = new TaskCompletionSource<IncomingConnectEventArgs>();
        b.Coordinator.ConfirmIncomingConnectionAsync = args =>
        {
            asked.TrySetResult(args);
            return Task.FromResult(true);
        };

        string code = b.SettingsService.Identity.TemporaryAccessCode;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var (ok, message) = await a.Coordinator.ConnectToRemoteAsync(pair.IdOf(b), code, cts.Token);

        var incoming = await asked.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(pair.IdOf(a), incoming.ClientDeviceId);
        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(message));
        Assert.False(b.Coordinator.IsHostStreaming);
    }

    [Fact]
    public async Task ConnectToAnOfflineDevice_IsRefused()
    {
        await using var pair = await EnginePair.StartAsync("offline@example.test");
        var rejected = new TaskCompletionSource<ConnectRejectEventArgs>();
        pair.A.Signaling.ConnectRejected += e => rejected.TrySetResult(e);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var (ok, _) = await pair.A.Coordinator.ConnectToRemoteAsync("987654321", "123456", cts.Token);
        Assert.False(ok);
        // The refusal's numeric code, as the coordinator reads it.
        Assert.True(int.TryParse((await rejected.Task.WaitAsync(TimeSpan.FromSeconds(5))).Code, out var code));
        Assert.Equal(OsmiumErrorCode.DeviceOffline, code);
    }

    [Fact]
    public async Task BlockingTheControllerOnOwnDevice_EndsTheAttempt_AndRefusesItsUserAfterwards()
    {
        await using var pair = await EnginePair.StartAsync("owner@example.test");
        var (a, b) = (pair.A, pair.B);
        using var c = TestHost.CreateEngine(TestHost.NewDataDirectory(), pair.Server);
        await AccountTests.RegisterAsync(c, pair.Server, "guest@example.test", "Secret-123");
        Assert.True(c.Initialize());
        await TestHost.WaitUntilAsync(() => c.Signaling.IsAccountAuthenticated);

        // While B asks its user, A (same account) blocks the controller on B.
        b.SettingsService.Settings.RequireApprovalDialog = true;
        b.Coordinator.ConfirmIncomingConnectionAsync = async _ =>
        {
            await a.Coordinator.BlacklistControllerOnDeviceAsync(pair.IdOf(b));
            await TestHost.WaitUntilAsync(() => a.AccountService.GetBlacklistAsync().Result.Data!.Items.Count == 1);
            return true;
        };
        string code = b.SettingsService.Identity.TemporaryAccessCode;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        Assert.False((await c.Coordinator.ConnectToRemoteAsync(pair.IdOf(b), code, cts.Token)).Success);

        b.Coordinator.ConfirmIncomingConnectionAsync = _ => throw new InvalidOperationException("must not be asked");
        Assert.False((await c.Coordinator.ConnectToRemoteAsync(pair.IdOf(b), code, cts.Token)).Success);
    }
}
