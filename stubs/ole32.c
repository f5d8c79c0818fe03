/* Stand-in, not the real thing: COM's CoCreateInstance ("ole32.dll", which Mono loads as
 * libole32.so) and the native IPC component that GplipcNetClass forwards to. Objects that
 * SetName one channel share it through POSIX shared memory, in one process or several.
 * Build: gcc -shared -fPIC -o stubs/libole32.so stubs/ole32.c */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define E_UNEXPECTED ((HRESULT)0x8000FFFF)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CONNECT_E_NOCONNECTION ((HRESULT)0x80040200)

static const GUID CLSID_GplipcNetClass = {0xB55E4240, 0x36E5, 0x451E, {0xA7, 0xDE, 0x61, 0x89, 0x85, 0x4A, 0xDD, 0xF3}};
static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IGplipc = {0x0A98CDB1, 0x3229, 0x11D4, {0xBA, 0xBD, 0x00, 0x50, 0x04, 0x4F, 0x3B, 0x88}};
static const GUID IID_IGplipcEvents = {0x0A98CDB3, 0x3229, 0x11D4, {0xBA, 0xBD, 0x00, 0x50, 0x04, 0x4F, 0x3B, 0x88}};
static const GUID IID_IConnectionPointContainer = {0xB196B284, 0xBAB4, 0x101A, {0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07}};
static const GUID IID_IConnectionPoint = {0xB196B286, 0xBAB4, 0x101A, {0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07}};

/* A slot of the shared channel: EMPTY, FULL, or BUSY while one caller fills or empties it.
 * taken counts the receives, so a sender that waits knows when its value was taken. */
enum { EMPTY, BUSY, FULL };
#define DATA_MAX 4096
typedef struct { int state, taken, size; unsigned char bytes[DATA_MAX]; } Slot;
typedef struct { Slot value, data; } Channel;

/* A COM interface pointer: its vtable, then the object it belongs to. */
typedef struct Gplipc Gplipc;
typedef struct { void *const *vtbl; Gplipc *owner; } Iface;
typedef struct { uint32_t cookie; Iface *sink; } Sink;
struct Gplipc {
    Iface ipc, cpc, cp; /* IGplipc, IConnectionPointContainer, and the connection point */
    int refs;
    WCHAR *name; /* as given, behind its 4-byte byte count, like a BSTR */
    Channel *chan;
    Sink *sinks;
    int nsinks;
    uint32_t cookies;
};

#define CALL(p, slot, type, ...) ((type)((p)->vtbl[slot]))(p, ##__VA_ARGS__)
typedef HRESULT (*QueryFn)(Iface *, const GUID *, Iface **);
typedef uint32_t (*RefFn)(Iface *);

static int same(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof(GUID)); }

static uint32_t add_ref(Iface *self) { return __atomic_add_fetch(&self->owner->refs, 1, __ATOMIC_ACQ_REL); }

static uint32_t release(Iface *self) {
    Gplipc *o = self->owner;
    int left = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_ACQ_REL);
    if (left == 0) {
        for (int i = 0; i < o->nsinks; i++) CALL(o->sinks[i].sink, 2, RefFn);
        if (o->chan) munmap(o->chan, sizeof(Channel));
        free(o->name);
        free(o->sinks);
        free(o);
    }
    return left;
}

