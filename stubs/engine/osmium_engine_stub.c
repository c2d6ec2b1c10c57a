/*
 * Stand-in for the native engine OsmiumEngine.dll (screen capture, video encode/decode, UDP/KCP
 * transports, input injection, virtual display and driver install, Windows service), which can't
 * be had here. It exports every Osmium_* function that Osmium.Core.Interop.NativeMethods declares
 * and does the least that lets each caller go on honestly:
 *   - Osmium_Init succeeds, keeps the log callback and logs through it;
 *   - enumerations find nothing (no displays, GPUs, microphones or gamepads) and the capability
 *     probe reports no hardware encoder or decoder;
 *   - transports carry packets for real, over loopback TCP in place of UDP/KCP: each opens a
 *     listener on 127.0.0.1 and reports it as one host candidate
 *     ([{"type":"host","ip":"127.0.0.1","port":N}]), but the extended-display binding transport
 *     (Osmium_StartBindingTransport) opens none and reports none ([]), since no virtual display
 *     can be plugged here; Osmium_ConnectPeerP2P dials the peer's
 *     candidates (client role) or accepts (host role), and both ends prove the session token
 *     before the route is direct (1). Osmium_EnableTransportRelay sends through the relay's
 *     callback instead and Osmium_PushTransportRelayBatch splits the batches it is given
 *     ([u16 LE length][packet] repeated); the route is then the relay (4). Every packet is
 *     [4 bytes of the token][type][0][u32 LE length][payload] and lands in one receive queue per
 *     transport; Osmium_DestroyTransport sends nothing;
 *   - tunnel auth: each side sends a value derived from the key of Osmium_SetTransportKey and the
 *     token (a plain mix, not cryptography) and compares it with the peer's: equal is 1,
 *     different -1, nothing within the time-out 0;
 *   - sessions carry no video, audio or input: the host announces that it started, the embedded
 *     client's OnStarted fires when that arrives and aux data goes both ways to OnAuxData. A stop
 *     sends a goodbye; the other end's OnEnded fires on the goodbye or on a lost stream. The
 *     client's own window (Osmium_RunClient) has nothing to show: it refuses at once, and
 *     Osmium_StopClientSession does nothing;
 *   - encryption, KCP, punch hints, audio attach, extended-display UDP calls and client input do
 *     nothing; the client auth of extended displays (Osmium_AuthenticateClient) answers 0 at once;
 *   - installs, uninstalls and the service modes report failure.
 * Built on Linux by stubs/engine/OsmiumEngine.targets; layouts mirror NativeMethods.cs.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <sys/socket.h>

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

enum { PKT_DATA = 0, PKT_AUTH = 0xF0, PKT_STARTED, PKT_AUX, PKT_GOODBYE };
enum { ROUTE_NONE = 0, ROUTE_DIRECT = 1, ROUTE_RELAY = 4 };
#define HEADER_BYTES 10
#define HELLO_BYTES 21
#define MAX_PAYLOAD (1 << 20)
#define MAX_QUEUED 65536

typedef struct Packet {
    struct Packet *next;
    uint8_t type;
    int length;
    uint8_t data[];
} Packet;

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t arrived;
    pthread_mutex_t send_lock;
    int refs;
    int closed;
    int listen_fd;
    int port;
    int fd;
    pthread_t reader;
    int has_reader;
    int route;
    int peer_gone;
    uint8_t token[16];
    uint8_t key[32];
    OsmiumRelaySendFn relay_send;
    char endpoint[64];
    Packet *head, *tail;
    int queued;
} OsmiumTransport;

static int64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* The transport's one host candidate, or none without a listener. */
static void candidates_json(const OsmiumTransport *t, char json[96])
{
    if (t->port)
        snprintf(json, 96, "[{\"type\":\"host\",\"ip\":\"127.0.0.1\",\"port\":%d}]", t->port);
    else
        strcpy(json, "[]");
}

