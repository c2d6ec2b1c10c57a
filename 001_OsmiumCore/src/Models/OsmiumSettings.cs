using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Osmium.Core.Models;

/// <summary>
/// User settings, stored by SettingsService as JSON in the data directory. The locked defaults of
/// the Adv* values are the ones EngineService and P2PCoordinator use while advanced settings are
/// locked.
/// </summary>
public sealed class OsmiumSettings
{
    public const int StreamBitrateMinKbps = 500;
    public const int StreamBitrateMaxKbps = 500_000;
    public const int StreamBitrateStepKbps = 500;

    // Hosting
    public bool AllowRemoteControl { get; set; } = true;
    public bool RequireApprovalDialog { get; set; }
    public int HostDisplayIndex { get; set; }
    /// <summary>0x0 means the display's native size.</summary>
    public int HostMaxWidth { get; set; }
    public int HostMaxHeight { get; set; }
    public bool HostLimitVideoRates { get; set; }
    public int HostMaxFps { get; set; } = 60;
    public int HostMaxBitrateKbps { get; set; } = 50_000;
    public VideoCodecPreference HostCodec { get; set; }
    public HardwarePreference HostEncoderMode { get; set; }
    public string PreferredEncoderGpuId { get; set; } = string.Empty;
    public string PreferredEncoderGpuName { get; set; } = string.Empty;
    public bool HostCaptureAudio { get; set; } = true;
    public bool HostAllowInputControl { get; set; } = true;
    public bool HostCaptureCursor { get; set; } = true;
    public bool HostAllowPrivacyScreen { get; set; } = true;
    public bool HostUsePrivacyWallpaper { get; set; }
    public bool HostAllowRemoteDriverMgmt { get; set; }
    public bool HostRequireDriverConfirm { get; set; } = true;
    public bool HostAllowFileTransfer { get; set; } = true;
    public bool HostAllowQuickLaunch { get; set; }
    public bool HostAllowRemotePower { get; set; }
    public bool HostNotifyOnConnect { get; set; } = true;
    public bool HostFlashTaskbarOnConnect { get; set; } = true;
    public bool HostPopupWindowOnConnect { get; set; }
    public bool HostPopupWindowOnlyNonSameAccount { get; set; }
    public bool HostLockWindowDuringRemote { get; set; }

    // Network
    /// <summary>Blank means the built-in server (see SignalingClient.NormalizeServerUrl).</summary>
    public string SignalingServerUrl { get; set; } = string.Empty;
    /// <summary>What the user typed for the server; blank when the built-in one is used.</summary>
    [JsonIgnore]
    public string SignalingServerOverride => SignalingServerUrl;
    public int StunPortOverride { get; set; }
    public int PacketSize { get; set; } = 1240;
    public bool BypassLocalProxy { get; set; }
    public bool RelayOnly { get; set; }
    public bool ConservativeNatPunch { get; set; }
    public bool EnableEncryption { get; set; } = true;

    // Client stream defaults
    /// <summary>0x0 asks the host for its native mode.</summary>
    public int TargetWidth { get; set; }
    public int TargetHeight { get; set; }
    /// <summary>-1 follows the host's refresh rate, -2 the local display's.</summary>
    public int Fps { get; set; } = 60;
    public int BitrateKbps { get; set; } = 20_000;
    public bool AutoAdjustBitrate { get; set; } = true;
    public bool UnlockBitrate { get; set; }
    public int TargetBitrateKbps { get; set; } = 20_000;
    public int ClientScalePercent { get; set; } = 100;
    public StreamWindowMode WindowMode { get; set; } = StreamWindowMode.Windowed;
    public VideoCodecPreference VideoCodec { get; set; }
    public HardwarePreference VideoDecoderMode { get; set; }
    public string PreferredDecoderGpuId { get; set; } = string.Empty;
    public string PreferredDecoderGpuName { get; set; } = string.Empty;
    public bool EnableVsync { get; set; }
    public bool EnableFramePacing { get; set; }
    public bool EnableHdr { get; set; }
    public bool EnableYuv444 { get; set; }
    public bool ShowPerformanceOverlay { get; set; }
    public OsdDetailLevel OsdDetailLevel { get; set; }
    public bool ShowConnectionWarnings { get; set; } = true;
    public bool ShowConfigurationWarnings { get; set; } = true;

