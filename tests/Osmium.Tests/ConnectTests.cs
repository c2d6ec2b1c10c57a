/*
 * Connects two engines signed in to one account through the signaling server. It checks host
 * approval, the transport route used, refusal of an offline target, and blacklisting. Approval is
 * driven by replacing the host's ConfirmIncomingConnectionAsync callback while
 * RequireApprovalDialog is on.
 */
using Osmium.Core.Network;

namespace Osmium.Tests;

public class ConnectTests
{
    /// <summary>
    /// With RelayOnly on, the controller is expected to route through the cloud relay; otherwise it
    /// connects directly.
    /// </summary>
    [Theory]
    [InlineData(false, TransportRoutes.Direct)]
    [InlineData(true, TransportRoutes.CloudRelay)]
    public async Task ConnectByIdAndCode_WithTheHostsApproval_EstablishesTheSessionOnBothSides(bool relayOnly, int route)
    {
        await using var pair = await EnginePair.StartAsync($"connect{route}@example.test");
        var (a, b) = (pair.A, pair.B);
        a.SettingsService.Settings.RelayOnly = relayOnly;
        b.SettingsService.Settings.RequireApprovalDialog = true;
        var asked = new TaskCompletionSource<IncomingConnectEventArgs>();
        // Records what the host was asked, then approves.
        b.Coordinator.ConfirmIncomingConnectionAsync = args =>
        {
            asked.TrySetResult(args);
            return Task.FromResult(true);
        };

        var window = await SessionWindowStandIn.ConnectAsync(a, b);

        Assert.Equal(pair.IdOf(a), (await asked.Task).ClientDeviceId);
        Assert.Equal(route, window.Args.TransportRoute);
        Assert.Equal(route, window.Host.TransportRoute);
        Assert.True(b.Coordinator.IsHostStreaming);
        Assert.True(a.Coordinator.IsClientSessionActive);
        // After the window closes, the connect task itself still completes as a success.
        window.Close();
        Assert.True((await window.Connect).Success);
    }

    [Fact]
    public async Task ConnectToAnOfflineDevice_IsRefused()
    {
        await using var pair = await EnginePair.StartAsync("offline@example.test");
        var rejected = new TaskCompletionSource<ConnectRejectEventArgs>();
        pair.A.Signaling.ConnectRejected += e => rejected.TrySetResult(e);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // No engine has registered this ID, so the attempt is refused.
        var (ok, message) = await pair.A.Coordinator.ConnectToRemoteAsync("987654321", "123456", cts.Token);
        Assert.False(ok);
        var reject = await rejected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The message returned to the caller is the rejection after it has been normalized for the
        // controller.
        Assert.Equal(pair.A.Signaling.NormalizeRemoteLimitRejectForController(reject).Message, message);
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
        // Approval is held open while A blocks the controller and waits for the blacklist to hold
        // the entry. Approving afterwards must not let this attempt through.
        b.Coordinator.ConfirmIncomingConnectionAsync = async _ =>
        {
            await a.Coordinator.BlacklistControllerOnDeviceAsync(pair.IdOf(b));
            await TestHost.WaitUntilAsync(() => a.AccountService.GetBlacklistAsync().Result.Data!.Items.Count == 1);
            return true;
        };
        string code = b.SettingsService.Identity.TemporaryAccessCode;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        Assert.False((await c.Coordinator.ConnectToRemoteAsync(pair.IdOf(b), code, cts.Token)).Success);

        // The second attempt must be refused before the host is asked, because this callback
        // throws if it is called.
        b.Coordinator.ConfirmIncomingConnectionAsync = _ => throw new InvalidOperationException("must not be asked");
        Assert.False((await c.Coordinator.ConnectToRemoteAsync(pair.IdOf(b), code, cts.Token)).Success);
    }
}
