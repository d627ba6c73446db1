/*
 * Stand-in for the vendor's native D-Bus adapter driver DBusDrv.dll (imported by
 * 002_DBus/src/Dorravel/Pellelix/DBusWrapper/DBusDrv.cs), built as libDBusDrv.so and mapped for
 * Mono by DBus.dll.config. It exports the functions DBusDevice calls, with the layouts DBusDrv.cs
 * declares, and plays the adapter (ports COM3 and USB1 on one bus) and the DOA door modules on the
 * bus: DOA 1 at 0x83 (131) and DOA 2 at 0x84 (132). Which modules are attached is read from the
 * environment variable DBUSDRV_DOA when the bus powers up (first port opened): "1" (default), "2",
 * "12", or "0" for none.
 *
 * A module, until it is first addressed, sends its init request (01 01 node 00 00 node 50) every
 * 200 ms. Frames to it are taken by length, as DBusHandler builds them: 7 bytes store a parameter
 * (bytes 3-6 under the key of bytes 0-2), 3 bytes read one back (answer: key and the stored value),
 * 13 bytes write the serial number into the ID string; 4, 6, 5 and 7 bytes step the start-up
 * handshake (appliance type, init response, door status subscription answered, exchanged data),
 * answered by the subscriptions and door status InitSequence waits for. Broadcasts naming the
 * module in byte 2 ask for its identity (FF 00 node) or read its ID string (F0 00 node 32 FC 00/10).
 * A frame names its target as the partner that acknowledged it.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint32_t u32;

enum { OK = 0, NO_FRAME = 1, INVALID_ARGUMENT = 0x1000, INVALID_HANDLE = 0x1002,
       PORT_NOT_FOUND = 0x2000, PORT_LOCKED = 0x2001 };
enum { ACK_OK = 10, ERROR_TIMEOUT = 0x10, ALL_VALID = 0x1F, OBSERVER = 0x100 };

typedef struct { u32 size, flags, target, ackType, ackPartner, messageSize, checksum; } FrameInfo;
typedef struct { FrameInfo info; uint8_t message[256]; u32 timestampFrame, timestampAck; } BufferEntry;
typedef void (*Callback)(u32 portHandle, BufferEntry *entry, u32 userData);
typedef struct { u32 size; char text[64]; u32 locked; int32_t id; } PortInfo;

typedef struct { u32 target, length, time; uint8_t data[256]; } Frame;

#define QUEUE 64
typedef struct {
    const char *name;
    int32_t id;
    int open, stop, hasCurrent, head, count;
    u32 partner, userData;
    Callback onSend, onReceive;
    Frame queue[QUEUE], current;
    pthread_t thread;
} Port;

#define PARAMS 64
typedef struct {
    uint8_t address, door;
    int attached, addressed, step, params;
    long nextInit;
    uint8_t keys[PARAMS][3], values[PARAMS][4];
    char idHigh[34], idLow[29];
} Node;

static Port ports[] = { { .name = "COM3", .id = 3 }, { .name = "USB1", .id = 0x101 } };
#define PORTS ((int)(sizeof ports / sizeof ports[0]))
static Node nodes[2];
static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static long powerUp;

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000L;
}

static Port *port_of(u32 handle)
{
    return handle >= 1 && handle <= (u32)PORTS && ports[handle - 1].open ? &ports[handle - 1] : NULL;
}

/* Puts a frame on the bus: every open port but the sender whose receive filter takes it. */
static void bus(const Port *sender, u32 target, const uint8_t *data, u32 length)
{
    for (int i = 0; i < PORTS; i++) {
        Port *p = &ports[i];
        if (!p->open || p == sender || p->count == QUEUE)
            continue;
        if (p->partner != OBSERVER && target != 0 && target != p->partner)
            continue;
        Frame *f = &p->queue[(p->head + p->count++) % QUEUE];
        f->target = target;
        f->length = length;
        f->time = (u32)((now_ms() - powerUp) * 1000);
        memcpy(f->data, data, length);
    }
    pthread_cond_broadcast(&wake);
}