static OsmiumTransport *new_transport(void **out, char *candidates, int cap, int listening)
{
    OsmiumTransport *t = calloc(1, sizeof *t);
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    socklen_t len = sizeof addr;
    char json[96];
    pthread_condattr_t attr;
    if (out)
        *out = NULL;
    if (!t)
        return NULL;
    t->listen_fd = listening ? socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0) : -1;
    if (listening && (t->listen_fd < 0 || bind(t->listen_fd, (struct sockaddr *)&addr, sizeof addr) != 0
        || listen(t->listen_fd, 8) != 0 || getsockname(t->listen_fd, (struct sockaddr *)&addr, &len) != 0))
    {
        if (t->listen_fd >= 0)
            close(t->listen_fd);
        free(t);
        return NULL;
    }
    pthread_mutex_init(&t->lock, NULL);
    pthread_mutex_init(&t->send_lock, NULL);
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&t->arrived, &attr);
    pthread_condattr_destroy(&attr);
    t->refs = 1;
    t->fd = -1;
    t->port = listening ? ntohs(addr.sin_port) : 0;
    candidates_json(t, json);
    write_text(candidates, cap, json);
    if (out)
        *out = t;
    return t;
}

static OsmiumTransport *open_transport(void *handle)
{
    OsmiumTransport *t = handle;
    return t && !t->closed ? t : NULL;
}

static void release_transport(OsmiumTransport *t)
{
    int last;
    pthread_mutex_lock(&t->lock);
    last = --t->refs == 0;
    pthread_mutex_unlock(&t->lock);
    if (!last)
        return;
    while (t->head)
    {
        Packet *p = t->head;
        t->head = p->next;
        free(p);
    }
    pthread_mutex_destroy(&t->lock);
    pthread_mutex_destroy(&t->send_lock);
    pthread_cond_destroy(&t->arrived);
    free(t);
}

static void enqueue(OsmiumTransport *t, uint8_t type, const uint8_t *data, int length)
{
    Packet *p = malloc(sizeof *p + (size_t)length);
    if (!p)
        return;
    p->next = NULL;
    p->type = type;
    p->length = length;
    memcpy(p->data, data, (size_t)length);
    pthread_mutex_lock(&t->lock);
    if (t->queued >= MAX_QUEUED)
        free(p);
    else
    {
        if (t->tail)
            t->tail->next = p;
        else
            t->head = p;
        t->tail = p;
        t->queued++;
        pthread_cond_broadcast(&t->arrived);
    }
    pthread_mutex_unlock(&t->lock);
}

/* 1 with a packet the caller frees, 0 on time-out, -1 once the transport or its peer is gone. */
static int dequeue(OsmiumTransport *t, int timeout_ms, Packet **out)
{
    int64_t deadline = now_ms() + (timeout_ms > 0 ? timeout_ms : 0);
    struct timespec ts = { .tv_sec = deadline / 1000, .tv_nsec = (deadline % 1000) * 1000000 };
    int rc = 0;
    pthread_mutex_lock(&t->lock);
    while (!t->head && !t->closed && !t->peer_gone && now_ms() < deadline)
        pthread_cond_timedwait(&t->arrived, &t->lock, &ts);
    if (t->head)
    {
        *out = t->head;
        t->head = t->head->next;
        if (!t->head)
            t->tail = NULL;
        t->queued--;
        rc = 1;
    }
    else if (t->closed || t->peer_gone)
        rc = -1;
    pthread_mutex_unlock(&t->lock);
    return rc;
}

static int io_all(int fd, uint8_t *buf, int length, int writing, int64_t deadline)
{
    int done = 0;
    while (done < length)
    {
        ssize_t n;
        if (deadline)
        {
            struct pollfd pfd = { .fd = fd, .events = writing ? POLLOUT : POLLIN };
            int wait = (int)(deadline - now_ms());
            if (wait <= 0 || poll(&pfd, 1, wait) <= 0)
                return 0;
        }
        n = writing ? send(fd, buf + done, (size_t)(length - done), MSG_NOSIGNAL)
                    : recv(fd, buf + done, (size_t)(length - done), 0);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return 0;
        done += (int)n;
    }
    return 1;
}

