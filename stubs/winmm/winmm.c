/*
 * Stand-in for Windows' winmm.dll (the sound-card API), built as libwinmm.so so that Mono
 * resolves [DllImport("winmm.dll")] on a machine without Windows or a sound card.
 * It offers what this library and NAudio 1.10's WaveOut/WaveIn call, with function callbacks:
 * one output and one input device. A worker thread per open device takes each queued buffer at
 * the format's real-time rate, marks it done and calls back WOM_DONE / WIM_DATA.
 * Output bytes are appended to the file named by $WINMM_STANDIN_OUT (if set); input bytes come
 * from the raw file named by $WINMM_STANDIN_IN, looping, or are silence.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_NOTSUPPORTED 8
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10

#define CALLBACK_TYPEMASK 0x70000
#define CALLBACK_FUNCTION 0x30000

#define WOM_OPEN 0x3BB
#define WOM_CLOSE 0x3BC
#define WOM_DONE 0x3BD
#define WIM_OPEN 0x3BE
#define WIM_CLOSE 0x3BF
#define WIM_DATA 0x3C0

#define TIME_BYTES 4
#define MAX_QUEUE 64

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef void (*WAVECALLBACK)(void *handle, uint32_t msg, uintptr_t instance, WAVEHDR *hdr, uintptr_t reserved);

typedef struct device {
    int input;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    WAVEHDR *queue[MAX_QUEUE];
    int count;
    WAVEHDR *current;
    int running;      /* output: not paused; input: started */
    int closing;
    int calling;      /* a WOM_DONE/WIM_DATA callback is running */
    uint32_t bytesPerSecond;
    WAVECALLBACK callback;
    uintptr_t instance;
    uint64_t bytesDone;
    uint32_t volume;
    FILE *out;
    unsigned char *in;
    long inLength, inPosition;
} DEVICE;

static void add_ns(struct timespec *t, double seconds)
{
    long long ns = t->tv_nsec + (long long)(seconds * 1e9);
    t->tv_sec += ns / 1000000000LL;
    t->tv_nsec = ns % 1000000000LL;
}

static void fill_input(DEVICE *d, WAVEHDR *h)
{
    uint32_t i;
    for (i = 0; i < h->dwBufferLength; i++) {
        if (d->in && d->inLength > 0) {
            h->lpData[i] = (char)d->in[d->inPosition];
            d->inPosition = (d->inPosition + 1) % d->inLength;
        } else {
            h->lpData[i] = 0;
        }
    }
}

/*
 * Each callback runs on a thread of its own that ends right after it: a thread that has called
 * into the Mono runtime stays attached to it until it ends, and Mono waits for attached threads
 * at exit, while Windows does not wait for the sound driver's threads.
 */
typedef struct {
    DEVICE *device;
    uint32_t message;
    WAVEHDR *header;
} CALL;

/* the device whose callback this thread runs, so that a reset from inside it does not wait */
static __thread DEVICE *calling_device;

static void *call_back(void *arg)
{
    CALL *call = (CALL *)arg;
    calling_device = call->device;
    call->device->callback(call->device, call->message, call->device->instance, call->header, 0);
    return NULL;
}

static void callback_on_own_thread(DEVICE *d, uint32_t message, WAVEHDR *h)
{
    CALL call = { d, message, h };
    pthread_t thread;
    if (pthread_create(&thread, NULL, call_back, &call) == 0)
        pthread_join(thread, NULL);
}