/* The component and its container share one identity; the connection point has its own. */
static HRESULT query(Iface *self, const GUID *iid, Iface **out) {
    Gplipc *o = self->owner;
    *out = NULL;
    if (self == &o->cp) {
        if (same(iid, &IID_IUnknown) || same(iid, &IID_IConnectionPoint)) *out = self;
    } else if (same(iid, &IID_IUnknown) || same(iid, &IID_IGplipc)) *out = &o->ipc;
    else if (same(iid, &IID_IConnectionPointContainer)) *out = &o->cpc;
    if (!*out) return E_NOINTERFACE;
    add_ref(*out);
    return 0;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

/* Each channel name maps to one shared memory object: letters and digits as they are, any
 * other character as _ and its four hex digits, so two names never share one. */
static HRESULT set_name(Iface *self, const WCHAR *nome) {
    Gplipc *o = self->owner;
    uint32_t bytes = nome ? ((const uint32_t *)nome)[-1] : 0;
    char path[256] = "/gplipc-";
    size_t at = strlen(path);
    for (uint32_t i = 0; i < bytes / 2; i++) {
        WCHAR c = nome[i];
        int plain = c < 128 && ((c >= '0' && c <= '9') || ((c | 32) >= 'a' && (c | 32) <= 'z'));
        if (at + 6 >= sizeof path) return E_INVALIDARG;
        at += plain ? (size_t)snprintf(path + at, 2, "%c", c) : (size_t)snprintf(path + at, 6, "_%04X", c);
    }
    int fd = shm_open(path, O_RDWR | O_CREAT, 0600);
    if (fd < 0) return E_FAIL;
    Channel *chan = ftruncate(fd, sizeof(Channel)) ? MAP_FAILED
        : mmap(NULL, sizeof(Channel), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    close(fd);
    if (chan == MAP_FAILED) return E_FAIL;
    if (o->chan) munmap(o->chan, sizeof(Channel));
    o->chan = chan;
    free(o->name);
    o->name = malloc(4 + bytes + 2);
    *(uint32_t *)o->name = bytes;
    if (bytes) memcpy(o->name + 2, nome, bytes);
    o->name[2 + bytes / 2] = 0;
    return 0;
}

/* Mono frees a returned string with free() on the pointer less 4. */
static HRESULT get_name(Iface *self, WCHAR **out) {
    Gplipc *o = self->owner;
    if (!o->chan) return E_UNEXPECTED;
    uint32_t bytes = *(uint32_t *)o->name;
    char *copy = malloc(4 + bytes + 2);
    memcpy(copy, o->name, 4 + bytes + 2);
    *out = (WCHAR *)(copy + 4);
    return 0;
}

static void pause_briefly(void) { usleep(1000); }

/* Waits until the slot is empty, fills it and, when attesa is nonzero, waits until it is taken. */
static void put(Slot *slot, short attesa, const void *bytes, int size) {
    int empty = EMPTY;
    while (!__atomic_compare_exchange_n(&slot->state, &empty, BUSY, 0, __ATOMIC_ACQUIRE, __ATOMIC_RELAXED)) {
        empty = EMPTY;
        pause_briefly();
    }
    memcpy(slot->bytes, bytes, size);
    slot->size = size;
    int taken = slot->taken;
    __atomic_store_n(&slot->state, FULL, __ATOMIC_RELEASE);
    while (attesa && __atomic_load_n(&slot->taken, __ATOMIC_ACQUIRE) == taken) pause_briefly();
}

/* Takes what the slot holds, at most size bytes of it, and empties it. Without wait it gives up
 * at once on an empty slot and returns 0. */
static int take(Slot *slot, int wait, void *bytes, int size) {
    int full = FULL;
    while (!__atomic_compare_exchange_n(&slot->state, &full, BUSY, 0, __ATOMIC_ACQUIRE, __ATOMIC_RELAXED)) {
        if (!wait) return 0;
        full = FULL;
        pause_briefly();
    }
    memcpy(bytes, slot->bytes, size < slot->size ? size : slot->size);
    slot->taken++;
    __atomic_store_n(&slot->state, EMPTY, __ATOMIC_RELEASE);
    return 1;
}

static HRESULT send_value(Iface *self, short attesa, int32_t lDato) {
    if (!self->owner->chan) return E_UNEXPECTED;
    put(&self->owner->chan->value, attesa, &lDato, sizeof lDato);
    return 0;
}

static HRESULT wait_value(Iface *self, int32_t *lpDato) {
    if (!self->owner->chan) return E_UNEXPECTED;
    take(&self->owner->chan->value, 1, lpDato, sizeof *lpDato);
    return 0;
}

static HRESULT test_value(Iface *self, int32_t *lpDato, int32_t *result) {
    if (!self->owner->chan) return E_UNEXPECTED;
    *lpDato = 0;
    *result = take(&self->owner->chan->value, 0, lpDato, sizeof *lpDato);
    return 0;
}

static HRESULT send_data(Iface *self, short attesa, const int16_t *dati, int32_t dimensione) {
    if (!self->owner->chan) return E_UNEXPECTED;
    if (dimensione < 0 || dimensione > DATA_MAX) return E_INVALIDARG;
    put(&self->owner->chan->data, attesa, dati, dimensione);
    return 0;
}

static HRESULT wait_data(Iface *self, int16_t *dati, int32_t dimensione) {
    if (!self->owner->chan) return E_UNEXPECTED;
    take(&self->owner->chan->data, 1, dati, dimensione);
    return 0;
}

static HRESULT test_data(Iface *self, int16_t *dati, int32_t dimensione, int32_t *result) {
    if (!self->owner->chan) return E_UNEXPECTED;
    *result = take(&self->owner->chan->data, 0, dati, dimensione);
    return 0;
}

/* Raises OnIpc (slot 7 of the dispatch interface, after IDispatch's four) on every sink while
 * something waits on the channel. The sinks are copied first, so a handler may unsubscribe. */
static HRESULT check(Iface *self) {
    Gplipc *o = self->owner;
    if (!o->chan) return E_UNEXPECTED;
    if (__atomic_load_n(&o->chan->value.state, __ATOMIC_ACQUIRE) != FULL
        && __atomic_load_n(&o->chan->data.state, __ATOMIC_ACQUIRE) != FULL) return 0;
    int count = o->nsinks;
    Sink *sinks = malloc(count * sizeof(Sink) + 1);
    memcpy(sinks, o->sinks, count * sizeof(Sink));
    for (int i = 0; i < count; i++) CALL(sinks[i].sink, 1, RefFn);
    for (int i = 0; i < count; i++) {
        CALL(sinks[i].sink, 7, void (*)(Iface *));
        CALL(sinks[i].sink, 2, RefFn);
    }
    free(sinks);
    return 0;
}

static HRESULT find_connection_point(Iface *self, const GUID *iid, Iface **out) {
    *out = NULL;
    if (!same(iid, &IID_IGplipcEvents)) return CONNECT_E_NOCONNECTION;
    *out = &self->owner->cp;
    add_ref(*out);
    return 0;
}

static HRESULT advise(Iface *self, Iface *unknown, uint32_t *cookie) {
    Gplipc *o = self->owner;
    Iface *sink;
    HRESULT hr = CALL(unknown, 0, QueryFn, &IID_IGplipcEvents, &sink);
    if (hr) return hr;
    o->sinks = realloc(o->sinks, (o->nsinks + 1) * sizeof(Sink));
    o->sinks[o->nsinks].cookie = *cookie = ++o->cookies;
    o->sinks[o->nsinks++].sink = sink;
    return 0;
}

static HRESULT unadvise(Iface *self, uint32_t cookie) {
    Gplipc *o = self->owner;
    for (int i = 0; i < o->nsinks; i++) {
        if (o->sinks[i].cookie != cookie) continue;
        Iface *sink = o->sinks[i].sink;
        memmove(o->sinks + i, o->sinks + i + 1, (--o->nsinks - i) * sizeof(Sink));
        CALL(sink, 2, RefFn);
        return 0;
    }
    return CONNECT_E_NOCONNECTION;
}

static void *const gplipc_vtbl[] = {query, add_ref, release, set_name, get_name, send_value, wait_value,
    test_value, send_data, wait_data, test_data, check};
static void *const container_vtbl[] = {query, add_ref, release, not_implemented, find_connection_point};
static void *const connection_point_vtbl[] = {query, add_ref, release, not_implemented, not_implemented,
    advise, unadvise, not_implemented};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, Iface **out) {
    *out = NULL;
    if (!same(clsid, &CLSID_GplipcNetClass)) return REGDB_E_CLASSNOTREG;
    Gplipc *o = calloc(1, sizeof *o);
    o->ipc = (Iface){gplipc_vtbl, o};
    o->cpc = (Iface){container_vtbl, o};
    o->cp = (Iface){connection_point_vtbl, o};
    o->refs = 1;
    HRESULT hr = query(&o->ipc, iid, out);
    release(&o->ipc);
    return hr;
}
