/*
 * Stand-in for the native engine OsmiumEngine.dll (screen capture, video encode/decode, UDP/KCP
 * transports, input injection, virtual display and driver install, Windows service), which can't
 * be had here. It exports every Osmium_* function that Osmium.Core.Interop.NativeMethods declares
 * and does the least that lets each caller go on honestly:
 *   - Osmium_Init succeeds, keeps the log callback and logs through it;
 *   - enumerations find nothing (no displays, GPUs, microphones or gamepads) and the capability
 *     probe reports no hardware encoder or decoder;
 *   - transports are real allocations with distinct handles and no candidates (this stand-in opens
 *     no sockets); Osmium_DestroyTransport frees them;
 *   - connecting, punching, relaying, authenticating and starting a client or host session fail
 *     (no peer ever answers), so callers take their own error paths;
 *   - installs, uninstalls and the service modes report failure.
 * Built on Linux by stubs/engine/OsmiumEngine.targets; layouts mirror NativeMethods.cs.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define OSM_API __declspec(dllexport)
#else
#define OSM_API __attribute__((visibility("default")))
#endif

typedef void (*OsmiumLogFn)(const char *message);
typedef int (*OsmiumRelaySendFn)(void *data, int length, int is_droppable);
typedef void (*OsmiumCursorShapeFn)(int shape_id);

/* Mirrors of the structs this library writes into (NativeMethods.cs, Pack 8). */
typedef struct {
    int32_t has_hardware_decoder;
    int32_t has_hardware_encoder;
    char preferred_decoder_name[64];
    char preferred_encoder_name[64];
} OsmiumCapabilities;

typedef struct {
    int32_t connected;
    uint8_t buttons[32];
    int16_t axes[16];
    uint8_t hats[4];
} OsmiumGamepadLiveState;

typedef struct {
    uint32_t slot_id;
    int32_t display_index;
    char device_name[64];
    int32_t width;
    int32_t height;
    int32_t refresh_rate;
} OsmiumVirtualDisplayInfo;

typedef struct {
    const char *window_title;
    int32_t ints[25];
    const char *local_mic_device_id;
    const char *preferred_decoder_gpu_id;
} OsmiumClientConfig;

typedef struct {
    int closed;
    uint8_t key[32];
} OsmiumTransport;

static OsmiumLogFn g_log;

static void log_line(const char *message)
{
    if (g_log)
        g_log(message);
}

/* Writes s into a caller buffer of cap bytes; returns its length, or -1 if it doesn't fit. */
static int write_text(char *buffer, int cap, const char *s)
{
    int n = (int)strlen(s);
    if (!buffer || cap <= n)
        return -1;
    memcpy(buffer, s, (size_t)n + 1);
    return n;
}

static OsmiumTransport *new_transport(void **out, char *candidates, int cap)
{
    OsmiumTransport *t = calloc(1, sizeof *t);
    if (out)
        *out = t;
    /* No sockets are opened, so there are no local candidates to offer. */
    write_text(candidates, cap, "[]");
    return t;
}

static OsmiumTransport *open_transport(void *handle)
{
    OsmiumTransport *t = handle;
    return t && !t->closed ? t : NULL;
}

/* Engine lifetime, hardware and gamepads. */

OSM_API int Osmium_Init(const char *gamepad_db_path, OsmiumLogFn log)
{
    g_log = log;
    log_line(gamepad_db_path && *gamepad_db_path
        ? "OsmiumEngine stand-in initialised (gamepad mappings file given; no gamepad support)"
        : "OsmiumEngine stand-in initialised (no capture, codec, transport or driver support)");
    return 1;
}

OSM_API void Osmium_Shutdown(void)
{
    log_line("OsmiumEngine stand-in shut down");
    g_log = NULL;
}

OSM_API void Osmium_SetAdvancedTuning(const void *tuning) { (void)tuning; }

OSM_API int Osmium_EnumDisplays(void *displays, int max) { (void)displays; (void)max; return 0; }
OSM_API int Osmium_EnumGpus(void *gpus, int max) { (void)gpus; (void)max; return 0; }
OSM_API int Osmium_EnumMicDevices(void *devices, int max) { (void)devices; (void)max; return 0; }
OSM_API int Osmium_GetConnectedGamepads(void *gamepads, int max) { (void)gamepads; (void)max; return 0; }

OSM_API int Osmium_ProbeCapabilities(OsmiumCapabilities *caps)
{
    if (!caps)
        return 0;
    memset(caps, 0, sizeof *caps);
    return 1;
}

