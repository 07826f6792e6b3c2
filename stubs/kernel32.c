/*
 * Stand-in for kernel32.dll (Windows' file and raw disk I/O), for running USB Scrub's copy engine
 * off Windows, where physical USB drives can't be had. Mapped by the dllmap in App.config.
 *
 * A drive \\.\PhysicalDriveN is the file PhysicalDriveN in the folder named by USBSCRUB_DRIVES;
 * it keeps its size, and reports a geometry of whole 1 MiB cylinders (64 tracks x 32 sectors x
 * 512 bytes, rounded down). Any other path is that file itself. Errors are Windows error codes,
 * left in errno, where Mono's SetLastError reads them.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define MAX_HANDLES 1024
#define CYLINDER (64 * 32 * 512)

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_SECTOR_NOT_FOUND 27
#define ERROR_READ_FAULT 30
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NEGATIVE_SEEK 131

typedef struct { int used, fd, drive; long long size; } entry;
static entry handles[MAX_HANDLES];

static int fail(int code) { errno = code; return 0; }

/* Handles are table index + 1: small, never 0 or -1. */
static entry *lookup(void *h)
{
    intptr_t i = (intptr_t)h - 1;
    if (i < 0 || i >= MAX_HANDLES || !handles[i].used) return NULL;
    return &handles[i];
}

static int win_error(int e)
{
    switch (e) {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: return ERROR_ACCESS_DENIED;
    default: return ERROR_INVALID_FUNCTION;
    }
}

void *CreateFile(const char *name, uint32_t access, uint32_t share, void *security, int32_t disposition, uint32_t flags, void *template_file)
{
    char path[4096];
    const char *prefix = "\\\\.\\PhysicalDrive";
    int drive = strncmp(name, prefix, strlen(prefix)) == 0;
    int mode = (access & 0x40000000) ? O_RDWR : O_RDONLY;
    if (drive) {
        const char *dir = getenv("USBSCRUB_DRIVES");
        snprintf(path, sizeof path, "%s/PhysicalDrive%s", dir ? dir : ".", name + strlen(prefix));
    } else {
        snprintf(path, sizeof path, "%s", name);
        if (disposition == 2) mode |= O_CREAT | O_TRUNC;          /* CREATE_ALWAYS; else OPEN_EXISTING */
    }
    int i;
    for (i = 0; i < MAX_HANDLES && handles[i].used; i++) {}
    if (i == MAX_HANDLES) { errno = 4; return INVALID_HANDLE; } /* ERROR_TOO_MANY_OPEN_FILES */
    int fd = open(path, mode, 0644);
    if (fd < 0) { errno = win_error(errno); return INVALID_HANDLE; }
    struct stat st;
    fstat(fd, &st);
    handles[i] = (entry){ 1, fd, drive, (long long)st.st_size };
    return (void *)(intptr_t)(i + 1);
}

int CloseHandle(void *h)
{
    entry *e = lookup(h);
    if (!e) return fail(ERROR_INVALID_HANDLE);
    close(e->fd);
    e->used = 0;
    return 1;
}

int ReadFile(void *h, void *buffer, int32_t count, int32_t *read_bytes, void *overlapped)
{
    entry *e = lookup(h);
    *read_bytes = 0;
    if (!e) return fail(ERROR_INVALID_HANDLE);
    while (*read_bytes < count) {
        ssize_t n = read(e->fd, (char *)buffer + *read_bytes, count - *read_bytes);
        if (n < 0) return fail(ERROR_READ_FAULT);
        if (n == 0) break;
        *read_bytes += n;
    }
    return 1;
}

int WriteFile(void *h, const void *buffer, int32_t count, int32_t *written, void *overlapped)
{
    entry *e = lookup(h);
    *written = 0;
    if (!e) return fail(ERROR_INVALID_HANDLE);
    /* A drive keeps its size: a write that would run past its end writes nothing. */
    if (e->drive && lseek(e->fd, 0, SEEK_CUR) + count > e->size) return fail(ERROR_SECTOR_NOT_FOUND);
    while (*written < count) {
        ssize_t n = write(e->fd, (const char *)buffer + *written, count - *written);
        if (n <= 0) return fail(win_error(errno));
        *written += n;
    }
    return 1;
}

static int seek(void *h, long long distance, uint32_t method, long long *position)
{
    entry *e = lookup(h);
    if (!e) return fail(ERROR_INVALID_HANDLE);
    off_t p = lseek(e->fd, distance, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
    if (p < 0) return fail(ERROR_NEGATIVE_SEEK);
    *position = p;
    return 1;
}

uint32_t SetFilePointer(void *h, int32_t distance, int32_t *distance_high, uint32_t method)
{
    long long position, d = distance_high ? ((long long)*distance_high << 32) | (uint32_t)distance : distance;
    if (!seek(h, d, method, &position)) return 0xFFFFFFFF;
    if (distance_high) *distance_high = (int32_t)(position >> 32);
    return (uint32_t)position;
}

int SetFilePointerEx(void *h, long long distance, long long *new_position, uint32_t method)
{
    long long position;
    if (!seek(h, distance, method, &position)) return 0;
    if (new_position) *new_position = position;
    return 1;
}

int DeviceIoControl(void *h, uint32_t code, void *in, int32_t in_size, void *out, int32_t out_size, int32_t *returned, void *overlapped)
{
    entry *e = lookup(h);
    *returned = 0;
    if (!e) return fail(ERROR_INVALID_HANDLE);
    if (!e->drive) return fail(ERROR_INVALID_FUNCTION);
    if (code == 0x70140) return 1;                 /* IOCTL_DISK_UPDATE_PROPERTIES */
    if (code != 0x70000) return fail(ERROR_INVALID_FUNCTION);
    if (out_size < 24) return fail(ERROR_INSUFFICIENT_BUFFER);
    /* DISK_GEOMETRY: Cylinders, MediaType (FixedMedia), TracksPerCylinder, SectorsPerTrack, BytesPerSector */
    long long cylinders = e->size / CYLINDER;
    int32_t rest[4] = { 12, 64, 32, 512 };
    memcpy(out, &cylinders, 8);
    memcpy((char *)out + 8, rest, 16);
    *returned = 24;
    return 1;
}
