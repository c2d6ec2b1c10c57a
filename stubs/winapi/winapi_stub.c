/*
 * Stand-in for the few Windows API functions the core needs before any Windows-only work:
 * - the data-protection API (crypt32.dll CryptProtectData / CryptUnprotectData, and kernel32.dll
 *   LocalFree that releases their output), which AccountService uses to keep the account session
 *   file. Windows binds the blob to the user or machine; that can't be had on Linux, so this
 *   stand-in keeps the data as it is (no secrecy) behind a header holding the scope flags and the
 *   entropy, and unprotecting with other entropy fails as it does on Windows;
 * - user32.dll RegisterClipboardFormatW, which WindowsClipboardHelper calls when the type is
 *   first used (the file-transfer staging folder lives there): one id per format name, from
 *   0xC000 up as on Windows.
 * Built on non-Windows hosts only, as crypt32.dll.so, kernel32.dll.so and user32.dll.so (see
 * stubs/engine/OsmiumEngine.targets).
 */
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
