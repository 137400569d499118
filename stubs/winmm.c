/* Stand-in for the Windows sound device (winmm.dll) off Windows: the microphone is the 16 kHz 16-bit mono PCM WAV named by STUB_MICROPHONE, captured in real time, then silence. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 0x10u
#define MMSYSERR_BADDEVICEID 2u
#define MMSYSERR_INVALHANDLE 5u
#define WAVERR_BADFORMAT 32u

typedef struct { uint16_t tag, channels; uint32_t rate, bytes; uint16_t align, bits, extra; } WaveFormat;
typedef struct WaveHeader { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct WaveHeader *next; uintptr_t reserved; } WaveHeader;

typedef struct {
    FILE *file;
    long left; /* bytes of the data chunk not yet captured */
    WaveHeader *queue;
    pthread_mutex_t lock;
    pthread_cond_t added;
    pthread_t thread;
    int running;
} Device;

static uint32_t u32(const unsigned char *b) { return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24; }

/* Finds the data chunk of a 16 kHz 16-bit mono PCM WAV; its length, or -1 for any other file. */
static long open_data(FILE *file)
{
    unsigned char head[12], chunk[8], format[16];
    int good = 0;
    if (fread(head, 1, 12, file) != 12 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "WAVE", 4)) return -1;
    while (fread(chunk, 1, 8, file) == 8) {
        long size = u32(chunk + 4);
        if (!memcmp(chunk, "data", 4)) return good ? size : -1;
        if (!memcmp(chunk, "fmt ", 4) && size >= 16) {
            if (fread(format, 1, 16, file) != 16) return -1;
            good = format[0] == 1 && format[1] == 0 && format[2] == 1 && format[3] == 0 && u32(format + 4) == 16000 && format[14] == 16 && format[15] == 0;
            size -= 16;
        }
        if (fseek(file, size + (size & 1), SEEK_CUR)) return -1;
    }
    return -1;
}

uint32_t waveInOpen(Device **handle, uint32_t id, const WaveFormat *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)id; (void)callback; (void)instance; (void)flags;
    const char *path = getenv("STUB_MICROPHONE");
    FILE *file = path && *path ? fopen(path, "rb") : NULL;
    if (!file) return MMSYSERR_BADDEVICEID;
    long left = open_data(file);
    if (left < 0 || format->tag != 1 || format->channels != 1 || format->rate != 16000 || format->bits != 16) {
        fclose(file);
        return WAVERR_BADFORMAT;
    }
    Device *device = calloc(1, sizeof *device);
    device->file = file;
    device->left = left;
    pthread_mutex_init(&device->lock, NULL);
    pthread_cond_init(&device->added, NULL);
    *handle = device;
    return 0;
}

uint32_t waveInPrepareHeader(Device *device, WaveHeader *header, uint32_t size)
{
    (void)size;
    if (!device) return MMSYSERR_INVALHANDLE;
    header->flags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveInUnprepareHeader(Device *device, WaveHeader *header, uint32_t size)
{
    (void)size;
    if (!device) return MMSYSERR_INVALHANDLE;
    header->flags &= ~WHDR_PREPARED;
    return 0;
}

uint32_t waveInAddBuffer(Device *device, WaveHeader *header, uint32_t size)
{
    (void)size;
    if (!device) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&device->lock);
    header->flags = (header->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    header->next = NULL;
    WaveHeader **last = &device->queue;
    while (*last) last = &(*last)->next;
    *last = header;
    pthread_cond_signal(&device->added);
    pthread_mutex_unlock(&device->lock);
    return 0;
}

static void add_time(struct timespec *at, uint32_t bytes)
{
    long long nanoseconds = at->tv_nsec + bytes * 1000000000LL / 32000;
    at->tv_sec += nanoseconds / 1000000000;
    at->tv_nsec = nanoseconds % 1000000000;
}

/* Fills the queued buffers in order, each taking as long as the audio it holds. */
static void *capture(void *argument)
{
    Device *device = argument;
    struct timespec due;
    clock_gettime(CLOCK_MONOTONIC, &due);
    pthread_mutex_lock(&device->lock);
    while (device->running) {
        WaveHeader *header = device->queue;
        if (!header) {
            pthread_cond_wait(&device->added, &device->lock);
            continue;
        }
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (now.tv_sec > due.tv_sec || (now.tv_sec == due.tv_sec && now.tv_nsec > due.tv_nsec)) due = now;
        add_time(&due, header->length);
        pthread_mutex_unlock(&device->lock);
        size_t read = device->left > 0 ? fread(header->data, 1, header->length < device->left ? header->length : device->left, device->file) : 0;
        device->left -= read;
        memset(header->data + read, 0, header->length - read);
        while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL)) { }
        pthread_mutex_lock(&device->lock);
        if (!device->running || device->queue != header) break;
        device->queue = header->next;
        header->recorded = header->length;
        __sync_synchronize();
        header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    pthread_mutex_unlock(&device->lock);
    return NULL;
}

uint32_t waveInStart(Device *device)
{
    if (!device) return MMSYSERR_INVALHANDLE;
    if (device->running) return 0;
    device->running = 1;
    if (pthread_create(&device->thread, NULL, capture, device)) {
        device->running = 0;
        return MMSYSERR_INVALHANDLE;
    }
    return 0;
}

uint32_t waveInStop(Device *device)
{
    if (!device) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&device->lock);
    int running = device->running;
    device->running = 0;
    pthread_cond_signal(&device->added);
    pthread_mutex_unlock(&device->lock);
    if (running) pthread_join(device->thread, NULL);
    return 0;
}

uint32_t waveInReset(Device *device)
{
    if (waveInStop(device)) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&device->lock);
    for (WaveHeader *header = device->queue; header; header = header->next) {
        header->recorded = 0;
        header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    device->queue = NULL;
    pthread_mutex_unlock(&device->lock);
    return 0;
}

uint32_t waveInClose(Device *device)
{
    if (waveInReset(device)) return MMSYSERR_INVALHANDLE;
    fclose(device->file);
    pthread_mutex_destroy(&device->lock);
    pthread_cond_destroy(&device->added);
    free(device);
    return 0;
}
