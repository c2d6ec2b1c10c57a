/*
 * Builds pairs of engines on one account and checks device listing, renaming, removal together
 * with the device's wallpaper, and remote power commands between the two. EnginePair registers the
 * account from A, signs B in with the same password, starts both and waits until signaling has
 * authenticated each. Every test therefore starts with two known devices. Disposal stops the
 * engines before the server they talk to.
 */
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.Tests;

using StandInServer = Osmium.StandInServer.StandInServer;

/// <summary>Two engines signed in to one account, both registered with signaling.</summary>
internal sealed class EnginePair : IAsyncDisposable
{
    public required StandInServer Server { get; init; }
    public required EngineService A { get; init; }
    public required EngineService B { get; init; }

    public static async Task<EnginePair> StartAsync(string email)
    {
        var server = await StandInServer.StartAsync(0, _ => { });
        var a = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        var b = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        await AccountTests.RegisterAsync(a, server, email, "Secret-123");
        Assert.True(await AccountTests.SignInAsync(b, email, "Secret-123"));
        Assert.True(a.Initialize());
        Assert.True(b.Initialize());
        await TestHost.WaitUntilAsync(() => a.Signaling.IsAccountAuthenticated && b.Signaling.IsAccountAuthenticated);
        return new EnginePair { Server = server, A = a, B = b };
    }

    public string IdOf(EngineService engine) => engine.SettingsService.Identity.DeviceId;

    public async ValueTask DisposeAsync()
    {
        A.Dispose();
        B.Dispose();
        await Server.DisposeAsync();
    }
}

public class DeviceTests
{
    [Fact]
    public async Task Devices_ListRenameRemove_ReachTheOtherDeviceAndItsWallpaper()
    {
        await using var pair = await EnginePair.StartAsync("dev@example.test");
        var (a, b) = (pair.A, pair.B);
        string bId = pair.IdOf(b);

        var list = await a.AccountService.RefreshDevicesAsync();
        Assert.True(list.Ok);
        // The two devices are A and B.
        Assert.Equal(2, list.Data!.Devices.Count);

        // A rename from A is pushed to B through account_devices_sync.
        Assert.True((await a.AccountService.RenameDeviceAsync(bId, "Den PC")).Ok);
        await TestHost.WaitUntilAsync(() =>
            b.AccountService.SameAccountDevices.Any(d => d.DeviceId == bId && d.DeviceName == "Den PC"));

        // A wallpaper is stored for B, so the removal below can be checked to delete the file as
        // well.
        a.DeviceWallpapers.SaveWallpaper(bId, [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 0xFF, 0xD9]);
        Assert.NotNull(a.DeviceWallpapers.GetWallpaperPath(bId));
        // Removing B drops it from A's list at once and deletes its wallpaper.
        Assert.True((await a.AccountService.RemoveDeviceAsync(bId)).Ok);
        Assert.DoesNotContain(a.AccountService.SameAccountDevices, d => d.DeviceId == bId);
        Assert.Null(a.DeviceWallpapers.GetWallpaperPath(bId));
    }

    [Fact]
    public async Task PowerCommand_FromOneEngine_ReachesTheOtherEnginesRemotePowerService()
    {
        await using var pair = await EnginePair.StartAsync("power@example.test");
        var (a, b) = (pair.A, pair.B);
        // B allows remote power and syncs its signaling status before A sends the command.
        b.SettingsService.Settings.HostAllowRemotePower = true;
        await b.SyncSignalingStatusAsync();
        var logged = new List<string>();
        // The list is locked because the handler writes it while the wait below reads it.
        b.Logging.LogLineAdded += line => { lock (logged) logged.Add(line); };

        await a.AccountService.RefreshDevicesAsync();
        var target = a.AccountService.SameAccountDevices.Single(d => d.DeviceId == pair.IdOf(b));
        var outcome = await a.RequestRemotePowerAsync(target, "restart");
        Assert.True(outcome.Ok, outcome.Code + " " + outcome.ErrorMessage);

        // B accepts the same-account command; the OS action itself only runs on Windows.
        await TestHost.WaitUntilAsync(() =>
        {
            // Success is detected from B's log line, which names the action and the requesting
            // device.
            lock (logged)
                return logged.Any(l => l.Contains("restart") && l.Contains("requested by device " + pair.IdOf(a)));
        });

        // Without a signed-in account the request is refused before reaching the server.
        Assert.True((await a.AccountService.LogoutAsync()).Ok);
        Assert.Equal(OsmiumErrorCode.AccountAuthRequired, (await a.RequestRemotePowerAsync(target, "shutdown")).Code);
    }
}
