/*
 * Stand-in for the few Windows API functions the core calls on Linux, for the account session
 * file and the clipboard:
 * - the data-protection API (crypt32.dll CryptProtectData / CryptUnprotectData, and kernel32.dll
 *   LocalFree that releases their output), which AccountService uses to keep the account session
 *   file. Windows binds the blob to the user or machine; that can't be had on Linux, so this
 *   stand-in keeps the data as it is (no secrecy) behind a header holding the scope flags and the
 *   entropy, and unprotecting with other entropy fails as it does on Windows;
 * - user32.dll RegisterClipboardFormatW, which WindowsClipboardHelper calls when the type is
 *   first used (the file-transfer staging folder lives there): one id per format name, from
 *   0xC000 up as on Windows;
 * - the clipboard calls of WindowsClipboardHelper (user32.dll OpenClipboard, CloseClipboard,
 *   EmptyClipboard, GetClipboardData, SetClipboardData, IsClipboardFormatAvailable,
 *   GetClipboardSequenceNumber, and CreateWindowExW / DestroyWindow for the owner window it opens
 *   the clipboard with; kernel32.dll GlobalAlloc, GlobalLock, GlobalUnlock, GlobalFree, GlobalSize
 *   for the memory it hands over; shell32.dll DragQueryFileW for the file drops it reads): one
 *   in-memory clipboard per process, which one caller at a time may open, holding a memory block
 *   per format, with a sequence number that grows on each write (EmptyClipboard,
 *   SetClipboardData). A global handle is a block with its size in front of the data;
 * - user32.dll GetForegroundWindow, which WindowsFileClipboard asks before it requests the peer's
 *   copied files: always another program's window, never the remote session window.
 * Built on non-Windows hosts only, as crypt32.dll.so, kernel32.dll.so, user32.dll.so and
 * shell32.dll.so (see stubs/engine/OsmiumEngine.targets).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t size; uint8_t *data; } data_blob;

static const uint8_t magic[4] = { 'O', 'D', 'P', 'S' };

int CryptProtectData(const data_blob *in, const void *descr, const data_blob *entropy,
                     void *reserved, void *prompt, uint32_t flags, data_blob *out)
{
    (void)descr; (void)reserved; (void)prompt;
    int32_t elen = entropy ? entropy->size : 0;
    int32_t total = 12 + elen + in->size;
    uint8_t *p = malloc((size_t)total);
    if (!p)
        return 0;
    memcpy(p, magic, 4);
    memcpy(p + 4, &flags, 4);
    memcpy(p + 8, &elen, 4);
    if (elen > 0)
        memcpy(p + 12, entropy->data, (size_t)elen);
    memcpy(p + 12 + elen, in->data, (size_t)in->size);
    out->size = total;
    out->data = p;
    return 1;
}

int CryptUnprotectData(const data_blob *in, void *descr, const data_blob *entropy,
                       void *reserved, void *prompt, uint32_t flags, data_blob *out)
{
    (void)descr; (void)reserved; (void)prompt; (void)flags;
    int32_t elen = entropy ? entropy->size : 0;
    int32_t stored;
    if (in->size < 12 || memcmp(in->data, magic, 4) != 0)
        return 0;
    memcpy(&stored, in->data + 8, 4);
    if (stored != elen || in->size < 12 + elen ||
        (elen > 0 && memcmp(in->data + 12, entropy->data, (size_t)elen) != 0))
        return 0;
    int32_t len = in->size - 12 - elen;
    uint8_t *p = malloc(len > 0 ? (size_t)len : 1);
    if (!p)
        return 0;
    memcpy(p, in->data + 12 + elen, (size_t)len);
    out->size = len;
    out->data = p;
    return 1;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

static uint16_t *format_names[256];
static unsigned format_count;

uint32_t RegisterClipboardFormatW(const uint16_t *name)
{
    size_t len = 0;
    while (name[len])
        len++;
    for (unsigned i = 0; i < format_count; i++)
    {
        if (memcmp(format_names[i], name, (len + 1) * sizeof(uint16_t)) == 0)
            return 0xC000 + i;
    }
    if (format_count == 256)
        return 0;
    uint16_t *copy = malloc((len + 1) * sizeof(uint16_t));
    if (!copy)
        return 0;
    memcpy(copy, name, (len + 1) * sizeof(uint16_t));
    format_names[format_count] = copy;
    return 0xC000 + format_count++;
}

/* Global memory: the handle points at the size; GlobalLock gives the data after it. */

typedef struct { size_t size; } global_block;

void *GlobalAlloc(uint32_t flags, size_t bytes)
{
    global_block *b = (flags & 0x0040) ? calloc(1, sizeof *b + bytes) : malloc(sizeof *b + bytes);
    if (b)
        b->size = bytes;
    return b;
}

void *GlobalLock(void *mem)
{
    return mem ? (global_block *)mem + 1 : NULL;
}

int GlobalUnlock(void *mem)
{
    (void)mem;
    return 0;
}

