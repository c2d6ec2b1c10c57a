using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.Core.Network;

// Members the other parts call. The host aux members are the local functions of
// P2PCoordinator.RepeatedHostIncomingConnect.cs (kept out of the build), made members.
public sealed partial class P2PCoordinator
{
    private volatile bool _hasClientError;

    /// <summary>State of one controller connect shared by its video, relay and audio steps.</summary>
    private sealed class ClientRelayState
    {
        public string sessionId = string.Empty;
        public byte[] sessionToken = Array.Empty<byte>();
        public byte[] audioSessionToken = Array.Empty<byte>();
        public IntPtr transport;
        public IntPtr audioTransport;
        public bool relayOnly;
        public object audioAttachLock = new();
        public IntPtr activeClientHandleForAudio;
        public bool audioTransportConnected;
        public bool audioTransportAttached;
        public CloudRelayTransport? clientAudioRelay;
    }

    private static (IntPtr Transport, string Candidates) CreateUdpTransport(string? stunHost, ushort stunPort)
        => CreateSessionTransport(stunHost, stunPort);

    /// <summary>
    /// The video relay step of either side, as ConnectHostExtendedDisplayRelayAsync does it: asks
    /// for a relay unless the bridge already carries a token, binds the transport to it and returns
    /// the bound relay, or null. Role 1 is the controller, 2 the host.
    /// </summary>
    private async Task<CloudRelayTransport?> ConnectVideoRelayAsync(
        IntPtr transport, byte[] sessionToken, int role, string sessionId, BridgeReadyEventArgs bridge,
        TaskCompletionSource<RelayFallbackEventArgs> relayFallbackTcs, bool relayOnly, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(bridge.RelayToken) && !relayFallbackTcs.Task.IsCompleted)
                await _signaling.SendRelayFallbackAsync(sessionId, "video");
        }
        catch { }

        RelayFallbackEventArgs? relayFallback = null;
        string? relayToken = bridge.RelayToken;
        string relayPath = string.IsNullOrWhiteSpace(bridge.RelayPath) ? "/relay" : bridge.RelayPath;
        if (string.IsNullOrWhiteSpace(relayToken))
        {
            try
            {
                relayFallback = await _signaling.WaitForRelayAllocationAsync(relayFallbackTcs.Task, sessionId, "video", ct);
                relayToken = relayFallback.RelayToken;
                if (!string.IsNullOrWhiteSpace(relayFallback.RelayPath))
                    relayPath = relayFallback.RelayPath;
            }
            catch { }
        }
        if (string.IsNullOrWhiteSpace(relayToken))
            return null;

        var relayUri = CloudRelayTransport.BuildRelayUri(
            SignalingClient.NormalizeServerUrl(_settings.Settings.SignalingServerUrl), relayPath, sessionId,
            role == 2 ? "host" : "client", relayToken, null);
        var relay = new CloudRelayTransport(transport, "Relay", _log);
        if (!await relay.ConnectAndBindAsync(relayUri, sessionToken, role, GetEffectiveRelayConnectTimeoutMs(), ct, _signaling, relayFallback))
        {
            relay.Dispose();
            return null;
        }

        bool relayUpgrade = GetEffectiveRelayAutoUpgrade(relayOnly);
        string? upgradeStunHost = null;
        ushort upgradeStunPort = 0;
        if (relayUpgrade)
            (upgradeStunHost, upgradeStunPort) = GetStunEndpoint();
        NativeMethods.Osmium_ConfigureTransportP2pUpgrade(transport, relayUpgrade ? 1 : 0, upgradeStunHost, upgradeStunPort,
            GetEffectiveRelayUpgradeInitialDelayMs(), GetEffectiveRelayUpgradeIntervalMs());
        return relay;
    }

    /// <summary>
    /// The client side of the audio attach in RunClientIndependentAudioAttemptAsync: whichever of
    /// the two finds both the client handle and a connected audio transport attaches, once.
    /// </summary>
    private static void AttachClientAudioWhenReady(ClientRelayState state, IntPtr client)
    {
        bool attach = false;
        lock (state.audioAttachLock)
        {
            state.activeClientHandleForAudio = client;
            if (client != IntPtr.Zero && state.audioTransportConnected && !state.audioTransportAttached)
                attach = state.audioTransportAttached = true;
        }
        if (attach)
            NativeMethods.Osmium_AttachClientAudioTransport(client, state.audioTransport);
    }

    /// <summary>
    /// Resends the session confirmation at 2 s and stops the host session at 15 s if the controller
    /// has not confirmed by then. Only the session that is still active under this id is touched.
    /// </summary>
    private async Task StartHostSessionWatchdogAsync(CancellationTokenSource watchdogCts, string confirmSid)
    {
        bool StillUnconfirmed()
        {
            lock (_hostLock)
                return _activeHostHandle != IntPtr.Zero && !_hostSessionEstablished
                    && string.Equals(_activeHostSessionId, confirmSid, StringComparison.Ordinal);
        }

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), watchdogCts.Token);
            if (StillUnconfirmed())
                await _signaling.SendSessionConfirmAsync(confirmSid);
            await Task.Delay(TimeSpan.FromSeconds(13), watchdogCts.Token);
            if (StillUnconfirmed())
            {
                _log.Warn($"Host session {confirmSid} timed out waiting for controller mutual confirmation");
                StopHostSession(true, "Mutual confirmation timed out");
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private void OnHostSessionStatsUpdated(in OsmiumHostStats stats) => HostStatsUpdated?.Invoke(stats);

    private void OnHostSessionEnded(int code, string? msg) => _log.Info($"Host session ended ({code}): {msg}");

    private int OnHostDriverConfirm(int actionType)
    {
        // With no handler the driver action is denied; only 1 means install. The call blocks the
        // native thread for up to 45 s, and a timeout or any exception counts as a denial.
        if (ConfirmDriverActionAsync == null)
            return 0;
        try
        {
            var peerName = (ActiveHostSessionInfo ?? _pendingHostSessionInfo)?.PeerName ?? string.Empty;
            var confirmTask = ConfirmDriverActionAsync.Invoke(actionType == 1, peerName);
            return confirmTask.Wait(45000) && confirmTask.Result ? 1 : 0;
        }
        catch
        {
            return 0;
        }
    }

    private void HandleHostAuxData(IntPtr session, IntPtr dataPtr, int length)
    {
        if (dataPtr == IntPtr.Zero || length <= 0)
            return;
        var hostAuxChannel = Volatile.Read(ref _hostAuxChannel);
        if (hostAuxChannel == null)
            return;
        var buffer = new byte[length];
        Marshal.Copy(dataPtr, buffer, 0, length);
        hostAuxChannel.HandleIncomingPacket(buffer);
    }

    private bool SendHostAuxData(byte[] data, int len)
    {
        // The read side is held for the whole native call, so the handle cannot be stopped under it.
        _hostNativeHandleLock.EnterReadLock();
        try
        {
            nint handle;
            lock (_hostLock)
                handle = _activeHostHandle;
            return handle != IntPtr.Zero && NativeMethods.Osmium_HostSendAuxData(handle, data, len) != 0;
        }
        finally
        {
            _hostNativeHandleLock.ExitReadLock();
        }
    }

    private bool IsHostFileTransferAllowed() => !_hostViewOnlySession && _settings.Settings.HostAllowFileTransfer;

    private AuxTransferRejectReason GetHostAuxRejectReason(AuxTransferType type, long totalBytes)
    {
        if (_hostViewOnlySession)
            return AuxTransferRejectReason.Disabled;
        if (type == AuxTransferType.ClipboardText || type == AuxTransferType.ClipboardImage)
        {
            // Clamped to 1..64 MB plus 64 KiB of slack.
            long maxClipboardBytes = Math.Clamp(_hostRemoteMaxClipboardMb, 1, 64) * 1024L * 1024L + 65536L;
            return totalBytes > maxClipboardBytes ? AuxTransferRejectReason.TooLarge : AuxTransferRejectReason.None;
        }
        if (type == AuxTransferType.FileBatch)
        {
            if (!_settings.Settings.HostAllowFileTransfer || !_hostRemoteFileTransferEnabled)
                return AuxTransferRejectReason.Disabled;
            // HostToControllerOnly refuses every incoming file batch.
            if (_hostRemoteFileTransferDirection == (int)FileTransferDirection.HostToControllerOnly)
                return AuxTransferRejectReason.DirectionNotAllowed;
            // Clamped to 1..4096 MB plus 4 MiB of slack.
            long maxFileBytes = Math.Clamp(_hostRemoteMaxFileTransferMb, 1, 4096) * 1024L * 1024L + 4194304L;
            return totalBytes > maxFileBytes ? AuxTransferRejectReason.TooLarge : AuxTransferRejectReason.None;
        }
        return AuxTransferRejectReason.Disabled;
    }

    private void ApplyRemoteClipboardText(string text)
    {
        if (_hostViewOnlySession)
            return;
        _lastHostSyncedClipboardHash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        WindowsClipboardHelper.TrySetText(text, OnHostClipboardWritten);
    }

    private void ApplyRemoteClipboardDib(byte[] dibBytes)
    {
        if (_hostViewOnlySession)
            return;
        _lastHostSyncedClipboardHash = SHA256.HashData(dibBytes);
        WindowsClipboardHelper.TrySetDib(dibBytes, OnHostClipboardWritten);
    }

    private long GetHostMaxOutgoingFileBytes()
    {
        // Files go out only when the session and both file switches allow it and the direction
        // includes host to controller; the limit has no slack.
        if (!_hostViewOnlySession && _hostRemoteFileTransferEnabled && _settings.Settings.HostAllowFileTransfer)
        {
            switch ((FileTransferDirection)_hostRemoteFileTransferDirection)
            {
                case FileTransferDirection.Bidirectional:
                case FileTransferDirection.HostToControllerOnly:
                    return Math.Clamp(_hostRemoteMaxFileTransferMb, 1, 4096) * 1024L * 1024L;
            }
        }
        return 0L;
    }

    private void OnHostClipboardWritten(uint seq) => Volatile.Write(ref _lastHostWrittenClipboardSeq, (long)seq);

    private void ApplyAuxFeatureConfig(AuxTransferChannel auxChannel, AuxFeatureConfig cfg)
    {
        _hostRemoteSharedClipboardEnabled = cfg.SharedClipboardEnabled;
        _hostRemoteFileTransferEnabled = cfg.FileTransferEnabled;
        _hostRemoteFileTransferDirection = (int)cfg.FileTransferDirection;
        _hostRemoteMaxFileTransferMb = Math.Clamp(cfg.MaxFileTransferMb, 1, 4096);
        _hostRemoteMaxClipboardMb = Math.Clamp(cfg.MaxClipboardMb, 1, 64);
        // Turning file transfer off also cancels transfers already in flight.
        if (!cfg.FileTransferEnabled)
            auxChannel.CancelAllFileTransfers();
        _ = Task.Run(() => auxChannel.PublishWindowsFileClipboard());
    }
}
