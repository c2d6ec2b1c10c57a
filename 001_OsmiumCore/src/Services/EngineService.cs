/*
 * Builds the application's services around one settings instance and cross-wires their events.
 * Account and signaling exchange auth state and device lists, device removal clears the wallpaper
 * cache, and power commands reach RemotePowerService. After construction, Initialize starts the
 * native engine, pushes tuning, reads displays and GPUs, probes capabilities in the background and
 * connects signaling; Dispose tears it all down. A six-minute timer and the auth-status handler
 * both call EnsureFreshLtokenForSignalingAsync, which lets only one token rotation run at a time.
 * Native hardware and gamepad calls return nothing or empty results until Initialize has
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Network;

namespace Osmium.Core.Services;

public sealed class EngineService : IDisposable
{
    /// <summary>
    /// Held in a field so the delegate passed to Osmium_Init stays referenced while native code may
    /// call it; each message goes to Logging.RawNative.
    /// </summary>
    private readonly OsmiumLogDelegate _nativeLogDelegate;
    private readonly Timer _ltokenRefreshTimer;
    /// <summary>
    /// 0 or 1, switched with Interlocked so at most one rotation runs at once.
    /// </summary>
    private int _rotatingWsAuth;
    /// <summary>
    /// Environment.TickCount64 value when the last rotation started, with 0 meaning none yet; read
    /// only by the 15-second cooldown in the auth-status handler.
    /// </summary>
    private long _lastWsAuthRotateTickMs;
    /// <summary>
    /// Set only after Osmium_Init succeeds and cleared by Dispose; the native calls check it first.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// An int so Dispose can test-and-set it atomically; the timer reads it to stop working after
    /// disposal.
    /// </summary>
    private int _disposed;

    public SettingsService SettingsService { get; }
    public LoggingService Logging { get; }
    public SignalingClient Signaling { get; }
    public AccountService AccountService { get; }
    public P2PCoordinator Coordinator { get; }
    public DeviceWallpaperStore DeviceWallpapers { get; }
    public RemotePowerService RemotePower { get; }
    public QuickLaunchHostService QuickLaunch { get; }
    public RemoteChatService RemoteChat { get; }
    /// <summary>
    /// Stays at its default until the background probe started by Initialize succeeds.
    /// </summary>
    public OsmiumCapabilities Capabilities { get; private set; }
    public IReadOnlyList<OsmiumDisplayInfo> Displays { get; private set; } = Array.Empty<OsmiumDisplayInfo>();
    public IReadOnlyList<OsmiumGpuInfo> Gpus { get; private set; } = Array.Empty<OsmiumGpuInfo>();

    public EngineService(string? overrideDataDirectory = null, bool isServiceHostMode = false)
    {
        // Created first because every other service takes it or its DataDirectory; the proxy
        // bypass flag is set before SignalingClient is built.
        SettingsService = new SettingsService(overrideDataDirectory, isServiceHostMode);
        Logging = new LoggingService(SettingsService.DataDirectory);
        LocalProxyPolicy.Bypass = SettingsService.Settings.BypassLocalProxy;
        Signaling = new SignalingClient(Logging);
        AccountService = new AccountService(SettingsService, Logging);
        Coordinator = new P2PCoordinator(SettingsService, Signaling, AccountService, Logging);
        DeviceWallpapers = new DeviceWallpaperStore(SettingsService.DataDirectory, Logging);
        RemotePower = new RemotePowerService(SettingsService, AccountService, Coordinator, Logging);
        QuickLaunch = new QuickLaunchHostService(SettingsService, AccountService, Signaling, Coordinator, Logging);
        RemoteChat = new RemoteChatService(SettingsService, Signaling, Coordinator, Logging);
        AccountService.DeviceRemoved += deviceId => DeviceWallpapers.RemoveWallpaper(deviceId);
        AccountService.LoginSessionApplied += () => Signaling.ClearRejectedAuthDeviceId();
        Signaling.AccountDevicesSyncReceived += devices => AccountService.UpdateSameAccountDevicesFromPush(devices);
        Signaling.AccountRevokedReceived += _ => AccountService.HandleRemoteRevoked();
        Signaling.DeviceIdReassigned += (newDeviceId, newDeviceSecret) =>
        {
            SettingsService.AdoptAssignedDeviceId(newDeviceId, newDeviceSecret);
        };
        // Whenever settings report a new device id, signaling receives it with the current secret
        // and ltoken.
        SettingsService.DeviceIdChanged += newDeviceId =>
        {
            Signaling.UpdateDeviceIdentity(
                newDeviceId,
                SettingsService.Identity.DeviceSecret,
                AccountService.CurrentLtoken);
        };
        Signaling.PowerCommandReceived += RemotePower.HandlePowerCommand;
        Signaling.PowerWolRelayReceived += RemotePower.HandleWolRelay;
        Signaling.NetworkAddressUpdated += () => _ = SyncSignalingStatusAsync();
        // A new or cleared session updates the signaling token and status; neither returned task
        // is awaited.
        AccountService.SessionChanged += () =>
        {
            _ = Signaling.UpdateAuthTokenAsync(AccountService.CurrentLtoken);
            _ = SyncSignalingStatusAsync();
        };
        // When auth is lost while logged in, rotates the token unless the bound device id was
        // rejected or a rotation began under 15 seconds ago. When auth succeeds, refreshes the
        // device list.
        Signaling.AccountAuthStatusChanged += authed =>
        {
            if (!authed && AccountService.IsLoggedIn)
            {
                if (Signaling.IsDeviceIdRejectedForAuth(AccountService.BoundDeviceId))
                {
                    Logging.Warn(
                        "Skipping automatic signaling auth refresh: account session device ID " +
                        $"{AccountService.BoundDeviceId} was rejected by signaling server");
                    return;
                }

                long cooldownNow = Environment.TickCount64;
                long lastRot = Volatile.Read(ref _lastWsAuthRotateTickMs);
                // Example: last rotation at 100,000 ms. At 110,000 the gap of 10,000 is under
                // 15,000, so nothing happens; at 115,000 a rotation starts. Zero means no rotation
                // yet, so the first loss always tries.
                if (lastRot == 0 || cooldownNow - lastRot >= 15_000)
                    _ = EnsureFreshLtokenForSignalingAsync();
            }
            else if (authed && AccountService.IsLoggedIn)
            {
                _ = AccountService.RefreshDevicesAsync();
            }
        };
        // First fires six minutes after construction, then every six minutes. It has no cooldown
        // and relies on the in-flight flag inside EnsureFreshLtokenForSignalingAsync.
        _ltokenRefreshTimer = new Timer(_ =>
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;
            if (!AccountService.IsLoggedIn)
                return;
            if (Signaling.IsDeviceIdRejectedForAuth(AccountService.BoundDeviceId))
                return;

            // Rotate when the token expires soon, or when the socket is connected but the server
            // has not accepted the account token.
            bool shouldForceRotate =
                AccountService.IsLtokenExpiringSoon ||
                (Signaling.State == SignalingConnectionState.Connected &&
                 !Signaling.IsAccountAuthenticated);
            if (!shouldForceRotate)
                return;

            _ = EnsureFreshLtokenForSignalingAsync();
        }, null, TimeSpan.FromMinutes(6), TimeSpan.FromMinutes(6));

        _nativeLogDelegate = message =>
        {
            Logging.RawNative(message);
        };
    }

    /// <summary>
    /// Returns true at once when already initialized. A failure in Osmium_Init leaves _initialized
    /// false so a later call retries; an exception after that point returns false but leaves it
    /// true.
    /// </summary>
    public bool Initialize()
    {
        if (_initialized)
            return true;

        try
        {
            // Optional mapping file beside the executable; when it is missing, an empty path is
            // passed to Osmium_Init.
            string? mappingsPath = Path.Combine(AppContext.BaseDirectory, "gamecontrollerdb.txt");
            if (!File.Exists(mappingsPath))
                mappingsPath = string.Empty;

            // Zero from Osmium_Init means failure.
            if (NativeMethods.Osmium_Init(mappingsPath, _nativeLogDelegate) == 0)
            {
                Logging.Error("Failed to initialize OsmiumEngine.dll");
                return false;
            }

            // Set before the calls below because each of them returns early while it is false.
            _initialized = true;
            ApplyAdvancedTuning();
            RefreshDisplays();
            RefreshGpus();
            // The probe runs on the thread pool, so Initialize does not wait; Capabilities may
            // still be default when this method returns.
            _ = Task.Run(ProbeCapabilitiesSafe);
            ConnectSignaling();
            return true;
        }
        catch (Exception ex)
        {
            Logging.Error($"Native engine initialization failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 将「高级设置」写入 native 全局调优；未解锁高级设置时使用默认值。
    /// </summary>
    public void ApplyAdvancedTuning()
    {
        // Locked settings use fixed defaults for every field. Unlocked values are clamped; for
        // example, AdvKcpWndSize 1000 becomes 512 and AdvSwDecodeThreads -1 becomes 0.
        OsmiumSettings settings = SettingsService.Settings;
        bool unlocked = settings.AdvancedSettingsUnlocked;

        // CloudRelay tuning must apply even when native transport isn't up yet.
        CloudRelayTransport.ConfigureAdvancedTuning(
            unlocked ? settings.AdvRelayMaxVideoQueueKb : 512,
            unlocked ? settings.AdvRelaySendWindowMaxKb : 1024,
            unlocked ? settings.AdvRelaySilenceTimeoutMs : 4000);

        // Before Initialize succeeds only the relay part applies; the native part needs a running
        // engine.
        if (!_initialized)
            return;

        // The boolean zero-copy setting is passed as 1 or 0, and defaults to 1 when locked.
        OsmiumAdvancedTuning tuning = new()
        {
            KcpIntervalMs = unlocked
                ? Math.Clamp(settings.AdvKcpIntervalMs, 5, 40)
                : 10,
            KcpMinRtoMs = unlocked
                ? Math.Clamp(settings.AdvKcpMinRtoMs, 10, 100)
                : 20,
            KcpWndSize = unlocked
                ? Math.Clamp(settings.AdvKcpWndSize, 32, 512)
                : 128,
            SwapChainBufferCount = unlocked
                ? Math.Clamp(settings.AdvSwapChainBufferCount, 2, 3)
                : 2,
            PresentSyncMode = unlocked
                ? Math.Clamp(settings.AdvPresentSyncMode, 0, 2)
                : 0,
            SwDecodeThreads = unlocked
                ? Math.Clamp(settings.AdvSwDecodeThreads, 0, 16)
                : 4,
            HostGpuZeroCopyEncode = unlocked
                ? settings.AdvHostGpuZeroCopyEncode ? 1 : 0
                : 1,
            HostFecMode = unlocked
                ? Math.Clamp(settings.AdvHostFecMode, 0, 1)
                : 0,
            HostCaptureMode = unlocked
                ? Math.Clamp(settings.AdvHostCaptureMode, 0, 1)
                : 0
        };

        try
        {
            // A native failure is logged and does not throw to the caller.
            NativeMethods.Osmium_SetAdvancedTuning(in tuning);
        }
        catch (Exception ex)
        {
            Logging.Warn($"Failed to apply native advanced tuning: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads up to 16 displays into a fixed buffer; Take keeps only the reported count, so a
    /// negative count gives an empty list. On an exception the previous Displays value stays.
    /// </summary>
    public void RefreshDisplays()
    {
        if (!_initialized)
            return;

        try
        {
            const int maxDisplays = 16;
            OsmiumDisplayInfo[] buffer = new OsmiumDisplayInfo[maxDisplays];
            int count = NativeMethods.Osmium_EnumDisplays(buffer, maxDisplays);
            Displays = buffer.Take(count).ToArray();
        }
        catch (Exception ex)
        {
            Logging.Warn($"Failed to enumerate displays: {ex.Message}");
        }
    }

    public void RefreshGpus()
    {
        if (!_initialized)
            return;

        try
        {
            const int maxGpus = 16;
            OsmiumGpuInfo[] buffer = new OsmiumGpuInfo[maxGpus];
            int count = NativeMethods.Osmium_EnumGpus(buffer, maxGpus);
            // A count of zero or less gives the shared empty array.
            Gpus = count > 0 ? buffer.Take(count).ToArray() : Array.Empty<OsmiumGpuInfo>();
        }
        catch (Exception ex)
        {
            Logging.Warn($"Failed to enumerate GPUs: {ex.Message}");
        }
    }

    /// <summary>
    /// A nonzero return means caps was filled; otherwise Capabilities keeps its earlier value.
    /// Probe exceptions are logged, not rethrown.
    /// </summary>
    private void ProbeCapabilitiesSafe()
    {
        if (!_initialized)
            return;

        try
        {
            if (NativeMethods.Osmium_ProbeCapabilities(out var caps) != 0)
            {
                Capabilities = caps;
                Logging.Info($"Capabilities: HWDecode={caps.HasHardwareDecoder != 0} ({caps.PreferredDecoderName}), " +
                             $"HWEncode={caps.HasHardwareEncoder != 0} ({caps.PreferredEncoderName})");
            }
        }
        catch (Exception ex)
        {
            Logging.Warn($"Hardware capability probe failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike Initialize, runs the capability probe on the calling thread.
    /// </summary>
    public void RefreshHardwareInfo()
    {
        if (!_initialized)
            return;

        RefreshDisplays();
        RefreshGpus();
        ProbeCapabilitiesSafe();
    }

    public LocalPowerProfile GetLocalPowerProfile()
    {
        // Advertised only when the host allows remote power and the account is absent or complete.
        // Logged out with the setting on gives true; logged in with an incomplete profile gives
        // false.
        bool advertise = SettingsService.Settings.HostAllowRemotePower &&
                         (!AccountService.IsLoggedIn || AccountService.IsProfileComplete);
        return WakeOnLanService.CollectLocalPowerProfile(advertise);
    }

    /// <summary>
    /// Starts signaling with the current identity, permissions, power profile, quick-launch flag
    /// and ltoken.
    /// </summary>
    public void ConnectSignaling()
    {
        DeviceIdentity identity = SettingsService.Identity;
        LocalPowerProfile power = GetLocalPowerProfile();
        Signaling.Start(
            SettingsService.Settings.SignalingServerUrl,
            identity.DeviceId,
            identity.DeviceName,
            Coordinator.EffectiveAllowRemoteControl,
            AccountService.CurrentLtoken,
            power,
            SettingsService.Settings.HostAllowQuickLaunch,
            identity.DeviceSecret);

    }

    /// <summary>
    /// Pushes updated status over the existing connection; the network and session handlers call it
    /// without awaiting.
    /// </summary>
    public Task SyncSignalingStatusAsync()
    {
        LocalPowerProfile power = GetLocalPowerProfile();
        return Signaling.UpdateStatusAsync(
            Coordinator.EffectiveAllowRemoteControl,
            SettingsService.Identity.DeviceName,
            power,
            SettingsService.Settings.HostAllowQuickLaunch);
    }

    /// <summary>
    /// The action is trimmed and lowercased, so ' Wake ' becomes 'wake' and null becomes empty. The
    /// login and complete-profile checks fail before any request is sent, and server failures map
    /// their code to a friendly message.
    /// </summary>
    public async Task<RemotePowerActionOutcome> RequestRemotePowerAsync(
        AccountDeviceDto target,
        string action,
        CancellationToken ct = default)
    {
        string normAction = (action ?? string.Empty).Trim().ToLowerInvariant();
        if (!AccountService.IsLoggedIn)
        {
            return new RemotePowerActionOutcome
            {
                Ok = false,
                Code = OsmiumErrorCode.AccountAuthRequired,
                Action = normAction,
                ErrorMessage = AccountService.FormatFriendlyError(OsmiumErrorCode.AccountAuthRequired, (int)System.Net.HttpStatusCode.Unauthorized)
            };
        }

        if (!AccountService.IsProfileComplete)
        {
            return new RemotePowerActionOutcome
            {
                Ok = false,
                Code = OsmiumErrorCode.AccountProfileIncomplete,
                Action = normAction,
                ErrorMessage = AccountService.FormatFriendlyError(OsmiumErrorCode.AccountProfileIncomplete, (int)System.Net.HttpStatusCode.Forbidden)
            };
        }

        AccountApiResult<AccountDevicePowerResultData> apiRes =
            await AccountService.SendDevicePowerCommandAsync(target.DeviceId, normAction);
        if (!apiRes.Ok || apiRes.Data is null)
        {
            return new RemotePowerActionOutcome
            {
                Ok = false,
                Code = apiRes.Code,
                Action = normAction,
                ErrorMessage = AccountService.FormatFriendlyError(apiRes.Code, apiRes.HttpStatusCode)
            };
        }

        int localPacketsSent = 0;
        // To wake a device the server does not report online, magic packets are also sent locally.
        // The server's MAC and broadcast lists are used, falling back to the target's own lists
        // when the server's are empty.
        if (normAction == "wake" && !apiRes.Data.AlreadyOnline)
        {
            List<string> macs = apiRes.Data.WolMacs.Count > 0 ? apiRes.Data.WolMacs : target.WolMacs;
            List<string> broadcasts = apiRes.Data.WolBroadcasts.Count > 0 ? apiRes.Data.WolBroadcasts : target.WolBroadcasts;
            if (macs.Count > 0)
            {
                try
                {
                    var local = await WakeOnLanService.SendMagicPacketsAsync(
                        macs,
                        broadcasts,
                        [9, 7],
                        3,
                        ct);
                    localPacketsSent = local.PacketsSent;
                }
                catch (Exception ex)
                {
                    // Local send failures are only logged; the outcome stays Ok with
                    // LocalPacketsSent 0.
                    Logging.Warn($"Local Wake-on-LAN broadcast failed for {target.DeviceId}: {ex.Message}");
                }
            }
        }

        // LocalPacketsSent stays 0 for non-wake actions, online targets and empty MAC lists; the
        // other counts come from the server.
        return new RemotePowerActionOutcome
        {
            Ok = true,
            Code = OsmiumErrorCode.Ok,
            Action = normAction,
            AlreadyOnline = apiRes.Data.AlreadyOnline,
            DelaySeconds = apiRes.Data.DelaySeconds,
            RelayedCount = apiRes.Data.RelayedCount,
            SameSubnetRelayedCount = apiRes.Data.SameSubnetRelayedCount,
            LocalPacketsSent = localPacketsSent
        };
    }

    /// <summary>
    /// Empty before initialization; otherwise at most 16 entries, as counted by the native call.
    /// </summary>
    public IReadOnlyList<OsmiumGamepadInfo> GetConnectedGamepads()
    {
        if (!_initialized)
            return Array.Empty<OsmiumGamepadInfo>();

        const int max = 16;
        var buffer = new OsmiumGamepadInfo[max];
        int count = NativeMethods.Osmium_GetConnectedGamepads(buffer, max);
        return buffer.Take(count).ToArray();
    }

    /// <summary>
    /// False with a default state before initialization; otherwise a nonzero native result means
    /// state is valid.
    /// </summary>
    public bool PollGamepadState(int joystickIndex, out OsmiumGamepadLiveState state)
    {
        if (!_initialized)
        {
            state = default;
            return false;
        }

        return NativeMethods.Osmium_PollGamepadState(joystickIndex, out state) != 0;
    }

    /// <summary>
    /// Blank mappings and calls before initialization return false without reaching native code.
    /// </summary>
    public bool AddGamepadMapping(string mapping)
    {
        if (!_initialized || string.IsNullOrWhiteSpace(mapping))
            return false;

        return NativeMethods.Osmium_AddGamepadMapping(mapping) != 0;
    }

    /// <summary>
    /// 已登录时静默滚动 WebSocket 认证 token，并将新 token 更新到信令连接。
    /// </summary>
    private async Task EnsureFreshLtokenForSignalingAsync()
    {
        // Returns without rotating when logged out, when signaling rejected the bound device id,
        // or when another rotation holds the flag.
        if (!AccountService.IsLoggedIn)
            return;
        if (Signaling.IsDeviceIdRejectedForAuth(AccountService.BoundDeviceId))
            return;
        if (Interlocked.CompareExchange(ref _rotatingWsAuth, 1, 0) != 0)
            return;

        // Stamped before the await, so the 15-second cooldown counts from the start of this
        // attempt, whether it succeeds or not.
        Volatile.Write(ref _lastWsAuthRotateTickMs, Environment.TickCount64);
        try
        {
            var rot = await AccountService.RotateLtokenAsync();
            // 仅在续租成功且仍持有 ltoken 时更新信令 token。
            if (rot.Ok && AccountService.HasLtoken)
            {
                await Signaling.UpdateAuthTokenAsync(AccountService.CurrentLtoken);
                // The device list refresh is started but not awaited.
                _ = AccountService.RefreshDevicesAsync();
            }
        }
        catch (Exception ex)
        {
            Logging.Warn($"Signaling auth token refresh failed: {ex.Message}");
        }
        finally
        {
            // Released in finally so a failed or throwing rotation does not block later ones.
            Interlocked.Exchange(ref _rotatingWsAuth, 0);
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // The timer is disposed first so it stops scheduling rotations. Native shutdown runs only
        // if the engine started, and logging is disposed last so earlier steps can still log.
        _ltokenRefreshTimer.Dispose();
        RemoteChat.Dispose();
        QuickLaunch.Dispose();
        Coordinator.Dispose();
        Signaling.Dispose();
        AccountService.Dispose();
        if (_initialized)
        {
            NativeMethods.Osmium_Shutdown();
            _initialized = false;
        }
        Logging.Dispose();
    }
}
