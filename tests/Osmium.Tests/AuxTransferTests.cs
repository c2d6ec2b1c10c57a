/*
 * Tests the auxiliary file-transfer channel by wiring a controller channel and a host channel to
 * each other through in-memory queues, one queue and delivery thread per direction. Each test
 * sends from the controller and watches its progress events. The host's ValidateIncomingTransfer
 * hook decides refusals. Dispose completes the queues so the delivery threads end, then disposes
 * both channels and the log.
 */
using System.Collections.Concurrent;
using Osmium.Core.Network;
using Osmium.Core.Services;

namespace Osmium.Tests;

/// <summary>Two AuxTransferChannels joined back to back, each packet delivered in order on its own thread.</summary>
public sealed class AuxTransferTests : IDisposable
{
    private readonly LoggingService _log = new(TestHost.NewDataDirectory());
    /// <summary>
    /// Kept so Dispose can complete every queue and let its delivery thread finish.
    /// </summary>
    private readonly List<BlockingCollection<byte[]>> _links = new();
    private readonly AuxTransferChannel _controller;
    private readonly AuxTransferChannel _host;
    private readonly ConcurrentQueue<AuxTransferProgress> _controllerProgress = new();

    public AuxTransferTests()
    {
        AuxTransferChannel? controller = null, host = null;
        // The peer is looked up only when a packet is delivered, and by then both channels exist;
        // this is how the two can refer to each other. The first argument is true for the
        // controller.
        controller = new AuxTransferChannel(true, Link(() => host!), _log);
        host = new AuxTransferChannel(false, Link(() => controller), _log);
        (_controller, _host) = (controller, host);
        _controller.TransferProgressChanged += p => _controllerProgress.Enqueue(p);
    }

    private Func<byte[], int, bool> Link(Func<AuxTransferChannel> peer)
    {
        var queue = new BlockingCollection<byte[]>();
        _links.Add(queue);
        new Thread(() =>
        {
            foreach (var packet in queue.GetConsumingEnumerable())
                peer().HandleIncomingPacket(packet);
        }) { IsBackground = true }.Start();
        // Copies the first length bytes, so a queued packet does not share the sender's buffer.
        // The send reports whether the queue accepted the packet.
        return (data, length) => queue.TryAdd(data.AsSpan(0, length).ToArray());
    }

    private static string NewFile(int bytes)
    {
        string path = Path.Combine(TestHost.NewDataDirectory(), "report.bin");
        // Byte i holds i*7 truncated to a byte; for example, byte 37 is 259 mod 256 = 3. Each call
        // gets its own directory, so the shared file name never collides.
        File.WriteAllBytes(path, Enumerable.Range(0, bytes).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    [Fact]
    public async Task AFile_PastTheSizeLimit_IsRefusedBeforeSending()
    {
        // A 50,000-byte file against a 10,000-byte limit makes the start fail, and the refusal
        // also appears in the progress reports.
        Assert.False(await _controller.StartSendFilesAsync([NewFile(50_000)], 10_000));
        Assert.Contains(_controllerProgress, p =>
            p.State == AuxTransferState.Rejected && p.RejectReason == AuxTransferRejectReason.TooLarge);
    }

    [Fact]
    public async Task AFile_TheReceiverRefuses_IsReportedRejectedToTheSender()
    {
        // What the host answers for HostToControllerOnly.
        _host.ValidateIncomingTransfer = (_, _) => AuxTransferRejectReason.DirectionNotAllowed;
        var filesArrived = false;
        _host.FilesReceived += (_, _, _) => filesArrived = true;

        // The start itself succeeds. The host's refusal reaches the sender later as a Rejected
        // progress report.
        Assert.True(await _controller.StartSendFilesAsync([NewFile(5_000)], 1024 * 1024));
        await TestHost.WaitUntilAsync(() => _controllerProgress.Any(p =>
            p.State == AuxTransferState.Rejected && p.RejectReason == AuxTransferRejectReason.DirectionNotAllowed));
        Assert.False(filesArrived);
    }

    [Fact]
    public async Task AFile_DeletedBeforeItsBytesAreRead_FailsThatTransferOnly()
    {
        string deleted = NewFile(5_000);
        // The host deletes the file while it weighs the start, before the sender reads a byte.
        _host.ValidateIncomingTransfer = (_, _) => { File.Delete(deleted); return AuxTransferRejectReason.None; };
        Assert.True(await _controller.StartSendFilesAsync([deleted], 1024 * 1024));
        await TestHost.WaitUntilAsync(() => _controllerProgress.Any(p =>
            p.State == AuxTransferState.Failed && p.RejectReason == AuxTransferRejectReason.IoError));

        // With the hook cleared, a second file must still arrive, which shows the failure stayed
        // with the first transfer.
        _host.ValidateIncomingTransfer = null;
        var filesArrived = false;
        _host.FilesReceived += (_, _, _) => filesArrived = true;
        Assert.True(await _controller.StartSendFilesAsync([NewFile(5_000)], 1024 * 1024));
        await TestHost.WaitUntilAsync(() => filesArrived);
    }

    public void Dispose()
    {
        // Completing the queues ends the delivery loops before the channels they call into are
        // disposed.
        foreach (var link in _links)
            link.CompleteAdding();
        _controller.Dispose();
        _host.Dispose();
        _log.Dispose();
    }
}
