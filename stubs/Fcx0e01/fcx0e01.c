/*
 * Stand-in for the card's native tunnel library Fcx0e01 (libFcx0e01.so).
 * The card and its driver cannot be had on a build or test machine, so this library lists two
 * fixed devices and plays the embedded side of each as an echo: every packet written to a
 * device's tunnel comes back from fcxTunnelRead with source and destination swapped, the same
 * payload and flags. It is not the vendor library and talks to no hardware.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

enum { NONE = 0, BUSY = 1, INVALID_PARAMETER = 2, CONNECTION_ALREADY_OPEN = 4, UNKOWN_ID = 5, INTERNAL_ERROR = 6 };

typedef struct { uint32_t Major, Minor, Update, Release; } VersionNumber;

/* Laid out as Native/fcxDeviceInfo.cs declares it (Pack 8, versions inline by value). */
typedef struct fcxDeviceInfo {
    uint64_t Identifier;
    int32_t Type;
    uint64_t SerialNumber;
    VersionNumber DllVersion, DriverVersion, FpgaVersion;
    uint32_t FpgaImageType;
    struct fcxDeviceInfo *pNext;
} fcxDeviceInfo;

typedef struct packet {
    uint32_t source, destination, flags, length;
    struct packet *next;
    uint8_t payload[];
} packet;

typedef struct {
    uint64_t identifier;
    uint64_t serial;
    int32_t type;
    int open;
    packet *head, *tail;
} device;

static device devices[] = {
    { 0x1001, 1001, 3, 0, NULL, NULL },
    { 0x1002, 1002, 4, 0, NULL, NULL },
};
#define DEVICE_COUNT (sizeof(devices) / sizeof(devices[0]))

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void drop_packets(device *d)
{
    while (d->head) {
        packet *p = d->head;
        d->head = p->next;
        free(p);
    }
    d->tail = NULL;
}

int fcxGetDevices(fcxDeviceInfo **pDeviceInfos)
{
    if (!pDeviceInfos)
        return INVALID_PARAMETER;
    fcxDeviceInfo *next = NULL;
    for (size_t i = DEVICE_COUNT; i-- > 0;) {
        fcxDeviceInfo *info = calloc(1, sizeof(*info));
        if (!info)
            return INTERNAL_ERROR;
        info->Identifier = devices[i].identifier;
        info->Type = devices[i].type;
        info->SerialNumber = devices[i].serial;
        info->DllVersion = (VersionNumber){ 1, 0, 0, 0 };
        info->DriverVersion = (VersionNumber){ 2, 1, 0, 0 };
        info->FpgaVersion = (VersionNumber){ 3, 2, 1, (uint32_t)i };
        info->FpgaImageType = 1;
        info->pNext = next;
        next = info;
    }
    *pDeviceInfos = next;
    return NONE;
}

int fcxFreeMemory(int memoryType, fcxDeviceInfo *p)
{
    (void)memoryType;
    while (p) {
        fcxDeviceInfo *next = p->pNext;
        free(p);
        p = next;
    }
    return NONE;
}

int fcxOpen(device **pHandle, uint64_t identifier)
{
    int result = UNKOWN_ID;
    pthread_mutex_lock(&lock);
    for (size_t i = 0; i < DEVICE_COUNT; i++) {
        if (devices[i].identifier != identifier)
            continue;
        if (devices[i].open) {
            result = CONNECTION_ALREADY_OPEN;
        } else {
            devices[i].open = 1;
            *pHandle = &devices[i];
            result = NONE;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int fcxClose(device *handle)
{
    if (!handle)
        return INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    handle->open = 0;
    drop_packets(handle);
    pthread_mutex_unlock(&lock);
    return NONE;
}

int fcxTunnelWrite(device *handle, const uint8_t *bytes, uint32_t bytesToSend, uint32_t *bytesSent,
                   uint32_t sourceId, uint32_t destinationId, uint32_t flags)
{
    if (!handle || (!bytes && bytesToSend))
        return INVALID_PARAMETER;
    packet *p = malloc(sizeof(packet) + bytesToSend);
    if (!p)
        return INTERNAL_ERROR;
    p->source = destinationId;
    p->destination = sourceId;
    p->flags = flags;
    p->length = bytesToSend;
    p->next = NULL;
    if (bytesToSend)
        memcpy(p->payload, bytes, bytesToSend);

    pthread_mutex_lock(&lock);
    if (handle->tail)
        handle->tail->next = p;
    else
        handle->head = p;
    handle->tail = p;
    pthread_mutex_unlock(&lock);

    *bytesSent = bytesToSend;
    return NONE;
}

int fcxTunnelRead(device *handle, uint8_t *bytes, uint32_t bufferLength, uint32_t *bytesReceived,
                  uint32_t *sourceId, uint32_t *destinationId, uint32_t *flags)
{
    if (!handle || !bytes)
        return INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    packet *p = handle->head;
    if (!p) {
        pthread_mutex_unlock(&lock);
        return BUSY;
    }
    if (p->length > bufferLength) {
        pthread_mutex_unlock(&lock);
        return INVALID_PARAMETER;
    }
    handle->head = p->next;
    if (!handle->head)
        handle->tail = NULL;
    pthread_mutex_unlock(&lock);

    memcpy(bytes, p->payload, p->length);
    *bytesReceived = p->length;
    *sourceId = p->source;
    *destinationId = p->destination;
    *flags = p->flags;
    free(p);
    return NONE;
}

int fcxTunnelReset(device *handle)
{
    if (!handle)
        return INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    drop_packets(handle);
    pthread_mutex_unlock(&lock);
    return NONE;
}

int fcxHpsReset(device *handle)
{
    return fcxTunnelReset(handle);
}
