using System.Diagnostics;
using Osmium.Core.Services;

namespace Osmium.App.Services;

/// <summary>
/// Runs inside the Windows system service ("--service") next to the native service loop. While
/// boot-time auto-start is on and no desktop UI process is running, it keeps one headless
/// "--service-host" process alive; the desktop UI makes that host end through the shared yield
/// events, and the supervisor starts it again once the UI is gone.
/// </summary>
internal sealed class ServiceBootHostSupervisor : IDisposable
{
    private const int PollIntervalMs = 2000;
    private const int StopWaitMs = 5000;

    private readonly CancellationTokenSource _cts = new();
    private Thread? _thread;
    private Process? _host;

    public void Start()
    {
        if (_thread != null)
            return;
        _thread = new Thread(Run) { IsBackground = true, Name = "ServiceBootHostSupervisor" };
        _thread.Start();
    }

    private void Run()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                bool hostRunning = _host != null && !_host.HasExited;
                if (!hostRunning
                    && ServiceAutoStartHelper.IsServiceAutoStartEnabled()
                    && !ServiceAutoStartHelper.IsDesktopUiActive())
                {
                    _host?.Dispose();
                    _host = null;
                    // Requests left from the last UI session would end the new host at once.
                    ServiceAutoStartHelper.ResetServiceHostSignals();
                    _host = StartHost();
                }
            }
            catch (Exception)
            {
                // A failed start is tried again on the next poll.
            }
            _cts.Token.WaitHandle.WaitOne(PollIntervalMs);
        }
    }

    private static Process? StartHost()
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
            return null;
        return Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            Arguments = "--service-host",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
        });
    }

    public void Dispose()
    {
        _cts.Cancel();
        _thread?.Join(StopWaitMs);
        var host = _host;
        _host = null;
        if (host != null)
        {
            try
            {
                if (!host.HasExited)
                {
                    ServiceAutoStartHelper.SignalServiceHostStop();
                    if (!host.WaitForExit(StopWaitMs))
                        host.Kill();
                }
            }
            catch (Exception)
            {
            }
            host.Dispose();
        }
        _cts.Dispose();
    }
}