/* A module's frames go to every port, addressed to all. */
static void answer(const uint8_t *data, u32 length)
{
    bus(NULL, 0, data, length);
}

static void subscribe(Node *n, uint8_t high, uint8_t low)
{
    uint8_t m[6] = { 0x01, 0x04, n->address, 0x00, high, low };
    answer(m, sizeof m);
}

static void power_up(void)
{
    const char *doa = getenv("DBUSDRV_DOA");
    if (doa == NULL)
        doa = "1";
    memset(nodes, 0, sizeof nodes);
    powerUp = now_ms();
    for (int i = 0; i < 2; i++) {
        Node *n = &nodes[i];
        n->address = (uint8_t)(0x83 + i);
        n->attached = strchr(doa, '1' + i) != NULL;
        n->nextInit = powerUp;
        memcpy(n->idHigh, "ID: 9001234567 2020-01-31 V02.00A", 33);
        memcpy(n->idLow, "Serial number:    1234506789", 28);
    }
}

static uint8_t *parameter(Node *n, const uint8_t *key, int create)
{
    for (int i = 0; i < n->params; i++)
        if (memcmp(n->keys[i], key, 3) == 0)
            return n->values[i];
    if (!create || n->params == PARAMS)
        return NULL;
    memcpy(n->keys[n->params], key, 3);
    return n->values[n->params++];
}

/* A module takes a frame addressed to it. */
static void node_frame(Node *n, const uint8_t *d, u32 length)
{
    uint8_t base = n->address == 0x83 ? 0x00 : 0x10;
    n->addressed = 1;
    if (length >= 3 && d[0] == 0xFF && d[1] == 0x00) {
        uint8_t m[6] = { 0xFF, 0x00, n->address, 0x32, 0xFC, 0x00 };
        answer(m, sizeof m);
        return;
    }
    if (length >= 6 && d[0] == 0xF0 && d[1] == 0x00) {
        uint8_t m[6 + 33];
        const char *text = d[5] == 0x10 ? n->idLow : n->idHigh;
        u32 size = d[5] == 0x10 ? 28 : 33;
        memcpy(m, d, 6);
        m[2] = n->address;
        memcpy(m + 6, text, size);
        answer(m, 6 + size);
        return;
    }
    /* 7 bytes with the value 01 00 00 00 read from DORRAVEL: answered as a 3-byte read, nothing stored */
    switch (length == 7 && d[3] == 0x01 && d[4] == 0 && d[5] == 0 && d[6] == 0 ? 3 : length) {
    case 3: {
        uint8_t m[7] = { d[0], d[1], d[2] };
        uint8_t *value = parameter(n, d, 0);
        if (value != NULL)
            memcpy(m + 3, value, 4);
        answer(m, sizeof m);
        break;
    }
    case 4: /* appliance type: DOA 1 serves door 1 unless the type is SDF (1) or IWD (2) */
        n->door = n->address == 0x83 && d[2] != 1 && d[2] != 2;
        n->step = 1;
        break;
    case 6: /* init response */
        if (n->step == 1) {
            subscribe(n, 0x10, n->door);
            n->step = 2;
        }
        break;
    case 5: { /* door status subscription answered: door closed, then the status subscription */
        if (n->step != 2)
            break;
        uint8_t m[7] = { 0x01, 0x06, n->address, 0x00, 0x10, n->door, 0x00 };
        answer(m, sizeof m);
        subscribe(n, 0x29, base);
        n->step = 3;
        break;
    }
    case 7: { /* parameter write; in the handshake also status, trigger, force and duration */
        uint8_t *value = parameter(n, d, 1);
        if (value != NULL)
            memcpy(value, d + 3, 4);
        if (n->step >= 3 && n->step <= 5)
            subscribe(n, 0x29, (uint8_t)(base + n->step - 2));
        if (n->step >= 3 && n->step <= 6)
            n->step++;
        break;
    }
    case 13: /* serial number: ten ASCII characters into the ID string */
        memcpy(n->idLow + 18, d + 3, 10);
        break;
    }
}

