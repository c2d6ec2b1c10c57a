/*
 * Runs real sessions between engines and checks what crosses them: chat text and files,
 * aux-channel files and clipboard text, and each way a session ends. Most tests open a session
 * through SessionWindowStandIn.ConnectAsync, which returns once both sides report the session
 * established. Each of those tests ends with Close, after which the window's Connect task
 * completes with Success. One test instead runs each side in its own peer process, driven by
 * tab-separated commands.
 */
using Osmium.Core.Network;
using Osmium.Core.Services;

namespace Osmium.Tests;

using StandInServer = Osmium.StandInServer.StandInServer;

/// <summary>
/// A running session between two engines: chat, the aux channel, and each way it ends. The
/// controller's window is <see cref="SessionWindowStandIn"/>.
/// </summary>
public class SessionTests
{
    /// <summary>
    /// Each file gets a fresh directory, so equal names never collide. The bytes are (i * 13) cut
    /// to a byte, so i = 20 gives 260 and stores 4. The content varies along the file, so a dropped
    /// or reordered chunk changes the compared bytes.
    /// </summary>
    private static string NewFile(string name, int bytes)
    {
        string path = Path.Combine(TestHost.NewDataDirectory(), name);
        File.WriteAllBytes(path, Enumerable.Range(0, bytes).Select(i => (byte)(i * 13)).ToArray());
        return path;
    }

    /// <summary>
    /// The chat list also holds each side's own outgoing copies, so only messages received from the
    /// other side count.
    /// </summary>
    private static EphemeralChatMessage? Incoming(RemoteChatService chat, Func<EphemeralChatMessage, bool> match)
        => chat.GetMessagesSnapshot().FirstOrDefault(m => !m.IsOutgoing && match(m));

    [Fact]
    public async Task Chat_CarriesTextAndAFile_BothWays()
    {
        await using var pair = await EnginePair.StartAsync("chat@example.test");
        var window = await SessionWindowStandIn.ConnectAsync(pair.A, pair.B);
        var (controller, host) = (pair.A.RemoteChat, pair.B.RemoteChat);

        // Only the controller opens the chat, and sends start only after both sides report
        // Connected.
        Assert.True((await controller.OpenChatAsync()).ok);
        await TestHost.WaitUntilAsync(() => controller.ConnectionState == RemoteChatConnectionState.Connected
            && host.ConnectionState == RemoteChatConnectionState.Connected);
        // The two sizes differ, so a file delivered the wrong way would fail the byte comparison.
        string toHost = NewFile("to-host.bin", 40_000), toController = NewFile("to-controller.bin", 30_000);
        Assert.True(await controller.SendTextAsync("hello host"));
        Assert.True(await host.SendTextAsync("hello controller"));
        Assert.True((await controller.SendLocalFileAsync(toHost)).ok);
        Assert.True((await host.SendLocalFileAsync(toController)).ok);

        // A file message matches only once its State is Completed, so the comparison below reads a
        // finished file.
        await TestHost.WaitUntilAsync(() =>
            Incoming(host, m => m.Text == "hello host") != null && Incoming(controller, m => m.Text == "hello controller") != null
            && Incoming(host, m => m.FileName == "to-host.bin" && m.State == ChatMessageTransferState.Completed) != null
            && Incoming(controller, m => m.FileName == "to-controller.bin" && m.State == ChatMessageTransferState.Completed) != null);
        var atHost = Incoming(host, m => m.FileName == "to-host.bin")!;
        var atController = Incoming(controller, m => m.FileName == "to-controller.bin")!;
        Assert.Equal(File.ReadAllBytes(toHost), File.ReadAllBytes(atHost.EphemeralFilePath!));
        Assert.Equal(File.ReadAllBytes(toController), File.ReadAllBytes(atController.EphemeralFilePath!));

        // The host's end of the chat link goes away unannounced: the controller reports it lost.
        host.DestroyCurrentSession();
        // After the host's chat session is destroyed, the controller must report Failed with the
        // LINK_LOST detail.
        await TestHost.WaitUntilAsync(() => controller.ConnectionState == RemoteChatConnectionState.Failed
            && controller.StatusDetail == "LINK_LOST");
        // The launch hook's task ends only when the window closes, so Connect completes here.
        window.Close();
        Assert.True((await window.Connect).Success);
    }

    [Fact]
    public async Task InSession_AFileReachesTheHost_AndTheHostsClipboardTextReachesTheController()
    {
        await using var pair = await EnginePair.StartAsync("aux@example.test");
        var window = await SessionWindowStandIn.ConnectAsync(pair.A, pair.B);

        // The staging root is shared by the whole process, so a unique name makes the later search
        // find only this run's file.
        string name = $"report-{Guid.NewGuid():N}.bin";
        string source = NewFile(name, 50_000);
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the thread
        // that raises the event.
        var sent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Aux.TransferProgressChanged += p =>
        {
            if (p.IsOutgoing && p.TransferType == AuxTransferType.FileBatch && p.State == AuxTransferState.Completed)
                sent.TrySetResult();
        };
        Assert.True(await window.Aux.StartSendFilesAsync([source], 1024 * 1024));
        await sent.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The received file lands somewhere under HostIn, so the search is recursive, and it must
        // match exactly one file.
        string staged = Assert.Single(Directory.GetFiles(
            Path.Combine(WindowsClipboardHelper.StagingRootDir, "HostIn"), name, SearchOption.AllDirectories));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(staged));