/* Reads framed packets from the direct stream until it ends. */
static void *reader_main(void *arg)
{
    OsmiumTransport *t = arg;
    uint8_t header[HEADER_BYTES];
    uint8_t *payload = malloc(MAX_PAYLOAD);
    while (payload && io_all(t->fd, header, HEADER_BYTES, 0, 0))
    {
        uint32_t length;
        memcpy(&length, header + 6, 4);
        if (length > MAX_PAYLOAD || !io_all(t->fd, payload, (int)length, 0, 0))
            break;
        if (memcmp(header, t->token, 4) == 0)
            enqueue(t, header[4], payload, (int)length);
    }
    free(payload);
    pthread_mutex_lock(&t->lock);
    if (t->route == ROUTE_DIRECT)
        t->peer_gone = 1;
    pthread_cond_broadcast(&t->arrived);
    pthread_mutex_unlock(&t->lock);
    return NULL;
}

/* Sends one packet on the transport's route; 1 when it went out. */
static int send_packet(OsmiumTransport *t, uint8_t type, const uint8_t *data, int length)
{
    uint8_t *frame;
    uint32_t len32 = (uint32_t)length;
    int ok = 0;
    if (!t || length < 0 || length > MAX_PAYLOAD || (length > 0 && !data))
        return 0;
    frame = malloc(HEADER_BYTES + (size_t)length);
    if (!frame)
        return 0;
    pthread_mutex_lock(&t->send_lock);
    memcpy(frame, t->token, 4);
    frame[4] = type;
    frame[5] = 0;
    memcpy(frame + 6, &len32, 4);
    if (length > 0)
        memcpy(frame + HEADER_BYTES, data, (size_t)length);
    if (!t->closed && t->route == ROUTE_RELAY && t->relay_send)
        ok = t->relay_send(frame, HEADER_BYTES + length, 0) != 0;
    else if (!t->closed && t->route == ROUTE_DIRECT && !t->peer_gone)
        ok = io_all(t->fd, frame, HEADER_BYTES + length, 1, 0);
    pthread_mutex_unlock(&t->send_lock);
    free(frame);
    return ok;
}

OSM_API int Osmium_CreateTransport(const char *stun_host, uint16_t stun_port, void **transport,
    char *candidates, int cap)
{
    (void)stun_host; (void)stun_port;
    return new_transport(transport, candidates, cap, 1) != NULL;
}

OSM_API int Osmium_CreateLocalTransport(void **transport, char *candidates, int cap)
{
    return new_transport(transport, candidates, cap, 1) != NULL;
}

OSM_API int Osmium_CreateHostTransportEx(int mode, const uint8_t *token, int token_length,
    const char *stun_host, uint16_t stun_port, void **transport, char *candidates, int cap)
{
    OsmiumTransport *t;
    (void)mode; (void)stun_host; (void)stun_port;
    t = new_transport(transport, candidates, cap, 1);
    if (t && token)
        memcpy(t->token, token, token_length < 16 ? (size_t)(token_length > 0 ? token_length : 0) : 16);
    return t != NULL;
}

/* No virtual display can be plugged here, so no peer will dial the extended display's transport. */
OSM_API void *Osmium_StartBindingTransport(const char *stun_host, uint16_t stun_port)
{
    (void)stun_host; (void)stun_port;
    return new_transport(NULL, NULL, 0, 0);
}

OSM_API int Osmium_GetLocalCandidatesJson(void *transport, char *candidates, int cap)
{
    OsmiumTransport *t = open_transport(transport);
    char json[96];
    if (!t)
        return -1;
    candidates_json(t, json);
    return write_text(candidates, cap, json);
}

/* Stops the transport: its stream is shut, so the peer sees it end; nothing is sent. */
OSM_API void Osmium_CloseTransport(void *transport)
{
    OsmiumTransport *t = transport;
    if (!t)
        return;
    pthread_mutex_lock(&t->lock);
    t->closed = 1;
    if (t->fd >= 0)
        shutdown(t->fd, SHUT_RDWR);
    if (t->listen_fd >= 0)
        shutdown(t->listen_fd, SHUT_RDWR);
    pthread_cond_broadcast(&t->arrived);
    pthread_mutex_unlock(&t->lock);
}

