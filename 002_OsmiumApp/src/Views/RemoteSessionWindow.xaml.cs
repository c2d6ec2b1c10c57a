/*
 * Wires clipboard sharing, file transfer and pointer input between the session window and the
 * native client. SetupAuxTransferChannel builds an AuxTransferChannel that sends through
 * Osmium_ClientSendAuxData and receives through _auxDataDel, with callbacks that screen incoming
 * transfers and write remote clipboard data locally. Local clipboard changes, window activation
 * and menu toggles all go through TriggerControllerClipboardCheck. On a pool thread it offers
 * files first, then text, then an image, and skips repeats by clipboard sequence number and
 * SHA-256 hash. The pointer handlers map surface coordinates into the video's letterboxed area and
 * forward buttons, moves and wheel steps.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Osmium.App.Services;
using Osmium.App.Views;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Osmium.Core.Services;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WinRT.OsmiumVtableClasses;

namespace Osmium.App.Views;

public sealed partial class RemoteSessionWindow
{
    /// <summary>
    /// A saved session profile value wins whenever it is non-null; otherwise the global setting is
    /// used. The menu checkmarks and the status hint are then brought in line with the two toggles.
    /// </summary>
    private void InitializeClipboardAndTransferDefaults()
    {
        var settings = App.Engine.SettingsService.Settings;
        _sharedClipboardEnabled = _savedProfile?.SharedClipboard ?? settings.EnableSharedClipboard;
        _fileTransferEnabled = _savedProfile?.FileTransfer ?? settings.EnableFileTransfer;

        SharedClipboardMenuItem.IsChecked = _sharedClipboardEnabled;
        FileTransferMenuItem.IsChecked = _fileTransferEnabled;
        UpdateTransferStatusHintUi();
    }

    /// <summary>
    /// Registers the window handle with the Windows clipboard listener so the window gets clipboard
    /// update notifications. The flag stops a double registration. An exception leaves the flag
    /// false, so a later call can try again.
    /// </summary>
    private void AttachClipboardListener()
    {
        if (_hwnd == IntPtr.Zero || _clipboardListenerRegistered)
        {
            return;
        }

        try
        {
            _clipboardListenerRegistered = AddClipboardFormatListener(_hwnd);
        }
        catch
        {
            _clipboardListenerRegistered = false;
        }
    }

    /// <summary>
    /// Clears the flag even when removal throws, so a later AttachClipboardListener registers again
    /// instead of being skipped.
    /// </summary>
    private void DetachClipboardListener()
    {
        if (_hwnd == IntPtr.Zero || !_clipboardListenerRegistered)
        {
            return;
        }

        try
        {
            RemoveClipboardFormatListener(_hwnd);
        }
        catch
        {
            // ignore
        }

        _clipboardListenerRegistered = false;
    }

    // ==================================================================
    // AuxTransferChannel: clipboard sync + file transfer
    // ==================================================================

    private void SetupAuxTransferChannel()
    {
        // The previous channel is disposed first so its callbacks stop touching this window. The
        // host policy resets to "not yet reported", and CanSendFilesToHostNow refuses to send
        // files until the host reports one. Clearing _lastSentFeatureConfig makes the next
        // non-forced config send go out.
        DisposeAuxTransferChannel();
        _hasHostFilePolicy = false;
        _hostAllowsFileTransfer = true;
        _lastSentFeatureConfig = null;
        // Old staging directories are removed on a pool thread so setup does not wait on disk I/O.
        _ = Task.Run(() => WindowsClipboardHelper.CleanupOldStagingDirs(TimeSpan.FromHours(6)));

        // The send delegate reads the client handle with Volatile.Read because the channel may
        // call it from another thread. It reports failure once the session is closed or ended
        // instead of calling native code, and a nonzero native result counts as sent.
        var auxChannel = new AuxTransferChannel(
            true,
            (data, len) =>
            {
                var handle = Volatile.Read(ref _clientHandle);
                if (handle == IntPtr.Zero || _isClosed || _remoteSessionEnded)
                {
                    return false;
                }
                return NativeMethods.Osmium_ClientSendAuxData(handle, data, len) != 0;
            },
            App.Engine.Logging,
            (_launchArgs.TransportRoute == TransportRoutes.CloudRelay) || _launchArgs.KcpEnabled);

        // Decides per incoming transfer type whether to accept it. Clipboard limits are the
        // setting clamped to 1–64 MB plus 64 KB of headroom. A setting of 0 gives 1,048,576 +
        // 65,536 = 1,114,112 bytes, and a setting of 100 gives 67,108,864 + 65,536 = 67,174,400.
        auxChannel.ValidateIncomingTransfer = (type, totalBytes) =>
        {
            var settings = App.Engine.SettingsService.Settings;
            if (type == AuxTransferType.ClipboardText)
            {
                if (!_sharedClipboardEnabled)
                {
                    return AuxTransferRejectReason.Disabled;
                }

                var maxClipBytes = (long)Math.Clamp(settings.SharedClipboardMaxSizeMb, 1, 64) * 1024 * 1024 + 64 * 1024;
                if (totalBytes > maxClipBytes)
                {
                    return AuxTransferRejectReason.TooLarge;
                }

                return AuxTransferRejectReason.None;
            }

            if (type == AuxTransferType.ClipboardImage)
            {
                if (!_sharedClipboardEnabled || !settings.SharedClipboardSyncImages)
                {
                    return AuxTransferRejectReason.Disabled;
                }

                var maxClipBytes = (long)Math.Clamp(settings.SharedClipboardMaxSizeMb, 1, 64) * 1024 * 1024 + 64 * 1024;
                if (totalBytes > maxClipBytes)
                {
                    return AuxTransferRejectReason.TooLarge;
                }

                return AuxTransferRejectReason.None;
            }

            // The host's desktop wallpaper, kept for the device page, is taken as it comes.
            if (type == AuxTransferType.DesktopWallpaper)
            {
                return AuxTransferRejectReason.None;
            }

            // Any type not handled above is refused as Disabled.
            if (type != AuxTransferType.FileBatch)
            {
                return AuxTransferRejectReason.Disabled;
            }

            if (!_fileTransferEnabled)
            {
                return AuxTransferRejectReason.Disabled;
            }

            // Incoming files travel host to client, so only Bidirectional or HostToControllerOnly
            // may accept them.
            if (settings.FileTransferDirection != FileTransferDirection.Bidirectional &&
                settings.FileTransferDirection != FileTransferDirection.HostToControllerOnly)
            {
                return AuxTransferRejectReason.DirectionNotAllowed;
            }

            // The long cast comes before the multiplication because 4096 * 1024 * 1024 is 2^32 and
            // would overflow int. At the clamp ceiling the cap is 4,294,967,296 + 4,194,304 bytes.
            // A setting of 10 gives 10,485,760 + 4,194,304 = 14,680,064.
            var maxFileBytes =
                (long)Math.Clamp(settings.FileTransferMaxSizeMb, 1, 4096) * 1024 * 1024 +
                4L * 1024 * 1024;
            if (totalBytes > maxFileBytes)
            {
                return AuxTransferRejectReason.TooLarge;
            }

            return AuxTransferRejectReason.None;
        };

        // The hash is stored before writing, and the writer reports the new clipboard sequence
        // number. The resulting local clipboard update is then skipped by
        // TriggerControllerClipboardCheck instead of being echoed back to the host. Hashing the
        // UTF-8 bytes matches how the outgoing check hashes text.
        auxChannel.ClipboardTextReceived += text =>
        {
            if (_isClosed || _remoteSessionEnded || !_sharedClipboardEnabled)
            {
                return;
            }

            _lastSyncedClipboardHash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            WindowsClipboardHelper.TrySetText(text, seq =>
                Volatile.Write(ref _lastClientWrittenClipboardSeq, (long)seq));
        };

        // Same echo suppression as text, with the hash taken over the raw DIB bytes. Images also
        // need the SharedClipboardSyncImages setting to be on at the moment they arrive.
        auxChannel.ClipboardImageReceived += dibBytes =>
        {
            if (_isClosed || _remoteSessionEnded || !_sharedClipboardEnabled ||
                !App.Engine.SettingsService.Settings.SharedClipboardSyncImages)
            {
                return;
            }

            _lastSyncedClipboardHash = SHA256.HashData(dibBytes);
            WindowsClipboardHelper.TrySetDib(dibBytes, seq =>
                Volatile.Write(ref _lastClientWrittenClipboardSeq, (long)seq));
        };

        // The wallpaper is saved on a pool thread. A blank target device id or an empty payload is
        // ignored, and a line is logged only when the save returns a path.
        auxChannel.DesktopWallpaperReceived += wallpaperBytes =>
        {
            if (_isClosed || _remoteSessionEnded)
            {
                return;
            }

            var targetId = _launchArgs.TargetDeviceId;
            if (string.IsNullOrWhiteSpace(targetId) || wallpaperBytes == null || wallpaperBytes.Length == 0)
            {
                return;
            }

            _ = Task.Run(() =>
            {
                var path = App.Engine.DeviceWallpapers.SaveWallpaper(targetId, wallpaperBytes);
                if (!string.IsNullOrEmpty(path))
                {
                    App.Engine.Logging.Info($"Client cached remote desktop wallpaper for {targetId} ({wallpaperBytes.Length} bytes)");
                }
            });
        };

        // The old policy and whether one existed are captured before being overwritten, so the UI
        // callback can act on transitions only. When the host newly allows transfers (first
        // report, or previously denied), the clipboard check reruns as an activation so files
        // already copied are offered. A denial shows a toast only on the first report or after an
        // allow: a first false toasts, and a second false in a row does not.
        auxChannel.HostFileTransferPolicyReceived += hostAllows =>
        {
            var prev = _hostAllowsFileTransfer;
            var hadBefore = _hasHostFilePolicy;
            _hostAllowsFileTransfer = hostAllows;
            _hasHostFilePolicy = true;
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (_isClosed)
                {
                    return;
                }

                UpdateTransferStatusHintUi();
                if (hostAllows && _fileTransferEnabled)
                {
                    if (!hadBefore || !prev)
                    {
                        TriggerControllerClipboardCheck(forceClipboardSync: false, isActivationTrigger: true);
                    }
                }
                else if (!hostAllows && _fileTransferEnabled && (!hadBefore || prev))
                {
                    ShowTopToast(LocalizationService.GetString("Session_ToastHostFileTransferDisabled"));
                }
            });
        };

        // The first delegate gives the file byte cap, or 0 while CanSendFilesToHostNow is false.
        // For example, 2048 MB becomes 2,147,483,648 bytes, computed in long through 1024L. The
        // second delegate records clipboard sequence numbers this window writes. The third tests
        // whether a window handle is this session's window.
        auxChannel.AttachWindowsFileClipboard(
            () => CanSendFilesToHostNow()
                ? Math.Clamp(App.Engine.SettingsService.Settings.FileTransferMaxSizeMb, 1, 4096) * 1024L * 1024
                : 0,
            seq => Volatile.Write(ref _lastClientWrittenClipboardSeq, (long)seq),
            window => window == _hwnd);

        // This subscription is removed in DisposeAuxTransferChannel before the channel is
        // disposed.
        auxChannel.TransferProgressChanged += OnAuxTransferProgressChanged;
        // Native callbacks deliver a pointer and a length. The bytes are copied into a managed
        // array before the channel sees them, so the channel never keeps the native pointer. The
        // channel is read at call time, so packets arriving after disposal find null and are
        // dropped.
        _auxDataDel = (dataPtr, length) =>
        {
            if (dataPtr == IntPtr.Zero || length <= 0 || _isClosed || _remoteSessionEnded)
            {
                return;
            }

            var channel = Volatile.Read(ref _auxChannel);
            if (channel == null)
            {
                return;
            }

            var buffer = new byte[length];
            Marshal.Copy(dataPtr, buffer, 0, length);
            channel.HandleIncomingPacket(buffer);
        };

        // The channel is published only after every handler is attached, so readers using
        // Volatile.Read never get a half-wired channel.
        Volatile.Write(ref _auxChannel, auxChannel);
    }

    private void StartAuxTransferAfterSessionReady()
    {
        // The forced send makes sure the host gets the current toggles once the session is live.
        // Passing _sharedClipboardEnabled as the force flag sends the present clipboard even when
        // its hash matches the last synced content.
        SendAuxFeatureConfig(true);
        if (_sharedClipboardEnabled || _fileTransferEnabled)
        {
            TriggerControllerClipboardCheck(_sharedClipboardEnabled, isActivationTrigger: true);
        }
    }

    private void DisposeAuxTransferChannel()
    {
        // Interlocked.Exchange hands the instance to just one caller, so concurrent calls cannot
        // dispose it twice.
        var aux = Interlocked.Exchange(ref _auxChannel, null);
        if (aux != null)
        {
            aux.TransferProgressChanged -= OnAuxTransferProgressChanged;
            aux.Dispose();
        }
    }

    private void SendAuxFeatureConfig(bool force = true)
    {
        // Does nothing without a channel or after the session stops. Sizes are clamped to the same
        // ranges used by the validators.
        var aux = Volatile.Read(ref _auxChannel);
        if (aux == null || _isClosed || _remoteSessionEnded)
        {
            return;
        }

        var settings = App.Engine.SettingsService.Settings;
        var config = new AuxFeatureConfig(
            _sharedClipboardEnabled,
            _fileTransferEnabled,
            settings.FileTransferDirection,
            Math.Clamp(settings.FileTransferMaxSizeMb, 1, 4096),
            Math.Clamp(settings.SharedClipboardMaxSizeMb, 1, 64));

        // Only non-forced calls, such as window activation, compare with the last config sent and
        // skip when Equals reports a match.
        if (!force && Equals(_lastSentFeatureConfig, config))
        {
            return;
        }

        _lastSentFeatureConfig = config;
        aux.SendFeatureConfig(config);
    }

    private void SharedClipboardMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Returns while _isUpdatingUi is set, so check-state changes made during that time are
        // neither persisted nor sent.
        if (_isUpdatingUi) return;

        _sharedClipboardEnabled = SharedClipboardMenuItem.IsChecked;
        App.Engine.SettingsService.Settings.EnableSharedClipboard = _sharedClipboardEnabled;
        SaveSessionProfile();
        SendAuxFeatureConfig(true);
        UpdateTransferStatusHintUi();

        // Clearing the hash and forcing the sync makes turning sharing on push the current
        // clipboard, even if the same content was synced earlier.
        if (_sharedClipboardEnabled)
        {
            _lastSyncedClipboardHash = null;
            ShowTopToast(LocalizationService.GetString("Session_ToastSharedClipboardOn"));
            TriggerControllerClipboardCheck(forceClipboardSync: true, isActivationTrigger: false);
        }
        else
        {
            ShowTopToast(LocalizationService.GetString("Session_ToastSharedClipboardOff"));
        }
    }

    private void FileTransferMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingUi) return;

        _fileTransferEnabled = FileTransferMenuItem.IsChecked;
        App.Engine.SettingsService.Settings.EnableFileTransfer = _fileTransferEnabled;
        SaveSessionProfile();
        SendAuxFeatureConfig(true);
        UpdateTransferStatusHintUi();

        if (_fileTransferEnabled)
        {
            // When the host has already refused file transfer, only the refusal toast is shown and
            // no clipboard check is started.
            if (_hasHostFilePolicy && !_hostAllowsFileTransfer)
            {
                ShowTopToast(LocalizationService.GetString("Session_ToastHostFileTransferDisabled"));
            }
            else
            {
                ShowTopToast(LocalizationService.GetString("Session_ToastFileTransferOn"));
                TriggerControllerClipboardCheck(forceClipboardSync: false, isActivationTrigger: true);
            }
        }
        else
        {
            // Turning the toggle off cancels running transfers. The file clipboard is then
            // republished on a pool thread while the cap delegate now returns 0.
            var channel = Volatile.Read(ref _auxChannel);
            channel?.CancelAllFileTransfers();
            if (channel != null)
            {
                _ = Task.Run(() => channel.PublishWindowsFileClipboard());
            }
            // The progress text is cleared before the hint refresh so stale progress does not stay
            // in the menu.
            _latestTransferStatusText = string.Empty;
            UpdateTransferStatusHintUi();
            ShowTopToast(LocalizationService.GetString("Session_ToastFileTransferOff"));
        }
    }

    /// <summary>
    /// 当客户端本机剪贴板内容变化时触发，用于「控制端复制后立即发往被控端」，无需回到会话窗口。
    /// 与远程设置相关的同步仍由 TriggerControllerClipboardCheck 内逻辑处理。
    /// </summary>
    private void OnLocalClipboardUpdated()
    {
        if (_isClosed || _remoteSessionEnded)
        {
            return;
        }

        if (!_sharedClipboardEnabled && !_fileTransferEnabled)
        {
            return;
        }

        // A plain update trigger, so an unchanged sequence number is skipped further on.
        TriggerControllerClipboardCheck(forceClipboardSync: false, isActivationTrigger: false);
    }

    private void OnSessionWindowActivatedForClipboard()
    {
        if (_isClosed || _remoteSessionEnded)
        {
            return;
        }

        // Non-forced, so the config goes out on activation only when it differs from the last one
        // sent.
        SendAuxFeatureConfig(force: false);
        if (_sharedClipboardEnabled || _fileTransferEnabled)
        {
            // The activation flag bypasses the processed-sequence check but not the self-written
            // one. Files can therefore be re-offered when the user returns without copying
            // anything new.
            TriggerControllerClipboardCheck(forceClipboardSync: false, isActivationTrigger: true);
        }
    }

    private bool CanSendFilesToHostNow()
    {
        if (_isClosed || _remoteSessionEnded || !_fileTransferEnabled)
        {
            return false;
        }

        // An unreported host policy counts as a refusal, not as permission.
        if (!_hasHostFilePolicy || !_hostAllowsFileTransfer)
        {
            return false;
        }

        var direction = App.Engine.SettingsService.Settings.FileTransferDirection;
        return direction is FileTransferDirection.Bidirectional or FileTransferDirection.ControllerToHostOnly;
    }

    /// <summary>
    /// 控制端剪贴板发往被控端（Ctrl+C 后 Activated/ClipboardUpdate 均会触发）：
    /// 先读 Windows 文件剪贴板（资源管理器复制的文件会永久变为 CF_TEXT，必须优先判断）；
    /// 再 Unicode 文本，最后位图。避免纯文件复制被误当作含路径文本而导致仅同步文字。
    /// </summary>
    private void TriggerControllerClipboardCheck(bool forceClipboardSync, bool isActivationTrigger)
    {
        // The channel is read once here, and the pool task keeps using that instance even if the
        // field is later replaced. The closed flags are checked again inside the task because they
        // may change before it runs.
        var ch = Volatile.Read(ref _auxChannel);
        if (ch == null || _isClosed || _remoteSessionEnded)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            if (_isClosed || _remoteSessionEnded)
            {
                return;
            }

            // Skips the clipboard version this window wrote from remote data, so it is not echoed
            // back. A negative stored value means none is recorded, and the check is then skipped.
            var seq = WindowsClipboardHelper.GetSequenceNumber();
            var skipRemote = Volatile.Read(ref _lastClientWrittenClipboardSeq);
            if (skipRemote >= 0 && seq == (uint)skipRemote)
            {
                return;
            }

            // Only plain update triggers are skipped when this version was already processed.
            // Forced and activation triggers re-examine it and rely on the hash checks below.
            var procSeq = Volatile.Read(ref _lastProcessedClipboardSeq);
            if (!forceClipboardSync && !isActivationTrigger && procSeq >= 0 && seq == (uint)procSeq)
            {
                return;
            }

            // Files are tried first. When the channel publishes a file list, the version is marked
            // processed and text and image are never sent for it.
            if (ch.PublishWindowsFileClipboard())
            {
                Volatile.Write(ref _lastProcessedClipboardSeq, (long)seq);
                return;
            }

            // With sharing off, the version is not marked processed, so it is still seen as new if
            // sharing is turned on later.
            if (!_sharedClipboardEnabled)
            {
                return;
            }

            Volatile.Write(ref _lastProcessedClipboardSeq, (long)seq);
            var settings = App.Engine.SettingsService.Settings;
            // The sender's cap leaves out the 64 KB headroom that ValidateIncomingTransfer adds.
            // For example, 8 MB gives 8,388,608 bytes here and 8,454,144 at the check.
            var maxClipBytes = (long)Math.Clamp(settings.SharedClipboardMaxSizeMb, 1, 64) * 1024 * 1024;

            if (WindowsClipboardHelper.HasUnicodeText() &&
                WindowsClipboardHelper.TryReadText(out var text) &&
                !string.IsNullOrEmpty(text))
            {
                var unicodeHash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
                // Text wins over an image when both are present. Unless forced, text whose hash
                // equals the last synced content, whether sent or received, is not sent again.
                if (!forceClipboardSync && _lastSyncedClipboardHash != null &&
                    unicodeHash.AsSpan().SequenceEqual(_lastSyncedClipboardHash))
                {
                    return;
                }

                _lastSyncedClipboardHash = unicodeHash;
                ch.SendClipboardText(text, maxClipBytes);
                return;
            }

            // Reading is capped at a fixed 64 MB whatever the setting, and the send is limited by
            // maxClipBytes. Text and images share one hash slot, so an image resends after text
            // was synced even when it is unchanged.
            if (settings.SharedClipboardSyncImages &&
                WindowsClipboardHelper.HasDibImage() &&
                WindowsClipboardHelper.TryReadDib(64 * 1024 * 1024, out var dibBytes))
            {
                var imageHash = SHA256.HashData(dibBytes);
                if (!forceClipboardSync && _lastSyncedClipboardHash != null &&
                    imageHash.AsSpan().SequenceEqual(_lastSyncedClipboardHash))
                {
                    return;
                }

                _lastSyncedClipboardHash = imageHash;
                ch.SendClipboardImageDib(dibBytes, maxClipBytes);
            }
        });
    }

    private void OnAuxTransferProgressChanged(AuxTransferProgress p)
    {
        if (_isClosed || _remoteSessionEnded)
        {
            return;
        }

        // Progress may be raised off the UI thread, so the work moves to the dispatcher and the
        // closed flags are checked again after the hop.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            if (_isClosed || _remoteSessionEnded)
            {
                return;
            }

            // For clipboard transfers, only a TooLarge rejection is surfaced, as a toast naming
            // the clamped MB limit.
            if (p.TransferType is AuxTransferType.ClipboardText or AuxTransferType.ClipboardImage)
            {
                if (p.State == AuxTransferState.Rejected)
                {
                    if (p.RejectReason == AuxTransferRejectReason.TooLarge)
                    {
                        var maxMb = Math.Clamp(App.Engine.SettingsService.Settings.SharedClipboardMaxSizeMb, 1, 64);
                        ShowTopToast(LocalizationService.Format("Session_ToastClipboardTooLargeFmt", maxMb));
                    }
                }

                return;
            }

            if (p.TransferType != AuxTransferType.FileBatch)
            {
                return;
            }

            if (!_fileTransferEnabled)
            {
                return;
            }

            // For example, 3,000 of 8,000 bytes is 37.5, which Math.Round takes to 38 (ties go to
            // the even number). A total of 0 reports 100. The subject falls back to the item count
            // when there is no summary name.
            var pct = p.TotalBytes > 0
                ? Math.Clamp((int)Math.Round(p.TransferredBytes * 100.0 / p.TotalBytes), 0, 100)
                : 100;
            var subject = string.IsNullOrWhiteSpace(p.SummaryName) ? $"{p.ItemCount}" : p.SummaryName;

            switch (p.State)
            {
                case AuxTransferState.Started:
                case AuxTransferState.Progress:
                {
                    var pretty = p.IsOutgoing
                        ? LocalizationService.Format("Session_FileSendingFmt", subject, pct)
                        : LocalizationService.Format("Session_FileReceivingFmt", subject, pct);
                    // Identical text is not shown again, so toasts refresh only when the
                    // percentage or subject changes. This early return also skips the hint
                    // refresh.
                    if (pretty == _latestTransferStatusText)
                    {
                        return;
                    }

                    _latestTransferStatusText = pretty;
                    ShowTopToast(pretty, allowDuplicate: true);
                    break;
                }
                case AuxTransferState.Completed:
                {
                    _latestTransferStatusText = string.Empty;
                    // A received batch picks one of two messages depending on whether the paste
                    // was replayed.
                    ShowTopToast(p.IsOutgoing
                        ? LocalizationService.Format("Session_FileSentFmt", p.ItemCount)
                        : LocalizationService.Format(
                            p.PasteReplayed ? "Session_FileReceivedFmt" : "Session_FileReceivedReadyFmt",
                            p.ItemCount));
                    break;
                }
                case AuxTransferState.Rejected:
                {
                    // Hides the progress toast through ClearFileTransferStatus. Only TooLarge,
                    // Disabled and DirectionNotAllowed show a message; other reasons just clear
                    // the status.
                    ClearFileTransferStatus();
                    if (p.RejectReason == AuxTransferRejectReason.TooLarge)
                    {
                        var maxMb = Math.Clamp(App.Engine.SettingsService.Settings.FileTransferMaxSizeMb, 1, 4096);
                        ShowTopToast(LocalizationService.Format("Session_ToastFileTooLargeFmt", maxMb));
                    }
                    else if (p.RejectReason == AuxTransferRejectReason.Disabled)
                    {
                        ShowTopToast(LocalizationService.GetString("Session_ToastHostFileTransferDisabled"));
                    }
                    else if (p.RejectReason == AuxTransferRejectReason.DirectionNotAllowed)
                    {
                        ShowTopToast(LocalizationService.GetString("Session_ToastFileDirectionBlocked"));
                    }

                    break;
                }
                case AuxTransferState.Failed:
                {
                    // The text is cleared directly rather than through ClearFileTransferStatus,
                    // and the failure toast follows.
                    _latestTransferStatusText = string.Empty;
                    ShowTopToast(LocalizationService.GetString("Session_ToastFileTransferFailed"));
                    break;
                }
                case AuxTransferState.Cancelled:
                {
                    ClearFileTransferStatus();
                    break;
                }
            }

            // Every state except an unchanged progress update refreshes the menu hint.
            UpdateTransferStatusHintUi();
        });
    }

    private void ClearFileTransferStatus()
    {
        // Hides the toast only while it still shows the last progress text, so a newer unrelated
        // toast stays visible.
        if (_latestTransferStatusText.Length > 0 &&
            TopToastText.Text == _latestTransferStatusText)
        {
            HideTopToastAnimated();
        }

        _latestTransferStatusText = string.Empty;
    }

    /// <summary>
    /// Hint priority: live transfer text first, then the host-refused message (toggle on and host
    /// policy false), and otherwise the item is collapsed.
    /// </summary>
    private void UpdateTransferStatusHintUi()
    {
        if (TransferStatusMenuItem == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(_latestTransferStatusText))
        {
            TransferStatusMenuItem.Text = _latestTransferStatusText;
            TransferStatusMenuItem.Visibility = Visibility.Visible;
        }
        else if (_fileTransferEnabled && _hasHostFilePolicy && !_hostAllowsFileTransfer)
        {
            TransferStatusMenuItem.Text = LocalizationService.GetString("Session_ToastHostFileTransferDisabled");
            TransferStatusMenuItem.Visibility = Visibility.Visible;
        }
        else
        {
            TransferStatusMenuItem.Text = string.Empty;
            TransferStatusMenuItem.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// 将 VideoInputSurface 局部 DIP 坐标转换为视频源像素归一化坐标。
    /// 使用缓存解码/估算尺寸计算 Letterbox/pillarbox 黑边偏移。
    /// </summary>
    private (float nx, float ny) ComputeNormalizedVideoCoords(Windows.Foundation.Point localDip)
    {
        // The Max(1) floors avoid dividing by zero before layout has sized the surface.
        var surfaceW = Math.Max(1, VideoInputSurface.ActualWidth);
        var surfaceH = Math.Max(1, VideoInputSurface.ActualHeight);

        // 优先使用缓存解码，否则从 HostStatus 推算
        var videoW = _latestStats.VideoWidth > 0 ? _latestStats.VideoWidth : Math.Max(1, _hostStatus.StreamWidth);
        var videoH = _latestStats.VideoHeight > 0 ? _latestStats.VideoHeight : Math.Max(1, _hostStatus.StreamHeight);

        if (videoW <= 0 || videoH <= 0)
        {
            // 无法确定视频分辨率时直接做平坦归一化
            var nx = (float)Math.Clamp(localDip.X / surfaceW, 0, 1);
            var ny = (float)Math.Clamp(localDip.Y / surfaceH, 0, 1);
            return (nx, ny);
        }

        // For example, on a 1000×500 surface (aspect 2.0) a 1920×1080 video (about 1.78) takes the
        // pillarbox branch. That gives renderW ≈ 888.9 and offsetX ≈ 55.6, so X = 500 maps to 0.5.
        // X = 20 falls in the bar, comes out negative and clamps to 0.
        var videoAspect = (double)videoW / videoH;
        var surfaceAspect = surfaceW / surfaceH;

        double renderW, renderH, offsetX, offsetY;
        if (videoAspect > surfaceAspect)
        {
            // 视频比 Surface 更宽 → 水平铺满，上下有黑边
            renderW = surfaceW;
            renderH = surfaceW / videoAspect;
            offsetX = 0;
            offsetY = (surfaceH - renderH) * 0.5;
        }
        else
        {
            // 视频比 Surface 更高 → 垂直铺满，左右有黑边
            renderH = surfaceH;
            renderW = surfaceH * videoAspect;
            offsetY = 0;
            offsetX = (surfaceW - renderW) * 0.5;
        }

        var normX = (float)Math.Clamp((localDip.X - offsetX) / Math.Max(1.0, renderW), 0.0, 1.0);
        var normY = (float)Math.Clamp((localDip.Y - offsetY) / Math.Max(1.0, renderH), 0.0, 1.0);
        return (normX, normY);
    }

    private void VideoInputSurface_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Bounds are refreshed before the early return, so they stay current even when no input is
        // sent. The non-forced move puts the remote cursor where the pointer entered.
        UpdateCachedVideoSurfaceBounds();
        if (_clientHandle == IntPtr.Zero || _isCursorCaptured || _isClosed || _remoteSessionEnded || _openFlyoutCount > 0)
        {
            return;
        }

        var p = e.GetCurrentPoint(VideoInputSurface);
        var (nx, ny) = ComputeNormalizedVideoCoords(p.Position);
        SendAbsoluteMouseImmediate(nx, ny, force: false);
    }

    private void VideoInputSurface_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Clicking the video brings the window to the foreground and focuses the surface, so
        // keyboard input goes to this session.
        if (_hwnd != IntPtr.Zero && GetForegroundWindow() != _hwnd)
        {
            SetForegroundWindow(_hwnd);
        }

        _isWindowFocused = true;
        VideoInputSurface.Focus(FocusState.Programmatic);
        UpdateCachedVideoSurfaceBounds();

        if (_clientHandle == IntPtr.Zero || _remoteSessionEnded)
        {
            return;
        }

        // While the user has paused virtual capture, a click resumes it and is consumed without
        // reaching the host. This is skipped when the host needs secure-desktop input.
        if (_userPausedVirtualCapture && IsVirtualMouseEngagedNow && !_hostStatus.RequiresSecureDesktopInput)
        {
            _userPausedVirtualCapture = false;
            SyncKeyboardHookAndCursorCapture();
            e.Handled = true;
            return;
        }

        // Syncing may capture the cursor. In that case absolute position and button input are not
        // sent from here.
        SyncKeyboardHookAndCursorCapture();
        if (_isCursorCaptured)
        {
            return;
        }

        var p = e.GetCurrentPoint(VideoInputSurface);
        var (nx, ny) = ComputeNormalizedVideoCoords(p.Position);
        // The forced position update goes out before the button, so the host presses at the
        // clicked spot.
        SendAbsoluteMouseImmediate(nx, ny, force: true);

        var btn = PressedButtonOf(p.Properties.PointerUpdateKind);
        if (btn != 0)
        {
            NativeMethods.Osmium_ClientSendMouseButton(_clientHandle, btn, 1);
            // Capturing the pointer keeps the matching release arriving here even if it happens
            // outside the surface.
            VideoInputSurface.CapturePointer(e.Pointer);
        }
        e.Handled = true;
    }

    private void VideoInputSurface_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_clientHandle == IntPtr.Zero || _remoteSessionEnded)
        {
            return;
        }

        var p = e.GetCurrentPoint(VideoInputSurface);
        // The absolute position is sent only when the cursor is not captured. The button release
        // is forwarded either way.
        if (!_isCursorCaptured)
        {
            var (nx, ny) = ComputeNormalizedVideoCoords(p.Position);
            SendAbsoluteMouseImmediate(nx, ny, force: true);
        }

        var btn = ReleasedButtonOf(p.Properties.PointerUpdateKind);
        if (btn != 0)
        {
            NativeMethods.Osmium_ClientSendMouseButton(_clientHandle, btn, 0);
            // A failure to release capture is ignored, so the handler still marks the event
            // handled.
            try { VideoInputSurface.ReleasePointerCapture(e.Pointer); } catch { }
        }
        e.Handled = true;
    }

    /// <summary>
    /// Button codes sent to the native client are 1 to 5. A result of 0 means the update kind is
    /// not a press, and callers send nothing for it.
    /// </summary>
    private static byte PressedButtonOf(Microsoft.UI.Input.PointerUpdateKind kind) => kind switch
    {
        Microsoft.UI.Input.PointerUpdateKind.LeftButtonPressed => 1,
        Microsoft.UI.Input.PointerUpdateKind.RightButtonPressed => 2,
        Microsoft.UI.Input.PointerUpdateKind.MiddleButtonPressed => 3,
        Microsoft.UI.Input.PointerUpdateKind.XButton1Pressed => 4,
        Microsoft.UI.Input.PointerUpdateKind.XButton2Pressed => 5,
        _ => 0,
    };

    /// <summary>
    /// Same codes as PressedButtonOf, for release kinds; 0 means no button was released.
    /// </summary>
    private static byte ReleasedButtonOf(Microsoft.UI.Input.PointerUpdateKind kind) => kind switch
    {
        Microsoft.UI.Input.PointerUpdateKind.LeftButtonReleased => 1,
        Microsoft.UI.Input.PointerUpdateKind.RightButtonReleased => 2,
        Microsoft.UI.Input.PointerUpdateKind.MiddleButtonReleased => 3,
        Microsoft.UI.Input.PointerUpdateKind.XButton1Released => 4,
        Microsoft.UI.Input.PointerUpdateKind.XButton2Released => 5,
        _ => 0,
    };

    private void VideoInputSurface_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // A second button pressed or released while another is held arrives as a move, so button
        // changes are forwarded here. Presses are held back while a flyout is open, but releases
        // are always sent.
        if (_clientHandle != IntPtr.Zero && !_isCursorCaptured && !_isClosed && !_remoteSessionEnded)
        {
            var kind = e.GetCurrentPoint(VideoInputSurface).Properties.PointerUpdateKind;
            var releasedBtn = ReleasedButtonOf(kind);
            var pressedBtn = PressedButtonOf(kind);
            if (releasedBtn != 0)
            {
                NativeMethods.Osmium_ClientSendMouseButton(_clientHandle, releasedBtn, 0);
            }
            else if (pressedBtn != 0 && _openFlyoutCount == 0)
            {
                NativeMethods.Osmium_ClientSendMouseButton(_clientHandle, pressedBtn, 1);
            }
        }

        if (_clientHandle == IntPtr.Zero || _isCursorCaptured || _isClosed || _remoteSessionEnded || _openFlyoutCount > 0)
        {
            return;
        }

        // When focus is not yet known, the foreground window is checked. If another window is
        // foreground and _mouseMode is nonzero, the move is dropped; with mode 0 it is still sent.
        if (!_isWindowFocused)
        {
            if (IsSessionWindowForeground(out var foreground) && foreground == _hwnd)
            {
                _isWindowFocused = true;
            }
            else if (_mouseMode != 0)
            {
                return;
            }
        }

        var p = e.GetCurrentPoint(VideoInputSurface);
        var (nx, ny) = ComputeNormalizedVideoCoords(p.Position);
        SendAbsoluteMouseImmediate(nx, ny, force: false);
    }

    private void VideoInputSurface_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (_clientHandle == IntPtr.Zero || _isCursorCaptured)
        {
            return;
        }

        var p = e.GetCurrentPoint(VideoInputSurface);
        // The wheel delta is cast to short. The IsHorizontalMouseWheel flag picks the axis, and
        // the other axis gets 0.
        var delta = (short)p.Properties.MouseWheelDelta;
        if (p.Properties.IsHorizontalMouseWheel)
        {
            SendMouseWheelInput(deltaX: delta, deltaY: 0);
        }
        else
        {
            SendMouseWheelInput(deltaX: 0, deltaY: delta);
        }
        e.Handled = true;
    }

    private void SendMouseWheelInput(short deltaX, short deltaY)
    {
        if (_clientHandle == IntPtr.Zero)
        {
            return;
        }

        // Only the vertical axis is reversed. The clamp covers negating -32768, which would give
        // 32768, one past short.MaxValue, so it becomes 32767.
        var normalizedDeltaY = App.Engine.SettingsService.Settings.ReverseScrollDirection
            ? (short)Math.Clamp(-deltaY, short.MinValue, short.MaxValue)
            : deltaY;

        // A step that is zero on both axes is not sent.
        if (deltaX == 0 && normalizedDeltaY == 0)
        {
            return;
        }

        NativeMethods.Osmium_ClientSendMouseWheel(_clientHandle, deltaX, normalizedDeltaY);
    }
}