        // Both engines share this process's clipboard: the host's watcher picks the text up.
        var clipboard = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The GUID makes the text unique, so a value left on the clipboard earlier cannot satisfy
        // the wait.
        string text = "copied on the host " + Guid.NewGuid();
        // The handler is attached before the clipboard is set, so the incoming text cannot be
        // missed.
        window.Aux.ClipboardTextReceived += t => clipboard.TrySetResult(t);
        Assert.True(WindowsClipboardHelper.TrySetText(text));
        Assert.Equal(text, await clipboard.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        window.Close();
        Assert.True((await window.Connect).Success);
    }

    [Fact]
    public async Task AFileCopiedOnEitherSide_ReachesTheOtherSidesClipboard_EachSideInItsOwnProcess()
    {
        await using var server = await StandInServer.StartAsync(0, _ => { });
        // This engine only registers the shared account and is disposed before the two peer
        // processes sign in with it.
        using (var account = TestHost.CreateEngine(TestHost.NewDataDirectory(), server))
            await AccountTests.RegisterAsync(account, server, "files@example.test", "Secret-123");
        using var host = await PeerProcess.StartAsync(server, "files@example.test", "Secret-123");
        using var controller = await PeerProcess.StartAsync(server, "files@example.test", "Secret-123");
        await controller.AskAsync($"connect\t{host.Ready[0]}\t{host.Ready[1]}");

        // The first pass copies from controller to host, and the second from host to controller.
        foreach (var (from, to) in new[] { (controller, host), (host, controller) })
        {
            string source = NewFile($"copied-{Guid.NewGuid():N}.bin", 60_000);
            await from.AskAsync("copy\t" + source);
            var deadline = DateTime.UtcNow.AddSeconds(20);
            string[] files;
            // The receiving side's clipboard is polled every 200 ms until a path with the source's
            // file name appears, or the test fails after 20 seconds.
            while ((files = await to.AskAsync("clipboard")).All(f => Path.GetFileName(f) != Path.GetFileName(source)))
            {
                Assert.True(DateTime.UtcNow < deadline, "the copied file did not reach the other clipboard");
                await Task.Delay(200);
            }
            // The path must differ from the source, so it is the receiver's own copy and not the
            // original file.
            Assert.NotEqual(source, Assert.Single(files));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(files[0]));
        }
    }

    [Fact]
    public async Task TheHostEndsTheSession_AndTheControllerSeesTheEnd_ThenTheControllerDisconnects_AndTheHostsSessionEnds()
    {
        await using var pair = await EnginePair.StartAsync("end@example.test");
        var (a, b) = (pair.A, pair.B);
        var window = await SessionWindowStandIn.ConnectAsync(a, b);
        var controllerSaw = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        a.Coordinator.ClientSessionEnded += reason => controllerSaw.TrySetResult(reason);

        // The host ends the session, and the controller's ClientSessionEnded carries the reason
        // "Host stopped session".
        b.Coordinator.StopHostSession();
        Assert.Equal("Host stopped session", await controllerSaw.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Ended is set from the embedded client's end callback, so the window itself has seen the
        // end.
        await window.Ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(b.Coordinator.IsHostStreaming);
        window.Close();
        Assert.True((await window.Connect).Success);
        Assert.False(a.Coordinator.IsClientSessionActive);

        // A second session on the same pair checks the opposite direction: closing the
        // controller's window ends the host's session.
        window = await SessionWindowStandIn.ConnectAsync(a, b);
        var hostEnded = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached after connecting, so only the end of this session can complete
        // the wait.
        b.Coordinator.HostSessionEnded += reason => hostEnded.TrySetResult(reason);
        window.Close();
        Assert.True((await window.Connect).Success);
        Assert.Equal("Client closed session", await hostEnded.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(b.Coordinator.IsHostStreaming);
    }

    [Fact]
    public async Task ForceDisconnectAndBlockMidSession_EndBothSides()
    {
        await using var pair = await EnginePair.StartAsync("owner-live@example.test");
        var (a, b) = (pair.A, pair.B);
        using var c = TestHost.CreateEngine(TestHost.NewDataDirectory(), pair.Server);
        await AccountTests.RegisterAsync(c, pair.Server, "guest-live@example.test", "Secret-123");
        Assert.True(c.Initialize());
        // C must be authenticated with signaling before it can connect to B.
        await TestHost.WaitUntilAsync(() => c.Signaling.IsAccountAuthenticated);

        // A, on the host's account, ends C's session on B: first by force, then by blocking C.
        foreach (bool block in new[] { false, true })
        {
            var window = await SessionWindowStandIn.ConnectAsync(c, b);
            var hostEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var controllerSaw = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handlers are kept in variables so they can be detached after each pass, and the
            // next pass completes only its own tasks.
            Action<string> onHost = _ => hostEnded.TrySetResult(), onController = _ => controllerSaw.TrySetResult();
            b.Coordinator.HostSessionEnded += onHost;
            c.Coordinator.ClientSessionEnded += onController;
            if (block)
                await a.Coordinator.BlacklistControllerOnDeviceAsync(pair.IdOf(b));
            else
                await a.Coordinator.ForceDisconnectAccountDeviceAsync(pair.IdOf(b));
            // All three signals are required: the host's end, the controller's end, and the
            // window's end callback.
            await Task.WhenAll(hostEnded.Task, controllerSaw.Task, window.Ended.Task).WaitAsync(TimeSpan.FromSeconds(10));
            window.Close();
            Assert.True((await window.Connect).Success);
            Assert.False(b.Coordinator.IsHostStreaming);
            b.Coordinator.HostSessionEnded -= onHost;
            c.Coordinator.ClientSessionEnded -= onController;
            // The first pass only forces a disconnect, leaving the blacklist at 0, and C can still
            // reconnect for the second pass. Blocking then adds exactly 1 entry.
            Assert.Equal(block ? 1 : 0, (await a.AccountService.GetBlacklistAsync()).Data!.Items.Count);
        }
    }
}
