/*
 * Checks the quick-launch requests that controller engine A makes about host engine B's folders.
 * Browse and validate results come from B and depend on B's HostAllowQuickLaunch setting, not on
 * A's. A second test adds, lists and deletes a saved quick-launch app through A's account service.
 */
using Osmium.Core.Models;

namespace Osmium.Tests;

public class QuickLaunchTests
{
    [Fact]
    public async Task BrowseAndValidate_OnTheHostEngine_ThroughSignaling_AndRefusedWhenNotAllowed()
    {
        await using var pair = await EnginePair.StartAsync("ql@example.test");
        var (a, b) = (pair.A, pair.B);
        string folder = TestHost.NewDataDirectory();
        // The "tools" subfolder and "game.exe" give Browse one directory and one executable to
        // report, so the listing can be checked for both kinds.
        Directory.CreateDirectory(Path.Combine(folder, "tools"));
        File.WriteAllBytes(Path.Combine(folder, "game.exe"), [0x4D, 0x5A]);

        // Only the host's setting is changed, and A's request is refused with the
        // QuickLaunchDisabled code rather than by an exception.
        b.SettingsService.Settings.HostAllowQuickLaunch = false;
        var refused = await a.QuickLaunch.BrowseAsync(pair.IdOf(b), folder);
        Assert.False(refused.Ok);
        Assert.Equal(OsmiumErrorCode.QuickLaunchDisabled, refused.Code);

        // The same engines are reused without a restart, so B reads the setting when each request
        // arrives.
        b.SettingsService.Settings.HostAllowQuickLaunch = true;
        var browse = await a.QuickLaunch.BrowseAsync(pair.IdOf(b), folder);
        Assert.True(browse.Ok, browse.Reason);
        Assert.Contains(browse.Directories, d => d.Name == "tools");
        Assert.Contains(browse.Executables, e => e.Name == "game.exe");

        // The folder holds exactly one executable, so validating the folder is expected to resolve
        // to game.exe inside it.
        var valid = await a.QuickLaunch.ValidateAsync(pair.IdOf(b), folder);
        Assert.True(valid.Ok, valid.Reason);
        Assert.Equal(Path.Combine(folder, "game.exe"), valid.ResolvedExePath);
    }

    [Fact]
    public async Task Apps_AreListedAddedAndDeleted_ThroughTheAccountApi()
    {
        await using var pair = await EnginePair.StartAsync("apps@example.test");
        var account = pair.A.AccountService;

        var added = await account.AddQuickLaunchAppAsync(pair.IdOf(pair.B), "Game", @"C:\Games\game.exe", null);
        Assert.True(added.Ok);
        // Assert.Single shows that one add produced exactly one listed app, tied to B's device ID.
        var app = Assert.Single((await account.GetQuickLaunchAppsAsync()).Data!.Apps);
        Assert.Equal("Game", app.Name);
        Assert.Equal(pair.IdOf(pair.B), app.DeviceId);

        Assert.True((await account.DeleteQuickLaunchAppAsync(app.Id)).Ok);
        Assert.Empty((await account.GetQuickLaunchAppsAsync()).Data!.Apps);
    }
}
