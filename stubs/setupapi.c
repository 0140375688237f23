/*
 * Stand-in for Windows' setupapi.dll and cfgmgr32.dll, so that DeviceObject's P/Invoke code runs on
 * Linux. It models the machine's device tree with a plain text device table, one device a line:
 *     <present: 1 or 0> <config flags in hex, or - for none> <device instance ID> [hardware ID ...]
 * Lines that start with # are comments. The table is the file named by the environment variable
 * PNP_DEVICES, else pnp-devices.txt in the working directory. Strings go out as UTF-16, as
 * CharSet.Auto marshals them. stubs/setupapi.targets builds it as libsetupapi.dll.so and
 * libcfgmgr32.dll.so.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define INVALID_HANDLE_VALUE ((void *)-1)
#define DIGCF_PRESENT 0x00000002
#define SPDRP_HARDWAREID 0x00000001
#define SPDRP_CONFIGFLAGS 0x0000000A
#define REG_DWORD 4
#define REG_MULTI_SZ 7
#define CR_SUCCESS 0x00000000
#define CR_INVALID_DEVNODE 0x00000005
#define CR_BUFFER_SMALL 0x0000001A
#define CONFIGFLAG_FINISH_INSTALL 0x00000400
#define WAIT_OBJECT_0 0x00000000
#define WAIT_TIMEOUT 0x00000102
#define WAIT_FAILED 0xFFFFFFFF
#define SEPARATORS " \t\r\n"

typedef struct
{
    uint32_t cbSize;
    uint8_t classGuid[16];
    uint32_t devInst;
    uintptr_t reserved;
} SP_DEVINFO_DATA;

/// One line of the table. id and hardwareIds point into text.
typedef struct
{
    char *text;
    int present;
    int hasFlags;
    uint32_t flags;
    char *id;
    char *hardwareIds; // each ID followed by a null, then a final null
    size_t hardwareIdsLength; // chars, nulls included; 0 when the device has none
    uint32_t devInst;
} Device;

typedef struct
{
    Device *devices;
    uint32_t count;
} DeviceSet;

/// Device instance IDs seen so far. A DevInst is the 1-based index of its ID, so it stays the same
/// for the life of the process.
static char **_ids;
static uint32_t _idCount;

static const char *TablePath(void)
{
    const char *path = getenv("PNP_DEVICES");
    return path != NULL && *path != '\0' ? path : "pnp-devices.txt";
}

/// Null-terminates the next field at *cursor and moves past it; NULL when no field is left.
static char *NextField(char **cursor)
{
    char *start = *cursor + strspn(*cursor, SEPARATORS);
    size_t length = strcspn(start, SEPARATORS);
    if (length == 0)
    {
        return NULL;
    }
    *cursor = start + length + (start[length] != '\0');
    start[length] = '\0';
    return start;
}

/// Splits text, a line of the table, into device; 0 for a comment, blank or short line.
static int ParseLine(char *text, Device *device)
{
    char *cursor = text;
    char *present = NextField(&cursor);
    char *flags = NextField(&cursor);
    char *id = NextField(&cursor);
    if (present == NULL || present[0] == '#' || id == NULL)
    {
        return 0;
    }
    device->text = text;
    device->present = strcmp(present, "1") == 0;
    device->hasFlags = strcmp(flags, "-") != 0;
    device->flags = device->hasFlags ? (uint32_t)strtoul(flags, NULL, 16) : 0;
    device->id = id;
    // The hardware IDs move down, each with its null, into a multi-string.
    device->hardwareIds = cursor;
    char *end = cursor;
    char *field;
    while ((field = NextField(&cursor)) != NULL)
    {
        size_t size = strlen(field) + 1;
        memmove(end, field, size);
        end += size;
    }
    *end = '\0';
    device->hardwareIdsLength = end == device->hardwareIds ? 0 : (size_t)(end - device->hardwareIds) + 1;
    return 1;
}

static uint32_t DevInstOf(const char *id)
{
    for (uint32_t i = 0; i < _idCount; i++)
    {
        if (strcmp(_ids[i], id) == 0)
        {
            return i + 1;
        }
    }
    _ids = realloc(_ids, (_idCount + 1) * sizeof(char *));
    _ids[_idCount++] = strdup(id);
    return _idCount;
}

/// Reads the table into a new set; NULL when it can't be read.
static DeviceSet *ReadTable(int presentOnly)
{
    FILE *file = fopen(TablePath(), "r");
    if (file == NULL)
    {
        return NULL;
    }
    DeviceSet *set = calloc(1, sizeof(DeviceSet));
    char *line = NULL;
    size_t capacity = 0;
    Device device;
    while (getline(&line, &capacity, file) != -1)
    {
        char *text = strdup(line);
        if (ParseLine(text, &device) && (device.present || !presentOnly))
        {
            device.devInst = DevInstOf(device.id);
            set->devices = realloc(set->devices, (set->count + 1) * sizeof(Device));
            set->devices[set->count++] = device;
        }
        else
        {
            free(text);
        }
    }
    free(line);
    fclose(file);
    return set;
}

static Device *FindInSet(void *set, const SP_DEVINFO_DATA *data)
{
    if (set == NULL || set == INVALID_HANDLE_VALUE)
    {
        return NULL;
    }
    DeviceSet *devices = set;
    for (uint32_t i = 0; i < devices->count; i++)
    {
        if (devices->devices[i].devInst == data->devInst)
        {
            return &devices->devices[i];
        }
    }
    return NULL;
}

/// Widens count chars of text into UTF-16 at buffer, which need not be aligned.
static void WriteUtf16(const char *text, size_t count, void *buffer)
{
    for (size_t i = 0; i < count; i++)
    {
        uint16_t unit = (unsigned char)text[i];
        memcpy((uint8_t *)buffer + 2 * i, &unit, sizeof unit);
    }
}

void *SetupDiGetClassDevs(void *classGuid, const uint16_t *enumerator, void *hwndParent, uint32_t flags)
{
    DeviceSet *set = ReadTable((flags & DIGCF_PRESENT) != 0);
    return set != NULL ? set : INVALID_HANDLE_VALUE;
}

int SetupDiEnumDeviceInfo(void *set, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
    if (set == NULL || set == INVALID_HANDLE_VALUE || data->cbSize != sizeof(SP_DEVINFO_DATA)
        || memberIndex >= ((DeviceSet *)set)->count)
    {
        return 0;
    }
    data->devInst = ((DeviceSet *)set)->devices[memberIndex].devInst;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    if (set == NULL || set == INVALID_HANDLE_VALUE)
    {
        return 0;
    }
    DeviceSet *devices = set;
    for (uint32_t i = 0; i < devices->count; i++)
    {
        free(devices->devices[i].text);
    }
    free(devices->devices);
    free(devices);
    return 1;
}

uint32_t CM_Get_Device_ID_Size(uint32_t *length, uint32_t devInst, uint32_t flags)
{
    if (devInst == 0 || devInst > _idCount)
    {
        *length = 0;
        return CR_INVALID_DEVNODE;
    }
    *length = (uint32_t)strlen(_ids[devInst - 1]);
    return CR_SUCCESS;
}

/// bufferLength counts chars and must leave room for the terminating null.
uint32_t CM_Get_Device_ID(uint32_t devInst, uint16_t *buffer, uint32_t bufferLength, uint32_t flags)
{
    if (devInst == 0 || devInst > _idCount)
    {
        return CR_INVALID_DEVNODE;
    }
    size_t length = strlen(_ids[devInst - 1]);
    if (bufferLength <= length)
    {
        return CR_BUFFER_SMALL;
    }
    WriteUtf16(_ids[devInst - 1], length + 1, buffer);
    return CR_SUCCESS;
}

/// Sizes count bytes.
int SetupDiGetDeviceRegistryProperty(void *set, SP_DEVINFO_DATA *data, uint32_t property,
                                     uint32_t *regDataType, uint8_t *buffer, uint32_t bufferSize,
                                     uint32_t *requiredSize)
{
    Device *device = FindInSet(set, data);
    *requiredSize = 0;
    if (device == NULL)
    {
        return 0;
    }
    if (property == SPDRP_HARDWAREID && device->hardwareIdsLength > 0)
    {
        *regDataType = REG_MULTI_SZ;
        *requiredSize = (uint32_t)(2 * device->hardwareIdsLength);
    }
    else if (property == SPDRP_CONFIGFLAGS && device->hasFlags)
    {
        *regDataType = REG_DWORD;
        *requiredSize = sizeof device->flags;
    }
    else
    {
        return 0;
    }
    if (buffer == NULL || bufferSize < *requiredSize)
    {
        return 0;
    }
    if (property == SPDRP_HARDWAREID)
    {
        WriteUtf16(device->hardwareIds, device->hardwareIdsLength, buffer);
    }
    else
    {
        memcpy(buffer, &device->flags, sizeof device->flags);
    }
    return 1;
}

/// The device leaves the system: its line leaves the table, and the next set no longer holds it.
int SetupDiRemoveDevice(void *set, SP_DEVINFO_DATA *data)
{
    Device *device = FindInSet(set, data);
    FILE *file = device != NULL ? fopen(TablePath(), "r") : NULL;
    if (file == NULL)
    {
        return 0;
    }
    char *kept = NULL;
    size_t keptSize = 0;
    FILE *keptStream = open_memstream(&kept, &keptSize);
    char *line = NULL;
    size_t capacity = 0;
    Device lineDevice;
    while (getline(&line, &capacity, file) != -1)
    {
        char *text = strdup(line);
        if (!ParseLine(text, &lineDevice) || strcmp(lineDevice.id, device->id) != 0)
        {
            fputs(line, keptStream);
        }
        free(text);
    }
    free(line);
    fclose(file);
    fclose(keptStream);
    file = fopen(TablePath(), "w");
    if (file != NULL)
    {
        fwrite(kept, 1, keptSize, file);
        fclose(file);
    }
    free(kept);
    return file != NULL;
}

/// The table does not change while this waits, so the answer is the same at once as after timeout.
uint32_t CMP_WaitNoPendingInstallEvents(uint32_t timeout)
{
    DeviceSet *set = ReadTable(1);
    if (set == NULL)
    {
        return WAIT_FAILED;
    }
    uint32_t result = WAIT_OBJECT_0;
    for (uint32_t i = 0; i < set->count; i++)
    {
        if ((set->devices[i].flags & CONFIGFLAG_FINISH_INSTALL) != 0)
        {
            result = WAIT_TIMEOUT;
        }
    }
    SetupDiDestroyDeviceInfoList(set);
    return result;
}
