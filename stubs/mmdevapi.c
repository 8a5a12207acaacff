/* Stand-in for Windows' Mmdevapi.dll, the audio engine: process loopback as ProcessAudio's --capture uses it.
   A target's audio is the file <pid>.pcm in the folder that LOOPBACK_AUDIO names, raw PCM in the format that
   Initialize asks for; without the file the target plays nothing. 10 ms packets fall due as the client's clock
   runs, and once the file has ended they come flagged silent. The event handle that SetEventHandle gets is a
   Mono wait handle, which C cannot signal, so it is only kept: the program's 100 ms wait paces its loop.
   The COM objects' vtables follow the order in which the program declares its interfaces. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <uchar.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define AUDCLNT_S_BUFFER_EMPTY ((HRESULT)0x08890001)
#define AUDCLNT_BUFFERFLAGS_SILENT 2

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IClient = {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2}};
static const GUID IID_IOperation = {0x72A22D78, 0xCDE4, 0x431D, {0xB8, 0xCC, 0x84, 0x3A, 0x71, 0x19, 0x9B, 0x6D}};
static const GUID IID_ICapture = {0xC8ADBD64, 0xE71E, 0x48A0, {0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17}};

/* What every object here starts with: its vtable, the one interface it has besides IUnknown, and its count. */
typedef struct Object {
    void **vtable;
    const GUID *iid;
    uint32_t refs;
    void (*destroy)(struct Object *self);
} Object;

static uint32_t add_ref(Object *self) { return __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST); }

static HRESULT query_interface(Object *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, self->iid, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    add_ref(self);
    *out = self;
    return S_OK;
}

static uint32_t release(Object *self)
{
    uint32_t refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (!refs) self->destroy(self);
    return refs;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static void *create(size_t size, void **vtable, const GUID *iid, void (*destroy)(Object *))
{
    Object *self = calloc(1, size);
    self->vtable = vtable; self->iid = iid; self->refs = 1; self->destroy = destroy;
    return self;
}

typedef struct {
    Object object;
    uint32_t pid, rate, align;
    FILE *audio;
    unsigned char *packet;
    void *event;
    int running;
    int64_t started, elapsed; /* nanoseconds: when the clock last started, and how long it ran before */
    uint64_t released;        /* packets handed out and released */
} Client;

/* The activation's operation and the capture client: each holds a reference to the audio client. */
typedef struct { Object object; Client *client; } Part;

typedef struct { uint16_t tag, channels; uint32_t rate, bytes; uint16_t align, bits, extra; } Wave;
typedef struct { int32_t type; uint32_t pid; int32_t mode; } Activation;
typedef struct { uint16_t type, reserved[3]; uint32_t size; void *data; } Variant;
typedef struct { void **vtable; } Completion;

static int64_t now(void)
{
    struct timespec time;
    clock_gettime(CLOCK_MONOTONIC, &time);
    return (int64_t)time.tv_sec * 1000000000 + time.tv_nsec;
}

static void destroy_client(Object *self)
{
    Client *client = (Client *)self;
    if (client->audio) fclose(client->audio);
    free(client->packet);
    free(client);
}

static HRESULT initialize(Client *self, int mode, uint32_t flags, int64_t duration, int64_t period,
                          const Wave *format, void *session)
{
    const char *folder = getenv("LOOPBACK_AUDIO");
    char path[4096];
    self->rate = format->rate; self->align = format->align;
    self->packet = calloc(self->rate / 100, self->align);
    if (folder) {
        snprintf(path, sizeof path, "%s/%u.pcm", folder, self->pid);
        self->audio = fopen(path, "rb");
    }
    return S_OK;
}

static HRESULT start(Client *self) { self->started = now(); self->running = 1; return S_OK; }

static HRESULT stop(Client *self)
{
    if (self->running) self->elapsed += now() - self->started;
    self->running = 0;
    return S_OK;
}

static HRESULT set_event_handle(Client *self, void *event) { self->event = event; return S_OK; }

static void destroy_part(Object *self)
{
    release(&((Part *)self)->client->object);
    free(self);
}

static Part *create_part(void **vtable, const GUID *iid, Client *client)
{
    Part *part = create(sizeof(Part), vtable, iid, destroy_part);
    part->client = client; add_ref(&client->object);
    return part;
}

static void *capture_vtable[];

static HRESULT get_service(Client *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_ICapture, sizeof(GUID))) { *out = NULL; return E_NOINTERFACE; }
    *out = create_part(capture_vtable, &IID_ICapture, self);
    return S_OK;
}

static void *client_vtable[] = {
    query_interface, add_ref, release, initialize, not_implemented, not_implemented, not_implemented,
    not_implemented, not_implemented, not_implemented, start, stop, not_implemented, set_event_handle, get_service
};

/* The frames of the next packet that is due by the client's clock, or 0. */
static HRESULT get_next_packet_size(Part *self, uint32_t *frames)
{
    Client *client = self->client;
    int64_t ran = client->elapsed + (client->running ? now() - client->started : 0);
    *frames = (uint64_t)(ran / 10000000) > client->released ? client->rate / 100 : 0;
    return S_OK;
}

/* The next packet from the target's file, the end of a short last one zeroed; after the file, silent. */
static HRESULT get_buffer(Part *self, unsigned char **data, uint32_t *frames, uint32_t *flags,
                          uint64_t *position, uint64_t *qpc)
{
    Client *client = self->client;
    size_t size, read = 0;
    get_next_packet_size(self, frames);
    if (!*frames) { *data = NULL; *flags = 0; return AUDCLNT_S_BUFFER_EMPTY; }
    size = (size_t)*frames * client->align;
    if (client->audio) read = fread(client->packet, 1, size, client->audio);
    if (read) memset(client->packet + read, 0, size - read);
    *data = client->packet;
    *flags = read ? 0 : AUDCLNT_BUFFERFLAGS_SILENT;
    *position = client->released * *frames;
    *qpc = (uint64_t)now() / 100;
    return S_OK;
}

static HRESULT release_buffer(Part *self, uint32_t frames)
{
    if (frames) self->client->released++;
    return S_OK;
}

static void *capture_vtable[] = { query_interface, add_ref, release, get_buffer, release_buffer, get_next_packet_size };

static HRESULT get_activate_result(Part *self, HRESULT *status, void **instance)
{
    *status = S_OK;
    add_ref(&self->client->object);
    *instance = self->client;
    return S_OK;
}

static void *operation_vtable[] = { query_interface, add_ref, release, get_activate_result };

/* Activates the loopback client of the process that args names, and completes before it returns, on the
   caller's thread. */
HRESULT ActivateAudioInterfaceAsync(const char16_t *device, const GUID *iid, const Variant *args,
                                    Completion *handler, Part **operation)
{
    const char16_t *loopback = u"VAD\\Process_Loopback";
    const Activation *activation = args->data;
    Client *client;
    while (*device && *device == *loopback) device++, loopback++;
    if (*device || *loopback || memcmp(iid, &IID_IClient, sizeof(GUID)) || args->type != 65 ||
        args->size < sizeof(Activation) || activation->type != 1)
        return E_INVALIDARG;
    client = create(sizeof(Client), client_vtable, &IID_IClient, destroy_client);
    client->pid = activation->pid;
    *operation = create_part(operation_vtable, &IID_IOperation, client);
    release(&client->object);
    ((HRESULT (*)(Completion *, Part *))handler->vtable[3])(handler, *operation);
    return S_OK;
}
