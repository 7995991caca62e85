/* Stand-in for shell32's SHGetKnownFolderPath, which Mono lacks. It answers FOLDERID_LocalAppData
 * with the folder Mono uses for LocalApplicationData ($XDG_DATA_HOME, else $HOME/.local/share), as
 * malloc'd UTF-16 that Marshal.FreeCoTaskMem frees; other folder ids fail. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t data1; uint16_t data2; uint16_t data3; uint8_t data4[8]; } GUID;

static const GUID FOLDERID_LocalAppData =
    { 0xF1B32785, 0x6FBA, 0x4FCF, { 0x9D, 0x55, 0x7B, 0x8E, 0x7F, 0x15, 0x70, 0x91 } };

#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)

/* UTF-8 to malloc'd, NUL-terminated UTF-16. */
static uint16_t *to_utf16(const char *text)
{
    size_t length = strlen(text);
    uint16_t *out = malloc((length + 1) * sizeof(uint16_t));
    size_t n = 0;
    if (!out)
        return NULL;
    for (size_t i = 0; i < length;) {
        unsigned char c = (unsigned char)text[i];
        uint32_t cp;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        cp = extra == 3 ? c & 0x07 : extra == 2 ? c & 0x0F : extra == 1 ? c & 0x1F : c;
        for (i++; extra > 0 && i < length; extra--, i++)
            cp = (cp << 6) | ((unsigned char)text[i] & 0x3F);
        if (cp >= 0x10000) {
            cp -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (cp >> 10));
            out[n++] = (uint16_t)(0xDC00 | (cp & 0x3FF));
        } else {
            out[n++] = (uint16_t)cp;
        }
    }
    out[n] = 0;
    return out;
}

int32_t SHGetKnownFolderPath(const GUID *rfid, uint32_t flags, void *token, uint16_t **path)
{
    const char *xdg = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME");
    char *folder;
    (void)flags;
    (void)token;
    if (!path)
        return E_INVALIDARG;
    *path = NULL;
    if (!rfid || memcmp(rfid, &FOLDERID_LocalAppData, sizeof(GUID)) != 0)
        return E_FAIL;
    if (xdg && xdg[0]) {
        folder = strdup(xdg);
    } else {
        if (!home || !home[0])
            return E_FAIL;
        folder = malloc(strlen(home) + sizeof("/.local/share"));
        if (folder) {
            strcpy(folder, home);
            strcat(folder, "/.local/share");
        }
    }
    if (!folder)
        return E_OUTOFMEMORY;
    *path = to_utf16(folder);
    free(folder);
    return *path ? 0 : E_OUTOFMEMORY;
}
