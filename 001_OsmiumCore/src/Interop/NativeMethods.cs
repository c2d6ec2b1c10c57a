/*
 * Declares the managed bindings to the native streaming engine: engine start-up and hardware
 * listing, transports, tunnel auth, client and host sessions, virtual displays, drivers and the
 * Windows service, plus the structs and callback delegates they exchange. Most calls take an
 * opaque transport handle. A typical flow creates the transport, connects it directly, by punching
 * or by relay, authenticates over it, and then starts a client or host session on it. Session and
 * display calls return further handles (client, host, display slot) that later calls take back.
 * Callback tables carry raw function pointers, so the managed delegates behind them must outlive
 * every native call into them. The static relay endpoint on OsmiumClientConfig is the only state
 * the managed side keeps here.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Osmium.Core.Interop;

/// <summary>
/// Exports of the native engine OsmiumEngine.dll: cdecl, strings passed as UTF-8, handles as
/// IntPtr. Structs are Sequential with Pack 8 like <see cref="OsmiumHostConfig"/>, so field order,
/// types and sizes must change only in step with the native side.
/// </summary>
public static class NativeMethods
{
    /// <summary>
    /// The bare file name is resolved by the platform's normal native library search when the first
    /// call is made.
    /// </summary>
    private const string Lib = "OsmiumEngine.dll";

    /// <summary>The client's half of tunnel auth: the stream profile it asks the host for.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
    public struct OsmiumClientAuthConfig
    {
        /// <summary>
        /// Wraps the same OsmiumClientConfig the host receives from Osmium_WaitClientAuthHost, so
        /// both ends share one layout.
        /// </summary>
        public OsmiumClientConfig Config;
    }

    // Engine lifetime, hardware and gamepads.

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_Init([MarshalAs(UnmanagedType.LPUTF8Str)] string? gamepadDbPath, OsmiumLogDelegate log);

    /// <summary>
    /// Pairs with Osmium_Init.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_Shutdown();

    /// <summary>
    /// The in modifier passes the struct by reference without letting the callee's changes flow
    /// back into the managed copy.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_SetAdvancedTuning(in OsmiumAdvancedTuning tuning);

    /// <summary>
    /// The enumerations fill the caller's array up to max entries. [Out] copies the filled elements
    /// back into it. Passing the array's length as max keeps the native writes inside the array.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_EnumDisplays([Out] OsmiumDisplayInfo[] displays, int max);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_EnumGpus([Out] OsmiumGpuInfo[] gpus, int max);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_EnumMicDevices([Out] OsmiumAudioDeviceInfo[] devices, int max);

    /// <summary>
    /// The name fields are fixed inline buffers, so the marshaller builds the managed strings when
    /// the call returns.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_ProbeCapabilities(out OsmiumCapabilities caps);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_GetConnectedGamepads([Out] OsmiumGamepadInfo[] gamepads, int max);

    /// <summary>
    /// The marshaller allocates the state's fixed-size arrays on return, so a caller needs no
    /// preallocated buffers.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_PollGamepadState(int joystickIndex, out OsmiumGamepadLiveState state);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_AddGamepadMapping([MarshalAs(UnmanagedType.LPUTF8Str)] string mapping);

    // Transports. A transport is an opaque handle; every handle that was created is released with
    // Osmium_DestroyTransport. Osmium_CloseTransport only stops it.

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_CreateTransport([MarshalAs(UnmanagedType.LPUTF8Str)] string? stunHost, ushort stunPort,
        out IntPtr transport, StringBuilder candidatesJson, int capacity);

    /// <summary>
    /// Unlike the STUN variant, this takes no server. The caller owns the candidate buffer and
    /// states its capacity.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_CreateLocalTransport(out IntPtr transport, StringBuilder candidatesJson, int capacity);

    /// <summary>
    /// EntryPoint lets the raw import stay private while the public wrapper below reuses the
    /// exported name with a friendlier signature.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Osmium_CreateHostTransportEx")]
    private static extern int CreateHostTransportExNative(int mode, byte[] token, int tokenLength,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? stunHost, ushort stunPort, out IntPtr transport,
        StringBuilder candidatesJson, int capacity);

    /// <summary>Mode 0 is interface-only, mode 1 also asks the STUN server. Candidates are null on failure.</summary>
    public static int Osmium_CreateHostTransportEx(int mode, byte[] token, int tokenLength, string? stunHost, ushort stunPort,
        out IntPtr transport, out string? candidatesJson)
    {
        // StringBuilder(8192) has a capacity of 8192, and the call below passes that capacity, so
        // the engine learns the buffer size from the same number.
        var buffer = new StringBuilder(8192);
        int rc = CreateHostTransportExNative(mode, token, tokenLength, stunHost, stunPort, out transport, buffer, buffer.Capacity);
        // A nonzero rc is treated as success here, and the buffer is read only then. For example,
        // rc 0 yields a null candidates string even if the engine wrote something.
        candidatesJson = rc != 0 ? buffer.ToString() : null;
        return rc;
    }

    /// <summary>
    /// Returns the handle directly instead of through an out parameter with a status code.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr Osmium_StartBindingTransport([MarshalAs(UnmanagedType.LPUTF8Str)] string? stunHost, ushort stunPort);

    /// <summary>
    /// Lets the candidates be read again after the transport exists, into a caller-owned buffer of
    /// the given capacity.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_GetLocalCandidatesJson(IntPtr transport, StringBuilder candidatesJson, int capacity);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_DestroyTransport(IntPtr transport);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_CloseTransport(IntPtr transport);

    /// <summary>
    /// Flags throughout these bindings are passed as int rather than bool.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_SetTransportEncryption(IntPtr transport, int enabled);

    /// <summary>Returns 0 when the 32-byte key was not taken.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_SetTransportKey(IntPtr transport, byte[] key32);

    /// <summary>
    /// Switches the transport's KCP layer on or off. The tuning struct's Kcp* fields set its
    /// parameters.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_SetTransportKcpEnabled(IntPtr transport, int enabled);

    /// <summary>
    /// Takes no handle, so the setting is engine-wide rather than per transport.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_SetNatPunchConservative(int enabled);

    /// <summary>
    /// The per-transport counterpart of the engine-wide punch setting: a delay in ms and a
    /// same-network flag.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_SetTransportPunchHint(IntPtr transport, int delayMs, int samePublicNetwork);

    /// <summary>Role 1 is the client, 2 the host. Nonzero means connected; route and endpoint are then filled.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_ConnectPeerP2P(IntPtr transport, byte[] sessionToken16, int role,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string peerCandidatesJson, int timeoutMs, out int route,
        StringBuilder endpoint, int capacity);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ConfigureTransportP2pUpgrade(IntPtr transport, int enabled,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? stunHost, ushort stunPort, int initialDelayMs, int intervalMs);

    /// <summary>Returns the punch time in ms, or a negative code on failure.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_PunchUdpAndConnect(IntPtr transport, int timeoutMs,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sessionId, [MarshalAs(UnmanagedType.LPUTF8Str)] string peerId);

    /// <summary>
    /// Takes the same session and peer ids as Osmium_PunchUdpAndConnect.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_ConfirmDirectVideoPath(IntPtr transport, int timeoutMs,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sessionId, [MarshalAs(UnmanagedType.LPUTF8Str)] string peerId);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_ConfirmClientVideoPath(IntPtr transport, int timeoutMs,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sessionId, [MarshalAs(UnmanagedType.LPUTF8Str)] string peerId);

    /// <summary>Returns 0 once the transport uses the given socket.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_UseUdpSocket(IntPtr transport, nint socket,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string address, int port);

    /// <summary>
    /// The send delegate is marshalled to a function pointer. If the engine calls it after this
    /// returns, the caller must keep the delegate referenced, or the GC may collect it.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_EnableTransportRelay(IntPtr transport, byte[] sessionToken16, int role,
        OsmiumRelaySendDelegate send, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);

    /// <summary>
    /// length is the number of bytes of data to read, from its start.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_PushTransportRelayBatch(IntPtr transport, byte[] data, int length);

    /// <summary>
    /// Reports the same kind of route value as the route out parameter of Osmium_ConnectPeerP2P and
    /// TransportRoute in the client stats.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_GetRouteId(IntPtr transport);

    /// <summary>
    /// Sends raw bytes. Osmium_TransportSendPacket below adds a one-byte packet type.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_SendTransportData(IntPtr transport, byte[] data, int length);

    /// <summary>
    /// A null data array is marshalled as a null pointer, so length should then be 0.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_TransportSendPacket(IntPtr transport, byte type, byte[]? data, int length);

    /// <summary>Returns 0 on time-out, a negative code on error (-2 may be retried), otherwise a packet.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_TransportReceivePacket(IntPtr transport, out byte type, byte[] buffer, int capacity,
        int timeoutMs, out int written);

    /// <summary>
    /// KCP's wait-send count: segments queued but not yet acknowledged. Callers can read it to
    /// gauge send backlog.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_TransportGetKcpWaitSnd(IntPtr transport);

    // Tunnel auth.

    /// <summary>1 is verified, -1 a wrong code, 0 a time-out.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_VerifyAuthenticity(IntPtr transport, int timeoutMs);

    /// <summary>
    /// The client side of the handshake that Osmium_WaitClientAuthHost completes on the host. The
    /// tag is sent as UTF-8 along with the requested stream profile.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_AuthenticateClient(IntPtr transport, [MarshalAs(UnmanagedType.LPUTF8Str)] string authTag,
        in OsmiumClientAuthConfig config, int timeoutMs);

    /// <summary>1 once the client proved either tag; its stream profile is then in <paramref name="clientConfig"/>.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_WaitClientAuthHost(IntPtr transport, byte[] expectedTag32, byte[] fixedTag32,
        int fixedTagEnabled, int timeoutMs, out OsmiumClientConfig clientConfig);

    // Client sessions.

    /// <summary>Blocks until the client session ends.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_RunClient(IntPtr transport, in OsmiumClientCallbacks callbacks, in OsmiumClientConfig config);

    /// <summary>
    /// Takes no handle, so it acts on the session that Osmium_RunClient is blocking on and must be
    /// called from another thread.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_StopClientSession();

    /// <summary>
    /// Like Osmium_StopClientSession, this takes no handle and targets the running client.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ToggleClientOverlay();

    /// <summary>
    /// Joins a second transport handle to an existing client, the client-side twin of
    /// Osmium_AttachHostAudioTransport.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_AttachClientAudioTransport(IntPtr client, IntPtr audioTransport);

    /// <summary>
    /// The config and callbacks go by ref, and their strings and function pointers are only
    /// marshalled for this call. The client handle returned through client is what the
    /// Osmium_Client* calls and Osmium_StopClientEmbedded take. Its OnStarted and OnAuxData slots
    /// use the Embedded delegate signatures, not those used with Osmium_RunClient.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_StartClientEmbedded(IntPtr transport, IntPtr swapChainPanel, int width, int height,
        float scale, ref OsmiumClientConfig config, ref OsmiumClientCallbacks callbacks, out IntPtr client);

    /// <summary>
    /// Ends a session started by Osmium_StartClientEmbedded, taking the client handle it returned.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_StopClientEmbedded(IntPtr client);

    /// <summary>
    /// A null callback is marshalled as a null function pointer. A non-null one must stay
    /// referenced while the client may call it.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientSetCursorShapeCallback(IntPtr client, OsmiumCursorShapeDelegate? callback);

    /// <summary>
    /// speaker and mic are int flags. A null micDeviceId is passed as a null pointer.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientSetVirtualAudio(IntPtr client, int speaker, int mic,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? micDeviceId);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientSendSystemAction(IntPtr client, int action);

    /// <summary>
    /// Aux data is a side channel in both directions: the host sends with Osmium_HostSendAuxData,
    /// and each side receives through its OnAuxData callback.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_ClientSendAuxData(IntPtr client, byte[] data, int length);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientSendMouseButton(IntPtr client, byte button, int down);

    /// <summary>
    /// Each delta must fit a short, -32768..32767.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientSendMouseWheel(IntPtr client, short deltaX, short deltaY);

    /// <summary>Absolute moves pass normalized coordinates, relative moves pixel deltas.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientSendMouseMove(IntPtr client, int absolute, float x, float y);

    /// <summary>
    /// Sends both the virtual-key code and the scan code, with down and extended as int flags.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientSendKey(IntPtr client, ushort virtualKey, ushort scanCode, int down, int extended);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientReleaseHeldInput(IntPtr client, int includeKeys);

    /// <summary>
    /// Takes the same width, height and scale as Osmium_StartClientEmbedded.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientResize(IntPtr client, int width, int height, float scale);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientPollInput(IntPtr client, int readLocalInput);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientSwitchDisplay(IntPtr client, int displayIndex);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientSetVsync(IntPtr client, int enabled);

    /// <summary>
    /// mode is presumably coded as OsmiumClientConfig.MouseMode.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientSetMouseMode(IntPtr client, int mode, int showLocalCursor);

    /// <summary>
    /// The parameters mirror TargetWidth, TargetHeight, Fps, BitrateKbps, EnableHdr and
    /// EnableYuv444 of OsmiumClientConfig, letting them change during a running session.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_ClientUpdateVideoParams(IntPtr client, int width, int height, int fps,
        int bitrateKbps, int hdr, int yuv444);

    // Host sessions.

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_StartHostSession(IntPtr transport, in OsmiumHostConfig hostConfig,
        in OsmiumClientConfig clientConfig, in OsmiumHostCallbacks callbacks, out IntPtr host);

    /// <summary>
    /// Takes the host handle written by Osmium_StartHostSession.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_StopHostSession(IntPtr host);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_AttachHostAudioTransport(IntPtr host, IntPtr audioTransport);

    /// <summary>
    /// A null path is marshalled as a null pointer.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_HostAllowPrivacyScreen(IntPtr host, [MarshalAs(UnmanagedType.LPUTF8Str)] string? wallpaperJpgPath);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_HostSendAuxData(IntPtr host, byte[] data, int length);

    // Virtual displays, drivers and the Windows service. Install and uninstall return nonzero on success.

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_GetVirtualDisplayDriverStatus(out int installed, out int online, out int activeCount);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_InstallVirtualDisplayDriver();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_UninstallVirtualDisplayDriver();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_InstallVirtualDrivers();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_UninstallVirtualDrivers();

    /// <summary>
    /// The overload below passes 0 for both physical sizes and turns the nonzero result into a
    /// bool. The SlotId written to info is the value Osmium_UnplugVirtualDisplay takes.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_PlugVirtualDisplay(int width, int height, int refreshRate,
        int physicalWidthMm, int physicalHeightMm, out OsmiumVirtualDisplayInfo info);

    /// <summary>Plugs a display with no physical size given.</summary>
    public static bool Osmium_PlugVirtualDisplay(int width, int height, int refreshRate, out OsmiumVirtualDisplayInfo info)
        => Osmium_PlugVirtualDisplay(width, height, refreshRate, 0, 0, out info) != 0;

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_UnplugVirtualDisplay(uint slotId);

    /// <summary>
    /// Needs no slot ids, so it can clear displays whose slots were not kept.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Osmium_UnplugAllVirtualDisplays();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_InstallSystemService();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_UninstallSystemService();

    /// <summary>The service and helper modes block and return the process exit code.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_RunSystemService();

    /// <summary>
    /// Blocks like Osmium_RunSystemService, per the comment above it.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_RunOneShotSasService();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Osmium_RunInputAgent();
}

/// <summary>
/// Passed by in to Osmium_SetAdvancedTuning. It holds only ints, so its native size is nine 4-byte
/// fields with no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumAdvancedTuning
{
    public int KcpIntervalMs;
    public int KcpMinRtoMs;
    public int KcpWndSize;
    public int SwapChainBufferCount;
    public int PresentSyncMode;
    public int SwDecodeThreads;
    public int HostGpuZeroCopyEncode;
    public int HostFecMode;
    public int HostCaptureMode;
}

/// <summary>
/// ByValTStr fields are inline ANSI char buffers, not UTF-8 pointers. A managed string is cut to
/// SizeConst minus one characters plus a terminator, so at most 63 characters fit here.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumDisplayInfo
{
    public int Index;
    /// <summary>GDI device name, for example <c>\\.\DISPLAY1</c>.</summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string Name;
    public int Left;
    public int Top;
    public int Width;
    public int Height;
    public int RefreshRate;
    public int IsPrimary;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumGpuInfo
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string Id;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Name;
    public int SupportsHardwareDecode;
    public int SupportsHardwareEncode;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumAudioDeviceInfo
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Id;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Name;
    public int IsDefault;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumCapabilities
{
    public int HasHardwareDecoder;
    public int HasHardwareEncoder;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string PreferredDecoderName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string PreferredEncoderName;
}

/// <summary>
/// Guid's SizeConst of 33 holds the 32 hex digits plus the terminating null.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumGamepadInfo
{
    public int JoystickIndex;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Name;
    /// <summary>SDL joystick GUID as 32 hex digits.</summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
    public string Guid;
    public int IsGameController;
    public int ButtonCount;
    public int AxisCount;
    public int HatCount;
}

/// <summary>Raw joystick state: buttons 0/1, axes -32768..32767, hats as SDL hat bits.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumGamepadLiveState
{
    public int Connected;
    /// <summary>
    /// The three arrays are inline in the struct: 32 bytes, 16 shorts (32 bytes) and 4 bytes. They
    /// are allocated at these sizes when the struct is marshalled back.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] Buttons;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public short[] Axes;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] Hats;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumVirtualDisplayInfo
{
    /// <summary>
    /// The slot id Osmium_UnplugVirtualDisplay takes.
    /// </summary>
    public uint SlotId;
    public int DisplayIndex;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string DeviceName;
    public int Width;
    public int Height;
    public int RefreshRate;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumClientConfig
{
    /// <summary>The relay UDP endpoint the host falls back to; not part of the native struct.</summary>
    public static string HostRelayUdpHost = string.Empty;
    /// <summary>
    /// Static fields take no part in the marshalled layout, so adding or changing them leaves the
    /// native struct untouched. They hold one process-wide value.
    /// </summary>
    public static ushort HostRelayUdpPort;

    /// <summary>
    /// When the struct is marshalled for a call, each LPUTF8Str field becomes a native UTF-8 copy
    /// freed after the call returns. The engine can rely on these strings only during that call.
    /// </summary>
    [MarshalAs(UnmanagedType.LPUTF8Str)]
    public string? WindowTitle;
    public int TargetWidth;
    public int TargetHeight;
    public int Fps;
    public int BitrateKbps;
    public int WindowMode;
    public int CodecPreference;
    public int DecoderPreference;
    public int CaptureSysKeysMode;
    public int EnableVsync;
    public int EnableHdr;
    public int EnableYuv444;
    public int ShowPerformanceOverlay;
    public int AbsoluteMouseMode;
    public int MouseMode;
    public int AbsoluteTouchMode;
    public int SwapMouseButtons;
    public int ReverseScrollDirection;
    public int MultiController;
    public int SwapFaceButtons;
    public int GamepadMouse;
    public int BackgroundGamepad;
    public int MuteOnFocusLoss;
    public int KeepAwake;
    public int EnableVirtualSpeaker;
    public int EnableVirtualMic;
    [MarshalAs(UnmanagedType.LPUTF8Str)]
    public string? LocalMicDeviceId;
    [MarshalAs(UnmanagedType.LPUTF8Str)]
    public string? PreferredDecoderGpuId;
}

/// <summary>
/// With Pack 8, each double is aligned to 8 bytes. Fps sits at offset 0, BitrateMbps at 8 and RttMs
/// at 16, then 4 padding bytes put DecodeLatencyMs at 24. PacketLossPercent is likewise padded from
/// 60 to 64.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumClientStats
{
    public double Fps;
    public double BitrateMbps;
    public uint RttMs;
    public double DecodeLatencyMs;
    public int VideoWidth;
    public int VideoHeight;
    public int NativeWidth;
    public int NativeHeight;
    public int TransportRoute;
    public uint ReceivedPackets;
    public uint LostPackets;
    public double PacketLossPercent;
    public uint DroppedFrames;
    public int EnableHdr;
    public int EnableYuv444;
    public int LocalPort;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string CodecName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string DecoderName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string PeerEndpoint;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string LocalEndpoint;
}

/// <summary>Function pointers made with Marshal.GetFunctionPointerForDelegate; zero leaves a callback unset.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct OsmiumHostCallbacks
{
    /// <summary>
    /// GetFunctionPointerForDelegate does not keep its delegate alive. Every delegate whose pointer
    /// is stored here must stay referenced for as long as the session may call it.
    /// </summary>
    public IntPtr OnStatsUpdated;
    public IntPtr OnEnded;
    public IntPtr OnLog;
    public IntPtr OnConfirmDriverAction;
    /// <summary>
    /// Uses OsmiumAuxDataDelegate. The data argument is an unmanaged pointer, so length bytes must
    /// be copied out, for example with Marshal.Copy, to get a managed array.
    /// </summary>
    public IntPtr OnAuxData;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct OsmiumClientCallbacks
{
    /// <summary>
    /// With Osmium_RunClient this slot takes an OsmiumClientStartedDelegate. With
    /// Osmium_StartClientEmbedded it takes OsmiumEmbeddedClientStartedDelegate, whose parameters
    /// differ.
    /// </summary>
    public IntPtr OnStarted;
    public IntPtr OnStatsUpdated;
    public IntPtr OnEnded;
    public IntPtr OnLog;
    public IntPtr OnStatusJson;
    public IntPtr OnAuxData;
}

/// <summary>
/// Receives the client handle. Osmium_RunClient has no out parameter for one, so this callback is
/// where a caller gets it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OsmiumClientStartedDelegate(IntPtr client);

/// <summary>
/// The UTF-8 JSON is converted into a managed string before the delegate runs.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OsmiumClientStatsDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string json);

/// <summary>
/// message may be null, so handlers should allow for that.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OsmiumClientEndedDelegate(IntPtr client, int errorCode, [MarshalAs(UnmanagedType.LPUTF8Str)] string? message);

/// <summary>
/// session identifies the sending client or host, and data points to length unmanaged bytes.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OsmiumAuxDataDelegate(IntPtr session, IntPtr data, int length);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OsmiumCursorShapeDelegate(int shapeId);

/// <summary>OnStarted of Osmium_StartClientEmbedded: stream size, codec and decoder names.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OsmiumEmbeddedClientStartedDelegate(int width, int height,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string codec, [MarshalAs(UnmanagedType.LPUTF8Str)] string decoder);

/// <summary>OnAuxData of Osmium_StartClientEmbedded.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OsmiumEmbeddedClientAuxDataDelegate(IntPtr data, int length);