OSM_API void Osmium_DestroyTransport(void *transport)
{
    OsmiumTransport *t = transport;
    if (!t)
        return;
    Osmium_CloseTransport(t);
    if (t->has_reader)
        pthread_join(t->reader, NULL);
    pthread_mutex_lock(&t->send_lock);
    t->relay_send = NULL;
    if (t->fd >= 0)
        close(t->fd);
    if (t->listen_fd >= 0)
        close(t->listen_fd);
    t->fd = t->listen_fd = -1;
    pthread_mutex_unlock(&t->send_lock);
    release_transport(t);
}

OSM_API int Osmium_SetTransportKey(void *transport, const uint8_t *key32)
{
    OsmiumTransport *t = open_transport(transport);
    if (!t || !key32)
        return 0;
    memcpy(t->key, key32, sizeof t->key);
    return 1;
}

/* Encryption, KCP and punching shape UDP traffic; the loopback stream needs none of them. */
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

static int dial(const char *ip, int port, int64_t deadline)
{
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port) };
    struct pollfd pfd;
    int fd, err = 0, flags;
    socklen_t len = sizeof err;
    if (inet_pton(AF_INET, ip, &addr.sin_addr) != 1 || port <= 0 || port > 65535)
        return -1;
    fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0)
        return -1;
    flags = fcntl(fd, F_GETFL, 0);
    fcntl(fd, F_SETFL, flags | O_NONBLOCK);
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0 && errno != EINPROGRESS)
    {
        close(fd);
        return -1;
    }
    pfd.fd = fd;
    pfd.events = POLLOUT;
    if (poll(&pfd, 1, (int)(deadline - now_ms())) <= 0
        || getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &len) != 0 || err != 0)
    {
        close(fd);
        return -1;
    }
    fcntl(fd, F_SETFL, flags);
    return fd;
}

/* The hello each end sends on a new stream: "OSMP", its role, the session token. */
static void make_hello(uint8_t hello[HELLO_BYTES], int role, const uint8_t *token16)
{
    memcpy(hello, "OSMP", 4);
    hello[4] = (uint8_t)role;
    memcpy(hello + 5, token16, 16);
}

static void attach_stream(OsmiumTransport *t, int fd, const uint8_t *token16, int *route, char *endpoint, int cap)
{
    struct sockaddr_in peer;
    socklen_t len = sizeof peer;
    int one = 1;
    char ip[INET_ADDRSTRLEN] = "";
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    if (getpeername(fd, (struct sockaddr *)&peer, &len) == 0)
        inet_ntop(AF_INET, &peer.sin_addr, ip, sizeof ip);
    pthread_mutex_lock(&t->send_lock);
    pthread_mutex_lock(&t->lock);
    t->fd = fd;
    memcpy(t->token, token16, 16);
    t->route = ROUTE_DIRECT;
    t->peer_gone = 0;
    snprintf(t->endpoint, sizeof t->endpoint, "%s:%d", ip, ntohs(peer.sin_port));
    pthread_mutex_unlock(&t->lock);
    pthread_mutex_unlock(&t->send_lock);
    t->has_reader = pthread_create(&t->reader, NULL, reader_main, t) == 0;
    if (route)
        *route = ROUTE_DIRECT;
    write_text(endpoint, cap, t->endpoint);
}

