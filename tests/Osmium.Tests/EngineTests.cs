/*
 * Checks the engine on its own. Initialize must connect signaling. Settings, device identity and
 * recent sessions must survive into a new engine on the same directory. Log storage must be
 * measurable and clearable.
 */
using Osmium.Core.Models;
using Osmium.Core.Network;

namespace Osmium.Tests;

using StandInServer = Osmium.StandInServer.StandInServer;

public class EngineTests
{
    [Fact]
    public async Task Initialize_StartsTheEngine_AndRegistersThisDeviceWithSignaling()
    {
        await using var server = await StandInServer.StartAsync(0, _ => { });
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);

        Assert.True(engine.Initialize());
        await TestHost.WaitUntilAsync(() => engine.Signaling.State == SignalingConnectionState.Connected);
    }

    [Fact]
    public void SettingsAndRecentConnections_PersistAcrossANewEngine()
    {
        string dir = TestHost.NewDataDirectory();
        string deviceId;
        // Built without a server, so only local storage is exercised.
        using (var engine = TestHost.CreateEngine(dir, server: null))
        {
            engine.SettingsService.Settings.Fps = 144;
            engine.SettingsService.Settings.WindowMode = StreamWindowMode.Windowed;
            engine.SettingsService.SaveSettings();
            engine.SettingsService.RecordRecentSession("123456789", "Office PC");
            // The remark replaces the name recorded above, so the reloaded session's display name
            // reads desk.
            engine.SettingsService.SetRecentSessionRemark("123456789", "desk");
            deviceId = engine.SettingsService.Identity.DeviceId;
        }

        using var again = TestHost.CreateEngine(dir, server: null);
        Assert.Equal(144, again.SettingsService.Settings.Fps);
        Assert.Equal(StreamWindowMode.Windowed, again.SettingsService.Settings.WindowMode);
        Assert.Equal(deviceId, again.SettingsService.Identity.DeviceId);
        var recent = Assert.Single(again.SettingsService.Settings.RecentSessions);
        Assert.Equal("desk", recent.DisplayName);
    }

    [Fact]
    public void Logs_ReportTheirSize_AndClear()
    {
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server: null);
        // A 2,000-character line makes the log at least 2,000 bytes.
        engine.Logging.Info(new string('x', 2000));

        var (count, bytes) = engine.Logging.GetLogStorageStats();
        Assert.True(count >= 1 && bytes >= 2000);
        var (cleared, freed) = engine.Logging.ClearLogs();
        // Clearing reports exactly the file count and byte total measured just before.
        Assert.Equal((count, bytes), (cleared, freed));
        // The check allows some bytes after clearing, as long as there are fewer than the line
        // written above.
        Assert.True(engine.Logging.GetLogStorageStats().bytes < 2000);
        Assert.Empty(engine.Logging.GetRecentLines());
    }
}