static void *worker(void *arg)
{
    DEVICE *d = (DEVICE *)arg;
    struct timespec due;
    int late = 1;
    pthread_mutex_lock(&d->lock);
    for (;;) {
        while (!d->closing && (d->count == 0 || !d->running)) {
            late = 1;
            pthread_cond_wait(&d->wake, &d->lock);
        }
        if (d->closing)
            break;
        WAVEHDR *h = d->queue[0];
        memmove(d->queue, d->queue + 1, (size_t)(d->count - 1) * sizeof(WAVEHDR *));
        d->count--;
        d->current = h;
        if (d->input)
            fill_input(d, h);
        else if (d->out) {
            fwrite(h->lpData, 1, h->dwBufferLength, d->out);
            fflush(d->out);
        }
        if (late)
            clock_gettime(CLOCK_MONOTONIC, &due);
        late = 0;
        add_ns(&due, d->bytesPerSecond ? (double)h->dwBufferLength / d->bytesPerSecond : 0);
        /* the buffer takes its real time; reset or close ends the wait early */
        while (d->current == h && !d->closing) {
            struct timespec now;
            clock_gettime(CLOCK_MONOTONIC, &now);
            if (now.tv_sec > due.tv_sec || (now.tv_sec == due.tv_sec && now.tv_nsec >= due.tv_nsec))
                break;
            struct timespec until;
            clock_gettime(CLOCK_REALTIME, &until);
            long long left = (due.tv_sec - now.tv_sec) * 1000000000LL + (due.tv_nsec - now.tv_nsec);
            add_ns(&until, left / 1e9);
            pthread_cond_timedwait(&d->wake, &d->lock, &until);
        }
        if (d->current != h || d->closing)
            continue;
        d->current = NULL;
        d->bytesDone += h->dwBufferLength;
        if (d->input)
            h->dwBytesRecorded = h->dwBufferLength;
        h->dwFlags = (h->dwFlags | WHDR_DONE) & ~WHDR_INQUEUE;
        d->calling = 1;
        pthread_mutex_unlock(&d->lock);
        callback_on_own_thread(d, d->input ? WIM_DATA : WOM_DONE, h);
        pthread_mutex_lock(&d->lock);
        d->calling = 0;
        pthread_cond_broadcast(&d->wake);
    }
    pthread_mutex_unlock(&d->lock);
    /* the thread owns the device once it is closed */
    if (d->out)
        fclose(d->out);
    free(d->in);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return NULL;
}

static uint32_t open_device(DEVICE **handle, intptr_t id, const WAVEFORMATEX *format,
                            WAVECALLBACK callback, uintptr_t instance, uint32_t flags, int input)
{
    if (id != 0 && id != -1)
        return MMSYSERR_BADDEVICEID;
    if ((flags & CALLBACK_TYPEMASK) != CALLBACK_FUNCTION || callback == NULL)
        return MMSYSERR_NOTSUPPORTED;
    DEVICE *d = (DEVICE *)calloc(1, sizeof(DEVICE));
    if (!d)
        return MMSYSERR_NOMEM;
    d->input = input;
    d->callback = callback;
    d->instance = instance;
    d->bytesPerSecond = format->nAvgBytesPerSec;
    d->running = !input;
    d->volume = 0xFFFFFFFF;
    const char *path = getenv(input ? "WINMM_STANDIN_IN" : "WINMM_STANDIN_OUT");
    if (path && *path) {
        if (!input)
            d->out = fopen(path, "ab");
        else {
            FILE *f = fopen(path, "rb");
            if (f) {
                fseek(f, 0, SEEK_END);
                d->inLength = ftell(f);
                fseek(f, 0, SEEK_SET);
                d->in = (unsigned char *)malloc(d->inLength > 0 ? (size_t)d->inLength : 1);
                if (d->inLength > 0 && fread(d->in, 1, (size_t)d->inLength, f) != (size_t)d->inLength)
                    d->inLength = 0;
                fclose(f);
            }
        }
    }
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    pthread_t thread;
    if (pthread_create(&thread, NULL, worker, d) != 0) {
        free(d->in);
        if (d->out)
            fclose(d->out);
        free(d);
        return MMSYSERR_NOMEM;
    }
    pthread_detach(thread);
    *handle = d;
    callback(d, input ? WIM_OPEN : WOM_OPEN, instance, NULL, 0);
    return MMSYSERR_NOERROR;
}