OSM_API int Osmium_PollGamepadState(int joystick_index, OsmiumGamepadLiveState *state)
{
    (void)joystick_index;
    if (state)
        memset(state, 0, sizeof *state);
    return 0;
}

OSM_API int Osmium_AddGamepadMapping(const char *mapping) { (void)mapping; return 0; }

/* Transports. */

OSM_API int Osmium_CreateTransport(const char *stun_host, uint16_t stun_port, void **transport,
    char *candidates, int cap)
{
    (void)stun_host; (void)stun_port;
    return new_transport(transport, candidates, cap) != NULL;
}

OSM_API int Osmium_CreateLocalTransport(void **transport, char *candidates, int cap)
{
    return new_transport(transport, candidates, cap) != NULL;
}

OSM_API int Osmium_CreateHostTransportEx(int mode, const uint8_t *token, int token_length,
    const char *stun_host, uint16_t stun_port, void **transport, char *candidates, int cap)
{
    (void)mode; (void)token; (void)token_length; (void)stun_host; (void)stun_port;
    return new_transport(transport, candidates, cap) != NULL;
}

OSM_API void *Osmium_StartBindingTransport(const char *stun_host, uint16_t stun_port)
{
    (void)stun_host; (void)stun_port;
    return new_transport(NULL, NULL, 0);
}

OSM_API int Osmium_GetLocalCandidatesJson(void *transport, char *candidates, int cap)
{
    return open_transport(transport) ? write_text(candidates, cap, "[]") : -1;
}

OSM_API void Osmium_CloseTransport(void *transport)
{
    OsmiumTransport *t = transport;
    if (t)
        t->closed = 1;
}

OSM_API void Osmium_DestroyTransport(void *transport)
{
    free(transport);
}

OSM_API int Osmium_SetTransportKey(void *transport, const uint8_t *key32)
{
    OsmiumTransport *t = open_transport(transport);
    if (!t || !key32)
        return 0;
    memcpy(t->key, key32, sizeof t->key);
    return 1;
}

/* Transport settings only shape traffic this stand-in never sends. */
OSM_API void Osmium_SetTransportEncryption(void *transport, int enabled) { (void)transport; (void)enabled; }
OSM_API void Osmium_SetTransportKcpEnabled(void *transport, int enabled) { (void)transport; (void)enabled; }
OSM_API void Osmium_SetNatPunchConservative(int enabled) { (void)enabled; }
OSM_API void Osmium_SetTransportPunchHint(void *transport, int delay_ms, int same_public_network)
{
    (void)transport; (void)delay_ms; (void)same_public_network;
}
OSM_API void Osmium_ConfigureTransportP2pUpgrade(void *transport, int enabled, const char *stun_host,
    uint16_t stun_port, int initial_delay_ms, int interval_ms)
{
    (void)transport; (void)enabled; (void)stun_host; (void)stun_port; (void)initial_delay_ms; (void)interval_ms;
}

/* Without sockets no peer is ever reached: every attempt to connect fails at once. */
OSM_API int Osmium_ConnectPeerP2P(void *transport, const uint8_t *token16, int role, const char *peer_candidates,
    int timeout_ms, int *route, char *endpoint, int cap)
{
    (void)transport; (void)token16; (void)role; (void)peer_candidates; (void)timeout_ms;
    if (route)
        *route = 0;
    write_text(endpoint, cap, "");
    return 0;
}

OSM_API int Osmium_PunchUdpAndConnect(void *transport, int timeout_ms, const char *session_id, const char *peer_id)
{
    (void)transport; (void)timeout_ms; (void)session_id; (void)peer_id;
    return -1;
}

OSM_API int Osmium_ConfirmDirectVideoPath(void *transport, int timeout_ms, const char *session_id, const char *peer_id)
{
    (void)transport; (void)timeout_ms; (void)session_id; (void)peer_id;
    return 0;
}

OSM_API int Osmium_ConfirmClientVideoPath(void *transport, int timeout_ms, const char *session_id, const char *peer_id)
{
    (void)transport; (void)timeout_ms; (void)session_id; (void)peer_id;
    return 0;
}

/* 0 would mean the transport now sends through the socket; this stand-in can't. */
OSM_API int Osmium_UseUdpSocket(void *transport, intptr_t socket, const char *address, int port)
{
    (void)transport; (void)socket; (void)address; (void)port;
    return -1;
}

