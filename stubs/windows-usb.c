/*
 * Stand-in for the parts of Windows' cfgmgr32.dll, setupapi.dll and kernel32.dll that the connector
 * calls, for running it under Mono on Linux. Not used on Windows.
 *
 * The plugged-in devices are the entries of the folder named by STUB_USB_DEVICES. An entry is named
 * as a device instance ID with '\' written '#' (USB#VID_0483&PID_5740#CUTTER01): a USB printer that
 * is plugged in and started. Its interface path is \\?\ + the name in lower case + the USB print
 * interface GUID; the entry itself (a file or a FIFO) is the plotter's input.
 *
 * Mono reads errno as the last Win32 error, so each failure sets a Windows error code last.
 * Strings are UTF-16, as WCHAR is on Windows.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_DATA 13
#define ERROR_GEN_FAILURE 31
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 0x0D
#define DN_STARTED 0x00000008
#define SPDRP_DEVICEDESC 0
#define REG_SZ 1
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define INTERFACE_GUID "#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}"

typedef struct { uint8_t bytes[16]; } GUID;
typedef struct { uint32_t size; GUID guid; uint32_t flags; uintptr_t reserved; } DEVICE_DATA;
typedef struct { int count; char **names; } DEVICE_SET;

static void to_narrow(const uint16_t *wide, char *out, size_t room)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < room; i++) out[i] = wide[i] < 128 ? (char)wide[i] : '?';
    out[i] = 0;
}

static uint32_t to_wide(const char *text, uint16_t *out)
{
    uint32_t i = 0;
    for (; text[i]; i++) out[i] = (uint8_t)text[i];
    out[i] = 0;
    return (i + 1) * 2;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

static DEVICE_SET *read_devices(void)
{
    DEVICE_SET *set = calloc(1, sizeof *set);
    const char *folder = getenv("STUB_USB_DEVICES");
    DIR *dir = folder && *folder ? opendir(folder) : NULL;
    struct dirent *entry;
    while (dir && (entry = readdir(dir)))
    {
        if (entry->d_name[0] == '.') continue;
        set->names = realloc(set->names, (set->count + 1) * sizeof *set->names);
        set->names[set->count++] = strdup(entry->d_name);
    }
    if (dir) closedir(dir);
    qsort(set->names, set->count, sizeof *set->names, compare_names);
    return set;
}

static void free_devices(DEVICE_SET *set)
{
    for (int i = 0; i < set->count; i++) free(set->names[i]);
    free(set->names);
    free(set);
}

static void interface_path(const char *name, char *out, size_t room)
{
    snprintf(out, room, "\\\\?\\%s" INTERFACE_GUID, name);
    for (char *c = out + 4; *c; c++) *c = (char)tolower((unsigned char)*c);
}

int CM_Locate_DevNodeW(uint32_t *node, const uint16_t *instance_id, int flags)
{
    char wanted[512];
    to_narrow(instance_id, wanted, sizeof wanted);
    for (char *c = wanted; *c; c++) if (*c == '\\') *c = '#';
    DEVICE_SET *set = read_devices();
    int result = CR_NO_SUCH_DEVNODE;
    for (int i = 0; i < set->count; i++)
        if (strcasecmp(set->names[i], wanted) == 0) { *node = i + 1; result = CR_SUCCESS; }
    free_devices(set);
    return result;
}

int CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t node, int flags)
{
    *status = DN_STARTED;
    *problem = 0;
    return CR_SUCCESS;
}

void *SetupDiGetClassDevsW(const GUID *guid, const uint16_t *enumerator, void *parent, int flags)
{
    return read_devices();
}

int SetupDiEnumDeviceInterfaces(DEVICE_SET *set, void *info, const GUID *guid, uint32_t index, DEVICE_DATA *data)
{
    if (index >= (uint32_t)set->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    data->guid = *guid;
    data->flags = 1;
    data->reserved = index;
    return 1;
}

int SetupDiGetDeviceInterfaceDetailW(DEVICE_SET *set, DEVICE_DATA *data, uint32_t *detail, uint32_t detail_size,
                                     uint32_t *required, DEVICE_DATA *info)
{
    char path[1024];
    interface_path(set->names[data->reserved], path, sizeof path);
    uint32_t needed = 4 + (strlen(path) + 1) * 2;
    if (required) *required = needed;
    if (info) { memset(&info->guid, 0, sizeof info->guid); info->flags = data->reserved + 1; info->reserved = data->reserved; }
    if (!detail || detail_size < needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    if (*detail != (sizeof(void *) == 8 ? 8 : 6)) { errno = ERROR_INVALID_USER_BUFFER; return 0; }
    to_wide(path, (uint16_t *)(detail + 1));
    return 1;
}

int SetupDiGetDeviceRegistryPropertyW(DEVICE_SET *set, DEVICE_DATA *info, uint32_t property, uint32_t *type,
                                      uint8_t *buffer, uint32_t size, uint32_t *required)
{
    /* The generic driver's description; such a device has no friendly name. */
    static const char description[] = "USB Printing Support";
    uint16_t wide[sizeof description];
    if (property != SPDRP_DEVICEDESC) { errno = ERROR_INVALID_DATA; return 0; }
    uint32_t needed = to_wide(description, wide);
    if (type) *type = REG_SZ;
    if (required) *required = needed;
    if (!buffer || size < needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(buffer, wide, needed);
    return 1;
}

int SetupDiDestroyDeviceInfoList(DEVICE_SET *set)
{
    free_devices(set);
    return 1;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation,
                  uint32_t flags, void *template_file)
{
    char wanted[1024], path[1024], entry[2048];
    to_narrow(name, wanted, sizeof wanted);
    DEVICE_SET *set = read_devices();
    int fd = -1;
    for (int i = 0; i < set->count && fd < 0; i++)
    {
        interface_path(set->names[i], path, sizeof path);
        if (strcasecmp(path, wanted) != 0) continue;
        snprintf(entry, sizeof entry, "%s/%s", getenv("STUB_USB_DEVICES"), set->names[i]);
        fd = open(entry, O_WRONLY | O_APPEND);
    }
    free_devices(set);
    if (fd < 0) { errno = ERROR_FILE_NOT_FOUND; return INVALID_HANDLE; }
    return (void *)(intptr_t)fd;
}

int WriteFile(void *file, const uint8_t *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    uint32_t done = 0;
    while (done < count)
    {
        ssize_t result = write((int)(intptr_t)file, buffer + done, count - done);
        if (result < 0 && errno == EINTR) continue;
        if (result < 0) { *written = done; errno = ERROR_GEN_FAILURE; return 0; }
        done += (uint32_t)result;
    }
    *written = done;
    return 1;
}

int CloseHandle(void *handle)
{
    return close((int)(intptr_t)handle) == 0;
}
