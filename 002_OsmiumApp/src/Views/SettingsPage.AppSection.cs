using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Osmium.App.Helpers;
using Osmium.App.Services;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
    /// <summary>
    /// Shared Toggled handler for the plain preference switches: writes the switch that changed
    /// to its setting and saves. Sessions (P2PCoordinator.ControllerConnect client config,
    /// RemoteSessionWindow), the tray (MainWindow) and the chat service read these settings when
    /// they next use them.
    /// </summary>
    private void PreferenceSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var s = App.Engine.SettingsService.Settings;
        var sw = (ToggleSwitch)sender;
        var on = sw.IsOn;
        if (sw == KeepAwakeSwitch) s.KeepAwake = on;
        else if (sw == CloseToTraySwitch) s.CloseToTray = on;
        else if (sw == HideToTrayOnMinimizeSwitch) s.HideToTrayOnMinimize = on;
        else if (sw == SharedClipboardDefaultSwitch) s.EnableSharedClipboard = on;
        else if (sw == SharedClipboardImagesSwitch) s.SharedClipboardSyncImages = on;
        else if (sw == FileTransferDefaultSwitch) s.EnableFileTransfer = on;
        else if (sw == RemoteChatSwitch) s.EnableRemoteChat = on;
        else if (sw == AutoAdjustBitrateSwitch) { s.AutoAdjustBitrate = on; MaybeAutoAdjustBitrate(); }
        else if (sw == VsyncSwitch) { s.EnableVsync = on; FramePacingSwitch.IsEnabled = on; }
        else if (sw == FramePacingSwitch) s.EnableFramePacing = on;
        else if (sw == EnableHdrSwitch) s.EnableHdr = on;
        // The recommended bitrate depends on YUV 4:4:4.
        else if (sw == EnableYuv444Switch) { s.EnableYuv444 = on; MaybeAutoAdjustBitrate(); }
        else if (sw == PerfOverlaySwitch) s.ShowPerformanceOverlay = on;
        else if (sw == ConnWarningsSwitch) s.ShowConnectionWarnings = on;
        else if (sw == ConfWarningsSwitch) s.ShowConfigurationWarnings = on;
        else if (sw == MuteHostSpeakersSwitch) s.MuteHostSpeakers = on;
        else if (sw == MuteOnFocusLossSwitch) s.MuteOnFocusLoss = on;
        else if (sw == AbsMouseSwitch) s.AbsoluteMouseMode = on;
        else if (sw == AbsTouchSwitch) s.AbsoluteTouchMode = on;
        else if (sw == SwapMouseSwitch) s.SwapMouseButtons = on;
        else if (sw == ReverseScrollSwitch) s.ReverseScrollDirection = on;
        else if (sw == MultiControllerSwitch) s.MultiController = on;
        else if (sw == SwapFaceButtonsSwitch) s.SwapFaceButtons = on;
        else if (sw == GamepadMouseSwitch) s.GamepadMouse = on;
        else if (sw == BackgroundGamepadSwitch) s.BackgroundGamepad = on;
        // The engine reads this flag once at start; the proxy policy is what every request reads.
        else if (sw == BypassProxySwitch) LocalProxyPolicy.Bypass = s.BypassLocalProxy = on;
        else if (sw == RelayOnlySwitch) s.RelayOnly = on;
        else if (sw == ConservativeNatPunchSwitch) s.ConservativeNatPunch = on;
        App.Engine.SettingsService.SaveSettings();
    }

    /// <summary>
    /// Shared SelectionChanged handler for the plain preference combos, keyed like the switches
    /// above. Tags are the enum values or sizes the items carry; GPU combos carry the GPU id.
    /// </summary>
    private void PreferenceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var combo = (ComboBox)sender;
        if (_loading || combo.SelectedItem is not ComboBoxItem { Tag: { } tagValue }) return;
        var s = App.Engine.SettingsService.Settings;
        var tag = tagValue.ToString() ?? string.Empty;
        if (combo == EncodeGpuCombo || combo == DecodeGpuCombo)
        {
            // A placeholder for a GPU no longer present keeps the saved name.
            var gpu = App.Engine.Gpus.FirstOrDefault(new StreamGpuMatch { selectedId = tag }.Matches);
            if (combo == EncodeGpuCombo)
                (s.PreferredEncoderGpuId, s.PreferredEncoderGpuName) = (tag, gpu.Id is null ? s.PreferredEncoderGpuName : gpu.Name);
            else
                (s.PreferredDecoderGpuId, s.PreferredDecoderGpuName) = (tag, gpu.Id is null ? s.PreferredDecoderGpuName : gpu.Name);
        }
        else if (!int.TryParse(tag, out var v)) return;
        else if (combo == ThemeCombo)
        {
            s.UiTheme = (AppThemePreference)v;
            // App.xaml.cs applies the theme at start; the open window follows it now.
            if (App.MainWindowInstance?.Content is FrameworkElement root)
                root.RequestedTheme = s.UiTheme switch { AppThemePreference.Light => ElementTheme.Light, AppThemePreference.Dark => ElementTheme.Dark, _ => ElementTheme.Default };
        }
        else if (combo == UiDisplayModeCombo) s.UiDisplayMode = (UiWindowDisplayMode)v;
        else if (combo == SharedClipboardMaxSizeCombo) s.SharedClipboardMaxSizeMb = v;
        else if (combo == FileTransferDirectionCombo) s.FileTransferDirection = (FileTransferDirection)v;
        else if (combo == FileTransferMaxSizeCombo) s.FileTransferMaxSizeMb = v;
        else if (combo == WindowModeCombo) s.WindowMode = (StreamWindowMode)v;
        else if (combo == ClientCodecCombo) s.VideoCodec = (VideoCodecPreference)v;
        else if (combo == ClientDecoderCombo) s.VideoDecoderMode = (HardwarePreference)v;
        else if (combo == AudioChannelsCombo) s.AudioChannels = (AudioChannelConfig)v;
        else if (combo == CaptureSysKeysCombo) s.CaptureSysKeys = (CaptureSysKeysMode)v;
        App.Engine.SettingsService.SaveSettings();
    }

    /// <summary>
    /// Signaling, the account API and the relay all derive from this URL (empty = built-in), so a
    /// change is saved and signaling reconnects to it.
    /// </summary>
    private void SignalingServerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var s = App.Engine.SettingsService.Settings;
        var url = SignalingServerBox.Text.Trim();
        if (_loading || url == s.SignalingServerUrl) return;
        s.SignalingServerUrl = url;
        App.Engine.SettingsService.SaveSettings();
        App.Engine.ConnectSignaling();
    }

    /// <summary>
    /// Writes the HKCU Run value through StartupHelper; the switch then shows the value as read
    /// back, so a failed write is visible.
    /// </summary>
    private void LaunchOnStartupSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        StartupHelper.SetAutoStartEnabled(LaunchOnStartupSwitch.IsOn);
        var old = _loading;
        _loading = true;
        LaunchOnStartupSwitch.IsOn = StartupHelper.IsAutoStartEnabled();
        UpdateServiceAutoStartRowVisibility();
        _loading = old;
    }
}
