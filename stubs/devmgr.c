/*
 * Stand-in for setupapi.dll and cfgmgr32.dll (Windows' device manager), for running USB Scrub's
 * Run off Windows, where no devices can be listed or uninstalled. Mapped to both DLL names by the
 * dllmap in App.config.
 *
 * The devices are kept in the text file named by USBSCRUB_DEVICES, read afresh by each
 * SetupDiGetClassDevs; one device a line: class GUID, "present" or "absent", device instance ID,
 * and an optional fourth word "veto" for a device whose removal is refused. Uninstalling a device
 * deletes its line. Errors are Windows error codes, left in errno, where Mono's SetLastError reads
 * them.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define MAX_SETS 64
#define DEVINST_BASE 10000      /* DevInst = (set handle) * DEVINST_BASE + index + 1 */

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define CR_SUCCESS 0
#define CR_BUFFER_SMALL 0x1A
#define CR_NO_SUCH_DEVNODE 13
#define DIF_REMOVE 5

typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; uint32_t InstallFunction; uint32_t Scope; uint32_t HwProfile; } SP_REMOVEDEVICE_PARAMS;

typedef struct { char guid[64], id[512]; int present, veto, remove; } device;
typedef struct { int used, count; uint8_t guid[16]; device *devices; } device_set;
static device_set sets[MAX_SETS];

static int fail(int code) { errno = code; return 0; }

static void guid_text(const uint8_t *g, char *out)
{
    uint32_t d1; uint16_t d2, d3;
    memcpy(&d1, g, 4); memcpy(&d2, g + 4, 2); memcpy(&d3, g + 6, 2);
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", d1, d2, d3, g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
}

/* A GUID from the file, with or without braces, against the text of a class GUID. */
static int same_guid(const char *word, const char *text)
{
    if (*word == '{') word++;
    return strncasecmp(word, text, 36) == 0 && (word[36] == 0 || word[36] == '}');
}

static device_set *lookup(void *h)
{
    intptr_t i = (intptr_t)h - 1;
    return (i >= 0 && i < MAX_SETS && sets[i].used) ? &sets[i] : NULL;
}

static device *device_of(void *h, const SP_DEVINFO_DATA *data)
{
    device_set *s = lookup(h);
    int i = (int)(data->DevInst % DEVINST_BASE) - 1;
    return (s && i >= 0 && i < s->count) ? &s->devices[i] : NULL;
}

static device *devnode(uint32_t devinst)
{
    return device_of((void *)(intptr_t)(devinst / DEVINST_BASE), &(SP_DEVINFO_DATA){ .DevInst = devinst });
}

void *SetupDiGetClassDevs(const uint8_t *class_guid, uint32_t enumerator, void *hwnd, int32_t flags)
{
    const char *name = getenv("USBSCRUB_DEVICES");
    FILE *f = name ? fopen(name, "r") : NULL;
    int h;
    if (!f) { errno = ERROR_FILE_NOT_FOUND; return INVALID_HANDLE; }
    for (h = 0; h < MAX_SETS && sets[h].used; h++) {}
    if (h == MAX_SETS) { fclose(f); errno = ERROR_INVALID_HANDLE; return INVALID_HANDLE; }

    device_set *s = &sets[h];
    char text[64], line[1024], state[16], veto[16];
    guid_text(class_guid, text);
    memcpy(s->guid, class_guid, 16);
    s->used = 1;
    s->count = 0;
    s->devices = NULL;
    while (fgets(line, sizeof line, f)) {
        device d = { 0 };
        veto[0] = 0;
        if (sscanf(line, "%63s %15s %511s %15s", d.guid, state, d.id, veto) < 3 || !same_guid(d.guid, text)) continue;
        d.present = strcasecmp(state, "present") == 0;
        d.veto = strcasecmp(veto, "veto") == 0;
        s->devices = realloc(s->devices, (s->count + 1) * sizeof(device));
        s->devices[s->count++] = d;
    }
    fclose(f);
    return (void *)(intptr_t)(h + 1);
}

int SetupDiEnumDeviceInfo(void *h, int32_t index, SP_DEVINFO_DATA *data)
{
    device_set *s = lookup(h);
    if (!s) return fail(ERROR_INVALID_HANDLE);
    if (data->cbSize != sizeof(SP_DEVINFO_DATA)) return fail(ERROR_INVALID_USER_BUFFER);
    if (index < 0 || index >= s->count) return fail(ERROR_NO_MORE_ITEMS);
    memcpy(data->ClassGuid, s->guid, 16);
    data->DevInst = (uint32_t)(((intptr_t)h) * DEVINST_BASE + index + 1);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *h)
{
    device_set *s = lookup(h);
    if (!s) return fail(ERROR_INVALID_HANDLE);
    free(s->devices);
    s->used = 0;
    return 1;
}

int SetupDiSetClassInstallParams(void *h, SP_DEVINFO_DATA *data, const SP_REMOVEDEVICE_PARAMS *params, int32_t size)
{
    device *d = device_of(h, data);
    if (!d) return fail(ERROR_INVALID_HANDLE);
    if (size != sizeof(SP_REMOVEDEVICE_PARAMS) || params->cbSize != 8) return fail(ERROR_INVALID_USER_BUFFER);
    d->remove = params->InstallFunction == DIF_REMOVE;
    return 1;
}

/* DIF_REMOVE deletes the device's line from the file, unless the device vetoes its removal. */
int SetupDiCallClassInstaller(int32_t function, void *h, SP_DEVINFO_DATA *data)
{
    device *d = device_of(h, data);
    if (!d) return fail(ERROR_INVALID_HANDLE);
    if (function != DIF_REMOVE || !d->remove) return fail(ERROR_INVALID_PARAMETER);
    if (d->veto) return fail(ERROR_ACCESS_DENIED);

    const char *name = getenv("USBSCRUB_DEVICES");
    FILE *f = name ? fopen(name, "r") : NULL;
    if (!f) return fail(ERROR_FILE_NOT_FOUND);
    char *kept = NULL, line[1024], guid[64], state[16], id[512];
    size_t size = 0;
    FILE *out = open_memstream(&kept, &size);
    int removed = 0;
    while (fgets(line, sizeof line, f)) {
        if (!removed && sscanf(line, "%63s %15s %511s", guid, state, id) == 3 && strcasecmp(guid, d->guid) == 0 && strcmp(id, d->id) == 0) {
            removed = 1;
            continue;
        }
        fputs(line, out);
    }
    fclose(f);
    fclose(out);
    f = fopen(name, "w");
    int written = f && fwrite(kept, 1, size, f) == size;
    if (f && fclose(f) != 0) written = 0;
    free(kept);
    return written ? 1 : fail(ERROR_ACCESS_DENIED);
}

int CM_Get_Device_ID(uint32_t devinst, char *buffer, int32_t length, int32_t flags)
{
    device *d = devnode(devinst);
    if (!d) return CR_NO_SUCH_DEVNODE;
    if ((int32_t)strlen(d->id) >= length) return CR_BUFFER_SMALL;
    strcpy(buffer, d->id);
    return CR_SUCCESS;
}

/* A present device is started with its driver loaded; an absent one has no devnode. */
int CM_Get_DevNode_Status(int32_t *status, int32_t *problem, uint32_t devinst, int32_t flags)
{
    device *d = devnode(devinst);
    if (!d || !d->present) return CR_NO_SUCH_DEVNODE;
    *status = 0x2 | 0x8;       /* DN_DRIVER_LOADED | DN_STARTED */
    *problem = 0;
    return CR_SUCCESS;
}
