/* Stand-in for the native WinIoLib.dll, built as libWinIoLib.so, which Mono loads for
 * [DllImport("WinIoLib.dll")]. It exports only what WinIoLibNet calls. The USB devices are the
 * subfolders of the folder named by the environment variable WINIOLIB_DEVICES: the subfolder's
 * name is the port name (USB001), its path the device path. The Windows print queues of a port
 * are listed in its file queues; whether a queue is paused is kept in this process. */
#include "pjl.h"

#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* WinIoLibNetFxStatus */
enum { Fail = 0, Success = 1, BufferTooSmall = 2, InvalidParameter = 3, DeviceIsBusy = 4 };

typedef struct
{
    int nPortType;
    void *uHandle;
} IOLIBHANDLE;

static pjl_device devices[32];
static int ndevices;
static char *paused[64];
static int npaused;

/* The device of a device path or a port name, or NULL. */
static pjl_device *device(const char *path)
{
    const char *root = getenv("WINIOLIB_DEVICES");
    if (!root || !path)
    {
        return NULL;
    }
    const char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    char dir[1024];
    struct stat st;
    snprintf(dir, sizeof(dir), "%s/%s", root, name);
    if (!*name || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        return NULL;
    }
    for (int i = 0; i < ndevices; i++)
    {
        if (strcmp(devices[i].dir, dir) == 0)
        {
            return &devices[i];
        }
    }
    if (ndevices == 32)
    {
        return NULL;
    }
    pjl_init(&devices[ndevices], dir);
    return &devices[ndevices++];
}

static int busy(pjl_device *d)
{
    char path[1200];
    snprintf(path, sizeof(path), "%s/busy", d->dir);
    return access(path, F_OK) == 0;
}

static int write_device(pjl_device *d, const unsigned char *data, int n)
{
    if (!d || !data || n < 0)
    {
        return d ? InvalidParameter : Fail;
    }
    if (busy(d))
    {
        return DeviceIsBusy;
    }
    pjl_write(d, data, n);
    return Success;
}

static int read_device(pjl_device *d, unsigned char *buf, unsigned size, int *pnBytesRead)
{
    *pnBytesRead = 0;
    if (!d)
    {
        return Fail;
    }
    *pnBytesRead = pjl_read(d, buf, size);
    return Success;
}

