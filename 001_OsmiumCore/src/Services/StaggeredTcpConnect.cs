using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace Osmium.Core.Services;

/// <summary>
/// Connects to the first address that answers, in the manner of Happy Eyeballs (RFC 8305): the
/// addresses are tried in order, each attempt starting 250 ms after the previous one or as soon
/// as it fails, and the first socket connected wins. The other attempts are cancelled and their
/// sockets disposed.
/// </summary>
public static class StaggeredTcpConnect
{
    private static readonly TimeSpan AttemptDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// When every attempt fails, the first failure is rethrown; with no address at all a
    /// HostNotFound SocketException is thrown.
    /// </summary>
    public static async Task<Socket> ConnectAsync(
        IPAddress[] addresses,
        int port,
        Func<Socket> socketFactory,
        CancellationToken ct)
    {
        if (addresses is null || addresses.Length == 0)
            throw new SocketException((int)SocketError.HostNotFound);

        using var attemptsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var running = new List<Task<Socket>>();
        Exception? firstError = null;
        int next = 0;

        try
        {
            while (true)
            {
                if (next < addresses.Length)
                    running.Add(ConnectOneAsync(addresses[next++], port, socketFactory, attemptsCts.Token));

                // Wait for an attempt to finish, or for the stagger delay when more addresses are
                // left to start.
                Task delay = next < addresses.Length
                    ? Task.Delay(AttemptDelay, attemptsCts.Token)
                    : Task.Delay(Timeout.Infinite, attemptsCts.Token);
                Task finished = await Task.WhenAny(running.Cast<Task>().Append(delay)).ConfigureAwait(false);

                if (finished == delay)
                {
                    ct.ThrowIfCancellationRequested();
                    continue;
                }

                var attempt = (Task<Socket>)finished;
                running.Remove(attempt);
                if (attempt.Status == TaskStatus.RanToCompletion)
                    return attempt.Result;

                ct.ThrowIfCancellationRequested();
                firstError ??= attempt.Exception?.InnerException;
                if (running.Count == 0 && next >= addresses.Length)
                {
                    ExceptionDispatchInfo.Capture(firstError ?? new SocketException((int)SocketError.ConnectionRefused)).Throw();
                }
            }
        }
        finally
        {
            // Losing attempts are cancelled; any that still connect dispose their own socket.
            attemptsCts.Cancel();
            foreach (var loser in running)
            {
                _ = loser.ContinueWith(t =>
                {
                    if (t.Status == TaskStatus.RanToCompletion)
                        t.Result.Dispose();
                }, TaskScheduler.Default);
            }
        }
    }

    private static async Task<Socket> ConnectOneAsync(IPAddress address, int port, Func<Socket> socketFactory, CancellationToken ct)
    {
        Socket socket = socketFactory();
        try
        {
            await socket.ConnectAsync(new IPEndPoint(address, port), ct).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
