/*
 * waveout.c: a stand-in output device for the waveOut functions of Windows'
 * winmm.dll, for machines that have no winmm.dll and no sound device.  Only
 * the functions that Zentelix.WaveformAudio calls are here, each with the
 * signature of its DllImport declaration.
 *
 * waveOutWrite "plays" the whole buffer at once: it says on standard error
 * what it played (channels, rate, bits, bytes), appends the bytes to the
 * file that the environment variable WAVEOUT_FILE names, if any, and sets
 * WHDR_DONE in the caller's header before it returns.  Nothing writes into a
 * caller's header after a call has returned.
 *
 * Built with gcc, together with mmio.c, into libwinmm.so.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define WHDR_DONE            0x00000001
#define WHDR_PREPARED        0x00000002
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM       7
#define MMSYSERR_INVALPARAM  11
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
} Device;

static int is_open(const Device *hwo)
{
    return hwo != NULL && hwo->open;
}

uint32_t waveOutOpen(Device **phwo, uint32_t uDeviceID, const WAVEFORMATEX *pwfx,
                     uint32_t dwCallback, uint32_t dwInstance, uint32_t dwOpen)
{
    Device *device = malloc(sizeof *device);
    if (device == NULL) { return MMSYSERR_NOMEM; }
    device->open = 1;
    device->format = *pwfx;
    *phwo = device;
    return 0;
}

uint32_t waveOutClose(Device *hwo)
{
    if (!is_open(hwo)) { return MMSYSERR_INVALHANDLE; }
    hwo->open = 0;
    return 0;
}

uint32_t waveOutReset(Device *hwo)
{
    return is_open(hwo) ? 0 : MMSYSERR_INVALHANDLE;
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
    pwh->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

uint32_t waveOutWrite(Device *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    if (!is_open(hwo)) { return MMSYSERR_INVALHANDLE; }
    if (!(pwh->dwFlags & WHDR_PREPARED)) { return WAVERR_UNPREPARED; }

    fprintf(stderr, "waveOut: played %u channel(s), %u Hz, %u bits, %u bytes\n",
            hwo->format.nChannels, hwo->format.nSamplesPerSec,
            hwo->format.wBitsPerSample, pwh->dwBufferLength);

    const char *name = getenv("WAVEOUT_FILE");
    FILE *file = (name != NULL && *name != '\0') ? fopen(name, "ab") : NULL;
    if (file != NULL)
    {
        fwrite(pwh->lpData, 1, pwh->dwBufferLength, file);
        fclose(file);
    }

    pwh->dwFlags |= WHDR_DONE;
    return 0;
}
