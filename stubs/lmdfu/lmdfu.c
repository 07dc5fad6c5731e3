/* Stand-in for TI's lmdfu.dll (the USB DFU library of the Stellaris/Tiva boot loader), with the
 * functions src/TexasDFU.cs imports. A unit in DFU mode is a file in $LMDFU_DIR (default
 * /tmp/lmdfu): device n is the nth visible entry in sorted order, and the file is the unit's
 * flash (256 KiB, application at 0x1800). A reset (LMDFUDeviceClose with bReset) takes the unit
 * out of DFU mode: its file becomes hidden (".name") and the unit's terminal comes back.
 * Build: gcc -shared -fPIC -o out/lmdfu.dll stubs/lmdfu/lmdfu.c */
#include <dirent.h>
#include <fcntl.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define FLASH_TOP 0x40000u
#define APP_START 0x1800u
#define BLOCK 1024u

/* tLMDFUDeviceInfo as Mono marshals TexasDFU's struct (with pcPartNumber as ByValArray[10]). */
typedef struct {
    unsigned short usVID, usPID, usDevice, usDetachTimeOut, usTransferSize;
    unsigned char ucDFUAttributes, ucManufacturerString, ucProductString, ucSerialString, ucDFUInterfaceString;
    int bSupportsStellarisExtensions, bDFUMode;
    unsigned int ulPartNumber;
    unsigned char cRevisionMajor, cRevisionMinor;
    unsigned char pcPartNumber[10];
} tLMDFUDeviceInfo;

typedef struct { unsigned short usFlashBlockSize, usNumFlashBlocks; unsigned int ulFlashTop, ulAppStartAddr; } tLMDFUParams;
typedef struct { int fd; char dir[512], name[256]; } Dev;

static int cmp(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

int LMDFUInit(void) { return 0; }

int LMDFUDeviceOpen(int index, tLMDFUDeviceInfo *info, Dev **handle)
{
    const char *dir = getenv("LMDFU_DIR") ? getenv("LMDFU_DIR") : "/tmp/lmdfu";
    char *names[256], path[800];
    int n = 0, fd = -1;
    struct dirent *e;
    DIR *d = opendir(dir);
    if (d) {
        while ((e = readdir(d)) && n < 256)
            if (e->d_name[0] != '.') names[n++] = strdup(e->d_name);
        closedir(d);
    }
    qsort(names, n, sizeof(char *), cmp);
    if (index >= 0 && index < n) {
        snprintf(path, sizeof path, "%s/%s", dir, names[index]);
        fd = open(path, O_RDWR);
    }
    if (fd >= 0) {
        Dev *dev = calloc(1, sizeof(Dev));
        dev->fd = fd;
        snprintf(dev->dir, sizeof dev->dir, "%s", dir);
        snprintf(dev->name, sizeof dev->name, "%s", names[index]);
        memset(info, 0, sizeof *info);
        info->usVID = 0x1CBE; info->usPID = 0x00FF; info->usTransferSize = BLOCK;
        info->ucDFUAttributes = 0x0F; info->bSupportsStellarisExtensions = 1; info->bDFUMode = 1;
        *handle = dev;
    }
    while (n > 0) free(names[--n]);
    return fd >= 0 ? 0 : -3; /* DFU_ERR_NOT_FOUND */
}

int LMDFUDeviceOpenCustomized(int index, tLMDFUDeviceInfo *info, Dev **handle,
                              unsigned short vid, unsigned short pid, void *guid)
{
    return LMDFUDeviceOpen(index, info, handle);
}

int LMDFUDeviceClose(Dev *dev, int reset)
{
    char from[800], to[800];
    if (!dev) return -1;
    close(dev->fd);
    if (reset) {
        snprintf(from, sizeof from, "%s/%s", dev->dir, dev->name);
        snprintf(to, sizeof to, "%s/.%s", dev->dir, dev->name);
        rename(from, to);
    }
    free(dev);
    return 0;
}

int LMDFUParamsGet(Dev *dev, tLMDFUParams *p)
{
    if (!dev) return -1;
    p->usFlashBlockSize = BLOCK;
    p->usNumFlashBlocks = FLASH_TOP / BLOCK;
    p->ulFlashTop = FLASH_TOP;
    p->ulAppStartAddr = APP_START;
    return 0;
}

int LMDFUModeSwitch(Dev *dev) { return dev ? 0 : -1; }

/* Writes len bytes at addr and, with verify, reads them back: -12 DNLOAD_FAIL, -14 VERIFY_FAIL. */
static int program(Dev *dev, const unsigned char *data, unsigned int len, unsigned int addr, int verify)
{
    unsigned char *back;
    int r = 0;
    if (!dev) return -1;
    if (addr < APP_START || addr > FLASH_TOP || len > FLASH_TOP - addr) return -7; /* INVALID_ADDR */
    if (pwrite(dev->fd, data, len, addr) != (ssize_t)len) return -12;
    if (verify) {
        back = malloc(len ? len : 1);
        r = pread(dev->fd, back, len, addr) != (ssize_t)len || memcmp(back, data, len) ? -14 : 0;
        free(back);
    }
    return r;
}

int LMDFUErase(Dev *dev, unsigned int addr, unsigned int len, int verify, int hwnd)
{
    unsigned char *ff = malloc(len ? len : 1);
    int r;
    if (addr % BLOCK || len % BLOCK) { free(ff); return -7; }
    memset(ff, 0xFF, len);
    r = program(dev, ff, len, addr, verify);
    free(ff);
    return r;
}

/* As TI's: a DFU image ends in the DFU suffix (its length in the 5th last byte, "UFD" before it,
 * the VID and PID of the device, a CRC-32 that makes the CRC of the whole image 0); *tiva tells
 * whether it also starts with TI's prefix: 0x01, start address / 1024, length of the payload. */
int LMDFUIsValidImage(Dev *dev, const unsigned char *image, unsigned int len, bool *tiva)
{
    unsigned int crc = 0xFFFFFFFFu, i, k;
    if (!dev) return -1;
    if (!image || !tiva) return -7; /* INVALID_ADDR */
    if (len < 16 || len < image[len - 5]) return -6; /* INVALID_FORMAT */
    for (i = 0; i < len; i++)
        for (crc ^= image[i], k = 0; k < 8; k++)
            crc = crc >> 1 ^ (crc & 1 ? 0xEDB88320u : 0);
    if (crc || memcmp(image + len - 8, "UFD", 3)) return -6;
    *tiva = image[0] == 1 && (image[4] | image[5] << 8 | image[6] << 16 | (unsigned int)image[7] << 24) == len - image[len - 5] - 8;
    return (image[len - 12] | image[len - 11] << 8) == 0x1CBE && (image[len - 14] | image[len - 13] << 8) == 0x00FF ? 0 : -5; /* UNSUPPORTED */
}

int LMDFUDownloadBin(Dev *dev, const unsigned char *image, unsigned int len, unsigned int addr, int verify, int hwnd)
{
    return program(dev, image, len, addr, verify);
}