/* Waits, with the lock held, until no callback runs, so that the caller does not free buffers
 * under it; from inside the callback it does not wait, and after half a second it gives up, so
 * that a callback that cannot run (its caller holds a lock it needs, or the runtime is unloading)
 * does not hang the caller. */
static void wait_for_callback(DEVICE *d)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    add_ns(&until, 0.5);
    while (d->calling && calling_device != d)
        if (pthread_cond_timedwait(&d->wake, &d->lock, &until) == ETIMEDOUT)
            break;
}

static uint32_t close_device(DEVICE *d)
{
    if (!d)
        return MMSYSERR_INVALHANDLE;
    WAVECALLBACK callback = d->callback;
    uintptr_t instance = d->instance;
    int input = d->input;
    pthread_mutex_lock(&d->lock);
    wait_for_callback(d);
    d->closing = 1;
    d->count = 0;
    d->current = NULL;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    callback(d, input ? WIM_CLOSE : WOM_CLOSE, instance, NULL, 0);
    return MMSYSERR_NOERROR;
}

/* Returns every queued buffer as done, without callbacks. */
static uint32_t reset_device(DEVICE *d)
{
    int i;
    if (!d)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    wait_for_callback(d);
    for (i = 0; i < d->count; i++)
        d->queue[i]->dwFlags = (d->queue[i]->dwFlags | WHDR_DONE) & ~WHDR_INQUEUE;
    if (d->current)
        d->current->dwFlags = (d->current->dwFlags | WHDR_DONE) & ~WHDR_INQUEUE;
    d->count = 0;
    d->current = NULL;
    d->bytesDone = 0;
    if (d->input)
        d->running = 0;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

static uint32_t queue_buffer(DEVICE *d, WAVEHDR *h)
{
    if (!d)
        return MMSYSERR_INVALHANDLE;
    if (!(h->dwFlags & WHDR_PREPARED))
        return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->lock);
    if (d->count == MAX_QUEUE) {
        pthread_mutex_unlock(&d->lock);
        return MMSYSERR_NOMEM;
    }
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    if (d->input)
        h->dwBytesRecorded = 0;
    d->queue[d->count++] = h;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

static uint32_t set_running(DEVICE *d, int running)
{
    if (!d)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->running = running;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

static uint32_t prepare(WAVEHDR *h)
{
    h->dwFlags = (h->dwFlags | WHDR_PREPARED) & ~WHDR_DONE;
    return MMSYSERR_NOERROR;
}

static uint32_t unprepare(WAVEHDR *h)
{
    if (h->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

static void write_name(void *caps, int size, int unicodeSize, const char *name)
{
    /* the 32-character product name follows the ids and the driver version */
    char *p = (char *)caps + 8;
    int i;
    if (size >= unicodeSize) {
        for (i = 0; name[i] && i < 31; i++) {
            p[2 * i] = name[i];
            p[2 * i + 1] = 0;
        }
    } else {
        strncpy(p, name, 31);
    }
}

/* FOURCC of the first four characters, padded with spaces (flags are ignored). */
int32_t mmioStringToFOURCC(const char *s, uint32_t flags)
{
    unsigned char c[4] = { ' ', ' ', ' ', ' ' };
    int i;
    (void)flags;
    for (i = 0; i < 4 && s && s[i]; i++)
        c[i] = (unsigned char)s[i];
    return (int32_t)(c[0] | (c[1] << 8) | (c[2] << 16) | ((uint32_t)c[3] << 24));
}

int32_t waveOutGetNumDevs(void) { return 1; }
int32_t waveInGetNumDevs(void) { return 1; }

/* WAVEOUTCAPS2: ids, version, name[32], formats, channels, reserved, support, three GUIDs */
uint32_t waveOutGetDevCaps(intptr_t id, void *caps, int32_t size)
{
    if (id != 0 && id != -1)
        return MMSYSERR_BADDEVICEID;
    memset(caps, 0, (size_t)size);
    int unicode = size >= 132;
    char *p = (char *)caps + 8 + (unicode ? 64 : 32);
    write_name(caps, size, 132, "Stand-in Speakers");
    *(uint32_t *)p = 0xFFFFF;              /* every standard format */
    *(uint16_t *)(p + 4) = 2;              /* channels */
    *(uint32_t *)(p + 8) = 0x4 | 0x8;      /* volume, left-right volume */
    return MMSYSERR_NOERROR;
}

/* WAVEINCAPS2: ids, version, name[32], formats, channels, reserved, three GUIDs */
uint32_t waveInGetDevCaps(intptr_t id, void *caps, int32_t size)
{
    if (id != 0 && id != -1)
        return MMSYSERR_BADDEVICEID;
    memset(caps, 0, (size_t)size);
    int unicode = size >= 128;
    char *p = (char *)caps + 8 + (unicode ? 64 : 32);
    write_name(caps, size, 128, "Stand-in Microphone");
    *(uint32_t *)p = 0xFFFFF;
    *(uint16_t *)(p + 4) = 2;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutOpen(DEVICE **h, intptr_t id, const WAVEFORMATEX *f, WAVECALLBACK cb, uintptr_t inst, uint32_t flags)
{
    return open_device(h, id, f, cb, inst, flags, 0);
}

uint32_t waveInOpen(DEVICE **h, intptr_t id, const WAVEFORMATEX *f, WAVECALLBACK cb, uintptr_t inst, uint32_t flags)
{
    return open_device(h, id, f, cb, inst, flags, 1);
}

uint32_t waveOutClose(DEVICE *d) { return close_device(d); }
uint32_t waveInClose(DEVICE *d) { return close_device(d); }
uint32_t waveOutPrepareHeader(DEVICE *d, WAVEHDR *h, int32_t size) { (void)d; (void)size; return prepare(h); }
uint32_t waveInPrepareHeader(DEVICE *d, WAVEHDR *h, int32_t size) { (void)d; (void)size; return prepare(h); }
uint32_t waveOutUnprepareHeader(DEVICE *d, WAVEHDR *h, int32_t size) { (void)d; (void)size; return unprepare(h); }
uint32_t waveInUnprepareHeader(DEVICE *d, WAVEHDR *h, int32_t size) { (void)d; (void)size; return unprepare(h); }
uint32_t waveOutWrite(DEVICE *d, WAVEHDR *h, int32_t size) { (void)size; return queue_buffer(d, h); }
uint32_t waveInAddBuffer(DEVICE *d, WAVEHDR *h, int32_t size) { (void)size; return queue_buffer(d, h); }
uint32_t waveOutReset(DEVICE *d) { return reset_device(d); }
uint32_t waveInReset(DEVICE *d) { return reset_device(d); }
uint32_t waveOutPause(DEVICE *d) { return set_running(d, 0); }
uint32_t waveOutRestart(DEVICE *d) { return set_running(d, 1); }
uint32_t waveInStart(DEVICE *d) { return set_running(d, 1); }
uint32_t waveInStop(DEVICE *d) { return set_running(d, 0); }

uint32_t waveOutGetPosition(DEVICE *d, uint32_t *mmtime, int32_t size)
{
    (void)size;
    if (!d)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    mmtime[0] = TIME_BYTES;
    mmtime[1] = (uint32_t)d->bytesDone;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutSetVolume(DEVICE *d, uint32_t volume)
{
    if (!d)
        return MMSYSERR_INVALHANDLE;
    d->volume = volume;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutGetVolume(DEVICE *d, uint32_t *volume)
{
    if (!d)
        return MMSYSERR_INVALHANDLE;
    *volume = d->volume;
    return MMSYSERR_NOERROR;
}
