/*
 * Stand-in for user32's display-config calls: one active path per name in the setting
 * MONITOR_NAMES (names separated by ';', in Screen.AllScreens order; unset: no path).
 * The structs keep their Windows sizes.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME 2

typedef struct { uint32_t LowPart; int32_t HighPart; } LUID;
typedef struct { LUID adapterId; uint32_t id, modeInfoIdx, statusFlags; } PATH_SOURCE_INFO;
typedef struct {
    LUID adapterId;
    uint32_t id, modeInfoIdx, outputTechnology, rotation, scaling, refreshNum, refreshDen,
        scanLineOrdering, targetAvailable, statusFlags;
} PATH_TARGET_INFO;
typedef struct { PATH_SOURCE_INFO sourceInfo; PATH_TARGET_INFO targetInfo; uint32_t flags; } DISPLAYCONFIG_PATH_INFO;
typedef struct { uint32_t infoType, id; LUID adapterId; uint8_t mode[48]; } DISPLAYCONFIG_MODE_INFO;
typedef struct { uint32_t type, size; LUID adapterId; uint32_t id; } DEVICE_INFO_HEADER;
typedef struct {
    DEVICE_INFO_HEADER header;
    uint32_t flags, outputTechnology;
    uint16_t edidManufactureId, edidProductCodeId;
    uint32_t connectorInstance;
    uint16_t monitorFriendlyDeviceName[64];
    uint16_t monitorDevicePath[128];
} DISPLAYCONFIG_TARGET_DEVICE_NAME;

/* The i-th name of MONITOR_NAMES and its length, or NULL past the end. */
static const char *monitor_name(uint32_t i, size_t *len)
{
    const char *s = getenv("MONITOR_NAMES");
    if (!s || !*s)
        return NULL;
    for (; i > 0; i--) {
        s = strchr(s, ';');
        if (!s)
            return NULL;
        s++;
    }
    *len = strcspn(s, ";");
    return s;
}

static uint32_t monitor_count(void)
{
    size_t len;
    uint32_t n = 0;
    while (monitor_name(n, &len))
        n++;
    return n;
}

int GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *numPathArrayElements, uint32_t *numModeInfoArrayElements)
{
    *numPathArrayElements = *numModeInfoArrayElements = monitor_count();
    return ERROR_SUCCESS;
}

int QueryDisplayConfig(uint32_t flags, uint32_t *numPathArrayElements, DISPLAYCONFIG_PATH_INFO *pathArray,
                       uint32_t *numModeInfoArrayElements, DISPLAYCONFIG_MODE_INFO *modeInfoArray, void *currentTopologyId)
{
    uint32_t i, n = monitor_count();
    if (*numPathArrayElements < n || *numModeInfoArrayElements < n)
        return ERROR_INSUFFICIENT_BUFFER;
    for (i = 0; i < n; i++) {
        memset(&pathArray[i], 0, sizeof pathArray[i]);
        pathArray[i].sourceInfo.id = pathArray[i].targetInfo.id = i;
        pathArray[i].targetInfo.modeInfoIdx = i;
        pathArray[i].targetInfo.targetAvailable = 1;
        pathArray[i].flags = 1; /* DISPLAYCONFIG_PATH_ACTIVE */
        memset(&modeInfoArray[i], 0, sizeof modeInfoArray[i]);
        modeInfoArray[i].infoType = 2; /* DISPLAYCONFIG_MODE_INFO_TYPE_TARGET */
        modeInfoArray[i].id = i;
    }
    *numPathArrayElements = *numModeInfoArrayElements = n;
    return ERROR_SUCCESS;
}

/* Writes the target's friendly name as UTF-16; the names are taken as single-byte text. */
int DisplayConfigGetDeviceInfo(DEVICE_INFO_HEADER *requestPacket)
{
    DISPLAYCONFIG_TARGET_DEVICE_NAME *name = (DISPLAYCONFIG_TARGET_DEVICE_NAME *)requestPacket;
    size_t i, len;
    const char *s = monitor_name(requestPacket->id, &len);
    if (requestPacket->type != DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME
        || requestPacket->size < sizeof *name || !s)
        return ERROR_INVALID_PARAMETER;
    memset((char *)name + sizeof name->header, 0, sizeof *name - sizeof name->header);
    for (i = 0; i < len && i < 63; i++)
        name->monitorFriendlyDeviceName[i] = (unsigned char)s[i];
    return ERROR_SUCCESS;
}
