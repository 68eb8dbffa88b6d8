/*
 * mmio.c: a replacement for the mmio file functions of Windows' winmm.dll,
 * for machines that have no winmm.dll.  Only the functions that
 * Zentelix.WaveformAudio calls are here, each with the signature of its
 * DllImport declaration.  They do the real RIFF work on real files through
 * C stdio; a file handle (HMMIO) is the FILE pointer itself.
 *
 * Built with gcc, together with waveout.c, into libwinmm.so beside the
 * assemblies that use it, where Mono finds it for DllImport("winmm.dll").
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define MMIO_CREATE           0x00001000
#define MMIO_FINDCHUNK        0x00000010
#define MMIO_FINDRIFF         0x00000020
#define MMIO_CREATERIFF       0x00000020
#define MMIO_DIRTY            0x10000000
#define FOURCC_RIFF           0x46464952  /* "RIFF" */
#define MMIOERR_CANNOTWRITE   262
#define MMIOERR_CANNOTSEEK    263
#define MMIOERR_CHUNKNOTFOUND 265

typedef struct
{
    uint32_t ckid;          /* chunk ID */
    uint32_t ckSize;        /* chunk size */
    uint32_t fccType;       /* form type or list type */
    uint32_t dwDataOffset;  /* offset of data portion of chunk */
    uint32_t dwFlags;       /* MMIO_DIRTY for a chunk made by mmioCreateChunk */
} MMCKINFO;

/* Packs up to four characters, padded with spaces: "fmt" gives "fmt ". */
uint32_t mmioStringToFOURCC(const char *sz, uint32_t wFlags)
{
    size_t length = strlen(sz);
    uint32_t code = 0;
    for (int i = 3; i >= 0; i--)
    {
        code = (code << 8) | (unsigned char)((size_t)i < length ? sz[i] : ' ');
    }
    return code;
}

/* A RIFF header field: four bytes, little-endian. */
static int read32(FILE *file, uint32_t *value)
{
    unsigned char b[4];
    if (fread(b, 1, 4, file) != 4) { return 0; }
    *value = b[0] | (uint32_t)b[1] << 8 | (uint32_t)b[2] << 16 | (uint32_t)b[3] << 24;
    return 1;
}

static int write32(FILE *file, uint32_t value)
{
    unsigned char b[4] = { value, value >> 8, value >> 16, value >> 24 };
    return fwrite(b, 1, 4, file) == 4;
}

/* Moves to the end of a chunk, padded to an even offset. */
static int seek_past(FILE *file, const MMCKINFO *chunk)
{
    return fseek(file, (long)chunk->dwDataOffset + chunk->ckSize + (chunk->ckSize & 1), SEEK_SET) == 0;
}

/* Opens for reading, or creates for writing; NULL when the file can't be opened. */
FILE *mmioOpen(const char *szFileName, void *lpmmioinfo, uint32_t dwOpenFlags)
{
    return fopen(szFileName, (dwOpenFlags & MMIO_CREATE) ? "wb" : "rb");
}

uint32_t mmioClose(FILE *hmmio, uint32_t wFlags)
{
    return fclose(hmmio) == 0 ? 0 : MMIOERR_CANNOTWRITE;
}

uint32_t mmioFlush(FILE *hmmio, uint32_t fuFlush)
{
    return fflush(hmmio) == 0 ? 0 : MMIOERR_CANNOTWRITE;
}

int mmioSeek(FILE *hmmio, uint32_t lOffset, int iOrigin)
{
    if (fseek(hmmio, (int32_t)lOffset, iOrigin) != 0) { return -1; }
    return (int)ftell(hmmio);
}

int mmioRead(FILE *hmmio, void *pch, int cch)
{
    size_t n = fread(pch, 1, (size_t)cch, hmmio);
    return ferror(hmmio) ? -1 : (int)n;
}

int mmioWrite(FILE *hmmio, const void *pch, int cch)
{
    return fwrite(pch, 1, (size_t)cch, hmmio) == (size_t)cch ? cch : -1;
}

/*
 * Reads chunk headers from the current position until one fits: with
 * MMIO_FINDRIFF a RIFF form of type lpck->fccType, with MMIO_FINDCHUNK a
 * chunk of id lpck->ckid, with neither the next chunk.  A parent bounds the
 * search.  Leaves the file at the chunk's data (after the form type of a RIFF).
 */
uint32_t mmioDescend(FILE *hmmio, MMCKINFO *lpck, const MMCKINFO *lpckParent, uint32_t wFlags)
{
    uint32_t id = lpck->ckid;
    uint32_t type = lpck->fccType;
    long end = lpckParent ? (long)lpckParent->dwDataOffset + lpckParent->ckSize : -1;

    for (;;)
    {
        long at = ftell(hmmio);
        if (end >= 0 && at + 8 > end) { return MMIOERR_CHUNKNOTFOUND; }
        if (!read32(hmmio, &lpck->ckid) || !read32(hmmio, &lpck->ckSize)) { return MMIOERR_CHUNKNOTFOUND; }
        lpck->dwDataOffset = (uint32_t)(at + 8);
        lpck->fccType = 0;
        lpck->dwFlags = 0;
        if (lpck->ckid == FOURCC_RIFF && !read32(hmmio, &lpck->fccType)) { return MMIOERR_CHUNKNOTFOUND; }

        if ((wFlags & MMIO_FINDRIFF) ? lpck->ckid == FOURCC_RIFF && lpck->fccType == type
            : (wFlags & MMIO_FINDCHUNK) ? lpck->ckid == id
            : 1)
        {
            return 0;
        }
        if (!seek_past(hmmio, lpck))
        {
            return MMIOERR_CHUNKNOTFOUND;
        }
    }
}

/* Writes the header of a new chunk (a RIFF form with MMIO_CREATERIFF) at the current position. */
uint32_t mmioCreateChunk(FILE *hmmio, MMCKINFO *lpcki, uint32_t wFlags)
{
    int form = (wFlags & MMIO_CREATERIFF) != 0;
    if (form) { lpcki->ckid = FOURCC_RIFF; }
    lpcki->dwDataOffset = (uint32_t)ftell(hmmio) + 8;
    lpcki->dwFlags = MMIO_DIRTY;

    if (!write32(hmmio, lpcki->ckid) || !write32(hmmio, lpcki->ckSize)
        || (form && !write32(hmmio, lpcki->fccType)))
    {
        return MMIOERR_CANNOTWRITE;
    }
    return 0;
}

/*
 * Moves to the end of the chunk, padded to an even offset.  A chunk made by
 * mmioCreateChunk first gets its pad byte and its real size in its header.
 */
uint32_t mmioAscend(FILE *hmmio, MMCKINFO *lpck, uint32_t wFlags)
{
    if (lpck->dwFlags & MMIO_DIRTY)
    {
        uint32_t size = (uint32_t)ftell(hmmio) - lpck->dwDataOffset;
        if ((size & 1) && fputc(0, hmmio) == EOF) { return MMIOERR_CANNOTWRITE; }
        if (size != lpck->ckSize)
        {
            if (fseek(hmmio, (long)lpck->dwDataOffset - 4, SEEK_SET) != 0 || !write32(hmmio, size))
            {
                return MMIOERR_CANNOTWRITE;
            }
            lpck->ckSize = size;
        }
        lpck->dwFlags &= ~MMIO_DIRTY;
    }
    if (!seek_past(hmmio, lpck))
    {
        return MMIOERR_CANNOTSEEK;
    }
    return 0;
}