/* Client role: dials each {"ip":..,"port":..} of the peer's candidates in turn. */
static int dial_candidates(OsmiumTransport *t, const uint8_t *token16, const char *json, int64_t deadline,
    int *route, char *endpoint, int cap)
{
    const char *p = json;
    uint8_t hello[HELLO_BYTES], expected[HELLO_BYTES], reply[HELLO_BYTES];
    make_hello(hello, 1, token16);
    make_hello(expected, 2, token16);
    while (p && (p = strchr(p, '{')) != NULL)
    {
        const char *end = strchr(p, '}');
        const char *ipKey = strstr(p, "\"ip\"");
        const char *portKey = strstr(p, "\"port\"");
        char ip[INET_ADDRSTRLEN] = "";
        int port = 0, fd;
        if (!end)
            break;
        if (ipKey && ipKey < end && portKey && portKey < end)
        {
            sscanf(ipKey + 4, " : \"%15[0-9.]\"", ip);
            sscanf(portKey + 6, " : %d", &port);
            fd = dial(ip, port, deadline);
            if (fd >= 0)
            {
                if (io_all(fd, hello, HELLO_BYTES, 1, deadline) && io_all(fd, reply, HELLO_BYTES, 0, deadline)
                    && memcmp(reply, expected, HELLO_BYTES) == 0)
                {
                    attach_stream(t, fd, token16, route, endpoint, cap);
                    return 1;
                }
                close(fd);
            }
        }
        p = end + 1;
    }
    return 0;
}

/* Host role: accepts on the listener until a client proves the same token. */
static int accept_peer(OsmiumTransport *t, const uint8_t *token16, int64_t deadline, int *route, char *endpoint, int cap)
{
    uint8_t hello[HELLO_BYTES], expected[HELLO_BYTES], got[HELLO_BYTES], extra;
    make_hello(hello, 2, token16);
    make_hello(expected, 1, token16);
    while (!t->closed && now_ms() < deadline)
    {
        struct pollfd pfd = { .fd = t->listen_fd, .events = POLLIN };
        int fd;
        if (poll(&pfd, 1, (int)(deadline - now_ms())) <= 0)
            break;
        fd = accept4(t->listen_fd, NULL, NULL, SOCK_CLOEXEC);
        if (fd < 0)
            continue;
        /* A stream whose client already gave up (closed after its hello) is skipped. */
        if (io_all(fd, got, HELLO_BYTES, 0, deadline) && memcmp(got, expected, HELLO_BYTES) == 0
            && recv(fd, &extra, 1, MSG_PEEK | MSG_DONTWAIT) != 0 && io_all(fd, hello, HELLO_BYTES, 1, deadline))
        {
            attach_stream(t, fd, token16, route, endpoint, cap);
            return 1;
        }
        close(fd);
    }
    return 0;
}

