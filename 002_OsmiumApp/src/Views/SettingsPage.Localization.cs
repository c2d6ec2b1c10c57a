/*
 * Rewrites every user-visible string on the settings page in the current language, pulling each
 * title, description, button label and placeholder from LocalizationService by key. Drop-down
 * lists are rebuilt as well: some through LocalizationService.SetComboItems with pairs of a
 * resource key and a fixed value string, others by clearing the Items collection and adding
 * ComboBoxItem objects whose Tag carries the value. The work runs with the page's _loading flag
 * forced to true, and the flag is put back to whatever it was before. Refresh helpers for the
 * privacy wallpaper buttons, host service, driver and remote power rows run after the static text
 * they sit beside. The method ends by handing off to ApplyAdvancedLocalization and
 * RenderDeviceManagementPanel, which also run while the flag is still raised.
 */
using System.Buffers.Binary;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Input;
using Osmium.App.Services;
using Osmium.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace Osmium.App.Views
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Walks the page section by section in roughly the order the tabs appear: navigation,
        /// general, clipboard and transfer, logs, host video and security, remote power, alerts,
        /// client video, audio and input, network, devices, about. Every property it touches is
        /// assigned outright, so calling it again simply overwrites the earlier text. The three
        /// combo boxes filled by hand are cleared first, so a repeat call does not stack duplicate
        /// entries in them.
        /// </summary>
        private void ApplyLocalization()
        {
            // The previous value is kept instead of being reset to false at the end. If a caller
            // already had _loading set to true and calls this method, the flag is still true when
            // control returns. A plain reset would turn loading off under that caller.
            var wasLoading = _loading;
            _loading = true;
            SettingsTitleText.Text = LocalizationService.GetString("Settings_PageTitle");
            NavTabGeneral.Content = LocalizationService.GetString("Tab_General");
            NavTabCaptureSecurity.Content = LocalizationService.GetString("Tab_CaptureSecurity");
            NavTabRemotePower.Content = LocalizationService.GetString("Tab_RemotePower");
            NavTabVideo.Content = LocalizationService.GetString("Tab_Video");
            NavTabAudioInput.Content = LocalizationService.GetString("Tab_AudioInput");
            NavTabNetwork.Content = LocalizationService.GetString("Tab_Network");
            NavTabDevices.Content = LocalizationService.GetString("Tab_Devices");
            NavTabAdvanced.Content = LocalizationService.GetString("Tab_Advanced");
            NavTabSponsor.Content = LocalizationService.GetString("Tab_Sponsor");
            NavTabAbout.Content = LocalizationService.GetString("Tab_About");
            SponsorLink.Content = LocalizationService.GetString("Set_SponsorLink");
            SponsorQrHint.Text = LocalizationService.GetString("Set_SponsorQrHint");
            // The QR image's accessible name is copied from the hint text set on the line above.
            // That assignment must come first, or assistive tools would read the previous
            // language's hint.
            AutomationProperties.SetName(SponsorQrImage, SponsorQrHint.Text);

            // General tab rows. Only some rows get a Description; the others keep whatever
            // description they already had.
            RowLanguage.Title = LocalizationService.GetString("Set_Language");
            RowTheme.Title = LocalizationService.GetString("Set_Theme");
            RowUiDisplayMode.Title = LocalizationService.GetString("Set_UiMode");
            RowKeepAwake.Title = LocalizationService.GetString("Set_KeepAwake");
            RowKeepAwake.Description = LocalizationService.GetString("Set_KeepAwakeDesc");
            RowCloseToTray.Title = LocalizationService.GetString("Set_CloseToTray");
            RowHideToTrayOnMinimize.Title = LocalizationService.GetString("Set_HideToTrayOnMinimize");
            RowLaunchOnStartup.Title = LocalizationService.GetString("Set_AutoStart");
            RowLaunchOnStartup.Description = LocalizationService.GetString("Set_AutoStartDesc");
            RowServiceAutoStart.Title = LocalizationService.GetString("Set_ServiceAutoStart");
            RowServiceAutoStart.Description = LocalizationService.GetString("Set_ServiceAutoStartDesc");

            // Clipboard sharing and file transfer rows. The clear-cache row also gets a localized
            // label on its action button.
            SecClipboardTransferTitle.Text = LocalizationService.GetString("Set_SecClipboardTransfer");
            RowSharedClipboardDefault.Title = LocalizationService.GetString("Set_SharedClipboardDefault");
            RowSharedClipboardDefault.Description = LocalizationService.GetString("Set_SharedClipboardDefaultDesc");
            RowSharedClipboardImages.Title = LocalizationService.GetString("Set_SharedClipboardImages");
            RowSharedClipboardImages.Description = LocalizationService.GetString("Set_SharedClipboardImagesDesc");
            RowSharedClipboardMaxSize.Title = LocalizationService.GetString("Set_SharedClipboardMaxSize");
            RowFileTransferDefault.Title = LocalizationService.GetString("Set_FileTransferDefault");
            RowFileTransferDefault.Description = LocalizationService.GetString("Set_FileTransferDefaultDesc");
            RowFileTransferDirection.Title = LocalizationService.GetString("Set_FileTransferDirection");
            RowFileTransferMaxSize.Title = LocalizationService.GetString("Set_FileTransferMaxSize");
            RowFileTransferClearCache.Title = LocalizationService.GetString("Set_FileTransferClearCache");
            RowFileTransferClearCache.Description = LocalizationService.GetString("Set_FileTransferClearCacheDesc");
            ClearTransferCacheBtn.Content = LocalizationService.GetString("Set_ClearCacheBtn");

            // Local log and remote chat rows, plus the open-folder and clear buttons. The remote
            // chat description is set before the local logs description. These calls touch
            // separate properties, so their order has no effect.
            SecLocalLogsTitle.Text = LocalizationService.GetString("Set_SecLocalLogs");
            RowLocalLogs.Title = LocalizationService.GetString("Set_LocalLogsTitle");
            RowRemoteChat.Title = LocalizationService.GetString("Set_RemoteChatTitle");
            RowRemoteChat.Description = LocalizationService.GetString("Set_RemoteChatDesc");
            RowLocalLogs.Description = LocalizationService.GetString("Set_LocalLogsDesc");
            OpenLogDirBtn.Content = LocalizationService.GetString("Set_OpenLogDirBtn");
            ClearLogsBtn.Content = LocalizationService.GetString("Set_ClearLogsBtn");

            // Each tuple pairs a resource key for the visible label with a value string. The value
            // strings are literals here, so they stay the same in every language while only the
            // labels change.
            LocalizationService.SetComboItems(FileTransferDirectionCombo, new (string, string)[]
            {
                ("Set_FileDirBidirectional", "0"), ("Set_FileDirCtrlToHost", "1"), ("Set_FileDirHostToCtrl", "2"),
            });
            // Language values are "auto" or a culture name ("zh-CN", "en-US"), not numbers.
            // Anything that reads the selected value receives these strings unchanged, whatever
            // the interface language.
            LocalizationService.SetComboItems(LanguageCombo, new (string, string)[]
            {
                ("Set_LangAuto", "auto"), ("Set_LangZh", "zh-CN"), ("Set_LangEn", "en-US"),
            });
            // Theme and UI display mode use the value strings "0" to "2". Which number maps to
            // which label is fixed by the order written here.
            LocalizationService.SetComboItems(ThemeCombo, new (string, string)[]
            {
                ("Set_ThemeLight", "0"), ("Set_ThemeDark", "1"), ("Set_ThemeSystem", "2"),
            });
            LocalizationService.SetComboItems(UiDisplayModeCombo, new (string, string)[]
            {
                ("Set_UiWindowed", "0"), ("Set_UiMaximized", "1"), ("Set_UiFullscreen", "2"),
            });

            // Host-side section titles and rows for video, security, permissions, privacy screen,
            // drivers and services start here.
            SecHostVideoTitle.Text = LocalizationService.GetString("Host_SecVideo");
            SecHostSecurityTitle.Text = LocalizationService.GetString("Host_SecSecurity");
            SecHostPermissionsTitle.Text = LocalizationService.GetString("Host_SecPermissions");
            RowHostDisplay.Title = LocalizationService.GetString("Host_RowDisplay");
            RowHostMaxRes.Title = LocalizationService.GetString("Host_RowMaxRes");
            RowHostMaxRes.Description = LocalizationService.GetString("Host_RowMaxResDesc");
            RowHostLimitVideoRates.Title = LocalizationService.GetString("Host_LimitVideoRates");
            RowHostMaxFps.Title = LocalizationService.GetString("Host_RowMaxFps");
            RowHostMaxBitrate.Title = LocalizationService.GetString("Host_RowMaxBitrate");
            RowHostCodec.Title = LocalizationService.GetString("Host_RowCodec");
            RowHostEncoderMode.Title = LocalizationService.GetString("Host_RowEncoderMode");
            RowDeviceAlias.Title = LocalizationService.GetString("Host_RowAlias");
            RowCodePolicy.Title = LocalizationService.GetString("Host_RowCodePolicy");
            RowFixedSwitch.Title = LocalizationService.GetString("Host_RowFixedSwitch");
            RowFixedBox.Title = LocalizationService.GetString("Host_RowFixedBox");
            FixedCodeBox.PlaceholderText = LocalizationService.GetString("Host_FixedPlaceholder");
            RowHostAudio.Title = LocalizationService.GetString("Host_RowAudio");
            RowHostInput.Title = LocalizationService.GetString("Host_RowInput");
            RowHostCursor.Title = LocalizationService.GetString("Host_RowCursor");
            RowHostAllowPrivacyScreen.Title = LocalizationService.GetString("Host_AllowPrivacyScreen");
            RowHostAllowPrivacyScreen.Description = LocalizationService.GetString("Host_PrivacyScreenExitHint");
            RowHostPrivacyWallpaper.Title = LocalizationService.GetString("Host_PrivacyWallpaper");
            HostResetPrivacyWallpaperBtn.Content = LocalizationService.GetString("Host_PrivacyWallpaperReset");
            // The privacy wallpaper button refresh runs right after the reset button gets its
            // label. Any text this helper sets on those buttons therefore replaces the plain label
            // from the line above.
            RefreshPrivacyWallpaperButtons();
            RowHostSystemService.Title = LocalizationService.GetString("Host_RowSystemService");
            RowHostDrivers.Title = LocalizationService.GetString("Host_RowDrivers");
            RowHostVddDriver.Title = LocalizationService.GetString("Host_RowVddDriver");
            RowHostAllowRemoteDriverMgmt.Title = LocalizationService.GetString("Host_RowAllowDriverMgmt");
            RowHostAllowRemoteDriverMgmt.Description = LocalizationService.GetString("Host_RowAllowDriverMgmtDesc");
            RowHostRequireDriverConfirm.Title = LocalizationService.GetString("Host_RowRequireDriverConfirm");
            RowHostRequireDriverConfirm.Description = LocalizationService.GetString("Host_RowRequireDriverConfirmDesc");
            RowHostAllowFileTransfer.Title = LocalizationService.GetString("Host_RowAllowFileTransfer");
            RowHostAllowFileTransfer.Description = LocalizationService.GetString("Host_RowAllowFileTransferDesc");
            RowHostAllowQuickLaunch.Title = LocalizationService.GetString("Host_RowAllowQuickLaunch");
            RowHostAllowQuickLaunch.Description = LocalizationService.GetString("Host_RowAllowQuickLaunchDesc");
            // Remote power section: local and environment headings, the permission row, and the
            // wake-on-LAN configure and restore buttons.
            SecRemotePowerLocalTitle.Text = LocalizationService.GetString("Power_SecLocalTitle");
            SecRemotePowerEnvTitle.Text = LocalizationService.GetString("Power_SecEnvTitle");
            RowHostAllowRemotePower.Title = LocalizationService.GetString("Host_RowAllowRemotePower");
            RowHostAllowRemotePower.Description = LocalizationService.GetString("Host_RowAllowRemotePowerDesc");
            RowHostWolConfig.Title = LocalizationService.GetString("Power_RowWolConfigTitle");
            ConfigureWolBtn.Content = LocalizationService.GetString("Host_ConfigureWolBtn");
            RestoreWolBtn.Content = LocalizationService.GetString("Host_RestoreWolBtn");
            RowRemotePowerNicInfo.Title = LocalizationService.GetString("Power_RowNicInfoTitle");
            RowRemotePowerBiosTip.Title = LocalizationService.GetString("Power_RowBiosTipTitle");
            RowRemotePowerBiosTip.Description = LocalizationService.GetString("Power_RowBiosTipDesc");
            // The refresh button borrows the "Gamepad_RefreshBtn" key rather than having its own.
            // Editing that string also changes the refresh button in the devices section.
            BtnRefreshRemotePowerStatus.Content = LocalizationService.GetString("Gamepad_RefreshBtn");
            // Alert rows control what happens on the host when a connection arrives. Each row has
            // both a title and a description.
            SecHostAlertsTitle.Text = LocalizationService.GetString("Host_SecAlerts");
            RowHostNotifyOnConnect.Title = LocalizationService.GetString("Host_RowNotifyOnConnect");
            RowHostNotifyOnConnect.Description = LocalizationService.GetString("Host_RowNotifyOnConnectDesc");
            RowHostFlashTaskbarOnConnect.Title = LocalizationService.GetString("Host_RowFlashTaskbarOnConnect");
            RowHostFlashTaskbarOnConnect.Description = LocalizationService.GetString("Host_RowFlashTaskbarOnConnectDesc");
            RowHostPopupWindowOnConnect.Title = LocalizationService.GetString("Host_RowPopupWindowOnConnect");
            RowHostPopupWindowOnConnect.Description = LocalizationService.GetString("Host_RowPopupWindowOnConnectDesc");
            RowHostPopupWindowOnlyNonSameAccount.Title = LocalizationService.GetString("Host_RowPopupWindowOnlyNonSameAccount");
            RowHostPopupWindowOnlyNonSameAccount.Description = LocalizationService.GetString("Host_RowPopupWindowOnlyNonSameAccountDesc");
            RowHostLockWindowDuringRemote.Title = LocalizationService.GetString("Set_HostLockWindowTitle");
            RowHostLockWindowDuringRemote.Description = LocalizationService.GetString("Set_HostLockWindowDesc");
            // These three status refreshes run after all the static host titles and descriptions
            // above are written. If they change any of those rows, their output wins over the
            // plain localized strings.
            RefreshHostSystemServiceRowStatus();
            RefreshHostDriverRowStatus();
            RefreshHostRemotePowerRowStatus();

            // Clearing first keeps repeated calls from appending a second copy of each resolution.
            // The first entry is the only localized label, and its tag is "0x0".
            HostMaxResCombo.Items.Clear();
            HostMaxResCombo.Items.Add(new ComboBoxItem { Content = LocalizationService.GetString("Host_ResNative"), Tag = "0x0" });
            // The resolution labels are fixed text and are not looked up in the resource table.
            foreach (var t in new[] { "7680x4320 - 8K", "5120x2880 - 5K", "3840x2160 - 4K", "3440x1440 - UWQHD", "2560x1440 - 2K", "1920x1080 - 1080p", "1280x720 - 720p" })
            {
                // The tag is the part of the label before the first space. For example, "3840x2160
                // - 4K" split on ' ' gives "3840x2160", so the tag holds only the width x height
                // text.
                HostMaxResCombo.Items.Add(new ComboBoxItem { Content = t, Tag = t.Split(' ')[0] });
            }

            // Codec entries are built by hand with tags "0" to "3". Only the automatic option is
            // localized; H.264, HEVC and AV1 keep their standard names in every language.
            HostCodecCombo.Items.Clear();
            HostCodecCombo.Items.Add(new ComboBoxItem { Content = LocalizationService.GetString("Host_CodecAuto"), Tag = "0" });
            HostCodecCombo.Items.Add(new ComboBoxItem { Content = "H.264", Tag = "1" });
            HostCodecCombo.Items.Add(new ComboBoxItem { Content = "HEVC", Tag = "2" });
            HostCodecCombo.Items.Add(new ComboBoxItem { Content = "AV1", Tag = "3" });

            // Encoder mode and code policy lists follow the same key/value pattern. The numeric
            // value strings run from "0" to "2" in the order listed.
            LocalizationService.SetComboItems(HostEncoderModeCombo, new (string, string)[]
            {
                ("Host_EncAuto", "0"), ("Host_EncHw", "1"), ("Host_EncSw", "2"),
            });
            LocalizationService.SetComboItems(CodePolicyCombo, new (string, string)[]
            {
                ("Host_PolicyManual", "0"), ("Host_PolicyAfterSession", "1"), ("Host_PolicyOnStartup", "2"),
            });

            // Client-side streaming rows start here: resolution, frame rate, bitrate, window mode,
            // vsync, frame pacing, codecs, GPUs, HDR, YUV 4:4:4, overlay and warnings.
            RowClientRes.Title = LocalizationService.GetString("Set_ResTitle");
            RowClientRes.Description = LocalizationService.GetString("Set_ResDesc");
            BtnCustomRes.Content = LocalizationService.GetString("Set_CustomBtn");
            RowClientFps.Title = LocalizationService.GetString("Set_FpsTitle");
            // Both custom buttons share the "Set_CustomBtn" key, so they always show the same
            // text.
            BtnCustomFps.Content = LocalizationService.GetString("Set_CustomBtn");
            RowClientBitrate.Title = LocalizationService.GetString("Set_BitrateTitle");
            RowAutoBitrate.Title = LocalizationService.GetString("Set_AutoBitrate");
            RowUnlockBitrate.Title = LocalizationService.GetString("Set_UnlockBitrate");
            RowUnlockBitrate.Description = LocalizationService.GetString("Set_UnlockBitrateDesc");
            RowWindowMode.Title = LocalizationService.GetString("Set_WindowMode");
            RowVsync.Title = LocalizationService.GetString("Set_Vsync");
            RowFramePacing.Title = LocalizationService.GetString("Set_FramePacing");
            RowFramePacing.Description = LocalizationService.GetString("Set_FramePacingDesc");
            RowClientCodec.Title = LocalizationService.GetString("Set_Codec");
            RowClientDecoder.Title = LocalizationService.GetString("Set_Decoder");
            RowEncodeGpu.Title = LocalizationService.GetString("Set_EncodeGpu");
            RowEncodeGpu.Description = LocalizationService.GetString("Set_EncodeGpuDesc");
            RowDecodeGpu.Title = LocalizationService.GetString("Set_DecodeGpu");
            RowDecodeGpu.Description = LocalizationService.GetString("Set_DecodeGpuDesc");
            RowHdr.Title = LocalizationService.GetString("Set_Hdr");
            RowHdr.Description = LocalizationService.GetString("Set_HdrDesc");
            RowYuv444.Title = LocalizationService.GetString("Set_Yuv444");
            RowPerfOverlay.Title = LocalizationService.GetString("Set_PerfOverlay");
            RowConnWarn.Title = LocalizationService.GetString("Set_ConnWarn");
            RowConfWarn.Title = LocalizationService.GetString("Set_ConfWarn");

            // Window mode values are "0" fullscreen, "1" borderless and "2" windowed, matching the
            // order of the keys.
            LocalizationService.SetComboItems(WindowModeCombo, new (string, string)[]
            {
                ("Set_WinFullscreen", "0"), ("Set_WinBorderless", "1"), ("Set_WinWindowed", "2"),
            });
            LocalizationService.SetComboItems(ClientDecoderCombo, new (string, string)[]
            {
                ("Set_DecAuto", "0"), ("Set_DecHw", "1"), ("Set_DecSw", "2"),
            });
            // Built the same way as the host codec list, with the same four tags and the same
            // shared "Host_CodecAuto" label. Changes to one list's tag scheme would have to be
            // repeated here to keep them matching.
            ClientCodecCombo.Items.Clear();
            ClientCodecCombo.Items.Add(new ComboBoxItem { Content = LocalizationService.GetString("Host_CodecAuto"), Tag = "0" });
            ClientCodecCombo.Items.Add(new ComboBoxItem { Content = "H.264", Tag = "1" });
            ClientCodecCombo.Items.Add(new ComboBoxItem { Content = "HEVC", Tag = "2" });
            ClientCodecCombo.Items.Add(new ComboBoxItem { Content = "AV1", Tag = "3" });

            // Audio and input rows, covering channels, muting, system keys, mouse, touch, scroll
            // and gamepad behaviour.
            RowAudioChannels.Title = LocalizationService.GetString("Set_AudioChannels");
            RowMuteHost.Title = LocalizationService.GetString("Set_MuteHost");
            RowMuteFocus.Title = LocalizationService.GetString("Set_MuteFocus");
            RowSysKeys.Title = LocalizationService.GetString("Set_SysKeys");
            RowAbsMouse.Title = LocalizationService.GetString("Set_AbsMouse");
            RowAbsTouch.Title = LocalizationService.GetString("Set_AbsTouch");
            RowSwapMouse.Title = LocalizationService.GetString("Set_SwapMouse");
            RowReverseScroll.Title = LocalizationService.GetString("Set_ReverseScroll");
            RowMultiGamepad.Title = LocalizationService.GetString("Set_MultiGamepad");
            RowSwapFace.Title = LocalizationService.GetString("Set_SwapFace");
            RowGamepadMouse.Title = LocalizationService.GetString("Set_GamepadMouse");
            RowBgGamepad.Title = LocalizationService.GetString("Set_BgGamepad");

            // Audio channel values "0", "1" and "2" correspond to stereo, 5.1 and 7.1 in the
            // listed order. The system-key capture values follow the same pattern.
            LocalizationService.SetComboItems(AudioChannelsCombo, new (string, string)[]
            {
                ("Set_AudioStereo", "0"), ("Set_Audio51", "1"), ("Set_Audio71", "2"),
            });
            LocalizationService.SetComboItems(CaptureSysKeysCombo, new (string, string)[]
            {
                ("Set_SysKeysOff", "0"), ("Set_SysKeysFull", "1"), ("Set_SysKeysAlways", "2"),
            });

            // Network rows: signaling server, proxy bypass, relay-only mode, NAT punching, UDP
            // port, packet size and encryption.
            RowSignalingServer.Title = LocalizationService.GetString("Set_SignalingServer");
            RowSignalingServer.Description = LocalizationService.GetString("Set_SignalingServerDesc");
            // The placeholder is a literal URL rather than a resource string, so it reads the same
            // in every language.
            SignalingServerBox.PlaceholderText = "wss://signaling.example";
            RowBypassProxy.Title = LocalizationService.GetString("Set_BypassProxy");
            RowRelayOnly.Title = LocalizationService.GetString("Set_RelayOnly");
            RowConservativeNatPunch.Title = LocalizationService.GetString("Set_ConservativeNatPunch");
            RowConservativeNatPunch.Description = LocalizationService.GetString("Set_ConservativeNatPunchDesc");
            RowUdpPort.Title = LocalizationService.GetString("Set_UdpPort");
            RowUdpPort.Description = LocalizationService.GetString("Set_UdpPortDesc");
            RowPacketSize.Title = LocalizationService.GetString("Set_Mtu");
            RowEnableEncryption.Title = LocalizationService.GetString("Set_EnableEncryption");
            RowEnableEncryption.Description = LocalizationService.GetString("Set_EnableEncryptionDesc");

            // Devices tab: sidebar and local device toggles, the section header, the refresh
            // button and the login prompt row.
            RowShowSidebarDevices.Title = LocalizationService.GetString("Set_ShowSidebarDevices");
            RowShowSidebarDevices.Description = LocalizationService.GetString("Set_ShowSidebarDevicesDesc");
            RowShowLocalDevice.Title = LocalizationService.GetString("Set_ShowLocalDevice");
            RowShowLocalDevice.Description = LocalizationService.GetString("Set_ShowLocalDeviceDesc");
            RowSettingsDevicesHeader.Title = LocalizationService.GetString("Set_DevicesSectionTitle");
            BtnRefreshSettingsDevices.Content = LocalizationService.GetString("Gamepad_RefreshBtn");
            RowDevicesLoginPrompt.Title = LocalizationService.GetString("Set_DevicesLoginPromptTitle");
            RowDevicesLoginPrompt.Description = LocalizationService.GetString("Set_DevicesLoginPromptDesc");
            // The login button reuses the "Assist_GoLoginBtn" key, so it always matches the label
            // used under that key elsewhere.
            BtnDevicesGoLogin.Content = LocalizationService.GetString("Assist_GoLoginBtn");

            // About tab: version, build and update-check rows, plus the text blocks for supported
            // and upcoming platforms.
            RowAboutVersion.Title = LocalizationService.GetString("About_RowVersion");
            RowAboutBuild.Title = LocalizationService.GetString("About_RowBuild");
            RowAboutCheckUpdate.Title = LocalizationService.GetString("About_RowCheckUpdate");
            BtnAboutCheckUpdate.Content = LocalizationService.GetString("About_CheckUpdateBtn");
            AboutPlatformsSupportedText.Text = LocalizationService.GetString("About_PlatformsSupported");
            AboutPlatformsUpcomingText.Text = LocalizationService.GetString("About_PlatformsUpcoming");
            AboutPlatformLinuxText.Text = LocalizationService.GetString("About_PlatformLinuxLabel");

            // Both calls come before the flag is restored, so any control changes they make also
            // happen while _loading is true.
            ApplyAdvancedLocalization();
            RenderDeviceManagementPanel();

            // Restores the value saved at the start, not a fixed false. The method therefore
            // leaves the flag exactly as it found it.
            _loading = wasLoading;
        }
    }
}
