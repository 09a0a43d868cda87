/* Stands in for winmm's waveOut/waveIn on Linux, as NAudio's WaveOutEvent and WaveInEvent use
   them. One thread per open device moves 10 ms of sound at real-time pace: waveOut appends what
   is played to the WAV file the host names (standin_set_playback), waveIn fills its buffers from
   the microphone WAV file the host names (standin_set_mic; silence when none, or after its end).
   Buffers are completed by setting WHDR_DONE and signalling the device's event through the
   host's callback (standin_set_signal): C code cannot set a .NET event itself. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct WAVEHDR {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct WAVEHDR *lpNext;
    uintptr_t reserved;
} WAVEHDR;

#pragma pack(push, 2)
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec; uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
#pragma pack(pop)

enum { DONE = 1, PREPARED = 2, INQUEUE = 0x10 };
enum { OK = 0, BADDEVICEID = 2, INVALHANDLE = 5, STILLPLAYING = 33, UNPREPARED = 34 };

typedef struct {
    int in, started, quit;
    WAVEFORMATEX fmt;
    void *event;
    WAVEHDR *queue;      /* oldest first, chained through lpNext */
    uint32_t played;     /* bytes of the oldest output buffer already played */
    FILE *mic;
    uint32_t micLeft;    /* bytes left in the microphone file's data chunk */
    int micGen;
    pthread_t thread;
} Dev;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static void (*signal_event)(void *);
static char micPath[4096], outPath[4096];
static int micGen, outGen, outFileGen = -1;
static FILE *out;
static WAVEFORMATEX outFmt;
static uint32_t outBytes;

static void done(Dev *d)
{
    WAVEHDR *h = d->queue;
    d->queue = h->lpNext;
    h->dwFlags = (h->dwFlags & ~INQUEUE) | DONE;
    d->played = 0;
    if (d->event && signal_event) signal_event(d->event);
}

static void put32(uint32_t v, long at) { fseek(out, at, SEEK_SET); fwrite(&v, 4, 1, out); }

/* Starts the playback file over when the host names one or the sound's format changes; otherwise
   a device opened again keeps adding to it. */
static void open_out(const WAVEFORMATEX *f)
{
    if (outFileGen == outGen && (!out || !memcmp(&outFmt, f, 16))) return;
    if (out) fclose(out);
    out = *outPath ? fopen(outPath, "wb") : NULL;
    outFmt = *f; outBytes = 0; outFileGen = outGen;
    if (!out) return;
    fwrite("RIFF\0\0\0\0WAVEfmt \x10\0\0\0", 1, 20, out);
    fwrite(f, 1, 16, out);
    fwrite("data\0\0\0\0", 1, 8, out);
}

static void play(Dev *d, uint32_t n)
{
    open_out(&d->fmt);
    while (n && d->queue) {
        WAVEHDR *h = d->queue;
        uint32_t k = h->dwBufferLength - d->played < n ? h->dwBufferLength - d->played : n;
        if (out) { fseek(out, 0, SEEK_END); fwrite(h->lpData + d->played, 1, k, out); outBytes += k; }
        d->played += k; n -= k;
        if (d->played == h->dwBufferLength) done(d);
    }
    if (out) { put32(36 + outBytes, 4); put32(outBytes, 40); fflush(out); }
}

/* Opens the microphone file afresh each time the host names one; only its data chunk is read,
   and only when it has the format the device was opened with. */
static void open_mic(Dev *d)
{
    char id[4]; uint32_t size; WAVEFORMATEX f = {0};
    if (d->mic) fclose(d->mic);
    d->micGen = micGen; d->micLeft = 0;
    d->mic = *micPath ? fopen(micPath, "rb") : NULL;
    if (!d->mic) return;
    fseek(d->mic, 12, SEEK_SET);
    while (fread(id, 1, 4, d->mic) == 4 && fread(&size, 4, 1, d->mic) == 1) {
        if (!memcmp(id, "data", 4)) { d->micLeft = size; break; }
        if (!memcmp(id, "fmt ", 4)) { fread(&f, 1, 16, d->mic); fseek(d->mic, size - 16 + (size & 1), SEEK_CUR); }
        else fseek(d->mic, size + (size & 1), SEEK_CUR);
    }
    if (f.nChannels != d->fmt.nChannels || f.nSamplesPerSec != d->fmt.nSamplesPerSec || f.wBitsPerSample != d->fmt.wBitsPerSample) {
        fprintf(stderr, "winmm stand-in: %s is not %u Hz %u-bit %u channel(s); recording silence\n", micPath,
                d->fmt.nSamplesPerSec, d->fmt.wBitsPerSample, d->fmt.nChannels);
        d->micLeft = 0;
    }
}

static void record(Dev *d, uint32_t n)
{
    if (d->micGen != micGen) open_mic(d);
    while (n && d->started && d->queue) {
        WAVEHDR *h = d->queue;
        uint32_t k = h->dwBufferLength - h->dwBytesRecorded < n ? h->dwBufferLength - h->dwBytesRecorded : n;
        uint32_t got = d->mic ? (uint32_t)fread(h->lpData + h->dwBytesRecorded, 1, k < d->micLeft ? k : d->micLeft, d->mic) : 0;
        memset(h->lpData + h->dwBytesRecorded + got, 0, k - got);
        d->micLeft -= got; h->dwBytesRecorded += k; n -= k;
        if (h->dwBytesRecorded == h->dwBufferLength) done(d);
    }
}

