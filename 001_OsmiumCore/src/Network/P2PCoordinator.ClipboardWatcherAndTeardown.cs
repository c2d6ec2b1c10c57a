/*
 * Polls the host's Windows clipboard on a background task and forwards new text or images to the
 * peer over the auxiliary channel, and tears down the host session's native and managed resources.
 * StartHostClipboardWatcher stops any earlier watcher before storing a new cancellation source,
 * which StopHostClipboardWatcher takes atomically and cancels. StopHostSession snapshots and
 * clears all host fields under _hostLock, then releases the captured resources outside the lock.
 * The watcher and aux channel are released only when a session existed. Dispose unsubscribes from
 * signaling events, disconnects extended displays and stops the host session.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.Core.Network;

public sealed partial class P2PCoordinator : IDisposable
{
    private void StartHostClipboardWatcher(AuxTransferChannel channel)
    {
        // Stopping the previous watcher first keeps at most one polling loop started through this
        // method.
        StopHostClipboardWatcher();
        var cts = new CancellationTokenSource();
        Volatile.Write(ref _hostClipboardWatchCts, cts);
        var ct = cts.Token;
        _ = Task.Run(async () =>
        {
            // Null means no sequence number has been seen yet, so the first poll always passes the
            // unchanged-sequence check.
            uint? lastSeq = null;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(200, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var seq = WindowsClipboardHelper.GetSequenceNumber();
                // An unchanged sequence number from the helper is treated as no new clipboard
                // content since the last poll.
                if (lastSeq != null && seq == lastSeq.Value) continue;
                lastSeq = seq;

                var lastWritten = Volatile.Read(ref _lastHostWrittenClipboardSeq);
                // Skips the change produced by this host's own write of remote clipboard content.
                // A negative stored value means no such write is recorded.
                if (lastWritten >= 0 && seq == (uint)lastWritten) continue;

                // File paths are published as files in preference to text or images.
                if (_hostViewOnlySession || channel.PublishWindowsFileClipboard())
                    continue;

                // Text and image sync below runs only when the shared clipboard is enabled and no
                // file list was published.
                if (!_hostRemoteSharedClipboardEnabled) continue;

                try
                {
                    // A short extra pause comes before reading the clipboard; cancellation during
                    // it ends the loop like the main delay.
                    await Task.Delay(40, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // For example, a setting of 100 clamps to 64 and gives 67,108,864 bytes, and a
                // setting of 0 clamps to 1 and gives 1,048,576 bytes.
                long maxBytes = Math.Clamp(_hostRemoteMaxClipboardMb, 1, 64) * 1024L * 1024L;
                if (WindowsClipboardHelper.HasUnicodeText() &&
                    WindowsClipboardHelper.TryReadText(out var clipText) && clipText.Length > 0)
                {
                    // One hash field is shared by text and images. Copying the same text again is
                    // not resent, but switching between text and an image always sends.
                    var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(clipText));
                    if (_lastHostSyncedClipboardHash == null || !hash.AsSpan().SequenceEqual(_lastHostSyncedClipboardHash))
                    {
                        _lastHostSyncedClipboardHash = hash;
                        channel.SendClipboardText(clipText, maxBytes);
                    }
                    // When readable text exists, the image branch is skipped even if the text was
                    // unchanged and not sent.
                    continue;
                }

                // The DIB read is capped at a fixed 64 MiB. The configured limit is passed
                // separately to SendClipboardImageDib.
                if (WindowsClipboardHelper.HasDibImage() &&
                    WindowsClipboardHelper.TryReadDib(64 * 1024 * 1024, out var dib))
                {
                    var hash = SHA256.HashData(dib);
                    if (_lastHostSyncedClipboardHash == null || !hash.AsSpan().SequenceEqual(_lastHostSyncedClipboardHash))
                    {
                        _lastHostSyncedClipboardHash = hash;
                        channel.SendClipboardImageDib(dib, maxBytes);
                    }
                    continue;
                }
            }
        }, ct);
    }

    private void StopHostClipboardWatcher()
    {
        // Exchanging the field with null lets only one caller obtain the source, so concurrent
        // stops do not cancel or dispose it twice.
        var cts = Interlocked.Exchange(ref _hostClipboardWatchCts, null);
        if (cts != null)
        {
            try { cts.Cancel(); } catch { }
            cts.Dispose();
        }
    }

    private void StopHostSession(bool notifyPeer = false, string notifyEndedReason = "Session ended by host")
    {
        nint handle;
        nint transport;
        nint audioTransport;
        CloudRelayTransport? relay;
        CloudRelayTransport? hostAudioRelay;
        CancellationTokenSource? hostAudioCts;
        Task? hostAudioTask;
        WebRtcPeerTransport? webRtc;
        CancellationTokenSource? confirmTimeoutCts;
        string? stopSid;
        string? stopPid;
        bool wasEstablished;
        bool hadSession;

        // Copying and clearing every field in one locked step means a concurrent caller sees
        // either the full session or none of it. Teardown work then runs without holding the lock.
        lock (_hostLock)
        {
            handle = _activeHostHandle;
            transport = _activeHostTransport;
            audioTransport = _activeHostAudioTransport;

            relay = _activeHostRelay;
            hostAudioRelay = _activeHostAudioRelay;
            hostAudioCts = _activeHostAudioCts;
            hostAudioTask = _activeHostAudioTask;
            webRtc = _activeHostWebRtc;
            confirmTimeoutCts = _hostConfirmTimeoutCts;
            stopSid = _activeHostSessionId;
            stopPid = _activeHostPeerId;
            wasEstablished = _hostSessionEstablished;
            // The confirm-timeout source and session ids do not count toward hadSession. A pending
            // session with only those set takes the early-return path.
            hadSession = handle != IntPtr.Zero || transport != IntPtr.Zero || audioTransport != IntPtr.Zero || relay != null || hostAudioRelay != null || webRtc != null;

            _activeHostHandle = IntPtr.Zero;
            _activeHostTransport = IntPtr.Zero;
            _activeHostAudioTransport = IntPtr.Zero;
            _activeHostRelay = null;
            _activeHostAudioRelay = null;
            _activeHostAudioCts = null;
            _activeHostAudioTask = null;
            _activeHostWebRtc = null;
            _hostConfirmTimeoutCts = null;
            _activeHostSessionId = null;
            _activeHostPeerId = null;
            _hostSessionEstablished = false;
            _pendingHostSessionInfo = null;
            _pendingHostRefreshTempCode = false;
            HostSessionStartedAtUtc = null;
            ActiveHostSessionInfo = null;
        }

        if (confirmTimeoutCts != null)
        {
            try { confirmTimeoutCts.Cancel(); } catch { }
            confirmTimeoutCts.Dispose();
        }

        if (hostAudioCts != null)
        {
            // The audio source is only cancelled here. Its disposal waits until the audio task no
            // longer needs it.
            try { hostAudioCts.Cancel(); } catch { }
        }

        if (!hadSession)
        {
            hostAudioCts?.Dispose();
            if (!string.IsNullOrEmpty(stopSid))
                ClearActiveChatContext(stopSid);
            return;
        }

        ClearActiveChatContext(stopSid);
        StopHostClipboardWatcher();
        var hostAux = Interlocked.Exchange(ref _hostAuxChannel, null);
        hostAux?.Dispose();

        if (handle != IntPtr.Zero)
        {
            // Entering and immediately leaving the write lock waits for current holders of
            // _hostNativeHandleLock to leave before the native session is stopped.
            _hostNativeHandleLock.EnterWriteLock();
            _hostNativeHandleLock.ExitWriteLock();
            try
            {
                NativeMethods.Osmium_StopHostSession(handle);
            }
            catch (Exception ex)
            {
                _log.Error($"Osmium_StopHostSession failed: {ex}");
            }
        }

        relay?.Dispose();
        webRtc?.Dispose();

        if (audioTransport != IntPtr.Zero)
        {
            // While the audio task is still running, the audio relay, its cancellation source and
            // the native audio transport are released in a continuation after the task finishes.
            if (hostAudioTask is { IsCompleted: false })
            {
                _ = hostAudioTask.ContinueWith(_ =>
                {
                    hostAudioRelay?.Dispose();
                    hostAudioCts?.Dispose();
                    NativeMethods.Osmium_DestroyTransport(audioTransport);
                }, TaskScheduler.Default);
            }
            else
            {
                hostAudioRelay?.Dispose();
                hostAudioCts?.Dispose();
                NativeMethods.Osmium_DestroyTransport(audioTransport);
            }
        }
        else
        {
            hostAudioRelay?.Dispose();
            hostAudioCts?.Dispose();
        }

        if (transport != IntPtr.Zero)
        {
            // The main transport is destroyed after the native session stop and after relay and
            // WebRTC disposal.
            NativeMethods.Osmium_DestroyTransport(transport);
        }

        if (notifyPeer && !string.IsNullOrEmpty(stopSid) && !string.IsNullOrEmpty(stopPid))
        {
            // The end notice is sent without awaiting. It is marked failed when the session was
            // never established.
            _ = _signaling.SendSessionEndAsync(stopSid, stopPid, notifyEndedReason, role: "host", failed: !wasEstablished);
        }
        // Ended and state-change events fire only for sessions that reached the established state.
        if (wasEstablished)
        {
            HostSessionEnded?.Invoke(notifyEndedReason);
            RemoteSessionStateChanged?.Invoke();
        }
    }

    public void StopClientSession()
    {
        NativeMethods.Osmium_StopClientSession();
    }

    public void ToggleClientOverlay() => NativeMethods.Osmium_ToggleClientOverlay();

    public void Dispose()
    {
        // Unsubscribing first stops signaling callbacks from reaching this coordinator while its
        // sessions are being torn down.
        _signaling.IncomingConnect -= OnIncomingConnect;
        _signaling.SessionEnded -= OnSignalingSessionEnded;
        _signaling.SessionEstablishedReceived -= OnSignalingSessionEstablished;
        _signaling.ConnectCooldownUpdated -= OnSignalingConnectCooldownUpdated;
        ClearActiveChatContext(null);
        DisconnectAllExtendedDisplays(notifyPeers: true);
        StopHostSession();
    }

    /// <summary>
    /// Holds the state of one extended display session. Storing the callbacks in fields keeps those
    /// delegates reachable for as long as this object is.
    /// </summary>
    private sealed class ExtendedDisplayRuntime
    {
        public required ExtendedDisplaySessionInfo Info;
        public nint HostHandle;
        public nint Transport;
        public IDisposable? Relay;
        public OsmiumHostStatsDelegate? StatsCb;
        public OsmiumHostEndedDelegate? EndedCb;
        public OsmiumLogDelegate? LogCb;
        public int CleanedUp;
    }
}
