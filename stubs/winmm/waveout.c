/*
 * waveout.c: a stand-in output device for the waveOut functions of Windows'
 * winmm.dll, for machines that have no winmm.dll and no sound device.  Only
 * the functions that Zentelix.WaveformAudio calls are here, each with the
 * signature of its DllImport declaration.
 *
 * As a real device does, waveOutWrite returns at once, and the device plays
 * the buffer on a thread of its own for as long as the sound lasts.  When
 * that time has passed, the thread reads the caller's buffer, says on
 * standard error what it played (channels, rate, bits, bytes), appends the
 * bytes to the file that the environment variable WAVEOUT_FILE names, if any,
 * and sets WHDR_DONE in the caller's header.  waveOutReset stops it before
 * that: nothing is played and the header is marked done.  Until then the
 * device keeps the addresses of the caller's header and buffer, and
 * waveOutUnprepareHeader and waveOutClose answer WAVERR_STILLPLAYING.
 *
 * Built with gcc, together with mmio.c, into libwinmm.so.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define WHDR_DONE            0x00000001
#define WHDR_PREPARED        0x00000002
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM       7
#define MMSYSERR_INVALPARAM  11
#define WAVERR_STILLPLAYING  33
#define WAVERR_UNPREPARED    34

typedef struct
{
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;

typedef struct
{
    const char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    void *lpNext;
    uint32_t reserved;
} WAVEHDR;

/* A device handle.  A closed one is kept, not freed, so that a later call on it gets an error. */
typedef struct
{
    int open;
    WAVEFORMATEX format;
    pthread_mutex_t lock;
    pthread_cond_t changed;     /* signalled when a reset asks to stop and when playing ends */
    WAVEHDR *playing;           /* the header being played, NULL when none */
    int stopping;               /* set by waveOutReset */
} Device;

static int is_open(const Device *hwo)
{
    return hwo != NULL && hwo->open;
}

static int is_playing(Device *hwo)
{
    pthread_mutex_lock(&hwo->lock);
    int playing = hwo->playing != NULL;
    pthread_mutex_unlock(&hwo->lock);
    return playing;
}

/* The device's thread: waits as long as the buffer sounds, unless it is reset, then plays it. */
static void *play(void *argument)
{
    Device *device = argument;
    pthread_mutex_lock(&device->lock);
    WAVEHDR *header = device->playing;

    uint64_t rate = device->format.nAvgBytesPerSec != 0 ? device->format.nAvgBytesPerSec : 1;
    uint64_t nanoseconds = header->dwBufferLength * 1000000000ull / rate;
    struct timespec end;
    clock_gettime(CLOCK_REALTIME, &end);
    nanoseconds += (uint64_t)end.tv_nsec;
    end.tv_sec += (time_t)(nanoseconds / 1000000000ull);
    end.tv_nsec = (long)(nanoseconds % 1000000000ull);
    while (!device->stopping && pthread_cond_timedwait(&device->changed, &device->lock, &end) != ETIMEDOUT) { }

    if (!device->stopping)
    {
        fprintf(stderr, "waveOut: played %u channel(s), %u Hz, %u bits, %u bytes\n",
                device->format.nChannels, device->format.nSamplesPerSec,
                device->format.wBitsPerSample, header->dwBufferLength);

        const char *name = getenv("WAVEOUT_FILE");
        FILE *file = (name != NULL && *name != '\0') ? fopen(name, "ab") : NULL;
        if (file != NULL)
        {
            fwrite(header->lpData, 1, header->dwBufferLength, file);
            fclose(file);
        }
    }

    header->dwFlags |= WHDR_DONE;
    device->playing = NULL;
    pthread_cond_broadcast(&device->changed);
    pthread_mutex_unlock(&device->lock);
    return NULL;
}

uint32_t waveOutOpen(Device **phwo, uint32_t uDeviceID, const WAVEFORMATEX *pwfx,
                     uint32_t dwCallback, uint32_t dwInstance, uint32_t dwOpen)
{
    Device *device = malloc(sizeof *device);
    if (device == NULL) { return MMSYSERR_NOMEM; }
    device->open = 1;
    device->format = *pwfx;
    pthread_mutex_init(&device->lock, NULL);
    pthread_cond_init(&device->changed, NULL);
    device->playing = NULL;
    device->stopping = 0;
    *phwo = device;
    return 0;
}

uint32_t waveOutClose(Device *hwo)
{
    if (!is_open(hwo)) { return MMSYSERR_INVALHANDLE; }
    if (is_playing(hwo)) { return WAVERR_STILLPLAYING; }
    hwo->open = 0;
    return 0;
}

/* Stops the buffer being played, if any, and waits until the device's thread has marked it done. */
uint32_t waveOutReset(Device *hwo)
{
    if (!is_open(hwo)) { return MMSYSERR_INVALHANDLE; }
    pthread_mutex_lock(&hwo->lock);
    hwo->stopping = 1;
    pthread_cond_broadcast(&hwo->changed);
    while (hwo->playing != NULL) { pthread_cond_wait(&hwo->changed, &hwo->lock); }
    hwo->stopping = 0;
    pthread_mutex_unlock(&hwo->lock);
    return 0;
}

uint32_t waveOutPrepareHeader(Device *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    if (!is_open(hwo)) { return MMSYSERR_INVALHANDLE; }
    if (cbwh != sizeof *pwh || pwh->lpData == NULL) { return MMSYSERR_INVALPARAM; }
    pwh->dwFlags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveOutUnprepareHeader(Device *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    if (!is_open(hwo)) { return MMSYSERR_INVALHANDLE; }
    if (is_playing(hwo)) { return WAVERR_STILLPLAYING; }
    pwh->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

/* Hands the buffer to the device's thread and returns at once; one buffer is played at a time. */
uint32_t waveOutWrite(Device *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    if (!is_open(hwo)) { return MMSYSERR_INVALHANDLE; }
    if (!(pwh->dwFlags & WHDR_PREPARED)) { return WAVERR_UNPREPARED; }
    if (is_playing(hwo)) { return WAVERR_STILLPLAYING; }

    pwh->dwFlags &= ~WHDR_DONE;
    hwo->playing = pwh;
    pthread_t player;
    if (pthread_create(&player, NULL, play, hwo) != 0)
    {
        hwo->playing = NULL;
        return MMSYSERR_NOMEM;
    }
    pthread_detach(player);
    return 0;
}