OSM_API int Osmium_ConnectPeerP2P(void *transport, const uint8_t *token16, int role, const char *peer_candidates,
    int timeout_ms, int *route, char *endpoint, int cap)
{
    OsmiumTransport *t = open_transport(transport);
    int64_t deadline = now_ms() + (timeout_ms > 0 ? timeout_ms : 0);
    if (route)
        *route = ROUTE_NONE;
    write_text(endpoint, cap, "");
    if (!t || !token16)
        return 0;
    if (t->fd >= 0 && !t->peer_gone)
    {
        if (route)
            *route = ROUTE_DIRECT;
        write_text(endpoint, cap, t->endpoint);
        return 1;
    }
    if (t->fd >= 0)
        return 0;
    return role == 2
        ? accept_peer(t, token16, deadline, route, endpoint, cap)
        : dial_candidates(t, token16, peer_candidates ? peer_candidates : "[]", deadline, route, endpoint, cap);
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

/* 0 would mean the transport now sends through the UDP socket; this stand-in can't. */
OSM_API int Osmium_UseUdpSocket(void *transport, intptr_t socket, const char *address, int port)
{
    (void)transport; (void)socket; (void)address; (void)port;
    return -1;
}

OSM_API int Osmium_EnableTransportRelay(void *transport, const uint8_t *token16, int role,
    OsmiumRelaySendFn send, const char *label)
{
    OsmiumTransport *t = open_transport(transport);
    (void)role; (void)label;
    if (!t || !token16 || !send)
        return 0;
    pthread_mutex_lock(&t->send_lock);
    pthread_mutex_lock(&t->lock);
    t->relay_send = send;
    memcpy(t->token, token16, 16);
    t->route = ROUTE_RELAY;
    t->peer_gone = 0;
    pthread_mutex_unlock(&t->lock);
    pthread_mutex_unlock(&t->send_lock);
    return 1;
}

OSM_API int Osmium_PushTransportRelayBatch(void *transport, const uint8_t *data, int length)
{
    OsmiumTransport *t = open_transport(transport);
    int offset = 0;
    if (!t || !data || t->route != ROUTE_RELAY)
        return 0;
    while (offset + 2 <= length)
    {
        int size = data[offset] | data[offset + 1] << 8;
        const uint8_t *packet = data + offset + 2;
        uint32_t payload;
        if (offset + 2 + size > length || size < HEADER_BYTES)
            return 0;
        memcpy(&payload, packet + 6, 4);
        if (payload == (uint32_t)(size - HEADER_BYTES) && memcmp(packet, t->token, 4) == 0)
            enqueue(t, packet[4], packet + HEADER_BYTES, (int)payload);
        offset += 2 + size;
    }
    return offset == length;
}

OSM_API int Osmium_GetRouteId(void *transport)
{
    OsmiumTransport *t = open_transport(transport);
    return t ? t->route : ROUTE_NONE;
}

OSM_API int Osmium_SendTransportData(void *transport, const uint8_t *data, int length)
{
    return send_packet(open_transport(transport), PKT_DATA, data, length);
}

OSM_API int Osmium_TransportSendPacket(void *transport, uint8_t type, const uint8_t *data, int length)
{
    return send_packet(open_transport(transport), type, data, length);
}

/* 1 with a packet, 0 on time-out, -2 for a packet larger than the buffer (dropped), -1 once the
 * transport or its peer is gone. */
OSM_API int Osmium_TransportReceivePacket(void *transport, uint8_t *type, uint8_t *buffer, int cap,
    int timeout_ms, int *written)
{
    OsmiumTransport *t = transport;
    Packet *p = NULL;
    int rc;
    if (type)
        *type = 0;
    if (written)
        *written = 0;
    if (!t)
        return -1;
    rc = dequeue(t, timeout_ms, &p);
    if (rc <= 0)
        return rc;
    if (!buffer || p->length > cap)
        rc = -2;
    else
    {
        memcpy(buffer, p->data, (size_t)p->length);
        if (type)
            *type = p->type;
        if (written)
            *written = p->length;
    }
    free(p);
    return rc;
}

OSM_API int Osmium_TransportGetKcpWaitSnd(void *transport) { (void)transport; return 0; }

/* Tunnel auth. */

static void auth_value(const OsmiumTransport *t, uint8_t out[32])
{
    uint64_t h = 1469598103934665603ULL;
    for (int lane = 0; lane < 4; lane++)
    {
        h ^= (uint64_t)lane;
        for (int i = 0; i < 32; i++)
            h = (h ^ t->key[i]) * 1099511628211ULL;
        for (int i = 0; i < 16; i++)
            h = (h ^ t->token[i]) * 1099511628211ULL;
        memcpy(out + lane * 8, &h, 8);
    }
}

/* Waits for the peer's auth value: 1 equal, -1 different, 0 none within the time-out. */
static int await_auth(OsmiumTransport *t, int timeout_ms, const uint8_t mine[32])
{
    int64_t deadline = now_ms() + timeout_ms;
    Packet *p;
    while (dequeue(t, (int)(deadline - now_ms()), &p) == 1)
    {
        int match = p->type == PKT_AUTH && p->length == 32 ? memcmp(p->data, mine, 32) == 0 : -2;
        free(p);
        if (match != -2)
            return match ? 1 : -1;
    }
    return 0;
}

OSM_API int Osmium_VerifyAuthenticity(void *transport, int timeout_ms)
{
    OsmiumTransport *t = open_transport(transport);
    uint8_t mine[32];
    if (!t)
        return 0;
    auth_value(t, mine);
    if (!send_packet(t, PKT_AUTH, mine, 32))
        return 0;
    return await_auth(t, timeout_ms, mine);
}

OSM_API int Osmium_AuthenticateClient(void *transport, const char *auth_tag, const OsmiumClientConfig *config,
    int timeout_ms)
{
    (void)transport; (void)auth_tag; (void)config; (void)timeout_ms;
    return 0;
}

/* The host answers with its own value whatever the client sent, so the client can compare too. */
OSM_API int Osmium_WaitClientAuthHost(void *transport, const uint8_t *expected_tag32, const uint8_t *fixed_tag32,
    int fixed_tag_enabled, int timeout_ms, OsmiumClientConfig *client_config)
{
    OsmiumTransport *t = open_transport(transport);
    uint8_t mine[32];
    int rc;
    (void)expected_tag32; (void)fixed_tag32; (void)fixed_tag_enabled;
    if (client_config)
        memset(client_config, 0, sizeof *client_config);
    if (!t)
        return 0;
    auth_value(t, mine);
    rc = await_auth(t, timeout_ms, mine);
    if (rc != 0)
        send_packet(t, PKT_AUTH, mine, 32);
    return rc;
}

/* Sessions: no video, audio or input; the start, aux data and the end. */

typedef void (*HostEndedFn)(int code, const char *message);
typedef void (*HostAuxFn)(void *session, const uint8_t *data, int length);
typedef void (*EmbeddedStartedFn)(int width, int height, const char *codec, const char *decoder);
typedef void (*EmbeddedAuxFn)(const uint8_t *data, int length);

typedef struct { void *on_stats, *on_ended, *on_log, *on_confirm_driver, *on_aux; } HostCallbacks;
typedef struct { void *on_started, *on_stats, *on_ended, *on_log, *on_status_json, *on_aux; } ClientCallbacks;

enum { SESSION_HOST, SESSION_EMBEDDED };

typedef struct {
    int kind;
    OsmiumTransport *t;
    void *on_started, *on_ended, *on_aux;
    pthread_t thread;
    pthread_mutex_t lock;
    int stop;
    int ended;
    int free_on_exit;
} Session;

static Session *new_session(int kind, void *transport, void *on_started, void *on_ended, void *on_aux)
{
    OsmiumTransport *t = open_transport(transport);
    Session *s;
    if (!t || (t->route != ROUTE_DIRECT && t->route != ROUTE_RELAY) || !(s = calloc(1, sizeof *s)))
        return NULL;
    pthread_mutex_lock(&t->lock);
    t->refs++;
    pthread_mutex_unlock(&t->lock);
    s->kind = kind;
    s->t = t;
    s->on_started = on_started;
    s->on_ended = on_ended;
    s->on_aux = on_aux;
    pthread_mutex_init(&s->lock, NULL);
    return s;
}

static void free_session(Session *s)
{
    release_transport(s->t);
    pthread_mutex_destroy(&s->lock);
    free(s);
}

static void end_by_peer(Session *s, int code, const char *message)
{
    pthread_mutex_lock(&s->lock);
    s->ended = 1;
    pthread_mutex_unlock(&s->lock);
    if (s->on_ended)
        ((HostEndedFn)s->on_ended)(code, message);
}

static int stop_requested(Session *s)
{
    int stop;
    pthread_mutex_lock(&s->lock);
    stop = s->stop;
    pthread_mutex_unlock(&s->lock);
    return stop;
}

static void run_session(Session *s)
{
    int started = 0;
    if (s->kind == SESSION_HOST)
        send_packet(s->t, PKT_STARTED, NULL, 0);
    while (!stop_requested(s))
    {
        Packet *p = NULL;
        int rc = dequeue(s->t, 100, &p);
        if (rc < 0)
        {
            end_by_peer(s, 1, "Connection lost");
            break;
        }
        if (rc > 0)
        {
            if (p->type == PKT_GOODBYE)
            {
                free(p);
                end_by_peer(s, 0, s->kind == SESSION_HOST ? "Controller ended the session" : "Host ended the session");
                break;
            }
            if (p->type == PKT_STARTED && s->kind == SESSION_EMBEDDED && !started)
            {
                started = 1;
                if (s->on_started)
                    ((EmbeddedStartedFn)s->on_started)(0, 0, "none", "none");
            }
            else if (p->type == PKT_AUX && s->on_aux)
            {
                if (s->kind == SESSION_EMBEDDED)
                    ((EmbeddedAuxFn)s->on_aux)(p->data, p->length);
                else
                    ((HostAuxFn)s->on_aux)(s, p->data, p->length);
            }
            free(p);
        }
    }
}

static void *session_main(void *arg)
{
    Session *s = arg;
    int free_now;
    run_session(s);
    pthread_mutex_lock(&s->lock);
    free_now = s->free_on_exit;
    pthread_mutex_unlock(&s->lock);
    /* A stop called from one of this session's callbacks left the freeing to this thread. */
    if (free_now)
    {
        pthread_detach(pthread_self());
        free_session(s);
    }
    return NULL;
}

static int start_session(Session *s, void **out)
{
    if (out)
        *out = NULL;
    if (!s)
        return 0;
    if (pthread_create(&s->thread, NULL, session_main, s) != 0)
    {
        free_session(s);
        return 0;
    }
    if (out)
        *out = s;
    return 1;
}

/* Ends the session from this side: a goodbye unless the peer ended it, then the thread stops. */
static void stop_session(Session *s)
{
    int own_thread;
    if (!s)
        return;
    pthread_mutex_lock(&s->lock);
    if (!s->ended && !s->stop)
        send_packet(s->t, PKT_GOODBYE, NULL, 0);
    s->stop = 1;
    own_thread = pthread_equal(pthread_self(), s->thread);
    if (own_thread)
        s->free_on_exit = 1;
    pthread_mutex_unlock(&s->lock);
    if (own_thread)
        return;
    pthread_join(s->thread, NULL);
    free_session(s);
}

static int send_aux(Session *s, const uint8_t *data, int length)
{
    return s && !s->ended && !s->stop && length > 0 && send_packet(s->t, PKT_AUX, data, length);
}

/* Client sessions: the client's own window has nothing to decode or show, so none starts. */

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
    const ClientCallbacks *cb = callbacks;
    (void)swap_chain_panel; (void)width; (void)height; (void)scale; (void)config;
    return start_session(cb ? new_session(SESSION_EMBEDDED, transport, cb->on_started, cb->on_ended, cb->on_aux) : NULL,
        client);
}

