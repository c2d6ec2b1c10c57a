using System.Diagnostics;
using Osmium.Core.Services;

namespace Osmium.Tests;

using StandInServer = Osmium.StandInServer.StandInServer;

/// <summary>
/// The test assembly's entry point, for a device that needs a process of its own (the Windows API
/// stand-in keeps one clipboard per process). Arguments: signaling URL, email, password. It builds
/// EngineService on a new data directory, signs in, starts, prints "ready", the device ID and the
/// code, then answers one command per standard-input line: "connect" with an ID and code opens a
/// session through <see cref="SessionWindowStandIn"/>; "copy" with a path copies that file as
/// Explorer does, then runs the session window's clipboard check; "clipboard" prints the files on
/// the clipboard. Fields are tab-separated.
/// </summary>
internal static class PeerProgram
{
    public static async Task<int> Main(string[] args)
    {
        using var engine = new EngineService(TestHost.NewDataDirectory());
        engine.SettingsService.Settings.SignalingServerUrl = args[0];
        engine.SettingsService.SaveSettings();
        if (!await AccountTests.SignInAsync(engine, args[1], args[2]) || !engine.Initialize())
            return 1;
        await TestHost.WaitUntilAsync(() => engine.Signaling.IsAccountAuthenticated);
        var identity = engine.SettingsService.Identity;
        Console.WriteLine($"ready\t{identity.DeviceId}\t{identity.TemporaryAccessCode}");

        SessionWindowStandIn? window = null;
        while (await Console.In.ReadLineAsync() is { } line)
        {
            string[] fields = line.Split('\t');
            switch (fields[0])
            {
                case "connect":
                    window = await SessionWindowStandIn.ConnectAsync(engine, fields[1], fields[2]);
                    break;
                case "copy":
                    WindowsClipboardHelper.TrySetDropFiles([fields[1]]);
                    window?.Aux.PublishWindowsFileClipboard();
                    break;
                case "clipboard":
                    WindowsClipboardHelper.TryReadDropFiles(out var paths);
                    fields = [.. fields, .. paths];
                    break;
            }
            Console.WriteLine(string.Join('\t', fields));
        }
        window?.Close();
        return 0;
    }
}

/// <summary><see cref="PeerProgram"/> run in a process of its own.</summary>
internal sealed class PeerProcess : IDisposable
{
    private readonly Process _process;

    private PeerProcess(Process process) => _process = process;

    public string[] Ready { get; private set; } = [];

    public static async Task<PeerProcess> StartAsync(StandInServer server, string email, string password)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        foreach (string arg in new[] { typeof(PeerProgram).Assembly.Location, server.SignalingUrl.ToString().TrimEnd('/'), email, password })
            start.ArgumentList.Add(arg);
        var peer = new PeerProcess(Process.Start(start)!);
        peer.Ready = await peer.AskAsync("ready", send: false);
        return peer;
    }

    /// <summary>Sends a command and returns the fields of its answer.</summary>
    public async Task<string[]> AskAsync(string command, bool send = true)
    {
        if (send)
            await _process.StandardInput.WriteLineAsync(command);
        while (await _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)) is { } line)
        {
            if (line.Split('\t')[0] == command.Split('\t')[0])
                return line.Split('\t')[1..];
        }
        throw new EndOfStreamException($"the peer ended before answering {command}");
    }

    public void Dispose()
    {
        _process.StandardInput.Close();
        if (!_process.WaitForExit(10_000))
            _process.Kill(true);
        _process.Dispose();
    }
}