    // Client audio and input
    public AudioChannelConfig AudioChannels { get; set; }
    public bool MuteHostSpeakers { get; set; }
    public bool MuteOnFocusLoss { get; set; }
    public string PreferredLocalMicDeviceId { get; set; } = string.Empty;
    public RemoteMouseMode PreferredMouseMode { get; set; }
    public bool AbsoluteMouseMode { get; set; }
    public bool AbsoluteTouchMode { get; set; }
    public bool SwapMouseButtons { get; set; }
    public bool ReverseScrollDirection { get; set; }
    public CaptureSysKeysMode CaptureSysKeys { get; set; }
    public bool MultiController { get; set; }
    public bool SwapFaceButtons { get; set; }
    public bool GamepadMouse { get; set; }
    public bool BackgroundGamepad { get; set; }
    public bool KeepAwake { get; set; } = true;

    // Clipboard, files, chat
    public bool EnableSharedClipboard { get; set; } = true;
    public bool SharedClipboardSyncImages { get; set; } = true;
    public int SharedClipboardMaxSizeMb { get; set; } = 16;
    public bool EnableFileTransfer { get; set; } = true;
    public FileTransferDirection FileTransferDirection { get; set; }
    public int FileTransferMaxSizeMb { get; set; } = 512;
    public bool EnableRemoteChat { get; set; } = true;

