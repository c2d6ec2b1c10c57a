using Osmium.Core.Services;

namespace Osmium.Tests;

using StandInServer = Osmium.StandInServer.StandInServer;

/// <summary>
/// Builds EngineService on a temporary data directory as App and the headless host do, with its
/// signaling setting pointed at the stand-in server on 127.0.0.1.
/// </summary>
internal static class TestHost
{
    public static string NewDataDirectory()
    {
        string dir = Path.Combine(Path.GetTempPath(), "osmium-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static EngineService CreateEngine(string dataDirectory, StandInServer? server)
    {
        var engine = new EngineService(dataDirectory);
        // Never the built-in server: a closed loopback port when a test runs without the stand-in.
        engine.SettingsService.Settings.SignalingServerUrl =
            server?.SignalingUrl.ToString().TrimEnd('/') ?? "ws://127.0.0.1:9";
        engine.SettingsService.SaveSettings();
        return engine;
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("condition not reached");
            await Task.Delay(50);
        }
    }
}