static void *receive_thread(void *arg)
{
    Port *p = arg;
    u32 handle = (u32)(p - ports) + 1;
    pthread_mutex_lock(&mutex);
    while (!p->stop) {
        long t = now_ms();
        for (int i = 0; i < 2; i++) {
            Node *n = &nodes[i];
            if (n->attached && !n->addressed && t >= n->nextInit) {
                uint8_t m[7] = { 0x01, 0x01, n->address, 0x00, 0x00, n->address, 0x50 };
                n->nextInit = t + 200;
                answer(m, sizeof m);
            }
        }
        if (p->onReceive != NULL && p->count > 0) {
            BufferEntry entry;
            Callback callback = p->onReceive;
            u32 userData = p->userData;
            p->current = p->queue[p->head];
            p->head = (p->head + 1) % QUEUE;
            p->count--;
            p->hasCurrent = 1;
            memset(&entry, 0, sizeof entry);
            entry.info = (FrameInfo){ sizeof(FrameInfo), ALL_VALID, p->current.target, ACK_OK,
                                      p->current.target, p->current.length, 0 };
            memcpy(entry.message, p->current.data, p->current.length);
            entry.timestampFrame = entry.timestampAck = p->current.time;
            pthread_mutex_unlock(&mutex);
            callback(handle, &entry, userData);
            pthread_mutex_lock(&mutex);
            continue;
        }
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_nsec += 20000000L;
        if (until.tv_nsec >= 1000000000L) {
            until.tv_sec++;
            until.tv_nsec -= 1000000000L;
        }
        pthread_cond_timedwait(&wake, &mutex, &until);
    }
    pthread_mutex_unlock(&mutex);
    return NULL;
}

u32 dbusGetApiVersion(u32 *version)
{
    *version = 0x0200;
    return OK;
}

u32 dbusGetVersion(u32 *major, u32 *minor, u32 *build)
{
    *major = 1;
    *minor = 0;
    *build = 0;
    return OK;
}

u32 dbusGetAvailablePortCount(u32 *count)
{
    *count = PORTS;
    return OK;
}

u32 dbusGetAvailablePort(u32 index, PortInfo *info)
{
    if (index >= (u32)PORTS)
        return INVALID_ARGUMENT;
    memset(info->text, 0, sizeof info->text);
    strcpy(info->text, ports[index].name);
    info->locked = 0;
    info->id = ports[index].id;
    return OK;
}

u32 dbusOpenPort(int32_t id, u32 partner, u32 flags, u32 *handle)
{
    (void)flags;
    pthread_mutex_lock(&mutex);
    int i = 0, anyOpen = 0;
    while (i < PORTS && ports[i].id != id)
        i++;
    for (int j = 0; j < PORTS; j++)
        anyOpen |= ports[j].open;
    u32 result = i == PORTS ? PORT_NOT_FOUND : ports[i].open ? PORT_LOCKED : OK;
    if (result == OK) {
        Port *p = &ports[i];
        if (!anyOpen)
            power_up();
        p->open = 1;
        p->stop = p->hasCurrent = p->head = p->count = 0;
        p->partner = partner;
        p->onSend = p->onReceive = NULL;
        *handle = (u32)i + 1;
        pthread_create(&p->thread, NULL, receive_thread, p);
    }
    pthread_mutex_unlock(&mutex);
    return result;
}

u32 dbusClosePort(u32 handle)
{
    pthread_mutex_lock(&mutex);
    Port *p = port_of(handle);
    if (p == NULL) {
        pthread_mutex_unlock(&mutex);
        return INVALID_HANDLE;
    }
    p->stop = 1;
    pthread_cond_broadcast(&wake);
    pthread_mutex_unlock(&mutex);
    pthread_join(p->thread, NULL);
    pthread_mutex_lock(&mutex);
    p->open = 0;
    pthread_mutex_unlock(&mutex);
    return OK;
}