static void *run(void *p)
{
    Dev *d = p;
    uint32_t chunk = d->fmt.nAvgBytesPerSec / 100 / d->fmt.nBlockAlign * d->fmt.nBlockAlign;
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    pthread_mutex_lock(&mu);
    while (!d->quit) {
        pthread_mutex_unlock(&mu);
        if ((t.tv_nsec += 10000000) >= 1000000000) { t.tv_nsec -= 1000000000; t.tv_sec++; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &t, NULL);
        pthread_mutex_lock(&mu);
        if (d->in) record(d, chunk); else play(d, chunk);
    }
    pthread_mutex_unlock(&mu);
    return NULL;
}

static int open_dev(Dev **ph, const WAVEFORMATEX *fmt, uintptr_t callback, uint32_t flags, int in)
{
    Dev *d = calloc(1, sizeof *d);
    d->in = in;
    d->fmt = *fmt;
    d->event = (flags & 0x70000) == 0x50000 ? (void *)callback : NULL;   /* CALLBACK_EVENT */
    pthread_mutex_lock(&mu);
    if (in) open_mic(d);
    pthread_mutex_unlock(&mu);
    pthread_create(&d->thread, NULL, run, d);
    *ph = d;
    return OK;
}

static int prepare(Dev *d, WAVEHDR *h) { if (!d) return INVALHANDLE; h->dwFlags = (h->dwFlags | PREPARED) & ~DONE; return OK; }

static int unprepare(Dev *d, WAVEHDR *h)
{
    if (!d) return INVALHANDLE;
    if (h->dwFlags & INQUEUE) return STILLPLAYING;
    h->dwFlags &= ~PREPARED;
    return OK;
}

static int add(Dev *d, WAVEHDR *h)
{
    if (!d) return INVALHANDLE;
    if (!(h->dwFlags & PREPARED)) return UNPREPARED;
    pthread_mutex_lock(&mu);
    h->dwFlags = (h->dwFlags | INQUEUE) & ~DONE;
    h->dwBytesRecorded = 0;
    h->lpNext = NULL;
    WAVEHDR **end = &d->queue;
    while (*end) end = &(*end)->lpNext;
    *end = h;
    pthread_mutex_unlock(&mu);
    return OK;
}

/* Returns every queued buffer as done (signalled under the lock, so none comes after). */
static int reset(Dev *d)
{
    if (!d) return INVALHANDLE;
    pthread_mutex_lock(&mu);
    d->started = 0;
    while (d->queue) done(d);
    pthread_mutex_unlock(&mu);
    return OK;
}

/* Never signals: NAudio has already closed the event by now. */
static int close_dev(Dev *d)
{
    if (!d) return INVALHANDLE;
    pthread_mutex_lock(&mu);
    if (d->queue) { pthread_mutex_unlock(&mu); return STILLPLAYING; }
    d->quit = 1;
    pthread_mutex_unlock(&mu);
    pthread_join(d->thread, NULL);
    if (d->mic) fclose(d->mic);
    free(d);
    return OK;
}

int waveOutOpen(Dev **ph, uintptr_t device, const WAVEFORMATEX *fmt, uintptr_t callback, uintptr_t instance, uint32_t flags)
{ (void)device; (void)instance; return open_dev(ph, fmt, callback, flags, 0); }
int waveOutPrepareHeader(Dev *d, WAVEHDR *h, uint32_t size) { (void)size; return prepare(d, h); }
int waveOutUnprepareHeader(Dev *d, WAVEHDR *h, uint32_t size) { (void)size; return unprepare(d, h); }
int waveOutWrite(Dev *d, WAVEHDR *h, uint32_t size) { (void)size; return add(d, h); }
int waveOutReset(Dev *d) { return reset(d); }
int waveOutClose(Dev *d) { return close_dev(d); }

int waveInOpen(Dev **ph, uintptr_t device, const WAVEFORMATEX *fmt, uintptr_t callback, uintptr_t instance, uint32_t flags)
{ (void)device; (void)instance; return open_dev(ph, fmt, callback, flags, 1); }
int waveInPrepareHeader(Dev *d, WAVEHDR *h, uint32_t size) { (void)size; return prepare(d, h); }
int waveInUnprepareHeader(Dev *d, WAVEHDR *h, uint32_t size) { (void)size; return unprepare(d, h); }
int waveInAddBuffer(Dev *d, WAVEHDR *h, uint32_t size) { (void)size; return add(d, h); }
int waveInStart(Dev *d) { if (!d) return INVALHANDLE; pthread_mutex_lock(&mu); d->started = 1; pthread_mutex_unlock(&mu); return OK; }
int waveInReset(Dev *d) { return reset(d); }
int waveInClose(Dev *d) { return close_dev(d); }

/* One microphone: WAVEINCAPS as NAudio marshals it on Linux (szPname is char[32] at offset 8). */
uint32_t waveInGetNumDevs(void) { return 1; }
int waveInGetDevCaps(uintptr_t device, char *caps, uint32_t size)
{
    (void)device;
    memset(caps, 0, size);
    snprintf(caps + 8, 32, "Microphone (WAV file)");
    caps[44] = 1;   /* wChannels */
    return OK;
}

/* Stopping hands back the buffer being filled, partly filled. */
int waveInStop(Dev *d)
{
    if (!d) return INVALHANDLE;
    pthread_mutex_lock(&mu);
    d->started = 0;
    if (d->queue && d->queue->dwBytesRecorded) done(d);
    pthread_mutex_unlock(&mu);
    return OK;
}

/* Host side. */
void standin_set_signal(void (*fn)(void *)) { signal_event = fn; }
void standin_set_mic(const char *path) { pthread_mutex_lock(&mu); snprintf(micPath, sizeof micPath, "%s", path ? path : ""); micGen++; pthread_mutex_unlock(&mu); }
void standin_set_playback(const char *path) { pthread_mutex_lock(&mu); snprintf(outPath, sizeof outPath, "%s", path ? path : ""); outGen++; pthread_mutex_unlock(&mu); }