OSM_API int Osmium_EnableTransportRelay(void *transport, const uint8_t *token16, int role,
    OsmiumRelaySendFn send, const char *label)
{
    (void)transport; (void)token16; (void)role; (void)send; (void)label;
    return 0;
}

OSM_API int Osmium_PushTransportRelayBatch(void *transport, const uint8_t *data, int length)
{
    (void)transport; (void)data; (void)length;
    return 0;
}

OSM_API int Osmium_GetRouteId(void *transport) { (void)transport; return 0; }

OSM_API int Osmium_SendTransportData(void *transport, const uint8_t *data, int length)
{
    (void)transport; (void)data; (void)length;
    return 0;
}

OSM_API int Osmium_TransportSendPacket(void *transport, uint8_t type, const uint8_t *data, int length)
{
    (void)transport; (void)type; (void)data; (void)length;
    return 0;
}

/* -1: the transport is not connected, so nothing will ever arrive. */
OSM_API int Osmium_TransportReceivePacket(void *transport, uint8_t *type, uint8_t *buffer, int cap,
    int timeout_ms, int *written)
{
    (void)transport; (void)buffer; (void)cap; (void)timeout_ms;
    if (type)
        *type = 0;
    if (written)
        *written = 0;
    return -1;
}

OSM_API int Osmium_TransportGetKcpWaitSnd(void *transport) { (void)transport; return 0; }

/* Tunnel auth: no peer answers, so each wait ends as a time-out (0). */

OSM_API int Osmium_VerifyAuthenticity(void *transport, int timeout_ms)
{
    (void)transport; (void)timeout_ms;
    return 0;
}

OSM_API int Osmium_AuthenticateClient(void *transport, const char *auth_tag, const OsmiumClientConfig *config,
    int timeout_ms)
{
    (void)transport; (void)auth_tag; (void)config; (void)timeout_ms;
    return 0;
}

OSM_API int Osmium_WaitClientAuthHost(void *transport, const uint8_t *expected_tag32, const uint8_t *fixed_tag32,
    int fixed_tag_enabled, int timeout_ms, OsmiumClientConfig *client_config)
{
    (void)transport; (void)expected_tag32; (void)fixed_tag32; (void)fixed_tag_enabled; (void)timeout_ms;
    if (client_config)
        memset(client_config, 0, sizeof *client_config);
    return 0;
}

/* Client sessions: nothing to decode or show, so none starts. */

OSM_API int Osmium_RunClient(void *transport, const void *callbacks, const OsmiumClientConfig *config)
{
    (void)transport; (void)callbacks; (void)config;
    log_line("OsmiumEngine stand-in: no video client available");
    return -1;
}

OSM_API void Osmium_StopClientSession(void) { }
OSM_API void Osmium_ToggleClientOverlay(void) { }
OSM_API void Osmium_AttachClientAudioTransport(void *client, void *audio_transport) { (void)client; (void)audio_transport; }

OSM_API int Osmium_StartClientEmbedded(void *transport, void *swap_chain_panel, int width, int height, float scale,
    OsmiumClientConfig *config, void *callbacks, void **client)
{
    (void)transport; (void)swap_chain_panel; (void)width; (void)height; (void)scale; (void)config; (void)callbacks;
    if (client)
        *client = NULL;
    log_line("OsmiumEngine stand-in: no video client available");
    return 0;
}

OSM_API void Osmium_StopClientEmbedded(void *client) { (void)client; }
OSM_API void Osmium_ClientSetCursorShapeCallback(void *client, OsmiumCursorShapeFn callback) { (void)client; (void)callback; }
OSM_API void Osmium_ClientSetVirtualAudio(void *client, int speaker, int mic, const char *mic_device_id)
{
    (void)client; (void)speaker; (void)mic; (void)mic_device_id;
}
OSM_API void Osmium_ClientSendSystemAction(void *client, int action) { (void)client; (void)action; }
OSM_API int Osmium_ClientSendAuxData(void *client, const uint8_t *data, int length)
{
    (void)client; (void)data; (void)length;
    return 0;
}
OSM_API void Osmium_ClientSendMouseButton(void *client, uint8_t button, int down) { (void)client; (void)button; (void)down; }
OSM_API void Osmium_ClientSendMouseWheel(void *client, int16_t dx, int16_t dy) { (void)client; (void)dx; (void)dy; }
OSM_API void Osmium_ClientSendMouseMove(void *client, int absolute, float x, float y) { (void)client; (void)absolute; (void)x; (void)y; }
OSM_API void Osmium_ClientSendKey(void *client, uint16_t vk, uint16_t scan, int down, int extended)
{
    (void)client; (void)vk; (void)scan; (void)down; (void)extended;
}
OSM_API void Osmium_ClientReleaseHeldInput(void *client, int include_keys) { (void)client; (void)include_keys; }
OSM_API void Osmium_ClientResize(void *client, int width, int height, float scale) { (void)client; (void)width; (void)height; (void)scale; }
OSM_API void Osmium_ClientPollInput(void *client, int read_local_input) { (void)client; (void)read_local_input; }
OSM_API void Osmium_ClientSwitchDisplay(void *client, int display_index) { (void)client; (void)display_index; }
OSM_API void Osmium_ClientSetVsync(void *client, int enabled) { (void)client; (void)enabled; }
OSM_API void Osmium_ClientSetMouseMode(void *client, int mode, int show_local_cursor) { (void)client; (void)mode; (void)show_local_cursor; }
OSM_API void Osmium_ClientUpdateVideoParams(void *client, int width, int height, int fps, int bitrate_kbps, int hdr, int yuv444)
{
    (void)client; (void)width; (void)height; (void)fps; (void)bitrate_kbps; (void)hdr; (void)yuv444;
}