void *GlobalFree(void *mem)
{
    free(mem);
    return NULL;
}

size_t GlobalSize(void *mem)
{
    return mem ? ((global_block *)mem)->size : 0;
}

/* The clipboard: formats and their blocks, opened by one caller at a time. */

#define MAX_FORMATS 32

static pthread_mutex_t clip_lock = PTHREAD_MUTEX_INITIALIZER;
static int clip_open;
static uint32_t clip_sequence;
static uint32_t clip_formats[MAX_FORMATS];
static void *clip_data[MAX_FORMATS];
static unsigned clip_count;

static int clip_find(uint32_t format)
{
    for (unsigned i = 0; i < clip_count; i++)
    {
        if (clip_formats[i] == format)
            return (int)i;
    }
    return -1;
}

int OpenClipboard(void *owner)
{
    int ok;
    (void)owner;
    pthread_mutex_lock(&clip_lock);
    ok = !clip_open;
    clip_open = 1;
    pthread_mutex_unlock(&clip_lock);
    return ok;
}

int CloseClipboard(void)
{
    int ok;
    pthread_mutex_lock(&clip_lock);
    ok = clip_open;
    clip_open = 0;
    pthread_mutex_unlock(&clip_lock);
    return ok;
}

int EmptyClipboard(void)
{
    int ok;
    pthread_mutex_lock(&clip_lock);
    ok = clip_open;
    if (ok)
    {
        for (unsigned i = 0; i < clip_count; i++)
            free(clip_data[i]);
        clip_count = 0;
        clip_sequence++;
    }
    pthread_mutex_unlock(&clip_lock);
    return ok;
}

void *GetClipboardData(uint32_t format)
{
    void *data = NULL;
    int i;
    pthread_mutex_lock(&clip_lock);
    if (clip_open && (i = clip_find(format)) >= 0)
        data = clip_data[i];
    pthread_mutex_unlock(&clip_lock);
    return data;
}

/* The clipboard owns the block from here, as on Windows. */
void *SetClipboardData(uint32_t format, void *mem)
{
    void *set = NULL;
    int i;
    pthread_mutex_lock(&clip_lock);
    if (clip_open && mem)
    {
        i = clip_find(format);
        if (i < 0 && clip_count < MAX_FORMATS)
        {
            i = (int)clip_count++;
            clip_data[i] = NULL;
            clip_formats[i] = format;
        }
        if (i >= 0)
        {
            free(clip_data[i]);
            clip_data[i] = set = mem;
            clip_sequence++;
        }
    }
    pthread_mutex_unlock(&clip_lock);
    return set;
}

int IsClipboardFormatAvailable(uint32_t format)
{
    int found;
    pthread_mutex_lock(&clip_lock);
    found = clip_find(format) >= 0;
    pthread_mutex_unlock(&clip_lock);
    return found;
}

uint32_t GetClipboardSequenceNumber(void)
{
    uint32_t sequence;
    pthread_mutex_lock(&clip_lock);
    sequence = clip_sequence;
    pthread_mutex_unlock(&clip_lock);
    return sequence;
}

/* The owner window the helper opens the clipboard with: a distinct handle, nothing more. */
void *CreateWindowExW(uint32_t ex_style, const uint16_t *class_name, const uint16_t *name, uint32_t style,
                      int x, int y, int width, int height, void *parent, void *menu, void *instance, void *param)
{
    (void)ex_style; (void)class_name; (void)name; (void)style; (void)x; (void)y; (void)width; (void)height;
    (void)parent; (void)menu; (void)instance; (void)param;
    return malloc(1);
}

int DestroyWindow(void *window)
{
    free(window);
    return window != NULL;
}

/* The user works in another program: a handle no window of this process has. */
void *GetForegroundWindow(void)
{
    static char other_program;
    return &other_program;
}

/* CF_HDROP: a DROPFILES header (pFiles offset, ..., fWide) and UTF-16 paths, each ending in 0,
 * with one more 0 at the end. 0xFFFFFFFF asks for the count; a null buffer for a path's length. */
uint32_t DragQueryFileW(void *drop, uint32_t index, uint16_t *buffer, uint32_t cch)
{
    const uint8_t *data = GlobalLock(drop);
    uint32_t offset, wide, count = 0;
    const uint16_t *p;
    if (!data || GlobalSize(drop) < 20)
        return 0;
    memcpy(&offset, data, 4);
    memcpy(&wide, data + 16, 4);
    if (!wide || offset >= GlobalSize(drop))
        return 0;
    for (p = (const uint16_t *)(data + offset); *p; count++)
    {
        uint32_t len = 0;
        while (p[len])
            len++;
        if (count == index)
        {
            if (!buffer || cch == 0)
                return len;
            if (len >= cch)
                len = cch - 1;
            memcpy(buffer, p, len * sizeof *p);
            buffer[len] = 0;
            return len;
        }
        p += len + 1;
    }
    return index == 0xFFFFFFFFu ? count : 0;
}