    // App
    /// <summary>"auto", "zh-CN" or "en-US".</summary>
    public string Language { get; set; } = "auto";
    public AppThemePreference UiTheme { get; set; }
    public UiWindowDisplayMode UiDisplayMode { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool HideToTrayOnMinimize { get; set; }
    public bool ShowSameAccountDevicesInSidebar { get; set; } = true;
    public bool ShowLocalDeviceInSidebar { get; set; } = true;
    public HashSet<string>? HiddenSidebarDeviceIds { get; set; } = new(StringComparer.Ordinal);
    public List<string>? DismissedAnnouncementIds { get; set; } = new();
    public string? LastAnnouncedUpdateVersion { get; set; }

    /// <summary>Newest first. SettingsService replaces the list on each change.</summary>
    public List<RecentSessionRecord> RecentSessions { get; set; } = new();
    /// <summary>Keyed by normalized device ID.</summary>
    public Dictionary<string, RemoteSessionProfile> SessionProfiles { get; set; } = new();
    /// <summary>Keyed by normalized device ID.</summary>
    public Dictionary<string, RemoteSessionWindowSize> SessionWindowSizes { get; set; } = new();

    // Advanced
    public bool AdvancedSettingsUnlocked { get; set; }
    public int AdvStunProbeTimeoutMs { get; set; } = 3500;
    public int AdvP2pPunchTimeoutMs { get; set; } = 1800;
    public int AdvP2pMaxAttempts { get; set; } = 2;
    /// <summary>1 turns KCP off; any other value allows it.</summary>
    public int AdvKcpMode { get; set; }
    public int AdvKcpIntervalMs { get; set; } = 10;
    public int AdvKcpMinRtoMs { get; set; } = 20;
    public int AdvKcpWndSize { get; set; } = 128;
    public bool AdvRelayAutoUpgradeP2p { get; set; } = true;
    public int AdvRelayUpgradeInitialDelaySec { get; set; } = 1;
    public int AdvRelayUpgradeIntervalSec { get; set; } = 15;
    public int AdvRelayMaxVideoQueueKb { get; set; } = 512;
    public int AdvRelaySendWindowMaxKb { get; set; } = 1024;
    public int AdvRelayConnectTimeoutMs { get; set; } = 12000;
    public int AdvRelaySilenceTimeoutMs { get; set; } = 4000;
    public int AdvRelayMaxBitrateKbps { get; set; } = 16000;
    public int AdvSwapChainBufferCount { get; set; } = 2;
    public int AdvPresentSyncMode { get; set; }
    public int AdvSwDecodeThreads { get; set; } = 4;
    public bool AdvHostGpuZeroCopyEncode { get; set; } = true;
    public int AdvHostFecMode { get; set; }
    public int AdvHostCaptureMode { get; set; }

    public void ResetAdvancedSettingsToDefaults()
    {
        var defaults = new OsmiumSettings();
        AdvStunProbeTimeoutMs = defaults.AdvStunProbeTimeoutMs;
        AdvP2pPunchTimeoutMs = defaults.AdvP2pPunchTimeoutMs;
        AdvP2pMaxAttempts = defaults.AdvP2pMaxAttempts;
        AdvKcpMode = defaults.AdvKcpMode;
        AdvKcpIntervalMs = defaults.AdvKcpIntervalMs;
        AdvKcpMinRtoMs = defaults.AdvKcpMinRtoMs;
        AdvKcpWndSize = defaults.AdvKcpWndSize;
        AdvRelayAutoUpgradeP2p = defaults.AdvRelayAutoUpgradeP2p;
        AdvRelayUpgradeInitialDelaySec = defaults.AdvRelayUpgradeInitialDelaySec;
        AdvRelayUpgradeIntervalSec = defaults.AdvRelayUpgradeIntervalSec;
        AdvRelayMaxVideoQueueKb = defaults.AdvRelayMaxVideoQueueKb;
        AdvRelaySendWindowMaxKb = defaults.AdvRelaySendWindowMaxKb;
        AdvRelayConnectTimeoutMs = defaults.AdvRelayConnectTimeoutMs;
        AdvRelaySilenceTimeoutMs = defaults.AdvRelaySilenceTimeoutMs;
        AdvRelayMaxBitrateKbps = defaults.AdvRelayMaxBitrateKbps;
        AdvSwapChainBufferCount = defaults.AdvSwapChainBufferCount;
        AdvPresentSyncMode = defaults.AdvPresentSyncMode;
        AdvSwDecodeThreads = defaults.AdvSwDecodeThreads;
        AdvHostGpuZeroCopyEncode = defaults.AdvHostGpuZeroCopyEncode;
        AdvHostFecMode = defaults.AdvHostFecMode;
        AdvHostCaptureMode = defaults.AdvHostCaptureMode;
    }

    /// <summary>
    /// Turns an FPS preference into the rate to stream at: -1 takes the host's refresh rate, -2 the
    /// local display's; a rate that is unknown (0) or a preference that is not positive gives 60.
    /// The result is clamped to 10..240.
    /// </summary>
    public static int ResolveStreamFps(int fps, int localRefreshRate = 0, int hostRefreshRate = 0)
    {
        int resolved = fps switch
        {
            -1 => hostRefreshRate,
            -2 => localRefreshRate,
            _ => fps
        };
        return resolved > 0 ? Math.Clamp(resolved, 10, 240) : 60;
    }

    /// <summary>
    /// Recommended bitrate: 20,000 kbps for 1920x1080 at 60 FPS, scaled with the pixel rate, and
    /// half as much again for YUV 4:4:4. A size of 0 counts as 1920x1080 and an FPS of 0 as 60.
    /// The result is snapped by NormalizeStreamBitrateKbps.
    /// </summary>
    public static int GetDefaultBitrateKbps(int width, int height, int fps, bool yuv444)
    {
        if (width <= 0 || height <= 0)
        {
            width = 1920;
            height = 1080;
        }

        if (fps <= 0)
        {
            fps = 60;
        }

        double kbps = 20_000.0 * width * height * fps / (1920.0 * 1080.0 * 60.0);
        if (yuv444)
        {
            kbps *= 1.5;
        }

        return NormalizeStreamBitrateKbps((int)Math.Min(kbps, StreamBitrateMaxKbps));
    }

    /// <summary>Clamps to the stream bitrate range and rounds to the nearest step.</summary>
    public static int NormalizeStreamBitrateKbps(int kbps)
    {
        int clamped = Math.Clamp(kbps, StreamBitrateMinKbps, StreamBitrateMaxKbps);
        int snapped = (int)Math.Round(clamped / (double)StreamBitrateStepKbps) * StreamBitrateStepKbps;
        return Math.Clamp(snapped, StreamBitrateMinKbps, StreamBitrateMaxKbps);
    }
}