/* Host sessions: nothing to capture or encode, so none starts. */

OSM_API int Osmium_StartHostSession(void *transport, const void *host_config, const OsmiumClientConfig *client_config,
    const void *callbacks, void **host)
{
    (void)transport; (void)host_config; (void)client_config; (void)callbacks;
    if (host)
        *host = NULL;
    log_line("OsmiumEngine stand-in: no screen capture or encoder available");
    return 0;
}

OSM_API void Osmium_StopHostSession(void *host) { (void)host; }
OSM_API void Osmium_AttachHostAudioTransport(void *host, void *audio_transport) { (void)host; (void)audio_transport; }
OSM_API void Osmium_HostAllowPrivacyScreen(void *host, const char *wallpaper_jpg_path) { (void)host; (void)wallpaper_jpg_path; }
OSM_API int Osmium_HostSendAuxData(void *host, const uint8_t *data, int length)
{
    (void)host; (void)data; (void)length;
    return 0;
}

/* Virtual displays, drivers and the Windows service. */

OSM_API int Osmium_GetVirtualDisplayDriverStatus(int *installed, int *online, int *active_count)
{
    if (installed)
        *installed = 0;
    if (online)
        *online = 0;
    if (active_count)
        *active_count = 0;
    return 1;
}

static int unavailable(const char *what)
{
    log_line(what);
    return 0;
}

OSM_API int Osmium_InstallVirtualDisplayDriver(void) { return unavailable("OsmiumEngine stand-in: cannot install the virtual display driver"); }
OSM_API int Osmium_UninstallVirtualDisplayDriver(void) { return unavailable("OsmiumEngine stand-in: cannot uninstall the virtual display driver"); }
OSM_API int Osmium_InstallVirtualDrivers(void) { return unavailable("OsmiumEngine stand-in: cannot install virtual drivers"); }
OSM_API int Osmium_UninstallVirtualDrivers(void) { return unavailable("OsmiumEngine stand-in: cannot uninstall virtual drivers"); }
OSM_API int Osmium_InstallSystemService(void) { return unavailable("OsmiumEngine stand-in: cannot install the system service"); }
OSM_API int Osmium_UninstallSystemService(void) { return unavailable("OsmiumEngine stand-in: cannot uninstall the system service"); }

OSM_API int Osmium_PlugVirtualDisplay(int width, int height, int refresh_rate, int physical_width_mm,
    int physical_height_mm, OsmiumVirtualDisplayInfo *info)
{
    (void)width; (void)height; (void)refresh_rate; (void)physical_width_mm; (void)physical_height_mm;
    if (info)
        memset(info, 0, sizeof *info);
    return unavailable("OsmiumEngine stand-in: no virtual display driver");
}

OSM_API void Osmium_UnplugVirtualDisplay(uint32_t slot_id) { (void)slot_id; }
OSM_API void Osmium_UnplugAllVirtualDisplays(void) { }

/* The service and helper modes have nothing to run here; exit code 1. */
OSM_API int Osmium_RunSystemService(void) { unavailable("OsmiumEngine stand-in: no system service"); return 1; }
OSM_API int Osmium_RunOneShotSasService(void) { unavailable("OsmiumEngine stand-in: no SAS service"); return 1; }
OSM_API int Osmium_RunInputAgent(void) { unavailable("OsmiumEngine stand-in: no input agent"); return 1; }
