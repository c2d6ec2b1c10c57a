/*
 * Holds the account page's state fields and handles its lock and recovery-email buttons and the
 * avatar shown on the QR login overlay. Both button handlers share one set of guards and then hand
 * off to a wizard. The QR avatar method remembers the last data URI it applied, so repeated calls
 * with the same value do nothing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Osmium.Core.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Osmium.App.Views;

/// <summary>
/// 未登录：分步向导（登录相关） / 已登录：侧滑导航（账户详细功能）。
/// </summary>
public sealed partial class AccountPage : Page
{
    private CancellationTokenSource? _oauthCts;
    private CancellationTokenSource? _qrCts;
    private bool _isBusy;
    private int _selectedAuthMode;
    private int _currentTabIndex;
    private bool _authApiChecking;
    private bool _authApiReachable;
    private bool _authApiFailed;
    private bool _oauthGoogleEnabled;
    private bool _oauthQqEnabled;
    private bool _oauthWechatEnabled;
    private int _oauthProbeGen;
    private OAuthBindingsData? _oauthBindings;
    private bool _oauthBindingsLoading;
    private bool _oauthBindingsFailed;
    private int _oauthBindingsGen;
    private bool _inQrLoginFlow;
    private QrLoginCreateData? _activeQrSession;
    private DateTimeOffset _qrExpiresAtUtc;
    private DispatcherTimer? _qrCountdownTimer;
    private string? _appliedQrAvatarUri;
    /// <summary>
    /// 48 * 1024 gives a limit of 49,152 bytes.
    /// </summary>
    private const int MaxCompressedAvatarBytes = 48 * 1024;
    private const uint TargetAvatarDimension = 128;
    private int _wizardAnimGen;
    private int _tabAnimGen;
    private string? _appliedAvatarDataUri;
    private Storyboard? _avatarFadeStoryboard;
    private IReadOnlyList<AccountRemoteHistoryRecordDto>? _cachedRemoteHistory;

    /// <summary>
    /// SetLastError lets a failed call's Win32 error code be read afterwards through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileNameW(ref OpenFileName lpofn);

    /// <summary>
    /// These are bit flags for the open-file dialog and are combined with OR.
    /// </summary>
    private const int OFN_NOCHANGEDIR = 0x00000008;
    private const int OFN_PATHMUSTEXIST = 0x00000800;
    private const int OFN_FILEMUSTEXIST = 0x00001000;
    private const int OFN_EXPLORER = 0x00080000;

    /// <summary>
    /// Turns the path into a StorageFile and opens it as a read-only random-access stream. The
    /// caller owns the returned stream and must dispose it.
    /// </summary>
    private static async System.Threading.Tasks.Task<Windows.Storage.Streams.IRandomAccessStream> OpenSourceStreamForAvatarDecodeAsync(string filePath)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(filePath);
        return await file.OpenReadAsync();
    }

    private async void BtnToggleLock_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while another action is busy, while the host is streaming, or before the
        // page has a XamlRoot. Passing the negation of IsLocked makes an unlocked account run the
        // lock flow.
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot == null) return;
        await ShowLockUnlockWithRecoveryWizardAsync(!App.Engine.AccountService.IsLocked);
    }

    private async void BtnRemoveRecoveryEmail_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same guards as the lock toggle.
        if (_isBusy || App.Engine.Coordinator.IsHostStreaming || XamlRoot == null) return;
        await ShowRemoveRecoveryWizardAsync();
    }

    /// <summary>
    /// Shows the scanning user's avatar on the QR overlay; a missing or undecodable image leaves
    /// the overlay without one.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyQrScannedAvatarAsync(string? dataUri)
    {
        // The comparison is ordinal, and two nulls count as equal.
        if (string.Equals(_appliedQrAvatarUri, dataUri, StringComparison.Ordinal))
            return;
        // The old avatar is cleared first so that a failed decode leaves nothing stale on the
        // overlay.
        _appliedQrAvatarUri = null;
        QrScannedAvatarHost.Background = null;
        if (string.IsNullOrWhiteSpace(dataUri) || await QuickLaunchPage.DecodeDataUriToBitmapAsync(dataUri) is not { } bitmap)
            return;
        QrScannedAvatarHost.Background = new Microsoft.UI.Xaml.Media.ImageBrush { ImageSource = bitmap };
        // The URI is recorded only after a successful decode, so a URI that failed is tried again
        // on the next call.
        _appliedQrAvatarUri = dataUri;
    }
}
