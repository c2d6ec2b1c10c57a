using System.Runtime.InteropServices;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Osmium.Core.Services;

namespace Osmium.Tests;

/// <summary>
/// What RemoteSessionWindow (WinUI, not run here) does through NativeMethods for one session: the
/// aux channel with its file clipboard and the host's file policy, Osmium_StartClientEmbedded,
/// the session confirm on OnStarted, the feature config, and on close OnClientHandleReady(0) and
/// Osmium_StopClientEmbedded. Installed as the coordinator's LaunchRemoteSessionAsync, whose task
/// ends when the "window" closes. Left out: the incoming-transfer check (ValidateIncomingTransfer),
/// writing received text and images to the clipboard, video, input and every control.
/// </summary>
internal sealed class SessionWindowStandIn
{
    private readonly EngineService _engine;
    private readonly RemoteSessionLaunchArgs _args;
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private OsmiumEmbeddedClientStartedDelegate? _startedDel;
    private OsmiumHostEndedDelegate? _endedDel;
    private OsmiumEmbeddedClientAuxDataDelegate? _auxDataDel;
    private nint _clientHandle;
    private volatile bool _hostAllowsFileTransfer;

    private SessionWindowStandIn(EngineService engine, RemoteSessionLaunchArgs args)
    {
        _engine = engine;
        _args = args;
    }

    public RemoteSessionLaunchArgs Args => _args;
    public AuxTransferChannel Aux { get; private set; } = null!;
    public TaskCompletionSource<string?> Ended { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<(bool Success, string Message)> Connect { get; private set; } = null!;
    public HostSessionActiveInfo Host { get; private set; } = null!;

    /// <summary>
    /// Connects the controller to the host by ID and the host's current code, as the connect page
    /// does, and returns once both sides have the session established.
    /// </summary>
    public static async Task<SessionWindowStandIn> ConnectAsync(EngineService controller, EngineService host)
    {
        var hostStarted = new TaskCompletionSource<HostSessionActiveInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<HostSessionActiveInfo> onHost = info => hostStarted.TrySetResult(info);
        host.Coordinator.HostSessionStarted += onHost;
        try
        {
            var identity = host.SettingsService.Identity;
            var window = await ConnectAsync(controller, identity.DeviceId, identity.TemporaryAccessCode);
            window.Host = await hostStarted.Task.WaitAsync(TimeSpan.FromSeconds(15));
            return window;
        }
        finally
        {
            host.Coordinator.HostSessionStarted -= onHost;
        }
    }

    /// <summary>The same for a host in another process: returns once the controller's session is established.</summary>
    public static async Task<SessionWindowStandIn> ConnectAsync(EngineService controller, string deviceId, string code)
    {
        var opened = InstallOn(controller);
        var established = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string, long> onEstablished = (sid, _) => established.TrySetResult(sid);
        controller.Coordinator.ClientSessionEstablished += onEstablished;
        try
        {
            var connect = controller.Coordinator.ConnectToRemoteAsync(deviceId, code, CancellationToken.None);
            if (await Task.WhenAny(opened, connect).WaitAsync(TimeSpan.FromSeconds(30)) == connect)
                Assert.Fail("no session: " + (await connect).Message);
            var window = await opened;
            window.Connect = connect;
            Assert.Equal(window.Args.SessionId, await established.Task.WaitAsync(TimeSpan.FromSeconds(15)));
            return window;
        }
        finally
        {
            controller.Coordinator.ClientSessionEstablished -= onEstablished;
        }
    }

    /// <summary>Sets the controller's launch hook; the task gives the window once it is open.</summary>
    private static Task<SessionWindowStandIn> InstallOn(EngineService engine)
    {
        var opened = new TaskCompletionSource<SessionWindowStandIn>(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.Coordinator.LaunchRemoteSessionAsync = args =>
        {
            var window = new SessionWindowStandIn(engine, args);
            window.Start();
            opened.TrySetResult(window);
            return window._closed.Task;
        };
        return opened.Task;
    }

    private void Start()
    {
        var settings = _engine.SettingsService.Settings;
        Aux = new AuxTransferChannel(
            true,
            (data, len) =>
            {
                var handle = Volatile.Read(ref _clientHandle);
                return handle != IntPtr.Zero && NativeMethods.Osmium_ClientSendAuxData(handle, data, len) != 0;
            },
            _engine.Logging,
            _args.TransportRoute == TransportRoutes.CloudRelay || _args.KcpEnabled);
        Aux.HostFileTransferPolicyReceived += allows => _hostAllowsFileTransfer = allows;
        // CanSendFilesToHostNow; the foreground window is never this one, which has no handle.
        Aux.AttachWindowsFileClipboard(
            () => _hostAllowsFileTransfer && settings.EnableFileTransfer
                && settings.FileTransferDirection is FileTransferDirection.Bidirectional or FileTransferDirection.ControllerToHostOnly
                ? Math.Clamp(settings.FileTransferMaxSizeMb, 1, 4096) * 1024L * 1024
                : 0,
            _ => { },
            window => window == nint.Zero);
        _startedDel = (_, _, _, _) => { _engine.Coordinator.ConfirmClientSessionAsync(_args.SessionId); };
        _endedDel = (code, msg) =>
        {
            Ended.TrySetResult(msg);
            var handle = Interlocked.Exchange(ref _clientHandle, IntPtr.Zero);
            if (handle != IntPtr.Zero)
            {
                _args.OnClientHandleReady?.Invoke(nint.Zero);
                _ = Task.Run(() => NativeMethods.Osmium_StopClientEmbedded(handle));
            }
        };
        _auxDataDel = (dataPtr, length) =>
        {
            var buffer = new byte[length];
            Marshal.Copy(dataPtr, buffer, 0, length);
            Aux.HandleIncomingPacket(buffer);
        };

        var cfg = _args.InitialConfig;
        var callbacks = new OsmiumClientCallbacks
        {
            OnStarted = Marshal.GetFunctionPointerForDelegate(_startedDel),
            OnEnded = Marshal.GetFunctionPointerForDelegate(_endedDel),
            OnAuxData = Marshal.GetFunctionPointerForDelegate(_auxDataDel),
        };
        if (NativeMethods.Osmium_StartClientEmbedded(_args.Transport, IntPtr.Zero, 1280, 720, 1f,
                ref cfg, ref callbacks, out var handle) == 0 || handle == IntPtr.Zero)
            throw new InvalidOperationException("the embedded client did not start");
        _clientHandle = handle;
        _args.OnClientHandleReady?.Invoke(handle);
        // StartAuxTransferAfterSessionReady: the feature config goes out first.
        Aux.SendFeatureConfig(new AuxFeatureConfig(
            settings.EnableSharedClipboard,
            settings.EnableFileTransfer,
            settings.FileTransferDirection,
            Math.Clamp(settings.FileTransferMaxSizeMb, 1, 4096),
            Math.Clamp(settings.SharedClipboardMaxSizeMb, 1, 64)));
    }

    /// <summary>The user closes the window.</summary>
    public void Close()
    {
        Aux.Dispose();
        var handle = Interlocked.Exchange(ref _clientHandle, IntPtr.Zero);
        if (handle != IntPtr.Zero)
        {
            _args.OnClientHandleReady?.Invoke(nint.Zero);
            NativeMethods.Osmium_StopClientEmbedded(handle);
        }
        _closed.TrySetResult();
    }
}
