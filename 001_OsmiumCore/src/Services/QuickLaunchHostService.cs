using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Windows.Graphics.Imaging;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Osmium.Core.Services;

/// <summary>
/// Quick launch in both roles. As host it answers browse, validate and start requests relayed by
/// signaling from devices of the same account. As controller it sends those requests and waits
/// for the answer matching its request ID; for this PC it answers directly.
/// </summary>
public sealed class QuickLaunchHostService : IDisposable
{
    /// <summary>
    /// On time-out a browse or validate reports DeviceOffline, while a failed send reports
    /// NetworkError.
    /// </summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(20);
    /// <summary>The host waits up to LaunchWindowTimeout for a window, so the controller waits a bit longer.</summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan LaunchWindowTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Inaccessible entries are skipped instead of throwing. Hidden and system entries never
    /// appear. Only the one folder level is listed.
    /// </summary>
    private static readonly EnumerationOptions ListingOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        MatchCasing = MatchCasing.CaseInsensitive,
        RecurseSubdirectories = false,
    };

    private readonly SettingsService _settings;
    private readonly AccountService _account;
    private readonly SignalingClient _signaling;
    private readonly P2PCoordinator _coordinator;
    private readonly LoggingService _log;

    /// <summary>
    /// Keyed by request ID. An entry leaves either through its response handler or through the
    /// caller's finally, whichever runs first, so a late reply finds nothing and is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<QuickLaunchBrowseResult>> _pendingBrowse = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<QuickLaunchValidateResult>> _pendingValidate = new();
    private readonly ConcurrentDictionary<string, PendingStart> _pendingStart = new();
    /// <summary>Host side: launches still waiting for their window, by request ID.</summary>
    private readonly ConcurrentDictionary<string, HostLaunch> _hostLaunches = new();
    /// <summary>
    /// 0 until Dispose runs, then 1.
    /// </summary>
    private int _disposed;

    public QuickLaunchHostService(
        SettingsService settings,
        AccountService account,
        SignalingClient signaling,
        P2PCoordinator coordinator,
        LoggingService log)
    {
        _settings = settings;
        _account = account;
        _signaling = signaling;
        _coordinator = coordinator;
        _log = log;

        // Every handler added here is removed in Dispose.
        _signaling.QuickLaunchBrowseRequestReceived += OnBrowseRequest;
        _signaling.QuickLaunchValidateRequestReceived += OnValidateRequest;
        _signaling.QuickLaunchStartRequestReceived += OnStartRequest;
        _signaling.QuickLaunchCancelReceived += OnCancelRequest;
        _signaling.QuickLaunchBrowseResponseReceived += OnBrowseResponse;
        _signaling.QuickLaunchValidateResponseReceived += OnValidateResponse;
        _signaling.QuickLaunchStartResponseReceived += OnStartResponse;
    }

    // ── Controller side ────────────────────────────────────────────────────

    public async Task<QuickLaunchBrowseResult> BrowseAsync(string hostDeviceId, string path)
    {
        // This PC is answered in process, without signaling or CheckRequester, and the result
        // carries an empty request ID.
        if (IsLocalDevice(hostDeviceId))
            return await Task.Run(() => BuildBrowseResult(string.Empty, path)).ConfigureAwait(false);

        string requestId = NewRequestId();
        // Continuations run asynchronously so that completing from the signaling event does not
        // run the caller's code on that thread.
        var tcs = new TaskCompletionSource<QuickLaunchBrowseResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so that a reply arriving before the send returns still finds
        // its entry.
        _pendingBrowse[requestId] = tcs;
        try
        {
            if (!await _signaling.SendQuickLaunchBrowseRequestAsync(requestId, hostDeviceId, path ?? string.Empty).ConfigureAwait(false))
                return new QuickLaunchBrowseResult { RequestId = requestId, Code = OsmiumErrorCode.NetworkError };
            // No token is passed, so a browse can only time out, not be cancelled. Dispose cancels
            // it with TaskCanceledException.
            var (ok, result) = await WaitAsync(tcs.Task, QueryTimeout, CancellationToken.None).ConfigureAwait(false);
            return ok ? result! : new QuickLaunchBrowseResult { RequestId = requestId, Code = OsmiumErrorCode.DeviceOffline };
        }
        finally
        {
            _pendingBrowse.TryRemove(requestId, out _);
        }
    }

    public async Task<QuickLaunchValidateResult> ValidateAsync(string hostDeviceId, string path)
    {
        // Local validation has no icon. Only remote hosts add IconData.
        if (IsLocalDevice(hostDeviceId))
            return await Task.Run(() => BuildValidateResult(string.Empty, path)).ConfigureAwait(false);

        string requestId = NewRequestId();
        var tcs = new TaskCompletionSource<QuickLaunchValidateResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingValidate[requestId] = tcs;
        try
        {
            if (!await _signaling.SendQuickLaunchValidateRequestAsync(requestId, hostDeviceId, path ?? string.Empty).ConfigureAwait(false))
                return new QuickLaunchValidateResult { RequestId = requestId, Code = OsmiumErrorCode.NetworkError };
            var (ok, result) = await WaitAsync(tcs.Task, QueryTimeout, CancellationToken.None).ConfigureAwait(false);
            return ok ? result! : new QuickLaunchValidateResult { RequestId = requestId, Code = OsmiumErrorCode.DeviceOffline };
        }
        finally
        {
            _pendingValidate.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Asks the host to start the program and returns its final answer ("ready" or a failure).
    /// Each intermediate status, such as "launching", is passed to onStage. Cancelling tells the
    /// host to end the launch and throws OperationCanceledException.
    /// </summary>
    public async Task<QuickLaunchStartResponse> StartRemoteAppAsync(
        string targetDeviceId,
        string appId,
        string exePath,
        string appName,
        Action<string>? onStage,
        CancellationToken ct)
    {
        string requestId = NewRequestId();
        var pending = new PendingStart(onStage);
        _pendingStart[requestId] = pending;
        try
        {
            if (!await _signaling.SendQuickLaunchStartRequestAsync(requestId, targetDeviceId, appId, exePath, appName).ConfigureAwait(false))
                return new QuickLaunchStartResponse { RequestId = requestId, Status = "failed", Code = OsmiumErrorCode.NetworkError };
            try
            {
                // Intermediate "launching" replies go to onStage. The first other reply completes
                // this wait. Cancelling ct throws here and is handled below.
                var (ok, result) = await WaitAsync(pending.Completion.Task, StartTimeout, ct).ConfigureAwait(false);
                return ok
                    ? result!
                    : new QuickLaunchStartResponse { RequestId = requestId, Status = "failed", Code = OsmiumErrorCode.DeviceOffline, Reason = "LAUNCH_TIMEOUT" };
            }
            catch (OperationCanceledException)
            {
                // Not awaited, so the cancellation reaches the caller at once. The host only kills
                // the process if this message arrives.
                _ = _signaling.SendQuickLaunchCancelAsync(requestId, targetDeviceId);
                throw;
            }
        }
        finally
        {
            // Also removed after a cancel or time-out, so any later host status is dropped.
            _pendingStart.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Starts a program on this PC for its owner. On failure, error holds a reason code such as
    /// BINARY_NOT_FOUND or ACCESS_DENIED.
    /// </summary>
    public bool TryLaunchLocalExecutable(string exePath, out string error, string? appName = null)
    {
        // Only an existing file with an .exe extension is started. Anything else reports
        // BINARY_NOT_FOUND without trying.
        string path = CleanPath(exePath);
        if (!IsExecutableFile(path))
        {
            error = "BINARY_NOT_FOUND";
            return false;
        }
        // The Process handle is released at once and the program keeps running. proc is null when
        // the shell hands the file to a running program, so pid 0 is logged.
        try
        {
            using Process? proc = StartProcess(path);
            _log.Info($"Quick launch: started {appName ?? Path.GetFileName(path)} locally (pid {proc?.Id ?? 0})");
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = StartFailureReason(ex);
            _log.Warn($"Quick launch: local start of {path} failed: {ex.Message}");
            return false;
        }
    }

    private void OnBrowseResponse(QuickLaunchBrowseResult result)
    {
        // A null ID maps to the empty string, which never matches: request IDs are always 32 hex
        // characters.
        if (_pendingBrowse.TryRemove(result.RequestId ?? string.Empty, out var tcs))
            tcs.TrySetResult(result);
    }

    private void OnValidateResponse(QuickLaunchValidateResult result)
    {
        if (_pendingValidate.TryRemove(result.RequestId ?? string.Empty, out var tcs))
            tcs.TrySetResult(result);
    }

    private void OnStartResponse(QuickLaunchStartResponse response)
    {
        // Looked up, not removed, because "launching" can arrive before the final reply. The entry
        // stays until StartRemoteAppAsync's finally.
        if (!_pendingStart.TryGetValue(response.RequestId ?? string.Empty, out var pending))
            return;
        // Only a successful "launching" counts as a stage. Any other status, including an unknown
        // one, ends the wait.
        if (response.Ok && string.Equals(response.Status, "launching", StringComparison.OrdinalIgnoreCase))
        {
            // A throwing callback is logged, so it cannot break the signaling event dispatch.
            try { pending.OnStage?.Invoke(response.Status); } catch (Exception ex) { _log.Warn($"Quick launch stage callback failed: {ex.Message}"); }
            return;
        }
        // Only the first final reply counts. Duplicates are ignored.
        pending.Completion.TrySetResult(response);
    }

    // ── Host side ──────────────────────────────────────────────────────────

    private void OnBrowseRequest(QuickLaunchBrowseRequestEventArgs e)
    {
        // Run off the signaling event thread, since listing a folder can block on slow or network
        // drives.
        _ = Task.Run(async () =>
        {
            // Browsing and validating stay allowed while this PC is being controlled. Only starts
            // are refused.
            var denied = CheckRequester(e.RequesterUserId, forStart: false);
            QuickLaunchBrowseResult res = denied is { } d
                ? new QuickLaunchBrowseResult { RequestId = e.RequestId, Code = d.Code, Reason = d.Reason }
                : BuildBrowseResult(e.RequestId, e.Path);
            await _signaling.SendQuickLaunchBrowseResponseAsync(e.RequesterDeviceId, res).ConfigureAwait(false);
        });
    }

    private void OnValidateRequest(QuickLaunchValidateRequestEventArgs e)
    {
        _ = Task.Run(async () =>
        {
            var denied = CheckRequester(e.RequesterUserId, forStart: false);
            QuickLaunchValidateResult res = denied is { } d
                ? new QuickLaunchValidateResult { RequestId = e.RequestId, Code = d.Code, Reason = d.Reason }
                : await BuildValidateResultWithIconAsync(e.RequestId, e.Path).ConfigureAwait(false);
            await _signaling.SendQuickLaunchValidateResponseAsync(e.RequesterDeviceId, res).ConfigureAwait(false);
        });
    }

    private void OnStartRequest(QuickLaunchStartRequestEventArgs e)
    {
        _ = Task.Run(() => RunHostLaunchAsync(e));
    }

    /// <summary>
    /// A cancel is honoured only from the device that asked for the launch, with both IDs
    /// normalized before comparing.
    /// </summary>
    private void OnCancelRequest(string requestId, string requesterDeviceId)
    {
        if (!_hostLaunches.TryGetValue(requestId, out var launch))
            return;
        if (!string.Equals(DeviceIdentity.NormalizeDeviceId(launch.RequesterDeviceId),
                DeviceIdentity.NormalizeDeviceId(requesterDeviceId), StringComparison.Ordinal))
            return;
        // Set before Cancel so that the catch in RunHostLaunchAsync sees it and kills the tree. A
        // cancel from Dispose leaves it false, and the program survives.
        launch.KillRequested = true;
        // The launch may finish and dispose its source between the lookup and this call.
        try { launch.Cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Answers "launching", starts the program, then waits for it to show a main window:
    /// "ready" with its pid, or "failed" when it exits with an error code or shows nothing in
    /// time. A process that exits with code 0 has handed over to another (a launcher) and counts
    /// as ready. A cancel from the requester kills the process tree.
    /// </summary>
    private async Task RunHostLaunchAsync(QuickLaunchStartRequestEventArgs e)
    {
        string path = CleanPath(e.ExePath);
        var denied = CheckRequester(e.RequesterUserId, forStart: true);
        // Permission is checked first, so a refused requester gets the refusal code, not
        // BINARY_NOT_FOUND.
        if (denied is null && !IsExecutableFile(path))
            denied = (OsmiumErrorCode.QuickLaunchNotFound, "BINARY_NOT_FOUND");
        if (denied is { } d)
        {
            await SendStartAsync(e, "failed", false, d.Code, d.Reason, 0).ConfigureAwait(false);
            return;
        }

        var launch = new HostLaunch(e.RequesterDeviceId);
        // A repeated request ID gets no answer. The launch already registered under it carries on.
        if (!_hostLaunches.TryAdd(e.RequestId, launch))
        {
            launch.Cts.Dispose();
            return;
        }
        Process? proc = null;
        try
        {
            // Sent before starting, so the controller's onStage fires and its 60-second wait
            // covers the whole launch.
            await SendStartAsync(e, "launching", true, OsmiumErrorCode.Ok, string.Empty, 0).ConfigureAwait(false);
            try
            {
                proc = StartProcess(path);
            }
            catch (Exception ex)
            {
                _log.Warn($"Quick launch: start of {path} for {e.RequesterDeviceId} failed: {ex.Message}");
                // Every start failure uses QuickLaunchNotFound. The reason tells ACCESS_DENIED
                // apart from BINARY_NOT_FOUND.
                await SendStartAsync(e, "failed", false, OsmiumErrorCode.QuickLaunchNotFound, StartFailureReason(ex), 0).ConfigureAwait(false);
                return;
            }
            _log.Info($"Quick launch: started {e.AppName} ({path}) for {e.RequesterDeviceId}, pid {proc?.Id ?? 0}");
            if (proc is null)
            {
                // The shell handed the file to an already running program.
                await SendStartAsync(e, "ready", true, OsmiumErrorCode.Ok, string.Empty, 0).ConfigureAwait(false);
                return;
            }

            // 45 seconds, under the controller's 60, so FOREGROUND_TIMEOUT normally arrives before
            // the controller gives up with LAUNCH_TIMEOUT.
            var deadline = DateTime.UtcNow + LaunchWindowTimeout;
            while (true)
            {
                // Refresh drops the Process object's cached state. Without it HasExited and
                // MainWindowHandle could keep stale values.
                proc.Refresh();
                if (proc.HasExited)
                {
                    // Exit code 0 is read as a hand-over and reported ready, with the pid of the
                    // process that has already ended.
                    bool handedOver = proc.ExitCode == 0;
                    await SendStartAsync(e, handedOver ? "ready" : "failed", handedOver,
                        handedOver ? OsmiumErrorCode.Ok : OsmiumErrorCode.QuickLaunchNotFound,
                        handedOver ? string.Empty : "PROCESS_EXITED_EARLY", proc.Id).ConfigureAwait(false);
                    return;
                }
                if (proc.MainWindowHandle != IntPtr.Zero)
                {
                    await SendStartAsync(e, "ready", true, OsmiumErrorCode.Ok, string.Empty, proc.Id).ConfigureAwait(false);
                    return;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    await SendStartAsync(e, "failed", false, OsmiumErrorCode.QuickLaunchNotFound, "FOREGROUND_TIMEOUT", proc.Id).ConfigureAwait(false);
                    return;
                }
                // Polled every 250 ms, roughly 180 checks over 45 seconds. The token makes a
                // cancel end the delay at once with OperationCanceledException.
                await Task.Delay(250, launch.Cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // No reply is sent after a cancel. The process is killed only for a requester's
            // cancel, and only once it was started.
            if (launch.KillRequested && proc is not null)
            {
                try
                {
                    proc.Kill(entireProcessTree: true);
                    _log.Info($"Quick launch: {e.RequestId} cancelled by {e.RequesterDeviceId}, process {proc.Id} ended");
                }
                catch (Exception ex)
                {
                    _log.Warn($"Quick launch: ending cancelled process failed: {ex.Message}");
                }
            }
        }
        finally
        {
            // Removed before the source is disposed. A cancel that looked the launch up just
            // before can still hit ObjectDisposedException, which both callers catch.
            _hostLaunches.TryRemove(e.RequestId, out _);
            launch.Cts.Dispose();
            proc?.Dispose();
        }
    }

    private Task<bool> SendStartAsync(QuickLaunchStartRequestEventArgs e, string status, bool ok, int code, string reason, int pid) =>
        _signaling.SendQuickLaunchStartResponseAsync(e.RequesterDeviceId, new QuickLaunchStartResponse
        {
            RequestId = e.RequestId,
            Status = status,
            Ok = ok,
            Code = code,
            Reason = reason,
            Pid = pid,
        });

    /// <summary>
    /// Null when the request may be served: quick launch is on, this PC is signed in and the
    /// requester is the same user. Starts are also refused while this PC is being controlled.
    /// </summary>
    private (int Code, string Reason)? CheckRequester(string requesterUserId, bool forStart)
    {
        // The order sets which code a refused requester sees: disabled, then not signed in, then
        // another user, then busy.
        if (!_settings.Settings.HostAllowQuickLaunch)
            return (OsmiumErrorCode.QuickLaunchDisabled, string.Empty);
        if (!_account.IsLoggedIn || string.IsNullOrEmpty(_account.CurrentUserId))
            return (OsmiumErrorCode.AccountAuthRequired, string.Empty);
        // Exact, case-sensitive match of user IDs.
        if (!string.Equals(requesterUserId, _account.CurrentUserId, StringComparison.Ordinal))
            return (OsmiumErrorCode.Forbidden, string.Empty);
        if (forStart && _coordinator.IsHostStreaming)
            return (OsmiumErrorCode.ConcurrentOperation, "HOST_BUSY");
        return null;
    }

    // ── Host file system ───────────────────────────────────────────────────

    /// <summary>
    /// Lists the folders and executables in path; an empty path lists the drives.
    /// </summary>
    private static QuickLaunchBrowseResult BuildBrowseResult(string requestId, string? path)
    {
        var res = new QuickLaunchBrowseResult { RequestId = requestId };
        string target = CleanPath(path);
        try
        {
            // Only ready fixed, removable and network drives are listed. Other drive types are
            // left out.
            if (target.Length == 0)
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network)
                        res.Directories.Add(new QuickLaunchBrowseEntry { Name = drive.Name, Path = drive.RootDirectory.FullName });
                }
                res.Ok = true;
                return res;
            }

            // A relative path resolves against this process's current directory.
            string full = Path.GetFullPath(target);
            if (!Directory.Exists(full))
                return Fail(res, "DIRECTORY_NOT_FOUND");
            var dir = new DirectoryInfo(full);
            res.CurrentPath = dir.FullName;
            // Empty at a drive root.
            res.ParentPath = dir.Parent?.FullName ?? string.Empty;
            res.Directories.AddRange(dir.EnumerateDirectories("*", ListingOptions)
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new QuickLaunchBrowseEntry { Name = d.Name, Path = d.FullName }));
            res.Executables.AddRange(ListExecutables(dir));
            res.Ok = true;
            return res;
        }
        catch (UnauthorizedAccessException)
        {
            return Fail(res, "ACCESS_DENIED");
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return Fail(res, "PATH_NOT_FOUND");
        }

        // Lists are cleared so a failure never carries a partial listing.
        static QuickLaunchBrowseResult Fail(QuickLaunchBrowseResult r, string reason)
        {
            r.Ok = false;
            r.Code = OsmiumErrorCode.QuickLaunchNotFound;
            r.Reason = reason;
            r.Directories.Clear();
            r.Executables.Clear();
            return r;
        }
    }

    /// <summary>
    /// Resolves path to one executable: an .exe file, or a folder holding exactly one. A folder
    /// with several returns them as candidates to choose from.
    /// </summary>
    private static QuickLaunchValidateResult BuildValidateResult(string requestId, string? path)
    {
        // Starts as a failure, so every early return keeps QuickLaunchNotFound with just a reason.
        // Only Resolved or the candidate branch set Ok.
        var res = new QuickLaunchValidateResult { RequestId = requestId, Code = OsmiumErrorCode.QuickLaunchNotFound };
        string target = CleanPath(path);
        try
        {
            if (target.Length == 0)
            {
                res.Reason = "PATH_NOT_FOUND";
                return res;
            }
            string full = Path.GetFullPath(target);
            // A path naming a file is never treated as a folder, even when it is not an .exe.
            if (File.Exists(full))
            {
                if (!IsExecutableFile(full))
                {
                    res.Reason = "NOT_VALID_EXE";
                    return res;
                }
                return Resolved(res, full);
            }
            if (!Directory.Exists(full))
            {
                res.Reason = "PATH_NOT_FOUND";
                return res;
            }

            var exes = ListExecutables(new DirectoryInfo(full)).ToList();
            if (exes.Count == 0)
            {
                res.Reason = "NO_EXECUTABLE_IN_DIR";
                return res;
            }
            if (exes.Count == 1)
                return Resolved(res, exes[0].Path);

            // Ok without a ResolvedExePath: the controller has to pick one of the Candidates and
            // validate or start that path.
            res.Ok = true;
            res.Code = OsmiumErrorCode.Ok;
            res.NeedsExeSelection = true;
            res.DirectoryPath = full;
            res.Candidates = exes;
            return res;
        }
        catch (UnauthorizedAccessException)
        {
            res.Reason = "ACCESS_DENIED";
            return res;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            res.Reason = "PATH_NOT_FOUND";
            return res;
        }

        static QuickLaunchValidateResult Resolved(QuickLaunchValidateResult r, string exe)
        {
            r.Ok = true;
            r.Code = OsmiumErrorCode.Ok;
            r.ResolvedExePath = exe;
            r.DirectoryPath = Path.GetDirectoryName(exe) ?? string.Empty;
            r.SuggestedName = SuggestName(exe);
            return r;
        }
    }

    private static async Task<QuickLaunchValidateResult> BuildValidateResultWithIconAsync(string requestId, string? path)
    {
        var res = BuildValidateResult(requestId, path);
        // An icon is fetched only when a single executable was resolved.
        if (res.Ok && !res.NeedsExeSelection)
            res.IconData = await TryGetIconDataUriAsync(res.ResolvedExePath).ConfigureAwait(false);
        return res;
    }

    private static IEnumerable<QuickLaunchBrowseEntry> ListExecutables(DirectoryInfo dir) =>
        dir.EnumerateFiles("*.exe", ListingOptions)
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => new QuickLaunchBrowseEntry { Name = f.Name, Path = f.FullName });

    /// <summary>The file description from the version resource, else the file name without .exe.</summary>
    private static string SuggestName(string exePath)
    {
        try
        {
            // Version info errors fall through to the file name. For example, "C:\Tools\app.exe"
            // with no description gives "app".
            string? description = FileVersionInfo.GetVersionInfo(exePath).FileDescription?.Trim();
            if (!string.IsNullOrEmpty(description))
                return description;
        }
        catch (Exception)
        {
        }
        return Path.GetFileNameWithoutExtension(exePath);
    }

    /// <summary>
    /// The shell's 64-pixel icon for the file as a PNG data URI; empty outside Windows or when the
    /// shell has none.
    /// </summary>
    private static async Task<string> TryGetIconDataUriAsync(string exePath)
    {
        if (!OperatingSystem.IsWindows())
            return string.Empty;
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(exePath);
            using StorageItemThumbnail thumb = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, 64, ThumbnailOptions.UseCurrentScale);
            if (thumb is null || thumb.Size == 0)
                return string.Empty;
            var decoder = await BitmapDecoder.CreateAsync(thumb);
            // Decoded to raw BGRA pixels and re-encoded, so the output is PNG whatever format the
            // thumbnail stream holds.
            var pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, new BitmapTransform(),
                ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
            using var output = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
            // 96 DPI on both axes keeps the pixel size as decoded.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                decoder.PixelWidth, decoder.PixelHeight, 96, 96, pixels.DetachPixelData());
            await encoder.FlushAsync();
            // checked throws for a stream over 4 GB. The catch below then returns empty.
            uint size = checked((uint)output.Size);
            var png = new byte[size];
            using var reader = new DataReader(output.GetInputStreamAt(0));
            await reader.LoadAsync(size);
            reader.ReadBytes(png);
            // Detaching stops the reader's disposal from closing the stream it borrowed.
            reader.DetachStream();
            return "data:image/png;base64," + Convert.ToBase64String(png);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    // ── Helpers ────────────────────────────────────────────────────────────

    /// <summary>Trims spaces and the quotes Explorer's "Copy as path" adds.</summary>
    private static string CleanPath(string? path) => (path ?? string.Empty).Trim().Trim('"').Trim();

    /// <summary>
    /// The extension match ignores case, so "APP.EXE" passes. The cheap checks come before the disk
    /// check.
    /// </summary>
    private static bool IsExecutableFile(string path) =>
        path.Length > 0
        && string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)
        && File.Exists(path);

    /// <summary>
    /// With the shell, Process.Start can return null when the file goes to an already running
    /// program. The working directory is the exe's folder, so its relative file lookups resolve
    /// there.
    /// </summary>
    private static Process? StartProcess(string exePath) =>
        Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
            UseShellExecute = true,
        });

    /// <summary>ERROR_ACCESS_DENIED (5) and ERROR_ELEVATION_REQUIRED (740) map to ACCESS_DENIED.</summary>
    private static string StartFailureReason(Exception ex) =>
        ex is Win32Exception { NativeErrorCode: 5 or 740 } || ex is UnauthorizedAccessException
            ? "ACCESS_DENIED"
            : "BINARY_NOT_FOUND";

    /// <summary>
    /// Both IDs are normalized, so the same device written differently still counts as local.
    /// </summary>
    private bool IsLocalDevice(string deviceId) =>
        string.Equals(DeviceIdentity.NormalizeDeviceId(deviceId),
            DeviceIdentity.NormalizeDeviceId(_settings.Identity.DeviceId), StringComparison.Ordinal);

    /// <summary>
    /// 32 hex digits without dashes, never empty.
    /// </summary>
    private static string NewRequestId() => Guid.NewGuid().ToString("N");

    /// <summary>(true, result) when task finished in time; (false, default) on time-out.</summary>
    private static async Task<(bool Ok, T? Result)> WaitAsync<T>(Task<T> task, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            // A cancelled ct or a cancelled task throws to the caller. Only a time-out becomes
            // (false, default).
            return (true, await task.WaitAsync(timeout, ct).ConfigureAwait(false));
        }
        catch (TimeoutException)
        {
            return (false, default);
        }
    }

    public void Dispose()
    {
        // The swap makes a second Dispose do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _signaling.QuickLaunchBrowseRequestReceived -= OnBrowseRequest;
        _signaling.QuickLaunchValidateRequestReceived -= OnValidateRequest;
        _signaling.QuickLaunchStartRequestReceived -= OnStartRequest;
        _signaling.QuickLaunchCancelReceived -= OnCancelRequest;
        _signaling.QuickLaunchBrowseResponseReceived -= OnBrowseResponse;
        _signaling.QuickLaunchValidateResponseReceived -= OnValidateResponse;
        _signaling.QuickLaunchStartResponseReceived -= OnStartResponse;

        // Waiting callers get TaskCanceledException instead of waiting for their time-out.
        foreach (var tcs in _pendingBrowse.Values) tcs.TrySetCanceled();
        foreach (var tcs in _pendingValidate.Values) tcs.TrySetCanceled();
        foreach (var p in _pendingStart.Values) p.Completion.TrySetCanceled();
        // Launches stop being watched; the programs themselves keep running.
        foreach (var launch in _hostLaunches.Values)
        {
            try { launch.Cts.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Controller-side state for one start: the stage callback and the final reply.
    /// </summary>
    private sealed class PendingStart
    {
        public PendingStart(Action<string>? onStage) => OnStage = onStage;
        public Action<string>? OnStage { get; }
        public TaskCompletionSource<QuickLaunchStartResponse> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Host-side state for one launch. Cts stops watching the launch, and KillRequested decides
    /// whether stopping also kills the process.
    /// </summary>
    private sealed class HostLaunch
    {
        public HostLaunch(string requesterDeviceId) => RequesterDeviceId = requesterDeviceId;
        public string RequesterDeviceId { get; }
        public CancellationTokenSource Cts { get; } = new();
        /// <summary>
        /// Volatile because the cancel handler writes it on one thread while the launch task reads
        /// it on another.
        /// </summary>
        public volatile bool KillRequested;
    }
}