OSM_API void Osmium_StopClientEmbedded(void *client) { stop_session(client); }
OSM_API void Osmium_ClientSetCursorShapeCallback(void *client, OsmiumCursorShapeFn callback) { (void)client; (void)callback; }
OSM_API void Osmium_ClientSetVirtualAudio(void *client, int speaker, int mic, const char *mic_device_id)
{
    (void)client; (void)speaker; (void)mic; (void)mic_device_id;
}
OSM_API void Osmium_ClientSendSystemAction(void *client, int action) { (void)client; (void)action; }
OSM_API int Osmium_ClientSendAuxData(void *client, const uint8_t *data, int length) { return send_aux(client, data, length); }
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


/* Host sessions. */

OSM_API int Osmium_StartHostSession(void *transport, const void *host_config, const OsmiumClientConfig *client_config,
    const void *callbacks, void **host)
{
    const HostCallbacks *cb = callbacks;
    (void)host_config; (void)client_config;
    return start_session(cb ? new_session(SESSION_HOST, transport, NULL, cb->on_ended, cb->on_aux) : NULL, host);
}

OSM_API void Osmium_StopHostSession(void *host) { stop_session(host); }
OSM_API void Osmium_AttachHostAudioTransport(void *host, void *audio_transport) { (void)host; (void)audio_transport; }
OSM_API void Osmium_HostAllowPrivacyScreen(void *host, const char *wallpaper_jpg_path) { (void)host; (void)wallpaper_jpg_path; }
OSM_API int Osmium_HostSendAuxData(void *host, const uint8_t *data, int length) { return send_aux(host, data, length); }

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