u32 dbusSetCallback(u32 handle, Callback onSend, Callback onReceive, u32 userData)
{
    pthread_mutex_lock(&mutex);
    Port *p = port_of(handle);
    if (p != NULL) {
        p->onSend = onSend;
        p->onReceive = onReceive;
        p->userData = userData;
        pthread_cond_broadcast(&wake);
    }
    pthread_mutex_unlock(&mutex);
    return p != NULL ? OK : INVALID_HANDLE;
}

u32 dbusSendFrame(u32 handle, u32 target, const uint8_t *data, u32 size)
{
    pthread_mutex_lock(&mutex);
    Port *p = port_of(handle);
    if (p == NULL || size == 0 || size > 256) {
        pthread_mutex_unlock(&mutex);
        return p == NULL ? INVALID_HANDLE : INVALID_ARGUMENT;
    }
    bus(p, target, data, size);
    u32 acked = 0;
    for (int i = 0; i < 2; i++) {
        Node *n = &nodes[i];
        if (n->attached && (target == n->address || (target == 0 && size >= 3 && data[2] == n->address))) {
            acked = target != 0;
            node_frame(n, data, size);
        }
    }
    Callback callback = p->onSend;
    u32 userData = p->userData;
    BufferEntry entry;
    memset(&entry, 0, sizeof entry);
    entry.info = (FrameInfo){ sizeof(FrameInfo), ALL_VALID, target, acked || target == 0 ? ACK_OK : ERROR_TIMEOUT,
                              target, size, 0 };
    entry.timestampFrame = entry.timestampAck = (u32)((now_ms() - powerUp) * 1000);
    pthread_mutex_unlock(&mutex);
    if (callback != NULL)
        callback(handle, &entry, userData);
    return OK;
}

u32 dbusGetFrameInfo(u32 handle, FrameInfo *info)
{
    pthread_mutex_lock(&mutex);
    Port *p = port_of(handle);
    u32 result = p == NULL ? INVALID_HANDLE : p->count == 0 ? NO_FRAME : OK;
    if (result == OK) {
        p->current = p->queue[p->head];
        p->head = (p->head + 1) % QUEUE;
        p->count--;
        p->hasCurrent = 1;
        *info = (FrameInfo){ sizeof(FrameInfo), ALL_VALID, p->current.target, ACK_OK, p->current.target,
                             p->current.length, 0 };
    }
    pthread_mutex_unlock(&mutex);
    return result;
}

u32 dbusGetFrameData(u32 handle, uint8_t *buffer, u32 size, u32 *copied)
{
    pthread_mutex_lock(&mutex);
    Port *p = port_of(handle);
    u32 result = p == NULL ? INVALID_HANDLE : !p->hasCurrent ? NO_FRAME : OK;
    if (result == OK) {
        *copied = size < p->current.length ? size : p->current.length;
        memcpy(buffer, p->current.data, *copied);
        p->hasCurrent = 0;
    }
    pthread_mutex_unlock(&mutex);
    return result;
}

u32 dbusAbortTransmission(u32 handle)
{
    return port_of(handle) != NULL ? OK : INVALID_HANDLE;
}

u32 dbusGetPortState(u32 handle, u32 *state)
{
    *state = 1; /* idle: every frame is sent at once */
    return port_of(handle) != NULL ? OK : INVALID_HANDLE;
}

u32 dbusSetSendRetry(u32 handle, u32 retry)
{
    (void)retry;
    return port_of(handle) != NULL ? OK : INVALID_HANDLE;
}

u32 dbusGetPortHandle(u32 handle, u32 *systemHandle)
{
    *systemHandle = handle;
    return port_of(handle) != NULL ? OK : INVALID_HANDLE;
}