static int compare(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

EXPORT int IOLib_Discovery_USB(const char *sep, char **pUSBArray, intptr_t *found)
{
    const char *root = getenv("WINIOLIB_DEVICES");
    DIR *dir = root ? opendir(root) : NULL;
    char *names[256];
    int n = 0;
    struct dirent *e;
    *pUSBArray = NULL;
    *found = 0;
    if (!dir)
    {
        return 0;
    }
    while (n < 256 && (e = readdir(dir)) != NULL)
    {
        if (e->d_name[0] != '.' && device(e->d_name))
        {
            names[n++] = strdup(e->d_name);
        }
    }
    closedir(dir);
    qsort(names, n, sizeof(char *), compare);
    size_t len = 1;
    for (int i = 0; i < n; i++)
    {
        len += strlen(root) + 1 + strlen(names[i]) + strlen(sep);
    }
    char *s = malloc(len);
    s[0] = 0;
    for (int i = 0; i < n; i++)
    {
        sprintf(s + strlen(s), "%s%s/%s", i > 0 ? sep : "", root, names[i]);
        free(names[i]);
    }
    if (n == 0)
    {
        free(s);
        s = NULL;
    }
    *pUSBArray = s;
    *found = n;
    return 1;
}

EXPORT int IOLib_PortNameFromDevicePath(const char *path, int nPortType, char *buf, unsigned size)
{
    pjl_device *d = device(path);
    if (!d)
    {
        return Fail;
    }
    const char *name = strrchr(d->dir, '/') + 1;
    if (strlen(name) >= size)
    {
        return BufferTooSmall;
    }
    strcpy(buf, name);
    return Success;
}

EXPORT int IOLib_QueryDeviceID(const char *path, char *buf, unsigned size, int *pnBytesRead)
{
    pjl_device *d = device(path);
    size_t len;
    char *id = d ? pjl_file(d->dir, "deviceid", &len) : NULL;
    *pnBytesRead = 0;
    if (!id)
    {
        return Fail;
    }
    int status = BufferTooSmall;
    /* The count holds the trailing NUL. */
    if (len + 1 <= size)
    {
        memcpy(buf, id, len + 1);
        *pnBytesRead = len + 1;
        status = Success;
    }
    free(id);
    return status;
}

EXPORT int IOLib_GetAllPrinterNames(const char *port, const char *sep, char **pPrinterNames, int *pnFound)
{
    pjl_device *d = device(port);
    *pPrinterNames = NULL;
    *pnFound = 0;
    if (!d)
    {
        return Fail;
    }
    char *queues = pjl_file(d->dir, "queues", NULL);
    if (!queues)
    {
        return Success;
    }
    char *names = malloc(strlen(queues) * (strlen(sep) + 1) + 1);
    names[0] = 0;
    for (char *q = strtok(queues, "\r\n"); q; q = strtok(NULL, "\r\n"))
    {
        sprintf(names + strlen(names), "%s%s", *pnFound > 0 ? sep : "", q);
        (*pnFound)++;
    }
    free(queues);
    if (*pnFound == 0)
    {
        free(names);
        names = NULL;
    }
    *pPrinterNames = names;
    return Success;
}

static int paused_index(const char *name)
{
    for (int i = 0; i < npaused; i++)
    {
        if (strcmp(paused[i], name) == 0)
        {
            return i;
        }
    }
    return -1;
}

EXPORT int IOLib_IsPrinterPaused(const char *name)
{
    return paused_index(name) >= 0;
}

EXPORT int IOLib_PausePrinter(const char *name)
{
    if (paused_index(name) < 0)
    {
        if (npaused == 64)
        {
            return 0;
        }
        paused[npaused++] = strdup(name);
    }
    return 1;
}

EXPORT int IOLib_ResumePrinter(const char *name)
{
    int i = paused_index(name);
    if (i >= 0)
    {
        free(paused[i]);
        paused[i] = paused[--npaused];
    }
    return 1;
}

EXPORT int IOLib_OkayToSendPJLToDevice(const char *path, int nPortType)
{
    pjl_device *d = device(path);
    return d && !busy(d);
}

EXPORT int IOLib_WritePort(const char *path, int nPortType, const unsigned char *data, int n, int nWaitMs)
{
    return write_device(device(path), data, n);
}

EXPORT int IOLib_ReadPort(const char *path, int nPortType, unsigned char *buf, unsigned size, int *pnBytesRead, unsigned nWaitMS)
{
    return read_device(device(path), buf, size, pnBytesRead);
}

EXPORT int IOLib_WriteReadPJL(const char *path, int nPortType, const char *cmd, unsigned char *buf, unsigned size, int *pnBytesRead, unsigned nMaxAttempts, unsigned nWaitMS)
{
    pjl_device *d = device(path);
    char *job = malloc(strlen(cmd) + 19);
    sprintf(job, "\x1B%%-12345X%s\x1B%%-12345X", cmd);
    int status = write_device(d, (unsigned char *)job, strlen(job));
    free(job);
    *pnBytesRead = 0;
    if (status != Success)
    {
        return status;
    }
    read_device(d, buf, size, pnBytesRead);
    if (*pnBytesRead == 0)
    {
        return Fail;
    }
    /* What did not fit stays for IOLib_ReadPort. */
    return d->nreply > 0 ? BufferTooSmall : Success;
}

EXPORT int IOLib_OpenPort(const char *path, int nPortType, IOLIBHANDLE *h)
{
    h->nPortType = nPortType;
    h->uHandle = device(path);
    return h->uHandle != NULL;
}

EXPORT int IOLib_ClosePort(IOLIBHANDLE *h)
{
    h->uHandle = NULL;
    return 1;
}

EXPORT int IOLib_WritePortEx(IOLIBHANDLE *h, const unsigned char *data, int n, int nWaitMs)
{
    return write_device(h->uHandle, data, n);
}

EXPORT int IOLib_ReadPortEx(IOLIBHANDLE *h, unsigned char *buf, unsigned size, int *pnBytesRead, unsigned nWaitMS)
{
    return read_device(h->uHandle, buf, size, pnBytesRead);
}
